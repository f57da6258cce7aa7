/*
 * Serializes all strategy executions and code-maintenance operations through one process-wide
 * gate, so at most one ActiveRun holds the runtime at a time. TryStart grants a lease at once or
 * returns the busy snapshot. AcquireMaintenanceAsync first marks maintenance as pending, which
 * blocks new starts, then waits for the current run's Completion and takes the slot. A run moves
 * from Running to CancelRequested (StopAsync), then Draining (MarkDraining), then a terminal state
 * in Complete, which frees the slot, records LastTerminal and releases waiters. An idle
 * TaskCompletionSource is replaced when the runtime becomes busy and completed when it is free
 * again, which is what backs WaitForIdleAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.Controllers;

/// <summary>
/// CompileMaintenance is rejected by TryStart; only AcquireMaintenanceAsync creates runs with that
/// mode.
/// </summary>
public enum StrategyRunMode
{
    Live,
    Backtest,
    Forward,
    AnalyseOnly,
    Sensor,
    CompileMaintenance,
    Optimizer
}

/// <summary>
/// ActiveRun always starts as Running; Waiting appears only in the placeholder snapshot for pending
/// maintenance.
/// </summary>
public enum StrategyRunState
{
    Waiting,
    Running,
    CancelRequested,
    Draining,
    Stopped,
    Failed,
    Superseded
}

/// <summary>
/// An immutable view handed to callers; the token lets holders watch for the cancel issued by
/// StopAsync.
/// </summary>
public sealed record StrategyRunSnapshot(
    long RunId,
    StrategyRunMode Mode,
    string DisplayName,
    StrategyRunState State,
    CancellationToken CancellationToken);

/// <summary>
/// Shared ownership contract for all strategy execution variants. Only one run or maintenance
/// operation holds the strategy runtime at a time.
/// </summary>
public sealed class StrategyRunCoordinator
{
    /// <summary>
    /// Guards every field below; events and task completions are raised after leaving it, so
    /// subscriber code never runs under the lock.
    /// </summary>
    private readonly object _gate = new object();
    private ActiveRun _active;
    /// <summary>
    /// True from a maintenance request until that maintenance run completes or acquiring it fails;
    /// it blocks TryStart even while _active is null.
    /// </summary>
    private bool _maintenancePending;
    /// <summary>
    /// Starts completed, so WaitForIdleAsync returns at once before any run exists.
    /// </summary>
    private TaskCompletionSource<object> _idleCompletion = CreateCompletedCompletion();
    /// <summary>
    /// The first run gets id 1, so the id 0 in the pending-maintenance snapshot never clashes with
    /// a real run.
    /// </summary>
    private long _nextRunId;
    private StrategyRunSnapshot _lastTerminal;

    public static StrategyRunCoordinator Instance { get; } = new StrategyRunCoordinator();

    public event EventHandler StateChanged;

    public StrategyRunSnapshot Current
    {
        get
        {
            lock (_gate)
            {
                return CreateCurrentSnapshotLocked();
            }
        }
    }

    public bool IsAvailable
    {
        get
        {
            lock (_gate)
            {
                return _active == null && !_maintenancePending;
            }
        }
    }

    public StrategyRunSnapshot LastTerminal
    {
        get
        {
            lock (_gate)
            {
                return _lastTerminal;
            }
        }
    }

    public Task WaitForIdleAsync(CancellationToken cancellationToken = default)
    {
        Task completion;
        lock (_gate)
        {
            completion = _idleCompletion.Task;
        }

        // The idle task is captured under the lock; if a run starts later, a new source is
        // created, so this waiter still finishes. Cancelling the token cancels only the wait.
        return cancellationToken.CanBeCanceled ? completion.WaitAsync(cancellationToken) : completion;
    }

    public bool TryStart(object ownerToken, StrategyRunMode mode, string displayName, out StrategyRunLease lease, out StrategyRunSnapshot busyRun)
    {
        ArgumentNullException.ThrowIfNull(ownerToken);
        if (mode == StrategyRunMode.CompileMaintenance)
        {
            throw new ArgumentOutOfRangeException(nameof(mode), "Use AcquireMaintenanceAsync for maintenance.");
        }

        lock (_gate)
        {
            // Reports whoever holds the slot, whether an active run or pending maintenance,
            // instead of waiting.
            if (_active != null || _maintenancePending)
            {
                lease = null;
                busyRun = CreateCurrentSnapshotLocked();
                return false;
            }

            _active = new ActiveRun(Interlocked.Increment(ref _nextRunId), ownerToken, mode, displayName);
            // Replaces the completed idle source, so waiters that arrive now block until the
            // runtime is free again.
            EnsureBusyCompletionLocked();
            lease = new StrategyRunLease(this, _active);
            busyRun = null;
        }

        RaiseStateChanged();
        return true;
    }

    public async Task<StrategyRunLease> AcquireMaintenanceAsync(object ownerToken, string displayName, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(ownerToken);

        Task drainCompletion;
        lock (_gate)
        {
            // Only one maintenance request may be pending; a second caller gets an exception
            // rather than being queued.
            if (_maintenancePending)
            {
                throw new InvalidOperationException("A strategy runtime maintenance operation is already pending.");
            }

            // Set before waiting, so no new run can start while the current one drains.
            _maintenancePending = true;
            EnsureBusyCompletionLocked();
            // With nothing active, the wait below finishes at once.
            drainCompletion = _active?.Completion.Task ?? Task.CompletedTask;
        }
        RaiseStateChanged();

        try
        {
            // Cancellation or a failed check below goes to the catch, which clears the pending
            // flag.
            await drainCompletion.WaitAsync(cancellationToken).ConfigureAwait(false);
            StrategyRunLease lease;
            lock (_gate)
            {
                if (_active != null)
                {
                    throw new InvalidOperationException("The strategy runtime did not drain before maintenance.");
                }

                // _maintenancePending stays true while this run is held and is cleared in
                // Complete.
                _active = new ActiveRun(
                    Interlocked.Increment(ref _nextRunId),
                    ownerToken,
                    StrategyRunMode.CompileMaintenance,
                    displayName);
                lease = new StrategyRunLease(this, _active);
            }
            RaiseStateChanged();
            return lease;
        }
        catch
        {
            lock (_gate)
            {
                // Frees the runtime again and releases idle waiters when no run is active.
                _maintenancePending = false;
                CompleteIdleIfAvailableLocked();
            }
            RaiseStateChanged();
            throw;
        }
    }

    public Task StopAsync(object ownerToken)
    {
        ArgumentNullException.ThrowIfNull(ownerToken);
        ActiveRun run;
        lock (_gate)
        {
            run = _active;
            // The owner is compared by reference; any other caller gets a completed task and the
            // run is left alone.
            if (run == null || run.OwnerToken != ownerToken)
            {
                return Task.CompletedTask;
            }

            if (run.State == StrategyRunState.Running)
            {
                // Only Running becomes CancelRequested; a Draining run keeps its state, but its
                // token is still cancelled.
                run.State = StrategyRunState.CancelRequested;
            }
        }

        try
        {
            // Cancel runs outside the lock, so token callbacks cannot re-enter _gate while it is
            // held.
            run.CancellationTokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        RaiseStateChanged();
        // This task finishes when Complete is called for this run.
        return run.Completion.Task;
    }

    internal void MarkDraining(ActiveRun run)
    {
        var changed = false;
        lock (_gate)
        {
            // A run that no longer holds the slot is ignored, as is one already Draining or
            // finished.
            if (ReferenceEquals(_active, run) && run.State is StrategyRunState.Running or StrategyRunState.CancelRequested)
            {
                run.State = StrategyRunState.Draining;
                changed = true;
            }
        }

        if (changed)
        {
            RaiseStateChanged();
        }
    }

    internal void Complete(ActiveRun run, StrategyRunState terminalState)
    {
        if (terminalState is not (StrategyRunState.Stopped or StrategyRunState.Failed or StrategyRunState.Superseded))
        {
            // Only Stopped, Failed and Superseded are accepted as terminal states.
            throw new ArgumentOutOfRangeException(nameof(terminalState));
        }

        var changed = false;
        lock (_gate)
        {
            // A stale or repeated call returns here without touching state or setting that run's
            // Completion.
            if (!ReferenceEquals(_active, run))
            {
                return;
            }

            run.State = terminalState;
            _lastTerminal = run.Snapshot();
            _active = null;
            if (run.Mode == StrategyRunMode.CompileMaintenance)
            {
                _maintenancePending = false;
            }
            CompleteIdleIfAvailableLocked();
            changed = true;
        }

        // Completion is set outside the lock; because of RunContinuationsAsynchronously, waiters
        // in StopAsync or AcquireMaintenanceAsync resume on other threads.
        run.Completion.TrySetResult(null);
        if (changed)
        {
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Callers must hold _gate. With no active run and maintenance pending, it reports RunId 0 in
    /// the Waiting state.
    /// </summary>
    private StrategyRunSnapshot CreateCurrentSnapshotLocked()
    {
        if (_active != null)
        {
            return _active.Snapshot();
        }

        return _maintenancePending
            ? new StrategyRunSnapshot(0, StrategyRunMode.CompileMaintenance, "Updating strategy code", StrategyRunState.Waiting, CancellationToken.None)
            : null;
    }

    private void RaiseStateChanged()
    {
        var handlers = StateChanged;
        if (handlers == null)
        {
            return;
        }

        // Each subscriber is called separately, so one that throws does not skip the rest; the
        // error goes to the debug log.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((EventHandler)handler)(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                LogController.PrintDebug("Strategy run state subscriber failed: " + ex.Message);
            }
        }
    }

    private void EnsureBusyCompletionLocked()
    {
        // A source that is still pending is kept, so existing waiters and new ones share it.
        if (_idleCompletion.Task.IsCompleted)
        {
            _idleCompletion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private void CompleteIdleIfAvailableLocked()
    {
        // Both conditions are needed: when the run that maintenance waits for completes, pending
        // stays true, so idle waiters stay blocked until the maintenance run also completes.
        if (_active == null && !_maintenancePending)
        {
            _idleCompletion.TrySetResult(null);
        }
    }

    private static TaskCompletionSource<object> CreateCompletedCompletion()
    {
        var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        completion.SetResult(null);
        return completion;
    }

    internal sealed class ActiveRun
    {
        public ActiveRun(long runId, object ownerToken, StrategyRunMode mode, string displayName)
        {
            RunId = runId;
            OwnerToken = ownerToken;
            Mode = mode;
            // A blank name falls back to the mode name, for example "Backtest".
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? mode.ToString() : displayName;
            CancellationTokenSource = new CancellationTokenSource();
            Completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            State = StrategyRunState.Running;
        }

        public long RunId { get; }
        public object OwnerToken { get; }
        public StrategyRunMode Mode { get; }
        public string DisplayName { get; }
        public CancellationTokenSource CancellationTokenSource { get; }
        public TaskCompletionSource<object> Completion { get; }
        public StrategyRunState State { get; set; }

        public StrategyRunSnapshot Snapshot()
        {
            return new StrategyRunSnapshot(RunId, Mode, DisplayName, State, CancellationTokenSource.Token);
        }
    }
}
