using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.DataProviders.DxFeed;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Playback;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// Runs scripts over the bars of one data series (and the extra series they ask for). Calculate
    /// takes every script through the loaded history (State Historical); live ticks then go in
    /// through AddLiveTicks and ProcessTicks, which build the bars and run the scripts in real time.
    /// Scripts run in an order where an indicator a script makes runs before that script, so a
    /// script reads its indicators' values of the current bar. An indicator made while the context
    /// is calculating first catches up with the bars already done.
    /// </summary>
    public class DataCalcContext
    {
        private readonly List<ScriptBase> _scripts = new List<ScriptBase>();
        private readonly List<IndicatorBase> _indicatorCache = new List<IndicatorBase>();
        private readonly Stack<ScriptBase> _running = new Stack<ScriptBase>();
        private readonly ConcurrentQueue<(int Series, ICandle[] Ticks)> _pendingTicks = new ConcurrentQueue<(int, ICandle[])>();
        private readonly object _processLock = new object();
        private readonly BarTypeProcessor _processor;
        private readonly Dictionary<ObservableCollection<ICandle>, (DateTime Start, double Before)> _snapshotKlines = new Dictionary<ObservableCollection<ICandle>, (DateTime Start, double Before)>();
        private readonly HashSet<ICandle> _replayedBars = new HashSet<ICandle>();
        private readonly Dictionary<ObservableCollection<ICandle>, DateTime> _loadedAt = new Dictionary<ObservableCollection<ICandle>, DateTime>();
        private readonly ConcurrentDictionary<int, (DateTime Time, bool Replayed)> _lastTrades = new ConcurrentDictionary<int, (DateTime, bool)>();
        private int _pendingTickCount;
        private int _rejectedTickCount;
        private int[] _extraNext = Array.Empty<int>();
        private bool _tradingStateReset;
        private int _calculatedBars;
        private bool _destroyed;

        public DataCalcContext(DataSeriesParams dataSeriesParams, IConnection connection = null)
        {
            DataSeriesParams = dataSeriesParams ?? throw new ArgumentNullException(nameof(dataSeriesParams));
            Connection = connection;
            Name = dataSeriesParams.DataSeriesName;
            _processor = new BarTypeProcessor(dataSeriesParams);
            CurrentBarsBySeries = new int[1];
        }

        public event EventHandler<LiveDataResyncRequiredEventArgs> LiveDataResyncRequired;

        /// <summary>
        /// Raised by Calculate with the index of each main bar before the scripts calculate it: the
        /// backtest fills the strategies' working orders on that bar.
        /// </summary>
        internal event Action<int> HistoricalBarOpening;

        /// <summary>
        /// A script asked the chart to redraw; the sender is the script (overlay-only when the
        /// argument says so).
        /// </summary>
        public event EventHandler<bool> ChartRefreshRequested;

        public string Name { get; set; }

        public DataSeriesParams DataSeriesParams { get; }

        public IConnection Connection { get; set; }

        public ObservableCollection<ICandle> Candles { get; private set; } = new ObservableCollection<ICandle>();

        public List<ExtraDataSeries> ExtraDataSeries { get; } = new List<ExtraDataSeries>();

        /// <summary>
        /// Bars done so far of the main series, the current one included (1 on the first bar).
        /// </summary>
        public int CurrentBar { get; internal set; }

        /// <summary>
        /// Bars done so far per series: [0] the main series, [n] extra series n.
        /// </summary>
        public int[] CurrentBarsBySeries { get; private set; }

        /// <summary>
        /// The series whose bar is being calculated: 0 the main series, n extra series n.
        /// </summary>
        public int BarsInProgress { get; internal set; }

        public State State { get; private set; } = State.Undefined;

        public double TickSize => BarBuilderContext.ResolveTickSize(DataSeriesParams);

        public DateTime? EvaluationStartDate { get; set; }

        public DateTime? EvaluationEndDate { get; set; }

        /// <summary>
        /// Strategies forget their orders and position on the first bar of the evaluation range.
        /// </summary>
        public bool ResetTradingStateAtEvaluationStart { get; set; }

        /// <summary>
        /// Strategies place no orders on bars outside the evaluation range.
        /// </summary>
        public bool RestrictStrategyToEvaluationRange { get; set; }

        /// <summary>
        /// Live ticks waiting for ProcessTicks beyond this many make the context give them up and
        /// raise LiveDataResyncRequired.
        /// </summary>
        public int MaxPendingTicks { get; set; } = 100000;

        public IReadOnlyList<ScriptBase> Scripts => _scripts;

        /// <summary>
        /// The context follows live data (a chart on a connection); false for a context that only
        /// calculates stored history.
        /// </summary>
        public bool AllowLive { get; set; } = true;

        /// <summary>
        /// A live tick has gone through ProcessTicks since the context went real time.
        /// </summary>
        public bool HasProcessedLiveTick { get; private set; }

        /// <summary>
        /// The newest bar of the main series (the one live ticks build); null before any bar.
        /// </summary>
        public ICandle LastCandle => Candles.Count > 0 ? Candles[Candles.Count - 1] : null;

        public int LastCandleIndex => Candles.Count - 1;

        /// <summary>
        /// Builds the main series from raw bars through its bar type; live ticks then go on from
        /// where the bar type's builder stopped.
        /// </summary>
        public void LoadCandles(IEnumerable<ICandle> rawCandles)
        {
            Candles = _processor.ProcessCandles(rawCandles ?? Array.Empty<ICandle>());
            _loadedAt[Candles] = new[] { DateTime.UtcNow, DataSeriesParams.PeriodEnd }.Min();
        }

        /// <summary>
        /// Adds an extra series (index ExtraDataSeries.Count after the call) built from raw bars.
        /// </summary>
        public ExtraDataSeries AddExtraDataSeries(DataSeriesParams dataSeriesParams, IEnumerable<ICandle> rawCandles)
        {
            var series = new ExtraDataSeries(dataSeriesParams);
            series.Candles = series.Processor.ProcessCandles(rawCandles ?? Array.Empty<ICandle>());
            _loadedAt[series.Candles] = new[] { DateTime.UtcNow, dataSeriesParams.PeriodEnd }.Min();
            ExtraDataSeries.Add(series);
            CurrentBarsBySeries = new int[ExtraDataSeries.Count + 1];
            return series;
        }

        /// <summary>
        /// Series a script asked for with AddDataSeries and that are not loaded yet.
        /// </summary>
        public List<DataSeriesParams> PendingDataSeries { get; } = new List<DataSeriesParams>();

        /// <summary>
        /// Loads each pending series from the context's connection (what the market-data store
        /// holds, then what the connection's client returns for the rest) and adds it as an extra
        /// series; on a playback connection from its history up to the replay moment, as a chart
        /// on it loads the main series, and the replay goes on from there. Called after the
        /// scripts are added and before Calculate.
        /// </summary>
        public async Task LoadPendingDataSeriesAsync(CancellationToken token = default)
        {
            foreach (var dataSeriesParams in PendingDataSeries.ToList())
            {
                var candles = Connection is PlaybackConnection playback
                    ? await playback.GetHistoricalData(playback.Client.GetHistoricalDataRequest(dataSeriesParams, dataSeriesParams.PeriodStart, dataSeriesParams.PeriodEnd)).ConfigureAwait(false)
                    : await new HistoricalDataManager(this).GetData(dataSeriesParams, token, true, false, true).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                AddExtraDataSeries(dataSeriesParams, candles.Select(Session.MapHistoricalCandle));
                PendingDataSeries.Remove(dataSeriesParams);
            }
        }

        internal void RequestDataSeries(DataSeriesParams dataSeriesParams)
        {
            if (!PendingDataSeries.Any(p => SameSeries(p, dataSeriesParams)) &&
                !ExtraDataSeries.Any(s => SameSeries(s.DataSeriesParams, dataSeriesParams)))
                PendingDataSeries.Add(dataSeriesParams);
        }

        /// <summary>
        /// Adds a top-level script (one the user put on the chart or started): it runs SetDefaults
        /// if it has not, then is configured and loaded, after the scripts already there.
        /// </summary>
        public void AddScript(ScriptBase script)
        {
            if (script == null)
                throw new ArgumentNullException(nameof(script));
            if (_scripts.Contains(script))
                return;

            script.SetDataCalcContext(this);
            _scripts.Add(script);
            if (script.State == State.Undefined)
                script.ChangeState();
            script.ChangeState();
        }

        public IEnumerable<T> GetIndicatorCache<T>() where T : IndicatorBase
        {
            return _indicatorCache.OfType<T>().Where(indicator => indicator.GetType() == typeof(T)).ToList();
        }

        /// <summary>
        /// Makes an indicator on input (the close prices when null) and runs its SetDefaults; the
        /// caller sets its settings and then calls ChangeState. It runs before the script that is
        /// running now. isTopLevel makes it a script of the chart rather than a helper.
        /// </summary>
        public T CreateIndicator<T>(ISeries<double> input, bool isTopLevel, ScriptOptions options) where T : IndicatorBase
        {
            var indicator = Activator.CreateInstance<T>();
            indicator.SetDataCalcContext(this);
            if (input != null)
                indicator.SetInput(input);

            var creator = _running.Count > 0 ? _running.Peek() : null;
            var index = creator == null || isTopLevel ? -1 : _scripts.IndexOf(creator);
            if (index >= 0)
                _scripts.Insert(index, indicator);
            else
                _scripts.Add(indicator);

            _indicatorCache.Add(indicator);
            indicator.SetParent(creator);
            indicator.ChangeState();
            return indicator;
        }

        /// <summary>
        /// Runs every script through the loaded bars (Historical; ClosedBarCount), extra-series bars
        /// in time order before the main bar they close with.
        /// </summary>
        public void Calculate()
        {
            lock (_processLock)
            {
                ResetCursor();
                State = State.Historical;
                foreach (var script in _scripts.ToList())
                    script.SetState(State.Historical);

                for (var index = 0; index < ClosedBarCount; index++)
                {
                    HistoricalBarOpening?.Invoke(index);
                    ProcessBar(_scripts, index, _extraNext);
                }
            }
        }

        /// <summary>
        /// The live-data request for a series of this context, from its connection's client; null
        /// without a connection.
        /// </summary>
        public IRequest GetLiveRequest(DataSeriesParams dataSeriesParams)
        {
            return Connection?.Client?.GetLiveDataRequest(dataSeriesParams ?? DataSeriesParams);
        }

        /// <summary>
        /// Queues live ticks of a series (0 the main series, n extra series n) for ProcessTicks.
        /// Past MaxPendingTicks waiting ticks the queue is given up and LiveDataResyncRequired is
        /// raised, as the data must be loaded again.
        /// </summary>
        public void AddLiveTicks(IEnumerable<ICandle> ticks, int series = 0)
        {
            if (_destroyed || ticks == null)
                return;

            var batch = ticks.Where(tick => tick != null).ToArray();
            if (batch.Length == 0)
                return;

            if (_pendingTickCount + batch.Length > MaxPendingTicks)
            {
                var pendingBatches = _pendingTicks.Count;
                var pendingTicks = _pendingTickCount;
                while (_pendingTicks.TryDequeue(out _))
                {
                }

                Interlocked.Exchange(ref _pendingTickCount, 0);
                var rejected = Interlocked.Add(ref _rejectedTickCount, pendingTicks + batch.Length);
                LiveDataResyncRequired?.Invoke(this, new LiveDataResyncRequiredEventArgs(
                    Name, pendingTicks, pendingBatches, rejected, null));
                return;
            }

            _pendingTicks.Enqueue((series, batch));
            Interlocked.Add(ref _pendingTickCount, batch.Length);
        }

        /// <summary>
        /// The series were subscribed again after their connection connected again. DxFeed's feed
        /// then replays them from the day before: each series drops the trades up to the last one it
        /// took, until a later one comes.
        /// </summary>
        public void LiveDataSubscribedAgain()
        {
            foreach (var series in _lastTrades.Keys)
                _lastTrades[series] = (_lastTrades[series].Time, true);
        }

        /// <summary>
        /// Works through the queued ticks on a worker until the queue is empty or the token is
        /// cancelled: each tick moves the main series' bars and the scripts run in real time.
        /// </summary>
        public Task ProcessTicks(CancellationToken token)
        {
            return Task.Run(() =>
            {
                while (!token.IsCancellationRequested && _pendingTicks.TryDequeue(out var batch))
                {
                    Interlocked.Add(ref _pendingTickCount, -batch.Ticks.Length);
                    lock (_processLock)
                    {
                        foreach (var tick in batch.Ticks)
                        {
                            if (token.IsCancellationRequested || _destroyed)
                                return;
                            ProcessTick(tick, batch.Series);
                        }
                    }
                }
            }, token);
        }

        /// <summary>
        /// Ends the context: queued ticks are dropped and every script is terminated.
        /// </summary>
        public void Destroy()
        {
            lock (_processLock)
            {
                _destroyed = true;
                while (_pendingTicks.TryDequeue(out _))
                {
                }

                foreach (var script in _scripts.ToList())
                {
                    try
                    {
                        script.Clear();
                    }
                    catch (Exception e)
                    {
                        LogController.PrintDebug($"[DATACALC] {script.DisplayName} failed to terminate: {e.Message}");
                    }
                }

                _scripts.Clear();
                _indicatorCache.Clear();
                State = State.Terminated;
            }
        }

        /// <summary>
        /// Takes a top-level script off the context and terminates it; the other scripts go on.
        /// </summary>
        public void RemoveScript(ScriptBase script)
        {
            lock (_processLock)
            {
                if (_scripts.Remove(script))
                    script.Clear();
            }
        }

        internal void RequestChartRefresh(ScriptBase script, bool overlayOnly)
        {
            ChartRefreshRequested?.Invoke(script, overlayOnly);
        }

        /// <summary>
        /// Runs a script's code with the script marked as running, so indicators it makes are
        /// placed before it.
        /// </summary>
        internal void RunScript(ScriptBase script, Action action)
        {
            _running.Push(script);
            try
            {
                action();
            }
            finally
            {
                _running.Pop();
            }
        }

        /// <summary>
        /// Brings a script made while the context is calculating (by a running script) up to the
        /// context: Historical over the bars done so far, then RealTime when the context is live.
        /// The context's bar position is kept. A script added from outside (AddScript on an open
        /// chart) is taken through the bars by the Calculate that follows.
        /// </summary>
        internal void CatchUp(ScriptBase script)
        {
            if (State != State.Historical && State != State.RealTime || _running.Count == 0)
                return;

            var currentBar = CurrentBar;
            var currentBars = (int[])CurrentBarsBySeries.Clone();
            var barsInProgress = BarsInProgress;
            var lastIndexes = ExtraDataSeries.Select(series => series.LastIndex).ToArray();
            try
            {
                script.SetState(State.Historical);
                var only = new[] { script };
                var extraNext = new int[ExtraDataSeries.Count];
                CurrentBarsBySeries = new int[ExtraDataSeries.Count + 1];
                for (var index = 0; index < currentBar; index++)
                    ProcessBar(only, index, extraNext);
                if (State == State.RealTime)
                    script.SetState(State.RealTime);
            }
            finally
            {
                CurrentBar = currentBar;
                CurrentBarsBySeries = currentBars;
                BarsInProgress = barsInProgress;
                for (var i = 0; i < lastIndexes.Length; i++)
                    ExtraDataSeries[i].LastIndex = lastIndexes[i];
            }
        }

        internal bool IsInEvaluationRange()
        {
            if (!RestrictStrategyToEvaluationRange || CurrentBar <= 0 || CurrentBar > Candles.Count)
                return true;

            var time = Candles[CurrentBar - 1].t;
            return (!EvaluationStartDate.HasValue || time >= EvaluationStartDate.Value) &&
                   (!EvaluationEndDate.HasValue || time <= EvaluationEndDate.Value);
        }

        internal DateTime GetBarTime(int seriesIndex)
        {
            var candles = ScriptSeriesIndexV2.GetCandles(this, seriesIndex);
            var count = seriesIndex < CurrentBarsBySeries.Length ? CurrentBarsBySeries[seriesIndex] : 0;
            return candles != null && count > 0 && count <= candles.Count ? candles[count - 1].t : DateTime.Now;
        }

        /// <summary>
        /// One bar of time bars in seconds, minutes, hours or days; null otherwise.
        /// </summary>
        internal static TimeSpan? GetBarDuration(DataSeriesParams dataSeriesParams)
        {
            if (dataSeriesParams == null || dataSeriesParams.BarType != BarType.Time)
                return null;

            var value = Math.Max(1, dataSeriesParams.DataSeriesValue);
            return dataSeriesParams.DataSeriesType switch
            {
                DataSeriesType.Second => TimeSpan.FromSeconds(value),
                DataSeriesType.Minute => TimeSpan.FromMinutes(value),
                DataSeriesType.Hour => TimeSpan.FromHours(value),
                DataSeriesType.Day => TimeSpan.FromDays(value),
                _ => null
            };
        }

        /// <summary>
        /// The loaded bars Calculate runs: on a context that follows live data (AllowLive, on a
        /// connection), a last bar still forming (not IsClosed) is left to the live ticks, which
        /// calculate it when it closes.
        /// </summary>
        private int ClosedBarCount => AllowLive && Connection != null && LastCandle is { IsClosed: false } ? Candles.Count - 1 : Candles.Count;

        private void ResetCursor()
        {
            CurrentBar = 0;
            BarsInProgress = 0;
            CurrentBarsBySeries = new int[ExtraDataSeries.Count + 1];
            _extraNext = new int[ExtraDataSeries.Count];
            foreach (var series in ExtraDataSeries)
                series.LastIndex = -1;
            _tradingStateReset = false;
        }

        /// <summary>
        /// Main bar index (from the oldest): first the extra-series bars that close by its close
        /// time, each as its own event for the scripts that asked for extra series, then the bar.
        /// </summary>
        private void ProcessBar(IReadOnlyList<ScriptBase> scripts, int index, int[] extraNext)
        {
            var candle = Candles[index];
            for (var k = 0; k < ExtraDataSeries.Count && k < extraNext.Length; k++)
            {
                var extra = ExtraDataSeries[k].Candles;
                while (extraNext[k] < extra.Count && extra[extraNext[k]].ct <= candle.ct)
                {
                    extraNext[k]++;
                    CurrentBarsBySeries[k + 1] = extraNext[k];
                    BarsInProgress = k + 1;
                    RunBarUpdate(scripts.Where(script => script.RequestedDataSeries.Count > 0).ToList());
                }
            }

            CurrentBar = index + 1;
            CurrentBarsBySeries[0] = index + 1;
            BarsInProgress = 0;
            ResetTradingStateAtStart(candle);
            RunBarUpdate(scripts);
        }

        private void ResetTradingStateAtStart(ICandle candle)
        {
            if (!ResetTradingStateAtEvaluationStart || _tradingStateReset || !EvaluationStartDate.HasValue ||
                candle.t < EvaluationStartDate.Value)
                return;

            _tradingStateReset = true;
            foreach (var strategy in _scripts.OfType<StrategyBase>())
                strategy.ResetTradingState();
        }

        private void RunBarUpdate(IReadOnlyList<ScriptBase> scripts)
        {
            foreach (var script in scripts.ToList())
            {
                if (script is StrategyBase { Enabled: false })
                    continue;

                try
                {
                    RunScript(script, script.OnBarUpdate);
                }
                catch (Exception e)
                {
                    LogController.Print($"{script.DisplayName}: error on bar {CurrentBar}: {e.Message}");
                }
            }
        }

        private void RunTickUpdate(ICandle candle, ICandle tick)
        {
            foreach (var script in _scripts.ToList())
            {
                if (script is StrategyBase { Enabled: false })
                    continue;

                try
                {
                    RunScript(script, () => script.OnTickUpdate(candle, tick));
                }
                catch (Exception e)
                {
                    LogController.Print($"{script.DisplayName}: error on tick: {e.Message}");
                }
            }
        }

        /// <summary>
        /// One live tick: the context and its scripts go real time on the first, the bars move
        /// (a new bar, the last bar updated, or the bar type's builder changes), bars that closed
        /// are calculated, and with OnEachTick / OnPriceChange the open bar is calculated on every
        /// tick. OnTickUpdate sees every tick. A tick of an extra series only moves that series'
        /// bars: the scripts get its closed bars with the main bar they close with. A DxFeed trade
        /// that the series took before its connection connected again, replayed, is dropped.
        /// </summary>
        private void ProcessTick(ICandle tick, int seriesIndex)
        {
            if (!tick.IsAggVolume && Connection?.Client is DxFeedClient)
            {
                if (_lastTrades.TryGetValue(seriesIndex, out var taken) && taken.Replayed && tick.t <= taken.Time)
                {
                    Interlocked.Increment(ref _rejectedTickCount);
                    return;
                }

                _lastTrades[seriesIndex] = (tick.t, false);
            }

            if (State != State.RealTime)
            {
                if (State != State.Historical)
                    Calculate();
                _calculatedBars = ClosedBarCount;
                State = State.RealTime;
                foreach (var script in _scripts.ToList())
                    script.SetState(State.RealTime);
            }

            HasProcessedLiveTick = true;
            if (seriesIndex > 0)
            {
                var extra = ExtraDataSeries[seriesIndex - 1];
                if (extra.Processor.HasPreparedLiveBuilder)
                    ApplyBuilderTick(extra.Processor, extra.Candles, tick);
                else
                    ApplyTimeBarTick(extra.Candles, extra.DataSeriesParams, tick);
                return;
            }

            var before = Candles.Count;
            var lastClose = before > 0 ? Candles[before - 1].C : double.NaN;
            if (_processor.HasPreparedLiveBuilder)
                ApplyBuilderTick(_processor, Candles, tick);
            else
                ApplyTimeBarTick(Candles, DataSeriesParams, tick);

            if (Candles.Count < before)
            {
                foreach (var series in _scripts.SelectMany(script => script.AddedSeries))
                    series.TrimTo(Candles.Count);
                _calculatedBars = Math.Min(_calculatedBars, Math.Max(0, Candles.Count - 1));
            }

            var last = Candles.Count - 1;
            if (last < 0)
                return;

            // Bars before the last are closed: OnBarClose scripts calculate the ones not done yet.
            var onBarClose = _scripts.Where(script => script.Calculate == CalculateMode.OnBarClose).ToList();
            for (var index = _calculatedBars; index < last; index++)
                ProcessBar(onBarClose, index, _extraNext);
            _calculatedBars = Math.Max(_calculatedBars, last);

            CurrentBar = last + 1;
            CurrentBarsBySeries[0] = last + 1;
            BarsInProgress = 0;
            RunTickUpdate(Candles[last], tick);

            var priceChanged = Candles.Count != before || Candles[last].C != lastClose;
            var onTick = _scripts.Where(script => script.Calculate == CalculateMode.OnEachTick ||
                                                  (script.Calculate == CalculateMode.OnPriceChange && priceChanged)).ToList();
            if (onTick.Count > 0)
                RunBarUpdate(onTick);
        }

        private static void ApplyBuilderTick(BarTypeProcessor processor, ObservableCollection<ICandle> candles, ICandle tick)
        {
            foreach (var update in processor.PreparedBuilder.ProcessTick(MarketTick.FromCandle(tick)))
                BarSeriesBuilder.ApplyUpdate(candles, update);
        }

        /// <summary>
        /// A tick falls in the bar of its time slot (the bar's open time rounded down to the bar
        /// length, weeks from Monday, months from the 1st, as HistoricalDataManager.Slot; without a
        /// length, the last bar until a tick comes at or after its close time). A tick
        /// of a new slot opens a bar; one of the last bar's slot updates it: a trade moves high,
        /// low and close and adds its volume, a bar snapshot (IsAggVolume) sets them, its volume
        /// added to that of the earlier snapshots' klines of the bar (the 1-minute klines of a
        /// 7-minute bar, the 1-day klines of a month; of a loaded bar, those before its last
        /// kline). Older ticks are dropped; on DxFeed, whose feed replays from the day before, a
        /// trade older than a last bar of snapshots (a loaded bar) shows that bar's own trades
        /// come again: they rebuild it. A week's or month's DxFeed feed replays from the bar's own
        /// open, so no older trade tells it: there a trade from before the series was loaded, and
        /// not after its range's end, is one its bars hold, and is dropped.
        /// </summary>
        private void ApplyTimeBarTick(ObservableCollection<ICandle> candles, DataSeriesParams dataSeriesParams, ICandle tick)
        {
            var weekOrMonth = dataSeriesParams?.BarType == BarType.Time && dataSeriesParams.DataSeriesType is DataSeriesType.Week or DataSeriesType.Month;
            if (weekOrMonth && !tick.IsAggVolume && Connection?.Client is DxFeedClient && _loadedAt.TryGetValue(candles, out var loadedAt) && tick.t <= loadedAt)
            {
                Interlocked.Increment(ref _rejectedTickCount);
                return;
            }

            var duration = weekOrMonth ? HistoricalDataManager.BarLength(dataSeriesParams) : GetBarDuration(dataSeriesParams);
            var months = weekOrMonth ? HistoricalDataManager.BarMonths(dataSeriesParams) : 0;
            var slotted = duration.HasValue || months > 0;
            var last = candles.Count > 0 ? candles[candles.Count - 1] : null;
            var slot = slotted
                ? HistoricalDataManager.Slot(tick.t, duration ?? TimeSpan.Zero, months)
                : tick.t;

            var startsBar = last == null ||
                            (slotted ? slot > last.t : tick.t >= last.ct && tick.t > last.t);
            if (startsBar)
            {
                if (last != null)
                    last.IsClosed = true;
                _snapshotKlines[candles] = (tick.t, 0);
                candles.Add(new Candle
                {
                    t = slot,
                    ct = duration.HasValue ? slot + duration.Value : months > 0 ? slot.AddMonths(months) : tick.ct,
                    O = tick.IsAggVolume ? tick.O : tick.C,
                    H = tick.IsAggVolume ? tick.H : tick.C,
                    L = tick.IsAggVolume ? tick.L : tick.C,
                    C = tick.C,
                    V = tick.V,
                    BidVolume = tick.BidVolume,
                    AskVolume = tick.AskVolume,
                    TradeCount = tick.TradeCount,
                    IsAggVolume = tick.IsAggVolume,
                    IsFirstTickOfBar = true
                });
                return;
            }

            if (slotted ? slot < last.t : tick.t < last.t)
            {
                if (!tick.IsAggVolume && last.IsAggVolume && Connection?.Client is DxFeedClient)
                    _replayedBars.Add(last);
                Interlocked.Increment(ref _rejectedTickCount);
                return;
            }

            last.IsFirstTickOfBar = false;
            last.C = tick.C;
            if (tick.IsAggVolume)
            {
                last.H = Math.Max(last.H, tick.H);
                last.L = Math.Min(last.L, tick.L);
                // A loaded bar holds its last kline's volume so far (Binance's klines include the minute under way).
                var kline = _snapshotKlines.TryGetValue(candles, out var known) && known.Start >= last.t ? known
                    : last is Candle { LastPart: { } loaded } ? (Start: loaded.t, Before: last.V - loaded.V) : (Start: last.t, Before: 0d);
                if (tick.t > kline.Start)
                    kline = (tick.t, last.V);
                _snapshotKlines[candles] = kline;
                last.V = kline.Before + tick.V;
                last.BidVolume = tick.BidVolume;
                last.AskVolume = tick.AskVolume;
                last.TradeCount = tick.TradeCount;
            }
            else
            {
                if (_replayedBars.Remove(last))
                    (last.O, last.H, last.L, last.V, last.BidVolume, last.AskVolume, last.TradeCount, last.IsAggVolume) = (tick.C, tick.C, tick.C, 0, 0, 0, null, false);
                last.H = Math.Max(last.H, tick.C);
                last.L = Math.Min(last.L, tick.C);
                last.V += tick.V;
                last.BidVolume += tick.BidVolume;
                last.AskVolume += tick.AskVolume;
                if (tick.TradeCount.HasValue)
                    last.TradeCount = (last.TradeCount ?? 0) + tick.TradeCount.Value;
            }
        }

        private static bool SameSeries(DataSeriesParams left, DataSeriesParams right) =>
            left.DataSeriesType == right.DataSeriesType &&
            left.DataSeriesValue == right.DataSeriesValue &&
            left.BarType == right.BarType &&
            string.Equals(left.Instrument?.Symbol, right.Instrument?.Symbol, StringComparison.OrdinalIgnoreCase);
    }
}
