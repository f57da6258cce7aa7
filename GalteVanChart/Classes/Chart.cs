using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.DxFeed;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Interfaces;

namespace GalteVan.Chart.Classes;

/// <summary>
/// The chart an alert or a script belongs to: one data-calc context on its connection. While the
/// chart is open its context follows the connection's live data; strategies put on it are loaded
/// in the session and trade the connection's account; when it closes, its enabled strategies are
/// handed to the detached-strategy service and the others are released.
/// </summary>
public class Chart
{
    private readonly List<(IRequest Request, Action<string, IEnumerable<ICandle>> Callback)> _liveRequests =
        new List<(IRequest, Action<string, IEnumerable<ICandle>>)>();
    private readonly object _tickLock = new object();
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private Task _tickTask = Task.CompletedTask;
    private IDataProviderClient _client;
    private int _connects;

    public Chart(DataCalcContext dataCalcContext)
    {
        DataCalcContext = dataCalcContext ?? throw new ArgumentNullException(nameof(dataCalcContext));
    }

    public DataCalcContext DataCalcContext { get; }

    /// <summary>
    /// Raised on a worker after live ticks have moved the context's bars, so the chart redraws.
    /// </summary>
    public event EventHandler TicksProcessed;

    /// <summary>
    /// Subscribes each series of the context (the main one, then the extra series its scripts
    /// added) to its connection's live data, each with its own callback; called again after a
    /// script's series were loaded, it subscribes the ones not followed yet. Nothing without a
    /// connection or when the context does not follow live data. Each time the connection connects
    /// again, the series follow its client of then.
    /// </summary>
    public void Open()
    {
        var client = DataCalcContext.Connection?.Client;
        if (client == null || !DataCalcContext.AllowLive)
            return;

        if (_client == null && DataCalcContext.Connection is ConnectionBase connection)
        {
            _connects = connection.Connects;
            connection.PropertyChanged += ConnectionChanged;
        }

        _client = client;
        // On DxFeed the series of one symbol share its feed, whose replay goes to those subscribed
        // when it comes: the symbols are added once all the series are in.
        if (client is DxFeedClient dxFeed)
            dxFeed.SubscribeTogether(() => Subscribe(client));
        else
            Subscribe(client);
    }

    private void Subscribe(IDataProviderClient client)
    {
        for (var series = _liveRequests.Count; series <= DataCalcContext.ExtraDataSeries.Count; series++)
        {
            var request = DataCalcContext.GetLiveRequest(series == 0 ? DataCalcContext.DataSeriesParams : DataCalcContext.ExtraDataSeries[series - 1].DataSeriesParams);
            if (request == null)
                return;

            var index = series;
            Action<string, IEnumerable<ICandle>> callback = (_, ticks) => OnLiveTicks(ticks, index);
            _liveRequests.Add((request, callback));
            client.SubscribeToLive(request, callback);
        }
    }

    /// <summary>
    /// Puts a strategy on the chart: it is added to the context, trades the connection's account
    /// and is listed in the session's loaded strategies.
    /// </summary>
    public void AddStrategy(StrategyBase strategy)
    {
        DataCalcContext.AddScript(strategy);
        strategy.Account = Session.Instance.GetAccount(DataCalcContext.Connection);
        Session.Instance.Strategies.Add(strategy);
    }

    /// <summary>
    /// Enabled strategies are handed with the context to the detached-strategy service and stay
    /// loaded; the others are removed from the loaded strategies. The chart's live data is then
    /// unsubscribed (after the hand-over, so a stream both use stays open), and the context ends
    /// when no strategy went on.
    /// </summary>
    public void Close()
    {
        _cts.Cancel();
        var adopted = false;
        foreach (var strategy in DataCalcContext.Scripts.OfType<StrategyBase>().ToList())
        {
            if (strategy.Enabled && DetachedStrategyService.Instance.Adopt(DataCalcContext, strategy, DataCalcContext.Connection,
                    DataCalcContext.ExtraDataSeries.Select(series => series.DataSeriesParams).Prepend(DataCalcContext.DataSeriesParams).ToList()))
                adopted = true;
            else
                Session.Instance.Strategies.Remove(strategy);
        }

        if (DataCalcContext.Connection is ConnectionBase connection)
            connection.PropertyChanged -= ConnectionChanged;
        foreach (var (request, callback) in _liveRequests)
            DataCalcContext.Connection.Client.UnSubscribeFromLive(request, callback);
        _liveRequests.Clear();
        if (!adopted)
            DataCalcContext.Destroy();
    }

    /// <summary>
    /// A disconnect drops the series' subscriptions and a connect may make a new client: at each
    /// connect (once, also where the connection reports it twice) the series are subscribed again.
    /// On a client kept across connects (DxFeed's, playback's) the earlier subscriptions are then
    /// released, as at a hand-over: playback goes on from where they played.
    /// </summary>
    private void ConnectionChanged(object sender, PropertyChangedEventArgs e)
    {
        var connection = (ConnectionBase)sender;
        if (e.PropertyName != nameof(ConnectionBase.IsConnected) || !connection.IsConnected || connection.Connects == _connects)
            return;

        _connects = connection.Connects;
        var (client, earlier) = (_client, _liveRequests.ToList());
        _liveRequests.Clear();
        DataCalcContext.LiveDataSubscribedAgain();
        Open();
        if (ReferenceEquals(client, _client))
            foreach (var (request, callback) in earlier)
                client.UnSubscribeFromLive(request, callback);
    }

    private void OnLiveTicks(IEnumerable<ICandle> ticks, int series)
    {
        if (_cts.IsCancellationRequested)
            return;

        DataCalcContext.AddLiveTicks(ticks, series);
        // Each batch queues one more run after the last, so no batch waits for a later one.
        lock (_tickLock)
        {
            _tickTask = _tickTask
                .ContinueWith(_ => DataCalcContext.ProcessTicks(_cts.Token), TaskScheduler.Default)
                .Unwrap()
                .ContinueWith(_ => TicksProcessed?.Invoke(this, EventArgs.Empty), TaskScheduler.Default);
        }
    }
}
