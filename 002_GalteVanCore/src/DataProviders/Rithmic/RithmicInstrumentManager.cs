/*
 * Searches the Rithmic connection for futures contracts matching a typed root or contract term and
 * lists them in a filterable grid, from which rows are turned into Instrument objects.
 * FindInstruments runs the symbol lookups on a background task, and every change to the
 * collections and flags goes through the WPF dispatcher. The search term is normalized and mapped
 * to the exchanges to query. Results are deduplicated by exchange and symbol, kept only if the
 * approved catalog allows them, and ranked. If a ".CME-Delayed" term finds nothing, a contract is
 * built by hand. The grid's columns are stored under "RithmicInstruments" in the shared system
 * options, and any missing default columns are added.
 */
namespace GalteVan.Core.DataProviders.Rithmic
{
    using System.Collections.ObjectModel;
    using GalteVan.Core.DataProviders.Common;
    using GalteVan.Core.DataProviders.Rithmic.Models;
    using GalteVan.Model.Model;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using GalteVan.Core.Classes;
    using GalteVan.Core.Controllers;
    using GalteVan.Core.Market;
    using com.omnesys.rapi;

    public class RithmicInstrumentManager : BaseInstrumentManager<RithmicInstrumentViewModel, RithmicInstrument>
    {
        /// <summary>
        /// The connection is also passed to the base class. Its Client must be a RithmicClient
        /// before a search can run, and its Options supply the symbology display style.
        /// </summary>
        private readonly Rithmic _connection;
        /// <summary>
        /// Starts as "All", which means no exchange filter in the view and a search of every
        /// catalog exchange for the root.
        /// </summary>
        private string _selectedExchange = "All";

        /// <summary>
        /// Rebuilt after each search from the exchanges actually returned, always with "All" first.
        /// </summary>
        public ObservableCollection<string> ExchangeItems { get; } = new ObservableCollection<string>();

        public RithmicInstrumentManager(Rithmic connection) : base(connection)
        {
            _connection = connection;
            // The filter is installed before any search, so every row shown is checked against
            // type, exchange and the typed text.
            InstrumentsView.Filter = InstrumentsViewFilter;
            // Lets typing in Instrument re-filter the current rows at once, without running a new
            // search.
            PropertyChanged += RithmicInstrumentManager_PropertyChanged;

            // Defaults are written only when no layout is saved yet. A saved layout is kept as it
            // is, and EnsureDefaultColumns then adds any column it lacks.
            if (!SystemOptions.Instance.ViewOptions.ContainsKey("RithmicInstruments"))
            {
                SystemOptions.Instance.ViewOptions.Add(
                    "RithmicInstruments",
                    new GridColumnCustomization
                    {
                        Name = "RithmicInstruments",
                        Columns = new ObservableCollection<GridColumnInfo>
                        {
                            new GridColumnInfo("Contract", "Contract", Visibility.Visible, 100),
                            new GridColumnInfo("Symbol", "Symbol", Visibility.Visible, 100),
                            new GridColumnInfo("Exchange", "Exchange", Visibility.Visible, 100),
                            new GridColumnInfo("Product", "Product", Visibility.Visible, 100),
                            new GridColumnInfo("Description", "Description", Visibility.Visible, 100)
                        }
                    });
            }

            // Uses the instance held in the shared options, so later column edits land in that
            // stored layout.
            InstrumentColumnCustomization = SystemOptions.Instance.ViewOptions["RithmicInstruments"];
            EnsureDefaultColumns();
        }

		public string SelectedExchange
		{
			get => _selectedExchange;
			set
			{
				// This guard skips the notification and the refresh when the value does not
				// change, including when RefreshExchangeItems sets the same value again.
				if (_selectedExchange == value)
				{
					return;
				}

				_selectedExchange = value;
				OnPropertyChanged(nameof(SelectedExchange));
				InstrumentsView.Refresh();
			}
		}

