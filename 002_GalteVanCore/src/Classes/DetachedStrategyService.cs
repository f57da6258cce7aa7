using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.Classes
{
    /// <summary>
    /// Keeps enabled strategies alive after their source chart window closes.
    /// </summary>
    public sealed class DetachedStrategyService
    {
        private static readonly Lazy<DetachedStrategyService> _instance =
            new Lazy<DetachedStrategyService>(() => new DetachedStrategyService());

        private readonly object _lock = new object();
        private readonly List<DetachedRun> _runs = new List<DetachedRun>();
        private bool _sessionCollectionSubscribed;

        private DetachedStrategyService()
        {
        }

        public static DetachedStrategyService Instance => _instance.Value;

        /// <summary>
        /// Returns false when an argument is missing or no live request can be built, and true when
        /// the strategy is running detached.
        /// </summary>
        public bool Adopt(
            DataCalcContext context,
            StrategyBase strategy,
            IConnection connection,
            List<DataSeriesParams> parameters)
        {
            if (context == null || strategy == null || connection?.Client == null ||
                parameters == null || parameters.Count == 0)
                return false;

            lock (_lock)
            {
                // Adopting the same strategy instance again is a no-op that reports success.
                if (_runs.Any(c => ReferenceEquals(c.Strategy, strategy)))
                    return true;

                DetachedRun run = new DetachedRun
                {
                    Context = context,
                    Strategy = strategy,
                    Connection = connection,
                    Cts = new CancellationTokenSource()
                };
                // The handlers close over this run, and the same delegate instances are stored so
                // DisposeRun can unsubscribe exactly what was subscribed. Each series (0 the main
                // one, n extra series n, in the order of parameters) has its own callback.
                run.OverflowHandler = (_, args) => OnLiveDataOverflow(run, args);
                context.LiveDataResyncRequired += run.OverflowHandler;

                for (int series = 0; series < parameters.Count; series++)
                {
                    IRequest request = context.GetLiveRequest(parameters[series]);
                    int index = series;
                    if (request != null) run.LiveRequests.Add((request, (_, ticks) => OnLiveTicks(run, ticks, index)));
                }

                if (run.LiveRequests.Count == 0)
                    return false;

                run.EnabledHandler = (_, e) => OnStrategyPropertyChanged(run, e);
                strategy.PropertyChanged += run.EnabledHandler;
                _runs.Add(run);
                Follow(context);

                // The session collection is subscribed once, on the first successful adoption.
                if (!_sessionCollectionSubscribed)
                {
                    Session.Instance.Strategies.CollectionChanged += Strategies_CollectionChanged;
                    _sessionCollectionSubscribed = true;
                }

                return true;
            }
        }

        private void OnLiveDataOverflow(DetachedRun run, LiveDataResyncRequiredEventArgs args)
        {
            LogController.Print(
                "Detached strategy stopped because its live-data backlog exceeded the safe limit: " +
                run.Strategy?.Name + ".", true);
            LogController.PrintDebug(
                $"[RESOURCE] detached backlog overflow strategy={run.Strategy?.Name}; " +
                $"pendingTicks={args.PendingTickCount}; pendingBatches={args.PendingBatchCount}; " +
                $"rejectedTicks={args.RejectedTickCount}; reason={args.Reason}");
            // Setting Enabled to false raises PropertyChanged, so OnStrategyPropertyChanged
            // unsubscribes the feed and cancels tick processing.
            if (run.Strategy != null)
                run.Strategy.Enabled = false;
        }

        private void Strategies_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Reset supplies no OldItems, so every run is released.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                ReleaseAll();
                return;
            }

            if (e.OldItems == null) return;
            foreach (StrategyBase strategy in e.OldItems.OfType<StrategyBase>())
                Release(strategy);
        }

        public void Release(StrategyBase strategy)
        {
            if (strategy == null) return;
            DetachedRun run;
            bool last;
            // The run is removed under the lock, but disposal runs outside it so unsubscription
            // and Destroy do not hold _lock. A context that other strategies still share goes on.
            lock (_lock)
            {
                run = _runs.FirstOrDefault(candidate => ReferenceEquals(candidate.Strategy, strategy));
                if (run == null) return;
                _runs.Remove(run);
                Follow(run.Context);
                last = !_runs.Any(candidate => ReferenceEquals(candidate.Context, run.Context));
            }
            DisposeRun(run, last);
        }

        public void ReleaseAll()
        {
            List<DetachedRun> runs;
            lock (_lock)
            {
                // A snapshot is taken so the runs can be disposed after the lock is released.
                runs = _runs.ToList();
                _runs.Clear();
            }
            foreach (DetachedRun run in runs) DisposeRun(run, true);
        }

        private static void DisposeRun(DetachedRun run, bool lastOfContext)
        {
            foreach (var (request, callback) in run.LiveRequests)
            {
                // A failing unsubscribe is ignored so the remaining requests, handlers and context
                // are still released.
                try { run.Connection?.Client?.UnSubscribeFromLive(request, callback); }
                catch { }
            }

            if (run.Strategy != null && run.EnabledHandler != null)
                run.Strategy.PropertyChanged -= run.EnabledHandler;
            if (run.Context != null && run.OverflowHandler != null)
                run.Context.LiveDataResyncRequired -= run.OverflowHandler;

            // Teardown runs in this order: unsubscribe first so no new ticks arrive, then cancel
            // running processing, then destroy the context, or take the strategy off it when other
            // strategies still share it.
            run.Cts?.Cancel();
            run.Cts?.Dispose();
            run.Cts = null;

            if (lastOfContext)
                run.Context?.Destroy();
            else
                run.Context?.RemoveScript(run.Strategy);
        }

        /// <summary>
        /// The strategies of one chart share its context, which follows the live data once: through
        /// the first of its runs whose strategy is enabled (the context skips disabled strategies).
        /// The new holder subscribes before the old one unsubscribes, so a stream both use stays
        /// open. Called under _lock after a run of the context was added, removed, enabled or disabled.
        /// </summary>
        private void Follow(DataCalcContext context)
        {
            DetachedRun holder = _runs.FirstOrDefault(c => ReferenceEquals(c.Context, context) && c.Strategy.Enabled);
            DetachedRun held = _runs.FirstOrDefault(c => ReferenceEquals(c.Context, context) && c.Subscribed);
            if (ReferenceEquals(holder, held))
                return;

            if (holder != null)
            {
                foreach (var (request, callback) in holder.LiveRequests)
                    holder.Connection.Client.SubscribeToLive(request, callback);
                holder.Subscribed = true;
            }

            if (held != null)
            {
                foreach (var (request, callback) in held.LiveRequests)
                    held.Connection.Client.UnSubscribeFromLive(request, callback);
                held.Subscribed = false;
            }
        }

        private void OnLiveTicks(DetachedRun run, IEnumerable<ICandle> ticks, int series)
        {
            try
            {
                // Ticks that arrive after cancellation are discarded.
                if (run.Cts.IsCancellationRequested || ticks == null)
                    return;
                // Null ticks are dropped, and the sequence is materialized before it is handed to
                // the context.
                run.Context.AddLiveTicks(ticks.Where(tick => tick != null).ToArray(), series);
                EnsureTickProcessing(run);
            }
            catch (Exception e)
            {
                LogController.PrintDebug("[DETACHED] Live tick processing failed for " +
                                         run.Strategy?.Name + ": " + e.Message);
            }
        }

        private static void EnsureTickProcessing(DetachedRun run)
        {
            Task currentTask = run.TickTask;
            if (currentTask != null && !currentTask.IsCompleted)
                return;
            // The unlocked check is the fast path. The recheck under TickLock ensures at most one
            // ProcessTicks task per run, even when tick callbacks race.
            lock (run.TickLock)
            {
                currentTask = run.TickTask;
                if (currentTask != null && !currentTask.IsCompleted)
                    return;
                run.TickTask = run.Context.ProcessTicks(run.Cts.Token);
            }
        }

        private void OnStrategyPropertyChanged(DetachedRun run, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Enabled")
                return;

            if (run.Strategy.Enabled)
            {
                lock (_lock)
                {
                    // A cancelled token source cannot be reset, so a fresh one is created before
                    // processing restarts.
                    if (run.Cts == null || run.Cts.IsCancellationRequested)
                    {
                        run.Cts?.Dispose();
                        run.Cts = new CancellationTokenSource();
                    }

                    // The context is subscribed again unless another of its strategies holds it.
                    Follow(run.Context);
                }

                // Any earlier processing task was cancelled on disable, so processing is started
                // again.
                EnsureTickProcessing(run);
                LogController.Print(
                    "Detached strategy live feed restored: Name: " + run.Strategy.Name +
                    "; LocalId: " + run.Strategy.LocalId, true);
                return;
            }

            // Disabling keeps the run in _runs so that re-enabling can restore the same live
            // requests; an enabled strategy of the same context takes the subscription over.
            lock (_lock)
            {
                Follow(run.Context);

                run.Cts?.Cancel();
                run.Cts?.Dispose();
                run.Cts = null;
            }

            LogController.Print(
                "Detached strategy live feed released: Name: " + run.Strategy.Name +
                "; LocalId: " + run.Strategy.LocalId, true);
        }

        /// <summary>
        /// Per-strategy state: the live subscriptions, event handlers, and tick-processing task for
        /// one detached strategy.
        /// </summary>
        private sealed class DetachedRun
        {
            public DataCalcContext Context;
            public IConnection Connection;
            public CancellationTokenSource Cts;
            public System.ComponentModel.PropertyChangedEventHandler EnabledHandler;
            public System.EventHandler<LiveDataResyncRequiredEventArgs> OverflowHandler;
            public StrategyBase Strategy;
            public Task TickTask;
            public bool Subscribed;
            public readonly object TickLock = new object();
            public List<(IRequest Request, Action<string, IEnumerable<ICandle>> Callback)> LiveRequests { get; } =
                new List<(IRequest, Action<string, IEnumerable<ICandle>>)>();
        }
    }
}
