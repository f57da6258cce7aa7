/*
 * Connects a GalteVan connection to the Rithmic platform through a RithmicClient and serves its
 * futures instrument list, historical data and broker accounts. Connect and ConnectAsync both lead
 * to ConnectCoreAsync. It builds a fresh client from the stored options, waits under a
 * process-wide semaphore for any earlier session shutdown, logs in on a worker thread, and syncs
 * broker accounts before setting IsConnected. DisconnectAsync marks the disconnect as manual,
 * detaches the client and records its shutdown task, which the next connect of any Rithmic
 * connection waits on. Client events for broken sessions, forced logouts and account changes
 * update connection state, on the WPF dispatcher when there is one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Rithmic.Models;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Core.UI;
using Newtonsoft.Json;
using System.Text.Json;
using Brush = System.Windows.Media.Brush;
using System.Windows.Media;
using GalteVan.Core.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;


namespace GalteVan.Core.DataProviders.Rithmic
{
    public class Rithmic : ConnectionBase, IDataProvider
    {
        /// <summary>
        /// Static, so it is shared by every Rithmic connection in the process: only one of them at
        /// a time runs the wait-for-shutdown and login steps of ConnectCoreAsync.
        /// </summary>
        private static readonly SemaphoreSlim ConnectBootstrapSemaphore = new SemaphoreSlim(1, 1);
        private static readonly object RapiShutdownSync = new object();
        /// <summary>
        /// Serves two limits: how long a connect waits for an earlier shutdown, and how long
        /// DisconnectAsync waits for a connect that is still running.
        /// </summary>
        private static readonly TimeSpan RapiShutdownWaitTimeout = TimeSpan.FromSeconds(20);
        /// <summary>
        /// The shutdown task most recently registered by any instance. It is read and replaced only
        /// under RapiShutdownSync, and starts completed so the first connect does not wait.
        /// </summary>
        private static Task _lastRapiShutdownTask = Task.CompletedTask;
        private string _password;
        private string _userName;
        private string _system;
        private string _gateway;
        /// <summary>
        /// Either 0 or 1 and changed only through Interlocked. It is 1 while ConnectCoreAsync is
        /// past its in-flight guard, and DisconnectAsync polls it.
        /// </summary>
        private int _connectInFlight;
        /// <summary>
        /// Set on each connect. Before the first connect it is null, and CreateClient and
        /// GetSymbologyDisplayStyle fall back to defaults.
        /// </summary>
        private RithmicConnectionOptions _options;
        protected override bool AutoReconnectOnUnexpectedDisconnect => true;

        // Caching for instruments
        private List<RithmicInstrument> _cachedInstruments;
        /// <summary>
        /// MinValue makes the age check in GetInstruments fail, so the cache counts as expired.
        /// </summary>
        private DateTime _cachedInstrumentsUtc = DateTime.MinValue;
        /// <summary>
        /// Display names depend on this style, so a cache built under another style is rebuilt
        /// instead of reused.
        /// </summary>
        private RithmicSymbologyDisplayStyle _cachedInstrumentDisplayStyle;
        /// <summary>
        /// Serializes instrument loads so that concurrent callers do not each run the multi-second
        /// exchange searches.
        /// </summary>
        private readonly SemaphoreSlim _instrumentLoadSemaphore = new SemaphoreSlim(1, 1);
        private static readonly TimeSpan InstrumentCacheLifetime = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Matched case-insensitively, by substring, against the exchange names the client reports.
        /// </summary>
        private static readonly string[] SupportedSearchExchanges = { "CME", "CBOT", "COMEX", "NYMEX" };

        /// <summary>
        /// Built lazily by the Client getter, replaced on every connect, and set to null by
        /// DisconnectAsync.
        /// </summary>
        private IDataProviderClient _client;

        public Rithmic()
        {
            InstrumentType = typeof(RithmicInstrument);
        }

        public override IDataProviderClient Client
        {
            get
            {
                // Create client on-demand if not yet created
                if (_client == null)
                {
                    // Before the first connect the credential, system and gateway fields are still
                    // null, so a client built here has none of them. ConnectCoreAsync replaces it
                    // with one built from the options.
                    _client = CreateClient();
                }
                return _client;
            }
        }
        public override bool IsLocalPaperSupported => true;
        public override bool IsServerPaperSupported => false;
        public override bool IsBrokerSupported => true;

        public IReadOnlyList<RithmicTradingAccountDescriptor> GetTradingAccountDescriptors()
        {
            // The as/is pair yields an empty array when the client is not a RithmicClient.
            return Client as RithmicClient is RithmicClient client
                ? client.GetTradingAccountDescriptors(Name)
                : Array.Empty<RithmicTradingAccountDescriptor>();
        }

        public async Task<IEnumerable<object>> GetInstruments()
        {
            // Read before the cache check so that a changed style invalidates the cache.
            var displayStyle = GetSymbologyDisplayStyle();

            // Return cached instruments if still valid
            if (_cachedInstruments != null && _cachedInstruments.Count > 0 &&
                (DateTime.UtcNow - _cachedInstrumentsUtc) < InstrumentCacheLifetime &&
                _cachedInstrumentDisplayStyle == displayStyle)
            {
                LogController.PrintDebug($"[Rithmic] Using cached instruments ({_cachedInstruments.Count})");
                return _cachedInstruments.Cast<object>();
            }

            // Double-checked: the check above skips the lock on a warm cache, and this recheck
            // stops a caller that waited on the semaphore from reloading what the previous holder
            // just cached.
            await _instrumentLoadSemaphore.WaitAsync();
            try
            {
                if (_cachedInstruments != null && _cachedInstruments.Count > 0 &&
                    (DateTime.UtcNow - _cachedInstrumentsUtc) < InstrumentCacheLifetime &&
                    _cachedInstrumentDisplayStyle == displayStyle)
                {
                    LogController.PrintDebug($"[Rithmic] Using cached instruments ({_cachedInstruments.Count})");
                    return _cachedInstruments.Cast<object>();
                }

                var instruments = new List<RithmicInstrument>();

                // When disconnected, no search runs and the catalog fallback below is used.
                if (IsConnected)
                {
                    var client = Client;
                    if (client is RithmicClient rithmicClient)
                    {
                        try
                        {
                            LogController.PrintDebug("[Rithmic] Requesting exchange list from Rithmic...");
                            // The result of this first call is discarded. The list is read again
                            // after a two-second wait, and that second read is the one used.
                            rithmicClient.GetAvailableExchanges();
                            await Task.Delay(2000);

                            var exchanges = rithmicClient.GetAvailableExchanges();
                            if (exchanges.Count > 0)
                            {
                                LogController.PrintDebug($"[Rithmic] Found {exchanges.Count} exchanges from Rithmic API");
                                // Keeps the order of SupportedSearchExchanges and keeps only codes
                                // that appear inside some reported name. For example, a reported
                                // "XCME" enables the "CME" search.
                                var searchableExchanges = SupportedSearchExchanges
                                    .Where(targetExchange => exchanges.Any(e => e.Contains(targetExchange, StringComparison.OrdinalIgnoreCase)))
                                    .ToList();

                                foreach (var targetExchange in searchableExchanges)
                                {
                                    LogController.PrintDebug($"[Rithmic] Searching for symbols on {targetExchange}...");
                                    rithmicClient.ResetSearchState();
                                    // Searches every symbol on one exchange. The results arrive
                                    // asynchronously, so the loop below polls the client's
                                    // reference-data count.
                                    rithmicClient.SearchSymbols(targetExchange, "*");

                                    int maxWaitTime = 30000;
                                    int waitInterval = 500;
                                    int totalWaited = 0;
                                    int previousCount = 0;
                                    int stableCount = 0;

                                    // Polls every 500 ms for up to 30 s and stops once the count
                                    // is above zero and unchanged for four polls in a row. For
                                    // example, counts 0, 120, 300, 300, 300, 300, 300 break on the
                                    // seventh poll, after 3500 ms. A count that stays at 0 waits
                                    // the full 30 s.
                                    while (totalWaited < maxWaitTime)
                                    {
                                        await Task.Delay(waitInterval);
                                        totalWaited += waitInterval;

                                        int currentCount = rithmicClient.GetInstrumentRefData().Count;

                                        if (currentCount == previousCount && currentCount > 0)
                                        {
                                            stableCount++;
                                            if (stableCount >= 4)
                                            {
                                                LogController.PrintDebug($"[Rithmic] {targetExchange} search stabilized at {currentCount} instruments");
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            stableCount = 0;
                                        }

                                        previousCount = currentCount;
                                    }

                                    var exchangeRefData = rithmicClient.GetInstrumentRefData();
                                    LogController.PrintDebug($"[Rithmic] Symbol search complete for {targetExchange}. Found {exchangeRefData.Count} instruments (waited {totalWaited}ms)");

                                    // The reference data is read again after each exchange's
                                    // search. Any record seen twice is removed later by the
                                    // exchange|symbol grouping.
                                    foreach (var refData in exchangeRefData)
                                    {
                                        if (string.IsNullOrWhiteSpace(refData.Symbol))
                                        {
                                            continue;
                                        }

                                        // Drops symbols that the allowed catalog does not accept
                                        // as outright futures. Options and strategies are dropped
                                        // by the classification check that follows.
                                        if (!RithmicAllowedInstrumentCatalog.IsAllowedOutrightFutureSymbol(refData.Symbol))
                                        {
                                            continue;
                                        }

                                        var productType = ClassifyProductTypeForDisplay(refData.Symbol, refData.Description);
                                        if (!string.Equals(productType, "Future", StringComparison.OrdinalIgnoreCase))
                                        {
                                            continue;
                                        }

                                        // A record with a blank exchange takes the code that was
                                        // searched.
                                        var resolvedExchange = string.IsNullOrWhiteSpace(refData.Exchange) ? targetExchange : refData.Exchange;
                                        // The tick size comes from FuturesContractSpecs when the
                                        // symbol resolves there, and otherwise defaults to 0.01.
                                        // DpId carries the raw symbol.
                                        instruments.Add(new RithmicInstrument
                                        {
                                            Symbol = refData.Symbol,
                                            Name = BuildContractNameForDisplay(refData.Symbol, refData.Description, displayStyle, resolvedExchange),
                                            Exchange = resolvedExchange,
                                            Description = refData.Description ?? refData.Symbol,
                                            ProductType = productType,
                                            Type = productType,
                                            Product = ExtractProductRootForDisplay(refData.Symbol),
                                            DpId = refData.Symbol,
                                            TickSize = FuturesContractSpecs.TryResolve(refData.Symbol, out var spec) ? spec.TickSize : 0.01
                                        });
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only logged. Instruments gathered before the failure are kept, and
                            // if there are none the fallback below applies.
                            LogController.Print($"Error fetching instruments from Rithmic API: {ex.Message}");
                        }
                    }
                }

                // Also reached when disconnected, when no exchanges were reported, or when every
                // record was filtered out.
                if (instruments.Count == 0)
                {
                    LogController.PrintDebug("[Rithmic] Using approved futures instrument fallback");
                    instruments.AddRange(RithmicAllowedInstrumentCatalog.CreateFallbackInstruments());
                }

                // Removes duplicates on exchange|symbol, ignoring case and keeping the first. It
                // then sorts by exchange, product root, the catalog's contract sort value measured
                // against today, and symbol.
                _cachedInstruments = instruments
                    .GroupBy(i => $"{i.Exchange}|{i.Symbol}", StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(i => i.Exchange)
                    .ThenBy(i => i.Product)
                    .ThenBy(i => RithmicAllowedInstrumentCatalog.GetContractSearchSortValue(i.Symbol, i.Name, DateTime.Today))
                    .ThenBy(i => i.Symbol)
                    .ToList();
                // Stamped after the build, so the 30-minute lifetime counts from the end of the
                // load.
                _cachedInstrumentsUtc = DateTime.UtcNow;
                _cachedInstrumentDisplayStyle = displayStyle;

                LogController.Print($"[Rithmic] Cached {_cachedInstruments.Count} futures instruments");
                return _cachedInstruments.Cast<object>();
            }
            finally
            {
                _instrumentLoadSemaphore.Release();
            }
        }

        /// <summary>
        /// Joins symbol and description in upper case, so a null description adds nothing. "OPTION"
        /// anywhere wins over "SPREAD"/"STRATEGY"; anything else is a Future. For example, "ESZ5"
        /// with "E-mini S&amp;P 500" is a Future.
        /// </summary>
        internal static string ClassifyProductTypeForDisplay(string symbol, string description)
        {
            var text = (symbol + " " + description).ToUpperInvariant();

            if (text.Contains("OPTION"))
            {
                return "Option";
            }

            if (text.Contains("SPREAD") || text.Contains("STRATEGY"))
            {
                return "Strategy";
            }

            return "Future";
        }

        /// <summary>
        /// Uses the catalog's root parser first. When that finds nothing, it takes up to four
        /// leading letters of the trimmed upper-case symbol, so "ab-12" gives "AB". A symbol with
        /// no leading letter is returned whole.
        /// </summary>
        internal static string ExtractProductRootForDisplay(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return string.Empty;
            }

            var parsedRoot = RithmicAllowedInstrumentCatalog.ExtractRoot(symbol);
            if (!string.IsNullOrWhiteSpace(parsedRoot))
            {
                return parsedRoot;
            }

            var normalized = symbol.Trim().ToUpperInvariant();
            var match = System.Text.RegularExpressions.Regex.Match(normalized, @"^[A-Z]{1,4}");
            return match.Success ? match.Value : normalized;
        }

        /// <summary>
        /// The two-argument form always uses the Numeric style.
        /// </summary>
        public static string BuildContractNameForDisplay(string symbol, string description)
        {
            return BuildContractNameForDisplay(symbol, description, RithmicSymbologyDisplayStyle.Numeric);
        }

        /// <summary>
        /// Tries, in order: the Exchange style, which returns straight away; the catalog's month
        /// parse of the symbol; the root alone when the description is blank; the catalog's
        /// year-month key from the description; a month-name pattern; a numeric month/year pattern;
        /// and finally the trimmed description.
        /// </summary>
        public static string BuildContractNameForDisplay(
            string symbol,
            string description,
            RithmicSymbologyDisplayStyle displayStyle,
            string exchange = null)
        {
            var root = ExtractProductRootForDisplay(symbol);
            if (displayStyle == RithmicSymbologyDisplayStyle.Exchange)
            {
                return BuildExchangeContractName(symbol, description, exchange);
            }

            if (RithmicAllowedInstrumentCatalog.TryParseContractMonth(symbol, out var normalizedSymbol, out var symbolMonth, out var symbolYear))
            {
                // The normalized symbol from the parse is preferred over the extracted root when
                // it is not blank.
                return FormatContractNameForDisplay(string.IsNullOrWhiteSpace(normalizedSymbol) ? root : normalizedSymbol, symbolMonth, symbolYear, displayStyle);
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                return root;
            }

            // int.MaxValue means no key was found. Otherwise the key packs year and month, so
            // 202512 splits into month 12 and year 2025 and becomes "ES 12-25" in Numeric style.
            var yearMonthKey = RithmicAllowedInstrumentCatalog.GetContractYearMonthKey(null, description);
            if (yearMonthKey != int.MaxValue)
            {
                return FormatContractNameForDisplay(root, yearMonthKey % 100, yearMonthKey / 100, displayStyle);
            }

            // A month name, then optional extra letters, an optional separator and a 2–4 digit
            // year. Reaching this step with "December/25" gives "ROOT 12-25" through
            // NormalizeMonthYear.
            var monthNameMatch = System.Text.RegularExpressions.Regex.Match(
                description,
                @"\b(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)[A-Z]*[\s\-/,]?\d{2,4}\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (monthNameMatch.Success)
            {
                return $"{root} {NormalizeMonthYear(monthNameMatch.Value)}";
            }

            // A 1–2 digit month and a 2–4 digit year joined by - or /. For example, "3/2026"
            // becomes "ROOT 03-26".
            var numericMonthYearMatch = System.Text.RegularExpressions.Regex.Match(
                description,
                @"\b\d{1,2}[-/]\d{2,4}\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (numericMonthYearMatch.Success)
            {
                return $"{root} {NormalizeMonthYear(numericMonthYearMatch.Value)}";
            }

            return description.Trim();
        }

        /// <summary>
        /// Returns the upper-case symbol with ".exchange" appended, for example "ESZ5.CME". The
        /// symbol is returned alone when it already contains a dot or the exchange is blank. A
        /// blank symbol gives the trimmed description, or an empty string.
        /// </summary>
        private static string BuildExchangeContractName(string symbol, string description, string exchange)
        {
            var normalizedSymbol = symbol?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizedSymbol))
            {
                return string.IsNullOrWhiteSpace(description) ? string.Empty : description.Trim();
            }

            if (normalizedSymbol.Contains('.') || string.IsNullOrWhiteSpace(exchange))
            {
                return normalizedSymbol;
            }

            return $"{normalizedSymbol}.{exchange.Trim()}";
        }

        /// <summary>
        /// Keeps only the last two digits of the year. For example, ("es", 3, 2026) gives "ES
        /// MAR26" in MonthAbbreviation style and "ES 03-26" otherwise. The final Trim removes the
        /// leading space left by an empty root.
        /// </summary>
        private static string FormatContractNameForDisplay(string root, int month, int year, RithmicSymbologyDisplayStyle displayStyle)
        {
            var safeRoot = string.IsNullOrWhiteSpace(root) ? string.Empty : root.Trim().ToUpperInvariant();
            var yy = year % 100;

            if (displayStyle == RithmicSymbologyDisplayStyle.MonthAbbreviation)
            {
                return $"{safeRoot} {GetMonthAbbreviation(month)}{yy:00}".Trim();
            }

            return $"{safeRoot} {month:00}-{yy:00}".Trim();
        }

        private static string GetMonthAbbreviation(int month)
        {
            // A month outside 1–12 yields an empty abbreviation, leaving only the year digits.
            return month switch
            {
                1 => "JAN",
                2 => "FEB",
                3 => "MAR",
                4 => "APR",
                5 => "MAY",
                6 => "JUN",
                7 => "JUL",
                8 => "AUG",
                9 => "SEP",
                10 => "OCT",
                11 => "NOV",
                12 => "DEC",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Turns "MON[letters][-]YY(YY)" or "M-YY(YY)" into "MM-YY" after changing "/" to "-". A
        /// four-digit year keeps its last two digits, a three-digit year is kept as is, and any
        /// other text comes back trimmed and upper case.
        /// </summary>
        private static string NormalizeMonthYear(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = value.Trim().ToUpperInvariant().Replace("/", "-");

            var monthYear = System.Text.RegularExpressions.Regex.Match(
                normalized,
                @"^(JAN|FEB|MAR|APR|MAY|JUN|JUL|AUG|SEP|OCT|NOV|DEC)[A-Z]*-?(\d{2,4})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (monthYear.Success)
            {
                var monthCode = monthYear.Groups[1].Value switch
                {
                    "JAN" => "01",
                    "FEB" => "02",
                    "MAR" => "03",
                    "APR" => "04",
                    "MAY" => "05",
                    "JUN" => "06",
                    "JUL" => "07",
                    "AUG" => "08",
                    "SEP" => "09",
                    "OCT" => "10",
                    "NOV" => "11",
                    "DEC" => "12",
                    _ => string.Empty
                };

                var year = monthYear.Groups[2].Value;
                if (year.Length == 4)
                {
                    year = year[^2..];
                }

                return $"{monthCode}-{year}";
            }

            var numeric = System.Text.RegularExpressions.Regex.Match(normalized, @"^(\d{1,2})-(\d{2,4})$");
            if (numeric.Success)
            {
                // The pattern guarantees one or two digits, so int.Parse cannot fail. "3" becomes
                // "03".
                var month = int.Parse(numeric.Groups[1].Value).ToString("00");
                var year = numeric.Groups[2].Value;
                if (year.Length == 4)
                {
                    year = year[^2..];
                }

                return $"{month}-{year}";
            }

            return normalized;
        }


        public async Task<IEnumerable<object>> FindInstruments(IRequest request)
        {
            // Always empty; instrument lookup for this provider goes through GetInstruments.
            return await Task.FromResult(Enumerable.Empty<object>());
        }

        public async Task<IEnumerable<IHistoricalCandle>> GetHistoricalData(IRequest request)
        {
            // Any other response type, and a response with null Candles, both give an empty
            // sequence.
            if (await Client.GetHistoricalData(request) is HistoricalDataResponse response)
            {
                return response.Candles ?? Enumerable.Empty<IHistoricalCandle>();
            }
            return Enumerable.Empty<IHistoricalCandle>();
        }

        internal Task<RithmicHistoricalContractResolution> ResolveHistoricalContractAsync(
            string exchange,
            string productCode,
            string expectedSymbol,
            int contractMonth,
            int contractYear,
            CancellationToken cancellationToken)
        {
            // Gives a completed task with null when the client is not a RithmicClient.
            return Client as RithmicClient is RithmicClient client
                ? client.ResolveHistoricalContractAsync(exchange, productCode, expectedSymbol, contractMonth, contractYear, cancellationToken)
                : Task.FromResult<RithmicHistoricalContractResolution>(null);
        }

        public override void Connect()
        {
            // Unlike ConnectAsync, this does not clear the manual-disconnect flag, so after a user
            // disconnect or a forced logout this call is ignored.
            GalteVan.Core.Controllers.TaskExtensions.FireAndForget(ConnectCoreAsync());
        }

        /// <summary>
        /// The user's connect: it clears a disconnect the user asked for, or a forced logout.
        /// </summary>
        public override Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            MarkConnectRequested();
            return ConnectCoreAsync(cancellationToken);
        }

        private async Task ConnectCoreAsync(CancellationToken cancellationToken = default)
        {
            // A disconnect the user asked for, or a forced logout, blocks connects until the
            // user's next ConnectAsync clears the flag.
            if (IsManualDisconnectRequested)
            {
                LogController.PrintDebug($"[RITHMIC] Connect ignored for {Name} because disconnect was requested.");
                return;
            }

            // At most one connect per instance: a second caller returns at once without waiting
            // for the first to finish.
            if (Interlocked.CompareExchange(ref _connectInFlight, 1, 0) != 0)
            {
                LogController.PrintDebug($"[RITHMIC] Connect ignored for {Name} because a connect attempt is already in progress.");
                return;
            }

            // Tracks whether the shared semaphore was acquired, so the finally block releases it
            // only in that case. A cancelled WaitAsync must not release a slot it never took.
            var connectBootstrapLockHeld = false;

            try
            {
                // Connecting is reported before options and credentials are checked. Every failure
                // path below reports Connecting→Disconnected.
                Session.Instance.ConnectionStatusChanged(
                    ConnectionStatus.Disconnected,
                    ConnectionStatus.Connecting,
                    Id);

                // Repairs and stores Options when they are not RithmicConnectionOptions, so the
                // fields below can be read from a typed object.
                _options = EnsureRithmicOptions();

                // Runtime policy: Rithmic always uses IRS/regular routing regardless of stored setting.
                _options.PlugInMode = false;

                _userName = _options.UserName;
                _password = _options.Password;

                if (string.IsNullOrWhiteSpace(_userName) || string.IsNullOrWhiteSpace(_password))
                {
                    var missingCredentialsMessage = "Rithmic credentials are missing. Enter the user ID and password, then connect again.";
                    Session.Instance.ConnectionStatusChanged(
                        ConnectionStatus.Connecting,
                        ConnectionStatus.Disconnected,
                        Id,
                        missingCredentialsMessage);
                    LogController.PrintDebug($"[RITHMIC] Connect blocked for {Name}: missing credentials.");
                    return;
                }

                // Convert enums to string format for client
                _system = ConvertSystemToString(_options.System);
                _gateway = ConvertGatewayToString(_options.Gateway);

                // Built only after the credential, system and gateway fields are set, because
                // CreateClient reads them.
                _client = CreateClient();

                LogController.PrintDebug($"[RITHMIC] Connect requested for {Name}. AutoConnect={_options.AutoConnect}, IsConnected={IsConnected}, System={_system}, Gateway={_gateway}, PlugInMode={_options.PlugInMode}");

                // A cancellation here or in the check below throws. The catch block reports the
                // failure as a disconnect.
                await ConnectBootstrapSemaphore.WaitAsync(cancellationToken);
                connectBootstrapLockHeld = true;
                // Waits up to 20 s for the last session shutdown from any instance. On timeout it
                // continues.
                await WaitForPreviousRapiShutdownAsync(Name).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                // Rechecked because DisconnectAsync or a forced logout may have happened during
                // the waits.
                if (IsManualDisconnectRequested)
                {
                    LogController.PrintDebug($"[RITHMIC] Connect cancelled for {Name} while waiting for the prior RAPI session to close.");
                    return;
                }

                // The client's Connect is synchronous and returns success as a bool, so it runs on
                // a worker thread.
                var connected = await Task.Run(() => Client.Connect(null), cancellationToken);

                if (connected)
                {
                    if (IsManualDisconnectRequested)
                    {
                        LogController.PrintDebug($"[RITHMIC] Ignoring late connect success for {Name} because disconnect was requested.");
                        return;
                    }

                    // Called here, because the account-change handler returns early while
                    // disconnected; before IsConnected is set, so the generic account sync finds
                    // the accounts with their ids and makes no blank one that takes any account's
                    // updates.
                    SyncRithmicBrokerAccounts();
                    IsConnected = true;
                    LogController.PrintDebug($"[RITHMIC] Connected successfully.");
                }
                else
                {
                    // Prefers the client's own message and falls back to a generic login failure.
                    var message = string.IsNullOrWhiteSpace(Client.Message)
                        ? "Failed to login to trading platform."
                        : Client.Message;

                    Session.Instance.ConnectionStatusChanged(
                        ConnectionStatus.Connecting,
                        ConnectionStatus.Disconnected,
                        Id,
                        message);
                    // Raises the change notification without changing the value, so listeners
                    // re-read the unchanged IsConnected state.
                    OnPropertyChanged("IsConnected");
                }
            }
            catch (Exception ex)
            {
                Session.Instance.ConnectionStatusChanged(
                    ConnectionStatus.Connecting,
                    ConnectionStatus.Disconnected,
                    Id,
                    ex.Message);
                OnPropertyChanged("IsConnected");
                LogController.PrintDebug($"[RITHMIC] Connect exception for {Name}: {ex}");
            }
            finally
            {
                if (connectBootstrapLockHeld)
                {
                    ConnectBootstrapSemaphore.Release();
                }

                // In the finally block so that every exit, including the early returns, clears the
                // in-flight flag.
                Interlocked.Exchange(ref _connectInFlight, 0);
            }
        }

        /// <summary>
        /// Only name, provider, provider id, AutoConnect and SaveCredentials are carried over from
        /// the untyped options. Credentials, system and gateway are not copied, so the credential
        /// check in ConnectCoreAsync stops a connect that runs on repaired options.
        /// </summary>
        private RithmicConnectionOptions EnsureRithmicOptions()
        {
            if (Options is RithmicConnectionOptions typedOptions)
            {
                return typedOptions;
            }

            var sourceOptions = Options;
            var repairedOptions = new RithmicConnectionOptions
            {
                Name = sourceOptions?.Name ?? Name,
                DataProvider = sourceOptions?.DataProvider ?? DataProvider,
                DataProviderId = sourceOptions?.DataProviderId ?? DataProviderId,
                AutoConnect = sourceOptions?.AutoConnect ?? false,
                SaveCredentials = sourceOptions?.SaveCredentials ?? true
            };

            Options = repairedOptions;

            LogController.PrintDebug(
                $"[RITHMIC] Repaired missing Rithmic connection options for {repairedOptions.Name ?? $"connection {Id}"}.");

            return repairedOptions;
        }

        private RithmicClient CreateClient()
        {
            // Uses the fields that ConnectCoreAsync set. Market data defaults to on when there are
            // no options yet.
            var client = new RithmicClient(
                new ClientConfiguration
                {
                    UserName = _userName,
                    Password = _password,
                    PlugInMode = false, // Always use regular server/IRS routing for Rithmic
                    EnableMarketData = _options?.EnableMarketData ?? true,
                    ConnectionId = Id
                },
                _system,
                _gateway);
            // These handlers are attached to each new client, so its session and account events
            // reach this provider.
            client.SessionForcedLogout += RithmicClient_SessionForcedLogout;
            client.SessionConnectionBroken += RithmicClient_SessionConnectionBroken;
            client.TradingAccountsChanged += RithmicClient_TradingAccountsChanged;
            return client;
        }

        private void RithmicClient_TradingAccountsChanged(object sender, EventArgs e)
        {
            // While disconnected, changes are ignored; ConnectCoreAsync runs the sync itself
            // before it sets IsConnected.
            if (!IsConnected)
            {
                return;
            }

            // The sync edits Session.Instance.Accounts, so it runs on the dispatcher thread. It
            // runs inline when there is no dispatcher or the caller is already on it.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                SyncRithmicBrokerAccounts();
            }
            else
            {
                dispatcher.BeginInvoke(new Action(SyncRithmicBrokerAccounts));
            }
        }

        private void SyncRithmicBrokerAccounts()
        {
            // Drops descriptors with blank ids, keeps one per trimmed id ignoring case, and sorts
            // by id.
            var descriptors = GetTradingAccountDescriptors()
                .Where(account => !string.IsNullOrWhiteSpace(account.AccountId))
                .GroupBy(account => account.AccountId.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(account => account.AccountId, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // An empty list returns before the stale pass, so no local account is retired when the
            // client reports none.
            if (descriptors.Count == 0)
            {
                return;
            }

            var existingAccounts = Session.Instance.Accounts
                .Where(account => account.Connection?.Id == Id && account.AccountType == AccountType.Broker)
                .ToList();
            var descriptorIds = descriptors
                .Select(account => account.AccountId.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A broker account on this connection with no external id. The first descriptor that
            // has no match takes it over, and this happens at most once. For example, local {A,
            // blank} against descriptors {A, B} gives A its own account and B the blank one.
            var legacyAccount = existingAccounts.FirstOrDefault(account => string.IsNullOrWhiteSpace(account.ExternalAccountId));

            foreach (var descriptor in descriptors)
            {
                var accountId = descriptor.AccountId.Trim();
                var account = existingAccounts.FirstOrDefault(existing =>
                    string.Equals(existing.ExternalAccountId, accountId, StringComparison.OrdinalIgnoreCase));

                if (account == null && legacyAccount != null)
                {
                    account = legacyAccount;
                    legacyAccount = null;
                }

                if (account == null)
                {
                    account = new Account
                    {
                        AccountType = AccountType.Broker,
                        LocalId = BuildRithmicAccountLocalId(accountId)
                    };

                    // New accounts are also added to existingAccounts so the stale pass below sees
                    // them as current.
                    Session.Instance.Accounts.Add(account);
                    existingAccounts.Add(account);
                }

                // Rewritten even for matched or adopted accounts, so every account gets the form
                // rithmic:{Id}:{accountId}.
                account.LocalId = BuildRithmicAccountLocalId(accountId);
                account.ExternalAccountId = accountId;
                // Set to "USD" for every account; no currency is read from the descriptor.
                account.ExternalAccountCurrency = "USD";

                // Each connect builds a new client, so the account is tied again every time and
                // follows the current one (InitConnection also refreshes its display metadata).
                account.InitConnection(this);

                account.IsActive = true;
            }

            // Retire broker accounts that exist locally but are no longer on the Rithmic broker.
            var staleAccounts = existingAccounts
                .Where(account => string.IsNullOrWhiteSpace(account.ExternalAccountId) || !descriptorIds.Contains(account.ExternalAccountId.Trim()))
                .ToList();

            foreach (var account in staleAccounts)
            {
                account.IsActive = false;
                account.Disconnect();
            }

            // The login's PnL replay can come before the accounts listen: it is asked for again.
            (Client as RithmicClient)?.ReplayAccountPnl();
        }

        private string BuildRithmicAccountLocalId(string accountId)
        {
            // For Id 7 and account " ABC " this gives "rithmic:7:ABC".
            return $"rithmic:{Id}:{accountId?.Trim()}";
        }

        /// <summary>
        /// Unlike a forced logout, this does not mark a manual disconnect, so later connects are
        /// not blocked. The instrument cache is cleared so the next load searches again.
        /// </summary>
        private void RithmicClient_SessionConnectionBroken(object sender, string reason)
        {
            _cachedInstruments = null;
            _cachedInstrumentsUtc = DateTime.MinValue;

            var disconnectReason = string.IsNullOrWhiteSpace(reason)
                ? "Rithmic connection interrupted."
                : reason;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                SetConnectionStatusReason(disconnectReason);
                IsConnected = false;
                return;
            }

            dispatcher.BeginInvoke(new Action(() =>
            {
                SetConnectionStatusReason(disconnectReason);
                IsConnected = false;
            }));
        }

        /// <summary>
        /// Marks the disconnect as manual, which makes ConnectCoreAsync ignore connects until the
        /// user's ConnectAsync clears the flag.
        /// </summary>
        private void RithmicClient_SessionForcedLogout(object sender, string reason)
        {
            _cachedInstruments = null;
            _cachedInstrumentsUtc = DateTime.MinValue;

            var disconnectReason = string.IsNullOrWhiteSpace(reason)
                ? "Rithmic forced logout: maximum session count exceeded."
                : reason;

            void MarkForcedLogout()
            {
                MarkManualDisconnectRequested(disconnectReason);
                SetConnectionStatusReason(disconnectReason);
                IsConnected = false;
            }

            // WPF is loaded only in the program; elsewhere there is no dispatcher and it runs inline.
            if (!LogController.IsWpfLoaded || !QueueOnDispatcher(MarkForcedLogout))
            {
                MarkForcedLogout();
            }
        }

        /// <summary>
        /// False when there is no dispatcher or this is its thread, so the caller runs inline.
        /// </summary>
        private static bool QueueOnDispatcher(Action action)
        {
            // Reached by the forced-logout handler only when LogController reports WPF as loaded.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return false;
            }

            dispatcher.BeginInvoke(action);
            return true;
        }

        /// <summary>
        /// Builds a new list on every call from fixed contract codes, exchanges and tick sizes;
        /// nothing here comes from the server.
        /// </summary>
        private List<RithmicInstrument> GetCMEInstruments()
        {
            return new List<RithmicInstrument>
            {
                new RithmicInstrument { Symbol = "ESZ5", Exchange = "CME", Description = "E-Mini S&P 500", ProductType = "Future", TickSize = 0.25 },
                new RithmicInstrument { Symbol = "NQZ5", Exchange = "CME", Description = "E-Mini Nasdaq-100", ProductType = "Future", TickSize = 0.25 },
                new RithmicInstrument { Symbol = "MNQZ5", Exchange = "CME", Description = "Micro E-mini Nasdaq-100", ProductType = "Future", TickSize = 0.25 },
                new RithmicInstrument { Symbol = "MBTZ5", Exchange = "CME", Description = "Micro Bitcoin futures", ProductType = "Future", TickSize = 5.0 },
            };
        }

        private List<RithmicInstrument> GetCBOTInstruments()
        {
            return new List<RithmicInstrument>
            {
                new RithmicInstrument { Symbol = "ZN", Exchange = "CBOT", Description = "10-Year T-Note", ProductType = "Future", TickSize = 0.015625 },
                new RithmicInstrument { Symbol = "ZB", Exchange = "CBOT", Description = "30-Year T-Bond", ProductType = "Future", TickSize = 0.03125 },
                new RithmicInstrument { Symbol = "ZF", Exchange = "CBOT", Description = "5-Year T-Note", ProductType = "Future", TickSize = 0.0078125 },
                new RithmicInstrument { Symbol = "ZC", Exchange = "CBOT", Description = "Corn", ProductType = "Future", TickSize = 0.25 },
                new RithmicInstrument { Symbol = "ZS", Exchange = "CBOT", Description = "Soybeans", ProductType = "Future", TickSize = 0.25 },
                new RithmicInstrument { Symbol = "ZW", Exchange = "CBOT", Description = "Wheat", ProductType = "Future", TickSize = 0.25 },
            };
        }

        private List<RithmicInstrument> GetCOMEXInstruments()
        {
            return new List<RithmicInstrument>
            {
                new RithmicInstrument { Symbol = "GC", Exchange = "COMEX", Description = "Gold", ProductType = "Future", TickSize = 0.1 },
                new RithmicInstrument { Symbol = "SI", Exchange = "COMEX", Description = "Silver", ProductType = "Future", TickSize = 0.005 },
                new RithmicInstrument { Symbol = "HG", Exchange = "COMEX", Description = "Copper", ProductType = "Future", TickSize = 0.0005 },
                new RithmicInstrument { Symbol = "MGC", Exchange = "COMEX", Description = "Micro Gold", ProductType = "Future", TickSize = 0.1 },
            };
        }

        public override IInstrumentManager CreateInstrumentManager()
        {
            // The manager is given this provider instance.
            return new RithmicInstrumentManager(this);
        }

        public override void Disconnect()
        {
            // Starts DisconnectAsync without awaiting it.
            GalteVan.Core.Controllers.TaskExtensions.FireAndForget(DisconnectAsync());
        }

        public override async Task DisconnectAsync(CancellationToken cancellationToken = default)
        {
            // Set first so that a connect still in flight stops at its next manual-disconnect
            // check.
            MarkManualDisconnectRequested(null);

            // Clear cache on disconnect
            _cachedInstruments = null;
            _cachedInstrumentsUtc = DateTime.MinValue;

            LogController.PrintDebug($"[RITHMIC] Disconnect requested for {Name}. IsConnected={IsConnected}");

            // Polls every 50 ms, for at most 20 s, until a running connect clears its flag. After
            // the deadline it goes on anyway.
            var connectWaitDeadline = DateTime.UtcNow + RapiShutdownWaitTimeout;
            while (Volatile.Read(ref _connectInFlight) == 1 && DateTime.UtcNow < connectWaitDeadline)
            {
                await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            }

            // The field is cleared before shutdown, so the next access to Client builds a new
            // client instead of reusing the one being closed.
            var client = _client;
            _client = null;

            if (IsConnected)
            {
                IsConnected = false;
            }

            if (client != null)
            {
                // Registered before it is awaited, so any connect that starts meanwhile waits for
                // this shutdown. Cancelling the token ends only this wait; the shutdown task keeps
                // running.
                var shutdownTask = Task.Run(() => CompleteRapiShutdownAsync(client, Name));
                RegisterRapiShutdownTask(shutdownTask);
                await shutdownTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Exceptions from the client's Disconnect are logged here instead of thrown, so in that
        /// case waiters see the task complete rather than fault.
        /// </summary>
        private static async Task CompleteRapiShutdownAsync(IDataProviderClient client, string connectionName)
        {
            try
            {
                await client.Disconnect().ConfigureAwait(false);
                LogController.Print($"{connectionName} Rithmic session closed.");
            }
            catch (Exception ex)
            {
                LogController.Print($"Rithmic disconnect error: {ex.Message}");
            }
        }

        private static async Task WaitForPreviousRapiShutdownAsync(string connectionName)
        {
            Task shutdownTask;
            // Read under the lock because any instance may replace the shared task at any time.
            lock (RapiShutdownSync)
            {
                shutdownTask = _lastRapiShutdownTask;
            }

            if (shutdownTask == null || shutdownTask.IsCompleted)
            {
                return;
            }

            LogController.PrintDebug($"[RITHMIC] Waiting for prior RAPI shutdown before connecting {connectionName}.");

            // Waits at most 20 s. A timeout or a faulted shutdown is only logged and does not stop
            // the connect.
            var completed = await Task.WhenAny(shutdownTask, Task.Delay(RapiShutdownWaitTimeout)).ConfigureAwait(false);
            if (!ReferenceEquals(completed, shutdownTask))
            {
                LogController.PrintDebug($"[RITHMIC] Prior RAPI shutdown wait timed out before connecting {connectionName}; continuing.");
                return;
            }

            if (shutdownTask.IsFaulted)
            {
                LogController.PrintDebug($"[RITHMIC] Prior RAPI shutdown completed with error before connecting {connectionName}: {shutdownTask.Exception?.GetBaseException().Message}");
            }
        }

        private static void RegisterRapiShutdownTask(Task shutdownTask)
        {
            if (shutdownTask == null)
            {
                return;
            }

            // The last registration wins, so connects wait only for the most recent shutdown.
            lock (RapiShutdownSync)
            {
                _lastRapiShutdownTask = shutdownTask;
            }
        }
        private string ConvertSystemToString(RithmicSystem system)
        {
            // Maps the system setting to the name string passed to the client. RithmicPaperTrading
            // and RithmicPaper both map to "Rithmic Paper Trading", and unlisted values fall back
            // to "Rithmic Test".
            return system switch
            {
                RithmicSystem.TenXFutures => "10XFutures",
                RithmicSystem.FourPropTrader => "4PropTrader",
                RithmicSystem.Apex => "Apex",
                RithmicSystem.Bulenox => "Bulenox",
                RithmicSystem.DayTradersCom => "DayTraders.com",
                RithmicSystem.Earn2Trade => "Earn2Trade",
                RithmicSystem.FundedFuturesNetwork => "FundedFuturesNetwork",
                RithmicSystem.HalcyonTrader => "HalcyonTrader",
                RithmicSystem.LegendsTrading => "LegendsTrading",
                RithmicSystem.LucidTrading => "LucidTrading",
                RithmicSystem.MESCapital => "MES Capital",
                RithmicSystem.PropShopTrader => "PropShopTrader",
                RithmicSystem.RithmicPaperTrading => "Rithmic Paper Trading",
                RithmicSystem.RithmicTest => "Rithmic Test",
                RithmicSystem.Rithmic01 => "Rithmic 01",
                RithmicSystem.Rithmic04Colo => "Rithmic 04 Colo",
                RithmicSystem.Rithmic02 => "Rithmic 02",
                RithmicSystem.RithmicPaper => "Rithmic Paper Trading",
                RithmicSystem.TheTradingPit => "TheTradingPit",
                RithmicSystem.ThriveTrading => "ThriveTrading",
                RithmicSystem.TopstepTrader => "TopstepTrader",
                RithmicSystem.TradeFundrr => "TradeFundrr",
                RithmicSystem.Tradeify => "Tradeify",
                RithmicSystem.Tradesea => "tradesea",
                RithmicSystem.TradeseaDelayed => "tradesea-d",
                RithmicSystem.TradeseaTest => "tradesea-test",
                RithmicSystem.YPFT => "YPF-t",
                _ => "Rithmic Test"
            };
        }

        private RithmicSymbologyDisplayStyle GetSymbologyDisplayStyle()
        {
            // Options are read first so a style changed after connecting takes effect. The options
            // from the last connect and then Numeric are the fallbacks.
            if (Options is RithmicConnectionOptions options)
            {
                return options.SymbologyDisplayStyle;
            }

            return _options?.SymbologyDisplayStyle ?? RithmicSymbologyDisplayStyle.Numeric;
        }

        private string ConvertGatewayToString(RithmicGateway gateway)
        {
            // Maps the gateway setting to the name string passed to the client. Unlisted values
            // fall back to "Orangeburg".
            return gateway switch
            {
                RithmicGateway.Aurora => "Aurora",
                RithmicGateway.AuroraArea => "Aurora Area",
                RithmicGateway.CapeTown => "Cape Town",
                RithmicGateway.Orangeburg => "Orangeburg",
                RithmicGateway.Chicago => "Chicago Area",
                RithmicGateway.ChicagoAreaSummary => "Chicago Area Summary",
                RithmicGateway.Frankfurt => "Frankfurt",
                RithmicGateway.Europe => "Europe",
                RithmicGateway.Sydney => "Sydney",
                RithmicGateway.SaoPaulo => "Sao Paolo",
                RithmicGateway.Tokyo => "Tokyo",
                RithmicGateway.Singapore => "Singapore",
                RithmicGateway.Mumbai => "Mumbai",
                RithmicGateway.HongKong => "Hong Kong",
                RithmicGateway.Colo75 => "Colo 75",
                RithmicGateway.Colo75Summary => "Colo 75 Summary",
                RithmicGateway.Mdp3Summary => "MDP3 Summary",
                RithmicGateway.NycArea => "NYC Area",
                RithmicGateway.SatelliteLink => "Satellite Link",
                RithmicGateway.Seoul => "Seoul",
                RithmicGateway.UsEast => "US East",
                RithmicGateway.UsWest => "US West",
                _ => "Orangeburg"
            };
        }
    }
}
