/*
 * Connects a RithmicClient session and builds live-bar requests. ConnectInternal first resolves a
 * connection profile and, in plug-in mode, waits for the local market data port. It then creates
 * the engine and, outside plug-in mode, checks the repository login and mandatory agreements. Next
 * it walks the attempts from BuildLoginAttempts, polling each attempt's own callbacks until every
 * required connection logs in or one fails. A successful attempt marks the client connected,
 * starts the watchdog and history warmup, initializes trading state and restores subscriptions,
 * while most failures after the engine exists go through ShutdownEngineQuietly, which clears the
 * shared connection state. Flags for terminal failure and in-progress login are kept in fields
 * updated with Interlocked, and BeginTerminalSessionFailure and ConnectInternal coordinate through
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using com.omnesys.omne.om;
using com.omnesys.rapi;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Rithmic.Models;
using GalteVan.Core.DataProviders.Rithmic.Models.Request;
using GalteVan.Core.DataProviders.Rithmic.Models.Response;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using Order = GalteVan.Core.Market.Order;
using RithmicConstants = com.omnesys.rapi.Constants;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Maps the series type and value onto a bar type name and a bar count for the live
        /// request; the exchange and symbol both come from the instrument.
        /// </summary>
        public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams)
        {
            var liveDataRequest = new LiveDataRequest
            {
                Exchange = ResolveExchange(dataSeriesParams.Instrument),
                Symbol = ResolveSymbol(dataSeriesParams.Instrument)
            };
            switch (dataSeriesParams.DataSeriesType)
            {
                case DataSeriesType.Minute:
                    liveDataRequest.BarType = "Minute";
                    liveDataRequest.BarValue = dataSeriesParams.DataSeriesValue;
                    break;
                case DataSeriesType.Hour:
                    liveDataRequest.BarType = "Minute";
                    // Hours become minutes: a value of 4 gives 240-minute bars, and a value of 0
                    // or below is raised to 1, giving 60-minute bars.
                    liveDataRequest.BarValue = Math.Max(1, dataSeriesParams.DataSeriesValue) * 60;
                    break;
                case DataSeriesType.Second:
                    liveDataRequest.BarType = "Second";
                    liveDataRequest.BarValue = dataSeriesParams.DataSeriesValue;
                    break;
                case DataSeriesType.Tick:
                    liveDataRequest.BarType = "Tick";
                    liveDataRequest.BarValue = dataSeriesParams.DataSeriesValue;
                    break;
                // Day and Week ignore DataSeriesValue and always request a single bar unit.
                case DataSeriesType.Day:
                    liveDataRequest.BarType = "Daily";
                    liveDataRequest.BarValue = 1;
                    break;
                case DataSeriesType.Week:
                    liveDataRequest.BarType = "Weekly";
                    liveDataRequest.BarValue = 1;
                    break;
                // Monthly series have no bar type of their own here; they request 1-day bars.
                case DataSeriesType.Month:
                    liveDataRequest.BarType = "Daily";
                    liveDataRequest.BarValue = 1;
                    LogController.PrintDebug("[RITHMIC-LIVE] Monthly live bars use daily Rithmic bars aggregated locally.");
                    break;
                // Any other type, including unknown enum values, falls back to 1-minute bars.
                default:
                    liveDataRequest.BarType = "Minute";
                    liveDataRequest.BarValue = 1;
                    break;
            }

            LogController.PrintDebug($"[RITHMIC-LIVE] Created live data request: {liveDataRequest.Exchange} {liveDataRequest.Symbol} {liveDataRequest.BarValue}-{liveDataRequest.BarType}");

            return liveDataRequest;
        }

        /// <summary>
        /// Returns true only when one login attempt gets all of its required connections and at
        /// least one trading account comes back; on false, Message holds the reason shown to the
        /// user. It runs synchronously and blocks with Thread.Sleep, for up to about 30 seconds in
        /// each wait phase, so callers should expect it to block that long.
        /// </summary>
        private bool ConnectInternal(IRequest request)
        {
            try
            {
                // Clears flags left by a previous session before anything can set them again; a
                // stale terminal-failure flag of 1 would stop every login attempt below and make
                // BeginTerminalSessionFailure ignore new failures.
                Interlocked.Exchange(ref _forcedLogoutHandled, 0);
                Interlocked.Exchange(ref _terminalSessionFailureInProgress, 0);
                // The generation counter increases on every connect call, even one that fails at
                // the profile lookup just below.
                Interlocked.Increment(ref _sessionGeneration);
                var plugInMode = _configuration.PlugInMode;
                var enableMarketData = _configuration.EnableMarketData;
                // An unknown system/gateway pair fails before any engine is created, so there is
                // nothing to shut down on this path.
                if (!RithmicConnectionCatalog.TryGetProfile(_system, _gateway, out var connectionProfile))
                {
                    Message = $"No approved Rithmic 17.90 configuration found for {_system} / {_gateway}.";
                    LogController.Print($"[RITHMIC] {Message}", true);
                    return false;
                }
                // The active settings are captured once here; later members such as
                // OnMarketDataLoginComplete read these copies rather than the configuration.
                _activeConnectionProfile = connectionProfile;
                _activePlugInMode = plugInMode;
                _activeMarketDataEnabled = enableMarketData;

                // With plug-in mode and market data both on, the local plug-in host must already
                // accept TCP connections. This polls for up to 30 seconds and gives up before any
                // engine is created.
                if (plugInMode && enableMarketData && !WaitForLocalTcpPortOpen(PlugInMarketDataConnectPoint, TimeSpan.FromSeconds(30)))
                {
                    Message = "Plug-in mode failed: R|Trader Pro is not accepting local market data connections. Confirm R|Trader Pro is open, logged in, and Allow Plug-ins is enabled, or turn Plug-in mode off.";
                    LogController.PrintDebug(Message);
                    return false;
                }
                
                REngineParams engineParams = new REngineParams();
                ConfigureServerAddresses(engineParams, connectionProfile);
                engineParams.AppName = "GalteVan";
                engineParams.AppVersion = "1.0.0";
                engineParams.AdmCallbacks = new RithmicAdmCallbacks();
                engineParams.LogFilePath = GetDefaultRapiLogPath();
                PrepareEngineEnvironment(engineParams, plugInMode);

                LogController.PrintDebug("Initializing REngine...");
                LogController.PrintDebug("[RITHMIC] RAPI log path: " + engineParams.LogFilePath);
                LogController.PrintDebug($"[RITHMIC] REngine bootstrap: IntPtr.Size={IntPtr.Size}, Is64BitProcess={Environment.Is64BitProcess}, System={_system}, Gateway={_gateway}, PlugInMode={plugInMode}");

                // The disposable returned here is disposed as soon as the engine constructor
                // returns, so whatever it changes in the process environment applies only during
                // engine construction.
                using (TemporarilySanitizeProcessEnvironmentForRithmicBootstrap())
                {
                    _engine = new REngine(engineParams);
                }
                // These environment settings are applied to the engine after it is constructed,
                // not through engineParams.
                SetAdminConnectPointEnvironment(_engine, connectionProfile.AdmConnectPoint);
                ApplyRapiEncodingEnvironment(_engine, plugInMode);
                
                LogController.PrintDebug("REngine initialized successfully");
                if (plugInMode)
                {
                    LogController.PrintDebug("[RITHMIC] Plug-in mode enabled. Expect R|Trader Pro with Allow Plug-ins enabled. Using MdCnnctPt=127.0.0.1:3010; IhCnnctPt=127.0.0.1:3012.");
                }
                else if (!enableMarketData)
                {
                    LogController.PrintDebug("[RITHMIC] Market data disabled for this connection. Opening account/order/PnL only.");
                }
                
                // Create callbacks
                var callbacks = new RithmicCallbacks { Client = this };
                // During the repository phase _callbacks points at these callbacks; each login
                // attempt below replaces it.
                _callbacks = callbacks;
                
                // Do NOT connect to repository for plug-in mode
                if (!plugInMode)
                {
                    LogController.PrintDebug("[RITHMIC] SampleMD repository login for " + _system + " / " + _gateway);
                    LogController.PrintDebug("[RITHMIC] Repository connect point: " + connectionProfile.RepositoryConnectPoint);
                    try
                    {
                        // Set before the call, so a callback that reports LoggedIn or LoginFailed
                        // while the call runs is not overwritten.
                        callbacks.RepositoryLoginStatus = RithmicCallbacks.LoginStatus.LoginInProgress;
                        // The repository check is a one-off: log in, confirm mandatory agreements,
                        // then log out again before the platform login.
                        _engine.loginRepository(callbacks, RithmicConstants.DEFAULT_ENVIRONMENT_KEY, _configuration.UserName, _configuration.Password, connectionProfile.RepositoryConnectPoint);

                        // Waits in 1-second steps for at most 30 seconds; a callback that reports
                        // LoggedIn or LoginFailed ends the wait early.
                        var counter = 0;
                        while (callbacks.RepositoryLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn && callbacks.RepositoryLoginStatus != RithmicCallbacks.LoginStatus.LoginFailed && counter < 30)
                        {
                            Thread.Sleep(1000);
                            counter++;
                        }

                        // A timeout leaves the status at LoginInProgress and is treated like a
                        // failure; BuildRepositoryLoginFailureMessage picks the most specific text
                        // available.
                        if (callbacks.RepositoryLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                        {
                            Message = BuildRepositoryLoginFailureMessage(callbacks);
                            LogController.PrintDebug("[RITHMIC] " + Message);
                            // The engine exists by now, so each failure from here on shuts it
                            // down; the profile and port checks above return without one.
                            ShutdownEngineQuietly();
                            return false;
                        }

                        // The callback sets ReceivedAgreementList and
                        // UnacceptedMandatoryAgreementCount, which are polled below with the same
                        // 30-second limit.
                        _engine.listAgreements(false, null);

                        counter = 0;
                        while (!callbacks.ReceivedAgreementList && counter < 30)
                        {
                            Thread.Sleep(1000);
                            counter++;
                        }

                        if (!callbacks.ReceivedAgreementList)
                        {
                            Message = "Rithmic agreement list did not complete. Please try again or accept agreements in R|Trader Pro.";
                            LogController.PrintDebug("[RITHMIC] " + Message);
                            _engine.logoutRepository();
                            ShutdownEngineQuietly();
                            return false;
                        }

                        // Any unaccepted mandatory agreement blocks the connection, even though
                        // the repository login itself succeeded.
                        if (callbacks.UnacceptedMandatoryAgreementCount > 0)
                        {
                            Message = "You have unaccepted agreements. Please log in using R|Trader Pro and accept them.";
                            LogController.PrintDebug("[RITHMIC] " + Message);
                            _engine.logoutRepository();
                            ShutdownEngineQuietly();
                            return false;
                        }

                        // Reached only when every check passes; the repository session is closed
                        // before the platform login starts.
                        _engine.logoutRepository();
                    }
                    catch (Exception repositoryEx)
                    {
                        // Uses the error text a callback recorded when there is one; otherwise the
                        // exception message is used.
                        Message = string.IsNullOrWhiteSpace(callbacks.LastConnectionError)
                            ? "Rithmic repository login failed: " + repositoryEx.Message
                            : "Rithmic repository login failed: " + callbacks.LastConnectionError + ".";
                        LogController.PrintDebug("[RITHMIC] " + Message);
                        ShutdownEngineQuietly();
                        return false;
                    }
                }
                
                // Try to login to trading platform with different configurations
                var attempts = BuildLoginAttempts(connectionProfile, plugInMode).ToList();
                // lastLoginException keeps the last attempt whose login call threw, and
                // lastFailureDetail keeps the last attempt that timed out or failed during the
                // wait; the final message prefers the exception.
                OMException lastLoginException = null;
                string lastFailureDetail = null;

                foreach (var attempt in attempts)
                {
                    // A terminal session reset may have started between attempts; if so, no
                    // further attempt is made.
                    if (IsTerminalSessionFailureInProgress())
                    {
                        // Passing null keeps a forced-logout message already held in Message, or
                        // else uses the generic session-ended text.
                        Message = ResolveTerminalLoginFailureMessage(null);
                        LogController.PrintDebug("[RITHMIC] Platform login stopped: " + Message);
                        return false;
                    }

                    // Takes a local copy of _engine so the null check and the login call use the
                    // same instance.
                    var loginEngine = _engine;
                    if (loginEngine == null)
                    {
                        Message = ResolveTerminalLoginFailureMessage("Rithmic login engine is unavailable.");
                        LogController.PrintDebug("[RITHMIC] Platform login stopped: " + Message);
                        return false;
                    }

                    // Each attempt gets fresh callbacks so statuses left by a failed attempt
                    // cannot satisfy the next one. A connection with no connect point is marked
                    // LoggedIn up front: the account-only attempt has no market data or history
                    // point, so those two never hold up the wait loop.
                    var attemptCallbacks = new RithmicCallbacks { Client = this };
                    attemptCallbacks.MarketDataLoginStatus = string.IsNullOrWhiteSpace(attempt.MdConnectPoint)
                        ? RithmicCallbacks.LoginStatus.LoggedIn
                        : RithmicCallbacks.LoginStatus.LoginInProgress;
                    attemptCallbacks.TradingSystemLoginStatus = string.IsNullOrWhiteSpace(attempt.TsConnectPoint)
                        ? RithmicCallbacks.LoginStatus.LoggedIn
                        : RithmicCallbacks.LoginStatus.LoginInProgress;
                    attemptCallbacks.PnlLoginStatus = string.IsNullOrWhiteSpace(attempt.PnlConnectPoint)
                        ? RithmicCallbacks.LoginStatus.LoggedIn
                        : RithmicCallbacks.LoginStatus.LoginInProgress;
                    attemptCallbacks.HistoryLoginStatus = string.IsNullOrWhiteSpace(attempt.HistoryConnectPoint)
                        ? RithmicCallbacks.LoginStatus.LoggedIn
                        : RithmicCallbacks.LoginStatus.LoginInProgress;
                    // Publishing this attempt's callbacks lets other members, such as
                    // QueuePostConnectBackgroundWork, read the current statuses.
                    _callbacks = attemptCallbacks;

                    try
                    {
                        LogController.PrintDebug("[RITHMIC] Attempting platform login using " + attempt.Name);
                        // The in-progress flag is 1 only while the blocking login call runs; the
                        // finally block resets it whether the call returns or throws.
                        Interlocked.Exchange(ref _platformLoginInProgress, 1);
                        loginEngine.login(
                            attemptCallbacks,
                            attempt.RequireMarketData ? RithmicConstants.DEFAULT_ENVIRONMENT_KEY : string.Empty,
                            attempt.RequireMarketData ? _configuration.UserName : string.Empty,
                            attempt.RequireMarketData ? _configuration.Password : string.Empty,
                            attempt.MdConnectPoint,
                            attempt.TsEnvironmentKey,
                            attempt.TsUser,
                            attempt.TsPassword,
                            attempt.TsConnectPoint,
                            attempt.PnlConnectPoint,
                            attempt.HistoryEnvironmentKey,
                            attempt.HistoryUser,
                            attempt.HistoryPassword,
                            attempt.HistoryConnectPoint);
                    }
                    catch (OMException omx)
                    {
                        // A throw caused by a forced logout or a terminal reset ends the whole
                        // connect; any other OMException moves on to the next attempt.
                        if (attemptCallbacks.ForcedLogoutReceived || IsTerminalSessionFailureInProgress())
                        {
                            Message = ResolveTerminalLoginFailureMessage(attemptCallbacks.LastConnectionError);
                            LogController.PrintDebug("[RITHMIC] Login attempt '" + attempt.Name + "' ended after Rithmic forced logout: " + omx.Message);
                            return false;
                        }

                        lastLoginException = omx;
                        LogController.Print("[RITHMIC] Login attempt '" + attempt.Name + "' failed immediately: " + omx.Message, true);
                        continue;
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _platformLoginInProgress, 0);
                    }

                    // Callbacks can fire during the login call, so a forced logout, a terminal
                    // reset or a cleared engine stops here instead of entering the wait.
                    if (attemptCallbacks.ForcedLogoutReceived || IsTerminalSessionFailureInProgress() || _engine == null)
                    {
                        Message = ResolveTerminalLoginFailureMessage(attemptCallbacks.LastConnectionError);
                        LogController.PrintDebug("[RITHMIC] Login attempt '" + attempt.Name + "' stopped after the session was terminated: " + Message);
                        return false;
                    }

                    // The counter adds up sleep time only. Plug-in mode checks every 100 ms for up
                    // to 300 polls, and direct mode every 250 ms for up to 120 polls; each is
                    // about 30 seconds plus the time spent checking.
                    var timeoutCounter = 0;
                    var sleepIntervalMs = plugInMode ? 100 : 250;
                    var timeoutMs = 30000;

                    while (timeoutCounter < timeoutMs)
                    {
                        // A connection that is not required counts as satisfied. hasFailure looks
                        // only at required connections, so a failing optional one never ends the
                        // wait.
                        var hasRequiredConnections = (!attempt.RequireMarketData || attemptCallbacks.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn)
                            && (!attempt.RequireTs || attemptCallbacks.TradingSystemLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn)
                            && (!attempt.RequirePnl || attemptCallbacks.PnlLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn)
                            && (!attempt.RequireHistory || attemptCallbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn);
                        var hasFailure = (attempt.RequireMarketData && attemptCallbacks.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed)
                            || (attempt.RequireTs && attemptCallbacks.TradingSystemLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed)
                            || (attempt.RequirePnl && attemptCallbacks.PnlLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed)
                            || (attempt.RequireHistory && attemptCallbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed);

                        if (hasRequiredConnections || hasFailure)
                        {
                            break;
                        }

                        Thread.Sleep(sleepIntervalMs);
                        timeoutCounter += sleepIntervalMs;
                    }

                    // Success is decided again after the loop, so a timeout with a required
                    // connection still in progress counts as a failure.
                    var isMarketDataSuccess = !attempt.RequireMarketData || attemptCallbacks.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn;
                    var isTsSuccess = !attempt.RequireTs || attemptCallbacks.TradingSystemLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn;
                    var isPnlSuccess = !attempt.RequirePnl || attemptCallbacks.PnlLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn;
                    var isHistorySuccess = !attempt.RequireHistory || attemptCallbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn;

                    if (isMarketDataSuccess && isTsSuccess && isPnlSuccess && isHistorySuccess)
                    {
                        // _isConnected is set before the follow-up work, so from here on the
                        // login-complete callbacks for the trading system and PnL can queue their
                        // own initialization.
                        _isConnected = true;
                        if (attempt.RequireMarketData)
                        {
                            StartMarketDataWatchdog();
                        }
                        // Records which market data point this session uses; it is empty for the
                        // account-only attempt.
                        _activeMarketDataConnectPoint = attempt.MdConnectPoint;
                        Message = "Connected successfully (" + attempt.Name + ")";
                        LogController.PrintDebug("[RITHMIC] Connection established using " + attempt.Name);
                        // Only connections the attempt does not require can still be open or
                        // missing here, such as PnL in plug-in mode; these branches only log their
                        // state.
                        if (attemptCallbacks.TradingSystemLoginStatus == RithmicCallbacks.LoginStatus.LoginInProgress)
                        {
                            LogController.PrintDebug("[RITHMIC] Trading System connection is still opening in the background.");
                        }
                        else if (attemptCallbacks.TradingSystemLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                        {
                            LogController.PrintDebug("[RITHMIC] Trading System not connected for this session. Order routing is unavailable.");
                        }
                        if (attemptCallbacks.PnlLoginStatus == RithmicCallbacks.LoginStatus.LoginInProgress)
                        {
                            LogController.PrintDebug("[RITHMIC] PnL connection is still opening in the background.");
                        }
                        else if (attemptCallbacks.PnlLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                        {
                            LogController.PrintDebug("[RITHMIC] PnL not connected for this session.");
                        }
                        if (attemptCallbacks.HistoryLoginStatus == RithmicCallbacks.LoginStatus.LoginInProgress)
                        {
                            LogController.PrintDebug("[RITHMIC] History connection is still opening in the background.");
                        }
                        else if (attemptCallbacks.HistoryLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                        {
                            LogController.PrintDebug("[RITHMIC] History not connected during startup; historical bars will open a fallback history session when requested.");
                        }

                        // History warmup starts only for attempts that use market data; the
                        // account-only session skips it.
                        if (attempt.RequireMarketData)
                        {
                            StartHistoryWarmupInBackground();
                        }

                        try
                        {
                            // A startup exception or an empty account list tears the session down
                            // and reports failure, even though every required login succeeded.
                            InitializeTradingState();
                            if (GetAccountSnapshot().Count == 0)
                            {
                                Message = attempt.RequireMarketData
                                    ? "Rithmic connected to market data, but no trading account was returned."
                                    : "Rithmic connected to account/order/PnL only, but no trading account was returned.";
                                LogController.PrintDebug("[RITHMIC] " + Message);
                                ShutdownEngineQuietly();
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Message = "Rithmic account/order startup failed: " + ex.Message;
                            LogController.PrintDebug($"[RITHMIC] {Message}\n{ex}");
                            ShutdownEngineQuietly();
                            return false;
                        }

                        if (attempt.RequireMarketData)
                        {
                            // Live subscriptions are restored only after trading state is
                            // initialized and at least one account is confirmed.
                            RestoreLiveMarketDataSubscriptions();
                        }

                        return true;
                    }

                    LogController.PrintDebug("[RITHMIC] Login attempt '" + attempt.Name + "' did not fully initialize within timeout.");
                    // The failure detail is built from this attempt's callbacks, and the
                    // per-connection log lines below name each required connection that did not
                    // reach LoggedIn.
                    lastFailureDetail = BuildLoginFailureDetail(attemptCallbacks, attempt.RequireMarketData, attempt.RequireTs, attempt.RequirePnl, attempt.RequireHistory, plugInMode);
                    if (attempt.RequireMarketData && attemptCallbacks.MarketDataLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                    {
                        LogController.PrintDebug("[RITHMIC] ERROR: Market Data login failed");
                    }
                    if (attempt.RequireTs && attemptCallbacks.TradingSystemLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                    {
                        LogController.PrintDebug("[RITHMIC] ERROR: Trading System login failed");
                    }
                    if (attempt.RequirePnl && attemptCallbacks.PnlLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                    {
                        LogController.PrintDebug("[RITHMIC] ERROR: PnL login failed");
                    }
                    if (attempt.RequireHistory && attemptCallbacks.HistoryLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)
                    {
                        LogController.PrintDebug("[RITHMIC] ERROR: History login failed");
                    }

                    try
                    {
                        // Logs out before the next attempt; errors from logout are ignored so that
                        // the loop can go on.
                        _engine.logout();
                    }
                    catch
                    {
                    }
                }

                // Every attempt failed. An immediate login exception takes priority over a timeout
                // detail, and with no attempts at all the generic text is used.
                Message = lastLoginException != null
                    ? "Rithmic connection error: " + lastLoginException.Message
                    : lastFailureDetail ?? "Failed to login to trading platform";
                LogController.PrintDebug(Message);
                ShutdownEngineQuietly();
                return false;
            }
            catch (OMException omx)
            {
                // OMException is handled before the general handler so its message gets the
                // Rithmic prefix; both handlers shut the engine down.
                Message = "Rithmic connection error: " + omx.Message;
                LogController.PrintDebug($"[RITHMIC] {Message}\n{omx}");
                ShutdownEngineQuietly();
                return false;
            }
            catch (Exception ex)
            {
                Message = "Connection error: " + ex.Message;
                LogController.PrintDebug($"[RITHMIC] {Message}\n{ex}");
                ShutdownEngineQuietly();
                return false;
            }
        }

        /// <summary>
        /// Queues trading state initialization only after ConnectInternal has marked the session
        /// connected; before that, ConnectInternal calls InitializeTradingState directly on
        /// success.
        /// </summary>
        public void OnTradingSystemLoginComplete()
        {
            if (_isConnected)
                QueueTradingStateInitialization();
        }

        /// <summary>
        /// Restores live subscriptions when a market data login completes after the session is
        /// already connected, and only in plug-in mode; in direct mode this callback does nothing.
        /// </summary>
        public void OnMarketDataLoginComplete()
        {
            if (!_isConnected || !_activePlugInMode)
            {
                return;
            }

            RestoreLiveMarketDataSubscriptions();
        }

        /// <summary>
        /// Follows the same rule as the trading system callback: PnL state is queued only once the
        /// session is connected.
        /// </summary>
        public void OnPnlLoginComplete()
        {
            if (_isConnected)
                QueuePnlStateInitialization();
        }

        /// <summary>
        /// Runs fire-and-forget on the thread pool. After 500 ms it stops if the session is no
        /// longer connected, and it queues trading state only when the current _callbacks report
        /// the trading system logged in. It then restores subscriptions and starts history warmup.
        /// Exceptions are logged and not rethrown, because nothing awaits the task.
        /// </summary>
        private void QueuePostConnectBackgroundWork()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500).ConfigureAwait(false);
                    if (!_isConnected)
                    {
                        return;
                    }

                    if (_callbacks?.TradingSystemLoginStatus == RithmicCallbacks.LoginStatus.LoggedIn)
                    {
                        QueueTradingStateInitialization();
                    }

                    RestoreLiveMarketDataSubscriptions();
                    StartHistoryWarmupInBackground();
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug("[RITHMIC] Post-connect startup work deferred: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Polls for the provider's order number needed for a cancel, up to 30 tries 50 ms apart,
        /// so roughly 1.5 seconds. On the 4th and 13th tries (attempt 3 and 12) it also requests an
        /// open-orders replay; null means the number never resolved.
        /// </summary>
        private async Task<string> ResolveAuthoritativeOrderNumberForCancelAsync(Order order)
        {
            const int maxAttempts = 30;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                var resolved = ResolveAuthoritativeOrderNumber(order);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    return resolved;
                }

                if (attempt == 3 || attempt == 12)
                {
                    RequestOpenOrdersReplay("cancel-provider-id-pending");
                }

                await Task.Delay(50).ConfigureAwait(false);
            }

            return null;
        }

        /// <summary>
        /// Yields the login attempts for the current mode, lazily. Market data turned off wins over
        /// plug-in mode and gives one account-only attempt. Plug-in mode gives one attempt on the
        /// local market data point that requires neither PnL nor history. Direct mode gives one
        /// attempt per direct market data point, and each requires all four connections.
        /// </summary>
        private IEnumerable<RithmicLoginAttempt> BuildLoginAttempts(RithmicConnectionProfile profile, bool plugInMode)
        {
            if (!_configuration.EnableMarketData)
            {
                yield return new RithmicLoginAttempt
                {
                    Name = "account/order/PnL only",
                    MdConnectPoint = string.Empty,
                    TsEnvironmentKey = RithmicConstants.DEFAULT_ENVIRONMENT_KEY,
                    TsUser = _configuration.UserName,
                    TsPassword = _configuration.Password,
                    TsConnectPoint = profile.TradingSystemConnectPoint,
                    PnlConnectPoint = profile.PnlConnectPoint,
                    HistoryEnvironmentKey = string.Empty,
                    HistoryUser = string.Empty,
                    HistoryPassword = string.Empty,
                    HistoryConnectPoint = string.Empty,
                    RequireMarketData = false,
                    RequireTs = true,
                    RequirePnl = true,
                    RequireHistory = false
                };
            }
            else if (plugInMode)
            {
                yield return new RithmicLoginAttempt
                {
                    Name = "plug-in market data + account/order/PnL",
                    MdConnectPoint = PlugInMarketDataConnectPoint,
                    TsEnvironmentKey = RithmicConstants.DEFAULT_ENVIRONMENT_KEY,
                    TsUser = _configuration.UserName,
                    TsPassword = _configuration.Password,
                    TsConnectPoint = profile.TradingSystemConnectPoint,
                    PnlConnectPoint = profile.PnlConnectPoint,
                    HistoryEnvironmentKey = string.Empty,
                    HistoryUser = string.Empty,
                    HistoryPassword = string.Empty,
                    HistoryConnectPoint = string.Empty,
                    RequireMarketData = true,
                    RequireTs = true,
                    RequirePnl = false,
                    RequireHistory = false
                };
            }
            else
            {
                // The counter only names the yielded attempts: the first is the plain direct
                // attempt, and later ones are named as numbered fallbacks.
                var attempt = 0;
                foreach (var directMarketDataEndpoint in ResolveDirectMarketDataConnectPoints(profile))
                {
                    yield return new RithmicLoginAttempt
                    {
                        Name = attempt == 0
                            ? "direct market data + account/order/PnL + history"
                            : $"direct market data fallback {attempt} + account/order/PnL + history",
                        MdConnectPoint = directMarketDataEndpoint,
                        TsEnvironmentKey = RithmicConstants.DEFAULT_ENVIRONMENT_KEY,
                        TsUser = _configuration.UserName,
                        TsPassword = _configuration.Password,
                        TsConnectPoint = profile.TradingSystemConnectPoint,
                        PnlConnectPoint = profile.PnlConnectPoint,
                        HistoryEnvironmentKey = RithmicConstants.DEFAULT_ENVIRONMENT_KEY,
                        HistoryUser = _configuration.UserName,
                        HistoryPassword = _configuration.Password,
                        HistoryConnectPoint = profile.HistoryConnectPoint,
                        RequireMarketData = true,
                        RequireTs = true,
                        RequirePnl = true,
                        RequireHistory = true
                    };
                    attempt++;
                }
            }
        }

        /// <summary>
        /// Yields at most one connect point, the profile's market data point, trimmed. A null
        /// profile or a blank point gives an empty list, so direct mode has no attempts and
        /// ConnectInternal ends with the generic login failure text.
        /// </summary>
        private static IEnumerable<string> ResolveDirectMarketDataConnectPoints(RithmicConnectionProfile profile)
        {
            return new[] { profile?.MarketDataConnectPoint }
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Probes only the loopback address: the host part of the connect point is ignored, and the
        /// text after the last colon is taken as the port. A missing or non-numeric port returns
        /// false, and so does any exception.
        /// </summary>
        private static bool IsLocalTcpPortOpen(string connectPoint, int timeoutMs)
        {
            if (string.IsNullOrWhiteSpace(connectPoint))
            {
                return false;
            }

            var parts = connectPoint.Split(':');
            if (parts.Length < 2 || !int.TryParse(parts[parts.Length - 1], out var port))
            {
                return false;
            }

            try
            {
                using var client = new TcpClient();
                // Waits at least 100 ms for the connect. Wait returns false on timeout; a refused
                // connection makes Wait throw, and the catch below turns that into false.
                return client.ConnectAsync("127.0.0.1", port).Wait(Math.Max(100, timeoutMs)) && client.Connected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Polls the local port every half second until the deadline and logs the wait only once.
        /// It then makes one last probe after the deadline, so a port that opens during the final
        /// sleep is still seen. Each probe can take up to 500 ms, so the real wait can run past the
        /// timeout.
        /// </summary>
        private static bool WaitForLocalTcpPortOpen(string connectPoint, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            var waiting = false;

            while (DateTime.UtcNow < deadline)
            {
                if (IsLocalTcpPortOpen(connectPoint, 500))
                {
                    return true;
                }

                if (!waiting)
                {
                    LogController.PrintDebug("[RITHMIC] Waiting for R|Trader Pro plug-in host at " + connectPoint + ".");
                    waiting = true;
                }

                Thread.Sleep(500);
            }

            return IsLocalTcpPortOpen(connectPoint, 500);
        }

        /// <summary>
        /// Builds the user-facing text for an attempt that did not fully log in, listing each
        /// required connection that is not LoggedIn. For example, with the trading system failed
        /// and PnL still pending, the result is "Failed to login to trading platform: trading
        /// system connection failed, PnL login did not complete."
        /// </summary>
        private static string BuildLoginFailureDetail(RithmicCallbacks callbacks, bool requireMarketData, bool requireTs, bool requirePnl, bool requireHistory, bool plugInMode)
        {
            if (callbacks == null)
            {
                return "Failed to login to trading platform: connection state was reset during login.";
            }

            var failures = new List<string>();
            if (requireMarketData)
            {
                AddLoginFailure(failures, "market data", callbacks.MarketDataLoginStatus);
            }
            if (requireTs)
            {
                AddLoginFailure(failures, "trading system", callbacks.TradingSystemLoginStatus);
            }
            if (requirePnl)
            {
                AddLoginFailure(failures, "PnL", callbacks.PnlLoginStatus);
            }
            if (requireHistory)
            {
                AddLoginFailure(failures, "history", callbacks.HistoryLoginStatus);
            }

            // If no required connection is listed, the last recorded connection error is the only
            // detail available, and the message falls back to it.
            if (failures.Count == 0)
            {
                if (!string.IsNullOrWhiteSpace(callbacks.LastConnectionError))
                {
                    return "Failed to login to trading platform: " + callbacks.LastConnectionError + ".";
                }

                return "Failed to login to trading platform.";
            }

            // In plug-in mode, a failed market data login, or missing history when history is
            // required, is reported as a problem with the local plug-in host rather than as a list
            // of failures.
            if (plugInMode && (callbacks.MarketDataLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed || (requireHistory && callbacks.HistoryLoginStatus != RithmicCallbacks.LoginStatus.LoggedIn)))
            {
                if (!requireHistory)
                {
                    return "Plug-in mode failed: R|Trader Pro did not keep the local market data connection open. Confirm R|Trader Pro is open, logged in, and Allow Plug-ins is enabled, or turn Plug-in mode off for direct Rithmic Paper Trading.";
                }
                return "Plug-in mode failed: R|Trader Pro did not keep the local market data/history connection open. Confirm R|Trader Pro is open, logged in, and Allow Plug-ins is enabled, or turn Plug-in mode off for direct Rithmic Paper Trading.";
            }

            return "Failed to login to trading platform: " + string.Join(", ", failures) + ".";
        }

        /// <summary>
        /// Priority is the recorded connection error, then an explicit LoginFailed status, then the
        /// did-not-complete text; a null callbacks object gives the did-not-complete text.
        /// </summary>
        private static string BuildRepositoryLoginFailureMessage(RithmicCallbacks callbacks)
        {
            if (!string.IsNullOrWhiteSpace(callbacks?.LastConnectionError))
            {
                return "Rithmic repository login failed: " + callbacks.LastConnectionError + ".";
            }

            if (callbacks?.RepositoryLoginStatus == RithmicCallbacks.LoginStatus.LoginFailed)
            {
                return "Rithmic repository login failed. Confirm the username, password, and selected Rithmic system.";
            }

            return "Rithmic repository login did not complete. Confirm the selected Rithmic system and try again.";
        }

        /// <summary>
        /// LoggedIn adds nothing, and LoginFailed reads "connection failed". Any other status, such
        /// as LoginInProgress after a timeout, reads "login did not complete".
        /// </summary>
        private static void AddLoginFailure(ICollection<string> failures, string label, RithmicCallbacks.LoginStatus status)
        {
            if (status == RithmicCallbacks.LoginStatus.LoggedIn)
            {
                return;
            }

            failures.Add(status == RithmicCallbacks.LoginStatus.LoginFailed
                ? $"{label} connection failed"
                : $"{label} login did not complete");
        }

        /// <summary>
        /// Errors from stopping the watchdog or shutting down the engine are swallowed. The finally
        /// block clears the engine, the connected flag, the profile, the market data point, the
        /// subscription, trading and depth state, and both recovery flags even when shutdown
        /// throws. A null _engine skips only the shutdown call.
        /// </summary>
        private void ShutdownEngineQuietly()
        {
            try
            {
                StopMarketDataWatchdog();
                _engine?.shutdown();
            }
            catch
            {
            }
            finally
            {
                ShutdownHistoryEngineQuietly();
                _engine = null;
                _isConnected = false;
                _activeConnectionProfile = null;
                _activeMarketDataConnectPoint = null;
                ResetLiveSubscriptionState();
                ResetTradingConnectionState();
                ResetMarketDepthConnectionState();
                Interlocked.Exchange(ref _plugInMarketDataRecoveryInProgress, 0);
                Interlocked.Exchange(ref _marketDataStaleRecoveryInProgress, 0);
            }
        }

        /// <summary>
        /// A message that already starts with the forced-logout prefix wins over the fallback, so
        /// that reason is not replaced by a generic login error.
        /// </summary>
        private string ResolveTerminalLoginFailureMessage(string fallback)
        {
            if (!string.IsNullOrWhiteSpace(Message) &&
                Message.StartsWith("Rithmic forced logout:", StringComparison.OrdinalIgnoreCase))
            {
                return Message;
            }

            if (string.IsNullOrWhiteSpace(fallback))
            {
                return "Rithmic ended the session during login.";
            }

            return fallback;
        }

        /// <summary>
        /// Runs once per session: CompareExchange lets only the first caller through until
        /// ConnectInternal resets the flag. It records the reason in Message and detaches the
        /// engines. It then raises SessionForcedLogout when auto-reconnect is suppressed, or
        /// SessionConnectionBroken otherwise, and finally has the detached engines shut down.
        /// </summary>
        private void BeginTerminalSessionFailure(string reason, bool suppressAutoReconnect, bool providerInitiatedLogout = false)
        {
            if (Interlocked.CompareExchange(ref _terminalSessionFailureInProgress, 1, 0) != 0)
            {
                return;
            }

            Message = string.IsNullOrWhiteSpace(reason)
                ? "Rithmic session lost."
                : reason;

            // The engines are detached before either event is raised; the detached pair is what
            // gets shut down below.
            var engines = DetachEnginesForTerminalReset();

            LogController.PrintDebug("[RITHMIC] Terminal session reset: " + Message);

            if (suppressAutoReconnect)
            {
                SessionForcedLogout?.Invoke(this, Message);
            }
            else
            {
                SessionConnectionBroken?.Invoke(this, Message);
            }

            // A provider-initiated logout hands the engines to the queued forced-logout cleanup.
            // Otherwise both are shut down on a thread-pool task, so the caller does not wait for
            // engine shutdown.
            if (providerInitiatedLogout)
            {
                QueueForcedLogoutEngineCleanup(engines);
            }
            else
            {
                _ = Task.Run(() =>
                {
                    ShutdownEngineInstanceQuietly(engines.Item1);
                    ShutdownEngineInstanceQuietly(engines.Item2);
                });
            }
        }
    }
}
