/*
 * Runs scripts through DataCalcContext end to end. Each test loads closed candles, adds scripts,
 * and calls Calculate to play the historical bars; some then call GoRealTime so the scripts see a
 * live tick. The cases cover extra series alignment, the SDK strategy and indicator hosts, the
 * order helpers on Ctx.Orders, cached indicators, and detached strategies fed by a fake data
 * provider client. DetachedStrategyService.Instance and LogController.Instance are shared
 * singletons, so the detached tests release what they adopt and the log test searches for a unique
 * marker.
 */
using System.Text.RegularExpressions;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataCalc.SdkRuntime;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;

namespace GalteVan.Tests;

public class EngineTests
{
    /// <summary>
    /// Open time of the first main bar; every helper offsets from it, so the times expected in the
    /// asserts follow exactly.
    /// </summary>
    private static readonly DateTime Start = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Minute series on one instrument with a 0.25 price increment. The managed stop test turns its
    /// tick counts into prices with that increment (4 ticks = 1.0).
    /// </summary>
    private static DataSeriesParams Params(int minutes = 1) => new DataSeriesParams
    {
        Instrument = new Instrument { Symbol = "ESH6", PriceIncrements = "0.25" },
        DataSeriesType = DataSeriesType.Minute,
        DataSeriesValue = minutes
    };

    /// <summary>
    /// Makes one closed one-minute candle per close: bar i runs from Start+i to Start+i+1 minutes,
    /// with high and low one point either side of the close. For Context(10, 11) the last candle
    /// closes at Start+2 minutes.
    /// </summary>
    private static DataCalcContext Context(params double[] closes)
    {
        var context = new DataCalcContext(Params());
        context.LoadCandles(closes.Select((close, i) => (ICandle)new Candle
        {
            t = Start.AddMinutes(i), ct = Start.AddMinutes(i + 1), O = close, H = close + 1, L = close - 1, C = close, V = 100, IsClosed = true
        }));
        return context;
    }

    /// <summary>
    /// Feeds one live tick one second after the last candle's close and processes it; the tests use
    /// this to move their scripts out of the historical pass. With five closes the tick lands at
    /// Start+5 min+1 s, the time asserted for the SDK tick.
    /// </summary>
    private static async Task GoRealTime(DataCalcContext context, double price)
    {
        var last = context.Candles[^1];
        context.AddLiveTicks(new ICandle[] { BarTests.Tick(last.ct.AddSeconds(1), price, 1) });
        await context.ProcessTicks(CancellationToken.None);
    }

    [Fact]
    public void ExtraSeriesLineUpWithTheMainSeries()
    {
        // Six ten-minute main bars opening 9:00 to 9:50, so they close 9:10 to 10:00.
        var context = new DataCalcContext(Params(10));
        context.LoadCandles(Enumerable.Range(0, 6).Select(i => (ICandle)new Candle
        {
            t = Start.AddMinutes(10 * i), ct = Start.AddMinutes(10 * i + 10), O = 1, H = 1, L = 1, C = 1
        }));
        // Supplies bars for the 30-minute request that AlignRecorder makes. Its 15-minute request
        // gets no data and stays in PendingDataSeries.
        context.AddExtraDataSeries(Params(30), new ICandle[]
        {
            new Candle { t = Start, ct = Start.AddMinutes(30), O = 5, H = 6, L = 4, C = 5.5 },
            new Candle { t = Start.AddMinutes(30), ct = Start.AddMinutes(60), O = 5.5, H = 8, L = 5, C = 7 }
        });
        // Only the first recorder asks for extra series; the second still reads CurrentBars[1], so
        // it depends on the series the context already holds.
        var aligned = new AlignRecorder();
        var plain = new AlignRecorder { AskForSeries = false };
        context.AddScript(aligned);
        context.AddScript(plain);

        context.Calculate();

        // Main bars close 9:10 … 10:00; the 30-minute bars close 9:30 and 10:00.
        Assert.Equal(new[] { 0, 0, 1, 1, 1, 2 }, aligned.ExtraBars);
        // The script API's view of series 1 reports the same position as CurrentBars[1]. Before
        // the 9:30 bar completes, its Close[0] reads 0.
        Assert.Equal(new[] { 0, 0, 1, 1, 1, 2 }, aligned.ApiBars);
        Assert.Equal(new[] { 0, 0, 5.5, 5.5, 5.5, 7 }, aligned.ExtraCloses);
        // An update with BarsInProgress 1 arrives once per 30-minute bar, and only for the script
        // that requested the series.
        Assert.Equal(2, aligned.ExtraEvents);
        Assert.Equal(0, plain.ExtraEvents);
        Assert.Single(context.PendingDataSeries, p => p.DataSeriesValue == 15);
        // The 15-minute request never got data, so there is no series at index 2.
        Assert.Throws<ArgumentOutOfRangeException>(() => aligned.Api.Series(2));
    }

