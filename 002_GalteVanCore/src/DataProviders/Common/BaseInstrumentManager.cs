using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// The state an instrument-manager view binds to for one connection: the provider instruments
/// found (as view models), the type filter and search text, and the busy/enabled flags. Providers
/// fill the type list, run the search and turn a provider instrument into a platform instrument.
/// </summary>
public abstract class BaseInstrumentManager<TViewModel, TProviderInstrument> : IInstrumentManager, INotifyPropertyChanged
{
    protected string _selectedType;
    private ObservableCollection<string> _typesItems = new();
    private string _instrument;
    private string _message;
    private bool _isBusy;
    private bool _isAddEnable;
    private bool _isAddAllEnable;
    private bool _isFindEnable = true;
    private int _maxCount;
    private TViewModel _selectedInstrument;

    protected BaseInstrumentManager(IConnection connection)
    {
        Connection = connection;
        FillTypes();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public event InstrumentsAdded InstrumentsAddedEvent;

    public IConnection Connection { get; }

    public ObservableCollection<TViewModel> Instruments { get; } = new();

    public GridColumnCustomization InstrumentColumnCustomization { get; set; }

    public ObservableCollection<string> TypesItems
    {
        get => _typesItems;
        set => SetField(ref _typesItems, value);
    }

    public string SelectedType
    {
        get => _selectedType;
        set => SetField(ref _selectedType, value);
    }

    /// <summary>
    /// The search text.
    /// </summary>
    public string Instrument
    {
        get => _instrument;
        set => SetField(ref _instrument, value);
    }

    public string Message
    {
        get => _message;
        set => SetField(ref _message, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetField(ref _isBusy, value);
    }

    public bool IsAddEnable
    {
        get => _isAddEnable;
        set => SetField(ref _isAddEnable, value);
    }

    public bool IsAddAllEnable
    {
        get => _isAddAllEnable;
        set => SetField(ref _isAddAllEnable, value);
    }

    public bool IsFindEnable
    {
        get => _isFindEnable;
        set => SetField(ref _isFindEnable, value);
    }

    /// <summary>
    /// How many instruments the last search found.
    /// </summary>
    public int MaxCount
    {
        get => _maxCount;
        set => SetField(ref _maxCount, value);
    }

    public TViewModel SelectedInstrument
    {
        get => _selectedInstrument;
        set => SetField(ref _selectedInstrument, value);
    }

    protected abstract Instrument ProviderInstrumentToInstrument(TViewModel providerInstrumentVm);

    protected abstract void FillTypes();

    protected abstract Task FindInstruments();

    /// <summary>
    /// The provider instrument as XML, kept in Instrument.ProviderData; empty when it does not
    /// serialize.
    /// </summary>
    protected static string Serialize(TProviderInstrument providerInstrument)
    {
        if (providerInstrument == null)
            return string.Empty;

        try
        {
            var serializer = new XmlSerializer(typeof(TProviderInstrument));
            using var stringWriter = new StringWriter();
            using var writer = XmlWriter.Create(stringWriter);
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            serializer.Serialize(writer, providerInstrument, namespaces);
            return stringWriter.ToString();
        }
        catch (InvalidOperationException)
        {
            return string.Empty;
        }
    }

    protected void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (Equals(field, value))
            return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
