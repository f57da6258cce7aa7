/*
 * Searches the Interactive Brokers connection for instruments and turns a chosen result into the
 * application's Instrument model. A search sends the selected type and the entered symbol as a
 * FindInstrumentsRequest. It then refills Instruments with view models sorted by symbol and
 * selects the first one. ProviderInstrumentToInstrument later maps a view model's fields into an
 * Instrument, translating type codes through TypeConvertTable. The constructor loads the saved
 * column layout, and FillTypes supplies the type choices with STK preselected.
 */
using System.Collections.ObjectModel;
using System.Windows;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models.Request;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.InteractiveBrokers
{
    public class InteractiveBrokersInstrumentManager : BaseInstrumentManager<IBInstrumentViewModel, IBInstrument>
    {
        /// <summary>
        /// Maps IB type codes to the model's type names; a code with no entry here, such as CASH,
        /// passes through ProviderInstrumentToInstrument unchanged.
        /// </summary>
        public static readonly Dictionary<string, string> TypeConvertTable = new()
        {
            {"STK", "STOCK"},
            {"OPT", "OPTION"},
            {"FUT", "FUTURE"},
            {"IND", "INDEX"},
        };

        /// <summary>
        /// Inverse of TypeConvertTable, taking a model type name back to its IB code, e.g. FUTURE
        /// to FUT.
        /// </summary>
        public static readonly Dictionary<string, string> ReverseTypeConvertTable = new()
        {
            {"STOCK", "STK"},
            {"OPTION", "OPT"},
            {"FUTURE", "FUT"},
            {"INDEX", "IND"},
        };

        private readonly InteractiveBrokers _connection;

        public InteractiveBrokersInstrumentManager(InteractiveBrokers connection) : base(connection)
        {
            _connection = connection;
            // Column layout of the result list comes from the view options stored under
            // "IBInstruments", a default one when none is saved.
            InstrumentColumnCustomization = SystemOptions.Instance.GetViewOption("IBInstruments", "Symbol", "LocalSymbol", "Type", "Exchange", "Currency", "LongName");
        }

        /// <summary>
        /// Fields are copied one to one, except that Country and Product are always empty strings.
        /// </summary>
        protected override Instrument ProviderInstrumentToInstrument(IBInstrumentViewModel providerInstrumentVm)
        {
            var instrument = new Instrument
            {
                DpId = providerInstrumentVm.ConId.ToString(),
                Symbol = providerInstrumentVm.Symbol,
                LocalSymbol = providerInstrumentVm.LocalSymbol,
                Country = "",
                TradingHours = providerInstrumentVm.TradingHours,
                Currency = providerInstrumentVm.Currency,
                Exchanges = providerInstrumentVm.Exchange,
                Product = "",
                Description = providerInstrumentVm.LongName
            };

            // The comma is replaced by a dot before an invariant-culture parse, so "0,5" and "0.5"
            // both give 0.5; an empty or unparsable value leaves Multiplier unset.
            if (!string.IsNullOrEmpty(providerInstrumentVm.Multiplier) &&
                double.TryParse(providerInstrumentVm.Multiplier.Replace(",", "."),
                    System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out double multiplier))
            {
                instrument.Multiplier = multiplier;
            }

            // For example, "FUT" becomes "FUTURE", while "BOND" has no entry and is stored as
            // "BOND".
            instrument.Type = TypeConvertTable.ContainsKey(providerInstrumentVm.Type) ?
                TypeConvertTable[providerInstrumentVm.Type] : providerInstrumentVm.Type;
            // Invariant formatting always writes a dot, so a MinTick of 0.25 is stored as "0.25"
            // whatever the machine's culture.
            instrument.PriceIncrements = providerInstrumentVm.MinTick.ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            instrument.ConnectionId = _connection.Id;
            // The view model's DataModel is serialized into ProviderData, which keeps provider
            // data beyond the mapped fields.
            instrument.ProviderData = Serialize(providerInstrumentVm.DataModel);

            return instrument;
        }

        protected override void FillTypes()
        {
            TypesItems = new ObservableCollection<string>
            {
                "STK",
                "OPT",
                "FUT",
                "CONTFUT",
                "CASH",
                "BOND",
                "CFD",
                "FOP",
                "WAR",
                "IOPT",
                "FWD",
                "BAG",
                "IND",
                "BILL",
                "FUND",
                "FIXED",
                "SLB",
                "NEWS",
                "CMDTY",
                "BSK",
                "ICU",
                "ICS"
            };

            // Writes the inherited field rather than the SelectedType property, so STK is the
            // preselected type once the list is built.
            _selectedType = "STK";
        }

        protected override async Task FindInstruments()
        {
            // The finally block clears IsBusy even when the request or the cast throws; the
            // exception itself still reaches the caller.
            try
            {
                // These UI-bound flags are set through the dispatcher; Add and Add all stay
                // disabled until a search completes.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsBusy = true;
                    IsAddEnable = false;
                    IsAddAllEnable = false;
                });

                var p = _connection;
                // With no connection the method only toggles IsBusy, and both add actions stay
                // disabled.
                if (p != null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() => { Message = "Get instruments from provider..."; });
                    var request = new FindInstrumentsRequest
                    {
                        Type = SelectedType,
                        Symbol = Instrument
                    };

                    // Each result is cast to IBInstrument; an item of another type throws
                    // InvalidCastException before Clear runs, so the old list stays untouched.
                    var instruments = (await p.FindInstruments(request)).ToList()
                        .ConvertAll(x => (IBInstrument)x);
                    Instruments.Clear();
                    MaxCount = instruments.Count;
                    // Results are added in ascending Symbol order, so a search returning B and
                    // then A shows A first.
                    foreach (var instrument in instruments.OrderBy(x => x.Symbol))
                    {
                        Instruments.Add(new IBInstrumentViewModel(instrument)
                        {
                            ConnectionName = _connection.Name
                        });
                    }

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // FirstOrDefault yields null when nothing was found, which leaves no
                        // selection.
                        SelectedInstrument = Instruments.FirstOrDefault();
                    });

                    // Adding is enabled after any search that had a connection, even one that
                    // returned no instruments.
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
