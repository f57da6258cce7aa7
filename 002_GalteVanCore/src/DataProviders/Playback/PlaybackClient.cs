using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;

namespace GalteVan.Core.DataProviders.Playback
{
    /// <summary>
    /// The playback connection's client: live subscriptions are fed from the store as the replay
    /// moves on; a history request is answered from the store up to the replay moment. It has no
    /// instruments and no order routing.
    /// </summary>
    internal sealed class PlaybackClient : IDataProviderClient
    {
        private readonly PlaybackConnection _connection;
        private readonly object _lock = new object();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        public PlaybackClient(PlaybackConnection connection)
        {
            _connection = connection;
        }

        public string ServerName { get; set; } = "Playback";

        public TimeSpan TimestampOffset { get; set; }

        public string Message { get; set; }

        public bool IsTestMode { get; set; }

        public EventHandler<IResponse> OrderStatusChanged { get; set; }
        public EventHandler<IResponse> PositionChanged { get; set; }
        public EventHandler<IResponse> AccountChanged { get; set; }

        public Task<IResponse> TestConnection(IRequest request) => Task.FromResult<IResponse>(null);

        public Task<bool> Connect(IRequest request = null) => Task.FromResult(true);

        public Task<bool> SubscribeToOrderRouting(IRequest request) => Task.FromResult(false);

        public Task<IResponse> GetInstruments(IRequest request = null) => Task.FromResult<IResponse>(null);

        public Task<object> GetInstrument(IRequest request) => Task.FromResult<object>(null);

        public Task<IResponse> FindInstruments(IRequest request) => Task.FromResult<IResponse>(null);

        /// <summary>
        /// What the store holds of the series (ReadStored) from the request's start (of a week or
        /// month, the open of its bar: HistoricalDataManager.RangeStart) up to its end or
        /// Playback.CurrentDate, whichever is earlier (no later tick), made into bars of the
        /// series' length (weeks from Monday, months from the 1st); the replay then plays what
        /// lies after CurrentDate.
        /// </summary>
        public Task<IResponse> GetHistoricalData(IRequest request)
        {
            if (request is not PlaybackHistoricalDataRequest history || history.DataSeriesParams?.Instrument == null)
                return Task.FromResult<IResponse>(null);

            var current = _connection.Playback.CurrentDate;
            var stored = ReadStored(history.DataSeriesParams, HistoricalDataManager.RangeStart(history.DataSeriesParams, history.Start), history.End < current ? history.End : current).Candles;
            var timeBars = history.DataSeriesParams.BarType == BarType.Time;
            var interval = timeBars ? HistoricalDataManager.BarLength(history.DataSeriesParams) : null;
            var months = timeBars ? HistoricalDataManager.BarMonths(history.DataSeriesParams) : 0;
            var candles = interval.HasValue || months > 0 ? HistoricalDataManager.Aggregate(stored, interval ?? TimeSpan.Zero, months, current).ToList() : stored.ToList();
            return Task.FromResult<IResponse>(new HistoricalDataResponse { Candles = candles });
        }

        public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            if (request is not PlaybackLiveRequest live || live.DataSeriesParams?.Instrument == null || callback == null)
                return;

            lock (_lock)
            {
                // The series holds the store up to the replay moment (its history), or up to where
                // its earlier subscription played it (a closed chart's strategy taking it over).
                var playedTo = _subscriptions.Where(subscription => ReferenceEquals(subscription.DataSeriesParams, live.DataSeriesParams))
                    .Select(subscription => subscription.PlayedTo).Append(_connection.Playback.CurrentDate).Max();
                _subscriptions.Add(new Subscription(live.DataSeriesParams, callback) { PlayedTo = playedTo });
            }
        }

        public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
        {
            if (request is not PlaybackLiveRequest live)
                return;

            lock (_lock)
            {
                _subscriptions.RemoveAll(subscription => ReferenceEquals(subscription.DataSeriesParams, live.DataSeriesParams) && subscription.Callback == callback);
            }
        }

        public Task InitAccount() => Task.CompletedTask;

        public Task SubmitOrder(IRequest request) => Task.CompletedTask;

        public Task CancelOrder(IRequest request) => Task.CompletedTask;

        public Task ChangeOrder(IRequest request) => Task.CompletedTask;

