/*
 * Keeps the Rithmic client's market-data feed under watch and manages the history session. A
 * background watchdog loop compares each subscribed instrument's last callback time, recorded by
 * NoteMarketDataCallback, against when its subscription started. It skips instruments still in
 * their initial grace period or in a scheduled CME equity-index quiet window. When an observed
 * instrument stays idle past the stale threshold outside the recovery cooldown, it marks primary
 * market data disconnected. Terminal resets bump a session generation counter, detach engines and
 * clear subscription, trading, depth and replay state so background tasks holding an older
 * generation abandon their work. History access prefers the primary engine and otherwise logs in a
 * separate engine under a semaphore, while the depth methods register depth state and wait for a
 * first or full snapshot.
 */
using System;
using System.Data;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using com.omnesys.rapi;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Rithmic.Models.Request;
using GalteVan.Core.DataProviders.Rithmic.Models.Response;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Model.Model;
using GalteVan.Core.DataProviders;
using GalteVan.Core;
using com.omnesys.omne.om;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Runs fire-and-forget so the caller is never blocked. It polls _platformLoginInProgress
        /// every 50 ms until it reads 0, then waits a further 250 ms before shutting down the
        /// market engine and then the history engine, so the shutdown does not overlap a platform
        /// login still running.
        /// </summary>
        private void QueueForcedLogoutEngineCleanup((REngine? Market, REngine? History) engines)
        {
            _ = Task.Run(async () =>
            {
                while (Volatile.Read(ref _platformLoginInProgress) == 1)
                {
                    await Task.Delay(50).ConfigureAwait(false);
                }

                await Task.Delay(250).ConfigureAwait(false);
                ShutdownEngineAfterForcedLogoutQuietly(engines.Market);
                ShutdownEngineAfterForcedLogoutQuietly(engines.History);
            });
        }

        /// <summary>
        /// A null engine is ignored. Unlike ShutdownEngineInstanceQuietly, this calls only
        /// shutdown, with no logout first, and swallows any exception it throws.
        /// </summary>
        private static void ShutdownEngineAfterForcedLogoutQuietly(REngine? engine)
        {
            if (engine == null)
                return;

            try
            {
                engine.shutdown();
            }
            catch
            {
                // Cleanup must never crash callback handling or leave the app stuck in reconnect mode.
            }
        }

        /// <summary>
        /// Incrementing the generation first makes IsSessionCurrent return false for any task that
        /// captured the earlier value, such as history warmup or the history login wait loop, so
        /// those tasks stop instead of installing engines into the new session. The engines are
        /// returned, not shut down, so the caller decides how to dispose of them, for example
        /// through QueueForcedLogoutEngineCleanup.
        /// </summary>
        private (REngine? Market, REngine? History) DetachEnginesForTerminalReset()
        {
            Interlocked.Increment(ref _sessionGeneration);
            StopMarketDataWatchdog();

            var marketEngine = _engine;
            var historyEngine = _historyEngine;
            var callbacks = _callbacks;
            var historyCallbacks = _historyCallbacks;

            _engine = null;
            _historyEngine = null;
            _callbacks = null;
            _historyCallbacks = null;

            // Clearing Client on the detached callback objects means they no longer reference this
            // client once their engines have been separated from it.
            if (callbacks != null)
                callbacks.Client = null;
            if (historyCallbacks != null)
                historyCallbacks.Client = null;

            _isConnected = false;
            _activeConnectionProfile = null;
            _activeMarketDataConnectPoint = null;
            _primaryAccount = null;
            _tradeRoutes = new List<TradeRouteInfo>();

            lock (_historicalReplayLock)
            {
                // Anyone awaiting an active historical replay gets its task completed with false
                // rather than waiting on a replay that can no longer finish. TrySetResult does not
                // throw if the task already completed.
                _activeHistoricalReplayCompletion?.TrySetResult(false);
                _activeHistoricalReplayContext = null;
                _activeHistoricalReplayCompletion = null;
                _activeHistoricalBars = new List<BarInfo>();
                _activeHistoricalReplayRpCode = 0;
            }

            ResetLiveSubscriptionState();
            ResetTradingConnectionState();
            ResetMarketDepthConnectionState();

            // These flags gate StartHistoryWarmupInBackground and HandleStaleMarketDataFeed. They
            // must go back to 0, or the next session could never warm history or run a stale-feed
            // recovery.
            Interlocked.Exchange(ref _historyWarmupStarted, 0);
            Interlocked.Exchange(ref _plugInMarketDataRecoveryInProgress, 0);
            Interlocked.Exchange(ref _marketDataStaleRecoveryInProgress, 0);

            return (marketEngine, historyEngine);
        }

        private bool IsTerminalSessionFailureInProgress()
        {
            return Volatile.Read(ref _terminalSessionFailureInProgress) == 1;
        }

        /// <summary>
        /// Example: a warmup captures generation 4 and a reset then moves the counter to 5, so this
        /// returns false and the warmup gives up. It also returns false while a terminal failure is
        /// in progress, whatever the generation.
        /// </summary>
        private bool IsSessionCurrent(int generation)
        {
            return Volatile.Read(ref _sessionGeneration) == generation && !IsTerminalSessionFailureInProgress();
        }

        /// <summary>
        /// Healthy requires all of: no terminal failure, connected, a primary engine and callbacks
        /// present, and the market-data login reported as LoggedIn.
        /// </summary>
        private bool IsPrimarySessionHealthy()
        {
            return !IsTerminalSessionFailureInProgress()
                && _isConnected
                && _engine != null
                && _callbacks != null
                && _callbacks.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn;
        }

        private void ResetLiveSubscriptionState()
        {
            // The Parquet cache is flushed before the subscription maps are cleared.
            ParquetMarketDataCache.Instance.Flush();

            lock (_liveSubscriptionLock)
            {
                _liveBarSubscriptions.Clear();
                _liveBarCallbacks.Clear();
                _livePrintCallbackSnapshots.Clear();
                _nativeLiveBarSubscriptionKeys.Clear();
            }

            _tickCacheKeys.Clear();

            // Only the live-print lease is zeroed on each depth state. LeaseCount is left as is,
            // so depth states keep their non-print leases.
            foreach (var state in _marketDepthStates.Values)
            {
                lock (state.Sync)
                {
                    state.LivePrintLeaseCount = 0;
                }
            }

            // Clearing the watchdog timing maps means instruments subscribed in the next session
            // get a fresh grace period instead of inheriting old timestamps.
            lock (_marketDataWatchdogLock)
            {
                _marketDataSubscriptionStartedUtcByInstrument.Clear();
                _lastMarketDataCallbackUtcByInstrument.Clear();
                _lastAnyMarketDataCallbackUtc = DateTime.MinValue;
                _lastMarketDataCallbackSource = null;
            }
        }

        /// <summary>
        /// Stopping first cancels the previous loop's token, so an older loop exits instead of
        /// running beside the new one. The timing maps are reset and the connect time is stamped,
        /// so grace periods are measured from this start. The new token source is stored under the
        /// watchdog lock before the loop task starts.
        /// </summary>
        private void StartMarketDataWatchdog()
        {
            StopMarketDataWatchdog();

            var cts = new CancellationTokenSource();
            lock (_marketDataWatchdogLock)
            {
                _marketDataConnectedUtc = DateTime.UtcNow;
                _marketDataSubscriptionStartedUtcByInstrument.Clear();
                _lastMarketDataCallbackUtcByInstrument.Clear();
                _lastAnyMarketDataCallbackUtc = DateTime.MinValue;
                _lastMarketDataCallbackSource = null;
                _marketDataWatchdogCts = cts;
            }

            Interlocked.Exchange(ref _marketDataStaleRecoveryInProgress, 0);
            Interlocked.Exchange(ref _marketDataWatchdogStarted, 1);

            _ = Task.Run(() => MarketDataWatchdogLoopAsync(cts.Token));
        }

        private void StopMarketDataWatchdog()
        {
            // The started flag is cleared before the token is cancelled. Swapping the token source
            // out under the lock lets only one caller obtain and cancel it.
            Interlocked.Exchange(ref _marketDataWatchdogStarted, 0);

            CancellationTokenSource? cts;
            lock (_marketDataWatchdogLock)
            {
                cts = _marketDataWatchdogCts;
                _marketDataWatchdogCts = null;
            }

            try
            {
                cts?.Cancel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wakes every MarketDataWatchdogInterval. It exits for good when cancelled, when the
        /// client is disconnected or has no primary engine, or right after it starts one stale-feed
        /// recovery; it does not restart itself. A stale feed that is still inside the recovery
        /// cooldown does not end the loop, so it is checked again on the next tick.
        /// </summary>
        private async Task MarketDataWatchdogLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(MarketDataWatchdogInterval, token).ConfigureAwait(false);

                    if (token.IsCancellationRequested)
                        return;

                    if (!_isConnected || _engine == null)
                        return;

                    var snapshot = GetMarketDataHealthSnapshot();
                    if (snapshot.IsStale && !snapshot.IsRecoveryInCooldown)
                    {
                        HandleStaleMarketDataFeed(snapshot);
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[RITHMIC] Market data watchdog stopped: {ex.Message}");
            }
        }

        internal RithmicMarketDataHealthSnapshot GetMarketDataHealthSnapshot()
        {
            var nowUtc = DateTime.UtcNow;
            // Active keys are gathered before the watchdog lock is taken, because gathering them
            // takes the live-subscription and depth-state locks.
            var activeKeys = GetActiveMarketDataInstrumentKeys();

            var staleInstrumentKey = string.Empty;
            var staleDuration = TimeSpan.Zero;
            var observedActiveCount = 0;
            var lastAnyUtc = DateTime.MinValue;
            var lastSource = string.Empty;
            var connectedUtc = DateTime.MinValue;
            var isRecoveryInCooldown = false;

            lock (_marketDataWatchdogLock)
            {
                connectedUtc = _marketDataConnectedUtc;
                lastAnyUtc = _lastAnyMarketDataCallbackUtc;
                lastSource = _lastMarketDataCallbackSource ?? string.Empty;
                isRecoveryInCooldown = nowUtc - _lastMarketDataStaleRecoveryUtc < MarketDataStaleRecoveryCooldown;

                // Timing entries for instruments that are no longer active are pruned. ToList
                // copies the keys first so the dictionary is not modified while it is being
                // enumerated.
                foreach (var removedKey in _marketDataSubscriptionStartedUtcByInstrument.Keys
                    .Where(key => !activeKeys.Contains(key))
                    .ToList())
                {
                    _marketDataSubscriptionStartedUtcByInstrument.Remove(removedKey);
                    _lastMarketDataCallbackUtcByInstrument.Remove(removedKey);
                }

                foreach (var instrumentKey in activeKeys)
                {
                    // An instrument seen for the first time starts its clock at its last recorded
                    // callback if one exists, otherwise now. So a callback noted before the
                    // subscription was counted also starts the grace period from that callback.
                    if (!_marketDataSubscriptionStartedUtcByInstrument.TryGetValue(instrumentKey, out var startedUtc))
                    {
                        startedUtc = _lastMarketDataCallbackUtcByInstrument.TryGetValue(instrumentKey, out var seededUtc)
                            ? seededUtc
                            : nowUtc;
                        _marketDataSubscriptionStartedUtcByInstrument[instrumentKey] = startedUtc;
                    }

                    // An instrument with no callback at or after its start time is neither counted
                    // as observed nor judged stale. A subscription that never delivers data
                    // therefore never triggers recovery here.
                    if (!_lastMarketDataCallbackUtcByInstrument.TryGetValue(instrumentKey, out var lastInstrumentUtc) || lastInstrumentUtc < startedUtc)
                        continue;

                    observedActiveCount++;

                    // Within the initial grace period after subscription start, an instrument
                    // counts as observed but cannot be stale.
                    if (nowUtc - startedUtc < MarketDataSubscriptionInitialGrace)
                        continue;

                    var idle = nowUtc - lastInstrumentUtc;
                    if (IsMarketDataQuietWindow(instrumentKey, nowUtc))
                        continue;

                    // Only the longest-idle instrument past the threshold is kept. Example: with
                    // two instruments idle 70 s and 90 s, both past the threshold, the 90 s one is
                    // reported as StaleInstrumentKey with StaleDuration 90 s.
                    if (idle >= MarketDataStaleThreshold && idle > staleDuration)
                    {
                        staleInstrumentKey = instrumentKey;
                        staleDuration = idle;
                    }
                }
            }

            return new RithmicMarketDataHealthSnapshot
            {
                IsConnected = _isConnected,
                ActiveSubscriptionCount = activeKeys.Count,
                ObservedActiveSubscriptionCount = observedActiveCount,
                LastAnyMarketDataUtc = lastAnyUtc,
                LastMarketDataSource = lastSource,
                ConnectedUtc = connectedUtc,
                StaleInstrumentKey = staleInstrumentKey,
                StaleDuration = staleDuration,
                IsStale = !string.IsNullOrWhiteSpace(staleInstrumentKey),
                IsRecoveryInCooldown = isRecoveryInCooldown,
                IsRecoveryInProgress = Volatile.Read(ref _marketDataStaleRecoveryInProgress) == 1
            };
        }

        /// <summary>
        /// A snapshot with no stale instrument is ignored.
        /// </summary>
        private void HandleStaleMarketDataFeed(RithmicMarketDataHealthSnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.StaleInstrumentKey))
                return;

            // CompareExchange admits only one recovery at a time. The flag stays at 1 until
            // StartMarketDataWatchdog or DetachEnginesForTerminalReset sets it back to 0, so later
            // stale snapshots are ignored until then.
            if (Interlocked.CompareExchange(ref _marketDataStaleRecoveryInProgress, 1, 0) != 0)
                return;

            lock (_marketDataWatchdogLock)
            {
                // Recording the recovery time starts the cooldown that GetMarketDataHealthSnapshot
                // reports through IsRecoveryInCooldown.
                _lastMarketDataStaleRecoveryUtc = DateTime.UtcNow;
            }

            // The idle time is clamped at zero and only feeds the log and detail text, formatted
            // to whole seconds.
            var idle = Math.Max(0d, snapshot.StaleDuration.TotalSeconds);
            var detail = $"market data feed stale for {snapshot.StaleInstrumentKey}; no subscribed updates for {idle:0}s";

            LogController.Print(
                $"[RITHMIC] Market data feed stale for {snapshot.StaleInstrumentKey} ({idle:0}s without updates). Reconnecting Rithmic.",
                true);
            LogController.PrintDebug($"[RITHMIC] Watchdog details: active={snapshot.ActiveSubscriptionCount}, observed={snapshot.ObservedActiveSubscriptionCount}, lastAny={snapshot.LastAnyMarketDataUtc:O}, lastSource={snapshot.LastMarketDataSource}, connectedUtc={snapshot.ConnectedUtc:O}");

            MarkPrimaryMarketDataDisconnected(detail);
        }

        /// <summary>
        /// Called for incoming market data. A callback with a blank symbol produces no key and is
        /// dropped, while a blank exchange is treated as CME.
        /// </summary>
        private void NoteMarketDataCallback(string source, string exchange, string symbol)
        {
            if (!TryBuildMarketDataInstrumentKey(exchange, symbol, out var instrumentKey))
                return;

            var nowUtc = DateTime.UtcNow;
            lock (_marketDataWatchdogLock)
            {
                _lastAnyMarketDataCallbackUtc = nowUtc;
                _lastMarketDataCallbackSource = source;
                _lastMarketDataCallbackUtcByInstrument[instrumentKey] = nowUtc;
            }
        }

        /// <summary>
        /// Removes both timing entries for one instrument, so a later resubscription gets a fresh
        /// start time and grace period.
        /// </summary>
        private void ForgetMarketDataWatchdogInstrument(string exchange, string symbol)
        {
            if (!TryBuildMarketDataInstrumentKey(exchange, symbol, out var instrumentKey))
                return;

            lock (_marketDataWatchdogLock)
            {
                _marketDataSubscriptionStartedUtcByInstrument.Remove(instrumentKey);
                _lastMarketDataCallbackUtcByInstrument.Remove(instrumentKey);
            }
        }

        /// <summary>
        /// The active set is the union of the native live-bar subscriptions and the depth states
        /// that hold a positive lease or live-print lease and are subscribed or subscribing. The
        /// set is case-insensitive, so "CME:ABC" and "cme:abc" collapse into one key.
        /// </summary>
        private HashSet<string> GetActiveMarketDataInstrumentKeys()
        {
            var activeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            lock (_liveSubscriptionLock)
            {
                foreach (var subscriptionKey in _nativeLiveBarSubscriptionKeys)
                {
                    var parsed = ParseInstrumentKey(subscriptionKey);
                    if (TryBuildMarketDataInstrumentKey(parsed.exchange, parsed.symbol, out var instrumentKey))
                        activeKeys.Add(instrumentKey);
                }
            }

            foreach (var state in _marketDepthStates.Values)
            {
                lock (state.Sync)
                {
                    if (state.LeaseCount <= 0 && state.LivePrintLeaseCount <= 0)
                        continue;

                    if (!state.IsSubscribed && !state.SubscriptionInProgress)
                        continue;

                    if (TryBuildMarketDataInstrumentKey(state.Exchange, state.Symbol, out var instrumentKey))
                        activeKeys.Add(instrumentKey);
                }
            }

            return activeKeys;
        }

        /// <summary>
        /// Splits on ':' and keeps the first two parts, ignoring any further parts. A key with no
        /// ':' gives two empty strings, which TryBuildMarketDataInstrumentKey then rejects because
        /// the symbol is blank.
        /// </summary>
        private static (string exchange, string symbol) ParseInstrumentKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return (string.Empty, string.Empty);

            var parts = key.Split(':');
            return parts.Length >= 2 ? (parts[0], parts[1]) : (string.Empty, string.Empty);
        }

        /// <summary>
        /// Returns false with a null key when the symbol is blank. A blank exchange defaults to
        /// "CME", and the built key is accepted only if both sides of its first ':' are non-blank.
        /// </summary>
        private static bool TryBuildMarketDataInstrumentKey(string? exchange, string? symbol, out string key)
        {
            key = null;
            if (string.IsNullOrWhiteSpace(symbol))
                return false;

            var normalizedExchange = string.IsNullOrWhiteSpace(exchange) ? "CME" : exchange.Trim();
            key = BuildInstrumentKey(normalizedExchange, symbol);
            return IsValidMarketDataInstrumentKey(key);
        }
        private static bool IsValidMarketDataInstrumentKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            var parts = key.Split(':');
            return parts.Length >= 2 &&
                   !string.IsNullOrWhiteSpace(parts[0]) &&
                   !string.IsNullOrWhiteSpace(parts[1]);
        }

        /// <summary>
        /// Only CME equity-index instruments can be quiet, and times are checked in Eastern time.
        /// Saturday is quiet all day, Friday from the maintenance start, and Sunday until the
        /// maintenance end. On every day the afternoon halt window and the daily maintenance window
        /// are also quiet. Both daily checks are half-open ranges, start inclusive and end
        /// exclusive.
        /// </summary>
        private static bool IsMarketDataQuietWindow(string instrumentKey, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(instrumentKey))
                return false;

            var parts = instrumentKey.Split(':');
            if (parts.Length < 2)
                return false;

            var exchange = parts[0].Trim();
            var symbol = parts[1].Trim();
            if (!IsCmeEquityIndexInstrument(exchange, symbol))
                return false;

            // ConvertTimeFromUtc throws for a Local-kind value, so a non-UTC kind is relabelled as
            // UTC without shifting the clock time.
            var utc = nowUtc.Kind == DateTimeKind.Utc ? nowUtc : DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
            var eastern = TimeZoneInfo.ConvertTimeFromUtc(utc, EasternTimeZone);
            var time = eastern.TimeOfDay;

            if (eastern.DayOfWeek == DayOfWeek.Saturday)
                return true;

            if (eastern.DayOfWeek == DayOfWeek.Friday && time >= CmeEquityIndexDailyMaintenanceStart)
                return true;

            if (eastern.DayOfWeek == DayOfWeek.Sunday && time < CmeEquityIndexDailyMaintenanceEnd)
                return true;

            if (time >= CmeEquityIndexAfternoonHaltStart && time < CmeEquityIndexAfternoonHaltEnd)
                return true;

            if (time >= CmeEquityIndexDailyMaintenanceStart && time < CmeEquityIndexDailyMaintenanceEnd)
                return true;

            return false;
        }

        /// <summary>
        /// Matches on prefix against the upper-cased, trimmed symbol, so a root matches any
        /// contract symbol that starts with it. The exchange must be CME, ignoring case.
        /// </summary>
        private static bool IsCmeEquityIndexInstrument(string exchange, string symbol)
        {
            if (!string.Equals(exchange, "CME", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(symbol))
                return false;

            var normalized = symbol.Trim().ToUpperInvariant();
            foreach (var root in CmeEquityIndexRoots.OrderByDescending(root => root.Length))
            {
                if (normalized.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the Windows time zone id. If the lookup throws, the local time zone is used,
        /// and the quiet windows are then evaluated in local time.
        /// </summary>
        private static TimeZoneInfo ResolveEasternTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
            catch
            {
                return TimeZoneInfo.Local;
            }
        }

        /// <summary>
        /// Clearing these flags under _stateLock makes the next session reinitialize trading and
        /// PnL state and wait for fresh order and PnL replays. It also drops the account data
        /// subscriptions.
        /// </summary>
        private void ResetTradingConnectionState()
        {
            lock (_stateLock)
            {
                _tradingStateInitialized = false;
                _tradingStateInitializationInProgress = false;
                _pnlStateInitialized = false;
                _pnlStateInitializationInProgress = false;
                _orderReplayCompleted = false;
                _pnlReplayCompleted = false;
                _accountDataSubscriptions.Clear();
            }
        }

        /// <summary>
        /// Tries sources in a fixed order: the primary engine if its history login succeeded, then
        /// a wait on a primary history login in progress, then an existing logged-in history
        /// engine, and only then a new engine. Throws InvalidOperationException when the session is
        /// gone, no profile is found, or the new login fails or times out.
        /// </summary>
        private async Task<REngine> EnsureHistoryEngineReadyAsync()
        {
            if (IsTerminalSessionFailureInProgress() || !_isConnected)
                throw new InvalidOperationException("Rithmic session is not connected.");

            if (IsPrimaryHistoryReady())
                return _engine!;

            if (_engine != null && _callbacks?.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoginInProgress)
            {
                // Waits up to 30 s in 250 ms steps, 120 polls, for the primary history login. It
                // stops early if either primary login fails and then falls through to the
                // separate-engine path.
                var waitedForPrimary = 0;
                while (waitedForPrimary < 30000)
                {
                    if (IsPrimaryHistoryReady())
                        return _engine!;

                    if (_callbacks?.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed ||
                        _callbacks?.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed)
                    {
                        break;
                    }

                    await Task.Delay(250).ConfigureAwait(false);
                    waitedForPrimary += 250;
                }
            }

            if (_historyEngine != null &&
                _historyCallbacks?.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn &&
                _historyCallbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn)
            {
                return _historyEngine;
            }

            // The generation is captured before the semaphore wait, so a reset during the wait or
            // the login makes this attempt shut down its engine instead of installing it.
            var generation = Volatile.Read(ref _sessionGeneration);
            await _historyEngineSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after the semaphore is acquired, because the session may have
                // ended, or another caller may have finished creating the engine, while this one
                // waited.
                if (IsTerminalSessionFailureInProgress() || !_isConnected)
                    throw new InvalidOperationException("Rithmic session is not connected.");

                if (_historyEngine != null &&
                    _historyCallbacks?.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn &&
                    _historyCallbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn)
                {
                    return _historyEngine;
                }

                // Any existing history engine that is not fully logged in is logged out and shut
                // down before a replacement is created.
                ShutdownHistoryEngineQuietly();

                var profile = _activeConnectionProfile;
                // Uses the active profile if there is one, otherwise the catalog entry for the
                // configured system and gateway.
                if (profile == null && !RithmicConnectionCatalog.TryGetProfile(_system, _gateway, out profile))
                    throw new InvalidOperationException($"No approved Rithmic 17.90 configuration found for {_system} / {_gateway}.");

                var historyCallbacks = new RithmicCallbacks
                {
                    Client = this,
                    MarketDataLoginStatus = RithmicCallbacks.LoginStatus.LoginInProgress,
                    HistoryLoginStatus = RithmicCallbacks.LoginStatus.LoginInProgress
                };

                var historyParams = new REngineParams();
                ConfigureServerAddresses(historyParams, profile);
                historyParams.AppName = "GalteVan";
                historyParams.AppVersion = "1.0.0";
                historyParams.AdmCallbacks = new RithmicAdmCallbacks();
                historyParams.LogFilePath = GetDefaultRapiLogPath();
                PrepareEngineEnvironment(historyParams, _activePlugInMode);

                REngine historyEngine;
                // Only the REngine constructor runs inside the environment-sanitizing scope. Login
                // happens after the scope has ended.
                using (TemporarilySanitizeProcessEnvironmentForRithmicBootstrap())
                {
                    historyEngine = new REngine(historyParams);
                }

                SetAdminConnectPointEnvironment(historyEngine, profile.AdmConnectPoint);
                ApplyRapiEncodingEnvironment(historyEngine, _activePlugInMode);

                // Plug-in mode uses its fixed connect points. Otherwise it uses the connect point
                // the primary session used, then the first resolved direct connect point, then the
                // profile default.
                var marketDataConnectPoint = _activePlugInMode
                    ? PlugInMarketDataConnectPoint
                    : (_activeMarketDataConnectPoint
                        ?? ResolveDirectMarketDataConnectPoints(profile).FirstOrDefault()
                        ?? profile.MarketDataConnectPoint);
                var historyConnectPoint = _activePlugInMode ? PlugInHistoryConnectPoint : profile.HistoryConnectPoint;

                try
                {
                    LogController.PrintDebug("[RITHMIC-HISTORY] Opening background history session.");
                    // The same credentials are passed twice, once with the market-data connect
                    // point and once with the history connect point. The four empty strings
                    // between them are left blank.
                    historyEngine.login(
                        historyCallbacks,
                        Constants.DEFAULT_ENVIRONMENT_KEY,
                        _configuration.UserName,
                        _configuration.Password,
                        marketDataConnectPoint,
                        Constants.DEFAULT_ENVIRONMENT_KEY,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        Constants.DEFAULT_ENVIRONMENT_KEY,
                        _configuration.UserName,
                        _configuration.Password,
                        historyConnectPoint);
                }
                catch
                {
                    // A login call that throws still gets its engine logged out and shut down
                    // before the exception is rethrown.
                    ShutdownEngineInstanceQuietly(historyEngine);
                    throw;
                }

                // Polls every 500 ms for up to 30 s, 60 polls. The session check comes before the
                // success check, so an engine that logs in just after a reset is discarded rather
                // than stored.
                var waited = 0;
                while (waited < 30000)
                {
                    var bothLoggedIn = historyCallbacks.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn
                                       && historyCallbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn;
                    var failed = historyCallbacks.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed
                                 || historyCallbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed;

                    if (!IsSessionCurrent(generation))
                    {
                        historyCallbacks.Client = null;
                        ShutdownEngineInstanceQuietly(historyEngine);
                        throw new InvalidOperationException("Rithmic session is not connected.");
                    }

                    if (bothLoggedIn)
                    {
                        _historyEngine = historyEngine;
                        _historyCallbacks = historyCallbacks;
                        return _historyEngine;
                    }

                    if (failed)
                        break;

                    await Task.Delay(500).ConfigureAwait(false);
                    waited += 500;
                }

                // Both an explicit login failure and a timeout reach this point; the engine is
                // shut down and the built failure detail is thrown.
                var failureDetail = BuildLoginFailureDetail(historyCallbacks, true, false, false, true, _activePlugInMode);
                ShutdownEngineInstanceQuietly(historyEngine);
                throw new InvalidOperationException(failureDetail);
            }
            finally
            {
                // Released on every path, including returns and throws, so a failed attempt never
                // blocks later callers.
                _historyEngineSemaphore.Release();
            }
        }

        private void ShutdownHistoryEngineQuietly()
        {
            // Resetting the warmup flag lets StartHistoryWarmupInBackground run again once the
            // history engine has been dropped.
            Interlocked.Exchange(ref _historyWarmupStarted, 0);

            var engine = _historyEngine;
            _historyEngine = null;
            _historyCallbacks = null;
            ShutdownEngineInstanceQuietly(engine);
        }

        private bool IsPrimaryHistoryReady()
        {
            return _engine != null
                   && _callbacks?.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn
                   && _callbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn;
        }

        /// <summary>
        /// Prefers the separate history engine, which is stored only after both of its logins
        /// succeeded. Otherwise it uses the primary engine when its history login is complete, and
        /// returns null if neither is ready.
        /// </summary>
        private REngine? ResolveActiveHistoryEngineOrDefault()
        {
            if (_historyEngine != null)
                return _historyEngine;

            return IsPrimaryHistoryReady() ? _engine : null;
        }

        private void StartHistoryWarmupInBackground()
        {
            // Skipped when market data is disabled or in plug-in mode. In those cases
            // _historyWarmupStarted is never set.
            if (!_configuration.EnableMarketData || !_activeMarketDataEnabled || _activePlugInMode)
                return;

            if (IsTerminalSessionFailureInProgress() || !_isConnected)
                return;

            // The exchange lets only one warmup run per session. Every failure path below sets the
            // flag back to 0 so a later call can retry. After a success the flag stays 1 until a
            // reset or a history-engine shutdown.
            if (Interlocked.Exchange(ref _historyWarmupStarted, 1) == 1)
                return;

            var generation = Volatile.Read(ref _sessionGeneration);
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!IsSessionCurrent(generation) || !_isConnected)
                    {
                        Interlocked.Exchange(ref _historyWarmupStarted, 0);
                        return;
                    }

                    await EnsureHistoryEngineReadyAsync().ConfigureAwait(false);

                    // The session is checked again after the engine becomes ready, so live-bar
                    // subscriptions are not restored into a session that was reset meanwhile.
                    if (!IsSessionCurrent(generation) || !_isConnected)
                    {
                        Interlocked.Exchange(ref _historyWarmupStarted, 0);
                        return;
                    }

                    LogController.PrintDebug("[RITHMIC-HISTORY] History session warmed.");
                    RestoreNativeLiveBarSubscriptions();
                }
                catch (Exception ex)
                {
                    Interlocked.Exchange(ref _historyWarmupStarted, 0);
                    LogController.PrintDebug($"[RITHMIC-HISTORY] History warmup deferred: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Logout and shutdown each sit in their own try block, so shutdown still runs when logout
        /// throws. A null engine is ignored.
        /// </summary>
        private static void ShutdownEngineInstanceQuietly(REngine? engine)
        {
            if (engine == null)
                return;

            try
            {
                engine.logout();
            }
            catch
            {
            }

            try
            {
                engine.shutdown();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing while market data is disabled. Subscription errors are printed to the log,
        /// not thrown to the caller.
        /// </summary>
        public void Subscribe(string exchange, string symbol)
        {
            if (!_configuration.EnableMarketData || !_activeMarketDataEnabled)
                return;

            try
            {
                EnsureLivePrintSubscription(exchange, symbol);
            }
            catch (Exception ex)
            {
                LogController.Print($"Subscription error: {ex.Message}", true);
            }
        }

        /// <summary>
        /// A historical request becomes a live request by copying its instrument, bar and
        /// custom-session fields. Any other request type gives null.
        /// </summary>
        private LiveDataRequest? NormalizeLiveDataRequest(IRequest request)
        {
            return request switch
            {
                LiveDataRequest liveRequest => liveRequest,
                HistoricalDataRequest historicalRequest => new LiveDataRequest
                {
                    Exchange = historicalRequest.Exchange,
                    Symbol = historicalRequest.Symbol,
                    BarType = historicalRequest.BarType,
                    BarValue = historicalRequest.BarValue,
                    UseCustomSession = historicalRequest.UseCustomSession,
                    OpenSsm = historicalRequest.OpenSsm,
                    CloseSsm = historicalRequest.CloseSsm
                },
                _ => null
            };
        }

        /// <summary>
        /// Takes no streaming lease. A cached snapshot with market data is returned at once when
        /// depth is 1 or less, or when the cache holds more than top of book. Example: asking for
        /// depth 5 while only top of book is cached waits for the full-depth snapshot instead. The
        /// wait has no timeout of its own and ends only through the caller's token.
        /// Continuous-alias instruments and disabled market data get the market-data-disabled
        /// snapshot.
        /// </summary>
        public async Task<MarketDepthSnapshot?> GetMarketDepthAsync(Instrument instrument, int depth, CancellationToken cancellationToken = default)
        {
            if (instrument == null)
                throw new ArgumentNullException(nameof(instrument));

            if (!_configuration.EnableMarketData || !_activeMarketDataEnabled)
                return BuildMarketDataDisabledSnapshot(instrument);

            if (IsRithmicContinuousAliasInstrument(instrument))
                return BuildMarketDataDisabledSnapshot(instrument);

            var state = EnsureDepthState(instrument);
            EnsureDepthSubscriptionCore(state, Math.Max(1, depth), addStreamingLease: false);

            if (TryGetMarketDepthSnapshot(instrument, out var cached) && cached?.HasMarketData == true)
            {
                if (depth <= 1 || !cached.IsTopOfBookOnly)
                    return TrimDepthSnapshot(cached, depth);
            }

            Task<MarketDepthSnapshot?> waitTask;
            // The task is read under state.Sync, the lock that guards the rest of the depth state.
            lock (state.Sync)
            {
                waitTask = depth > 1
                    ? state.FullDepthSnapshot.Task
                    : state.FirstSnapshot.Task;
            }

            var snapshot = await waitTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            return TrimDepthSnapshot(snapshot, depth);
        }

        /// <summary>
        /// Adds a streaming lease and returns once the book is usable. For depth greater than 1
        /// that means FullDepthReady; otherwise any snapshot or a successfully completed
        /// first-snapshot task.
        /// </summary>
        public async Task EnsureMarketDepthSubscriptionAsync(Instrument instrument, int depth, CancellationToken cancellationToken = default)
        {
            if (instrument == null)
                throw new ArgumentNullException(nameof(instrument));

            if (!_configuration.EnableMarketData || !_activeMarketDataEnabled)
                return;

            if (IsRithmicContinuousAliasInstrument(instrument))
                return;

            var state = EnsureDepthState(instrument);
            EnsureDepthSubscriptionCore(state, Math.Max(1, depth), addStreamingLease: true);

            Task<MarketDepthSnapshot?> waitTask;
            lock (state.Sync)
            {
                var snapshotReady = depth > 1 ? state.FullDepthReady : state.HasSnapshot || state.FirstSnapshot.Task.IsCompletedSuccessfully;
                if (snapshotReady)
                    return;

                waitTask = depth > 1 ? state.FullDepthSnapshot.Task : state.FirstSnapshot.Task;
            }

            // Streaming subscriptions can be alive before the first depth frame arrives.
            // Wait briefly for the first usable snapshot; native callbacks keep the book updated afterwards.
            using var waitCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The StreamingFirstSnapshotWaitMs cap applies only when the caller's token cannot be
            // cancelled. With a cancellable token the wait is bounded only by the caller.
            if (!cancellationToken.CanBeCanceled)
                waitCancellation.CancelAfter(StreamingFirstSnapshotWaitMs);

            try
            {
                await waitTask.WaitAsync(waitCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The subscription is already active. Snapshot warmup timed out; callers will consume
                // whatever book state is available when they query the cache.
            }
        }
    }
}
