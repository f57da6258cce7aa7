/*
 * Handles Rithmic callbacks for accounts, trade routes, forced logout, broken connections, quiet
 * heartbeats, quotes, trade prints and historical bar replay, and decides whether an order can be
 * routed. Quote, print and end-quote callbacks update a per-instrument depth state under its Sync
 * lock and build a snapshot there; they write to the Parquet tick cache and publish only after the
 * lock is released. Historical bar callbacks keep bars only while their context is the same object
 * as the active replay context, and the replay-complete callback completes the waiting
 * TaskCompletionSource. A failure on the primary session leads to BeginTerminalSessionFailure,
 * while a failure on the history connection restarts the history engine in the background. A
 * plug-in market-data break first gets a 15 second recovery window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.omnesys.rapi;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.Rithmic;

public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
{
    /// <summary>
    /// Turns an InvalidOperationException into a rejected order only when its message contains one
    /// of these routing or contract phrases; for any other message it returns false and leaves the
    /// order unchanged, so the caller still decides what to do.
    /// </summary>
    private bool TryRejectOrderForKnownTradingFailure(Order order, string externalAccountId, string operation, InvalidOperationException ex)
    {
        string message = ex?.Message ?? string.Empty;
        if (!message.Contains("Rithmic account", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("trade route", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("order routing", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("specific futures contract", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("continuous contract", StringComparison.OrdinalIgnoreCase)
            && !message.Contains("Trading System", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The current unavailability reason is used first; when the session looks ready again
        // (null reason), the exception message becomes the rejection comment.
        RejectOrder(order, ResolveTradingUnavailableReason(externalAccountId) ?? message, operation);
        return true;
    }

    /// <summary>
    /// Checks before routing: if a reason exists, the order is rejected and true is returned; false
    /// means routing may go ahead.
    /// </summary>
    private bool TryRejectOrderWhenTradingUnavailable(Order order, string externalAccountId, string operation)
    {
        string reason = ResolveTradingUnavailableReason(externalAccountId);
        if (string.IsNullOrWhiteSpace(reason))
            return false;

        RejectOrder(order, reason, operation);
        return true;
    }

    /// <summary>
    /// Same check as the rejecting variant, but only logs and never changes the order's state.
    /// </summary>
    private bool TryLogOrderOperationUnavailable(Order order, string externalAccountId, string operation)
    {
        string reason = ResolveTradingUnavailableReason(externalAccountId);
        if (string.IsNullOrWhiteSpace(reason))
            return false;

        LogController.Print($"[RITHMIC-ORDER] Cannot {operation} order: {reason}", true);
        return true;
    }

    /// <summary>
    /// A null order is ignored without logging; otherwise the Rejected state and the reason are set
    /// before PublishOrder, so subscribers see both together.
    /// </summary>
    private void RejectOrder(Order order, string reason, string operation)
    {
        if (order == null)
            return;

        order.OrderState = OrderState.Rejected;
        order.Comment = reason;
        PublishOrder(order);
        LogController.Print($"[RITHMIC-ORDER] Order {operation} rejected: {reason}", true);
    }

    /// <summary>
    /// Checks run in order, and the first that fails supplies the reason: connection, Trading
    /// System login, a named account, then any account at all. Null means routing is available. For
    /// example, when connected and logged in with externalAccountId "ABC" absent from the snapshot,
    /// the result is "Rithmic account 'ABC' is unavailable."
    /// </summary>
    private string ResolveTradingUnavailableReason(string externalAccountId = null)
    {
        if (_engine == null || !_isConnected)
            return "Rithmic is not connected.";

        if (_callbacks?.TradingSystemLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
        {
            if (_activePlugInMode)
                return "Rithmic order routing is unavailable because the plug-in trading session is not logged in.";

            return "Rithmic order routing is unavailable because the Trading System session is not logged in.";
        }

        if (!string.IsNullOrWhiteSpace(externalAccountId)
            && FindAccountInfo(externalAccountId) == null)
        {
            return $"Rithmic account '{externalAccountId}' is unavailable.";
        }

        // Applies only when no account was named; without one, either a primary account or a
        // non-empty snapshot is enough.
        if (string.IsNullOrWhiteSpace(externalAccountId)
            && _primaryAccount == null
            && GetAccountSnapshot().Count == 0)
        {
            return "Rithmic account information is unavailable.";
        }

        return null;
    }

    /// <summary>
    /// A named account must be found and is never replaced by the primary. With no name, only
    /// _primaryAccount counts, so a non-empty snapshot without a primary, which passes
    /// ResolveTradingUnavailableReason, still throws here.
    /// </summary>
    private AccountInfo ResolveAccountOrThrow(string externalAccountId = null)
    {
        if (!string.IsNullOrWhiteSpace(externalAccountId))
        {
            AccountInfo explicitAccount = FindAccountInfo(externalAccountId);
            if (explicitAccount != null)
                return explicitAccount;

            throw new InvalidOperationException($"Rithmic account '{externalAccountId}' is unavailable.");
        }

        if (_primaryAccount != null)
            return _primaryAccount;

        throw new InvalidOperationException("Rithmic account information is unavailable.");
    }

    /// <summary>
    /// Trims the id and returns the first snapshot entry whose AccountId or AccountName matches it,
    /// ignoring case; a blank id gives null.
    /// </summary>
    private AccountInfo FindAccountInfo(string externalAccountId)
    {
        if (string.IsNullOrWhiteSpace(externalAccountId))
            return null;

        string normalizedAccountId = externalAccountId.Trim();
        return GetAccountSnapshot()
            .FirstOrDefault(account => string.Equals(account.AccountId, normalizedAccountId, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(account.AccountName, normalizedAccountId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A route must match the account's FCM and IB, the instrument's exchange and the up-status
    /// constant. With no match the result is an empty string. When no account is passed and none
    /// can be resolved, the call throws.
    /// </summary>
    private string ResolveTradeRoute(Order order, AccountInfo account = null)
    {
        string exchange = ResolveExchange(order?.Instrument);
        account ??= ResolveAccountOrThrow();

        TradeRouteInfo selectedRoute = _tradeRoutes.FirstOrDefault(x =>
            string.Equals(x.FcmId, account.FcmId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.IbId, account.IbId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Exchange, exchange, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Status, Constants.TRADE_ROUTE_STATUS_UP, StringComparison.OrdinalIgnoreCase));

        return selectedRoute?.TradeRoute ?? string.Empty;
    }

    /// <summary>
    /// Returns 0 unless these replay params are the same object as the active context, so a request
    /// that has been replaced never reads the newer request's bars.
    /// </summary>
    private int GetActiveHistoricalBarCount(ReplayBarParams replayParams)
    {
        lock (_historicalReplayLock)
        {
            return ReferenceEquals(_activeHistoricalReplayContext, replayParams)
                ? _activeHistoricalBars.Count
                : 0;
        }
    }

    /// <summary>
    /// Same identity check as the bar count; 0 is also returned for a stale request.
    /// </summary>
    private int GetActiveHistoricalReplayRpCode(ReplayBarParams replayParams)
    {
        lock (_historicalReplayLock)
        {
            return ReferenceEquals(_activeHistoricalReplayContext, replayParams)
                ? _activeHistoricalReplayRpCode
                : 0;
        }
    }

    /// <summary>
    /// A null instrument or null Exchanges falls back to "CME".
    /// </summary>
    private static string ResolveExchange(Instrument instrument)
    {
        return instrument?.Exchanges ?? "CME";
    }

    /// <summary>
    /// The first non-null of DpId, LocalSymbol and Symbol is used; an empty string comes back when
    /// all are null.
    /// </summary>
    private static string ResolveSymbol(Instrument instrument)
    {
        return instrument?.DpId ?? instrument?.LocalSymbol ?? instrument?.Symbol ?? string.Empty;
    }

    // A bare root such as "ES" or "CL" is a continuous-contract alias; actual contracts such as "ESZ6" and "CLZ6" are not.
    private static bool IsRithmicContinuousAliasInstrument(Instrument instrument)
    {
        return IsRithmicContinuousAliasSymbol(ResolveSymbol(instrument));
    }

    /// <summary>
    /// A symbol that parses with a contract month is never an alias. Otherwise it counts as an
    /// alias only when the trimmed symbol equals its extracted root, ignoring case; a blank symbol
    /// or an empty root returns false.
    /// </summary>
    private static bool IsRithmicContinuousAliasSymbol(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            return false;

        string normalized = symbol.Trim();
        if (RithmicAllowedInstrumentCatalog.TryParseContractMonth(normalized, out _, out _, out _))
            return false;

        string root = RithmicAllowedInstrumentCatalog.ExtractRoot(normalized);
        return !string.IsNullOrWhiteSpace(root)
            && string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back through Sid, RealGuid and Guid, taking the first non-null value even if it is
    /// blank.
    /// </summary>
    private static string ResolveOrderNumber(Order order)
    {
        return order?.Sid ?? order?.RealGuid ?? order?.Guid ?? string.Empty;
    }

    /// <summary>
    /// Unlike ResolveOrderNumber, this skips blank values, trims the result and never falls back to
    /// Guid; it returns empty when neither Sid nor RealGuid has text.
    /// </summary>
    private static string ResolveAuthoritativeOrderNumber(Order order)
    {
        if (!string.IsNullOrWhiteSpace(order?.Sid))
            return order.Sid.Trim();

        if (!string.IsNullOrWhiteSpace(order?.RealGuid))
            return order.RealGuid.Trim();

        return string.Empty;
    }

    /// <summary>
    /// The primary account already chosen on the callbacks object wins; otherwise the first listed
    /// account is used. A null or empty list leaves _primaryAccount as it was and raises no event.
    /// </summary>
    public void OnAccountList(AccountListInfo oInfo)
    {
        if (_callbacks?.PrimaryAccount != null)
        {
            _primaryAccount = _callbacks.PrimaryAccount;
            ApplyAutoLiquidateInfo(_primaryAccount.AutoLiquidateInfo);
            TradingAccountsChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (oInfo?.Accounts == null || oInfo.Accounts.Count == 0)
            return;

        _primaryAccount = oInfo.Accounts[0];
        ApplyAutoLiquidateInfo(_primaryAccount.AutoLiquidateInfo);
        TradingAccountsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first call proceed while _forcedLogoutHandled is 1.
    /// Auto-reconnect is suppressed because the provider itself ended the session.
    /// </summary>
    public void OnForcedLogout(AlertInfo oInfo)
    {
        if (Interlocked.Exchange(ref _forcedLogoutHandled, 1) != 0)
            return;

        string reason = IsMaximumSessionForcedLogout(oInfo)
            ? "Rithmic forced logout: maximum session count exceeded."
            : string.IsNullOrWhiteSpace(oInfo?.Message)
                ? "Rithmic forced logout: session ended by Rithmic."
                : $"Rithmic forced logout: {oInfo.Message}";

        BeginTerminalSessionFailure(reason, suppressAutoReconnect: true, providerInitiatedLogout: true);
    }

    /// <summary>
    /// A loose keyword match: any message containing "exceed" is treated as a session-count logout.
    /// </summary>
    private static bool IsMaximumSessionForcedLogout(AlertInfo oInfo)
    {
        string message = oInfo?.Message;
        if (string.IsNullOrWhiteSpace(message))
            return false;

        return message.Contains("maximum session", StringComparison.OrdinalIgnoreCase)
            || message.Contains("max session", StringComparison.OrdinalIgnoreCase)
            || message.Contains("session count", StringComparison.OrdinalIgnoreCase)
            || message.Contains("exceed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the number of seconds after "has been quiet for". For example, "... has been quiet for
    /// 1,234.5 seconds" skips the space, scans "1,234.5", drops the comma and parses 1234.5
    /// seconds. No digits after the marker, or text like "1.2.3" that fails to parse, returns
    /// false.
    /// </summary>
    private static bool TryGetQuietHeartbeatDuration(string message, out TimeSpan duration)
    {
        duration = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(message))
            return false;

        const string marker = "has been quiet for";
        int markerIndex = message.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0)
            return false;

        int start = markerIndex + marker.Length;
        while (start < message.Length && char.IsWhiteSpace(message[start]))
            start++;

        int end = start;
        while (end < message.Length && (char.IsDigit(message[end]) || message[end] == '.' || message[end] == ','))
            end++;

        if (end <= start)
            return false;

        string number = message.Substring(start, end - start).Replace(",", string.Empty);
        if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds)
            || seconds < 0)
        {
            return false;
        }

        duration = TimeSpan.FromSeconds(seconds);
        return true;
    }

    /// <summary>
    /// A connection counts as history if it comes from the history callbacks or its id is History.
    /// It counts as primary only if it comes from the main callbacks with one of the four listed
    /// ids. Any other combination is ignored.
    /// </summary>
    public void OnConnectionBroken(AlertInfo oInfo, RithmicCallbacks sourceCallbacks)
    {
        if (oInfo == null)
            return;

        string message = string.IsNullOrWhiteSpace(oInfo.Message)
            ? $"{oInfo.ConnectionId} connection broken."
            : $"{oInfo.ConnectionId} connection broken: {oInfo.Message}";

        bool isHistoryConnection = ReferenceEquals(sourceCallbacks, _historyCallbacks)
                                   || oInfo.ConnectionId == ConnectionId.History;
        bool isPrimaryConnection = ReferenceEquals(sourceCallbacks, _callbacks)
                                   && oInfo.ConnectionId is ConnectionId.MarketData or ConnectionId.TradingSystem or ConnectionId.PnL or ConnectionId.Repository;

        if (isPrimaryConnection)
        {
            // Before _isConnected is set, a break belongs to the login attempt, so it is only
            // logged and the session is not torn down.
            if (!_isConnected)
            {
                LogController.PrintDebug($"[RITHMIC] Startup login connection interrupted before session was established: {message}");
                return;
            }

            // In plug-in mode a market-data break gets time to recover instead of failing the
            // whole session at once.
            if (_activePlugInMode && oInfo.ConnectionId == ConnectionId.MarketData)
            {
                BeginPlugInMarketDataRecoveryWindow(message, sourceCallbacks);
                return;
            }

            BeginTerminalSessionFailure($"Rithmic connection interrupted: {message}", suppressAutoReconnect: false, providerInitiatedLogout: false);
            return;
        }

        if (isHistoryConnection)
        {
            RestartHistorySessionForLiveBars(message);
            return;
        }
    }

    /// <summary>
    /// An alert without a parseable duration is ignored. Quiet periods below
    /// TerminalQuietHeartbeatThreshold are only logged. Longer ones fail the primary session or
    /// restart history, depending on which callbacks object raised the alert; any other source is
    /// ignored.
    /// </summary>
    public void OnQuietHeartbeat(AlertInfo oInfo, RithmicCallbacks sourceCallbacks)
    {
        if (oInfo == null || !TryGetQuietHeartbeatDuration(oInfo.Message, out TimeSpan quietDuration))
            return;

        if (quietDuration < TerminalQuietHeartbeatThreshold)
        {
            LogController.PrintDebug($"[RITHMIC] Quiet heartbeat observed on {oInfo.ConnectionId} for {quietDuration.TotalSeconds:0}s; waiting for RAPI recovery.");
            return;
        }

        string reason = $"{oInfo.ConnectionId} heartbeat quiet for {quietDuration.TotalSeconds:0}s.";
        if (ReferenceEquals(sourceCallbacks, _callbacks))
        {
            BeginTerminalSessionFailure($"Rithmic session lost: {reason}", suppressAutoReconnect: false, providerInitiatedLogout: false);
            return;
        }

        if (ReferenceEquals(sourceCallbacks, _historyCallbacks))
            RestartHistorySessionForLiveBars(reason);
    }

    /// <summary>
    /// Depth state is reset on every call, even when a window is already running. CompareExchange
    /// keeps only one recovery task at a time. The task polls every 500 ms, up to 30 times over
    /// 15000 ms. It stops quietly if the session is gone or the callbacks object was replaced, and
    /// restores live subscriptions if market data logs back in.
    /// </summary>
    private void BeginPlugInMarketDataRecoveryWindow(string reason, RithmicCallbacks sourceCallbacks)
    {
        ResetMarketDepthConnectionState();

        if (Interlocked.CompareExchange(ref _plugInMarketDataRecoveryInProgress, 1, 0) != 0)
            return;

        _ = Task.Run(async () =>
        {
            try
            {
                const int recoveryWaitMs = 15000;
                int waitedMs = 0;
                while (waitedMs < recoveryWaitMs)
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    waitedMs += 500;

                    if (!_isConnected || _engine == null || !ReferenceEquals(sourceCallbacks, _callbacks))
                        return;

                    if (sourceCallbacks.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn)
                    {
                        LogController.PrintDebug("[RITHMIC] Plug-in market data recovered.");
                        RestoreLiveMarketDataSubscriptions();
                        return;
                    }
                }

                // After the full wait, the same session still without a market-data login is
                // treated as a terminal interruption.
                if (_isConnected && _engine != null && ReferenceEquals(sourceCallbacks, _callbacks)
                    && sourceCallbacks.MarketDataLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                {
                    MarkPrimaryMarketDataDisconnected(reason);
                }
            }
            finally
            {
                // Clears the flag on every exit path, including an early return or an exception,
                // so a later break can open a new window.
                Interlocked.Exchange(ref _plugInMarketDataRecoveryInProgress, 0);
            }
        });
    }

    private void MarkPrimaryMarketDataDisconnected(string reason)
    {
        BeginTerminalSessionFailure($"Rithmic connection interrupted: {reason}", suppressAutoReconnect: false, providerInitiatedLogout: false);
    }

    private void RestartHistorySessionForLiveBars(string reason)
    {
        // History is not restarted while the primary session is unhealthy.
        if (!IsPrimarySessionHealthy())
        {
            LogController.PrintDebug($"[RITHMIC-HISTORY] History restart skipped because the primary Rithmic session is not healthy: {reason}");
            return;
        }

        // Acquiring and releasing _liveSubscriptionLock makes this thread wait for any thread
        // holding it before the generation is read.
        lock (_liveSubscriptionLock)
        {
        }

        // The captured generation lets the background task stop after shutdown, without warming up
        // again, if the session changed in the meantime.
        int generation = Volatile.Read(ref _sessionGeneration);
        _ = Task.Run(() =>
        {
            LogController.PrintDebug($"[RITHMIC-HISTORY] Restarting background history session after interruption: {reason}");
            ShutdownHistoryEngineQuietly();

            if (!IsSessionCurrent(generation) || !IsPrimarySessionHealthy())
                return;

            StartHistoryWarmupInBackground();
        });
    }

    public void OnAutoLiquidate(AutoLiquidateInfo oInfo)
    {
        ApplyAutoLiquidateInfo(oInfo);
    }

    public void OnTradeRouteList(TradeRouteListInfo oInfo)
    {
        // For null info, RpCode is null, which also differs from 0, so -1 is logged; the route
        // list is still replaced.
        if (oInfo?.RpCode != 0)
            LogController.PrintDebug($"[RITHMIC] listTradeRoutes returned RpCode {oInfo?.RpCode ?? -1}.");

        // The whole list is replaced; null info or null routes leave an empty list, so
        // ResolveTradeRoute then returns empty.
        _tradeRoutes = oInfo?.TradeRoutes?.ToList() ?? new List<TradeRouteInfo>();
    }

    /// <summary>
    /// Either side may be null, because the single-side callbacks forward here, and exchange and
    /// symbol are taken from the bid first. A non-finite price leaves that side unchanged. A
    /// non-finite or non-positive size is stored as 0, and negative order counts become 0.
    /// </summary>
    public void OnBestBidAskQuote(BidInfo oBid, AskInfo oAsk)
    {
        if (oBid == null && oAsk == null)
            return;

        string exchange = oBid?.Exchange ?? oAsk?.Exchange;
        string symbol = oBid?.Symbol ?? oAsk?.Symbol;

        NoteMarketDataCallback("best", exchange, symbol);

        RithmicDepthState state = EnsureDepthState(exchange, symbol);
        MarketDepthSnapshot snapshot;

        lock (state.Sync)
        {
            if (oBid != null && IsFinite(oBid.Price))
            {
                state.BestBid = oBid.Price;
                state.BestBidSize = IsFinite(oBid.Size) && oBid.Size > 0 ? oBid.Size : 0;
                state.BestBidOrderCount = Math.Max(0, oBid.NumOrders);
            }

            if (oAsk != null && IsFinite(oAsk.Price))
            {
                state.BestAsk = oAsk.Price;
                state.BestAskSize = IsFinite(oAsk.Size) && oAsk.Size > 0 ? oAsk.Size : 0;
                state.BestAskOrderCount = Math.Max(0, oAsk.NumOrders);
            }

            DateTime updateTimeUtc = ResolveLatestQuoteTimestampUtc(oBid, oAsk);
            // A default timestamp means none could be resolved, so the previous market-data time
            // is kept.
            if (updateTimeUtc != default)
                state.LastMarketDataTimeUtc = updateTimeUtc;

            snapshot = UpdateSnapshotLocked(state, forcePublish: true);
            // When full depth is unavailable, a top-of-book snapshot completes the pending
            // full-depth wait.
            if (state.FullDepthUnavailable && snapshot?.IsTopOfBookOnly == true)
                state.FullDepthSnapshot.TrySetResult(snapshot);
        }

        // The cache write and the publish happen outside the lock, so slow I/O or subscribers
        // never hold state.Sync.
        AppendBestQuoteToCache(exchange, symbol, oBid, oAsk);

        if (snapshot?.HasMarketData == true)
            PublishMarketDepthSnapshot(state, snapshot);
    }

    public void OnBestBidQuote(BidInfo oInfo)
    {
        OnBestBidAskQuote(oInfo, null);
    }

    public void OnBestAskQuote(AskInfo oInfo)
    {
        OnBestBidAskQuote(null, oInfo);
    }

    /// <summary>
    /// Best bid and ask are copied under the lock, so the cached trade row is paired with the quote
    /// current at that print. LastMarketDataTimeUtc keeps the later of its old value and the trade
    /// time. A non-finite price still publishes a snapshot but updates no trade fields.
    /// </summary>
    public void OnTradePrint(TradeInfo oInfo)
    {
        if (oInfo == null)
            return;

        NoteMarketDataCallback("print", oInfo.Exchange, oInfo.Symbol);

        RithmicDepthState state = EnsureDepthState(oInfo.Exchange, oInfo.Symbol);
        MarketDepthSnapshot snapshot;
        double bestBid;
        double bestAsk;

        lock (state.Sync)
        {
            if (IsFinite(oInfo.Price))
            {
                state.LastTradePrice = oInfo.Price;
                state.LastTradeSize = oInfo.Size > 0 ? oInfo.Size : 0;
                state.LastTradeTime = ConvertTimestamp(oInfo.Ssboe, oInfo.Usecs);
                state.LastTradeTimeUtc = ConvertTimestampUtc(oInfo.Ssboe, oInfo.Usecs);
                state.LastMarketDataTimeUtc = LatestTimestampUtc(state.LastMarketDataTimeUtc, state.LastTradeTimeUtc);
            }

            bestBid = state.BestBid;
            bestAsk = state.BestAsk;
            snapshot = UpdateSnapshotLocked(state, forcePublish: true);
        }

        AppendTradePrintToCache(oInfo, bestBid, bestAsk);

        if (snapshot?.HasMarketData == true)
            PublishMarketDepthSnapshot(state, snapshot);

        PublishLiveTradePrint(oInfo);
    }

    /// <summary>
    /// Builds a one-trade candle only when a print callback is registered for the instrument key;
    /// that check is done under the lock and the call is made outside it. For example, price
    /// 4500.25 and size 3 give O=H=L=C=4500.25, V=3, TradeCount 1, not closed.
    /// </summary>
    private void PublishLiveTradePrint(TradeInfo tradeInfo)
    {
        if (tradeInfo == null || !IsFinite(tradeInfo.Price))
            return;

        string instrumentKey = BuildInstrumentKey(tradeInfo.Exchange, tradeInfo.Symbol);
        bool hasCallbacks;

        lock (_liveSubscriptionLock)
        {
            hasCallbacks = _livePrintCallbackSnapshots.TryGetValue(instrumentKey, out Action<string, IEnumerable<ICandle>>[] callbacks)
                && callbacks.Length > 0;
        }

        if (!hasCallbacks)
            return;

        DateTime timestamp = ConvertTimestampUtc(tradeInfo.Ssboe, tradeInfo.Usecs);
        long size = tradeInfo.Size > 0 ? tradeInfo.Size : 0;
        ICandle candle = new Candle
        {
            t = timestamp,
            ct = timestamp,
            O = tradeInfo.Price,
            H = tradeInfo.Price,
            L = tradeInfo.Price,
            C = tradeInfo.Price,
            V = size,
            IsClosed = false,
            IsAggVolume = false,
            TradeCount = 1
        };

        InvokeLiveCallbacks(tradeInfo.Exchange, tradeInfo.Symbol, null, new[] { candle }, printFallbackOnly: true);
    }

    /// <summary>
    /// Uses the wall-clock time of receipt rather than an exchange timestamp, and sets EventType
    /// from the sides present. Cache exceptions are logged and swallowed so quote handling
    /// continues.
    /// </summary>
    private void AppendBestQuoteToCache(string exchange, string symbol, BidInfo bid, AskInfo ask)
    {
        try
        {
            MarketDataCacheKey key = GetTickCacheKey(exchange, symbol);
            ParquetMarketDataCache.Instance.AppendTick(key, new MarketTickRow
            {
                TimestampUtc = DateTime.UtcNow,
                Exchange = key.Exchange,
                Symbol = key.Symbol,
                EventType = bid != null && ask != null ? "BestBidAsk" : bid != null ? "BestBid" : "BestAsk",
                BidPrice = bid == null ? null : PositiveFiniteOrNull(bid.Price),
                AskPrice = ask == null ? null : PositiveFiniteOrNull(ask.Price),
                BidSize = bid == null ? null : PositiveFiniteOrNull(bid.Size),
                AskSize = ask == null ? null : PositiveFiniteOrNull(ask.Size)
            });
        }
        catch (Exception ex)
        {
            LogController.PrintDebug($"[MARKET-CACHE] Rithmic quote append skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the exchange trade timestamp; a size of 0 or less is stored as null, and quote prices
    /// pass through PositiveFiniteOrNull.
    /// </summary>
    private void AppendTradePrintToCache(TradeInfo tradeInfo, double bestBid, double bestAsk)
    {
        if (tradeInfo == null || !IsFinite(tradeInfo.Price))
            return;

        try
        {
            MarketDataCacheKey key = GetTickCacheKey(tradeInfo.Exchange, tradeInfo.Symbol);
            ParquetMarketDataCache.Instance.AppendTick(key, new MarketTickRow
            {
                TimestampUtc = ConvertTimestampUtc(tradeInfo.Ssboe, tradeInfo.Usecs),
                Exchange = key.Exchange,
                Symbol = key.Symbol,
                EventType = "Trade",
                LastPrice = tradeInfo.Price,
                LastSize = tradeInfo.Size > 0 ? tradeInfo.Size : null,
                BidPrice = PositiveFiniteOrNull(bestBid),
                AskPrice = PositiveFiniteOrNull(bestAsk)
            });
        }
        catch (Exception ex)
        {
            LogController.PrintDebug($"[MARKET-CACHE] Rithmic print append skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// When the subscription key parses, its exchange, symbol, bar type and value replace the bar's
    /// own values; otherwise the bar value defaults to 1. A bar is marked closed once its end is
    /// not after the current UTC time.
    /// </summary>
    private void AppendLiveBarToCache(BarInfo barInfo, string subscriptionKey)
    {
        if (barInfo == null)
            return;

        try
        {
            string exchange = barInfo.Exchange;
            string symbol = barInfo.Symbol;
            string barType = ResolveCacheBarType(barInfo);
            int barValue = 1;

            if (TryParseLiveSubscriptionKey(subscriptionKey, out string subscriptionExchange, out string subscriptionSymbol, out string subscriptionBarType, out int subscriptionBarValue))
            {
                exchange = subscriptionExchange;
                symbol = subscriptionSymbol;
                barType = subscriptionBarType;
                barValue = subscriptionBarValue;
            }

            MarketDataCacheKey key = BuildMarketDataCacheKey(exchange, symbol, barType, barValue);
            DateTime startUtc = ResolveBarStartUtc(barInfo);
            DateTime endUtc = ResolveBarEndUtc(barInfo, startUtc, barType, barValue);

            ParquetMarketDataCache.Instance.AppendBar(key, new MarketBarRow
            {
                StartUtc = startUtc,
                EndUtc = endUtc,
                Exchange = key.Exchange,
                Symbol = key.Symbol,
                BarType = barType,
                BarValue = barValue,
                Open = barInfo.OpenPrice,
                High = barInfo.HighPrice,
                Low = barInfo.LowPrice,
                Close = barInfo.ClosePrice,
                Volume = barInfo.Volume,
                TradeCount = barInfo.NumTrades,
                IsClosed = endUtc <= DateTime.UtcNow,
                Source = "RithmicLiveBar"
            });
        }
        catch (Exception ex)
        {
            LogController.PrintDebug($"[MARKET-CACHE] Rithmic bar append skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Bars are kept only while their context is the active replay context, so late bars from an
    /// earlier request are dropped.
    /// </summary>
    public void OnHistoricalBar(BarInfo oInfo)
    {
        if (oInfo == null)
            return;

        lock (_historicalReplayLock)
        {
            if (!ReferenceEquals(_activeHistoricalReplayContext, oInfo.Context))
                return;

            _activeHistoricalBars.Add(oInfo);
        }
    }

    /// <summary>
    /// The completion, RpCode and bar count are read under the lock, and logging and completion
    /// happen after it. The completion is set to true even for a non-zero RpCode, which is kept for
    /// GetActiveHistoricalReplayRpCode.
    /// </summary>
    public void OnHistoricalBarReplay(BarReplayInfo oInfo)
    {
        if (oInfo == null)
            return;

        TaskCompletionSource<bool> completion = null;
        int barCount = 0;

        lock (_historicalReplayLock)
        {
            if (!ReferenceEquals(_activeHistoricalReplayContext, oInfo.Context))
                return;

            completion = _activeHistoricalReplayCompletion;
            _activeHistoricalReplayRpCode = oInfo.RpCode;
            barCount = _activeHistoricalBars.Count;
        }

        if (oInfo.RpCode == 0)
            LogController.PrintDebug($"[RITHMIC-BAR-REPLAY] Total bars received: {barCount}");
        else
            LogController.PrintDebug($"[RITHMIC-BAR-REPLAY] replayBars completed with RpCode {oInfo.RpCode}; bars received: {barCount}");
        completion?.TrySetResult(true);
    }

    /// <summary>
    /// Missing info is forwarded as null exchange and symbol, a NaN price and zero size and order
    /// count.
    /// </summary>
    public void OnBidQuote(BidInfo oInfo)
    {
        ApplyQuoteUpdate(
            oInfo?.Exchange,
            oInfo?.Symbol,
            oInfo?.UpdateType ?? default,
            oInfo?.Price ?? double.NaN,
            oInfo?.Size ?? 0,
            oInfo?.NumOrders ?? 0,
            isBid: true);
    }

    /// <summary>
    /// Mirror of OnBidQuote for the ask side, with the same defaults for missing info.
    /// </summary>
    public void OnAskQuote(AskInfo oInfo)
    {
        ApplyQuoteUpdate(
            oInfo?.Exchange,
            oInfo?.Symbol,
            oInfo?.UpdateType ?? default,
            oInfo?.Price ?? double.NaN,
            oInfo?.Size ?? 0,
            oInfo?.NumOrders ?? 0,
            isBid: false);
    }

    /// <summary>
    /// Marks the end of a quote batch. It forces a snapshot but publishes only when that snapshot
    /// has depth, whereas best-quote and print callbacks need only HasMarketData.
    /// </summary>
    public void OnEndQuote(EndQuoteInfo oInfo)
    {
        if (oInfo == null)
            return;

        NoteMarketDataCallback("end-quote", oInfo.Exchange, oInfo.Symbol);

        RithmicDepthState state = EnsureDepthState(oInfo.Exchange, oInfo.Symbol);
        MarketDepthSnapshot snapshot;

        lock (state.Sync)
        {
            snapshot = UpdateSnapshotLocked(state, forcePublish: true);
        }

        if (snapshot?.HasDepth == true)
            PublishMarketDepthSnapshot(state, snapshot);
    }
}
