/*
 * Wraps a Rithmic engine as the app's data-provider client. This part lists trading accounts,
 * connects and disconnects, and replays historical bars. Historical requests run one at a time
 * behind a semaphore. Each one records its ReplayBarParams as the shared active replay context
 * under _historicalReplayLock, calls replayBars on the history engine, and polls a completion
 * source until it finishes or 60 seconds pass. It then copies and clears the bars collected for
 * that context. Reference-data answers reach OnRefData, which completes the waiter registered
 * under the answer's context object.
 */
using com.omnesys.rapi;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Rithmic.Models.Request;
using GalteVan.Core.DataProviders.Rithmic.Models.Response;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Chart.Interfaces;
using GalteVan.Model;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
        /// <summary>
        /// File name joined to the per-user Rithmic log directory by GetDefaultRapiLogPath.
        /// </summary>
        private const string DefaultRapiLogFileName = "rithmic.log";
        private const string PlugInMarketDataConnectPoint = "127.0.0.1:3010";
        private const string PlugInHistoryConnectPoint = "127.0.0.1:3012";
        private const int StreamingFirstSnapshotWaitMs = 750;
        private const int CancelRetryMaxAttempts = 2;
        private const int RefDataRequestTimeoutMs = 3000;
        private readonly ClientConfiguration _configuration;
        private readonly string _gateway;
        private readonly string _system;
        private RithmicCallbacks _callbacks;
        private RithmicCallbacks _historyCallbacks;
        private REngine _engine;
        private REngine _historyEngine;
        private bool _isConnected;
        private AccountInfo _primaryAccount;
        private bool _orderReplayCompleted;
        private bool _pnlReplayCompleted;
        private bool _tradingStateInitialized;
        private bool _tradingStateInitializationInProgress;
        private bool _pnlStateInitialized;
        private bool _pnlStateInitializationInProgress;
        private readonly Dictionary<string, BarParams> _liveBarSubscriptions = new();
        private readonly Dictionary<string, List<Action<string, IEnumerable<ICandle>>>> _liveBarCallbacks = new();
        private readonly Dictionary<string, Action<string, IEnumerable<ICandle>>[]> _livePrintCallbackSnapshots = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _nativeLiveBarSubscriptionKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each semaphore below starts with one free slot, so it admits one caller at a time.
        /// GetHistoricalData takes _historicalReplaySemaphore for its whole run.
        /// </summary>
        private readonly object _liveSubscriptionLock = new();
        private readonly SemaphoreSlim _instrumentSearchSemaphore = new(1, 1);
        private readonly SemaphoreSlim _historicalReplaySemaphore = new(1, 1);
        private readonly SemaphoreSlim _historyEngineSemaphore = new(1, 1);
        private readonly object _stateLock = new();
        private readonly ConcurrentDictionary<string, RithmicDepthState> _marketDepthStates = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, MarketDataCacheKey> _tickCacheKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Order> _ordersByOrderNum = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, RithmicOrderSubmitSnapshot> _orderSubmitSnapshotsByTag = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _cancelRetryAttemptsByOrderKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _knownBracketParentOrderNums = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Position> _positionsByKey = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Order> _pendingOrderUpdates = new();
        private readonly List<PnlInfo> _pendingPnlUpdates = new();
        private readonly Dictionary<string, double> _startingCapitalByAccount = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RithmicAccountPnlState> _accountPnlStatesByAccount = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _syncProbeLogLock = new();
        private readonly object _marketDataWatchdogLock = new();
        private readonly Dictionary<string, DateTime> _marketDataSubscriptionStartedUtcByInstrument = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _lastMarketDataCallbackUtcByInstrument = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reference-data waiters keyed by their request context object, using that object's
        /// default equality. Reads go under _refDataRequestLock, and OnRefData completes the
        /// matching entry.
        /// </summary>
        private readonly Dictionary<object, TaskCompletionSource<RefDataInfo>> _pendingRefDataRequests = new();
        private readonly object _refDataRequestLock = new();
        private readonly ConcurrentDictionary<string, RithmicContinuousContractResolution> _continuousContractResolutions = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, RithmicHistoricalContractResolution> _historicalContractResolutions = new(StringComparer.OrdinalIgnoreCase);
        private List<TradeRouteInfo> _tradeRoutes = new();
        private readonly HashSet<string> _accountDataSubscriptions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards the four _activeHistorical* fields below. Together they describe the single
        /// replay GetHistoricalData is running: its context, the bars collected so far, the
        /// returned RpCode and the completion it waits on.
        /// </summary>
        private readonly object _historicalReplayLock = new();
        private List<BarInfo> _activeHistoricalBars = new();
        private ReplayBarParams _activeHistoricalReplayContext;
        private TaskCompletionSource<bool> _activeHistoricalReplayCompletion;
        private int _activeHistoricalReplayRpCode;
        /// <summary>
        /// Starts true. GetHistoricalData returns an empty response when this or the
        /// configuration's EnableMarketData is false.
        /// </summary>
        private bool _activeMarketDataEnabled = true;
        private DateTime _lastDepthSyncProbeLogUtc = DateTime.MinValue;
        private DateTime _lastPnlSyncProbeLogUtc = DateTime.MinValue;
        private DateTime _lastBracketOpenOrderRefreshUtc = DateTime.MinValue;
        private DateTime _marketDataConnectedUtc = DateTime.MinValue;
        private DateTime _lastAnyMarketDataCallbackUtc = DateTime.MinValue;
        private DateTime _lastMarketDataStaleRecoveryUtc = DateTime.MinValue;
        private int _forcedLogoutHandled;
        /// <summary>
        /// Held as an int so it can be changed with Interlocked. Disconnect sets it back to 0
        /// before detaching the engines.
        /// </summary>
        private int _terminalSessionFailureInProgress;
        private int _platformLoginInProgress;
        private int _sessionGeneration;
        private int _historyWarmupStarted;
        private int _plugInMarketDataRecoveryInProgress;
        private RithmicConnectionProfile _activeConnectionProfile;
        private bool _activePlugInMode;
        private string _activeMarketDataConnectPoint;
        private string _lastMarketDataCallbackSource;
        private CancellationTokenSource _marketDataWatchdogCts;
        private int _marketDataWatchdogStarted;
        private int _marketDataStaleRecoveryInProgress;

        /// <summary>
        /// Stores the configuration, system and gateway names as given, with no checks. Connecting
        /// happens only through Connect.
        /// </summary>
        public RithmicClient(ClientConfiguration configuration, string system, string gateway)
        {
            _configuration = configuration;
            _system = system;
            _gateway = gateway;
        }

        public TimeSpan TimestampOffset { get; set; }
        public string ServerName { get; set; }
        public string Message { get; set; }
        public bool IsTestMode { get; set; }

        /// <summary>
        /// These are plain properties of delegate type, not events, so a caller can replace or
        /// clear a handler set by another caller.
        /// </summary>
        public EventHandler<IResponse> OrderStatusChanged { get; set; }
        public EventHandler<IResponse> PositionChanged { get; set; }
        public EventHandler<IResponse> AccountChanged { get; set; }
        public event EventHandler<string> SessionForcedLogout;
        public event EventHandler<string> SessionConnectionBroken;
        public event EventHandler<MarketDepthUpdatedEventArgs> MarketDepthUpdated;
        public event EventHandler TradingAccountsChanged;

        /// <summary>
        /// Builds one descriptor per distinct account. Accounts with a blank AccountId are dropped.
        /// The rest are grouped by trimmed FcmId, IbId and AccountId joined with "|" and compared
        /// ignoring case, so "F1|I1|ABC " and "f1|i1|abc" collapse to the first one seen. The
        /// result is sorted by AccountId, ignoring case.
        /// </summary>
        public IReadOnlyList<RithmicTradingAccountDescriptor> GetTradingAccountDescriptors(string connectionName)
        {
            return GetAccountSnapshot()
                .Where(account => !string.IsNullOrWhiteSpace(account.AccountId))
                .GroupBy(account => string.Join("|", account.FcmId?.Trim() ?? string.Empty, account.IbId?.Trim() ?? string.Empty, account.AccountId?.Trim() ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(account => new RithmicTradingAccountDescriptor
                {
                    ConnectionName = connectionName,
                    AccountId = account.AccountId,
                    AccountName = account.AccountName,
                    FcmId = account.FcmId,
                    IbId = account.IbId
                })
                .OrderBy(account => account.AccountId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Prefers the account list held by the callbacks object when it is non-empty, with null
        /// entries removed. If reading it throws, or it is missing or empty, falls back to a
        /// one-item list holding _primaryAccount. If that is null too, returns an empty list.
        /// </summary>
        private List<AccountInfo> GetAccountSnapshot()
        {
            try
            {
                List<AccountInfo> callbackAccounts = _callbacks?.Accounts;
                if (callbackAccounts != null && callbackAccounts.Count > 0)
                {
                    return callbackAccounts.Where(account => account != null).ToList();
                }
            }
            catch
            {
            }

            return _primaryAccount != null ? new List<AccountInfo> { _primaryAccount } : new List<AccountInfo>();
        }

        /// <summary>
        /// Builds Documents\GalteVan\Log\Rithmic under the user's profile. It creates the directory
        /// on every call, which does nothing when it already exists, so the returned path is always
        /// writable as a location.
        /// </summary>
        public static string GetDefaultRapiLogPath()
        {
            string logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "GalteVan",
                "Log",
                "Rithmic");

            Directory.CreateDirectory(logDirectory);
            return Path.Combine(logDirectory, DefaultRapiLogFileName);
        }

        /// <summary>
        /// Runs ConnectInternal on a thread-pool thread and returns its bool result to the caller.
        /// </summary>
        public async Task<bool> Connect(IRequest request)
        {
            return await Task.Run(() => ConnectInternal(request));
        }

        /// <summary>
        /// Detaches both engines at once, so later calls see them gone. Shutting them down then
        /// runs on a thread pool, and the returned task completes after both shutdowns.
        /// </summary>
        public Task Disconnect()
        {
            try
            {
                Interlocked.Exchange(ref _terminalSessionFailureInProgress, 0);
                (REngine engine, REngine historyEngine) = DetachEnginesForTerminalReset();
                // Message is set before the background shutdown has run, so it reports the detach,
                // not the end of the shutdown.
                Message = "Disconnected successfully";

                return Task.Run(() =>
                {
                    ShutdownEngineInstanceQuietly(engine);
                    ShutdownEngineInstanceQuietly(historyEngine);
                });
            }
            catch (Exception ex)
            {
                Message = $"Disconnect error: {ex.Message}";
                LogController.Print(Message, true);
                return Task.CompletedTask;
            }
        }

        public async Task<bool> SubscribeToOrderRouting(IRequest request)
        {
            return await Task.Run(() =>
            {
                return true;
            });
        }

        public async Task<IResponse> TestConnection(IRequest request)
        {
            return await Task.Run<IResponse>(IResponse () =>
            {
                throw new NotImplementedException("TestConnection not implemented for Rithmic");
            });
        }

        public async Task<IResponse> GetInstruments(IRequest request)
        {
            return await Task.Run<IResponse>(IResponse () =>
            {
                throw new NotImplementedException("GetInstruments not implemented for Rithmic");
            });
        }

        public async Task<object> GetInstrument(IRequest request)
        {
            return await Task.Run<object>(object () =>
            {
                throw new NotImplementedException("GetInstrument not implemented for Rithmic");
            });
        }

        public async Task<IResponse> FindInstruments(IRequest request)
        {
            return await Task.Run<IResponse>(IResponse () =>
            {
                throw new NotImplementedException("FindInstruments not implemented for Rithmic");
            });
        }

        /// <summary>
        /// Returns null for a wrong request type, a missing engine, connection or callbacks, a
        /// timeout-free failure, or any unexpected exception. Returns an empty candle list when
        /// market data is disabled or the server reports no data. Otherwise returns candles built
        /// from the replayed bars, optionally merged into months.
        /// </summary>
        public async Task<IResponse> GetHistoricalData(IRequest request)
        {
            LogController.PrintDebug($"[RITHMIC-HISTORY] GetHistoricalData called - Request type: {request?.GetType().Name ?? "null"}");

            // Cast to specific Rithmic request type
            if (request is not HistoricalDataRequest histRequest)
            {
                LogController.Print("ERROR: Invalid request type for GetHistoricalData", true);
                return null;
            }

            if (!_configuration.EnableMarketData || !_activeMarketDataEnabled)
            {
                LogController.PrintDebug("[RITHMIC-HISTORY] Historical request skipped because market data is disabled for this connection.");
                return EmptyHistoricalDataResponse();
            }

            LogController.PrintDebug($"[RITHMIC-HISTORY] Request cast successful - Engine: {(_engine != null ? "OK" : "NULL")}, Connected: {_isConnected}, Callbacks: {(_callbacks != null ? "OK" : "NULL")}");

            if (_engine == null || !_isConnected || _callbacks == null)
            {
                LogController.Print($"ERROR: Rithmic not connected - cannot fetch historical data (Engine={_engine != null}, Connected={_isConnected}, Callbacks={_callbacks != null})", true);
                return null;
            }

            // Taken before any shared replay state is touched, and released in the finally block.
            // This keeps overlapping requests from overwriting each other's active context and bar
            // list.
            await _historicalReplaySemaphore.WaitAsync();
            ReplayBarParams replayParams = null;

            try
            {
                REngine replayEngine = await EnsureHistoryEngineReadyAsync();

                LogController.PrintDebug($"[RITHMIC-HISTORY] Requesting historical bars for {histRequest.Symbol} on {histRequest.Exchange}");
                LogController.PrintDebug($"[RITHMIC-HISTORY] Bar type: {histRequest.BarValue}-{histRequest.BarType}, Period: {histRequest.StartDate:yyyy-MM-dd HH:mm:ss} to {histRequest.EndDate:yyyy-MM-dd HH:mm:ss}");
                // For a continuous-contract alias this only resolves the contract for diagnostics.
                // The replay below still uses the symbol exactly as requested.
                if (histRequest.IsContinuousContractAlias)
                {
                    await ResolveContinuousContractAliasForDiagnosticsAsync(histRequest.Exchange, histRequest.Symbol);
                }

                // Create replay request
                replayParams = new ReplayBarParams
                {
                    Exchange = histRequest.Exchange,
                    Symbol = histRequest.Symbol,
                    CustomSession = histRequest.UseCustomSession
                };

                if (histRequest.UseCustomSession)
                {
                    replayParams.OpenSsm = histRequest.OpenSsm;
                    replayParams.CloseSsm = histRequest.CloseSsm;
                }

                // Set bar type and params
                switch (histRequest.BarType.ToLower())
                {
                    case "minute":
                        replayParams.Type = BarType.MINUTE_BAR;
                        replayParams.SpecifiedMinutes = histRequest.BarValue;
                        break;
                    case "second":
                        replayParams.Type = BarType.SECOND_BAR;
                        replayParams.SpecifiedSeconds = histRequest.BarValue;
                        break;
                    case "tick":
                        replayParams.Type = BarType.TICK_BAR;
                        replayParams.SpecifiedTicks = histRequest.BarValue;
                        break;
                    case "volume":
                        replayParams.Type = BarType.VOLUME_BAR;
                        replayParams.SpecifiedVolume = histRequest.BarValue;
                        break;
                    case "daily":
                        replayParams.Type = BarType.DAILY_BAR;
                        break;
                    case "weekly":
                        replayParams.Type = BarType.WEEKLY_BAR;
                        break;
                    default:
                        replayParams.Type = BarType.MINUTE_BAR;
                        replayParams.SpecifiedMinutes = 1;
                        break;
                }

                // Set time range
                if (replayParams.Type == BarType.DAILY_BAR || replayParams.Type == BarType.WEEKLY_BAR)
                {
                    replayParams.StartCcyymmdd = histRequest.StartDate.ToString("yyyyMMdd");
                    replayParams.EndCcyymmdd = histRequest.EndDate.ToString("yyyyMMdd");
                }
                else
                {
                    DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    DateTime start = histRequest.StartDate.ToUniversalTime();
                    DateTime end = histRequest.EndDate.ToUniversalTime();

                    replayParams.StartSsboe = (int)(start - unixEpoch).TotalSeconds;
                    replayParams.StartUsecs = 0;
                    replayParams.EndSsboe = (int)(end - unixEpoch).TotalSeconds;
                    replayParams.EndUsecs = 0;
                }

                // The params object is its own context. Results are matched by this reference,
                // both here and when the bars are read back.
                replayParams.Context = replayParams;
                TaskCompletionSource<bool> replayCompletion;
                // Resets the shared replay state for this request under the lock before replayBars
                // runs, so nothing that arrives for it can land in a stale list. The completion is
                // created with RunContinuationsAsynchronously so whoever completes it does not run
                // this method's continuation inline.
                lock (_historicalReplayLock)
                {
                    _activeHistoricalReplayContext = replayParams;
                    _activeHistoricalBars = new List<BarInfo>();
                    _activeHistoricalReplayRpCode = 0;
                    _activeHistoricalReplayCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    replayCompletion = _activeHistoricalReplayCompletion;
                }

                LogController.PrintDebug($"[RITHMIC-HISTORY] Calling replayBars...");
                replayEngine.replayBars(replayParams);

                // Wait for bars to be collected
                int maxWait = 60000; // 60 second timeout
                int waited = 0;
                int checkInterval = 500;

                while (!replayCompletion.Task.IsCompleted && waited < maxWait)
                {
                    await Task.Delay(checkInterval);
                    waited += checkInterval;

                    if (waited % 5000 == 0) // Log every 5 seconds
                    {
                        LogController.PrintDebug($"[RITHMIC-HISTORY] Waiting for bars... Received {GetActiveHistoricalBarCount(replayParams)} bars so far (waited {waited}ms)");
                    }
                }

                // A timeout is only logged. The method then goes on to build candles from whatever
                // bars were collected by then.
                if (!replayCompletion.Task.IsCompleted)
                {
                    LogController.Print($"WARNING: Historical bar request timed out after {waited}ms. Received {GetActiveHistoricalBarCount(replayParams)} bars.", true);
                }
                else
                {
                    int rpCode = GetActiveHistoricalReplayRpCode(replayParams);
                    // A non-zero RpCode is either the no-data case, which returns an empty
                    // response, or a failure. A failure is thrown here and handled by the catch
                    // clauses below.
                    if (rpCode != 0)
                    {
                        if (IsRithmicNoDataReplayCode(rpCode))
                        {
                            ClearHistoricalReplayContext(replayParams);
                            LogController.PrintDebug($"[RITHMIC-HISTORY] No historical data for {histRequest.Exchange}:{histRequest.Symbol} {histRequest.BarValue}-{histRequest.BarType} {histRequest.StartDate:yyyy-MM-dd HH:mm:ss}->{histRequest.EndDate:yyyy-MM-dd HH:mm:ss}; RpCode={rpCode}.");
                            return EmptyHistoricalDataResponse();
                        }

                        throw new InvalidOperationException($"Rithmic replayBars returned RpCode {rpCode} for {histRequest.Exchange}:{histRequest.Symbol}.");
                    }
                }

                // Convert bars to candles
                var candles = new List<IHistoricalCandle>();
                var unixEpoch2 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

                List<BarInfo> bars;
                // Takes a copy of the bars only if this request is still the active context,
                // otherwise an empty list. It then clears the shared state so the next request
                // starts from nothing.
                lock (_historicalReplayLock)
                {
                    bars = _activeHistoricalReplayContext == replayParams
                        ? _activeHistoricalBars.ToList()
                        : new List<BarInfo>();

                    if (_activeHistoricalReplayContext == replayParams)
                    {
                        _activeHistoricalReplayContext = null;
                        _activeHistoricalReplayCompletion = null;
                        _activeHistoricalBars = new List<BarInfo>();
                        _activeHistoricalReplayRpCode = 0;
                    }
                }

                foreach (var bar in bars)
                {
                    // Start and close times come from helpers, in UTC, and the close time depends
                    // on the requested bar type and size. EventTime equals CloseTime, and a candle
                    // is closed once its close time has passed (the bar under way is not).
                    DateTime barStartTime = ResolveHistoricalBarStartTime(bar, unixEpoch2);
                    DateTime barCloseTime = ResolveHistoricalBarCloseTime(bar, barStartTime, unixEpoch2, histRequest.BarType, histRequest.BarValue);

                    candles.Add(new HistoricalCandle
                    {
                        Symbol = bar.Symbol,
                        Open = bar.OpenPrice,
                        High = bar.HighPrice,
                        Low = bar.LowPrice,
                        Close = bar.ClosePrice,
                        Volume = bar.Volume,
                        Time = barStartTime,
                        CloseTime = barCloseTime,
                        EventTime = barCloseTime,
                        IsClosed = barCloseTime <= DateTime.UtcNow,
                        Count = bar.NumTrades
                    });
                }

                // A month series' daily bars are made into its months, from the 1st.
                if (histRequest.BarMonths > 0)
                    candles = Managers.HistoricalDataManager.Aggregate(candles, TimeSpan.Zero, histRequest.BarMonths).ToList();

                LogController.PrintDebug($"[RITHMIC-HISTORY] Successfully converted {candles.Count} bars to candles");

                return new HistoricalDataResponse
                {
                    Candles = candles
                };
            }
            catch (Exception ex) when (IsRithmicNoDataException(ex))
            {
                ClearHistoricalReplayContext(replayParams);
                LogController.PrintDebug($"[RITHMIC-HISTORY] No historical data for {histRequest.Exchange}:{histRequest.Symbol} {histRequest.BarValue}-{histRequest.BarType} {histRequest.StartDate:yyyy-MM-dd HH:mm:ss}->{histRequest.EndDate:yyyy-MM-dd HH:mm:ss}: {ex.Message}");
                return EmptyHistoricalDataResponse();
            }
            catch (Exception ex)
            {
                ClearHistoricalReplayContext(replayParams);
                LogController.Print($"ERROR: Exception in GetHistoricalData: {ex.Message}", true);
                LogController.Print($"Stack trace: {ex.StackTrace}", true);
                return null;
            }
            finally
            {
                _historicalReplaySemaphore.Release();
            }
        }

        /// <summary>
        /// Gives callers a non-null response with zero candles, as distinct from the null returned
        /// on errors.
        /// </summary>
        private static HistoricalDataResponse EmptyHistoricalDataResponse()
        {
            return new HistoricalDataResponse
            {
                Candles = new List<IHistoricalCandle>()
            };
        }

        /// <summary>
        /// Ignores answers with no context. Otherwise it looks up the waiter under the lock and
        /// completes it outside the lock. TrySetResult does nothing when the waiter has already
        /// completed, so a late or repeated answer has no effect. An answer with no registered
        /// waiter is dropped.
        /// </summary>
        public void OnRefData(RefDataInfo oInfo)
        {
            if (oInfo?.Context == null)
            {
                return;
            }

            TaskCompletionSource<RefDataInfo> waiter = null;
            lock (_refDataRequestLock)
            {
                _pendingRefDataRequests.TryGetValue(oInfo.Context, out waiter);
            }

            waiter?.TrySetResult(oInfo);
        }
    }
}