    [Fact]
    public void AnExtraSeriesWithNoBarsGivesBarZero()
    {
        var context = Context(10, 11);
        // An extra series with no bars still gives every main bar a CurrentBars[1] of 0 instead of
        // failing.
        context.AddExtraDataSeries(Params(30), Array.Empty<ICandle>());
        var plain = new AlignRecorder { AskForSeries = false };
        context.AddScript(plain);

        context.Calculate();

        Assert.Equal(new[] { 0, 0 }, plain.ExtraBars);
    }

    [Fact]
    public async Task SdkStrategyRunsThroughItsHost()
    {
        var context = Context(10, 11, 12, 13, 12);
        // The host takes its Name from the SDK Display attribute and runs OnInitialize once when
        // it is added, before any bar is calculated.
        var host = new ProbeHost();
        context.AddScript(host);
        Assert.Equal("Probe", host.Name);
        Assert.Equal(1, host.Script.Initialized);

        context.Calculate();

        var sdk = host.Script;
        // SDK OnBar indices are zero-based, one per historical bar.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, sdk.Bars);
        // The BuyMarket made on index 2 is recorded as the only historical order, under the name
        // "SDK Buy", and is tied to the host by its LocalId.
        var buy = Assert.Single(host.GetOrders(TradeSourceType.Historical));
        Assert.Equal((OrderAction.Buy, OrderType.Market, 1.0, "SDK Buy"), (buy.OrderAction, buy.OrderType, buy.Quantity, buy.Name));
        Assert.Equal(buy.Guid, sdk.LastOrder.Value);
        Assert.Equal(host.LocalId, buy.EnabledStrategyGui);

        // Built-ins at the last bar over closes 10, 11, 12, 13, 12.
        Assert.Equal(12.3333f, sdk.Sma, 3);
        // EMA(3) from the first close: 10, then 10.5, 11.25, 12.125, 12.0625.
        Assert.Equal(12.0625f, sdk.Ema, 3);        // alpha 0.5 from the oldest bar
        Assert.Equal(66.6667f, sdk.Rsi, 3);        // gains 2, losses 1
        // EMA(2) uses alpha 2/3: 10, then 10.6667, 11.5556, 12.5185, 12.1728.
        Assert.Equal(0.1103f, sdk.Macd, 3);        // EMA(2) 12.1728 - EMA(3) 12.0625

        // Reporting a fill of 1 at 12 makes the SDK context see a long position of 1 at an average
        // of 12.
        host.OnOrderFilled(buy, 1, 12);
        Assert.True(sdk.Ctx.Position.IsLong);
        Assert.Equal((1f, 12f), (sdk.Ctx.Position.Quantity, sdk.Ctx.Position.AveragePrice));
        // An SDK SellMarket returns an OrderId whose Value is the Guid of the order recorded on
        // the host; a zero quantity throws instead.
        var sellId = sdk.Sell(1);
        var sell = host.GetOrders(TradeSourceType.Total).Single(o => o.Guid == sellId.Value);
        Assert.Equal(OrderAction.Sell, sell.OrderAction);
        Assert.Throws<ArgumentOutOfRangeException>(() => sdk.Sell(0));

        // The backtest figures feed the SDK risk view. Max size is free margin divided by the last
        // close (1200 / 12 = 100), and CheckRisk rejects both 0 and anything above 100.
        host.BacktestEquity = 5000;
        host.BacktestFreeMargin = 1200;
        Assert.Equal(5000f, sdk.Ctx.Risk.AccountBalance);
        Assert.Equal(100f, sdk.Ctx.Risk.MaxPositionSize);   // 1200 / close 12
        Assert.True(sdk.Ctx.Risk.CheckRisk(100));
        Assert.False(sdk.Ctx.Risk.CheckRisk(101));
        Assert.False(sdk.Ctx.Risk.CheckRisk(0));

        // A unique marker picks out this test's entries in the shared log. Messages are prefixed
        // with the script name, and warnings also get "Warning: ".
        var marker = Guid.NewGuid().ToString("N");
        sdk.Ctx.Log.Info(marker);
        sdk.Ctx.Log.Warn(marker);
        Assert.Contains(LogController.Instance.LogList, m => m.Message == "Probe: " + marker);
        Assert.Contains(LogController.Instance.LogList, m => m.Message == "Probe: Warning: " + marker);

        // The live tick reaches OnTick as an SDK Tick carrying its price and time.
        await GoRealTime(context, 12.75);
        var tick = Assert.Single(sdk.Ticks);
        Assert.Equal(12.75f, tick.Last);
        Assert.Equal(Start.AddMinutes(5).AddSeconds(1), tick.Time);

        // Disabling the host disposes the SDK script exactly once.
        host.Enabled = false;
        Assert.Equal(1, sdk.Disposed);
    }

