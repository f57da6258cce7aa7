/*
 * Keeps no values of its own: every property reads and writes the Instrument given at
 * construction, so an edit made through the row is already on that instrument when the row is
 * discarded. Each setter raises PropertyChanged only when the new value differs from the stored
 * one, so assigning the current value again stays silent. Changes made to the instrument directly,
 * not through the row, raise no notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GalteVan.Model.Model;

namespace GalteVan.Core.ViewModels.Instruments;

/// <summary>
/// A row over one stored instrument. Its setters write through to the instrument and raise change
/// notifications. ProviderData holds the provider's own instrument object when the row was built
/// from one.
/// </summary>
public class InstrumentViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The instrument is kept as given, with no null check; every getter reads through it, so a
    /// null instrument fails at the first property read.
    /// </summary>
    public InstrumentViewModel(Instrument dataModel)
    {
        DataModel = dataModel;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public Instrument DataModel { get; }

    public object ProviderData { get; set; }

    public int Id
    {
        get => DataModel.Id;
        set
        {
            // Compares before writing, so a binding that pushes back an unchanged value raises no
            // event.
            if (DataModel.Id != value)
            {
                DataModel.Id = value;
                OnPropertyChanged();
            }
        }
    }

    public int ConnectionId
    {
        get => DataModel.ConnectionId;
        set
        {
            if (DataModel.ConnectionId != value)
            {
                DataModel.ConnectionId = value;
                OnPropertyChanged();
            }
        }
    }

    public string Symbol
    {
        get => DataModel.Symbol;
        set
        {
            // String != compares text, not references, so equal text held in another string object
            // raises no notification.
            if (DataModel.Symbol != value)
            {
                DataModel.Symbol = value;
                OnPropertyChanged();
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
                OnPropertyChanged();
            }
        }
    }

    public string DpId
    {
        get => DataModel.DpId;
        set
        {
            if (DataModel.DpId != value)
            {
                DataModel.DpId = value;
                OnPropertyChanged();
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
                OnPropertyChanged();
            }
        }
    }

    public string Exchanges
    {
        get => DataModel.Exchanges;
        set
        {
            if (DataModel.Exchanges != value)
            {
                DataModel.Exchanges = value;
                OnPropertyChanged();
            }
        }
    }

    public string Product
    {
        get => DataModel.Product;
        set
        {
            if (DataModel.Product != value)
            {
                DataModel.Product = value;
                OnPropertyChanged();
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
                OnPropertyChanged();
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
                OnPropertyChanged();
            }
        }
    }

    public override string ToString()
    {
        // A null Symbol makes this return null.
        return Symbol;
    }

    /// <summary>
    /// CallerMemberName fills in the calling setter's property name, so each setter needs no
    /// argument; with no subscriber, the ?. call raises nothing.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
