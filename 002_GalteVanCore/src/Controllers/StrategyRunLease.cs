using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.Controllers
{
    /// <summary>
    /// Owns the active-run slot from a coordinator.BeginXRequest() call site to
    /// the matching coordinator.CompleteXRequest(). Holding a lease:
    ///
    ///   - Reserves the run slot atomically at construction (BeginXRequest
    ///     transitions the coordinator out of Idle into the matching
    ///     Requesting*Start state) or never at all (factory declined because
    ///     the requested mode was already busy).
    ///   - Releases the slot exactly once via <see cref="Complete"/>, or via
    ///     <see cref="Dispose"/> if the lease leaks out of a using/finally
    ///     block.
    ///   - Exposes the run's <see cref="CancellationToken"/> for the worker
    ///     code.
    ///   - Resolves <see cref="Completion"/> when the coordinator finalizes
    ///     the run, so awaiters do not have to track their own TCS.
    /// </summary>
    public sealed class StrategyRunLease : IDisposable
    {
        // Coordinator + ActiveRun are cleared atomically by Complete().
        private StrategyRunCoordinator _coordinator;
        private StrategyRunCoordinator.ActiveRun _run;

        internal StrategyRunLease(StrategyRunCoordinator coordinator, StrategyRunCoordinator.ActiveRun run)
        {
            _coordinator = coordinator;
            _run = run;
        }

        /// <summary>
        /// Null once the lease has been completed.
        /// </summary>
        public StrategyRunSnapshot Snapshot => _run?.Snapshot();

        /// <summary>
        /// Returns 0 once the lease has been completed.
        /// </summary>
        public long RunId => _run?.RunId ?? 0;

        /// <summary>
        /// After completion this still reports Optimizer, so it cannot tell whether a run is held.
        /// </summary>
        public StrategyRunMode Mode => _run?.Mode ?? StrategyRunMode.Optimizer;

        public string DisplayName => _run?.DisplayName ?? string.Empty;

        /// <summary>
        /// The run's cancellation source; null once the lease has been
        /// completed.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource => _run?.CancellationTokenSource;

        /// <summary>
        /// Convenience: token from the run's CancellationTokenSource. Becomes
        /// canceled after the coordinator has been asked to cancel the run.
        /// </summary>
        public CancellationToken CancellationToken => CancellationTokenSource?.Token ?? CancellationToken.None;

        /// <summary>
        /// Resolves when the coordinator finalizes the run. Use this to wait
        /// for the run to fully finish without taking ownership of the CTS.
        /// </summary>
        public Task Completion => _run?.Completion.Task ?? Task.CompletedTask;

        /// <summary>
        /// Move the run from Requesting* into Draining so external observers
        /// (status flyouts, focus indicators, deferred UI prompts) stop
        /// reporting it as a starting run. The lease is still valid until
        /// Complete() is called.
        /// </summary>
        public void MarkDraining()
        {
            // Both fields are read into locals so that a Complete() on another thread, clearing
            // them between the check and the call, cannot hand a null to the coordinator.
            var coordinator = _coordinator;
            var run = _run;
            if (coordinator != null && run != null)
            {
                coordinator.MarkDraining(run);
            }
        }

        /// <summary>
        /// Release the active-run slot. Idempotent — calling Complete() twice,
        /// or Dispose() after it, is safe.
        /// </summary>
        public void Complete(StrategyRunState terminalState = StrategyRunState.Stopped)
        {
            // Each field is swapped to null, so a repeated Complete() or Dispose() finds null and
            // returns without releasing the slot a second time.
            var run = Interlocked.Exchange(ref _run, null);
            if (run == null)
            {
                return; // already completed (or Dispose()'d again)
            }

            var coordinator = Interlocked.Exchange(ref _coordinator, null);
            if (coordinator == null)
            {
                return; // already completed (or Dispose()'d again)
            }

            coordinator.Complete(run, terminalState);
            // The source is disposed only after coordinator.Complete() returns, so it still exists
            // while the coordinator finalizes the run. From here on the lease properties fall back
            // to null, CancellationToken.None or a completed task.
            run.CancellationTokenSource.Dispose();
        }

        public void Dispose()
        {
            // Treat leaking the lease as a graceful completion of the work
            // (not as a cancellation). Callers that want Canceled run state
            // should call Complete(StrategyRunState.Canceled) explicitly
            // before disposal.
            Complete(StrategyRunState.Stopped);
        }
    }
}