    [Fact]
    public void SdkIndicatorOutputReachesTheChartSeries()
    {
        // The first host doubles each close. The second host's script writes to a series of its
        // own instead of the given Output.
        var context = Context(10, 11, 12);
        var doubled = new DoubleHost();
        var own = new OwnOutputHost();
        context.AddScript(doubled);
        context.AddScript(own);

        context.Calculate();

        // GetRange lists oldest first, while doubled[0] is the latest bar.
        Assert.Equal(new[] { 20.0, 22, 24 }, doubled.GetRange(0, 3));
        Assert.Equal(24, doubled[0]);
        Assert.True(doubled.IsValidPoint(2));
        // An indicator that swaps Output for its own series is copied into the chart series.
        Assert.Equal(new[] { 100.0, 101, 102 }, own.GetRange(0, 3));
    }

    [Fact]
    public void ScriptOrdersPlaceEntriesAndProtection()
    {
        // No account is set, so the order helpers record orders on the strategy itself.
        var context = Context(10, 11, 12, 13, 12);
        var strategy = new PlainStrategy();
        context.AddScript(strategy);
        context.Calculate();
        var orders = strategy.Ctx.Orders;

        // Working limit order in OCO group "G1".
        var limit = orders.BuyLimit(2, 9.5, oco: "G1")!;
        Assert.Equal((OrderAction.Buy, OrderType.Limit, 2.0, 9.5, "G1", OrderState.Working),
            (limit.OrderAction, limit.OrderType, limit.Quantity, limit.LimitPrice, limit.Oco, limit.OrderState));
        var stop = orders.BuyStop(1, 14)!;
        Assert.Equal((OrderType.StopMarket, 14.0), (stop.OrderType, stop.StopPrice));
        // Opening a short uses SellShort, not Sell.
        Assert.Equal(OrderAction.SellShort, orders.SellShortMarket(1)!.OrderAction);
        Assert.Throws<ArgumentOutOfRangeException>(() => orders.SellLimit(0, 20));
        // While flat there is nothing to protect or close, so the stop-loss and flatten helpers
        // return null.
        Assert.Null(orders.SetStopLoss(9));
        Assert.Null(orders.Flatten());

        // A fill of 2 at 9.5 makes the position long 2 at 9.5.
        strategy.OnOrderFilled(limit, 2, 9.5);
        Assert.Equal((MarketPosition.Long, 2.0, 9.5), (strategy.Ctx.Position.MarketPosition, strategy.Ctx.Position.Quantity, strategy.Ctx.Position.AveragePrice));

        // A second stop-loss cancels the first. The new one sells the whole position (2) as a
        // working stop-market at the new price.
        var first = orders.SetStopLoss(9)!;
        var second = orders.SetStopLoss(9.25)!;
        Assert.Equal(OrderState.Cancelled, first.OrderState);
        Assert.Equal((OrderAction.Sell, OrderType.StopMarket, 2.0, 9.25, OrderState.Working),
            (second.OrderAction, second.OrderType, second.Quantity, second.StopPrice, second.OrderState));
        // A profit target may cover only part of the position: here 1 of 2.
        var target = orders.SetProfitTarget(11, 1)!;
        Assert.Equal((OrderAction.Sell, OrderType.Limit, 1.0, 11.0), (target.OrderAction, target.OrderType, target.Quantity, target.LimitPrice));
        // Flatten sells the whole position (2) at market.
        var flatten = orders.Flatten()!;
        Assert.Equal((OrderAction.Sell, OrderType.Market, 2.0), (flatten.OrderAction, flatten.OrderType, flatten.Quantity));

        // The prefix is trimmed and followed by a dash and 32 hex characters; a blank prefix falls
        // back to a default prefix.
        Assert.Matches(new Regex("^A-[0-9a-f]{32}$"), orders.CreateOcoGroup(" A "));
        Assert.StartsWith("HX-", orders.CreateOcoGroup(" "));
        // CurrentBar counts processed bars, so it is 5 after five candles. CurrentBars has one
        // entry per series.
        Assert.Equal(5, strategy.Ctx.Runtime.CurrentBar);
        Assert.Equal(new[] { 5 }, strategy.Ctx.Runtime.CurrentBars);
        Assert.Equal(State.Historical, strategy.Ctx.Runtime.State);
        Assert.Equal(0d, strategy.Ctx.Account.Balance);
        // An indicator's context refuses order placement.
        Assert.Throws<InvalidOperationException>(() => new PlainIndicator().Ctx.Orders.BuyMarket(1));
    }

