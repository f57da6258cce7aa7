/*
 * Manages live bar subscriptions for the Rithmic client, along with the time and key helpers they
 * depend on. SubscribeToLive builds a key of the form exchange:symbol:barType:barValue. The first
 * subscriber for a key gets BarParams and an upstream subscription: either a native bar
 * subscription or a counted lease on the instrument's prints/best feed. Later subscribers only add
 * their callback. UnSubscribeFromLive removes callbacks and gives back the upstream resource when
 * the last one goes. OnLiveBarUpdate turns engine bars into open candles and hands them to
 * InvokeLiveCallbacks, which routes by the key carried in the bar's Context or falls back to every
 * callback for the instrument. The remaining helpers resolve continuous-contract aliases through a
 * timed ref-data request, reset historical replay state, and convert seconds-plus-microseconds
 * timestamps into bar start and end times.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using com.omnesys.rapi;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Enums;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Rithmic.Models;
using GalteVan.Core.DataProviders.Rithmic.Models.Request;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Services;
using MahApps.Metro.Controls;
using Microsoft.Data.Sqlite;
using BarType = com.omnesys.rapi.BarType;
using CoreBarType = GalteVan.Core.Enums.BarType;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Asks the engine for reference data on a continuous alias symbol and waits up to
        /// RefDataRequestTimeoutMs for the reply. The reply arrives by completing the
        /// TaskCompletionSource registered in _pendingRefDataRequests under this request's context
        /// object. A successful answer is cached as the concrete trading contract under
        /// "EXCHANGE:SYMBOL". Timeouts, error codes and exceptions are only logged, so callers
        /// never see a failure from this method.
        /// </summary>
        private async Task ResolveContinuousContractAliasForDiagnosticsAsync(string exchange, string symbol)
        {
            // Non-alias symbols and a missing or disconnected engine end the call quietly, with
            // nothing logged or cached.
            if (!IsRithmicContinuousAliasSymbol(symbol) || _engine == null || !_isConnected)
                return;

            // A blank exchange defaults to CME and the symbol is upper-cased, so exchange null
            // with symbol " es " gives the cache key "CME:ES".
            var normalizedExchange = string.IsNullOrWhiteSpace(exchange) ? "CME" : exchange.Trim();
            var normalizedSymbol = symbol.Trim().ToUpperInvariant();
            var cacheKey = $"{normalizedExchange}:{normalizedSymbol}";

            // A cached resolution stops any further lookup for that key, so the stored result
            // stays as it was at the first successful lookup.
            if (_continuousContractResolutions.ContainsKey(cacheKey))
                return;

            var context = new RefDataRequestContext(normalizedExchange, normalizedSymbol);
            // RunContinuationsAsynchronously keeps the thread that completes the task from running
            // the rest of this method inline.
            var completion = new TaskCompletionSource<RefDataInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_refDataRequestLock)
            {
                // The entry is registered before getRefData is sent, so a reply that arrives
                // immediately still finds its completion source.
                _pendingRefDataRequests[context] = completion;
            }

            try
            {
                _engine.getRefData(normalizedExchange, normalizedSymbol, context);
                // The Delay task serves only as a timeout; it is not cancelled when the reply wins
                // and simply runs out on its own.
                var completedTask = await Task.WhenAny(completion.Task, Task.Delay(RefDataRequestTimeoutMs))
                    .ConfigureAwait(false);

                if (!ReferenceEquals(completedTask, completion.Task))
                {
                    LogController.PrintDebug(
                        $"[RITHMIC-HISTORY] Continuous alias ref-data lookup timed out for {normalizedExchange}:{normalizedSymbol}.");
                    return;
                }

                // The task has already finished here; awaiting it unwraps the result, or rethrows
                // a fault that the catch below logs.
                var refData = await completion.Task.ConfigureAwait(false);
                if (refData == null)
                    return;

                // Only RpCode 0 counts as success; any other code is logged and nothing is cached.
                if (refData.RpCode != 0)
                {
                    LogController.PrintDebug(
                        $"[RITHMIC-HISTORY] Continuous alias ref-data lookup returned RpCode {refData.RpCode} for {normalizedExchange}:{normalizedSymbol}.");
                    return;
                }

                // TradingExchange is preferred when present; otherwise the plain Exchange field is
                // used as is, without trimming.
                var resolutionExchange = string.IsNullOrWhiteSpace(refData.TradingExchange)
                    ? refData.Exchange
                    : refData.TradingExchange.Trim();
                var resolutionSymbol = string.IsNullOrWhiteSpace(refData.TradingSymbol)
                    ? string.Empty
                    : refData.TradingSymbol.Trim();

                // Without a trading symbol there is nothing to map the alias to, so the cache is
                // left untouched.
                if (string.IsNullOrWhiteSpace(resolutionSymbol))
                    return;

                _continuousContractResolutions[cacheKey] = new RithmicContinuousContractResolution(
                    normalizedExchange,
                    normalizedSymbol,
                    resolutionExchange,
                    resolutionSymbol,
                    DateTime.UtcNow);

                LogController.PrintDebug(
                    $"[RITHMIC-HISTORY] Continuous alias {normalizedExchange}:{normalizedSymbol} currently resolves to {resolutionExchange}:{resolutionSymbol}.");
            }
            catch (Exception ex)
            {
                LogController.PrintDebug(
                    $"[RITHMIC-HISTORY] Continuous alias ref-data lookup skipped for {normalizedExchange}:{normalizedSymbol}: {ex.Message}");
            }
            finally
            {
                // The pending entry is removed on every outcome, including timeout and exception,
                // so the map does not keep finished requests.
                lock (_refDataRequestLock)
                {
                    _pendingRefDataRequests.Remove(context);
                }
            }
        }

        /// <summary>
        /// Resets the active historical replay state. When given non-null params, it resets only if
        /// those params are the active context, so a late finish of an older request cannot wipe a
        /// newer replay. Passing null forces the reset.
        /// </summary>
        private void ClearHistoricalReplayContext(ReplayBarParams replayParams)
        {
            lock (_historicalReplayLock)
            {
                if (replayParams != null && !ReferenceEquals(_activeHistoricalReplayContext, replayParams))
                    return;

                _activeHistoricalReplayContext = null;
                _activeHistoricalReplayCompletion = null;
                // A new list is assigned rather than the old one cleared, so any code still
                // holding the previous list keeps its bars.
                _activeHistoricalBars = new List<BarInfo>();
                _activeHistoricalReplayRpCode = 0;
            }
        }

        /// <summary>
        /// Walks the whole InnerException chain and matches "no data" in any message, ignoring
        /// case. ReleaseLivePrintSubscription uses this to treat such unsubscribe errors as an
        /// already released feed.
        /// </summary>
        private static bool IsRithmicNoDataException(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                var message = current.Message;
                if (!string.IsNullOrWhiteSpace(message) &&
                    message.Contains("no data", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsRithmicNoDataReplayCode(int rpCode)
        {
            // Only replay code 7 is classed as a no-data result; every other code is left to the
            // caller.
            return rpCode == 7;
        }

        /// <summary>
        /// Daily and weekly bars with a parseable SpecifiedDate use that date. Every other bar is
        /// epoch plus StartSsboe seconds plus StartUsecs/1000 milliseconds, so StartSsboe 60 with
        /// StartUsecs 500000 gives epoch + 60.5 s. A null bar yields the epoch itself.
        /// </summary>
        private static DateTime ResolveHistoricalBarStartTime(BarInfo barInfo, DateTime epoch)
        {
            if (barInfo?.Type is BarType.BarTypeDaily or BarType.BarTypeWeekly &&
                TryParseRithmicSpecifiedDate(barInfo.SpecifiedDate, out var specifiedDate))
            {
                return specifiedDate;
            }

            var epochTime = epoch.AddSeconds(barInfo?.StartSsboe ?? 0);
            return epochTime.AddMilliseconds((barInfo?.StartUsecs ?? 0) / 1000.0);
        }

        /// <summary>
        /// An explicit EndSsboe always wins. Otherwise the requested bar type is used (or the type
        /// read from the bar if none was requested), with a value floored to 1, and AddBarInterval
        /// adds the interval. Tick and volume bars therefore close at their start time.
        /// </summary>
        private static DateTime ResolveHistoricalBarCloseTime(
            BarInfo barInfo,
            DateTime startTime,
            DateTime epoch,
            string requestedBarType,
            int requestedBarValue)
        {
            if (barInfo == null)
                return startTime;

            if (barInfo.EndSsboe > 0)
            {
                return epoch
                    .AddSeconds(barInfo.EndSsboe)
                    .AddMilliseconds(barInfo.EndUsecs / 1000.0);
            }

            var normalizedBarType = string.IsNullOrWhiteSpace(requestedBarType)
                ? ResolveCacheBarType(barInfo)
                : requestedBarType;
            var normalizedBarValue = requestedBarValue > 0 ? requestedBarValue : 1;
            return AddBarInterval(startTime, normalizedBarType, normalizedBarValue);
        }

        /// <summary>
        /// Tries five exact formats first, then a general parse, both with invariant culture and
        /// the value assumed to be UTC. A blank string returns false with date left at default.
        /// </summary>
        private static bool TryParseRithmicSpecifiedDate(string value, out DateTime date)
        {
            date = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var trimmed = value.Trim();
            var formats = new[]
            {
                "yyyyMMdd",
                "yyyy-MM-dd",
                "yyyy/MM/dd",
                "MM/dd/yyyy",
                "M/d/yyyy"
            };

            return DateTime.TryParseExact(
                       trimmed,
                       formats,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                       out date)
                   || DateTime.TryParse(
                       trimmed,
                       CultureInfo.InvariantCulture,
                       DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                       out date);
        }

        /// <summary>
        /// Subscribe to live bar data for real-time updates
        /// </summary>
        public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            // A null result means the request could not be turned into a live request; the call is
            // logged as an error and dropped.
            var liveRequest = NormalizeLiveDataRequest(request);
            if (liveRequest == null)
            {
                LogController.Print("ERROR: Invalid request type for SubscribeToLive", true);
                return;
            }

            // Market data switched off in the configuration or for the active connection skips the
            // subscription with only a debug message, and the callback is not stored.
            if (!_configuration.EnableMarketData || !_activeMarketDataEnabled)
            {
                LogController.PrintDebug("[RITHMIC-LIVE] Live subscription skipped because market data is disabled for this connection.");
                return;
            }

            if (_engine == null || !_isConnected || _callbacks == null)
            {
                LogController.Print("ERROR: Rithmic not connected - cannot subscribe to live data", true);
                return;
            }

            try
            {
                // The key doubles as the BarParams Context, so engine bar updates carry it back
                // for routing and TryParseLiveSubscriptionKey can read the bar type and value from
                // it. Keys are case-sensitive: "minute" and "Minute" make separate subscriptions.
                var subscriptionKey = $"{liveRequest.Exchange}:{liveRequest.Symbol}:{liveRequest.BarType}:{liveRequest.BarValue}";

                // The whole check-and-register runs under _liveSubscriptionLock, including the
                // upstream subscribe calls. This prevents two callers from creating the same key
                // twice.
                lock (_liveSubscriptionLock)
                {
                    // For an existing key, a callback already in the list is ignored, so each
                    // callback is stored at most once per key. A new callback also refreshes the
                    // prints snapshot for the instrument.
                    if (_liveBarSubscriptions.ContainsKey(subscriptionKey))
                    {
                        if (_liveBarCallbacks.TryGetValue(subscriptionKey, out var existingCallbacks))
                        {
                            if (!existingCallbacks.Contains(callback))
                            {
                                existingCallbacks.Add(callback);
                                RebuildLivePrintCallbackSnapshotLocked(liveRequest.Exchange, liveRequest.Symbol);
                                LogController.PrintDebug($"[RITHMIC-LIVE] Added callback to existing subscription: {subscriptionKey}");
                            }
                        }
                        return;
                    }

                    // Create subscription parameters
                    var barParams = new BarParams
                    {
                        Exchange = liveRequest.Exchange,
                        Symbol = liveRequest.Symbol,
                        CustomSession = liveRequest.UseCustomSession,
                        Context = subscriptionKey // Store key for callback routing
                    };

                    // OpenSsm and CloseSsm are copied only when a custom session is requested;
                    // otherwise BarParams keeps its own defaults.
                    if (liveRequest.UseCustomSession)
                    {
                        barParams.OpenSsm = liveRequest.OpenSsm;
                        barParams.CloseSsm = liveRequest.CloseSsm;
                    }

                    // Configure bar type
                    switch (liveRequest.BarType.ToLower())
                    {
                        case "minute":
                            barParams.Type = BarType.BarTypeMinute;
                            barParams.SpecifiedMinutes = liveRequest.BarValue;
                            break;
                        case "second":
                            barParams.Type = BarType.BarTypeSecond;
                            barParams.SpecifiedSeconds = liveRequest.BarValue;
                            break;
                        case "tick":
                            barParams.Type = BarType.BarTypeTick;
                            barParams.SpecifiedTicks = liveRequest.BarValue;
                            break;
                        case "volume":
                            barParams.Type = BarType.BarTypeVolume;
                            barParams.SpecifiedVolume = liveRequest.BarValue;
                            break;
                        case "daily":
                            barParams.Type = BarType.BarTypeDaily;
                            break;
                        case "weekly":
                            barParams.Type = BarType.BarTypeWeekly;
                            break;
                        default:
                            // Default to 1-minute bars
                            barParams.Type = BarType.BarTypeMinute;
                            barParams.SpecifiedMinutes = 1;
                            LogController.Print($"[RITHMIC-LIVE] Unknown bar type '{liveRequest.BarType}', defaulting to 1-minute bars", true);
                            break;
                    }

                    // Rithmic still uses the isolated prints/best depth subscription for live candles.
                    var usesNativeLiveBarChannel = TrySubscribeNativeLiveBar(subscriptionKey, barParams);
                    if (!usesNativeLiveBarChannel)
                    {
                        EnsureLivePrintSubscription(liveRequest.Exchange, liveRequest.Symbol);
                    }

                    // Both maps are filled together and only after the upstream step succeeded, so
                    // every key in _liveBarSubscriptions has a callback list.
                    _liveBarSubscriptions.Add(subscriptionKey, barParams);
                    _liveBarCallbacks.Add(subscriptionKey, new List<Action<string, IEnumerable<ICandle>>> { callback });
                    // The snapshot is rebuilt after registration so the prints path can see the
                    // new callback.
                    RebuildLivePrintCallbackSnapshotLocked(liveRequest.Exchange, liveRequest.Symbol);

                    LogController.PrintDebug(usesNativeLiveBarChannel
                        ? $"[RITHMIC-LIVE] Successfully subscribed to native live bars: {subscriptionKey}"
                        : $"[RITHMIC-LIVE] Successfully subscribed to live prints/best: {subscriptionKey}");
                }
            }
            catch (Exception ex)
            {
                LogController.Print($"[RITHMIC-LIVE] Error subscribing to live data: {ex.Message}", true);
                LogController.Print($"Stack trace: {ex.StackTrace}", true);
            }
        }

        /// <summary>
        /// Unsubscribe from live bar data
        /// </summary>
        public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            // Uses the same normalization as SubscribeToLive so both build identical keys for the
            // same request.
            var liveRequest = NormalizeLiveDataRequest(request);
            if (liveRequest == null)
            {
                LogController.Print("ERROR: Invalid request type for UnSubscribeFromLive", true);
                return;
            }

            // Being disconnected does not stop the cleanup; local state is still removed, and
            // ReleaseLivePrintSubscription skips the engine call when not connected.
            if (_engine == null || !_isConnected)
            {
                LogController.PrintDebug("[RITHMIC-LIVE] Provider already disconnected; removing local live subscription only.");
            }

            try
            {
                // The key must match the one built at subscribe time exactly, including the case
                // of the bar type, or nothing is found.
                var subscriptionKey = $"{liveRequest.Exchange}:{liveRequest.Symbol}:{liveRequest.BarType}:{liveRequest.BarValue}";

                lock (_liveSubscriptionLock)
                {
                    if (!_liveBarSubscriptions.ContainsKey(subscriptionKey))
                    {
                        LogController.PrintDebug($"[RITHMIC-LIVE] No subscription found for: {subscriptionKey}");
                        return;
                    }

                    // Remove callback
                    if (_liveBarCallbacks.TryGetValue(subscriptionKey, out var callbacks))
                    {
                        // Removal uses delegate equality; a callback that was never added leaves
                        // the count unchanged.
                        callbacks.Remove(callback);

                        // If no more callbacks, remove subscription entirely
                        if (callbacks.Count == 0)
                        {
                            if (_liveBarSubscriptions.TryGetValue(subscriptionKey, out var barParams))
                            {
                                if (_nativeLiveBarSubscriptionKeys.Remove(subscriptionKey))
                                {
                                    ReleaseNativeLiveBarSubscription(subscriptionKey, barParams);
                                }
                                else
                                {
                                    ReleaseLivePrintSubscription(liveRequest.Exchange, liveRequest.Symbol);
                                }

                                _liveBarSubscriptions.Remove(subscriptionKey);
                                _liveBarCallbacks.Remove(subscriptionKey);
                                LogController.PrintDebug($"[RITHMIC-LIVE] Successfully unsubscribed from live data: {subscriptionKey}");
                            }
                        }
                        else
                        {
                            LogController.PrintDebug($"[RITHMIC-LIVE] Removed callback from subscription: {subscriptionKey} ({callbacks.Count} callbacks remaining)");
                        }

                        // Runs after both branches so the per-instrument prints snapshot always
                        // reflects the current callback lists.
                        RebuildLivePrintCallbackSnapshotLocked(liveRequest.Exchange, liveRequest.Symbol);
                    }
                }
            }
            catch (Exception ex)
            {
                LogController.Print($"[RITHMIC-LIVE] Error unsubscribing from live data: {ex.Message}", true);
                LogController.Print($"Stack trace: {ex.StackTrace}", true);
            }
        }

        /// <summary>
        /// Returns true only when subscribeBar succeeds, and records the key so UnSubscribeFromLive
        /// knows to release it natively. If no history engine is ready, a required native
        /// subscription blocks until EnsureHistoryEngineReadyAsync finishes. Because
        /// SubscribeToLive holds _liveSubscriptionLock at that point, the wait also holds off other
        /// subscribe, unsubscribe and dispatch calls. If native bars are not required, warm-up is
        /// started in the background and the caller falls back to prints/best.
        /// </summary>
        private bool TrySubscribeNativeLiveBar(string subscriptionKey, BarParams barParams)
        {
            // A false result sends the subscription straight to the prints/best path without
            // touching any engine.
            if (!ShouldUseNativeLiveBarSubscription(barParams))
                return false;

            var engine = ResolveActiveHistoryEngineOrDefault();
            if (engine == null)
            {
                if (RequiresNativeLiveBarSubscription(barParams))
                {
                    try
                    {
                        // GetAwaiter().GetResult() blocks the calling thread and rethrows the
                        // original exception rather than an AggregateException.
                        engine = EnsureHistoryEngineReadyAsync().GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        LogController.PrintDebug(
                            $"[RITHMIC-LIVE] Native live bar subscription unavailable for {subscriptionKey}: {ex.Message}. Falling back to prints/best.");
                        return false;
                    }
                }
                else
                {
                    StartHistoryWarmupInBackground();
                    LogController.PrintDebug(
                        $"[RITHMIC-LIVE] Native live bar subscription deferred; history handle unavailable. Falling back to prints/best for {subscriptionKey}.");
                    return false;
                }
            }

            try
            {
                engine.subscribeBar(barParams);
                _nativeLiveBarSubscriptionKeys.Add(subscriptionKey);
                return true;
            }
            catch (Exception ex)
            {
                LogController.PrintDebug(
                    $"[RITHMIC-LIVE] Native live bar subscription failed for {subscriptionKey}: {ex.Message}. Falling back to prints/best.");
                return false;
            }
        }

        private static bool ShouldUseNativeLiveBarSubscription(BarParams barParams)
        {
            return false;
        }

        /// <summary>
        /// Decides between blocking for the history engine and starting a background warm-up when
        /// no history engine is available.
        /// </summary>
        private static bool RequiresNativeLiveBarSubscription(BarParams barParams)
        {
            return false;
        }

        /// <summary>
        /// Unsubscribes the bar through the history engine if one is still available; with no
        /// engine the call does nothing, and failures are only logged.
        /// </summary>
        private void ReleaseNativeLiveBarSubscription(string subscriptionKey, BarParams barParams)
        {
            try
            {
                var engine = ResolveActiveHistoryEngineOrDefault();
                if (engine == null)
                    return;
                engine.unsubscribeBar(barParams);
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[RITHMIC-LIVE] Native live bar unsubscribe failed for {subscriptionKey}: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle live bar update from Rithmic
        /// </summary>
        public void OnLiveBarUpdate(BarInfo barInfo)
        {
            if (barInfo == null)
                return;

            try
            {
                NoteMarketDataCallback("live-bar", barInfo.Exchange, barInfo.Symbol);
                // Context holds the subscription key that SubscribeToLive stored in BarParams; it
                // is null if the engine returned no context.
                var subscriptionKey = barInfo.Context?.ToString();
                var barStartTime = ResolveBarStartUtc(barInfo);
                // The end time is derived from the same key, so a "Minute:5" subscription without
                // EndSsboe closes 5 minutes after the start.
                var barEndTime = ResolveLiveBarEndTime(barInfo, barStartTime, subscriptionKey);

                // The bar is added to the cache before callbacks run, so the cache is updated even
                // if a callback throws.
                AppendLiveBarToCache(barInfo, subscriptionKey);

                // Candles are always sent as open bars (IsClosed false), and ct is clamped so it
                // never comes before t. For a tick bar with no EndSsboe, ct therefore equals t.
                var candle = new Candle
                {
                    O = barInfo.OpenPrice,
                    H = barInfo.HighPrice,
                    L = barInfo.LowPrice,
                    C = barInfo.ClosePrice,
                    V = barInfo.Volume,
                    t = barStartTime,
                    ct = barEndTime > barStartTime ? barEndTime : barStartTime,
                    IsClosed = false,
                    IsAggVolume = true,
                    TradeCount = barInfo.NumTrades
                };

                // printFallbackOnly is false, so an unknown or missing key reaches every callback
                // registered for the same exchange and symbol.
                InvokeLiveCallbacks(barInfo.Exchange, barInfo.Symbol, subscriptionKey, new ICandle[] { candle }, false);
            }
            catch (Exception ex)
            {
                LogController.Print($"[RITHMIC-LIVE] Error processing live bar update: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Takes a lease on the instrument's market-data subscription. The lease count is raised
        /// before subscribing so the depth state already shows a holder. If the subscribe throws,
        /// the count is lowered again and the exception rethrown, so the count matches the actual
        /// holders. Disabled market data or a blank exchange or symbol takes no lease.
        /// </summary>
        private void EnsureLivePrintSubscription(string exchange, string symbol)
        {
            if (!_configuration.EnableMarketData || !_activeMarketDataEnabled)
                return;

            if (string.IsNullOrWhiteSpace(exchange) || string.IsNullOrWhiteSpace(symbol))
                return;

            var state = EnsureDepthState(exchange, symbol);
            lock (state.Sync)
            {
                state.LivePrintLeaseCount++;
            }

            try
            {
                EnsureInstrumentMarketDataSubscriptionCore(state);
            }
            catch
            {
                lock (state.Sync)
                {
                    if (state.LivePrintLeaseCount > 0)
                        state.LivePrintLeaseCount--;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns one prints lease. The upstream unsubscribe is sent only by the call that leaves
        /// both LivePrintLeaseCount and the depth LeaseCount at zero while subscribed. State is
        /// flipped under the lock, and the engine call is made outside it.
        /// </summary>
        private void ReleaseLivePrintSubscription(string exchange, string symbol)
        {
            if (string.IsNullOrWhiteSpace(exchange) || string.IsNullOrWhiteSpace(symbol))
                return;

            var key = BuildMarketDepthKey(_configuration.ConnectionId, exchange, symbol);
            if (!_marketDepthStates.TryGetValue(key, out var state))
                return;

            var shouldUnsubscribe = false;
            lock (state.Sync)
            {
                // The count is floored at zero, so an extra release cannot drive it negative.
                if (state.LivePrintLeaseCount > 0)
                    state.LivePrintLeaseCount--;

                if (state.LivePrintLeaseCount == 0 && state.LeaseCount == 0 && state.IsSubscribed)
                {
                    state.IsSubscribed = false;
                    state.ActiveSubscriptionFlags = SubscriptionFlags.SubscriptionFlagsNone;
                    shouldUnsubscribe = true;
                }
            }

            if (!shouldUnsubscribe)
                return;

            // The watchdog forgets the instrument even when the engine is disconnected and no
            // unsubscribe is sent.
            ForgetMarketDataWatchdogInstrument(exchange, symbol);

            try
            {
                if (_isConnected && _engine != null)
                {
                    LogController.PrintDebug($"[RITHMIC-LIVE] Unsubscribing live prints/best for {exchange}:{symbol}");
                    _engine.unsubscribe(exchange, symbol);
                }
            }
            catch (Exception ex)
            {
                // A "no data" error means the feed is already gone, so it is logged at debug level
                // rather than reported as an error.
                if (IsRithmicNoDataException(ex))
                {
                    LogController.PrintDebug($"[RITHMIC-LIVE] Live prints/best already released for {exchange}:{symbol}: {ex.Message}");
                    return;
                }

                LogController.Print($"[RITHMIC-LIVE] Unsubscribe error for {exchange}:{symbol}: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Callbacks are resolved into an array under the lock and invoked after it is released, so
        /// list changes during dispatch do not affect the array being walked. A known key gets only
        /// its own callbacks. Otherwise, the prints path uses the prebuilt per-instrument snapshot,
        /// while the bar path scans every key for the instrument and removes duplicates. Each
        /// callback receives the symbol, not the key, and a throwing callback is logged without
        /// stopping the rest.
        /// </summary>
        private void InvokeLiveCallbacks(
            string exchange,
            string symbol,
            string subscriptionKey,
            IReadOnlyList<ICandle> candles,
            bool printFallbackOnly = false)
        {
            // Empty or null candle lists are dropped before any lock is taken.
            if (candles == null || candles.Count == 0)
                return;

            Action<string, IEnumerable<ICandle>>[] callbacks = null;
            lock (_liveSubscriptionLock)
            {
                if (!string.IsNullOrWhiteSpace(subscriptionKey) &&
                    _liveBarCallbacks.TryGetValue(subscriptionKey, out var directCallbacks))
                {
                    callbacks = directCallbacks.ToArray();
                }
                else
                {
                    var instrumentKey = BuildInstrumentKey(exchange, symbol);
                    if (printFallbackOnly)
                    {
                        _livePrintCallbackSnapshots.TryGetValue(instrumentKey, out callbacks);
                    }
                    else
                    {
                        callbacks = _liveBarCallbacks
                            .Where(pair => IsSubscriptionForInstrument(pair.Key, instrumentKey))
                            .SelectMany(pair => pair.Value)
                            .Distinct()
                            .ToArray();
                    }
                }
            }

            if (callbacks == null || callbacks.Length == 0)
                return;

            foreach (var callback in callbacks)
            {
                try
                {
                    callback?.Invoke(symbol, candles);
                }
                catch (Exception ex)
                {
                    LogController.Print($"[RITHMIC-LIVE] Error in callback for {subscriptionKey ?? symbol}: {ex.Message}", true);
                }
            }
        }

        /// <summary>
        /// Compares only the exchange and symbol parts of the key, normalized and ignoring case, so
        /// "cme:es:Minute:1" matches the instrument key "CME:ES". A key with fewer than two parts
        /// never matches.
        /// </summary>
        private static bool IsSubscriptionForInstrument(string subscriptionKey, string instrumentKey)
        {
            if (string.IsNullOrWhiteSpace(subscriptionKey) || string.IsNullOrWhiteSpace(instrumentKey))
                return false;

            var parts = subscriptionKey.Split(':');
            if (parts.Length < 2)
                return false;

            return string.Equals(
                BuildInstrumentKey(parts[0], parts[1]),
                instrumentKey,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trims and upper-cases both parts; a null part becomes empty, so a null exchange with
        /// "ES" gives ":ES".
        /// </summary>
        private static string BuildInstrumentKey(string exchange, string symbol)
        {
            return $"{exchange?.Trim().ToUpperInvariant()}:{symbol?.Trim().ToUpperInvariant()}";
        }

        /// <summary>
        /// Builds the default cache identity for an instrument: Minute series, value 1, time bars
        /// and the "Default" session. A blank exchange becomes CME, and the time zone comes from
        /// SystemOptions or else the local zone. Passing a bar type applies it through WithBar.
        /// </summary>
        private MarketDataCacheKey BuildMarketDataCacheKey(string exchange, string symbol, string barType = null, int barValue = 1)
        {
            var key = new MarketDataCacheKey
            {
                Provider = "Rithmic",
                IsTestMode = IsTestMode,
                Exchange = string.IsNullOrWhiteSpace(exchange) ? "CME" : exchange.Trim(),
                Symbol = symbol?.Trim() ?? string.Empty,
                SessionTemplate = "Default",
                TimeZoneId = SystemOptions.Instance?.TimeZone?.Id ?? TimeZoneInfo.Local.Id,
                DataSeriesType = DataSeriesType.Minute,
                DataSeriesValue = 1,
                BarType = CoreBarType.Time
            };

            return string.IsNullOrWhiteSpace(barType)
                ? key
                : key.WithBar(barType, barValue);
        }

        private MarketDataCacheKey GetTickCacheKey(string exchange, string symbol)
        {
            var instrumentKey = BuildInstrumentKey(exchange, symbol);
            // One tick cache key is kept per normalized instrument. Under contention GetOrAdd may
            // run the factory more than once, but only one key is stored.
            return _tickCacheKeys.GetOrAdd(instrumentKey, _ => BuildMarketDataCacheKey(exchange, symbol));
        }

        /// <summary>
        /// Reverses the key built in SubscribeToLive. It returns false for fewer than four parts or
        /// a non-integer value, and in that case barValue ends up 0. Exchange, symbol and bar type
        /// are already set before the integer parse, so callers should rely on the outputs only
        /// when it returns true.
        /// </summary>
        private static bool TryParseLiveSubscriptionKey(
            string subscriptionKey,
            out string exchange,
            out string symbol,
            out string barType,
            out int barValue)
        {
            exchange = string.Empty;
            symbol = string.Empty;
            barType = "Minute";
            barValue = 1;

            if (string.IsNullOrWhiteSpace(subscriptionKey))
                return false;

            var parts = subscriptionKey.Split(':');
            if (parts.Length < 4)
                return false;

            exchange = parts[0];
            symbol = parts[1];
            barType = parts[2];
            return int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out barValue);
        }

        /// <summary>
        /// Maps the engine bar type to the cache's type name; a null bar or any other type falls
        /// back to "Minute".
        /// </summary>
        private static string ResolveCacheBarType(BarInfo barInfo)
        {
            return barInfo?.Type switch
            {
                BarType.BarTypeTick => "Tick",
                BarType.BarTypeSecond => "Second",
                BarType.BarTypeMinute => "Minute",
                BarType.BarTypeVolume => "Volume",
                BarType.BarTypeDaily => "Daily",
                BarType.BarTypeWeekly => "Weekly",
                _ => "Minute"
            };
        }

        /// <summary>
        /// Daily and weekly bars with a parseable date start at that date's midnight, marked as
        /// UTC; all others come from StartSsboe and StartUsecs.
        /// </summary>
        private static DateTime ResolveBarStartUtc(BarInfo barInfo)
        {
            if (barInfo?.Type is BarType.BarTypeDaily or BarType.BarTypeWeekly &&
                TryParseRithmicSpecifiedDate(barInfo.SpecifiedDate, out var specifiedDate))
            {
                return DateTime.SpecifyKind(specifiedDate.Date, DateTimeKind.Utc);
            }

            return ConvertTimestampUtc(barInfo?.StartSsboe ?? 0, barInfo?.StartUsecs ?? 0);
        }

        /// <summary>
        /// An explicit EndSsboe wins; otherwise the close is the start plus one interval of the
        /// given type and value.
        /// </summary>
        private static DateTime ResolveBarEndUtc(BarInfo barInfo, DateTime startUtc, string barType, int barValue)
        {
            if (barInfo?.EndSsboe > 0)
                return ConvertTimestampUtc(barInfo.EndSsboe, barInfo.EndUsecs);

            return AddBarInterval(startUtc, barType, barValue);
        }

        /// <summary>
        /// Same rules as ResolveBarStartUtc, but the result is expressed in chart time rather than
        /// UTC.
        /// </summary>
        private static DateTime ResolveLiveBarStartTime(BarInfo barInfo)
        {
            if (barInfo?.Type is BarType.BarTypeDaily or BarType.BarTypeWeekly &&
                TryParseRithmicSpecifiedDate(barInfo.SpecifiedDate, out var specifiedDate))
            {
                return ConvertUtcToChartTime(DateTime.SpecifyKind(specifiedDate.Date, DateTimeKind.Utc));
            }

            return ConvertTimestamp(barInfo?.StartSsboe ?? 0, barInfo?.StartUsecs ?? 0);
        }

        /// <summary>
        /// The fallback interval comes from the subscription key when it parses, and from the bar's
        /// own type with value 1 when it does not. The explicit EndSsboe branch returns UTC through
        /// ConvertTimestampUtc.
        /// </summary>
        private static DateTime ResolveLiveBarEndTime(BarInfo barInfo, DateTime startTime, string subscriptionKey)
        {
            if (barInfo?.EndSsboe > 0)
                return ConvertTimestampUtc(barInfo.EndSsboe, barInfo.EndUsecs);

            var barType = ResolveCacheBarType(barInfo);
            var barValue = 1;
            if (TryParseLiveSubscriptionKey(subscriptionKey, out _, out _, out var parsedBarType, out var parsedBarValue))
            {
                barType = parsedBarType;
                barValue = parsedBarValue;
            }

            return AddBarInterval(startTime, barType, barValue);
        }

        /// <summary>
        /// The value is floored at 1, so "Second" with 0 adds one second, and daily and weekly
        /// ignore the value. Tick, volume and unknown types return the start unchanged because they
        /// have no fixed duration.
        /// </summary>
        private static DateTime AddBarInterval(DateTime startTime, string barType, int barValue)
        {
            var interval = Math.Max(1, barValue);
            return barType?.Trim().ToLowerInvariant() switch
            {
                "second" => startTime.AddSeconds(interval),
                "minute" => startTime.AddMinutes(interval),
                "daily" => startTime.AddDays(1),
                "weekly" => startTime.AddDays(7),
                _ => startTime
            };
        }

        /// <summary>
        /// A non-positive ssboe gives the current UTC time rather than the epoch. Otherwise ssboe
        /// 10 with usecs 250000 gives epoch + 10.25 s.
        /// </summary>
        private static DateTime ConvertTimestampUtc(int ssboe, int usecs)
        {
            if (ssboe <= 0)
                return DateTime.UtcNow;

            return DateTime.UnixEpoch.AddSeconds(ssboe).AddMilliseconds(usecs / 1000.0);
        }

        /// <summary>
        /// Returns null for NaN, infinity, zero and negative values, so callers can treat a
        /// non-null result as a usable positive number.
        /// </summary>
        private static double? PositiveFiniteOrNull(double value)
        {
            if (!IsFinite(value) || value <= 0)
                return null;

            return value;
        }

        public Task InitAccount()
        {
            // InitializeTradingState runs on a thread-pool thread, and the returned task completes
            // when it finishes or faults.
            return Task.Run(() => { InitializeTradingState(); });
        }
    }
}