        public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate) =>
            new PlaybackHistoricalDataRequest(dataSeriesParams, startDate, endDate);

        public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams) => new PlaybackLiveRequest(dataSeriesParams);

        public Task Disconnect() => Task.CompletedTask;

        /// <summary>
        /// Gives each subscription the stored ticks after from (or after the time it was played to,
        /// when that is later: going back and forward again plays nothing twice, nor what a series
        /// opened later holds already) up to to, in time order across the subscriptions (a run of
        /// one subscription's ticks in one call): as a tick comes in, every series has had the ticks
        /// before it, so the main series closes a bar on an extra series that holds its ticks up to
        /// then. Returns them by symbol. A subscription keeps what it read up to the end of to's
        /// day, so steps within a day read the store once.
        /// </summary>
        internal IReadOnlyList<(string Symbol, IReadOnlyList<ICandle> Ticks)> Play(DateTime from, DateTime to)
        {
            List<Subscription> subscriptions;
            lock (_lock)
            {
                subscriptions = _subscriptions.ToList();
            }

            var played = new List<(string, IReadOnlyList<ICandle>)>();
            var due = new List<(Subscription Subscription, ICandle Tick)>();
            foreach (var subscription in subscriptions)
            {
                if (from < subscription.ReadFrom || to > subscription.ReadTo)
                {
                    subscription.ReadFrom = from;
                    subscription.ReadTo = to.Date.AddDays(1).AddTicks(-1);
                    subscription.Read = ReadTicks(subscription.DataSeriesParams, subscription.ReadFrom, subscription.ReadTo);
                }

                var after = from > subscription.PlayedTo ? from : subscription.PlayedTo;
                var ticks = subscription.Read.Where(tick => tick.t > after && tick.t <= to).ToList();
                if (to > subscription.PlayedTo)
                    subscription.PlayedTo = to;
                if (ticks.Count == 0)
                    continue;

                due.AddRange(ticks.Select(tick => (subscription, tick)));
                played.Add((subscription.DataSeriesParams.Instrument.Symbol, ticks));
            }

            due = due.OrderBy(item => item.Tick.t).ToList();
            for (var start = 0; start < due.Count;)
            {
                var subscription = due[start].Subscription;
                var end = start;
                while (end < due.Count && due[end].Subscription == subscription)
                    end++;
                subscription.Callback(subscription.DataSeriesParams.Instrument.Symbol, due.GetRange(start, end - start).Select(item => item.Tick).ToList());
                start = end;
            }

            return played;
        }

        /// <summary>
        /// The symbol's stored ticks as trade ticks; where it has none, the series' own bars as
        /// bar snapshots.
        /// </summary>
        private List<ICandle> ReadTicks(DataSeriesParams dataSeriesParams, DateTime from, DateTime to)
        {
            var (stored, areTicks) = ReadStored(dataSeriesParams, from, to);
            var ticks = stored.Select(Session.MapHistoricalCandle).ToList();
            foreach (var tick in ticks)
                tick.IsAggVolume = !areTicks;

            return ticks;
        }

        /// <summary>
        /// The symbol's stored ticks; where it has none, the series' own bars.
        /// </summary>
        private (IReadOnlyList<IHistoricalCandle> Candles, bool AreTicks) ReadStored(DataSeriesParams dataSeriesParams, DateTime from, DateTime to)
        {
            var tickSeries = new DataSeriesParams { Instrument = dataSeriesParams.Instrument, DataSeriesType = DataSeriesType.Tick };
            var ticks = HistoricalDataManager.ReadStored(_connection, tickSeries, from, to);
            return ticks.Count > 0 ? (ticks, true) : (HistoricalDataManager.ReadStored(_connection, dataSeriesParams, from, to), false);
        }

        private sealed class Subscription
        {
            public Subscription(DataSeriesParams dataSeriesParams, Action<string, IEnumerable<ICandle>> callback)
            {
                DataSeriesParams = dataSeriesParams;
                Callback = callback;
            }

            public DataSeriesParams DataSeriesParams { get; }

            public Action<string, IEnumerable<ICandle>> Callback { get; }

            public DateTime ReadFrom { get; set; } = DateTime.MaxValue;

            public DateTime ReadTo { get; set; } = DateTime.MinValue;

            public DateTime PlayedTo { get; set; } = DateTime.MinValue;

            public List<ICandle> Read { get; set; } = new List<ICandle>();
        }
    }

    internal sealed class PlaybackLiveRequest : IRequest
    {
        public PlaybackLiveRequest(DataSeriesParams dataSeriesParams)
        {
            DataSeriesParams = dataSeriesParams;
        }

        public DataSeriesParams DataSeriesParams { get; }
    }

    internal sealed class PlaybackHistoricalDataRequest : IRequest
    {
        public PlaybackHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime start, DateTime end)
        {
            DataSeriesParams = dataSeriesParams;
            Start = start;
            End = end;
        }

        public DataSeriesParams DataSeriesParams { get; }

        public DateTime Start { get; }

        public DateTime End { get; }
    }
}