    [Fact]
    public void ManagedStopAndTargetFollowTheEntry()
    {
        var context = Context(10, 11, 12);
        var strategy = new PlainStrategy();
        context.AddScript(strategy);
        context.Calculate();
        // Managed stop and target are set in ticks before the entry, so the entry's fill places
        // them.
        strategy.Ctx.Orders.SetManagedStopLossTicks(4);
        strategy.Ctx.Orders.SetManagedProfitTargetTicks(8);

        var entry = strategy.Ctx.Orders.EnterLong(1)!;
        // The entry fills at 10. The stop is set 4 × 0.25 below (9.0) and the target 8 × 0.25
        // above (12.0), both in one OCO group.
        strategy.OnOrderFilled(entry, 1, 10);

        var exits = strategy.GetOrders(TradeSourceType.Total).Where(o => o.OrderAction == OrderAction.Sell).ToList();
        var stop = exits.Single(o => o.OrderType == OrderType.StopMarket);
        var target = exits.Single(o => o.OrderType == OrderType.Limit);
        Assert.Equal(9.0, stop.StopPrice);      // 4 ticks of 0.25 below 10
        Assert.Equal(12.0, target.LimitPrice);  // 8 ticks above
        Assert.Equal(stop.Oco, target.Oco);
        Assert.NotNull(stop.Oco);

        // When the stop fills, the position goes flat and the OCO target is cancelled. ExitLong
        // then has nothing to close.
        stop.OrderState = OrderState.Filled;
        strategy.OnOrderFilled(stop, 1, 9);
        Assert.True(strategy.Ctx.Position.IsFlat);
        Assert.Equal(OrderState.Cancelled, target.OrderState);
        Assert.Null(strategy.Ctx.Orders.ExitLong());
    }

    [Fact]
    public async Task RealTimeOrdersGoThroughTheAccount()
    {
        var context = Context(10, 11);
        var strategy = new PlainStrategy();
        // With an account set, real-time orders are placed on the account: the account holds the
        // same order object the helper returns.
        var account = new Account { AccountType = AccountType.LocalPaper, StartingCapital = 25000 };
        strategy.Account = account;
        context.AddScript(strategy);
        context.Calculate();
        await GoRealTime(context, 11.5);

        var order = strategy.Ctx.Orders.BuyLimit(1, 11)!;
        Assert.Contains(account.GetOrdersSnapshot(), o => ReferenceEquals(o, order));
        Assert.Equal(OrderState.Working, order.OrderState);
        Assert.Single(strategy.GetOrders(TradeSourceType.RealTime));

        // Change edits the quantity and limit on the same order object.
        strategy.Ctx.Orders.Change(order.Guid, quantity: 3, limitPrice: 10.75);
        Assert.Equal((3.0, 10.75), (order.Quantity, order.LimitPrice));

        // The account's report of a fill moves the strategy's position.
        order.FilledQuantity = 2;
        order.FillPrice = 10.75;
        // Adding the order back with a partial fill of 2 moves the strategy to long 2.
        account.AddOrder(order);
        Assert.Equal((MarketPosition.Long, 2.0), (strategy.Ctx.Position.MarketPosition, strategy.Ctx.Position.Quantity));

        strategy.Ctx.Orders.Cancel(order.Guid);
        Assert.Equal(OrderState.Cancelled, order.OrderState);

        var other = strategy.Ctx.Orders.SellLimit(1, 13)!;
        // CancelStrategyWorking cancels the strategy's other working orders.
        strategy.Ctx.Orders.CancelStrategyWorking();
        Assert.Equal(OrderState.Cancelled, other.OrderState);

        // Balance comes from StartingCapital, and Name is the account type's name.
        Assert.Equal(25000, strategy.Ctx.Account.Balance);
        Assert.Equal("LocalPaper", strategy.Ctx.Account.Name);
        Assert.Contains(strategy.Ctx.Account.Orders, o => ReferenceEquals(o, order));
    }

