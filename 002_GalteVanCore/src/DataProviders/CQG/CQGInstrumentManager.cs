/*
 * Backs the CQG instrument search screen and turns a search row into the application's Instrument
 * model. FindInstruments asks the connection, when it is an IDataProvider, for instruments of the
 * selected type and symbol. It filters the reply again by symbol, sorts it and fills Instruments
 * with one CQGInstrumentViewModel per result. ProviderInstrumentToInstrument first makes the row's
 * view model fetch the full instrument record, then copies its fields and converts the type name
 * through TypeConvertTable. Busy and add-button flags are set through the WPF dispatcher while a
 * search runs.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.CQG.Models.Request;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Model.Model;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;

namespace GalteVan.Core.DataProviders.CQG;

public class CQGInstrumentManager : BaseInstrumentManager<CQGInstrumentViewModel, Models.CQGInstrument>
{
    /// <summary>
    /// Maps the type names offered in the type filter to the upper-case form stored in
    /// Instrument.Type; the table below maps them back.
    /// </summary>
    public static readonly Dictionary<string, string> TypeConvertTable = new()
    {
        {"Stock", "STOCK"},
        {"Option", "OPTION"},
        {"Future", "FUTURE"}
    };
    public static readonly Dictionary<string, string> ReverseTypeConvertTable = new()
    {
        {"STOCK", "Stock"},
        {"OPTION", "Option"},
        {"FUTURE", "Future"}
    };
    private readonly CQG _connection;
    public CQGInstrumentManager(CQG connection) : base(connection)
    {
        _connection = connection;
        InstrumentColumnCustomization = SystemOptions.Instance.GetViewOption("CQGInstruments", "Symbol", "Description", "InstrumentType", "ExchangeAbbreviation", "Currency", "TickSize");
    }

    protected override Instrument ProviderInstrumentToInstrument(CQGInstrumentViewModel providerInstrumentVm)
    {
        // Blocks on CheckFullInfo, which fetches the full record once per view model; if that
        // fetch fails the row is not converted and null is returned.
        if (providerInstrumentVm.CheckFullInfo().Result)
        {
            var model = new Instrument
            {
                DpId = providerInstrumentVm.InstrumentId,
                Symbol = providerInstrumentVm.Symbol,
                LocalSymbol = providerInstrumentVm.InstrumentGroupName,
                Country = providerInstrumentVm.Country,
                TradingHours = "",
                Currency = providerInstrumentVm.Currency,
                Exchanges = providerInstrumentVm.ExchangeAbbreviation,
                Product = "",
                Description = providerInstrumentVm.Description,
                Multiplier = 0,
                Type = TypeConvertTable.ContainsKey(providerInstrumentVm.InstrumentType) ? TypeConvertTable[providerInstrumentVm.InstrumentType] : providerInstrumentVm.InstrumentType,
                PriceIncrements = providerInstrumentVm.TickSize.ToString(CultureInfo.InvariantCulture),
                ConnectionId = _connection.Id,
                ProviderData = Serialize(providerInstrumentVm.DataModel)
            };

            return model;
        }

        return null;
    }

    protected override void FillTypes()
    {
        TypesItems = new ObservableCollection<string>() { "All", "Future", "Option", "Stock" };
        // The search starts on "All"; the backing field is set directly, not through SelectedType.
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

            if (_connection is IDataProvider provider)
            {
                await Application.Current.Dispatcher.InvokeAsync(() => { Message = "Get instruments from provider..."; });
                var request = new FindInstrumentsRequest
                {
                    Type = SelectedType,
                    Symbol = Instrument
                };
                // The hard cast throws InvalidCastException if the provider returns any other
                // instrument type.
                var instruments = (await provider.FindInstruments(request)).ToList().ConvertAll(x => (Models.CQGInstrument)x);

                // Narrows the reply again by upper-casing the search text and matching it anywhere
                // in Symbol, so "es" keeps every symbol that contains "ES"; the match itself is
                // case-sensitive.
                if (!string.IsNullOrEmpty(Instrument))
                {
                    instruments = instruments.Where(x => x.Symbol.Contains(Instrument.ToUpper())).ToList();
                }

                Instruments.Clear();
                // MaxCount counts the filtered list, not what the provider returned.
                MaxCount = instruments.Count;
                foreach (var instrument in instruments.OrderBy(x => x.Symbol))
                {
                    Instruments.Add(new CQGInstrumentViewModel(instrument, _connection)
                    {
                        ConnectionName = _connection.Name
                    });
                }

                // Selects the first row after sorting, or null when nothing matched.
                await Application.Current.Dispatcher.InvokeAsync(() => (SelectedInstrument = Instruments.FirstOrDefault()));
                // The add buttons are re-enabled only on this path; after an exception, or when
                // the connection is not an IDataProvider, they stay disabled while the finally
                // block still clears IsBusy.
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
