/*
 * Wraps one HyperliquidInstrument so a grid row and the instrument dialog can bind to it. The
 * editable properties read and write straight through to the wrapped record, and raise
 * PropertyChanged only when the value really differs. The read-only properties derive display
 * strings from the record, using invariant formatting. ViewCommand opens a modal InstrumentWindow
 * bound to this object.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GalteVan.Chart.Annotations;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.UI.Windows;

namespace GalteVan.Core.DataProviders.Hyperliquid;

public class HyperliquidInstrumentViewModel : INotifyPropertyChanged
{
    private string _connectionName;
    private HyperliquidInstrument _dataModel;
    private bool _isReadOnly;

    public HyperliquidInstrumentViewModel(HyperliquidInstrument dataModel)
    {
        DataModel = dataModel;
        ViewCommand = new OperationCommand(View);
        // ViewObject is captured once here; assigning a new DataModel later does not update it.
        ViewObject = DataModel;
        IsReadOnly = true;
    }

    public HyperliquidInstrument DataModel
    {
        get => _dataModel;
        set
        {
            // This is a reference comparison. Only DataModel itself is announced, not Symbol, Type
            // or the other properties that read from it.
            if (_dataModel != value)
            {
                _dataModel = value;
                OnPropertyChanged(nameof(DataModel));
            }
        }
    }

    public object ViewObject { get; set; }

    public string Symbol
    {
        // This property and the others that pass through to the record dereference DataModel, so
        // it must not be null.
        get => DataModel.Symbol;
        set
        {
            if (DataModel.Symbol != value)
            {
                DataModel.Symbol = value;
                OnPropertyChanged(nameof(Symbol));
            }
        }
    }

    public HyperliquidMarketType Type
    {
        get => DataModel.Type;
        set
        {
            if (DataModel.Type != value)
            {
                DataModel.Type = value;
                OnPropertyChanged(nameof(Type));
            }
        }
    }

    /// <summary>
    /// The upper-cased enum name, so Perpetual shows as "PERPETUAL". The manager's
    /// Instrument.Exchanges keeps the original casing.
    /// </summary>
    public string Exchanges => Type.ToString().ToUpperInvariant();

    public string SystemType => Type.ToString();

    public string Base => Symbol;

    public string Quote => DataModel.QuoteAsset;

    public string Description
    {
        get => DataModel.Description;
        set
        {
            if (DataModel.Description != value)
            {
                DataModel.Description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    public double TickSize
    {
        get => DataModel.TickSize;
        set
        {
            // Exact double comparison, so any change in value, however tiny, raises the
            // notification.
            if (DataModel.TickSize != value)
            {
                DataModel.TickSize = value;
                OnPropertyChanged(nameof(TickSize));
            }
        }
    }

    public int MaxLeverage
    {
        get => DataModel.MaxLeverage;
        set
        {
            if (DataModel.MaxLeverage != value)
            {
                DataModel.MaxLeverage = value;
                OnPropertyChanged(nameof(MaxLeverage));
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
                OnPropertyChanged(nameof(ConnectionName));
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
                OnPropertyChanged(nameof(IsReadOnly));
            }
        }
    }

    public ICommand ViewCommand { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    private void View(object obj)
    {
        // ViewAsync has no await, so the dialog is created and shown within this call. ShowDialog
        // blocks until the window closes.
        ViewAsync(obj).FireAndForget();
    }

    private async Task ViewAsync(object obj)
    {
        var w = new InstrumentWindow(this);
        w.ShowDialog();
    }

    /// <summary>
    /// These derived strings raise no change notification of their own, so a bound view does not
    /// refresh them when TickSize or the record changes.
    /// </summary>
    public string PriceIncrement => TickSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string MinLotSize => DataModel.LotSize.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string Notional => DataModel.NotionalVolume.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string Multiplier => DataModel.Multiplier.ToString(System.Globalization.CultureInfo.InvariantCulture);

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