    [Fact]
    public async Task ChangeMovesTheStopAndTheLimitOfAStopLimitOrder()
    {
        // One strategy without an account (a backtest) changes its own order, the other's account does.
        var context = Context(10, 11);
        var backtest = new PlainStrategy();
        var live = new PlainStrategy { Account = new Account { AccountType = AccountType.LocalPaper, StartingCapital = 25000 } };
        context.AddScript(backtest);
        context.AddScript(live);
        context.Calculate();
        await GoRealTime(context, 11.5);

        foreach (var strategy in new[] { backtest, live })
        {
            // The same stop-limit change is checked without an account (backtest) and with one.
            // Both paths leave the order Working with both prices moved.
            var order = strategy.SubmitOrder(0, OrderAction.Buy, OrderType.StopLimit, 1, 12.25, 12);
            strategy.Ctx.Orders.Change(order.Guid, limitPrice: 12.75, stopPrice: 12.5);
            Assert.Equal((OrderState.Working, 12.75, 12.5), (order.OrderState, order.LimitPrice, order.StopPrice));
        }
    }

    [Fact]
    public void CachedIndicatorsAreReusedAndRunBeforeTheirUser()
    {
        // Closes 10 to 18 give a three-bar average easy to trace by hand.
        var context = Context(10, 12, 14, 16, 18);
        var user = new CacheUser();
        context.AddScript(user);

        context.Calculate();

        // Passing null and passing Close resolve to the same cached indicator. A different period
        // or a High input creates a new one.
        Assert.Same(user.First, user.Again);
        Assert.NotSame(user.First, user.Other);
        Assert.NotSame(user.First, user.OnHigh);
        Assert.Equal(3, user.First!.Period);
        // The cached indicator's Parent is the script that created it.
        Assert.Same(user, user.First.Parent);
        // Made on bar 3, it caught up first; then it runs before the strategy on every bar.
        Assert.Equal(new[] { 12.0, 14, 16 }, user.Seen);
        // Three distinct indicators are cached: period 3 on closes, period 2, and period 3 on
        // highs.
        Assert.Equal(3, context.GetIndicatorCache<ProbeSma>().Count());
        // The early averages use fewer closes: 10, then (10 + 12) / 2 = 11, then 12, 14, 16.
        Assert.Equal(new[] { 10.0, 11, 12, 14, 16 }, user.First.Avg.GetRange(0, 5));
    }

