/*
 * Copies trading activity from a master account to follower accounts. Initialize resolves the
 * configured master and followers, subscribes to the master's order, position and property events,
 * and starts periodic timers for cleanup, sync monitoring, account snapshots and reconciliation.
 * Start launches a background task that drains the shared CopyOrder queue. Master order events are
 * routed by copy mode either into ProcessOrder, which builds and enqueues a CopyOrder, or into
 * working-order mutation handling. InitializeExternalSource is a second setup path with no master
 * account: callers push orders in through EnqueueExternalOrder, ChangeExternalOrder and
 * CancelExternalOrder. Initialize must succeed before Start, and Stop and Dispose serialize on the
 * lifecycle lock.
 */
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.TradeCopier
{
    /// <summary>
    /// Core engine for copying trades from master account to follower accounts
    /// </summary>
    public partial class TradeCopierEngine : IDisposable
    {
        /// <summary>
        /// Settings read throughout; Start and StopCore also write IsEnabled, which the master
        /// event handlers check together with _isRunning.
        /// </summary>
        private readonly TradeCopierConfiguration _config;
        private readonly TradeCopierStatistics _statistics;
        private GalteVan.Core.DataProviders.Common.ConnectionBase _masterConnection;
        private GalteVan.Core.Market.Account _masterAccount;
        /// <summary>
        /// Follower connections and accounts are added in pairs, so the two lists stay
        /// index-aligned; both are cleared and rebuilt by each initialization path.
        /// </summary>
        private List<GalteVan.Core.DataProviders.Common.ConnectionBase> _followerConnections;
        private List<GalteVan.Core.Market.Account> _followerAccounts;
        /// <summary>
        /// Filled by ProcessOrder and EnqueueExternalOrder and drained by the task that Start
        /// launches; Dispose sets it to null.
        /// </summary>
        private ConcurrentQueue<CopyOrder> _orderQueue;
        /// <summary>
        /// Duplicate guard for ProcessOrder: each source copy key is stored with the local time it
        /// was first seen. Unlike the other dictionaries, it uses the default case-sensitive
        /// comparer.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _processedExecutions;
        private ConcurrentDictionary<string, DateTime> _fastMarketCopiedOrders;
        /// <summary>
        /// Queue and dictionary of pending follower mutations to mirrored working orders, filled
        /// through EnqueueWorkingOrderMutation; Dispose clears both.
        /// </summary>
        private readonly ConcurrentQueue<string> _workingOrderMutationQueue = new ConcurrentQueue<string>();
        private readonly ConcurrentDictionary<string, TradeCopierWorkingOrderMutation> _pendingWorkingOrderMutations = new ConcurrentDictionary<string, TradeCopierWorkingOrderMutation>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One semaphore per key, compared without case; Dispose disposes every gate before
        /// clearing the map.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _followerOrderMutationGates = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Master position values and the UTC time they were recorded, filled through
        /// RememberMasterPositions; Dispose clears both.
        /// </summary>
        private readonly ConcurrentDictionary<string, double> _lastMasterSignedPositions = new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, DateTime> _lastMasterSignedPositionUtc = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, DateTime> _lastFollowerSyncRepairUtc = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Links source order ids to mirrored follower orders; the external change and cancel paths
        /// look up this relationship and do nothing when it is missing.
        /// </summary>
        private readonly TradeCopierOrderMap _orderMap = new TradeCopierOrderMap();
        private readonly ConcurrentDictionary<string, TradeCopierFollowerState> _followerStates = new ConcurrentDictionary<string, TradeCopierFollowerState>();
        private readonly ConcurrentDictionary<string, string> _followerReconciliationHolds = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, TradeCopierReconciliationHold> _pendingReconciliationHolds = new ConcurrentDictionary<string, TradeCopierReconciliationHold>(StringComparer.OrdinalIgnoreCase);
        private readonly TradeCopierReconciliationJournal _reconciliationJournal;
        private readonly TradeCopierReconciliationCoordinator _reconciliationCoordinator;
        /// <summary>
        /// Initial and maximum count of one, so at most one holder can be inside the reconciliation
        /// section at a time.
        /// </summary>
        private readonly SemaphoreSlim _reconciliationRunGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Identifies this engine's follower registration in TradeOriginAccountRegistry. It is
        /// acquired once followers are resolved, and released when initialization fails or the
        /// engine is disposed.
        /// </summary>
        private readonly Guid _originRegistryLeaseId = Guid.NewGuid();
        /// <summary>
        /// Flags marked volatile because event handlers and timer callbacks read them on threads
        /// other than the one calling Start and Stop.
        /// </summary>
        private volatile bool _isProcessingQueue;
        private TradeCopierFollowerState _masterState;
        private Task _processingTask;
        private CancellationTokenSource _cancellationTokenSource;
        private volatile bool _isRunning;
        private volatile bool _isInitialized;
        private bool _isDisposed;
        /// <summary>
        /// True only between a successful AcquireCopierFollowers and the matching release, so the
        /// registry is never released twice.
        /// </summary>
        private bool _originRegistryRegistered;
        private Timer _cleanupTimer;
        private Timer _syncMonitorTimer;
        private Timer _accountSnapshotTimer;
        private Timer _reconciliationTimer;
        /// <summary>
        /// _lifecycleLock serializes Start, Stop and Dispose so their flag changes and task handoff
        /// cannot interleave.
        /// </summary>
        private readonly object _queueLock = new object();
        private readonly object _lifecycleLock = new object();
        
        // Configuration
        private const int CLEANUP_INTERVAL_MS = 120000; // 2 minutes
        /// <summary>
        /// Sync monitoring runs every 5 seconds after an initial 5-second delay (Initialize only).
        /// </summary>
        private const int SYNC_MONITOR_INTERVAL_MS = 5000;
        /// <summary>
        /// Account snapshots refresh immediately at startup and then once per second.
        /// </summary>
        private const int ACCOUNT_SNAPSHOT_INTERVAL_MS = 1000;
        private const int EXECUTION_RETENTION_MINUTES = 15;
        /// <summary>
        /// Quantities with absolute value at or below this are treated as zero, for example when
        /// ValidateExternalFollowerIsolation checks for an open position.
        /// </summary>
        private const double QuantityTolerance = 0.00000001d;
        
        /// <summary>
        /// Event raised when copier status changes
        /// </summary>
        public event EventHandler<TradeCopierStatusEventArgs> StatusChanged;
        
        /// <summary>
        /// Event raised when an order is copied
        /// </summary>
        public event EventHandler<CopyOrderEventArgs> OrderCopied;
        
        /// <summary>
        /// Event raised when an order copy fails
        /// </summary>
        public event EventHandler<CopyOrderEventArgs> OrderFailed;

        /// <summary>
        /// Raised when follower-side mutation of a mirrored working order fails.
        /// </summary>
        public event EventHandler<WorkingOrderMutationFailedEventArgs> WorkingOrderMutationFailed;

        /// <summary>
        /// Event raised for log messages
        /// </summary>
        public event EventHandler<string> LogMessage;
        
        /// <summary>
        /// Initializes a new instance of the TradeCopierEngine class
        /// </summary>
        public TradeCopierEngine(TradeCopierConfiguration config)
            : this(config, new TradeCopierReconciliationJournal(null))
        {
        }

        /// <summary>
        /// Takes the reconciliation journal as a parameter; the public constructor passes a journal
        /// created with null.
        /// </summary>
        internal TradeCopierEngine(
            TradeCopierConfiguration config,
            TradeCopierReconciliationJournal reconciliationJournal)
        {
            // A null configuration or journal throws before any state is built, so every later
            // member can assume both exist.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _reconciliationJournal = reconciliationJournal
                ?? throw new ArgumentNullException(nameof(reconciliationJournal));
            // The coordinator is given the same journal instance the engine holds, so both work on
            // one journal.
            _reconciliationCoordinator = new TradeCopierReconciliationCoordinator(
                _reconciliationJournal);
            _statistics = new TradeCopierStatistics();
            _orderQueue = new ConcurrentQueue<CopyOrder>();
            _processedExecutions = new ConcurrentDictionary<string, DateTime>();
            // Fast-market keys are compared without case, while _processedExecutions above keeps
            // the default case-sensitive comparer.
            _fastMarketCopiedOrders = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            _followerConnections = new List<GalteVan.Core.DataProviders.Common.ConnectionBase>();
            _followerAccounts = new List<GalteVan.Core.Market.Account>();
            
            Log("TradeCopier '" + _config.Name + "' created", LogLevel.Info);
        }
        
        /// <summary>
        /// Initializes the trade copier engine
        /// </summary>
        public bool Initialize()
        {
            // Returns true on a repeat call without resolving accounts or creating timers again.
            if (_isInitialized)
            {
                Log("Already initialized", LogLevel.Info);
                return true;
            }
            
            try
            {
                Log("Initializing...", LogLevel.Info);
                // Reconciliation holds are restored before any account is resolved or any timer
                // starts.
                RestoreFollowerReconciliationHolds();

                // The master must resolve and carry a connection; otherwise Initialize returns
                // false and leaves _isInitialized false, so a later call can try again.
                _masterAccount = ResolveConfiguredAccount(_config.MasterAccountName, false);
                if (_masterAccount == null)
                {
                    Log($"ERROR: Master account '{_config.MasterAccountName}' is not active", LogLevel.Error);
                    return false;
                }
                _masterConnection = _masterAccount.Connection;
                if (_masterConnection == null)
                {
                    Log($"ERROR: Master account '{_config.MasterAccountName}' has no connection", LogLevel.Error);
                    return false;
                }
                
                // Both lists are cleared first, so a retried Initialize rebuilds them from
                // configuration rather than appending to entries from an earlier attempt.
                _followerConnections.Clear();
                _followerAccounts.Clear();
                foreach (string accountName in _config.FollowerAccountNames)
                {
                    var account = ResolveConfiguredAccount(accountName, true);
                    // A follower is kept only when it resolves and has a connection. A missing
                    // follower is recorded as not found and disconnected, and its current paused
                    // flag is carried over.
                    if (account?.Connection != null)
                    {
                        _followerAccounts.Add(account);
                        _followerConnections.Add(account.Connection);
                        account.PropertyChanged += OnTrackedAccountPropertyChanged;
                    }
                    else
                    {
                        Log($"WARNING: Follower account '{accountName}' not found", LogLevel.Warning);
                        UpdateFollowerState(
                            accountName,
                            false,
                            false,
                            false,
                            0,
                            "Follower account not found",
                            IsFollowerPaused(accountName),
                            false,
                            false);
                    }
                }
                
                // Initialization fails when no configured follower could be resolved, even if some
                // names were configured.
                if (_followerConnections.Count == 0)
                {
                    Log("ERROR: No follower accounts configured", LogLevel.Error);
                    return false;
                }

                // The lease is taken only after the follower list is final, and the flag is set
                // right away so the catch block and Dispose can release it.
                TradeOriginAccountRegistry.AcquireCopierFollowers(
                    _originRegistryLeaseId,
                    _followerAccounts);
                _originRegistryRegistered = true;

                Log($"Initialized: Master={FormatAccountSelectionName(_masterAccount)}, Followers={_followerAccounts.Count}", LogLevel.Info);
                
                // Subscribe to master order events - store reference for cleanup
                _masterAccount.OnOrdersChanged += OnMasterOrdersChanged;
                // Subscriptions are attached only after all validation has passed, so a failed
                // Initialize leaves no master handlers attached.
                _masterAccount.OnPositionsChanged += OnMasterPositionsChanged;
                _masterAccount.PropertyChanged += OnTrackedAccountPropertyChanged;
                // Records the master's current positions before the timers and event handlers
                // begin using them.
                RememberMasterPositions();
                
                // Start cleanup timer
                _cleanupTimer = new Timer(
                    CleanupOldExecutions,
                    null,
                    CLEANUP_INTERVAL_MS,
                    CLEANUP_INTERVAL_MS);

                _syncMonitorTimer = new Timer(
                    MonitorFollowerSyncState,
                    null,
                    SYNC_MONITOR_INTERVAL_MS,
                    SYNC_MONITOR_INTERVAL_MS);

                // A due time of 0 runs the first snapshot refresh at once on a pool thread.
                _accountSnapshotTimer = new Timer(
                    RefreshAccountSnapshots,
                    null,
                    0,
                    ACCOUNT_SNAPSHOT_INTERVAL_MS);

                // Reconciliation is first queued one second after initialization and then every 15
                // seconds.
                _reconciliationTimer = new Timer(
                    QueuePendingReconciliation,
                    null,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(15));
                
                // Set only after every timer exists; an exception earlier leaves it false, and
                // Start will then refuse to run.
                _isInitialized = true;
                
                if (_config.SyncPositionsOnStart)
                {
                    // The sync is not awaited, so Initialize returns true before it finishes.
                    SyncAllPositionsAsync().FireAndForget();
                }
                
                return true;
            }
            catch (Exception ex)
            {
                // Releases the registry lease when the failure happened after it was acquired.
                if (_originRegistryRegistered)
                {
                    TradeOriginAccountRegistry.ReleaseCopierFollowers(_originRegistryLeaseId);
                    _originRegistryRegistered = false;
                }
                Log($"Initialization failed: {ex.Message}", LogLevel.Error);
                LogController.Print(ex.ToString(), force: true);
                return false;
            }
        }
        
        /// <summary>
        /// Starts the trade copier engine
        /// </summary>
        public void Start()
        {
            lock (_lifecycleLock)
            {
                // Checked under the lock, so Start cannot race a concurrent Dispose.
                if (_isDisposed)
                    throw new ObjectDisposedException(nameof(TradeCopierEngine));

                if (!_isInitialized)
                    throw new InvalidOperationException("TradeCopier must be initialized before starting");

                if (_isRunning)
                {
                    Log("Already running", LogLevel.Info);
                    return;
                }

                try
                {
                    Log("Starting...", LogLevel.Info);

                    // _isRunning and IsEnabled are set before the processing task exists, so
                    // master events that arrive during startup are not dropped by the handler
                    // guards.
                    _isRunning = true;
                    _config.IsEnabled = true;
                    _cancellationTokenSource = new CancellationTokenSource();

                    // The token is copied to a local so the task keeps its own token even after
                    // StopCore sets the source field to null.
                    var cancellationToken = _cancellationTokenSource.Token;
                    _processingTask = Task.Run(
                        () => ProcessOrderQueueAsync(cancellationToken));

                    OnStatusChanged(TradeCopierStatus.Running, "Trade copier started");
                    Log("Started successfully", LogLevel.Info);
                }
                catch (Exception ex)
                {
                    // On failure both flags are rolled back and the exception is rethrown to the
                    // caller.
                    _isRunning = false;
                    _config.IsEnabled = false;
                    Log($"Start failed: {ex.Message}", LogLevel.Error);
                    LogController.Print(ex.ToString(), force: true);
                    throw;
                }
            }
        }

        /// <summary>
        /// Setup for the external marketplace path. There is no master account and no master
        /// subscriptions, and no sync monitor timer is created. Followers that cannot be resolved
        /// are logged and skipped without a follower-state update.
        /// </summary>
        public bool InitializeExternalSource()
        {
            if (_isInitialized)
                return true;

            try
            {
                Log("Initializing external marketplace source...", LogLevel.Info);
                RestoreFollowerReconciliationHolds();
                _followerConnections.Clear();
                _followerAccounts.Clear();

                foreach (string accountName in _config.FollowerAccountNames)
                {
                    var account = ResolveConfiguredAccount(accountName, true);
                    if (account?.Connection == null)
                    {
                        Log($"WARNING: Follower account '{accountName}' not found", LogLevel.Warning);
                        continue;
                    }
                    _followerAccounts.Add(account);
                    _followerConnections.Add(account.Connection);
                    account.PropertyChanged += OnTrackedAccountPropertyChanged;
                }

                // Requires exactly one resolved follower: zero or two resolved followers both make
                // the call return false.
                if (_followerConnections.Count != 1)
                {
                    Log("ERROR: Marketplace V1 requires exactly one active follower account", LogLevel.Error);
                    return false;
                }

                TradeOriginAccountRegistry.AcquireCopierFollowers(
                    _originRegistryLeaseId,
                    _followerAccounts);
                _originRegistryRegistered = true;

                _cleanupTimer = new Timer(
                    CleanupOldExecutions,
                    null,
                    CLEANUP_INTERVAL_MS,
                    CLEANUP_INTERVAL_MS);
                _accountSnapshotTimer = new Timer(
                    RefreshAccountSnapshots,
                    null,
                    0,
                    ACCOUNT_SNAPSHOT_INTERVAL_MS);
                _reconciliationTimer = new Timer(
                    QueuePendingReconciliation,
                    null,
                    TimeSpan.FromSeconds(1),
                    TimeSpan.FromSeconds(15));
                _isInitialized = true;
                // Index 0 exists here because the count was just checked to be exactly one.
                Log($"External marketplace source initialized: Follower={FormatAccountSelectionName(_followerAccounts[0])}", LogLevel.Info);
                return true;
            }
            catch (Exception ex)
            {
                if (_originRegistryRegistered)
                {
                    TradeOriginAccountRegistry.ReleaseCopierFollowers(_originRegistryLeaseId);
                    _originRegistryRegistered = false;
                }
                Log($"External marketplace initialization failed: {ex.Message}", LogLevel.Error);
                LogController.Print(ex.ToString(), force: true);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the engine is not both initialized and running, or when the order
        /// lacks a source id or symbol or has a non-positive quantity. A null order throws instead.
        /// </summary>
        public bool EnqueueExternalOrder(CopyOrder order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));
            if (!_isInitialized || !_isRunning)
                return false;
            if (string.IsNullOrWhiteSpace(order.SourceOrderId)
                || string.IsNullOrWhiteSpace(order.Symbol)
                || order.Quantity <= 0)
            {
                return false;
            }
            // When the source id is already mirrored, the call reports success without enqueuing
            // again. This path does not use the _processedExecutions key check that ProcessOrder
            // applies.
            if (HasMirroredFollowerOrder(order.SourceOrderId))
                return true;
            _orderQueue.Enqueue(order);
            return true;
        }

        /// <summary>
        /// Returns true once a change mutation is queued for a source id known to _orderMap; the
        /// follower order is changed later, not during this call.
        /// </summary>
        public bool ChangeExternalOrder(CopyOrder source)
        {
            if (source == null || string.IsNullOrWhiteSpace(source.SourceOrderId))
                return false;
            var relationship = _orderMap.FindBySourceOrderId(source.SourceOrderId);
            if (relationship == null)
                return false;
            EnqueueWorkingOrderMutation(TradeCopierWorkingOrderMutation.CreateChange(
                relationship,
                CreateExternalMutationOrder(source),
                source.TargetMaximumQuantity,
                source.CloseFollowerPosition));
            return true;
        }

        /// <summary>
        /// Queues a cancel that carries only the source id as the order Guid. It returns false for
        /// a blank id or an unmapped order.
        /// </summary>
        public bool CancelExternalOrder(string sourceOrderId)
        {
            if (string.IsNullOrWhiteSpace(sourceOrderId))
                return false;
            var relationship = _orderMap.FindBySourceOrderId(sourceOrderId);
            if (relationship == null)
                return false;
            EnqueueWorkingOrderMutation(TradeCopierWorkingOrderMutation.CreateCancel(
                relationship,
                new Order { Guid = sourceOrderId }));
            return true;
        }

        /// <summary>
        /// Unlike CancelExternalOrder, this runs the cancel mutation directly and waits for it
        /// instead of queueing it. Exceptions from the mutation reach the caller.
        /// </summary>
        public async Task<bool> CancelExternalOrderAsync(
            string sourceOrderId,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(sourceOrderId))
                return false;
            var relationship = _orderMap.FindBySourceOrderId(sourceOrderId);
            if (relationship == null)
                return false;
            await ProcessWorkingOrderMutationAsync(
                TradeCopierWorkingOrderMutation.CreateCancel(
                    relationship,
                    new Order { Guid = sourceOrderId }),
                cancellationToken).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Returns null when the follower is isolated, and otherwise a message for the user. A null
        /// or empty allowlist checks every instrument. For example, with allowlist {"ES"}, an open
        /// NQ position on the follower is ignored, but any open ES position or working ES order
        /// blocks the start.
        /// </summary>
        public string ValidateExternalFollowerIsolation(
            string followerName,
            IReadOnlyCollection<string> instrumentAllowlist)
        {
            var follower = GetFollowerAccount(followerName);
            if (follower == null)
                return "The selected marketplace follower account is unavailable.";

            var allowed = instrumentAllowlist == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(instrumentAllowlist, StringComparer.OrdinalIgnoreCase);
            // A position counts only when it is not flat and its absolute quantity exceeds
            // QuantityTolerance.
            var existingPosition = follower.GetPositionsSnapshot().FirstOrDefault(item =>
                item?.Instrument != null
                && item.MarketPosition != MarketPosition.Flat
                && Math.Abs(item.Quantity) > QuantityTolerance
                && (allowed.Count == 0
                    || allowed.Contains(ResolveInstrumentSymbol(item.Instrument))));
            if (existingPosition != null)
            {
                return $"Account {followerName} already has an open {ResolveInstrumentSymbol(existingPosition.Instrument)} position. " +
                    "Marketplace V1 requires a flat, isolated account/instrument before start.";
            }

            var existingOrder = follower.GetOrdersSnapshot().FirstOrDefault(item =>
                item?.Instrument != null
                && IsWorkingOrderState(item.OrderState)
                && (allowed.Count == 0
                    || allowed.Contains(ResolveInstrumentSymbol(item.Instrument))));
            if (existingOrder != null)
            {
                return $"Account {followerName} already has a working {ResolveInstrumentSymbol(existingOrder.Instrument)} order. " +
                    "Cancel it before starting the marketplace agent.";
            }

            return null;
        }

        /// <summary>
        /// Builds an Order from a CopyOrder so the mutation can be compared with the mirrored
        /// order; missing limit and stop prices become 0.0.
        /// </summary>
        private static Order CreateExternalMutationOrder(CopyOrder source)
        {
            return new Order
            {
                Guid = source.SourceOrderId,
                Instrument = source.Instrument,
                OrderAction = source.Action,
                OrderType = source.OrderType,
                Quantity = source.Quantity,
                LimitPrice = source.LimitPrice ?? 0.0,
                StopPrice = source.StopPrice ?? 0.0,
                TimeInForce = source.TimeInForce,
                Oco = source.Oco
            };
        }
        
        /// <summary>
        /// Stops the trade copier engine
        /// </summary>
        public void Stop()
        {
            lock (_lifecycleLock)
                StopCore();
        }

        /// <summary>
        /// Runs with _lifecycleLock held by Stop or Dispose. It returns early only when the engine
        /// is not running and no processing task exists, so a task left behind by a failed start is
        /// still cleaned up.
        /// </summary>
        private void StopCore()
        {
            if (!_isRunning && _processingTask == null)
            {
                Log("Already stopped", LogLevel.Info);
                return;
            }

            // The task and token source are copied to locals so they can still be waited on and
            // disposed after the fields are set to null.
            var processingTask = _processingTask;
            var cancellationTokenSource = _cancellationTokenSource;
            try
            {
                Log("Stopping...", LogLevel.Info);

                // Flags are cleared before cancelling, so the event handlers stop enqueuing while
                // the processor winds down.
                _isRunning = false;
                _config.IsEnabled = false;

                cancellationTokenSource?.Cancel();
                if (processingTask != null)
                {
                    try
                    {
                        // Blocks the calling thread until the processing loop observes
                        // cancellation and exits; a cancellation exception is expected here and is
                        // swallowed.
                        processingTask.GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when shutting down the processor.
                    }
                    catch (Exception ex)
                    {
                        Log(
                            $"Processing task stopped with error: {ex.GetBaseException().Message}",
                            LogLevel.Warning);
                    }
                }

                _processingTask = null;
                _cancellationTokenSource = null;
                // Task.Dispose throws for a task that has not completed, so the task is disposed
                // only when it has finished.
                if (processingTask?.IsCompleted == true)
                    processingTask.Dispose();
                cancellationTokenSource?.Dispose();

                OnStatusChanged(TradeCopierStatus.Stopped, "Trade copier stopped");
                Log("Stopped successfully", LogLevel.Info);
            }
            catch (Exception ex)
            {
                Log($"Stop failed: {ex.Message}", LogLevel.Error);
                LogController.Print(ex.ToString(), force: true);
            }
        }
        
        /// <summary>
        /// Disposes the trade copier engine
        /// </summary>
        public void Dispose()
        {
            // The _isDisposed check makes repeat calls no-ops. The flag is set before StopCore, so
            // a concurrent Start sees the object as disposed once it acquires the lock.
            lock (_lifecycleLock)
            {
                if (_isDisposed)
                    return;
                _isDisposed = true;

                StopCore();

                // Releases the follower registry lease if Initialize or InitializeExternalSource
                // acquired it.
                if (_originRegistryRegistered)
                {
                    TradeOriginAccountRegistry.ReleaseCopierFollowers(_originRegistryLeaseId);
                    _originRegistryRegistered = false;
                }

                // Unsubscribe from events to prevent memory leaks.
                if (_masterConnection != null && _masterAccount != null)
                {
                    _masterAccount.OnOrdersChanged -= OnMasterOrdersChanged;
                    _masterAccount.OnPositionsChanged -= OnMasterPositionsChanged;
                    _masterAccount.PropertyChanged -= OnTrackedAccountPropertyChanged;
                }

                // Detaches the property handler from every follower, because both initialization
                // paths attach it to each follower they add.
                if (_followerAccounts != null)
                {
                    foreach (var account in _followerAccounts)
                    {
                        if (account != null)
                            account.PropertyChanged -= OnTrackedAccountPropertyChanged;
                    }
                }

                // Timers are disposed after StopCore, so callbacks that have already started may
                // still be running at this point.
                _cleanupTimer?.Dispose();
                _syncMonitorTimer?.Dispose();
                _accountSnapshotTimer?.Dispose();
                _reconciliationTimer?.Dispose();

                _orderQueue = null;
                _processedExecutions?.Clear();
                _fastMarketCopiedOrders?.Clear();
                _pendingWorkingOrderMutations.Clear();
                while (_workingOrderMutationQueue.TryDequeue(out _))
                {
                }
                // Each follower gate is disposed before the map is cleared.
                foreach (var gate in _followerOrderMutationGates.Values)
                    gate.Dispose();
                _followerOrderMutationGates.Clear();
                _lastMasterSignedPositions?.Clear();
                _lastMasterSignedPositionUtc?.Clear();
                _followerStates?.Clear();

                _followerConnections?.Clear();

                Log("Disposed", LogLevel.Info);
            }
        }
        
        /// <summary>
        /// Event handler for master order changes
        /// </summary>
        private void OnMasterOrdersChanged(object sender, GalteVan.Core.Classes.OrderChangeEventArgs e)
        {
            // Order events are ignored unless the engine is both running and enabled.
            if (!_isRunning || !_config.IsEnabled)
                return;

            // Position mode ignores order events entirely; OnMasterPositionsChanged drives that
            // mode.
            if (_config.Mode == CopyMode.Position || e?.Orders == null)
                return;

            try
            {
                // Routing per copy mode. Execution copies fills, copies newly added protective
                // working orders and mirrors changes to them, and mirrors protective children that
                // reach a final state. FastMarket hands every update to
                // ProcessFastMarketOrderUpdate. Order copies added orders and mirrors all other
                // change actions.
                foreach (var order in e.Orders)
                {
                    if (_config.Mode == CopyMode.Execution)
                    {
                        if (order.OrderState == OrderState.Filled)
                        {
                            ProcessOrder(order, fillOnly: true);
                        }
                        else if (ShouldMirrorProtectiveWorkingOrder(order))
                        {
                            if (e.ChangeAction == OrderChangeAction.Add)
                                ProcessOrder(order, fillOnly: false);
                            else
                                MirrorWorkingOrderChange(order, e.ChangeAction);
                        }
                        else if (IsProtectiveChildOrder(order) && IsFinalOrderState(order.OrderState))
                        {
                            MirrorWorkingOrderChange(order, e.ChangeAction);
                        }
                    }
                    else if (_config.Mode == CopyMode.FastMarket)
                    {
                        ProcessFastMarketOrderUpdate(order, e.ChangeAction);
                    }
                    else if (_config.Mode == CopyMode.Order && e.ChangeAction == OrderChangeAction.Add)
                    {
                        ProcessOrder(order, fillOnly: false);
                    }
                    else if (_config.Mode == CopyMode.Order)
                    {
                        MirrorWorkingOrderChange(order, e.ChangeAction);
                    }
                }
            }
            catch (Exception ex)
            {
                // The try wraps the whole loop, so an exception on one order skips the remaining
                // orders in the same event.
                Log($"Error processing master order update: {ex.Message}", LogLevel.Error);
                LogController.Print(ex.ToString(), force: true);
            }
        }
        
        /// <summary>
        /// Event handler for master position changes
        /// </summary>
        private void OnMasterPositionsChanged(object sender, GalteVan.Core.Classes.PositionChangeEventArgs e)
        {
            // In every mode, while running, the master positions are recorded and snapshots
            // refreshed; only Position mode goes on to a full sync.
            if (!_isRunning || !_config.IsEnabled)
                return;

            RememberMasterPositions();
            RefreshAccountSnapshots(null);

            if (_config.Mode != CopyMode.Position)
                return;

            try
            {
                // Position changes trigger full synchronization in position sync mode.
                SyncAllPositions();
            }
            catch (Exception ex)
            {
                Log($"Error processing master position update: {ex.Message}", LogLevel.Error);
                LogController.Print(ex.ToString(), force: true);
            }
        }

        /// <summary>
        /// Refreshes snapshots only for balance and PnL properties, or for a null or empty name,
        /// which by PropertyChanged convention means all properties changed.
        /// </summary>
        private void OnTrackedAccountPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!_isInitialized)
                return;

            string propertyName = e?.PropertyName;
            if (string.IsNullOrWhiteSpace(propertyName)
                || propertyName == nameof(Account.Realized)
                || propertyName == nameof(Account.Unrealized)
                || propertyName == nameof(Account.TotalPnL)
                || propertyName == nameof(Account.StartingCapital)
                || propertyName == nameof(Account.ExternalAvailableBalance)
                || propertyName == nameof(Account.ExternalAccountCurrency)
                || propertyName == nameof(Account.Equity)
                || propertyName == nameof(Account.BalanceDisplay))
            {
                RefreshAccountSnapshots(null);
            }
        }
        
        /// <summary>
        /// Processes a master order and adds it to the queue
        /// </summary>
        private bool ProcessOrder(Order order, bool fillOnly, bool allowPreFillCloseIntent = false)
        {
            // Returns true only when a CopyOrder was enqueued; every skip path returns false.
            if (order?.Instrument == null) return false;

            // The symbol falls back from Symbol to LocalSymbol to DpId; an all-blank result is
            // skipped without recording statistics.
            string symbol = order.Instrument.Symbol ?? order.Instrument.LocalSymbol ?? order.Instrument.DpId;
            if (string.IsNullOrWhiteSpace(symbol))
                return false;

            string sourceOrderId = ResolveSourceOrderId(order);
            string sourceCopyKey = BuildSourceCopyKey(order, fillOnly, sourceOrderId);
            // The key is recorded before the instrument, type and quantity filters run, so an
            // order rejected below is still treated as a duplicate under the same key on later
            // events.
            if (!_processedExecutions.TryAdd(sourceCopyKey, DateTime.Now))
            {
                if (_config.EnableDetailedLogging)
                    Log($"Skipping duplicate source order: {sourceCopyKey}", LogLevel.Info);
                return false;
            }
             
            if (!_config.IsInstrumentAllowed(symbol))
            {
                _statistics.RecordSkippedCopy($"Instrument {symbol} not allowed");
                if (_config.EnableDetailedLogging)
                {
                    Log($"Skipping instrument: {symbol}", LogLevel.Info);
                }
                return false;
            }
            
            if (!IsOrderTypeAllowed(order.OrderType))
            {
                _statistics.RecordSkippedCopy($"Order type {order.OrderType} not allowed");
                if (_config.EnableDetailedLogging)
                {
                    Log($"Skipping order type: {order.OrderType}", LogLevel.Info);
                }
                return false;
            }

            // The master quantity is scaled by CalculateQuantity; a result of zero or less is
            // recorded as a skipped copy.
            double quantity = CalculateQuantity(order.Quantity);
            if (quantity <= 0)
            {
                _statistics.RecordSkippedCopy($"Quantity {quantity} is not tradable");
                if (_config.EnableDetailedLogging)
                {
                    Log($"Skipping non-positive quantity: {quantity}", LogLevel.Info);
                }
                return false;
            }

            double referencePrice = ResolveOrderReferencePrice(order, symbol);
            // An explicit RequestedNotional on the order takes precedence; otherwise the notional
            // is computed from the scaled quantity and the reference price.
            double sourceNotional = order.RequestedNotional > 0
                ? order.RequestedNotional
                : CalculateNotional(quantity, order.Instrument, referencePrice);
            bool isProtectiveChild = IsProtectiveChildOrder(order);
            // A protective child's fill is skipped when its follower counterpart is already
            // mirrored.
            if (fillOnly && isProtectiveChild && HasMirroredFollowerOrder(sourceOrderId))
            {
                if (_config.EnableDetailedLogging)
                {
                    Log(
                        $"Skipping copied protective fill for {symbol}: follower OCO child was already mirrored",
                        LogLevel.Info);
                }
                return false;
            }

            var sourceAction = ResolveSourceOrderAction(order, fillOnly, symbol);
            bool closeFollowerPosition = isProtectiveChild
                || ShouldCloseFollowerPosition(order, symbol, sourceAction);
            // Close intent for a working (non-fill) order applies only when the caller allows it,
            // the order is a market order, and it closes a position. Fills use
            // closeFollowerPosition directly. For example, fillOnly=false with
            // allowPreFillCloseIntent=false never applies close intent, even to a closing order.
            bool preFillCloseIntent = allowPreFillCloseIntent
                && order.OrderType == OrderType.Market
                && closeFollowerPosition;
            bool applyCloseIntent = fillOnly
                ? closeFollowerPosition
                : preFillCloseIntent;
            var followerAction = ResolveCopyOrderAction(sourceAction, applyCloseIntent);

            // Logged whenever close intent is applied and the caller allowed pre-fill intent,
            // which also covers fills made with that flag.
            if (applyCloseIntent && allowPreFillCloseIntent)
            {
                Log(
                    $"Fast close-only copy detected for {symbol}: {sourceAction}. Follower quantity will be capped to the matching open position and skipped if flat.",
                    LogLevel.Info);
            }

            // Create copy order
            var copyOrder = new CopyOrder(
                _config.MasterAccountName,
                sourceOrderId,
                symbol,
                symbol,
                followerAction,
                fillOnly ? OrderType.Market : order.OrderType,
                quantity)
            {
                Instrument = order.Instrument,
                SourceExecutionId = fillOnly ? sourceCopyKey : null,
                SourceOperationKey = sourceCopyKey,
                FilledPrice = order.FillPrice > 0 ? order.FillPrice : null,
                FilledTime = order.OrderFillDate,
                SourceNotional = sourceNotional > 0 ? sourceNotional : null,
                SourceLeverage = Math.Max(1, order.Leverage),
                CloseFollowerPosition = applyCloseIntent,
                IsProtectiveChild = isProtectiveChild,
                LimitPrice = order.LimitPrice > 0 ? order.LimitPrice : null,
                StopPrice = order.StopPrice > 0 ? order.StopPrice : null,
                Oco = order.Oco,
                SignalName = order.Name,
                Comment = order.Comment,
                TimeInForce = order.TimeInForce,
                ProviderScopeKey = order.ProviderScopeKey,
                ProviderPositionKey = order.ProviderPositionKey,
                ProviderPositionSide = order.ProviderPositionSide,
                SourceMarginMode = ResolveSourceMarginMode(order),
                SourceSettlementCurrency = ResolveSourceSettlementCurrency(order),
                ProtectiveOrderGroupId = order.ProtectiveOrderGroupId,
                NativeBracketTargetTiers = CloneBracketTiers(order.NativeBracketTargetTiers),
                NativeBracketStopTiers = CloneBracketTiers(order.NativeBracketStopTiers),
                TargetAccounts = _followerAccounts.Select(FormatAccountSelectionName).ToArray()
            };
            
            // Enqueue for processing
            _orderQueue.Enqueue(copyOrder);
            
            // Once enqueued, the order is taken by the processing task started in Start.
            if (_config.EnableDetailedLogging)
            {
                Log($"Queued: {copyOrder.Action} {copyOrder.Quantity}x {copyOrder.Symbol}", LogLevel.Info);
            }

            return true;
        }
    }
}
