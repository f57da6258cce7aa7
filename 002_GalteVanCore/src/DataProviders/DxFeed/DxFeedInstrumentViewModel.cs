/*
 * Wraps a DxFeedInstrument for binding in WPF views. Each data property reads from and writes to
 * DataModel, and raises PropertyChanged with its own name only when the stored value actually
 * changes. IsReadOnly and ConnectionName are the only state kept on the view model itself.
 * ViewCommand opens an InstrumentWindow for this item. DxFeedInstrumentManager creates one per
 * search result, sets ConnectionName, and later reads DataModel back when mapping to Instrument.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using GalteVan.Chart.Annotations;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.DxFeed.Models;
using GalteVan.Core.UI.Windows;

namespace GalteVan.Core.DataProviders.DxFeed
{
  public class DxFeedInstrumentViewModel : INotifyPropertyChanged
  {
    /// <summary>
    /// The name of the connection the row came from; it is set by the manager, not taken from the
    /// data model.
    /// </summary>
    private string _connectionName;
    private bool _isReadOnly;

    /// <summary>
    /// ViewObject points at the same DataModel instance, and rows start read-only.
    /// </summary>
    public DxFeedInstrumentViewModel(DxFeedInstrument dataModel)
    {
      DataModel = dataModel;
      ViewCommand = new OperationCommand(View);
      ViewObject = DataModel;
      IsReadOnly = true;
    }

    /// <summary>
    /// This gives an empty instrument, so the property getters have a data model to read.
    /// </summary>
    public DxFeedInstrumentViewModel()
      : this(new DxFeedInstrument())
    {
    }

    /// <summary>
    /// Replacing DataModel raises no notifications, so bound views keep showing the old values
    /// until each property is raised.
    /// </summary>
    public DxFeedInstrument DataModel { get; set; }
    public object ViewObject { get; set; }

    #region Базовые

    /// <summary>
    /// Идентификатор инструмента
    /// </summary>
    public string Symbol
    {
      // The getter reads straight from DataModel, so edits made to the model elsewhere show up
      // here, but bindings are not notified of them.
      get => DataModel.Symbol;
      set
      {
        // The guard skips the event when the same string is assigned again; string comparison is
        // by value.
        if (DataModel.Symbol != value)
        {
          DataModel.Symbol = value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Категория финансового инструмента
    /// </summary>
    public string Type
    {
      // The manager's PRODUCT check reads this value after upper-casing it.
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

    /// <summary>
    /// Полное название инструмента
    /// </summary>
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

    /// <summary>
    /// Краткое локальное имя инструмента, используемое на рынке
    /// </summary>
    public string LocalSymbol
    {
      // LocalSymbol, Country, Currency, Exchanges, TradingHours and PriceIncrements are among the
      // fields copied one by one into Instrument.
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

    /// <summary>
    /// Полное локальное имя инструмента
    /// </summary>
    public string LocalDescription
    {
      // This field is not copied one by one into Instrument; it survives only in the serialized
      // ProviderData.
      get => DataModel.LocalDescription;
      set
      {
        if (DataModel.LocalDescription != value)
        {
          DataModel.LocalDescription = value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Страна с которой связан финансовый инструмент
    /// </summary>
    public string Country
    {
      get => DataModel.Country;
      set
      {
        if (DataModel.Country != value)
        {
          DataModel.Country = value;
          OnPropertyChanged();
        }
      }
    }

    public string Opol
    {
      get => DataModel.Opol;
      set
      {
        if (DataModel.Opol != value)
        {
          DataModel.Opol = value;
          OnPropertyChanged();
        }
      }
    }

    public string ExchangeData
    {
      get => DataModel.ExchangeData;
      set
      {
        if (DataModel.ExchangeData != value)
        {
          DataModel.ExchangeData = value;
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

    public string BaseCurrency
    {
      get => DataModel.BaseCurrency;
      set
      {
        if (DataModel.BaseCurrency != value)
        {
          DataModel.BaseCurrency = value;
          OnPropertyChanged();
        }
      }
    }

    public string Cfi
    {
      get => DataModel.Cfi;
      set
      {
        if (DataModel.Cfi != value)
        {
          DataModel.Cfi = value;
          OnPropertyChanged();
        }
      }
    }

    public string Isin
    {
      get => DataModel.Isin;
      set
      {
        if (DataModel.Isin != value)
        {
          DataModel.Isin = value;
          OnPropertyChanged();
        }
      }
    }

    public string Sedol
    {
      get => DataModel.Sedol;
      set
      {
        if (DataModel.Sedol != value)
        {
          DataModel.Sedol = value;
          OnPropertyChanged();
        }
      }
    }

    public string Cusip
    {
      get => DataModel.Cusip;
      set
      {
        if (DataModel.Cusip != value)
        {
          DataModel.Cusip = value;
          OnPropertyChanged();
        }
      }
    }

    public double? Icb
    {
      get => DataModel.Icb;
      set
      {
        // Nullable comparison: null against null counts as equal and raises nothing, while null
        // against a number counts as a change.
        if (DataModel.Icb != value)
        {
          DataModel.Icb = value;
          OnPropertyChanged();
        }
      }
    }

    public double? Sic
    {
      get => DataModel.Sic;
      set
      {
        if (DataModel.Sic != value)
        {
          DataModel.Sic = value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Мультипликатор цены опциона
    /// </summary>
    public double? Multiplier
    {
      // For PRODUCT rows the manager writes the multiplier on the model before this wrapper
      // exists, so no change event is needed for it.
      get => DataModel.Multiplier;
      set
      {
        if (DataModel.Multiplier != value)
        {
          DataModel.Multiplier = value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Семейство финансового инструмента
    /// </summary>
    public string Product
    {
      // For futures this value is the key of the connection's ProductMultipliers map.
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

    public string Underlying
    {
      get => DataModel.Underlying;
      set
      {
        if (DataModel.Underlying != value)
        {
          DataModel.Underlying = value;
          OnPropertyChanged();
        }
      }
    }

    public double? Spc
    {
      get => DataModel.Spc;
      set
      {
        if (DataModel.Spc != value)
        {
          DataModel.Spc = value;
          OnPropertyChanged();
        }
      }
    }

    public string AdditionalUnderlying
    {
      get => DataModel.AdditionalUnderlying;
      set
      {
        if (DataModel.AdditionalUnderlying != value)
        {
          DataModel.AdditionalUnderlying = value;
          OnPropertyChanged();
        }
      }
    }

    public string Mmy
    {
      get => DataModel.Mmy;
      set
      {
        if (DataModel.Mmy != value)
        {
          DataModel.Mmy = value;
          OnPropertyChanged();
        }
      }
    }

    public DateTime? Expiration
    {
      get => DataModel.Expiration;
      set
      {
        // Nullable DateTime values compare by value, including the time part, so a change in time
        // alone still raises the event.
        if (DataModel.Expiration != value)
        {
          DataModel.Expiration = value;
          OnPropertyChanged();
        }
      }
    }

    public DateTime? LastTrade
    {
      get => DataModel.LastTrade;
      set
      {
        if (DataModel.LastTrade != value)
        {
          DataModel.LastTrade = value;
          OnPropertyChanged();
        }
      }
    }

    public double? Strike
    {
      get => DataModel.Strike;
      set
      {
        if (DataModel.Strike != value)
        {
          DataModel.Strike = value;
          OnPropertyChanged();
        }
      }
    }

    public string ExpirationStyle
    {
      get => DataModel.ExpirationStyle;
      set
      {
        if (DataModel.ExpirationStyle != value)
        {
          DataModel.ExpirationStyle = value;
          OnPropertyChanged();
        }
      }
    }

    public string SettlementStyle
    {
      get => DataModel.SettlementStyle;
      set
      {
        if (DataModel.SettlementStyle != value)
        {
          DataModel.SettlementStyle = value;
          OnPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Размерность цены
    /// </summary>
    public string PriceIncrements
    {
      get => DataModel.PriceIncrements;
      set
      {
        if (DataModel.PriceIncrements != value)
        {
          DataModel.PriceIncrements = value;
          OnPropertyChanged();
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
          OnPropertyChanged();
        }
      }
    }

    public DateTime? FirstInterestDate
    {
      get => DataModel.FirstInterestDate;
      set
      {
        if (DataModel.FirstInterestDate != value)
        {
          DataModel.FirstInterestDate = value;
          OnPropertyChanged();
        }
      }
    }

    public double? InterestRate
    {
      get => DataModel.InterestRate;
      set
      {
        if (DataModel.InterestRate != value)
        {
          DataModel.InterestRate = value;
          OnPropertyChanged();
        }
      }
    }

    public DateTime? IssueDate
    {
      get => DataModel.IssueDate;
      set
      {
        if (DataModel.IssueDate != value)
        {
          DataModel.IssueDate = value;
          OnPropertyChanged();
        }
      }
    }

    #endregion

    #region UI

    /// <summary>
    /// Флаг показывает, что поля невозможно изменить
    /// </summary>
    public bool IsReadOnly
    {
      // This flag lives only on the view model and is not stored in DataModel.
      get => _isReadOnly;
      set
      {
        if (_isReadOnly != value)
        {
          _isReadOnly = value;
          OnPropertyChanged();
        }
      }
    }

    public string ConnectionName
    {
      // ConnectionName is the only display field not backed by DataModel.
      get => _connectionName;
      set
      {
        if (_connectionName != value)
        {
          _connectionName = value;
          OnPropertyChanged();
        }
      }
    }

    #endregion

    #region Commands

    /// <summary>
    /// The command is created once in the constructor and is bound to the View method.
    /// </summary>
    public ICommand ViewCommand { get; set; }

    /// <summary>
    /// The window receives this view model and ShowDialog blocks until it is closed.
    /// </summary>
    private void View(object obj)
    {
      InstrumentWindow instrument = new(this);
      instrument.ShowDialog();
    }

    #endregion

    /// <summary>
    /// The value is a constant, so bindings always see this row as an instrument.
    /// </summary>
    public bool IsInstrument => true;

    #region InotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;

    [NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      // CallerMemberName fills in the name of the calling property setter, so each setter raises
      // the event for itself.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion
  }
}
