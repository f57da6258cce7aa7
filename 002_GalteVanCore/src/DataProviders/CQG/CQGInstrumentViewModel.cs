/*
 * Wraps one CQG instrument record for binding in the instrument lists and the instrument window.
 * Each public property reads and writes straight through DataModel and raises PropertyChanged only
 * when the value changes. A search result holds only summary fields, so ViewAsync and
 * CheckFullInfo fetch the full record by symbol through the connection. Either method replaces
 * DataModel with that record, keeps the original InstrumentId, and sets a flag so the fetch
 * happens at most once. ViewCommand runs that fetch and then opens the instrument window as a
 * modal dialog.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.CQG.Models;
using GalteVan.Core.DataProviders.CQG.Models.Request;
using GalteVan.Core.Helpers;
using GalteVan.Core.UI.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using GalteVan.Chart.Annotations;

namespace GalteVan.Core.DataProviders.CQG;

public class CQGInstrumentViewModel : INotifyPropertyChanged
{
    private readonly CQG _connection;

    private string _connectionName;
    private CQGInstrument _dataModel;
    /// <summary>
    /// Becomes true only after GetInstrumentInfo returned a record; once true, neither ViewAsync
    /// nor CheckFullInfo fetches again.
    /// </summary>
    private bool _isFullInstrumentInfo;
    private bool _isReadOnly;

    /// <summary>
    /// ViewObject starts as the search-result model and is swapped for the full record when
    /// ViewAsync fetches it.
    /// </summary>
    public CQGInstrumentViewModel(CQGInstrument dataModel, CQG connection)
    {
        DataModel = dataModel;
        ViewCommand = new OperationCommand(View);
        ViewObject = DataModel;
        IsReadOnly = true;
        _connection = connection;
    }
    public CQGInstrument DataModel
    {
        get => _dataModel;
        set
        {
            // CQGInstrument has no equality override here, so this compares references and
            // assigning a fetched record always raises the change.
            if (_dataModel != value)
            {
                _dataModel = value;
                OnPropertyChanged("DataModel");
            }
        }
    }

    public object ViewObject { get; set; }

    /// <summary>
    /// Like the wrappers below, this needs a non-null DataModel; a null model makes the getter
    /// throw NullReferenceException.
    /// </summary>
    public string InstrumentId
    {
        get => DataModel.InstrumentId;
        set
        {
            if (DataModel.InstrumentId != value)
            {
                DataModel.InstrumentId = value;
                OnPropertyChanged("InstrumentId");
            }
        }
    }

    public string Symbol
    {
        get => DataModel.Symbol;
        set
        {
            if (DataModel.Symbol != value)
            {
                DataModel.Symbol = value;
                OnPropertyChanged("Symbol");
            }
        }
    }

    public string InstrumentGroupName
    {
        get => DataModel.InstrumentGroupName;
        set
        {
            if (DataModel.InstrumentGroupName != value)
            {
                DataModel.InstrumentGroupName = value;
                OnPropertyChanged("InstrumentGroupName");
            }
        }
    }

    public string FullName
    {
        get => DataModel.FullName;
        set
        {
            if (DataModel.FullName != value)
            {
                DataModel.FullName = value;
                OnPropertyChanged("FullName");
            }
        }
    }

    /// <summary>
    /// Exposed as Country but stored in the model's CountryCode.
    /// </summary>
    public string Country
    {
        get => DataModel.CountryCode;
        set
        {
            if (DataModel.CountryCode != value)
            {
                DataModel.CountryCode = value;
                OnPropertyChanged("Country");
            }
        }
    }

    public string ExchangeAbbreviation
    {
        get => DataModel.ExchangeAbbreviation;
        set
        {
            if (DataModel.ExchangeAbbreviation != value)
            {
                DataModel.ExchangeAbbreviation = value;
                OnPropertyChanged("ExchangeAbbreviation");
            }
        }
    }

    public string Currency
    {
        get => DataModel.Currency;
        set
        {
            if (DataModel.Currency != value)
            {
                DataModel.Currency = value;
                OnPropertyChanged("Currency");
            }
        }
    }

    public string Description
    {
        get => DataModel.Description;
        set
        {
            if (DataModel.Description != value)
            {
                DataModel.Description = value;
                OnPropertyChanged("Description");
            }
        }
    }

    public string InstrumentType
    {
        get => DataModel.InstrumentType;
        set
        {
            if (DataModel.InstrumentType != value)
            {
                DataModel.InstrumentType = value;
                OnPropertyChanged("InstrumentType");
            }
        }
    }

    public double TickSize
    {
        get => DataModel.TickSize;
        set
        {
            if (DataModel.TickSize != value)
            {
                DataModel.TickSize = value;
                OnPropertyChanged("TickSize");
            }
        }
    }

    public string ConnectionName
    {
        get => _connectionName;
        set
        {
            if (_connectionName != value)
            {
                _connectionName = value;
                OnPropertyChanged("ConnectionName");
            }
        }
    }

    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            if (_isReadOnly != value)
            {
                _isReadOnly = value;
                OnPropertyChanged("IsReadOnly");
            }
        }
    }

    public ICommand ViewCommand { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    private void View(object obj)
    {
        // Starts ViewAsync without awaiting it, so the command returns at once.
        GalteVan.Core.Controllers.TaskExtensions.FireAndForget(ViewAsync(obj));
    }

    private async Task ViewAsync(object obj)
    {
        if (!_isFullInstrumentInfo)
        {
            // The fetched record replaces DataModel, so the search result's id is saved here and
            // written back afterwards.
            var id = InstrumentId;
            // A null reply leaves DataModel null; a reply of another type makes the cast throw.
            DataModel = (CQGInstrument) (await _connection.GetInstrumentInfo(new InstrumentRequest()
            {
                Symbol = DataModel.Symbol
            }));
            if (DataModel == null)
            {
                // The message appends the client's last message text, and no window opens.
                DialogHelper.ShowErrorSync($"Can`t get instrument info. {_connection.Client.Message}", "CQG");
                return;
            }

            DataModel.InstrumentId = id;
            ViewObject = DataModel;
            _isFullInstrumentInfo = true;
        }
        // ShowDialog blocks until the instrument window closes; the window is given this view
        // model.
        var controlWindow = new InstrumentWindow(this);
        controlWindow.ShowDialog();
    }

    /// <summary>
    /// Runs the same fetch as ViewAsync without opening a window; returns true when the full record
    /// is already present or was just fetched, and false otherwise.
    /// </summary>
    public async Task<bool> CheckFullInfo()
    {
        if (!_isFullInstrumentInfo)
        {
            // DataModel is null here after an earlier fetch returned nothing, so the method
            // answers false without sending another request.
            if (DataModel == null)
            {
                return false;
            }
            var id = InstrumentId;
            DataModel = (CQGInstrument)(await _connection.GetInstrumentInfo(new InstrumentRequest()
            {
                Symbol = DataModel.Symbol
            }));
            if (DataModel == null)
            {
                DialogHelper.ShowErrorSync($"Can`t get instrument info. {_connection.Client.Message}", "CQG");
                return false;
            }

            DataModel.InstrumentId = id;

            _isFullInstrumentInfo = true;
        }

        return true;
    }

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // The null-conditional call makes raising the event a no-op when nothing is subscribed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
