/*
 * Handles three jobs for the Rithmic client: releasing market-depth leases and reading depth
 * snapshots, instrument search and historical contract resolution, and the setup of account and
 * order state after login. Every search goes through the engine's asynchronous searchInstrument
 * call and reads its results from the callbacks object's shared InstrumentRefData list and
 * SearchComplete flag. For that reason each search clears that state, sends the request through
 * ExecuteSearchInstrument (which retries while the engine reports "in use") and then polls the
 * flag for up to 10 seconds. _instrumentSearchSemaphore makes SearchSymbols and
 * ResolveHistoricalContractAsync run one at a time so they cannot overwrite each other's results.
 * InitializeTradingState uses flags held under _stateLock so that only one setup runs at a time
 * and none runs again once a setup has completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.omnesys.rapi;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Model;
using GalteVan.Model.Model;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
		/// <summary>
		/// Gives back one lease on the depth state for this instrument and unsubscribes from the
		/// engine only when no depth or live-print lease is left. A depth above 1 releases a
		/// full-depth lease and any other value releases a top-of-book lease.
		/// </summary>
		public void ReleaseMarketDepthSubscription(Instrument instrument, int depth = 1)
		{
			if (instrument == null)
			{
				return;
			}
			// Continuous alias instruments never get depth state here, so there is nothing to
			// release.
			if (IsRithmicContinuousAliasInstrument(instrument))
			{
				return;
			}
			// This key is built the same way as the one TryGetMarketDepthSnapshot looks up, from
			// connection id, resolved exchange and resolved symbol.
			string key = BuildMarketDepthKey(_configuration.ConnectionId, ResolveExchange(instrument), ResolveSymbol(instrument));
			RithmicDepthState value;
			if (!_marketDepthStates.TryGetValue(key, out value))
			{
				return;
			}
			// The decision to unsubscribe is made under the state's lock, but the engine call is
			// made after the lock is released.
			bool flag = false;
			lock (value.Sync)
			{
				// Both counters stop at zero, so extra releases cannot make them negative.
				if (depth > 1)
				{
					if (value.FullDepthLeaseCount > 0)
					{
						value.FullDepthLeaseCount--;
					}
				}
				else if (value.TopOfBookLeaseCount > 0)
				{
					value.TopOfBookLeaseCount--;
				}
				// RequestedDepth is worked out again from the leases that remain. Any full-depth
				// lease keeps it at 2 or at an earlier larger value. Otherwise it is 1 while
				// top-of-book leases remain, and 0 when none do. For example, Full=0 and Top=2
				// gives 1.
				value.RequestedDepth = ((value.FullDepthLeaseCount > 0) ? Math.Max(2, value.RequestedDepth) : ((value.TopOfBookLeaseCount > 0) ? 1 : 0));
				// IsSubscribed is checked and cleared under the lock, so only the caller that
				// releases the last lease goes on to call unsubscribe.
				if (value.LeaseCount == 0 && value.LivePrintLeaseCount == 0 && value.IsSubscribed)
				{
					value.IsSubscribed = false;
					value.ActiveSubscriptionFlags = 0;
					flag = true;
				}
			}
			if (flag)
			{
				ForgetMarketDataWatchdogInstrument(value.Exchange, value.Symbol);
				try
				{
					// If the client is disconnected the engine is not called, but the local state
					// has already been marked as unsubscribed.
					if (_isConnected && _engine != null)
					{
						LogController.PrintDebug("[RITHMIC-DEPTH] Unsubscribing depth for " + value.Exchange + ":" + value.Symbol);
						_engine.unsubscribe(value.Exchange, value.Symbol);
					}
				}
				catch (Exception ex)
				{
					// A failed unsubscribe is only logged. The state stays marked as unsubscribed
					// and the exception is not rethrown.
					LogController.Print($"[RITHMIC-DEPTH] Unsubscribe error for {value.Exchange}:{value.Symbol}: {ex.Message}", true);
				}
			}
		}

		/// <summary>
		/// Returns true only when a snapshot built from the current depth state has market data.
		/// The method returns false for a null instrument, an alias instrument or an instrument
		/// with no depth state.
		/// </summary>
		public bool TryGetMarketDepthSnapshot(Instrument instrument, out MarketDepthSnapshot snapshot)
		{
			snapshot = null;
			if (instrument == null)
			{
				return false;
			}
			if (IsRithmicContinuousAliasInstrument(instrument))
			{
				return false;
			}
			string key = BuildMarketDepthKey(_configuration.ConnectionId, ResolveExchange(instrument), ResolveSymbol(instrument));
			RithmicDepthState value;
			if (!_marketDepthStates.TryGetValue(key, out value))
			{
				return false;
			}
			lock (value.Sync)
			{
				// The depth is never less than 1, so a state whose leases are all released still
				// produces a one-level snapshot.
				snapshot = CreateSnapshotLocked(value, Math.Max(1, value.RequestedDepth));
				if (snapshot?.HasMarketData ?? false)
				{
					// Only snapshots that contain data are cached in LastSnapshot, so an empty
					// read does not replace the last good snapshot.
					value.LastSnapshot = snapshot;
					snapshot = value.LastSnapshot;
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Releases a live-print lease rather than a depth lease. Depth state is released through
		/// ReleaseMarketDepthSubscription.
		/// </summary>
		public void Unsubscribe(string exchange, string symbol)
		{
			ReleaseLivePrintSubscription(exchange, symbol);
		}

        /// <summary>
        /// The exchange list arrives through callbacks, so the list returned is whatever has
        /// arrived so far. It may be empty or stale on the first call.
        /// </summary>
        public List<string> GetAvailableExchanges()
        {
            // If we're connected, request the exchange list
            if (_engine != null && _isConnected)
            {
                try
                {
                    _engine.listExchanges(null);
                }
                catch (Exception ex)
                {
                    LogController.Print("Error requesting exchange list: " + ex.Message, true);
                }
            }

            // Return what we have now - the callbacks will update this list when they arrive
            return _callbacks?.AvailableExchanges ?? new List<string>();
        }

        /// <summary>
        /// Blocks the calling thread until the search finishes: the semaphore wait, up to 10
        /// seconds per engine search, and fixed pauses. Every path releases the semaphore exactly
        /// once, either through the finally block or through the else branch when the client is not
        /// ready.
        /// </summary>
        public List<RefDataInfo> SearchSymbols(string exchange, string pattern)
        {
            _instrumentSearchSemaphore.Wait();

            if (_engine != null && _isConnected && _callbacks != null)
            {
                try
                {
                    // Clear previous results
                    _callbacks.InstrumentRefData.Clear();
                    _callbacks.SearchComplete = false;

                    LogController.PrintDebug($"Searching for symbols on {exchange} with pattern '{pattern}'");

                    // A pattern that carries the delayed-data suffix takes a separate chain of
                    // attempts instead of the CONTAINS searches below.
                    var delayedRequest = TryParseDelayedSymbolRequest(exchange, pattern);
                    if (delayedRequest.HasValue)
                    {
                        ExecuteDelayedSearch(exchange, delayedRequest.Value);
                        return FilterAllowedInstrumentRefData(_callbacks.InstrumentRefData);
                    }

                    // Handle wildcard by searching specific root symbols
                    if (string.IsNullOrEmpty(pattern) || pattern == "*")
                    {
                        // When no pattern, search for specific tradeable root symbols
                        var testRoots = RithmicAllowedInstrumentCatalog.GetRootsForExchange(exchange).ToArray();

                        LogController.PrintDebug($"[RITHMIC-DEBUG] Wildcard pattern - searching for root symbols on {exchange}: {string.Join(", ", testRoots)}");

                        foreach (var root in testRoots)
                        {
                            var searchTerms = new List<SearchTerm>();
                            var condition = new SearchTerm(SearchField.SYMBOL, SearchOperator.CONTAINS, root, false);
                            searchTerms.Add(condition);

                            var readOnlySearchTerms = new ReadOnlyCollection<SearchTerm>(searchTerms);
                            LogController.PrintDebug($"[RITHMIC-DEBUG] Searching for '{root}' on {exchange}");
                            // Call searchInstrument - it's async and returns immediately
                            _callbacks.SearchComplete = false;
                            ExecuteSearchInstrument(exchange, readOnlySearchTerms, root);

                            // Wait for callbacks to process
                            WaitForSearchCompletion();

                            // Small delay between searches
                            Thread.Sleep(1000);
                        }

                        return FilterAllowedInstrumentRefData(_callbacks.InstrumentRefData);
                    }
                    else if (!RithmicAllowedInstrumentCatalog.CanSearchTermMatchAllowedRoot(pattern))
                    {
                        LogController.PrintDebug($"[RITHMIC] Search skipped for non-approved root '{pattern}'.");
                        return new List<RefDataInfo>();
                    }
                    else
                    {
                        // For specific pattern searches
                        var searchTerms = new List<SearchTerm>();

                        var condition = new SearchTerm(SearchField.SYMBOL, SearchOperator.CONTAINS, pattern, false);

                        searchTerms.Add(condition);

                        var readOnlySearchTerms = new ReadOnlyCollection<SearchTerm>(searchTerms);

                        LogController.PrintDebug($"[RITHMIC-DEBUG] Calling searchInstrument with pattern '{pattern}'");
                        _callbacks.SearchComplete = false;
                        ExecuteSearchInstrument(exchange, readOnlySearchTerms, pattern);

                        // Wait for search completion instead of fixed delay
                        WaitForSearchCompletion();

                        // Process results immediately after search
                        Thread.Sleep(1000); // Small delay for callback processing

                        return FilterAllowedInstrumentRefData(_callbacks.InstrumentRefData);
                    }
                }
                catch (Exception ex)
                {
                    LogController.Print("Error searching symbols: " + ex.Message, true);
                }
                finally
                {
                    _instrumentSearchSemaphore.Release();
                }
            }
            else
            {
                _instrumentSearchSemaphore.Release();
            }

            return new List<RefDataInfo>();
        }

        /// <summary>
        /// Returns null when the input is invalid (month outside 1 to 12, year before 2000, empty
        /// product or symbol) or when the client is not connected. A blank exchange defaults to
        /// CME.
        /// </summary>
        internal async Task<RithmicHistoricalContractResolution> ResolveHistoricalContractAsync(
            string exchange,
            string productCode,
            string expectedSymbol,
            int contractMonth,
            int contractYear,
            CancellationToken cancellationToken)
        {
            var normalizedExchange = string.IsNullOrWhiteSpace(exchange) ? "CME" : exchange.Trim();
            var normalizedProduct = productCode?.Trim().ToUpperInvariant();
            var normalizedExpectedSymbol = expectedSymbol?.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizedProduct) ||
                string.IsNullOrWhiteSpace(normalizedExpectedSymbol) ||
                contractMonth < 1 || contractMonth > 12 ||
                contractYear < 2000 ||
                _engine == null || _callbacks == null || !_isConnected)
            {
                return null;
            }

            // The key uses a four-digit year and a two-digit month, so month 3 becomes "03".
            // Including the expected symbol keeps different symbols for the same product and month
            // as separate cache entries.
            var cacheKey = $"{normalizedExchange}:{normalizedProduct}:{contractYear:D4}{contractMonth:D2}:{normalizedExpectedSymbol}";
            // The cache is checked once before taking the semaphore and again after it. A resolver
            // that was waiting therefore reuses a result stored by the caller that ran before it.
            if (_historicalContractResolutions.TryGetValue(cacheKey, out var cached))
            {
                return cached;
            }

            await _instrumentSearchSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_historicalContractResolutions.TryGetValue(cacheKey, out cached))
                {
                    return cached;
                }

                // The first attempt asks for an exact symbol match.
                var exactSymbolTerms = new ReadOnlyCollection<SearchTerm>(new List<SearchTerm>
                {
                    new SearchTerm(SearchField.SYMBOL, SearchOperator.EQUALS, normalizedExpectedSymbol, false)
                });
                var searchResult = await SearchHistoricalContractsAsync(
                    normalizedExchange,
                    exactSymbolTerms,
                    $"historical:{normalizedExpectedSymbol}",
                    cancellationToken).ConfigureAwait(false);

                var expirationPrefix = $"{contractYear:D4}{contractMonth:D2}";
                var resolution = SelectHistoricalContractResolution(
                    searchResult.Select(ToHistoricalContractCandidate),
                    normalizedExchange,
                    normalizedProduct,
                    normalizedExpectedSymbol,
                    expirationPrefix);
                if (resolution == null)
                {
                    // If the exact symbol was not found, a second search asks for the product code
                    // with an expiration that starts with the year and month prefix.
                    var productTerms = new ReadOnlyCollection<SearchTerm>(new List<SearchTerm>
                    {
                        new SearchTerm(SearchField.PRODUCT_CODE, SearchOperator.EQUALS, normalizedProduct, false),
                        new SearchTerm(SearchField.EXPIRATION_DATE, SearchOperator.STARTS_WITH, expirationPrefix, false)
                    });
                    var productResult = await SearchHistoricalContractsAsync(
                        normalizedExchange,
                        productTerms,
                        $"historical:{normalizedProduct}:{expirationPrefix}",
                        cancellationToken).ConfigureAwait(false);
                    resolution = SelectHistoricalContractResolution(
                        productResult.Select(ToHistoricalContractCandidate),
                        normalizedExchange,
                        normalizedProduct,
                        normalizedExpectedSymbol,
                        expirationPrefix);
                }

                // Failures are not cached, so a later call will search again.
                if (resolution == null)
                {
                    LogController.PrintDebug($"[RITHMIC-HISTORY] Instrument discovery returned no exact contract for {normalizedExchange}:{normalizedExpectedSymbol} ({normalizedProduct} {expirationPrefix}).");
                    return null;
                }

                _historicalContractResolutions[cacheKey] = resolution;
                LogController.PrintDebug($"[RITHMIC-HISTORY] Resolved historical contract {normalizedExchange}:{normalizedExpectedSymbol} to {resolution.Exchange}:{resolution.Symbol}; expiration={resolution.Expiration ?? "unknown"}.");
                return resolution;
            }
            finally
            {
                _instrumentSearchSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends one instrument search and waits for it without blocking a thread. The caller must
        /// hold _instrumentSearchSemaphore, because this method clears and reads the shared
        /// callback state.
        /// </summary>
        private async Task<List<RefDataInfo>> SearchHistoricalContractsAsync(
            string exchange,
            ReadOnlyCollection<SearchTerm> searchTerms,
            string label,
            CancellationToken cancellationToken)
        {
            _callbacks.InstrumentRefData.Clear();
            _callbacks.SearchComplete = false;
            // The response code is reset so that a code left by an earlier search is not read as
            // the result of this one.
            _callbacks.LastInstrumentSearchRpCode = 0;
            ExecuteSearchInstrument(exchange, searchTerms, label);

            var waited = 0;
            while (!_callbacks.SearchComplete && waited < 10000)
            {
                // Cancellation throws out of this method. The caller's finally block still
                // releases the semaphore.
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                waited += 100;
            }

            // A timeout and a nonzero response code both give an empty list, and the caller treats
            // an empty list as no match.
            if (!_callbacks.SearchComplete)
            {
                LogController.PrintDebug($"[RITHMIC-HISTORY] Instrument discovery timed out for {exchange}:{label}.");
                return new List<RefDataInfo>();
            }

            if (_callbacks.LastInstrumentSearchRpCode != 0)
            {
                LogController.PrintDebug($"[RITHMIC-HISTORY] Instrument discovery returned RpCode {_callbacks.LastInstrumentSearchRpCode} for {exchange}:{label}.");
                return new List<RefDataInfo>();
            }

            return _callbacks.InstrumentRefData.Where(instrument => instrument != null).ToList();
        }

        /// <summary>
        /// Prefers the first candidate whose trimmed symbol equals the expected symbol, ignoring
        /// case. Failing that, it takes the first candidate whose product code matches and whose
        /// normalized expiration starts with the prefix.
        /// </summary>
        internal static RithmicHistoricalContractResolution SelectHistoricalContractResolution(
            IEnumerable<RithmicHistoricalContractCandidate> instruments,
            string fallbackExchange,
            string productCode,
            string expectedSymbol,
            string expirationPrefix)
        {
            var candidates = (instruments ?? Enumerable.Empty<RithmicHistoricalContractCandidate>())
                .Where(instrument => instrument != null)
                .ToList();
            if (candidates.Count == 0)
            {
                return null;
            }

            var normalizedProduct = productCode?.Trim();
            var normalizedExpectedSymbol = expectedSymbol?.Trim();
            var instrument = candidates.FirstOrDefault(instrument =>
                                  string.Equals(instrument.Symbol?.Trim(), normalizedExpectedSymbol, StringComparison.OrdinalIgnoreCase)) ??
                          candidates.FirstOrDefault(instrument =>
                                  string.Equals(instrument.ProductCode?.Trim(), normalizedProduct, StringComparison.OrdinalIgnoreCase) &&
                                  NormalizeRithmicExpiration(instrument.Expiration).StartsWith(expirationPrefix ?? string.Empty, StringComparison.Ordinal));
            // A candidate with a blank symbol cannot be used for a request, so it counts as no
            // match.
            if (instrument == null || string.IsNullOrWhiteSpace(instrument.Symbol))
            {
                return null;
            }

            // When the candidate has no exchange, the exchange that was searched is used.
            return new RithmicHistoricalContractResolution(
                string.IsNullOrWhiteSpace(instrument.Exchange) ? fallbackExchange : instrument.Exchange.Trim(),
                instrument.Symbol.Trim(),
                instrument.ProductCode?.Trim(),
                instrument.Expiration?.Trim());
        }

        private static RithmicHistoricalContractCandidate ToHistoricalContractCandidate(RefDataInfo instrument)
        {
            return instrument == null
                ? null
                : new RithmicHistoricalContractCandidate(
                    instrument.Exchange,
                    instrument.Symbol,
                    instrument.ProductCode,
                    instrument.Expiration);
        }

        /// <summary>
        /// Turns an expiration string into eight-digit year-month-day form so that it can be
        /// compared against a yyyyMM prefix.
        /// </summary>
        private static string NormalizeRithmicExpiration(string expiration)
        {
            if (string.IsNullOrWhiteSpace(expiration))
            {
                return string.Empty;
            }

            // Any string that parses as a date in the invariant culture is reformatted straight to
            // yyyyMMdd.
            if (DateTime.TryParse(
                    expiration,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out var parsedExpiration))
            {
                return parsedExpiration.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }

            var digits = new string(expiration.Where(char.IsDigit).ToArray());
            // Eight digits whose first four form a year between 1900 and 2200 are taken to be
            // year-first already and are returned unchanged.
            if (digits.Length == 8 && int.TryParse(digits.Substring(0, 4), out var year) && year >= 1900 && year <= 2200)
            {
                return digits;
            }

            // Eight digits whose last four form a year are rotated so the year comes first. The
            // digit order MMddyyyy therefore becomes yyyyMMdd.
            if (digits.Length == 8 && int.TryParse(digits.Substring(4, digits.Length - 4), out var trailingYear) &&
                trailingYear >= 1900 && trailingYear <= 2200)
            {
                return digits.Substring(4, digits.Length - 4) + digits.Substring(0, 4);
            }

            // Any other shape is returned as bare digits, which will usually fail the prefix
            // match.
            return digits;
        }

        /// <summary>
        /// Removes null entries and symbols that are not allowed outright futures. Duplicates,
        /// matched on exchange and symbol ignoring case, are collapsed to the first entry found.
        /// </summary>
        private static List<RefDataInfo> FilterAllowedInstrumentRefData(IEnumerable<RefDataInfo> instruments)
        {
            return instruments == null
                ? new List<RefDataInfo>()
                : instruments
                    .Where(instrument => instrument != null &&
                                         RithmicAllowedInstrumentCatalog.IsAllowedOutrightFutureSymbol(instrument.Symbol))
                    .GroupBy(instrument => instrument.Exchange + "|" + instrument.Symbol, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();
        }

        /// <summary>
        /// Tries up to five searches in order: full symbol equals, then full symbol contains, on
        /// the given exchange, then base symbol equals on the given exchange, then base symbol
        /// equals and contains on the delayed exchange. It stops at the first attempt that returns
        /// any results.
        /// </summary>
        private void ExecuteDelayedSearch(string fallbackExchange, (string Exchange, string BaseSymbol, string FullSymbol) delayedRequest)
        {
            var attempts = new[]
            {
                (fallbackExchange, SearchOperator.EQUALS, delayedRequest.FullSymbol, fallbackExchange + ":" + delayedRequest.FullSymbol + ":equals-full"),
                (fallbackExchange, SearchOperator.CONTAINS, delayedRequest.FullSymbol, fallbackExchange + ":" + delayedRequest.FullSymbol + ":contains-full"),
                (fallbackExchange, SearchOperator.EQUALS, delayedRequest.BaseSymbol, fallbackExchange + ":" + delayedRequest.BaseSymbol + ":equals-base"),
                (delayedRequest.Exchange, SearchOperator.EQUALS, delayedRequest.BaseSymbol, delayedRequest.Exchange + ":" + delayedRequest.BaseSymbol + ":equals-base"),
                (delayedRequest.Exchange, SearchOperator.CONTAINS, delayedRequest.BaseSymbol, delayedRequest.Exchange + ":" + delayedRequest.BaseSymbol + ":contains-base")
            };

            foreach (var attempt in attempts)
            {
                var searchTerms = new List<SearchTerm>
                {
                    new SearchTerm(SearchField.SYMBOL, attempt.Item2, attempt.Item3, false)
                };

                // Results are not cleared between attempts, which is harmless because any result
                // already ends the loop.
                _callbacks.SearchComplete = false;
                ExecuteSearchInstrument(attempt.Item1, new ReadOnlyCollection<SearchTerm>(searchTerms), attempt.Item4);
                WaitForSearchCompletion();
                // Each attempt can take up to 10 seconds of polling plus this pause.
                Thread.Sleep(500);

                if (_callbacks.InstrumentRefData.Count > 0)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Recognises patterns of the form base plus the delayed suffix. For "ABC.CME-Delayed" it
        /// returns exchange "CME-Delayed", base "ABC" and the full trimmed pattern.
        /// </summary>
        private static (string Exchange, string BaseSymbol, string FullSymbol)? TryParseDelayedSymbolRequest(string exchange, string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                return null;
            }

            var fullSymbol = pattern.Trim();
            var suffixIndex = fullSymbol.IndexOf(".CME-Delayed", StringComparison.OrdinalIgnoreCase);
            // The suffix must come after at least one character. A pattern that starts with the
            // suffix gives no base symbol.
            if (suffixIndex <= 0)
            {
                return null;
            }

            var baseSymbol = fullSymbol.Substring(0, suffixIndex).Trim();
            if (string.IsNullOrWhiteSpace(baseSymbol))
            {
                return null;
            }

            return ("CME-Delayed", baseSymbol, fullSymbol);
        }

        /// <summary>
        /// Calls the engine up to 10 times. Only exceptions whose message contains "in use" are
        /// retried, with a back-off that grows from 1 to 9 seconds (45 seconds in total). Any other
        /// exception reaches the caller at once.
        /// </summary>
        private void ExecuteSearchInstrument(string exchange, ReadOnlyCollection<SearchTerm> searchTerms, string label)
        {
            for (var attempt = 1; attempt <= 10; attempt++)
            {
                try
                {
                    _engine.searchInstrument(exchange, searchTerms, null);
                    return;
                }
                catch (Exception ex) when (ex.Message.Contains("in use", StringComparison.OrdinalIgnoreCase) && attempt < 10)
                {
                    LogController.PrintDebug($"[RITHMIC] searchInstrument in use for {exchange}:{label}, retry {attempt}/{10 - 1}");
                    Thread.Sleep(1000 * attempt);
                }
            }

            _engine.searchInstrument(exchange, searchTerms, null);
        }


        /// <summary>
        /// Blocks the calling thread, polling every 100 ms for up to 10 seconds. It gives no sign
        /// of whether it stopped on completion or on timeout.
        /// </summary>
        private void WaitForSearchCompletion()
        {
            // Wait for the async callback to complete
            if (_callbacks == null)
                return;

            var timeout = 0;

            // Poll for SearchComplete flag with 100ms intervals, max 10 seconds
            while (!_callbacks.SearchComplete && timeout < 10000)
            {
                System.Threading.Thread.Sleep(100);
                timeout += 100;
            }
        }

        /// <summary>
        /// Needs a live connection. A caller that arrives while setup is in progress, or after it
        /// has finished, returns at once rather than waiting.
        /// </summary>
        private void InitializeTradingState()
        {
            if (!_isConnected || _engine == null || _callbacks == null)
            {
                return;
            }

            lock (_stateLock)
            {
                if (_tradingStateInitialized || _tradingStateInitializationInProgress)
                {
                    return;
                }

                _tradingStateInitializationInProgress = true;
            }

            var initializationCompleted = false;

            try
            {
                // An early return leaves _tradingStateInitialized false, so a later call can try
                // the whole setup again.
                if (!WaitForTradingSystemLogin())
                {
                    LogController.PrintDebug("[RITHMIC] Trading System did not complete login; account/order state is unavailable.");
                    return;
                }

                WaitForPnlLoginIfPending();

                // Routes, exchanges and accounts are requested before waiting, so the account list
                // can arrive while the method is blocked in WaitForAccounts.
                RequestTradeRoutes();
                RequestExchanges();
                RequestAccountsIfNeeded();
                WaitForAccounts();

                var accounts = GetAccountSnapshot();
                // The first account in the snapshot becomes the primary account. With no accounts,
                // setup stops and stays incomplete.
                _primaryAccount = accounts.FirstOrDefault();
                if (_primaryAccount == null)
                {
                    LogController.PrintDebug("[RITHMIC] No account received from AccountList.");
                    return;
                }

                _orderReplayCompleted = false;
                // If the PnL connection is not ready, PnL replay is marked as already complete so
                // that no caller waits for a replay that was never requested.
                _pnlReplayCompleted = !IsPnlConnectionReady();

                // All subscriptions for every account are made before any replay starts.
                foreach (var account in accounts)
                {
                    SubscribeAccountData(account, "brackets", () => _engine.subscribeBracket(account));
                    SubscribeAccountData(account, "orders", () => _engine.subscribeOrder(account));
                    if (IsPnlConnectionReady())
                    {
                        SubscribeAccountData(account, "PnL", () => _engine.subscribePnl(account));
                    }
                    SubscribeAccountData(account, "auto-liquidate", () => _engine.subscribeAutoLiquidate(account));
                }

                foreach (var account in accounts)
                {
                    // The account context is added to each replay request string so that replies
                    // can be matched to their account and request type.
                    var accountContext = BuildAccountContext(account);
                    if (IsPnlConnectionReady())
                    {
                        ReplayAccountData(account, "PnL", () => _engine.replayPnl(account, "replay-pnl:" + accountContext));
                    }
                    ReplayAccountData(account, "open orders", () => _engine.replayOpenOrders(account, "replay-open-orders:" + accountContext));
                    ReplayAccountData(account, "all orders", () => _engine.replayAllOrders(account, 0, 0, "replay-all-orders:" + accountContext));
                    ReplayAccountData(account, "executions", () => _engine.replayExecutions(account, 0, 0, "replay-executions:" + accountContext));
                    ReplayAccountData(account, "brackets", () => _engine.replayBrackets(account, "replay-brackets:" + accountContext));
                }

                if (IsPnlConnectionReady())
                {
                    lock (_stateLock)
                    {
                        _pnlStateInitialized = true;
                    }
                }

                initializationCompleted = true;
            }
            finally
            {
                lock (_stateLock)
                {
                    // Once set to true, the flag stays true even if a later run fails.
                    _tradingStateInitialized = initializationCompleted || _tradingStateInitialized;
                    _tradingStateInitializationInProgress = false;
                }
            }
        }

        /// <summary>
        /// Polls once a second for up to 15 seconds while login is in progress. It returns true
        /// only for LoggedIn.
        /// </summary>
        private bool WaitForTradingSystemLogin()
        {
            if (_callbacks == null)
            {
                return false;
            }

            for (var attempt = 0; _callbacks.TradingSystemLoginStatus == RithmicCallbacks.LoginStatus.LoginInProgress && attempt < 15; attempt++)
            {
                Thread.Sleep(1000);
            }

            return _callbacks.TradingSystemLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn;
        }

        /// <summary>
        /// Waits at most one second for a PnL login in progress and ignores the outcome. Later
        /// steps check IsPnlConnectionReady instead.
        /// </summary>
        private void WaitForPnlLoginIfPending()
        {
            if (_callbacks == null)
            {
                return;
            }

            for (var attempt = 0; _callbacks.PnlLoginStatus == RithmicCallbacks.LoginStatus.LoginInProgress && attempt < 1; attempt++)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Skips the request if accounts have already arrived. A failed request is only logged.
        /// </summary>
        private void RequestAccountsIfNeeded()
        {
            if (_engine == null || _callbacks == null || _callbacks.ReceivedAccounts)
            {
                return;
            }

            try
            {
                _engine.getAccounts(null);
            }
            catch (Exception ex)
            {
                LogController.PrintDebug("[RITHMIC] getAccounts request skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Records each account-and-type pair so that a repeated setup does not subscribe twice. An
        /// "already subscribed" error from the engine is recorded as success. Other failures are
        /// not recorded, so the next setup tries again.
        /// </summary>
        private void SubscribeAccountData(AccountInfo account, string name, Action subscribe)
        {
            var key = BuildAccountDataSubscriptionKey(account, name);
            lock (_stateLock)
            {
                if (_accountDataSubscriptions.Contains(key))
                {
                    return;
                }
            }

            try
            {
                subscribe();
                lock (_stateLock)
                {
                    _accountDataSubscriptions.Add(key);
                }
            }
            catch (Exception ex) when (IsRithmicAlreadySubscribedException(ex))
            {
                LogController.PrintDebug($"[RITHMIC] Account {name} subscription already exists; continuing with replay.");
                lock (_stateLock)
                {
                    _accountDataSubscriptions.Add(key);
                }
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[RITHMIC] Account {name} subscription skipped: {ex.Message}");
            }
        }

    }
}