    [Fact]
    public async Task DetachedStrategiesKeepRunningUntilReleased()
    {
        // The client records subscriptions so the test can count them and push ticks through their
        // callbacks.
        var client = new LiveFeedClient();
        var connection = new LiveConnection(client);
        var (context, strategy) = DetachedRun(connection);
        var service = DetachedStrategyService.Instance;

        // Adopting fails when there are no series to subscribe. Adopting the same strategy again
        // succeeds without a second subscription.
        Assert.False(service.Adopt(context, strategy, connection, new List<DataSeriesParams>()));
        Assert.True(service.Adopt(context, strategy, connection, new List<DataSeriesParams> { context.DataSeriesParams }));
        Assert.True(service.Adopt(context, strategy, connection, new List<DataSeriesParams> { context.DataSeriesParams }));
        Assert.Single(client.Subscriptions);

        // Two ticks after the last close. The count is polled with WaitFor rather than asserted
        // right after Push.
        client.Push(BarTests.Tick(context.Candles[^1].ct.AddSeconds(1), 12, 1), BarTests.Tick(context.Candles[^1].ct.AddSeconds(2), 12.5, 1));
        await WaitFor(() => strategy.Ticks == 2);

        // Disabling the strategy drops its subscription, and enabling it again subscribes once
        // more.
        strategy.Enabled = false;
        Assert.Empty(client.Subscriptions);
        strategy.Enabled = true;
        Assert.Single(client.Subscriptions);

        // Release unsubscribes and terminates the strategy.
        service.Release(strategy);
        Assert.Empty(client.Subscriptions);
        Assert.Equal(State.Terminated, strategy.State);

        var (context2, strategy2) = DetachedRun(connection);
        var (context3, strategy3) = DetachedRun(connection);
        Assert.True(service.Adopt(context2, strategy2, connection, new List<DataSeriesParams> { context2.DataSeriesParams }));
        Assert.True(service.Adopt(context3, strategy3, connection, new List<DataSeriesParams> { context3.DataSeriesParams }));
        Assert.Equal(2, client.Subscriptions.Count);
        // ReleaseAll drops every adopted strategy's subscription.
        service.ReleaseAll();
        Assert.Empty(client.Subscriptions);

        // With NoRequests the client returns no live request, and adoption fails.
        client.NoRequests = true;
        var (context4, strategy4) = DetachedRun(connection);
        Assert.False(service.Adopt(context4, strategy4, connection, new List<DataSeriesParams> { context4.DataSeriesParams }));
    }

    [Fact]
    public void DetachedStrategyStopsWhenItsBacklogOverflows()
    {
        var client = new LiveFeedClient();
        var connection = new LiveConnection(client);
        var (context, strategy) = DetachedRun(connection);
        // A backlog limit of 2 against three pushed ticks forces the overflow path.
        context.MaxPendingTicks = 2;
        LiveDataResyncRequiredEventArgs? overflow = null;
        context.LiveDataResyncRequired += (_, e) => overflow = e;
        Assert.True(DetachedStrategyService.Instance.Adopt(context, strategy, connection, new List<DataSeriesParams> { context.DataSeriesParams }));

        var time = context.Candles[^1].ct;
        client.Push(BarTests.Tick(time, 1, 1), BarTests.Tick(time, 2, 1), BarTests.Tick(time, 3, 1));

        // The overflow raises LiveDataResyncRequired counting all 3 ticks, disables the strategy
        // and drops its subscription.
        Assert.NotNull(overflow);
        Assert.Equal(3, overflow!.RejectedTickCount);
        Assert.False(strategy.Enabled);
        Assert.Empty(client.Subscriptions);
        DetachedStrategyService.Instance.Release(strategy);
    }

    /// <summary>
    /// Two-bar context on the given connection, with a tick-counting strategy already run through
    /// the historical bars.
    /// </summary>
    private static (DataCalcContext, TickCounter) DetachedRun(IConnection connection)
    {
        var context = Context(10, 11);
        context.Connection = connection;
        var strategy = new TickCounter();
        context.AddScript(strategy);
        context.Calculate();
        return (context, strategy);
    }

