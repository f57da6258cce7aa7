/*
 * Wraps one IBInstrument for data binding. Each instrument property reads and writes straight
 * through to the wrapped model and raises PropertyChanged only when the new value differs.
 * ConnectionName and IsReadOnly live only in this wrapper. ViewCommand runs View, which opens a
 * modal InstrumentWindow bound to this same wrapper. The constructor must receive a non-null
 * model, since every forwarding getter and setter dereferences it.
 */
using GalteVan.Chart.Annotations;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models;
using GalteVan.Core.UI.Windows;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace GalteVan.Core.DataProviders.InteractiveBrokers;

public class IBInstrumentViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Kept in this wrapper rather than in the model, so it is not part of the IBInstrument it
    /// wraps.
    /// </summary>
    private string _connectionName;
    private bool _isReadOnly;

    /// <summary>
    /// DataModel is set first because ViewObject is pointed at it. IsReadOnly then changes from its
    /// default false to true, which raises PropertyChanged, though no handler can be attached yet
    /// at that point.
    /// </summary>
    public IBInstrumentViewModel(IBInstrument dataModel)
    {
        DataModel = dataModel;

        ViewCommand = new OperationCommand(View);
        ViewObject = DataModel;

        IsReadOnly = true;
    }

    /// <summary>
    /// Replacing DataModel raises no notification and leaves ViewObject pointing at the previous
    /// model.
    /// </summary>
    public IBInstrument DataModel { get; set; }
    public object ViewObject { get; set; }

    public int ConId
    {
        get => DataModel.ConId;
        set
        {
            // Each setter checks for a real change first, so assigning the value already held
            // (e.g. ConId 5 to 5) neither writes nor notifies.
            if (DataModel.ConId != value)
            {
                DataModel.ConId = value;
                // The name is passed as a literal rather than left to CallerMemberName, so it must
                // stay equal to the property name or bound controls stop updating.
                OnPropertyChanged("ConId");
            }
        }
    }

    public string Symbol
    {
        get => DataModel.Symbol;
        set
        {
            // String != compares contents, so assigning an equal but distinct string instance
            // raises nothing.
            if (DataModel.Symbol != value)
            {
                DataModel.Symbol = value;
                OnPropertyChanged("Symbol");
            }
        }
    }

    public string LocalSymbol
    {
        get => DataModel.LocalSymbol;
        set
        {
            if (DataModel.LocalSymbol != value)
            {
                DataModel.LocalSymbol = value;
                OnPropertyChanged("LocalSymbol");
            }
        }
    }

    public string TradingHours
    {
        get => DataModel.TradingHours;
        set
        {
            if (DataModel.TradingHours != value)
            {
                DataModel.TradingHours = value;
                OnPropertyChanged("TradingHours");
            }
        }
    }

    public string Exchange
    {
        get => DataModel.Exchange;
        set
        {
            if (DataModel.Exchange != value)
            {
                DataModel.Exchange = value;
                OnPropertyChanged("Exchange");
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

    public string LongName
    {
        get => DataModel.LongName;
        set
        {
            if (DataModel.LongName != value)
            {
                DataModel.LongName = value;
                OnPropertyChanged("LongName");
            }
        }
    }

    public string Type
    {
        get => DataModel.Type;
        set
        {
            if (DataModel.Type != value)
            {
                DataModel.Type = value;
                OnPropertyChanged("Type");
            }
        }
    }

    public string Multiplier
    {
        get => DataModel.Multiplier;
        set
        {
            if (DataModel.Multiplier != value)
            {
                DataModel.Multiplier = value;
                OnPropertyChanged("Multiplier");
            }
        }
    }

    public double MinTick
    {
        get => DataModel.MinTick;
        set
        {
            // Double != is true for NaN against NaN, so assigning NaN notifies on every set, even
            // when MinTick already holds NaN.
            if (DataModel.MinTick != value)
            {
                DataModel.MinTick = value;
                OnPropertyChanged("MinTick");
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
        // ShowDialog blocks until the window closes; its result is discarded, so this method
        // neither commits nor reverts anything itself.
        _ = new InstrumentWindow(this).ShowDialog();
    }

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // With no subscribers the event is null and nothing is raised.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
