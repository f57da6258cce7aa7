/*
 * Loads Hyperliquid instruments from the connection's data provider, filters them by market type
 * and symbol text, and fills a sorted list of view models for the instrument picker grid. The
 * constructor makes sure a column layout exists in the shared view options before any list is
 * shown. FindInstruments drives the busy and add-button flags around one provider fetch.
 * ProviderInstrumentToInstrument and TypeConvertTable turn a chosen row into the platform's
 * generic Instrument, keeping the raw provider record serialized inside it.
 */
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using System.Windows;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Controllers;
using System.Windows.Threading;
using GalteVan.Model.Model;
using GalteVan.Core.Classes;

namespace GalteVan.Core.DataProviders.Hyperliquid;

public class HyperliquidInstrumentManager : BaseInstrumentManager<HyperliquidInstrumentViewModel, HyperliquidInstrument>
{
    private readonly Hyperliquid _connection;

    public HyperliquidInstrumentManager(Hyperliquid connection) : base(connection)
    {
        _connection = connection;
        // The default layout is added only when the key is absent, so a layout already stored
        // under this key is kept unchanged.
        if (!SystemOptions.Instance.ViewOptions.ContainsKey("HyperliquidInstruments"))
        {
            SystemOptions.Instance.ViewOptions.Add("HyperliquidInstruments", new GridColumnCustomization
            {
                Name = "HyperliquidInstruments",
                Columns = new ObservableCollection<GridColumnInfo>
                {
                    new("Symbol", "Symbol", Visibility.Visible, 100),
                    new("Type", "Type", Visibility.Visible, 100),
                    new("Exchanges", "Exchange", Visibility.Visible, 100),
                    new("Description", "Description", Visibility.Visible, 100),
                    new("TickSize", "Tick Size", Visibility.Visible, 100),
                    new("MaxLeverage", "Max Lev", Visibility.Visible, 100),
                }
            });
        }

        // This binds the grid to the stored entry itself rather than to a new object, so column
        // changes land in SystemOptions.
        InstrumentColumnCustomization = SystemOptions.Instance.ViewOptions["HyperliquidInstruments"];
    }

    protected override Instrument ProviderInstrumentToInstrument(HyperliquidInstrumentViewModel providerInstrumentVm)
    {
        // Exchanges gets the enum name, for example "Perpetual", while Type goes through
        // TypeConvertTable. Perpetual becomes "FUTURE", Spot becomes "SPOT", and any other market
        // type falls back to its enum name. The invariant culture keeps a 0.01 tick as "0.01" on
        // every locale.
        return new Instrument
        {
            Symbol = providerInstrumentVm.Symbol,
            LocalSymbol = "",
            Country = "",
            TradingHours = "",
            Currency = providerInstrumentVm.DataModel.QuoteAsset,
            Exchanges = providerInstrumentVm.Type.ToString(),
            Product = providerInstrumentVm.Symbol,
            Description = providerInstrumentVm.Description,
            Multiplier = providerInstrumentVm.DataModel.Multiplier,
            PriceIncrements = providerInstrumentVm.TickSize.ToString(CultureInfo.InvariantCulture),
            ConnectionId = _connection.Id,
            ProviderData = Serialize(providerInstrumentVm.DataModel),
            Type = TypeConvertTable.ContainsKey(providerInstrumentVm.Type)
                ? TypeConvertTable[providerInstrumentVm.Type]
                : providerInstrumentVm.Type.ToString()
        };
    }
    public static readonly Dictionary<HyperliquidMarketType, string> TypeConvertTable = new()
    {
        { HyperliquidMarketType.Perpetual, "FUTURE" },
        { HyperliquidMarketType.Spot, "SPOT" }
    };

    protected override void FillTypes()
    {
        TypesItems = new ObservableCollection<string>
        {
            "All",
            "Perpetual",
            "Spot"
        };
        // Assigning the backing field directly means no property setter runs for this default.
        _selectedType = "All";
    }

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

            var provider = _connection as IDataProvider;
            if (provider != null)
            {
                await Application.Current.Dispatcher.InvokeAsync(() => Message = "Get instruments from provider...");
                // Every item the provider returns must be a HyperliquidInstrument, or the cast
                // throws.
                var allInstruments = (await provider.GetInstruments()).ToList().ConvertAll(x => (HyperliquidInstrument)x);

                // Фильтрация по типу рынка
                if (SelectedType.ToUpper() != "ALL")
                {
                    // Only upper-cased "SPOT" picks Spot. Every other value that is not "ALL"
                    // filters to Perpetual, so the strings in FillTypes must stay in step with
                    // this test.
                    var filterType = SelectedType.ToUpper() == "SPOT" 
                        ? HyperliquidMarketType.Spot 
                        : HyperliquidMarketType.Perpetual;
                    allInstruments = allInstruments.Where(x => x.Type == filterType).ToList();
                }

                // Фильтрация по поиску
                if (!string.IsNullOrEmpty(Instrument) && Instrument != "Symbol")
                {
                    // Contains is ordinal and case-sensitive, so "BT" matches "BTC" but not "btc".
                    // An empty search box or the text "Symbol" skips this filter.
                    allInstruments = allInstruments.Where(x => 
                        x.Symbol.Contains(Instrument)).ToList();
                }

                var list = allInstruments.ToList();
                Instruments.Clear();
                // MaxCount is the count after both filters, not the provider's total.
                MaxCount = list.Count;
                
                // Сортировка по символу
                foreach (var instrument in list.OrderBy(x => x.Symbol))
                {
                    Instruments.Add(new HyperliquidInstrumentViewModel(instrument)
                    {
                        ConnectionName = _connection.Name
                    });
                }

                // When nothing matched, FirstOrDefault leaves SelectedInstrument null.
                await Application.Current.Dispatcher.InvokeAsync(() => SelectedInstrument = Instruments.FirstOrDefault());
                
                // These flags are re-enabled only on this path. If the connection is not an
                // IDataProvider, or the fetch throws, they stay false while IsBusy is still
                // cleared.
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
