using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Instrument = GalteVan.Model.Model.Instrument;

namespace GalteVan.Core.DataProviders.Binance;

/// <summary>
/// Lists Binance's spot and futures symbols for the instrument picker, filtered by market type
/// and symbol text, and maps each one to the platform's Instrument record.
/// </summary>
public class BinanceInstrumentManager : BaseInstrumentManager<BinanceInstrumentViewModel, BinanceInstrument>
{
    /// <summary>
    /// Market type to the Instrument.Type text; a type missing here falls back to its enum name.
    /// </summary>
    public static readonly Dictionary<MarketType, string> TypeConvertTable = new()
    {
        { MarketType.Spot, "SPOT" },
        { MarketType.Futures, "FUTURE" }
    };

    private readonly Binance _connection;

    public BinanceInstrumentManager(Binance connection) : base(connection)
    {
        _connection = connection;
        // Adds the column layout only on first use, so a user's saved layout is kept.
        if (!SystemOptions.Instance.ViewOptions.ContainsKey("BinanceInstruments"))
        {
            SystemOptions.Instance.ViewOptions.Add("BinanceInstruments", new GridColumnCustomization
            {
                Name = "BinanceInstruments",
                Columns = new ObservableCollection<GridColumnInfo>
                {
                    new("Symbol", "Symbol", Visibility.Visible, 100),
                    new("Type", "Type", Visibility.Visible, 100),
                    new("Base", "Base", Visibility.Visible, 100),
                    new("Quote", "Quote", Visibility.Visible, 100),
                    new("PriceIncrement", "Tick Size", Visibility.Visible, 100),
                    new("MinLotSize", "Min Lot", Visibility.Visible, 100),
                    new("Notional", "Min Notional", Visibility.Visible, 100),
                }
            });
        }

        InstrumentColumnCustomization = SystemOptions.Instance.ViewOptions["BinanceInstruments"];
    }

    /// <summary>
    /// The Binance symbol is Symbol, LocalSymbol and DpId alike; Exchanges keeps the market type's
    /// name ("Spot", "Futures"), which the client reads back to choose the market.
    /// </summary>
    protected override Instrument ProviderInstrumentToInstrument(BinanceInstrumentViewModel providerInstrumentVm)
    {
        var source = providerInstrumentVm.DataModel;
        return new Instrument
        {
            Symbol = source.Symbol,
            LocalSymbol = source.Symbol,
            DpId = source.Symbol,
            ConnectionId = _connection.Id,
            Description = string.IsNullOrWhiteSpace(source.BaseAsset) || string.IsNullOrWhiteSpace(source.QuoteAsset)
                ? source.Symbol
                : $"{source.BaseAsset}/{source.QuoteAsset}",
            Currency = source.QuoteAsset,
            Exchanges = source.Type.ToString(),
            Type = TypeConvertTable.ContainsKey(source.Type) ? TypeConvertTable[source.Type] : source.Type.ToString(),
            Multiplier = 1.0,
            PriceIncrements = providerInstrumentVm.PriceIncrement,
            ProviderData = Serialize(source)
        };
    }

    protected override void FillTypes()
    {
        TypesItems = new ObservableCollection<string>
        {
            "All",
            "Spot",
            "Futures"
        };
        // Sets the backing field, so the default raises no change and starts no search.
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

            await Application.Current.Dispatcher.InvokeAsync(() => Message = "Get instruments from provider...");
            var instruments = (await _connection.GetInstruments()).Cast<BinanceInstrument>();

            if (SelectedType.ToUpper() != "ALL")
            {
                var type = SelectedType.ToUpper() == "FUTURES" ? MarketType.Futures : MarketType.Spot;
                instruments = instruments.Where(x => x.Type == type);
            }

            // Text equal to "Symbol" counts as an empty search box.
            if (!string.IsNullOrEmpty(Instrument) && Instrument != "Symbol")
            {
                instruments = instruments.Where(x => x.Symbol.Contains(Instrument.ToUpper()));
            }

            var list = instruments.OrderBy(x => x.Symbol).ToList();
            Instruments.Clear();
            MaxCount = list.Count;
            foreach (var instrument in list)
            {
                Instruments.Add(new BinanceInstrumentViewModel(instrument) { ConnectionName = _connection.Name });
            }

            await Application.Current.Dispatcher.InvokeAsync(() => SelectedInstrument = Instruments.FirstOrDefault());

            IsAddEnable = true;
            IsAddAllEnable = true;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