        /// <summary>
        /// Copies the view model into an Instrument. Fields read from the underlying
        /// RithmicInstrument fall back to "" or a multiplier of 1 when it is null. Symbol fills
        /// Symbol, LocalSymbol and DpId alike.
        /// </summary>
        protected override Instrument ProviderInstrumentToInstrument(RithmicInstrumentViewModel providerInstrumentVm)
        {
            var instrument = new Instrument
            {
                Symbol = providerInstrumentVm.Symbol,
                LocalSymbol = providerInstrumentVm.Symbol,
                Country = providerInstrumentVm.Instrument?.Country ?? "",
                TradingHours = providerInstrumentVm.Instrument?.TradingHours ?? "",
                Currency = providerInstrumentVm.Instrument?.Currency ?? "",
                Exchanges = providerInstrumentVm.Exchange,
                Product = providerInstrumentVm.Product,
                Description = providerInstrumentVm.Description,
                Multiplier = providerInstrumentVm.Instrument?.Multiplier ?? 1,
                PriceIncrements = providerInstrumentVm.TickSize.ToString(CultureInfo.InvariantCulture),
                Type = providerInstrumentVm.ProductType,
                DpId = providerInstrumentVm.Symbol,
            };

            // Runs only after every field has been set, so the contract specs see the complete
            // instrument.
            FuturesContractSpecs.ApplyToInstrument(instrument);

            if (_connection != null)
            {
                instrument.ConnectionId = _connection.Id;
            }

            // ProviderData keeps the underlying provider instrument in the base class's serialized
            // form.
            instrument.ProviderData = Serialize(providerInstrumentVm.Instrument);

            return instrument;
        }

		/// <summary>
		/// Default type is "Future", which matches FindInstruments keeping only futures. The field
		/// is set directly, so no change notification is raised. ExchangeItems holds only "All"
		/// until a search fills it.
		/// </summary>
		protected override void FillTypes()
		{
			TypesItems = new ObservableCollection<string>
			{
				"All",
				"Future",
				"Option",
				"Strategy"
			};

			_selectedType = "Future";

			ExchangeItems.Clear();
			ExchangeItems.Add("All");
		}

		protected override async Task FindInstruments()
        {
            try
            {
                // Busy state is set on the UI thread before any work starts, and both Add buttons
                // stay disabled until results arrive.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsBusy = true;
                    IsAddEnable = false;
                    IsAddAllEnable = false;
                }); 

