using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Xml;
using System.Xml.Serialization;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.ViewModels;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// What a provider's instrument search shares: the type filter and search text, the rows found
/// (TViewModel over the provider's TModel), the grid's columns, and Find, Add and Add All. Add and
/// Add All turn rows into Instruments through the provider's ProviderInstrumentToInstrument and
/// hand them to InstrumentsAddedEvent.
/// </summary>
public abstract class BaseInstrumentManager<TViewModel, TModel> : ViewModelBase, IInstrumentManager
    where TViewModel : class
{
    /// <summary>
    /// Set directly by FillTypes, so the default type raises no change and starts no search.
    /// </summary>
    protected string _selectedType;

    private ObservableCollection<string> _typesItems = new ObservableCollection<string>();
    private string _instrument;
    private TViewModel _selectedInstrument;
    private GridColumnCustomization _instrumentColumnCustomization;
    private string _message;
    private int _maxCount;
    private bool _isBusy;
    private bool _isAddEnable;
    private bool _isAddAllEnable;
    private bool _isFindEnable = true;
    private ICollectionView _instrumentsView;

    protected BaseInstrumentManager(ConnectionBase connection)
    {
        Connection = connection;
        FindCommand = new OperationCommand(_ => RunFind());
        AddCommand = new OperationCommand(_ => AddInstruments(SelectedInstrument == null ? Array.Empty<TViewModel>() : new[] { SelectedInstrument }));
        AddAllCommand = new OperationCommand(_ => AddInstruments(InstrumentsView.Cast<TViewModel>().ToList()));
        FillTypes();
    }

    public event InstrumentsAdded InstrumentsAddedEvent;

    public ConnectionBase Connection { get; }

    public ObservableCollection<TViewModel> Instruments { get; } = new ObservableCollection<TViewModel>();

    /// <summary>
    /// The view the grid shows over Instruments; a provider may filter it. Made on first use, so a
    /// manager that no grid shows needs no WPF.
    /// </summary>
    public ICollectionView InstrumentsView => _instrumentsView ??= CollectionViewSource.GetDefaultView(Instruments);

    public OperationCommand FindCommand { get; }

    public OperationCommand AddCommand { get; }

    public OperationCommand AddAllCommand { get; }

    public ObservableCollection<string> TypesItems
    {
        get => _typesItems;
        set { _typesItems = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Choosing another type searches again.
    /// </summary>
    public string SelectedType
    {
        get => _selectedType;
        set
        {
            if (_selectedType == value)
                return;

            _selectedType = value;
            OnPropertyChanged();
            RunFind();
        }
    }

    /// <summary>
    /// The search text.
    /// </summary>
    public string Instrument
    {
        get => _instrument;
        set
        {
            if (_instrument == value)
                return;

            _instrument = value;
            OnPropertyChanged();
        }
    }

    public TViewModel SelectedInstrument
    {
        get => _selectedInstrument;
        set
        {
            if (ReferenceEquals(_selectedInstrument, value))
                return;

            _selectedInstrument = value;
            OnPropertyChanged();
        }
    }

    public GridColumnCustomization InstrumentColumnCustomization
    {
        get => _instrumentColumnCustomization;
        set { _instrumentColumnCustomization = value; OnPropertyChanged(); }
    }

    public string Message
    {
        get => _message;
        set { _message = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// How many instruments the last search found.
    /// </summary>
    public int MaxCount
    {
        get => _maxCount;
        set { _maxCount = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// True while a search runs; Find is off meanwhile.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            OnPropertyChanged();
            IsFindEnable = !value;
        }
    }

    public bool IsAddEnable
    {
        get => _isAddEnable;
        set { _isAddEnable = value; OnPropertyChanged(); }
    }

    public bool IsAddAllEnable
    {
        get => _isAddAllEnable;
        set { _isAddAllEnable = value; OnPropertyChanged(); }
    }

    public bool IsFindEnable
    {
        get => _isFindEnable;
        set { _isFindEnable = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// The Instrument record stored for a row, or null when the row cannot be added.
    /// </summary>
    protected abstract Instrument ProviderInstrumentToInstrument(TViewModel providerInstrumentVm);

    /// <summary>
    /// Fills TypesItems and sets the default type in _selectedType.
    /// </summary>
    protected abstract void FillTypes();

    /// <summary>
    /// Searches the provider with SelectedType and Instrument and fills Instruments.
    /// </summary>
    protected abstract Task FindInstruments();

    /// <summary>
    /// The provider model as XML, for Instrument.ProviderData; empty when it is null or does not
    /// serialize.
    /// </summary>
    protected static string Serialize(TModel model)
    {
        if (model == null)
            return string.Empty;

        try
        {
            var serializer = new XmlSerializer(typeof(TModel));
            using var writer = new StringWriter();
            using var xmlWriter = XmlWriter.Create(writer);
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            serializer.Serialize(xmlWriter, model, namespaces);
            return writer.ToString();
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// A failed search is logged and shown in Message.
    /// </summary>
    private void RunFind()
    {
        FindInstruments().ContinueWith(task =>
        {
            var error = task.Exception?.GetBaseException();
            Message = $"Error: {error?.Message}";
            LogController.Print($"Instrument search of {Connection?.Name} failed: {error?.Message}", true);
        }, TaskContinuationOptions.OnlyOnFaulted).FireAndForget();
    }

    private void AddInstruments(IReadOnlyCollection<TViewModel> rows)
    {
        var instruments = rows
            .Select(ProviderInstrumentToInstrument)
            .Where(instrument => instrument != null)
            .ToList();
        if (instruments.Count == 0)
            return;

        InstrumentsAddedEvent?.Invoke(instruments);
        Message = $"{instruments.Count} instrument(s) added";
    }
}
