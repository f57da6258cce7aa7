/*
 * Searches a dxFeed connection for instruments and fills the list that instruments are picked
 * from. FindInstruments builds a FindInstrumentsRequest from the selected type and the typed
 * symbol, then queries the provider. It fills multipliers for PRODUCT rows from a
 * product-to-multiplier map kept on the connection, then reloads Instruments sorted by symbol.
 * Busy flags and status messages are set through the WPF dispatcher around the query.
 * ProviderInstrumentToInstrument maps one row to the shared Instrument model and stores the full
 * provider record serialized in ProviderData.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.DxFeed.Models;
using GalteVan.Core.DataProviders.DxFeed.Models.Request;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.DxFeed
{
  public class DxFeedInstrumentManager : BaseInstrumentManager<DxFeedInstrumentViewModel, DxFeedInstrument>
  {
    /// <summary>
    /// The connection is the provider for searches, the holder of the cached ProductMultipliers
    /// map, and the source of the Id and Name stamped on results.
    /// </summary>
    private readonly DxFeed _connection;

    public DxFeedInstrumentManager(DxFeed connection)
      : base(connection)
    {
      _connection = connection;
      // The column layout of the result list is read from the "DxFeedInstruments" view options
      // entry, a default one when none is saved.
      InstrumentColumnCustomization = SystemOptions.Instance.GetViewOption("DxFeedInstruments", "Symbol", "Type", "Description", "Exchanges", "Currency", "Expiration");
    }

    /// <summary>
    /// Only the common fields are copied one by one; provider-only fields such as Isin or Strike
    /// reach the Instrument only through the serialized DataModel in ProviderData.
    /// </summary>
    protected override Instrument ProviderInstrumentToInstrument(DxFeedInstrumentViewModel providerInstrumentVm)
    {
      return new Instrument
      {
        Symbol = providerInstrumentVm.Symbol,
        LocalSymbol = providerInstrumentVm.LocalSymbol,
        Country = providerInstrumentVm.Country,
        TradingHours = providerInstrumentVm.TradingHours,
        Currency = providerInstrumentVm.Currency,
        Exchanges = providerInstrumentVm.Exchanges,
        Product = providerInstrumentVm.Product,
        Description = providerInstrumentVm.Description,
        Multiplier = providerInstrumentVm.Multiplier,
        Type = providerInstrumentVm.Type,
        PriceIncrements = providerInstrumentVm.PriceIncrements,
        ConnectionId = _connection.Id,
        ProviderData = Serialize(providerInstrumentVm.DataModel)
      };
    }

    /// <summary>
    /// The type list runs from the "ALL" sentinel, which FindInstruments turns into an unfiltered
    /// request, through each provider type string, which is sent as the TYPE filter as it stands.
    /// </summary>
    protected override void FillTypes()
    {
      TypesItems = new ObservableCollection<string>
      {
        "ALL",
        "PRODUCT",
        "FUTURE",
        "INDEX",
        "BOND",
        "ETF",
        "FOREX",
        "MONEY_MARKET_FUND",
        "MUTUAL_FUND",
        "OPTION",
        "STOCK",
        "SPREAD",
        "WARRANT",
        "CFD",
        "CATEGORY:FRED",
        "OTHER",
        "REMOVED"
      };
      // The backing field is set directly, so the default "ALL" takes effect without raising a
      // change notification for SelectedType.
      _selectedType = "ALL";
    }

    /// <summary>
    /// IsBusy is cleared in the finally block, but the Add buttons are re-enabled only on the
    /// success path, so they stay disabled if the query throws.
    /// </summary>
    protected override async Task FindInstruments()
    {
      try
      {
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
          IsBusy = true;
          IsAddEnable = false;
          IsAddAllEnable = false;
        });

        // If the connection does not implement IDataProvider, nothing is queried, and only IsBusy
        // is reset.
        if (_connection is IDataProvider provider)
        {
          await Application.Current.Dispatcher.InvokeAsync(() => { Message = "Get instruments from provider..."; });
          FindInstrumentsRequest request = new();
          // For "ALL", Type stays null, so no type filter is sent.
          if (SelectedType != "ALL")
          {
            request.Type = SelectedType;
          }

          // A typed "ES" becomes "*ES*", a contains-style pattern; an empty box, or the text
          // "Symbol", leaves Symbol null.
          if (!string.IsNullOrEmpty(Instrument) && Instrument != "Symbol")
          {
            request.Symbol = "*" + Instrument + "*";
          }

          List<DxFeedInstrument> instruments = (await provider.FindInstruments(request)).ToList()
            .ConvertAll(x => (DxFeedInstrument)x);
          await Application.Current.Dispatcher.InvokeAsync(() => Message = "Set products multiplier...");
          List<DxFeedInstrument> instrumentList = instruments.ToList();
          // The type is upper-cased, so "product" and "PRODUCT" both match; a row with a null Type
          // throws here.
          List<DxFeedInstrument> products = instrumentList.Where(x => x.Type.ToUpper() == "PRODUCT").ToList();

          // The futures lookup runs only while the connection's map is empty, so it happens once
          // per connection and later searches reuse the map.
          if (products.Any() && !_connection.ProductMultipliers.Any())
          {
            FindInstrumentsRequest findRequest = new() { Type = "FUTURE" };
            List<DxFeedInstrument> allDxFeedInstruments = (await provider.FindInstruments(findRequest)).ToList()
              .ConvertAll(x => (DxFeedInstrument)x);

            // Futures are grouped by Product, and each group keeps the multiplier of its first
            // member, for example all futures with Product "X" give the map entry "X" → that first
            // multiplier.
            _connection.ProductMultipliers = allDxFeedInstruments.GroupBy(x => x.Product)
              .ToDictionary(x => x.Key, y => y.FirstOrDefault().Multiplier);
          }

          foreach (DxFeedInstrument dxFeedInstrument in products)
          {
            // A PRODUCT row's Symbol is matched against the futures' Product key; rows without a
            // match keep their provider multiplier.
            if (_connection.ProductMultipliers.ContainsKey(dxFeedInstrument.Symbol))
            {
              dxFeedInstrument.Multiplier = _connection.ProductMultipliers[dxFeedInstrument.Symbol];
            }
          }
          
          Instruments.Clear();
          // MaxCount is the total number of rows returned by the search.
          MaxCount = instrumentList.Count;
          foreach (var feedInstrument in instrumentList.OrderBy(x => x.Symbol))
          {
            Instruments.Add(new DxFeedInstrumentViewModel(feedInstrument) { ConnectionName = _connection.Name });
          }

          // SelectedInstrument becomes null when the search returned nothing.
          await Application.Current.Dispatcher.InvokeAsync(() => SelectedInstrument = Instruments.FirstOrDefault());

          IsAddEnable = true;
          IsAddAllEnable = true;
        }
      }
      finally
      {
        IsBusy = false;
      }
    }
  }
}