                // A blank term clears the results and shows a hint instead of querying the server.
                if (string.IsNullOrWhiteSpace(Instrument))
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        Instruments.Clear();
                        InstrumentsView.Refresh();
                        MaxCount = 0;
                        Message = "Enter a root symbol like ES, NQ, CL, GC, or a contract term like 06-26";
                        IsBusy = false;
                        IsAddEnable = false;
                        IsAddAllEnable = false;
                    });

                    return;
                }

                // The search needs a RithmicClient. Any other client, or none, goes to the "not
                // available" branch.
                var client = _connection.Client;
                if (client is RithmicClient rithmicClient)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        Message = $"Searching {SelectedExchange} for '{Instrument.Trim()}'...";
                    });

                    var searchTerm = Instrument.Trim();
                    // Checks the term against the catalog first, so terms that cannot reach an
                    // allowed root send no queries at all.
                    if (!RithmicAllowedInstrumentCatalog.CanSearchTermMatchAllowedRoot(searchTerm))
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            Instruments.Clear();
                            MaxCount = 0;
                            Message = $"No approved Rithmic futures contracts found for '{searchTerm}'";
                            IsAddEnable = false;
                            IsAddAllEnable = false;
                            IsBusy = false;
                            InstrumentsView.Refresh();
                        });

                        return;
                    }

					// "All" or a blank selection becomes an empty string, which
					// BuildSearchExchanges reads as every exchange for the root.
					var selectedExchange = string.IsNullOrWhiteSpace(SelectedExchange) ||
						string.Equals(SelectedExchange, "All", StringComparison.OrdinalIgnoreCase)
						? string.Empty
						: SelectedExchange;

					// A term with ".CME-Delayed" makes BuildSearchExchanges query both CME and
					// CME-Delayed whatever is selected. A selected "CME-Delayed" without that
					// suffix is searched as "CME", which BuildSearchExchanges expands back to CME
					// plus CME-Delayed.
					if (searchTermContainsDelayedSuffix(searchTerm))
					{
						selectedExchange = "CME-Delayed";
					}
					else if (string.Equals(selectedExchange, "CME-Delayed", StringComparison.OrdinalIgnoreCase))
					{
						selectedExchange = "CME";
					}

                    var symbologyDisplayStyle = GetSymbologyDisplayStyle();
                    var exchangesToSearch = BuildSearchExchanges(selectedExchange, searchTerm).ToArray();

                    // Runs one SearchSymbols call per exchange, in order, on the thread pool. Each
                    // hit is tagged with the exchange it was requested from. The dedup key uses
                    // the result's exchange when present, else the requested one. For example,
                    // "ESM6" returned with Exchange "CME" by both the CME and the CME-Delayed
                    // query collapses to the single key "CME|ESM6".
                    var results = await Task.Run(() =>
                    {
						return exchangesToSearch
							.SelectMany(
								targetExchange => rithmicClient.SearchSymbols(targetExchange, searchTerm)
									.Where(result => result != null)
									.Select(result => new { Result = result, RequestedExchange = targetExchange }))
							.GroupBy(
								item => (string.IsNullOrWhiteSpace(item.Result.Exchange) ? item.RequestedExchange : item.Result.Exchange) + "|" + item.Result.Symbol,
								StringComparer.OrdinalIgnoreCase)
							.Select(group => group.First())
							.ToList();
                    });

                    // Builds RithmicInstrument objects and keeps allowed futures that match the
                    // term. It deduplicates again, because CreateInstrument trims symbols and keys
                    // that differed by whitespace can now merge. Rows are ordered by rank first,
                    // then contract date value, year-month, product and display name.
                    var contracts = results
                        .Where(item => item.Result != null && !string.IsNullOrWhiteSpace(item.Result.Symbol))
                        .Select(item => CreateInstrument(item.Result, item.RequestedExchange, symbologyDisplayStyle))
                        .Where(instrument => instrument != null
                            && RithmicAllowedInstrumentCatalog.IsAllowedInstrument(instrument)
                        && string.Equals(instrument.ProductType, "Future", StringComparison.OrdinalIgnoreCase)
                        && MatchesRequestedContract(instrument, searchTerm))
                        .GroupBy(instrument => instrument.Exchange + "|" + instrument.Symbol, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First())
						.OrderBy(instrument => GetContractSortRank(instrument, searchTerm))
                        .ThenBy(instrument => GetContractDateSortValue(instrument))
                        .ThenBy(instrument => GetContractYearMonthKey(instrument))
                        .ThenBy(instrument => instrument.Product)
                        .ThenBy(instrument => GetContractDisplayName(instrument))
                        .ToList();

                    // The hand-built delayed contract is used only when nothing else survived, and
                    // only for ".CME-Delayed" terms. It skips the approval and product-type
                    // filters above.
                    if (contracts.Count == 0 && TryCreateManualDelayedInstrument(searchTerm, symbologyDisplayStyle, out var manualDelayedContract))
                    {
                        contracts.Add(manualDelayedContract);
                    }

                    // All collection changes happen on the UI thread. RefreshExchangeItems runs
                    // before the final refresh so the exchange selection is settled, and the first
                    // visible row is then selected. MaxCount counts every contract, even rows the
                    // view filter then hides.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        Instruments.Clear();

                        foreach (var contract in contracts)
                        {
                            Instruments.Add(new RithmicInstrumentViewModel(contract));
                        }

                        MaxCount = contracts.Count;
                        Message = contracts.Count == 0
                            ? $"No approved Rithmic futures contracts found for '{Instrument.Trim()}'"
                            : $"Found {contracts.Count} approved contracts";

                        IsAddEnable = contracts.Count > 0;
                        IsAddAllEnable = contracts.Count > 0;
                        IsBusy = false;
                        RefreshExchangeItems();
                        InstrumentsView.Refresh();
                        SelectedInstrument = InstrumentsView.Cast<RithmicInstrumentViewModel>().FirstOrDefault();
                    });
                }
                else
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        Message = "Rithmic connection is not available";
                        IsBusy = false;
                    });
                }
            }
            catch (Exception ex)
            {
                // Shows and logs the error and clears IsBusy. The Add flags stay false from the
                // start of the search.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
	                Message = $"Error: {ex.Message}";
	                IsBusy = false;
                });

                LogController.Print($"Error finding Rithmic instruments: {ex.Message}", true);
            }
        }

		/// <summary>
		/// Checks type, then exchange, then text; anything that is not a RithmicInstrumentViewModel
		/// is hidden. The same Instrument text that drove the search also filters rows as a
		/// case-insensitive substring of Symbol, Contract, Description or Exchange. For example,
		/// "06-26" must appear in one of those fields or the row is hidden.
		/// </summary>
		private bool InstrumentsViewFilter(object obj)
		{
			if (obj is not RithmicInstrumentViewModel item)
			{
				return false;
			}

			if (!string.IsNullOrWhiteSpace(SelectedType) &&
				!string.Equals(SelectedType, "All", StringComparison.OrdinalIgnoreCase) &&
				!string.Equals(item.ProductType, SelectedType, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

			if (!string.IsNullOrWhiteSpace(SelectedExchange) &&
                !string.Equals(SelectedExchange, "All", StringComparison.OrdinalIgnoreCase) &&
				!string.Equals(item.Exchange, SelectedExchange, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}

            if (string.IsNullOrWhiteSpace(Instrument))
            {
                return true;
            }

            var search = Instrument.Trim();

            return Contains(item.Symbol, search) ||
                   Contains(item.Contract, search) ||
                   Contains(item.Description, search) ||
                   Contains(item.Exchange, search);
        }

        /// <summary>
        /// Lists the distinct, non-blank exchanges, case-insensitive and sorted, after "All". If
        /// the current selection is not in the list (an ordinal, case-sensitive check here), it
        /// becomes "CME" when present, else "All". That setter refreshes the view.
        /// </summary>
        private void RefreshExchangeItems()
        {
				var exchangeItems = Instruments
					.Select(x => x.Exchange)
					.Where(x => !string.IsNullOrWhiteSpace(x))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					.OrderBy(x => x)
					.ToList();

            ExchangeItems.Clear();
            ExchangeItems.Add("All");

            foreach (var exchange in exchangeItems)
            {
                ExchangeItems.Add(exchange);
            }

            if (string.IsNullOrWhiteSpace(SelectedExchange) || !ExchangeItems.Contains(SelectedExchange))
            {
                SelectedExchange = ExchangeItems.Contains("CME") ? "CME" : "All";
            }
        }

        private static bool Contains(string value, string search)
        {
            // A null or blank value never matches, and the comparison ignores case.
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Contains(search, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A term of one to four letters matches by root only. For example, "NQ" accepts Product
        /// "NQ", Symbol "NQ", or the micro root "MNQ". Other terms are tried as a raw substring of
        /// Symbol, Description or Exchange. Month-year terms like "6/26" become "6-26" and are
        /// looked for in the display name. Anything left is matched in normalized form against
        /// Symbol, display name, Description or Product. A null instrument or blank term always
        /// passes.
        /// </summary>
        private static bool MatchesRequestedContract(RithmicInstrument instrument, string searchTerm)
        {
            if (instrument == null || string.IsNullOrWhiteSpace(searchTerm))
            {
                return true;
            }

            var normalizedSearch = NormalizeSearchTerm(searchTerm);

			if (System.Text.RegularExpressions.Regex.IsMatch(normalizedSearch, @"^[A-Z]{1,4}$"))
			{
				return DoesRootMatchSearch(instrument.Product, normalizedSearch) ||
					   string.Equals(instrument.Symbol, normalizedSearch, StringComparison.OrdinalIgnoreCase) ||
					   DoesRootMatchSearch(RithmicAllowedInstrumentCatalog.ExtractRoot(instrument.Symbol), normalizedSearch);
			}

            if (Contains(instrument.Symbol, searchTerm) ||
                Contains(instrument.Description, searchTerm) ||
                Contains(instrument.Exchange, searchTerm))
            {
                return true;
            }

			if (System.Text.RegularExpressions.Regex.IsMatch(normalizedSearch, @"^\d{1,2}[-/]\d{2,4}$"))
			{
				var displaySearch = normalizedSearch.Replace("/", "-");
				return Contains(GetContractDisplayName(instrument), displaySearch);
			}

            return Contains(instrument.Symbol, normalizedSearch) ||
                   Contains(GetContractDisplayName(instrument), normalizedSearch) ||
                   Contains(instrument.Description, normalizedSearch) ||
                   Contains(instrument.Product, normalizedSearch);
        }

		/// <summary>
		/// Lower ranks sort first. For a letter-only term like "ES", Product "ES" gets 0 and "MES"
		/// gets 1. Otherwise a display name starting with the term and a space gets 2, a symbol
		/// containing the raw term gets 3, a symbol starting with the normalized term gets 4, and
		/// anything else gets 10. A null instrument gets 99.
		/// </summary>
		private static int GetContractSortRank(RithmicInstrument instrument, string searchTerm)
		{
			if (instrument == null)
			{
				return 99;
			}

			var normalizedSearch = NormalizeSearchTerm(searchTerm);
			if (string.IsNullOrWhiteSpace(normalizedSearch))
			{
				return 10;
			}

			if (System.Text.RegularExpressions.Regex.IsMatch(normalizedSearch, @"^[A-Z]{1,4}$"))
			{
				if (string.Equals(instrument.Product, normalizedSearch, StringComparison.OrdinalIgnoreCase))
				{
					return 0;
				}

				if (DoesRootMatchSearch(instrument.Product, normalizedSearch))
				{
					return 1;
				}
			}

			var displayName = GetContractDisplayName(instrument);
			if (displayName.StartsWith(normalizedSearch + " ", StringComparison.OrdinalIgnoreCase))
			{
				return 2;
			}

			if (Contains(instrument.Symbol, searchTerm))
			{
				return 3;
			}

			if (instrument.Symbol.StartsWith(normalizedSearch, StringComparison.OrdinalIgnoreCase))
			{
				return 4;
			}

			return 10;
		}

		/// <summary>
		/// True for an exact, case-insensitive match, or for a longer root that starts with "M" and
		/// ends with the search. For example, "MES" matches "ES" and "MGC" matches "GC", while "ES"
		/// does not match "MES".
		/// </summary>
		private static bool DoesRootMatchSearch(string root, string normalizedSearch)
		{
			if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(normalizedSearch))
			{
				return false;
			}

			return string.Equals(root, normalizedSearch, StringComparison.OrdinalIgnoreCase) ||
				   (root.Length > normalizedSearch.Length &&
					root.EndsWith(normalizedSearch, StringComparison.OrdinalIgnoreCase) &&
					root.StartsWith("M", StringComparison.OrdinalIgnoreCase));
		}

        /// <summary>
        /// Today's date is passed in, so this sort value can depend on the day the search runs.
        /// </summary>
        private static int GetContractDateSortValue(RithmicInstrument instrument)
        {
            return RithmicAllowedInstrumentCatalog.GetContractSearchSortValue(
                instrument?.Symbol,
                GetContractDisplayName(instrument),
                DateTime.Today);
        }

        private static int GetContractYearMonthKey(RithmicInstrument instrument)
        {
            return RithmicAllowedInstrumentCatalog.GetContractYearMonthKey(
                instrument?.Symbol,
                GetContractDisplayName(instrument));
        }

        private static string GetContractDisplayName(RithmicInstrument instrument)
        {
            // Each ?? falls through only on null, so an empty Name is returned as it is rather
            // than replaced.
            return instrument?.Name ?? instrument?.Description ?? instrument?.Symbol ?? string.Empty;
        }

        /// <summary>
        /// Uppercases the term, turns "/" into "-", drops " DELAYED", then strips a trailing dotted
        /// suffix. For example, " es.cme-delayed " becomes "ES", "6/26" becomes "6-26", and
        /// "ESM6.CME" becomes "ESM6".
        /// </summary>
        private static string NormalizeSearchTerm(string searchTerm)
        {
            return System.Text.RegularExpressions.Regex.Replace(
                System.Text.RegularExpressions.Regex.Replace(
                    (searchTerm ?? string.Empty)
                        .Trim()
                        .ToUpperInvariant()
                        .Replace("/", "-", StringComparison.Ordinal)
                        .Replace(" DELAYED", string.Empty, StringComparison.Ordinal),
                    @"\.[A-Z0-9_-]+-DELAYED$",
                    string.Empty,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                @"\.[A-Z0-9_-]+$",
                string.Empty,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                .Trim();
        }

        private static bool searchTermContainsDelayedSuffix(string searchTerm)
        {
            // Matches ".CME-Delayed" anywhere in the term, ignoring case.
            return !string.IsNullOrWhiteSpace(searchTerm) &&
                   searchTerm.IndexOf(".CME-Delayed", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A lazy iterator, which the caller turns into an array. A delayed term gives CME and
        /// CME-Delayed. A blank or "All" exchange gives the catalog's exchanges for the term's
        /// root, so if the catalog lists none, no query runs. Any other exchange is returned as it
        /// is, with "CME" also adding CME-Delayed.
        /// </summary>
        private static IEnumerable<string> BuildSearchExchanges(string exchange, string searchTerm)
        {
            if (searchTermContainsDelayedSuffix(searchTerm))
            {
                yield return "CME";
                yield return "CME-Delayed";
                yield break;
            }

            var root = RithmicAllowedInstrumentCatalog.ExtractRoot(searchTerm);
            if (string.IsNullOrWhiteSpace(exchange) || string.Equals(exchange, "All", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var targetExchange in RithmicAllowedInstrumentCatalog.GetExchangesForRoot(root))
                {
                    yield return targetExchange;
                }

                yield break;
            }

            yield return exchange;

            if (string.Equals(exchange, "CME", StringComparison.OrdinalIgnoreCase))
            {
                yield return "CME-Delayed";
            }
        }

        private static RithmicInstrument CreateInstrument(
            RefDataInfo result,
            string fallbackExchange,
            RithmicSymbologyDisplayStyle displayStyle)
        {
            // Returns null for a blank symbol. The description falls back to the symbol, and the
            // exchange falls back to the one requested.
            var symbol = result.Symbol?.Trim();
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return null;
            }

            var description = string.IsNullOrWhiteSpace(result.Description) ? symbol : result.Description.Trim();
            var productType = Rithmic.ClassifyProductTypeForDisplay(symbol, description);
            var exchange = string.IsNullOrWhiteSpace(result.Exchange) ? fallbackExchange : result.Exchange;
            var instrument = new RithmicInstrument
            {
                Symbol = symbol,
                Name = Rithmic.BuildContractNameForDisplay(symbol, description, displayStyle, exchange),
                Exchange = exchange,
                Description = description,
                ProductType = productType,
                Type = productType,
                Product = Rithmic.ExtractProductRootForDisplay(symbol),
                DpId = symbol,
                TickSize = 0.01
            };

            ApplyFuturesContractSpec(instrument);

            return instrument;
        }

        /// <summary>
        /// For "ESM6.CME-Delayed" this gives Symbol "ESM6" and Description "ESM6.CME-Delayed
        /// Delayed", while DpId keeps the full trimmed term with its suffix. A term that starts
        /// with the suffix (index 0) is rejected, as is a symbol with no root the catalog can
        /// extract.
        /// </summary>
        private static bool TryCreateManualDelayedInstrument(
            string searchTerm,
            RithmicSymbologyDisplayStyle displayStyle,
            out RithmicInstrument instrument)
        {
            instrument = null;
            if (!searchTermContainsDelayedSuffix(searchTerm))
            {
                return false;
            }

            var normalized = searchTerm?.Trim();
            var suffixIndex = normalized?.IndexOf(".CME-Delayed", StringComparison.OrdinalIgnoreCase) ?? -1;
            if (suffixIndex <= 0)
            {
                return false;
            }

            var symbol = normalized.Substring(0, suffixIndex).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return false;
            }

            var root = RithmicAllowedInstrumentCatalog.ExtractRoot(symbol);
            if (string.IsNullOrWhiteSpace(root))
            {
                return false;
            }

            instrument = new RithmicInstrument
            {
                Symbol = symbol,
                Name = Rithmic.BuildContractNameForDisplay(symbol, normalized + " Delayed", displayStyle, "CME-Delayed"),
                Exchange = "CME-Delayed",
                Exchanges = "CME-Delayed",
                Description = normalized + " Delayed",
                ProductType = "Future",
                Type = "Future",
                Product = root,
                DpId = normalized,
                TickSize = 0.01
            };

            ApplyFuturesContractSpec(instrument);

            return true;
        }

        private static void ApplyFuturesContractSpec(RithmicInstrument instrument)
        {
            // An unresolved symbol leaves the defaults unchanged. PriceIncrements gets up to ten
            // decimals without trailing zeros, in invariant culture, so 0.25 becomes "0.25".
            if (instrument == null || !FuturesContractSpecs.TryResolve(instrument.Symbol, out var spec))
            {
                return;
            }

            instrument.TickSize = spec.TickSize;
            instrument.Multiplier = spec.PointValue;
            instrument.PriceIncrements = spec.TickSize.ToString("0.##########", CultureInfo.InvariantCulture);
        }

        private RithmicSymbologyDisplayStyle GetSymbologyDisplayStyle()
        {
            // Falls back to Numeric when there is no connection or its options are not
            // RithmicConnectionOptions.
            return (_connection?.Options as RithmicConnectionOptions)?.SymbologyDisplayStyle
                ?? RithmicSymbologyDisplayStyle.Numeric;
        }

        private void RithmicInstrumentManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to Instrument re-filter; all other property changes are ignored here.
            if (e.PropertyName == nameof(Instrument))
            {
                InstrumentsView.Refresh();
            }
        }

        /// <summary>
        /// A null Columns list is replaced. Each of the five defaults is appended only if absent,
        /// so existing columns keep their saved order, width and visibility.
        /// </summary>
        private void EnsureDefaultColumns()
        {
            if (InstrumentColumnCustomization.Columns == null)
            {
                InstrumentColumnCustomization.Columns = new ObservableCollection<GridColumnInfo>();
            }

            EnsureColumn("Contract", "Contract");
            EnsureColumn("Symbol", "Symbol");
            EnsureColumn("Exchange", "Exchange");
            EnsureColumn("Product", "Product");
            EnsureColumn("Description", "Description");
        }

        private void EnsureColumn(string name, string caption)
        {
            // Columns are matched by Name only, using an ordinal, case-sensitive comparison.
            if (InstrumentColumnCustomization.Columns.All(column => column.Name != name))
            {
                InstrumentColumnCustomization.Columns.Add(new GridColumnInfo(name, caption, Visibility.Visible, 100));
            }
        }
	}
}