    /// <summary>
    /// Polls up to 200 times at 25 ms (about 5 s), then asserts once more, so a timeout fails with
    /// a clear assertion.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(25);
        Assert.True(condition());
    }

    /// <summary>
    /// Records, per main bar, what it sees of extra series 1.
    /// </summary>
    private sealed class AlignRecorder : IndicatorBase
    {
        public bool AskForSeries { get; set; } = true;
        public List<int> ExtraBars { get; } = new();
        public List<int> ApiBars { get; } = new();
        public List<double> ExtraCloses { get; } = new();
        public int ExtraEvents { get; private set; }

        public override void OnStateChanged()
        {
            // Series requests are made during SetDefaults, before any data loads.
            if (State == State.SetDefaults && AskForSeries)
            {
                AddDataSeries(DataSeriesType.Minute, 30, "");
                AddDataSeries(DataSeriesType.Minute, 15, "");
            }
        }

        public override void OnBarUpdate()
        {
            // Updates for the extra series are only counted. Returning early keeps one list entry
            // per main bar.
            if (BarsInProgress == 1)
            {
                ExtraEvents++;
                return;
            }

            // Read even when the script made no request, which relies on series added to the
            // context.
            ExtraBars.Add(CurrentBars[1]);
            if (!AskForSeries)
                return;
            ApiBars.Add(Api.Series(1).CurrentBar);
            ExtraCloses.Add(Api.Series(1).Close[0]);
        }
    }

    /// <summary>
    /// The Display name becomes the host's Name.
    /// </summary>
    [GalteVan.SDK.Display(Name = "Probe")]
    public sealed class ProbeSdkStrategy : GalteVan.SDK.StrategyBase
    {
        public int Initialized;
        public int Disposed;
        public List<int> Bars { get; } = new();
        public List<GalteVan.SDK.Tick> Ticks { get; } = new();
        public GalteVan.SDK.OrderId LastOrder;
        public float Sma, Ema, Rsi, Macd;

        public override void OnInitialize() => Initialized++;

        public override void OnBar(int index)
        {
            Bars.Add(index);
            // Buys once, on the third bar.
            if (index == 2)
                LastOrder = BuyMarket(1);
            // The built-ins are recomputed every bar, so the fields hold the values from the last
            // bar.
            Sma = Ctx.Indicators.SMA(Ctx.Close, 3)[0];
            Ema = Ctx.Indicators.EMA(Ctx.Close, 3)[0];
            Rsi = Ctx.Indicators.RSI(Ctx.Close, 3)[0];
            Macd = Ctx.Indicators.MACD(Ctx.Close, 2, 3, 9)[0];
        }

        public override void OnTick(GalteVan.SDK.Tick tick) => Ticks.Add(tick);

        public override void OnDispose() => Disposed++;

        /// <summary>
        /// Exposes the protected SellMarket to the test.
        /// </summary>
        public GalteVan.SDK.OrderId Sell(float quantity) => SellMarket(quantity);
    }

    public sealed class ProbeHost : SdkStrategyHost<ProbeSdkStrategy>
    {
        /// <summary>
        /// Exposes the hosted SDK script to the test.
        /// </summary>
        public ProbeSdkStrategy Script => Sdk;
    }

    public sealed class DoubleSdkIndicator : GalteVan.SDK.IndicatorBase
    {
        /// <summary>
        /// Output[0] and Input[0] are the current bar.
        /// </summary>
        public override void OnBar(int index) => Output[0] = Input[0] * 2;
    }

    public sealed class DoubleHost : SdkIndicatorHost<DoubleSdkIndicator>
    {
    }

    public sealed class OwnOutputSdkIndicator : GalteVan.SDK.IndicatorBase
    {
        private readonly FloatList _own = new();

        /// <summary>
        /// Replaces Output during initialization; the host still copies this series into its chart
        /// series.
        /// </summary>
        public override void OnInitialize() => Output = _own;

        public override void OnBar(int index) => _own[0] = 100 + index;
    }

    public sealed class OwnOutputHost : SdkIndicatorHost<OwnOutputSdkIndicator>
    {
    }

    /// <summary>
    /// A one-value series: the setter ignores the index and stores the current value, while the
    /// getter returns it only for index 0 and 0 for any other index.
    /// </summary>
    private sealed class FloatList : GalteVan.SDK.ISeries<float>
    {
        private float _current;

        public float this[int index]
        {
            get => index == 0 ? _current : 0;
            set => _current = value;
        }

        public int Count => 1;
    }

    private sealed class PlainStrategy : StrategyBase
    {
    }

    private sealed class PlainIndicator : IndicatorBase
    {
    }

    private sealed class TickCounter : StrategyBase
    {
        /// <summary>
        /// Incremented with Interlocked and read by WaitFor from the test.
        /// </summary>
        public int Ticks;

        public override void OnTickUpdate(ICandle candle, ICandle tick) => Interlocked.Increment(ref Ticks);
    }

    public sealed class ProbeSma : IndicatorBase
    {
        /// <summary>
        /// Defaults to 14 in SetDefaults; cache users override it through the create callback.
        /// </summary>
        public int Period { get; set; }

        public Series<double> Avg { get; private set; } = null!;

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
                Period = 14;
            else if (State == State.DataLoaded)
                AddSeries(Avg = new Series<double>());
        }

        public override void OnBarUpdate()
        {
            // Averages up to Period of the latest inputs. CurrentBar is 1 on the first bar, so
            // early bars use fewer values and count is never zero there.
            var count = Math.Min(Period, CurrentBar);
            double sum = 0;
            for (var i = 0; i < count; i++)
                sum += Input[i];
            Avg[0] = sum / count;
        }
    }

    private sealed class CacheUser : StrategyBase
    {
        public ProbeSma? First, Again, Other, OnHigh;
        public List<double> Seen { get; } = new();

        public override void OnBarUpdate()
        {
            if (CurrentBar == 3)
            {
                // All four lookups happen on bar 3 only. The match callback selects a cached
                // instance, and the configure callback sets up a new one.
                First = Api.GetOrCreateIndicator<ProbeSma>(null, i => i.Period == 3, i => i.Period = 3);
                Again = Api.GetOrCreateIndicator<ProbeSma>(Close, i => i.Period == 3, i => i.Period = 3);
                Other = Api.GetOrCreateIndicator<ProbeSma>(null, i => i.Period == 2, i => i.Period = 2);
                OnHigh = Api.GetOrCreateIndicator<ProbeSma>(High, i => i.Period == 3, i => i.Period = 3);
            }

            if (First != null)
                Seen.Add(First[0]);
        }
    }

    /// <summary>
    /// Carries the series parameters for a live subscription.
    /// </summary>
    private sealed class LiveRequest : IRequest
    {
        public DataSeriesParams Params { get; init; } = null!;
    }

    private sealed class LiveConnection : IConnection
    {
        public LiveConnection(IDataProviderClient client) => Client = client;
        public int Id { get; set; } = 7;
        public string Name { get; set; } = "Live test";
        public string DataProvider { get; set; } = "Test";
        public int DataProviderId { get; set; }
        public bool IsConnected { get; set; } = true;
        public IDataProviderClient Client { get; set; }
        public void Connect() { }
        public void Disconnect() { }
    }

    /// <summary>
    /// A data provider client that hands live ticks to whoever subscribed.
    /// </summary>
    private sealed class LiveFeedClient : IDataProviderClient
    {
        /// <summary>
        /// Each entry pairs the request with its callback, so unsubscribing can find the exact one.
        /// </summary>
        public List<(IRequest Request, Action<string, IEnumerable<ICandle>> Callback)> Subscriptions { get; } = new();
        public bool NoRequests { get; set; }

        public void Push(params ICandle[] ticks)
        {
            // Iterates a copy, so a callback may unsubscribe during the push without breaking the
            // enumeration. Every tick is sent under the symbol used in Params.
            foreach (var subscription in Subscriptions.ToList())
                subscription.Callback("ESH6", ticks);
        }

        public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams) =>
            NoRequests ? null! : new LiveRequest { Params = dataSeriesParams };

        public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback) =>
            Subscriptions.Add((request, callback));

        public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback) =>
            Subscriptions.RemoveAll(s => ReferenceEquals(s.Request, request) && s.Callback == callback);

        public string ServerName { get; set; } = "test";
        public TimeSpan TimestampOffset { get; set; }
        public string Message { get; set; } = string.Empty;
        public bool IsTestMode { get; set; }
        public EventHandler<IResponse> OrderStatusChanged { get; set; } = null!;
        public EventHandler<IResponse> PositionChanged { get; set; } = null!;
        public EventHandler<IResponse> AccountChanged { get; set; } = null!;
        /// <summary>
        /// Calls the tests don't make throw NotSupportedException. Connect, InitAccount and
        /// Disconnect succeed without doing anything.
        /// </summary>
        public Task<IResponse> TestConnection(IRequest request) => throw new NotSupportedException();
        public Task<bool> Connect(IRequest request = null!) => Task.FromResult(true);
        public Task<bool> SubscribeToOrderRouting(IRequest request) => throw new NotSupportedException();
        public Task<IResponse> GetInstruments(IRequest request = null!) => throw new NotSupportedException();
        public Task<object> GetInstrument(IRequest request) => throw new NotSupportedException();
        public Task<IResponse> FindInstruments(IRequest request) => throw new NotSupportedException();
        public Task<IResponse> GetHistoricalData(IRequest request) => throw new NotSupportedException();
        public Task InitAccount() => Task.CompletedTask;
        public Task SubmitOrder(IRequest request) => throw new NotSupportedException();
        public Task CancelOrder(IRequest request) => throw new NotSupportedException();
        public Task ChangeOrder(IRequest request) => throw new NotSupportedException();
        public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate) => throw new NotSupportedException();
        public Task Disconnect() => Task.CompletedTask;
    }
}
