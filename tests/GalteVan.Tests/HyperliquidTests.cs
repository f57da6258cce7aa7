/*
 * Runs the Hyperliquid connection end to end against in-process HyperliquidStandInServer
 * instances. It covers listing instruments, historical and live candles, charts and strategies
 * over minute and month series, and market depth with L4 books. It also covers account balances
 * and sockets, order routing and rejections, the archive candle builder and the wallet-connect
 * flow. Each test calls Server() to start a server seeded with the same markets, then Load() to
 * write a Connections row, have the session load it and connect it. Both helpers record what they
 * create in _servers and _rows, and DisposeAsync uses those lists to undo it. Asynchronous effects
 * are awaited by polling with WaitFor, which fails after ten seconds.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Hyperliquid;
using GalteVan.Core.DataProviders.Hyperliquid.Archive;
using GalteVan.Core.DataProviders.Hyperliquid.Enums;
using GalteVan.Core.DataProviders.Hyperliquid.Models.MarketData;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using HyperliquidStandIn;
using Microsoft.EntityFrameworkCore;
using HyperliquidConnection = GalteVan.Core.DataProviders.Hyperliquid.Hyperliquid;

namespace GalteVan.Tests
{
    /// <summary>
    /// The Hyperliquid connection against the Hyperliquid stand-in server: each test starts its own
    /// server on a free port and points the connection's API Address option at it, and removes the
    /// connections, accounts and rows it made.
    /// </summary>
    [Collection("Session")]
    public class HyperliquidTests : IAsyncLifetime
    {
        /// <summary>
        /// Wallet address whose funds, positions and orders most tests set up on the server; the
        /// connection is pointed at it through the MainWalletAddress option.
        /// </summary>
        private const string MainWallet = "0x1234567890abcdef1234567890abcdef12345678";
        /// <summary>
        /// Private key of the API (agent) wallet; tests derive its address with
        /// EvmWalletValidator.DeriveAddressFromPrivateKey and approve that address for MainWallet
        /// on the server before orders can be signed with it.
        /// </summary>
        private const string AgentKey = "0x4c0883a69102937d6231471b5dbb6204fe5129617082792ae468d01a3f362318";
        /// <summary>
        /// Builder address taken from HyperliquidSettings, so the fee approvals the tests make on
        /// the server match the builder the client checks for.
        /// </summary>
        private const string Builder = HyperliquidSettings.BuilderAddress;

        /// <summary>
        /// Ids of the Connections rows Load wrote; DisposeAsync uses them to find the session's
        /// connections and to delete the rows, so the shared Session collection is left as it was.
        /// </summary>
        private readonly List<int> _rows = new();
        /// <summary>
        /// Servers started by Server(), disposed last in DisposeAsync; a test that disposes a
        /// server itself removes it from here first so it is not disposed twice.
        /// </summary>
        private readonly List<HyperliquidStandInServer> _servers = new();

        /// <summary>
        /// Nothing to prepare per test: each test starts its own server and connection.
        /// </summary>
        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// Tears down in a fixed order: the time zone is reset for the theories that changed it,
        /// then each connection this test made is disconnected and removed from the session with
        /// the accounts that point at it. Then its rows are deleted, and only after that are the
        /// servers stopped, so no connection is still talking to a server that is gone.
        /// </summary>
        public async Task DisposeAsync()
        {
            TestHome.SetTimeZone(null);
            foreach (var connection in Session.Instance.ConfiguredConnections.Where(x => _rows.Contains(x.Id)).ToList())
            {
                await connection.DisconnectAsync();
                Session.Instance.ConfiguredConnections.Remove(connection);
                // Accounts are matched by reference to the connection object, because several test
                // connections can coexist and only this one's accounts must go.
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection)).ToList())
                    Session.Instance.Accounts.Remove(account);
            }

            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                // Options are included so the connection's option rows are loaded and deleted
                // together with the connection rows.
                context.Connections.RemoveRange(context.Connections.Include(x => x.Options).Where(x => _rows.Contains(x.Id)));
                context.SaveChanges();
            }

            foreach (var server in _servers)
                await server.DisposeAsync();
        }

        /// <summary>
        /// Seeds resting orders on both sides of BTC, then checks the instruments the connection
        /// lists. Server() adds five markets, but OLD is delisted and does not appear, so exactly
        /// four symbols come back: the two perpetuals first, then the two spot markets. It also
        /// checks that a connection whose address has no listener stays disconnected and logs the
        /// failed /info request.
        /// </summary>
        [Fact]
        public async Task Connect_ListsPerpetualsAndSpot_RefusedServerNotConnected()
        {
            var server = await Server();
            server.AddRestingOrder("BTC", true, 64990m, 1m);
            server.AddRestingOrder("BTC", false, 65010m, 2m);
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);

            var instruments = (await connection.GetInstruments()).Cast<HyperliquidInstrument>().ToList();
            Assert.Equal(new[] { "BTC", "kPEPE", "@107", "PURR/USDC" }.OrderBy(x => x), instruments.Select(x => x.Symbol).OrderBy(x => x));
            Assert.Equal(new[] { HyperliquidMarketType.Perpetual, HyperliquidMarketType.Perpetual, HyperliquidMarketType.Spot, HyperliquidMarketType.Spot }, instruments.Select(x => x.Type));
            var btc = instruments.Single(x => x.Symbol == "BTC");
            // BTC was added with 5 size decimals, 40x leverage and a 65000 price, which come back
            // as QuantityDecimals, MaxLeverage, the mid and mark prices, and a description with a
            // -PERP suffix.
            Assert.Equal((40, 5, 65000.0, 65000.0, "BTC-PERP"), (btc.MaxLeverage, btc.QuantityDecimals, btc.MidPrice, btc.MarkPrice, btc.Description));
            // Five significant figures at 65000 leave no decimals; the lot is one unit of 5 size decimals.
            Assert.Equal((1.0, 0.00001), (btc.TickSize, btc.LotSize));
            // kPEPE was added with onlyIsolated: true, and the flag reaches the instrument.
            Assert.True(instruments.Single(x => x.Symbol == "kPEPE").OnlyIsolated);
            // HYPE was added under the name @107, and the listed symbol, description and index
            // follow that name rather than the token's name.
            Assert.Equal("Spot #107 - spot - @107", instruments.Single(x => x.Symbol == "@107").Description);
            Assert.Equal((2, 1), (instruments.Single(x => x.Symbol == "@107").QuantityDecimals, instruments.Single(x => x.Symbol == "@107").Index));

            // Nothing listens on this one's address.
            var refused = await Load(null, ("ApiAddress", "http://127.0.0.1:" + FreePort()));
            // The log line gives the state change and the cause, so the test waits for it rather
            // than for IsConnected, which is false from the start.
            WaitFor(() => LogController.SnapshotLogLines().Any(x => x.Contains($"{refused.Name}: connecting -> disconnected. Hyperliquid /info request failed")));
            Assert.False(refused.IsConnected);
        }

        /// <summary>
        /// Starts the HyperliquidStandIn program as a separate process, with one perpetual and one
        /// spot market given as command-line arguments. It checks that the connection lists exactly
        /// those two with their prices, so the program's argument format is tied to what it serves.
        /// </summary>
        [Fact]
        public async Task StandInStartedByItself_ListsThePerpetualAndTheSpotMarketOfItsCommandLine()
        {
            // Disposed at the end of the test by the using declaration, which stops the process.
            using var standIn = new StandInProgram("HyperliquidStandIn", "BTC:5:40:65000", "PURR/USDC:0:0.2");
            var connection = await Load(null, ("ApiAddress", standIn.Address));
            WaitFor(() => connection.IsConnected);

            var instruments = (await connection.GetInstruments()).Cast<HyperliquidInstrument>().ToList();

            Assert.Equal(new[] { ("BTC", HyperliquidMarketType.Perpetual, 65000.0), ("PURR/USDC", HyperliquidMarketType.Spot, 0.2) },
                instruments.Select(x => (x.Symbol, x.Type, x.MarkPrice)));
        }

        /// <summary>
        /// Builds one-minute candles from the server's trades and checks both error paths. In the
        /// first, the library's candleSnapshot request is refused and the direct /info request is
        /// used. In the second, every attempt is refused and an InvalidOperationException is
        /// thrown. The minute is truncated to a whole minute ten minutes back, so every trade is in
        /// the past and within the half-hour request window.
        /// </summary>
        [Fact]
        public async Task HistoricalCandles_FromTrades_RateLimitedLibraryFallsBackToDirectInfo_BothFailingThrows()
        {
            var server = await Server();
            var minute = DateTime.UtcNow.AddMinutes(-10);
            // Seconds and below are dropped, so for example 12:34:56.7 becomes 12:34:00; the
            // trades then fall at :05, :20 and :40 of that minute and at :01 two minutes later.
            minute = new DateTime(minute.Year, minute.Month, minute.Day, minute.Hour, minute.Minute, 0, DateTimeKind.Utc);
            server.AddTrade("BTC", true, 100m, 1m, minute.AddSeconds(5));
            server.AddTrade("BTC", false, 104m, 2m, minute.AddSeconds(20));
            server.AddTrade("BTC", true, 98m, 1m, minute.AddSeconds(40));
            server.AddTrade("BTC", true, 101m, 3m, minute.AddMinutes(2).AddSeconds(1));
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);
            var request = connection.Client.GetHistoricalDataRequest(Series("BTC", 1), minute.AddMinutes(-30), DateTime.UtcNow);

            // The three trades of the first minute make one candle: open 100 (first), high 104,
            // low 98, close 98 (last), volume 1 + 2 + 1 = 4, count 3. The minute after has no
            // trade and no candle, so the second candle is at minute + 2.
            var candles = (await connection.GetHistoricalData(request)).ToList();
            Assert.Equal(new[] { minute, minute.AddMinutes(2) }, candles.Select(x => x.Time));
            Assert.Equal((100.0, 104.0, 98.0, 98.0, 4.0, 3), (candles[0].Open, candles[0].High, candles[0].Low, candles[0].Close, candles[0].Volume, candles[0].Count));
            // CloseTime is the end of the candle's minute, one minute after its Time.
            Assert.Equal(minute.AddMinutes(1), candles[0].CloseTime);

            // The library's request is refused; the direct /info request gets the candles.
            server.RefuseInfo("candleSnapshot", 1);
            candles = (await connection.GetHistoricalData(request)).ToList();
            Assert.Equal((2, minute.AddMinutes(1)), (candles.Count, candles[0].CloseTime));
            Assert.Contains(LogController.SnapshotDebugLines(), x => x.Contains("Direct historical fallback used for BTC OneMinute") && x.Contains("received 2 candles"));

            // Refused for the library and all three direct attempts: nothing came back, so it throws.
            server.RefuseInfo("candleSnapshot", 4);
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => connection.GetHistoricalData(request));
            Assert.Contains("Hyperliquid historical data request failed for BTC", error.Message);
        }

        /// <summary>
        /// Subscribes one-minute and seven-minute BTC series to live data, then sends one trade.
        /// The one-minute series receives two candles for that trade, one of them the
        /// aggregated-volume kline. The seven-minute series receives a single candle built from the
        /// trade alone. After both unsubscribe, a second trade reaches neither.
        /// </summary>
        [Fact]
        public async Task LiveData_TradesAndCandles_SevenMinutesFromTradesOnly_UnsubscribeStops()
        {
            var server = await Server();
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);
            var client = connection.Client;
            var oneMinute = client.GetLiveDataRequest(Series("BTC", 1));
            var sevenMinutes = client.GetLiveDataRequest(Series("BTC", 7));
            var oneMinuteCandles = new ConcurrentQueue<ICandle>();
            var sevenMinuteCandles = new ConcurrentQueue<ICandle>();
            Action<string, IEnumerable<ICandle>> onOneMinute = (_, x) => { foreach (var c in x) oneMinuteCandles.Enqueue(c); };
            Action<string, IEnumerable<ICandle>> onSevenMinutes = (_, x) => { foreach (var c in x) sevenMinuteCandles.Enqueue(c); };
            // The subscriptions are made in the background; each is given time to be confirmed.
            client.SubscribeToLive(oneMinute, onOneMinute);
            await Task.Delay(1000);
            client.SubscribeToLive(sevenMinutes, onSevenMinutes);
            await Task.Delay(1000);

            // The second argument is false, a sell, and the asserted split puts its 0.5 in
            // BidVolume with nothing in AskVolume.
            server.AddTrade("BTC", false, 65000m, 0.5m, DateTime.UtcNow);
            WaitFor(() => oneMinuteCandles.Any(x => x.IsAggVolume));
            // The seven-minute series gets exactly one candle for the trade: close 65000, volume
            // 0.5, one trade.
            var tick = Assert.Single(sevenMinuteCandles);
            Assert.Equal((65000.0, 0.5, 0.5, 0.0, 1), (tick.C, tick.V, tick.BidVolume, tick.AskVolume, tick.TradeCount ?? 0));
            var kline = oneMinuteCandles.Single(x => x.IsAggVolume);
            Assert.Equal((65000.0, 0.5, 1), (kline.C, kline.V, kline.TradeCount ?? 0));
            // The one-minute series holds the trade's own candle and the kline, two in all.
            Assert.Equal(2, oneMinuteCandles.Count);

            client.UnSubscribeFromLive(oneMinute, onOneMinute);
            client.UnSubscribeFromLive(sevenMinutes, onSevenMinutes);
            // Unsubscribing also takes effect in the background, so the test waits before and
            // after sending the next trade.
            await Task.Delay(300);
            server.AddTrade("BTC", true, 65100m, 1m, DateTime.UtcNow);
            await Task.Delay(300);
            // Still one candle: the trade at 65100 was not delivered to the removed handler.
            Assert.Single(sevenMinuteCandles);
        }

        /// <summary>
        /// Opens a one-minute chart early in a minute that has already traded, checks that its bar
        /// opens at that minute's first trade, and adds a strategy to the open chart. The strategy
        /// must see each bar exactly once. It runs under UTC and two other time zones, so bar times
        /// must not shift with the local zone.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("America/New_York")]
        [InlineData("Asia/Tokyo")]
        public async Task Chart_OfOneMinute_OpenedWithinAMinute_OpensItsBarAtTheMinutesFirstTrade_AndAStrategyAddedToTheOpenChartGetsEachBarOnce(string zone)
        {
            TestHome.SetTimeZone(zone);
            var server = await Server();
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);
            // The chart opens in the first half of the minute under way, which has traded 1 @103 and 0.5 @105; two minutes before, 1 @100.
            while (DateTime.UtcNow.Second is < 3 or >= 30)
                await Task.Delay(200);
            var now = DateTime.UtcNow;
            // Truncates to the minute by removing the ticks past a whole minute; for example
            // 12:34:10.5 gives 12:34:00, and closed is then 12:32:00.
            var minute = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            var closed = minute.AddMinutes(-2);
            server.AddTrade("BTC", true, 100m, 1m, closed);
            server.AddTrade("BTC", true, 103m, 1m, minute.AddSeconds(1));
            server.AddTrade("BTC", true, 105m, 0.5m, minute.AddSeconds(2));
            var series = Series("BTC", 1);
            var context = new DataCalcContext(series, connection);
            // History from five minutes before closed to five minutes after the minute covers both
            // the closed bar and the minute under way.
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, closed.AddMinutes(-5), minute.AddMinutes(5)))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            // The subscriptions are made in the background; they are given time to be confirmed.
            await Task.Delay(2000);
            // A trade stamped 0.4 s before the minute comes late (it is dropped), then 2 @104.
            server.AddTrade("BTC", true, 102m, 1m, minute.AddSeconds(-0.4));
            server.AddTrade("BTC", false, 104m, 2m, minute.AddSeconds(20));
            // The late trade at minute − 0.4 s is not counted; with 2 @104 the bar holds 1 + 0.5 +
            // 2 = 3.5, and there are still only two candles, closed and minute.
            WaitFor(() => context.Candles.Count == 2 && context.LastCandle.V == 3.5);

            // As the chart window adds a strategy: added, its series loaded, calculated, followed.
            var strategy = new BarRecorder();
            await ChartWindowSteps.AddStrategy(chart, strategy);
            // The sell at :40 sets the minute's low and close to 99 and its volume to 4.5; the
            // trade at 65 s falls in the next minute, opens a third candle and so closes the
            // minute's bar.
            server.AddTrade("BTC", false, 99m, 1m, minute.AddSeconds(40));
            server.AddTrade("BTC", true, 101m, 1m, minute.AddSeconds(65));

            WaitFor(() => context.Candles.Count == 3 && strategy.Bars.Any(x => x.Time == minute));
            var bar = context.Candles[1];
            // Bar of the minute: open 103 (first trade at :01), high 105, low 99, close 99, volume
            // 1 + 0.5 + 2 + 1 = 4.5.
            Assert.Equal((minute, 103.0, 105.0, 99.0, 99.0, 4.5), (bar.t, bar.O, bar.H, bar.L, bar.C, bar.V));
            // The strategy's bars are (time, volume) pairs: the closed bar once with 1 and the
            // minute's bar once, whole, with 4.5.
            Assert.Equal(new[] { (closed, 1.0), (minute, 4.5) }, strategy.Bars);
            chart.Close();
            // The strategy is taken out of the shared session list so later tests do not see it.
            Session.Instance.Strategies.Remove(strategy);
        }

        /// <summary>
        /// A seven-minute chart and a script's seven-minute series on a one-minute chart are both
        /// built from one-minute candles, and both include the minute under way with its live
        /// trade. The bars also go to the store and are read back from there. A fresh symbol from
        /// TestStore keeps stored bars from other runs out of the result.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("America/New_York")]
        public async Task SevenMinuteChart_AndAScriptsSevenMinuteSeries_AreMadeFromOneMinuteCandles_WithTheMinuteUnderWay(string zone)
        {
            TestHome.SetTimeZone(zone);
            // The minute under way stays under way while the history loads.
            while (DateTime.UtcNow.Second >= 45)
                await Task.Delay(200);
            var minute = DateTime.UtcNow;
            minute = new DateTime(minute.Ticks - minute.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            // The seven-minute slot start is the minute's tick count floored to a multiple of
            // seven minutes, so slot ≤ minute < slot + 7 and slot − 7 is the start of the slot
            // before.
            var slot = new DateTime(minute.Ticks - minute.Ticks % TimeSpan.FromMinutes(7).Ticks, DateTimeKind.Utc);
            var server = await Server();
            var coin = TestStore.NewSymbol("HS");
            server.AddPerp(coin, 2, 10, 100m);
            // The slot before trades 1 @100 in its first minute and 2 @102 in its third; before opening, the minute under way trades 1 @101.
            server.AddTrade(coin, true, 100m, 1m, slot.AddMinutes(-7).AddSeconds(5));
            server.AddTrade(coin, false, 102m, 2m, slot.AddMinutes(-5).AddSeconds(5));
            server.AddTrade(coin, true, 101m, 1m, minute);
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);
            var series = Series(coin, 7);
            series.PeriodStart = slot.AddMinutes(-7);
            series.PeriodEnd = slot.AddMinutes(7);
            var context = new DataCalcContext(series, connection);
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, series.PeriodStart, series.PeriodEnd))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            try
            {
                chart.Open();
                await Task.Delay(1000);
                // Live, the minute under way trades 0.5 @99.
                server.AddTrade(coin, false, 99m, 0.5m, minute.AddSeconds(59));
                WaitFor(() => context.Candles.Count > 0 && context.Candles[^1].C == 99);
                chart.Close();

                // The second bar is the slot under way: 1 @101 then 0.5 @99, giving open and high
                // 101, low and close 99, volume 1.5.
                var bars = new[] { (slot.AddMinutes(-7), 100.0, 102.0, 100.0, 102.0, 3.0), (slot, 101, 101, 99, 99, 1.5) };
                Assert.Equal(bars, context.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // A 1-minute series has the minute under way too, still forming.
                var last = (await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(Series(coin, 1), minute, series.PeriodEnd))).Last();
                Assert.Equal((minute, 1.5, false), (last.Time, last.Volume!.Value, last.IsClosed));
                // A script's AddDataSeries(Minute, 7) on a 1-minute chart loads the same bars, and stores them.
                var scripted = new DataCalcContext(new DataSeriesParams { Instrument = series.Instrument, DataSeriesType = DataSeriesType.Minute, PeriodStart = series.PeriodStart, PeriodEnd = series.PeriodEnd }, connection);
                scripted.AddScript(new BinanceTests.SevenMinuteSeries());
                await scripted.LoadPendingDataSeriesAsync();
                Assert.Equal(bars, scripted.ExtraDataSeries[0].Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // Reads the seven-minute series back through HistoricalDataManager to check that
                // the scripted load stored the same two bars.
                var stored = await new HistoricalDataManager(scripted).GetData(series, default, true, false, false);
                Assert.Equal(bars, stored.Select(x => (x.Time, x.Open!.Value, x.High!.Value, x.Low!.Value, x.Close!.Value, x.Volume!.Value)));
            }
            finally
            {
                // Deletes the symbol's stored data even if an assertion failed, so later runs
                // start empty.
                TestStore.Delete(coin);
            }
        }

        /// <summary>
        /// Sets up twelve one-minute trades and hands the chart and script steps to
        /// ChartWindowSteps. The five-minute bars a script gets on a second chart of the coin must
        /// come from the store together with the minute each bar ends in.
        /// </summary>
        [Fact]
        public async Task Script_OnASecondChartOfItsCoin_GetsEachFiveMinuteBarFromTheStoreWithTheMinuteItEndsIn()
        {
            var server = await Server();
            var coin = TestStore.NewSymbol("HX");
            server.AddPerp(coin, 2, 10, 100m);
            // One trade a minute for twelve minutes from a five-minute slot half an hour ago.
            var ago = DateTime.UtcNow.AddMinutes(-30);
            var series = Series(coin, 1);
            // PeriodStart is thirty minutes ago floored to a five-minute multiple of ticks, and
            // twelve minutes from it hold two whole five-minute slots and two minutes of the
            // third.
            series.PeriodStart = new DateTime(ago.Ticks - ago.Ticks % TimeSpan.FromMinutes(5).Ticks, DateTimeKind.Utc);
            series.PeriodEnd = series.PeriodStart.AddMinutes(12);
            for (var i = 0; i < 12; i++)
                server.AddTrade(coin, true, 100m + i, 1m, series.PeriodStart.AddMinutes(i).AddSeconds(5));
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);
            try
            {
                // The five-minute bars of the first two slots come with the minute they end in, also from the store.
                await ChartWindowSteps.TwoNewChartsGiveEachFiveMinuteBarWithTheMinuteItEndsIn(connection, series);
            }
            finally
            {
                TestStore.Delete(coin);
            }
        }

        /// <summary>
        /// Opens a month chart and a one-minute chart covering the previous month to the next, then
        /// adds a strategy with a one-month series to the one-minute chart. Month bars must start
        /// on the 1st at midnight UTC. The month under way must take the live trades, and a trade
        /// stamped in the next month must open the next month's bar.
        /// </summary>
        [Fact]
        public async Task MonthChart_AndAStrategysMonthSeries_OpenOnThe1st_AndTheMonthUnderWayTakesTheLiveTrades()
        {
            var server = await Server();
            var coin = TestStore.NewSymbol("HM");
            server.AddPerp(coin, 2, 10, 300m);
            var now = DateTime.UtcNow;
            // The first of the current month at midnight UTC; before and next are the months on
            // either side and bound the charts' periods.
            var month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var (before, next) = (month.AddMonths(-1), month.AddMonths(1));
            // The month before trades 1 @290 on its 20th; this month 1 @300 on its 1st and 2 @310 a second ago.
            server.AddTrade(coin, true, 290m, 1m, before.AddDays(19));
            server.AddTrade(coin, true, 300m, 1m, month.AddSeconds(1));
            server.AddTrade(coin, true, 310m, 2m, now.AddSeconds(-1));
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);
            // A month chart and a 1-minute chart from the month before, opened as the main window opens them;
            // the chart window adds a strategy with the month series to the 1-minute chart.
            var charts = new List<Chart.Classes.Chart>();
            foreach (var type in new[] { DataSeriesType.Month, DataSeriesType.Minute })
            {
                var series = new DataSeriesParams { Instrument = new Instrument { Symbol = coin }, DataSeriesType = type, DataSeriesValue = 1, PeriodStart = before, PeriodEnd = next };
                var context = new DataCalcContext(series, connection);
                // The month chart loads from the month before; the one-minute chart only from five
                // minutes ago, which is enough to follow live trades.
                context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, type == DataSeriesType.Month ? before : now.AddMinutes(-5), next))).Select(Session.MapHistoricalCandle));
                context.Calculate();
                charts.Add(new Chart.Classes.Chart(context));
                charts[^1].Open();
            }

            // Months = 1 gives the recorder a one-month series; its FiveMinuteBars list records
            // the bars it receives from that series.
            var strategy = new BarRecorder { Months = 1 };
            try
            {
                await ChartWindowSteps.AddStrategy(charts[1], strategy);
                await Task.Delay(2000);
                // Live: 0.5 @312 and 0.25 @303, then 1 @330 and 0.5 @331 in the first two minutes of the next month.
                server.AddTrade(coin, true, 312m, 0.5m, DateTime.UtcNow);
                server.AddTrade(coin, false, 303m, 0.25m, DateTime.UtcNow);
                server.AddTrade(coin, true, 330m, 1m, next.AddSeconds(30));
                server.AddTrade(coin, true, 331m, 0.5m, next.AddSeconds(65));

                // This month: 1 @300 on the 1st, 2 @310, then 0.5 @312 and 0.25 @303, giving open
                // 300, high 312, low 300, close 303, volume 1 + 2 + 0.5 + 0.25 = 3.75.
                var bars = new[] { (before, 290.0, 290.0, 290.0, 290.0, 1.0), (month, 300, 312, 300, 303, 3.75) };
                WaitFor(() => strategy.FiveMinuteBars.Count == 2 && charts[0].DataCalcContext.LastCandle.V == 1.5);
                // The month chart also has the next month's bar, made from 1 @330 and 0.5 @331:
                // open and low 330, high and close 331, volume 1.5.
                Assert.Equal(bars.Append((next, 330, 331, 330, 331, 1.5)), charts[0].DataCalcContext.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // The strategy is given the month before with the first minute that closes, and this month once, whole, as the next one opens.
                Assert.Equal(bars, strategy.FiveMinuteBars);
            }
            finally
            {
                // Charts are closed and the strategy and stored symbol removed even if an
                // assertion failed, since the Session and the store are shared with other tests.
                charts.ForEach(chart => chart.Close());
                Session.Instance.Strategies.Remove(strategy);
                TestStore.Delete(coin);
            }
        }

        /// <summary>
        /// Hands a two-month chart and a strategy's two-month series to ChartWindowSteps, under UTC
        /// and one other time zone. The callback lets those steps send buy trades on the new coin.
        /// The second delegate waits two seconds wherever the steps need subscriptions to be
        /// confirmed.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("America/New_York")]
        public async Task TwoMonthChart_AndAStrategysTwoMonthSeries_HoldTwoMonthBarsFromJanuary_AndTheLiveTrade(string zone)
        {
            TestHome.SetTimeZone(zone);
            var server = await Server();
            var coin = TestStore.NewSymbol("H2");
            server.AddPerp(coin, 2, 10, 100m);
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);
            // The subscriptions are made in the background; they are given time to be confirmed.
            await ChartWindowSteps.TwoMonthSeriesOnAChartAndInAStrategy(connection, new Instrument { Symbol = coin }, (price, size, time) => server.AddTrade(coin, true, price, size, time), () => Task.Delay(2000));
        }

        /// <summary>
        /// Checks market depth in three ways: the snapshot, the stream, and the L4 book. The L4
        /// book is checked once from the premium socket and once, without premium options, from the
        /// official book. The premium options point the premium WebSocket at the server's /l4 path
        /// on the same port.
        /// </summary>
        [Fact]
        public async Task MarketDepth_SnapshotAndStream_L4FromPremiumSocket_OfficialBookWithoutIt()
        {
            var server = await Server();
            server.AddRestingOrder("BTC", true, 64990m, 1m);
            // A second bid at the same price from another owner, so the level sums two orders.
            server.AddRestingOrder("BTC", true, 64990m, 0.5m, "0x00000000000000000000000000000000000000bb");
            server.AddRestingOrder("BTC", false, 65010m, 2m);
            var connection = await Load(server, ("MarketDataTier", "Pro"), ("PremiumDataProvider", "Custom"), ("PremiumWebSocketUrl", $"ws://127.0.0.1:{server.BaseAddress.Port}/l4"));
            WaitFor(() => connection.IsConnected);
            var client = (HyperliquidClient)connection.Client;
            var instrument = new Instrument { Symbol = "BTC", ConnectionId = connection.Id, Exchanges = "Perpetual" };

            var snapshot = await client.GetMarketDepthAsync(instrument, 5);
            // The 64990 level aggregates both bids: size 1 + 0.5 = 1.5 from 2 orders.
            Assert.Equal((64990.0, 1.5, 2), (snapshot.BestBid, snapshot.Bids[0].Size, snapshot.Bids[0].OrderCount));
            Assert.Equal(65010.0, snapshot.BestAsk);

            var updates = new ConcurrentQueue<MarketDepthUpdatedEventArgs>();
            client.MarketDepthUpdated += (_, e) => updates.Enqueue(e);
            await client.EnsureMarketDepthSubscriptionAsync(instrument, 5);
            server.AddRestingOrder("BTC", false, 65005m, 1m);
            WaitFor(() => updates.Any(x => x.Snapshot.BestAsk == 65005.0));
            // The instrument key is the connection id, the Exchanges value upper-cased and the
            // symbol.
            Assert.Equal($"{connection.Id}:PERPETUAL:BTC", updates.Last().InstrumentKey);
            // The last streamed snapshot is also kept by the client and can be read back without a
            // request.
            Assert.True(client.TryGetMarketDepthSnapshot(instrument, out var cached));
            Assert.Equal(65005.0, cached.BestAsk);

            // The premium socket lists each order with its owner.
            var l4 = new ConcurrentQueue<HyperliquidL4BookMessage>();
            Assert.True(await client.ConnectPremiumMarketData());
            // The symbol is given in lower case here, and the L4 subscription still finds BTC.
            Assert.True(await client.SubscribeToL4Book("btc", (_, m) => l4.Enqueue(m)));
            WaitFor(() => l4.Any(x => x.Orders.Count > 0));
            var book = l4.First(x => x.Orders.Count > 0);
            Assert.True(book.IsSnapshot);
            // The first non-empty message is a snapshot that lists the two 64990 bids separately,
            // each with its owner, rather than as one level.
            Assert.Equal(2, book.Orders.Count(x => x.IsBid && x.Price == 64990m));
            Assert.Contains(book.Orders, x => x.UserAddress == "0x00000000000000000000000000000000000000bb" && x.Size == 0.5m);

            // Without premium data the same call streams the official book, one entry per level.
            var plain = (HyperliquidClient)(await Load(server)).Client;
            var official = new ConcurrentQueue<HyperliquidL4BookMessage>();
            Assert.True(await plain.SubscribeToL4Book("BTC", (_, m) => official.Enqueue(m)));
            WaitFor(() => !official.IsEmpty);
            Assert.Equal("Hyperliquid Official Book", official.First().Provider);
            // The official book has one entry per level: the 64990 bid, and the 65005 and 65010
            // asks, three in all.
            Assert.Equal(3, official.First().Orders.Count);
        }

        /// <summary>
        /// Subscribes a HyperliquidPremiumDataClient directly to the server's /l4 socket and then
        /// stops the server under it. The test passes if disposing the client afterwards completes
        /// without an exception.
        /// </summary>
        [Fact]
        public async Task PremiumSocket_DroppedByTheServer_IsDisposedWithoutError()
        {
            var server = await Server();
            var premium = new GalteVan.Core.DataProviders.Hyperliquid.MarketData.HyperliquidPremiumDataClient("Custom", $"ws://127.0.0.1:{server.BaseAddress.Port}/l4");
            var books = new ConcurrentQueue<HyperliquidL4BookMessage>();
            premium.L4BookUpdated += (_, m) => books.Enqueue(m);
            await premium.SubscribeL4BookAsync("BTC");
            WaitFor(() => !books.IsEmpty);

            // The server goes away without a close handshake, which ends the receive loop with a socket error.
            _servers.Remove(server);
            await server.DisposeAsync();
            // Gives the receive loop time to hit the socket error before the client is disposed.
            await Task.Delay(500);
            await premium.DisposeAsync();
        }

        /// <summary>
        /// Builds an account with a filled order and a position, then connects by address only and
        /// checks the balance, the position and the streamed deposit. The order is placed by a
        /// separate HyperliquidClient signed with the agent key, after the agent and the builder
        /// fee were approved.
        /// </summary>
        [Fact]
        public async Task AccountState_BalancesPositionsOrders_ThenAccountSocketUpdates()
        {
            var server = await Server();
            server.Deposit(MainWallet, 1000m);
            // Another trader's sell rests; the wallet's own bid rests below it.
            server.AddRestingOrder("BTC", false, 100m, 2m);
            server.ApproveAgent(MainWallet, EvmWalletValidator.DeriveAddressFromPrivateKey(AgentKey), "galtevan");
            var trader = new HyperliquidClient(null, new HyperliquidConnectionOptions { ApiAddress = server.BaseAddress.ToString(), MainWalletAddress = MainWallet, ApiWalletPrivateKey = AgentKey, EnableTrading = true });
            // The client is told the fee is approved; the server's approval is set on the next
            // line, before the order is sent.
            trader.MarkBuilderFeeApproved(true);
            server.ApproveBuilderFee(MainWallet, Builder, 100);
            // The buy of 1 at 100 crosses the resting sell of 2 at 100, so it fills at once for a
            // notional of 100.
            await trader.SubmitOrder(new SubmitOrderRequest { Order = Order(OrderAction.Buy, OrderType.Limit, 1, 100, "BTC") });
            trader.Dispose();

            // Address only: balances can be read, nothing can be traded; the connect loads them.
            var connection = await Load(server, ("EnableTrading", "True"), ("MainWalletAddress", MainWallet.ToUpperInvariant().Replace("0X", "0x")));
            var account = Session.Instance.Accounts.Single(x => ReferenceEquals(x.Connection, connection) && x.AccountType == AccountType.Broker);

            // 1000 less the fees on 100 (taker 0.045, builder 0.1 %); the order asked no leverage, so
            // it went at 1x and its position holds all 100 as margin. The balance shown is what can
            // be withdrawn.
            Assert.Equal(899.855, account.StartingCapital, 6);
            Assert.Equal(899.855, account.ExternalAvailableBalance!.Value, 6);
            WaitFor(() => account.Positions.Count == 1);
            var position = account.Positions.Single();
            Assert.Equal(("BTC", MarketPosition.Long, 1.0, 100.0, 1), (position.Instrument.Symbol, position.MarketPosition, position.Quantity, position.AverageEntryPrice, position.Leverage));

            // The account socket pushes what changes.
            server.Deposit(MainWallet, 500m);
            // The 500 deposit arrives over the account socket: 899.855 + 500 = 1399.855, compared
            // within 1e-6 because the balance is a double.
            WaitFor(() => Math.Abs(account.StartingCapital - 1399.855) < 1e-6);
            Assert.Equal("Hyperliquid account streams connected.", connection.Client.Message);
        }

        /// <summary>
        /// The account socket's handler fails the first balance push with the TaskCanceledException
        /// an HttpClient timeout gives. The socket must survive this, reconnect and deliver the
        /// balances again while still running.
        /// </summary>
        [Fact]
        public async Task AccountSocket_WhoseHandlerTimesOut_ReconnectsAndStreamsAgain()
        {
            var server = await Server();
            server.Deposit(MainWallet, 1000m);
            var states = 0;
            // The first balance push meets a handler whose HTTP call timed out.
            await using var socket = new HyperliquidAccountWebSocketClient(new Uri($"ws://127.0.0.1:{server.BaseAddress.Port}/ws"), MainWallet,
                (channel, _) => channel == "clearinghouseState" && Interlocked.Increment(ref states) == 1
                    ? Task.FromException(new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout of 100 seconds elapsing."))
                    : Task.CompletedTask,
                (_, _) => { });
            await socket.StartAsync(CancellationToken.None);

            // Five seconds later the socket connects again and gets the balances anew.
            WaitFor(() => states == 2);
            Assert.True(socket.IsRunning);
        }

        /// <summary>
        /// A wallet with no perps funds shows its spot USDC as the account balance, in USDC. A
        /// wallet funded on perps shows the perps balance instead, even when it also holds spot
        /// USDC and after the socket's spot push has come in.
        /// </summary>
        [Fact]
        public async Task AccountState_EmptyPerpsFallBackToSpotUsdc_FundedPerpsWinOverSpot()
        {
            var server = await Server();
            server.SetSpotBalance(MainWallet, "USDC", 250m);
            var spotOnly = await Load(server, ("EnableTrading", "True"), ("MainWalletAddress", MainWallet));
            var account = Session.Instance.Accounts.Single(x => ReferenceEquals(x.Connection, spotOnly) && x.AccountType == AccountType.Broker);
            Assert.Equal((250.0, 250.0, "USDC"), (account.StartingCapital, account.ExternalAvailableBalance!.Value, account.ExternalAccountCurrency));

            // A funded perps account is what the account shows, not the spot USDC beside it.
            const string Funded = "0x00000000000000000000000000000000000000f1";
            // 8058 on perps and 250 of spot USDC: the account must show 8058, not 250 or 8308.
            server.Deposit(Funded, 8058m);
            server.SetSpotBalance(Funded, "USDC", 250m);
            var perps = await Load(server, ("EnableTrading", "True"), ("MainWalletAddress", Funded));
            // Also once the account socket's spot push has come in.
            WaitFor(() => LogController.SnapshotDebugLines().Any(x => x.Contains("Hyperliquid spot account state (stream") && x.Contains(EvmWalletValidator.ShortAddress(Funded))));
            Assert.Equal(8058, Session.Instance.Accounts.Single(x => ReferenceEquals(x.Connection, perps) && x.AccountType == AccountType.Broker).StartingCapital);
        }

        /// <summary>
        /// With the agent and builder fee approved, the broker account places a limit buy, changes
        /// its price and cancels it. It then places a market buy and a resting buy that another
        /// trader's sell fills. The server's recorded exchange actions are checked for what was
        /// sent.
        /// </summary>
        [Fact]
        public async Task Orders_PlaceCancelEditLeverage_ThroughTheBrokerAccount()
        {
            var server = await Server();
            server.Deposit(MainWallet, 10_000m);
            server.ApproveAgent(MainWallet, EvmWalletValidator.DeriveAddressFromPrivateKey(AgentKey), "galtevan");
            server.ApproveBuilderFee(MainWallet, Builder, 100);
            var connection = await Load(server, ("EnableTrading", "True"), ("MainWalletAddress", MainWallet), ("ApiWalletPrivateKey", AgentKey));
            Assert.True(connection.IsBuilderFeeApproved);
            Assert.True(connection.IsWalletConnected);
            var account = Session.Instance.Accounts.Single(x => ReferenceEquals(x.Connection, connection) && x.AccountType == AccountType.Broker);
            // The connect started order routing, which loaded the account.
            Assert.Equal(10_000, account.StartingCapital);
            // An instrument carrying BTC's 5 size decimals and 40x limit, as the account expects
            // them in ProviderData.
            var btc = HyperInstrument("BTC", 5, 40);

            // No instrument on the order itself: SubmitPreparedOrderAsync is given it separately.
            var order = Order(OrderAction.Buy, OrderType.Limit, 0.01, 60000, null);
            order.Leverage = 50;
            await account.SubmitPreparedOrderAsync(order, btc);
            WaitFor(() => order.OrderState == OrderState.Working && order.RealId > 0);
            // 50x asked, 40x the most the market allows.
            Assert.Equal((40, true), server.LeverageOf(MainWallet, "BTC"));

            Assert.True(await account.ChangeOrderAsync(order.Guid, null, 59000, null));
            WaitFor(() => order.OrderState == OrderState.Working && order.LimitPrice == 59000);
            var modify = server.ExchangeActions.Last();
            Assert.Equal("modify", (string?)modify["type"]);
            // The price is sent as the string "59000".
            Assert.Equal("59000", (string?)modify["order"]!["p"]);

            Assert.True(await account.CancelOrderAsync(order.Guid));
            WaitFor(() => order.OrderState == OrderState.Cancelled);
            Assert.Equal("cancel", (string?)server.ExchangeActions.Last()["type"]);

            // A market buy takes the best ask, protected 8 % above it.
            server.AddRestingOrder("BTC", false, 65000m, 0.02m);
            var market = Order(OrderAction.Buy, OrderType.Market, 0.02, 0, null);
            await account.SubmitPreparedOrderAsync(market, btc);
            WaitFor(() => market.OrderState == OrderState.Filled);
            Assert.Equal(65000, market.FillPrice);
            // The market buy is sent as a limit 8 % past the best ask: 65000 × 1.08 = 70200, and
            // it fills at the resting 65000.
            Assert.Equal("70200", (string?)server.ExchangeActions.Last()["orders"]![0]!["p"]);

            // A resting buy that another trader's sell fills on the exchange: the fill and the
            // balance reach the account.
            var resting = Order(OrderAction.Buy, OrderType.Limit, 0.01, 64000, null);
            await account.SubmitPreparedOrderAsync(resting, btc);
            WaitFor(() => resting.OrderState == OrderState.Working && resting.RealId > 0);
            var balance = account.StartingCapital;
            await SellAsAnotherTrader(server, 64000m, 0.01m);
            WaitFor(() => resting.OrderState == OrderState.Filled);
            Assert.Equal((64000.0, 0.01, 0.0), (resting.FillPrice, resting.FilledQuantity, resting.RemainingQuantity));
            // The fill changes the account balance, which the account picks up after the order is
            // filled.
            WaitFor(() => account.StartingCapital != balance);
        }

        /// <summary>
        /// Another trader, funded on the exchange, sends an immediate-or-cancel BTC sell (the
        /// stand-in takes the vault address as the acting account).
        /// </summary>
        private static async Task SellAsAnotherTrader(HyperliquidStandInServer server, decimal price, decimal size)
        {
            // The trader's address is passed as vaultAddress, and the server treats it as the
            // acting account, so no signature is attached.
            const string Trader = "0x00000000000000000000000000000000000000a1";
            server.Deposit(Trader, 10_000m);
            // Asset 0 is BTC, the first perpetual Server() adds; "b":false is a sell, "r":false
            // not reduce-only, and an Ioc limit that fills against the resting buy or is
            // cancelled. The nonce is the current Unix time in milliseconds.
            var body = $"{{\"action\":{{\"type\":\"order\",\"orders\":[{{\"a\":0,\"b\":false,\"p\":\"{price}\",\"s\":\"{size}\",\"r\":false,\"t\":{{\"limit\":{{\"tif\":\"Ioc\"}}}}}}],\"grouping\":\"na\"}},\"nonce\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},\"vaultAddress\":\"{Trader}\"}}";
            using var http = new HttpClient();
            var response = await http.PostAsync(new Uri(server.BaseAddress, "exchange"), new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
            // The response must report a fill, so the resting buy was hit rather than the sell
            // being cancelled.
            Assert.Contains("\"filled\"", await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Drives a HyperliquidClient directly, recording every order it publishes through
        /// OrderStatusChanged. It checks each refusal: an unapproved agent, a builder fee approved
        /// below the one asked, an order under 10 USDC, and a reduce-only sell without a position.
        /// It then checks an immediate fill and a cancel made only by client id, done twice.
        /// </summary>
        [Fact]
        public async Task Orders_Rejections_TooSmallReduceOnlyUnapprovedAgentOrBuilderFee_ImmediateFill_CancelByClientId()
        {
            var server = await Server();
            server.Deposit(MainWallet, 10_000m);
            var options = new HyperliquidConnectionOptions { ApiAddress = server.BaseAddress.ToString(), MainWalletAddress = MainWallet, ApiWalletPrivateKey = AgentKey, EnableTrading = true };
            var client = new HyperliquidClient(null, options);
            var published = new ConcurrentQueue<Order>();
            client.OrderStatusChanged += (_, r) => published.Enqueue(((GalteVan.Core.DataProviders.Common.Response.OrderStatusChangedResponse)r).Order);

            // No agent approved yet: the check blocks trading.
            Assert.False(await client.EnsureAgentWalletApprovedAsync());
            Assert.StartsWith("Hyperliquid live trading is disabled because the saved trading key is not active", client.Message);
            server.ApproveAgent(MainWallet, EvmWalletValidator.DeriveAddressFromPrivateKey(AgentKey), "galtevan");
            Assert.True(await client.EnsureAgentWalletApprovedAsync());

            // The builder fee approved on the exchange is below the one asked.
            server.ApproveBuilderFee(MainWallet, Builder, 50);
            // The server has 50 approved, the client needs 100, so the check fails and the order
            // below is rejected without routing.
            Assert.False(await client.EnsureBuilderFeeApprovalAsync());
            await client.SubmitOrder(new SubmitOrderRequest { Order = Order(OrderAction.Buy, OrderType.Limit, 0.01, 60000, "BTC") });
            Assert.Equal(OrderState.Rejected, published.Last().OrderState);
            Assert.Equal("Hyperliquid builder fee must be approved before live order routing.", client.Message);
            server.ApproveBuilderFee(MainWallet, Builder, 100);
            Assert.True(await client.EnsureBuilderFeeApprovalAsync());

            // Under 10 USDC is refused before anything is sent.
            var actions = server.ExchangeActions.Count;
            // Worked: 0.0001 × 60000 = 6 USDC, under the 10 USDC minimum, so the client refuses it
            // and the server's action count does not change.
            await client.SubmitOrder(new SubmitOrderRequest { Order = Order(OrderAction.Buy, OrderType.Limit, 0.0001, 60000, "BTC") });
            Assert.Equal("Hyperliquid order value must be at least 10 USDC. Current value is 6 USDC.", client.Message);
            Assert.Equal(actions, server.ExchangeActions.Count);

            // A sell closes a long, so without a position the exchange refuses it.
            await client.SubmitOrder(new SubmitOrderRequest { Order = Order(OrderAction.Sell, OrderType.Limit, 0.01, 60000, "BTC") });
            Assert.Equal(OrderState.Rejected, published.Last().OrderState);
            Assert.Contains("Reduce only order would increase position", client.Message);

            // Bought at once from a resting sell: all of it is filled.
            server.AddRestingOrder("BTC", false, 60000m, 0.01m);
            await client.SubmitOrder(new SubmitOrderRequest { Order = Order(OrderAction.Buy, OrderType.Limit, 0.01, 60000, "BTC") });
            var filled = published.Last();
            Assert.Equal((OrderState.Filled, 0.01, 0.0), (filled.OrderState, filled.FilledQuantity, filled.RemainingQuantity));

            // A resting order known only by its client id is cancelled by it.
            var resting = Order(OrderAction.Buy, OrderType.Limit, 0.01, 60000, "BTC");
            await client.SubmitOrder(new SubmitOrderRequest { Order = resting });
            Assert.Equal(OrderState.Working, published.Last().OrderState);
            // A second client with the same options has no record of the order, so it can only
            // identify it by the client id.
            var other = new HyperliquidClient(null, options);
            other.MarkBuilderFeeApproved(true);
            var cancelled = new ConcurrentQueue<Order>();
            other.OrderStatusChanged += (_, r) => cancelled.Enqueue(((GalteVan.Core.DataProviders.Common.Response.OrderStatusChangedResponse)r).Order);
            var byClientId = (Order)resting.Clone();
            // With RealId 0 the exchange id is unknown, and the cancel is sent as cancelByCloid
            // with the order's RealGuid as the cloid.
            byClientId.RealId = 0;
            await other.CancelOrder(new CancelOrderRequest { Order = byClientId });
            var cancel = server.ExchangeActions.Last();
            Assert.Equal(("cancelByCloid", resting.RealGuid), ((string?)cancel["type"], (string?)cancel["cancels"]![0]!["cloid"]));
            Assert.Equal(OrderState.Cancelled, cancelled.Last().OrderState);

            // Cancelling it again: the exchange no longer has it, so the order is shown working again.
            await other.CancelOrder(new CancelOrderRequest { Order = byClientId });
            // The second cancel is refused by the exchange, and the published order goes back to
            // Working with the exchange's message.
            Assert.Equal(OrderState.Working, cancelled.Last().OrderState);
            Assert.StartsWith("Order was never placed, already canceled, or filled.", other.Message);
        }

        /// <summary>
        /// Serves lz4 hourly snapshot files from the server, builds one-minute mid-price candles
        /// through the Data menu entry, and checks the result counts, the log line, the stored file
        /// and the metadata row. The archive base URL is swapped for the server's and put back in
        /// finally, along with the credential variables.
        /// </summary>
        [Fact]
        public async Task Archive_FromTheDataMenu_BuildsMidPriceCandlesFromLz4Hours_SavesThemAndWidensMetadata()
        {
            var server = await Server();
            var previous = HyperliquidArchiveCandleBuilder.ArchiveBaseUrl;
            HyperliquidArchiveCandleBuilder.ArchiveBaseUrl = server.BaseAddress.ToString().TrimEnd('/');
            var hour = new DateTime(2024, 1, 2, 3, 0, 0, DateTimeKind.Utc);
            // Hour 3 under its exact key, hour 4 found through the bucket listing, hour 5 missing.
            server.AddArchiveFile("market_data/20240102/3/l2Book/BTC.lz4", Snapshots(hour, (0, 99, 101), (2, 103, 105), (7, 95, 97)));
            server.AddArchiveFile("market_data/20240102/4/l2Book/BTC.json.lz4", Snapshots(hour.AddHours(1), (1, 200, 202)));
            var builder = new HyperliquidArchiveCandleBuilder();

            try
            {
                // The bucket is requester-pays: an unsigned request is refused.
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => builder.TestArchiveAccessAsync());
                Assert.StartsWith("Hyperliquid archive is an AWS requester-pays bucket.", refused.Message);

                Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "AKIDEXAMPLE");
                Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "secret");
                // With credentials the request is signed, but access still fails until the file
                // added on the next line exists.
                await Assert.ThrowsAsync<InvalidOperationException>(() => builder.TestArchiveAccessAsync());
                server.AddArchiveFile("market_data/20230916/9/l2Book/SOL.lz4", Snapshots(hour, (0, 1, 2)));
                await builder.TestArchiveAccessAsync();

                // Data > Build Hyperliquid archive candles: one-minute candles, stored for Hyperliquid (9).
                var result = (await HyperliquidArchiveCandleBuilder.BuildFromMenuAsync("BTC", hour, hour.AddHours(2).AddMinutes(30), 9))!;
                Assert.Equal((4, 4, 2, 1), (result.CandleCount, result.SnapshotCount, result.FilesFound, result.FilesMissing));
                Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains("Hyperliquid archive build of BTC: 4 candle(s) stored from 4 snapshot(s), 2 file(s) found, 1 missing."));

                var file = Path.Combine(TestHome.Documents, "GalteVan", "DB", "HistoricalData", "Hyperliquid", "minute", "1", "BTC", "20240101");
                var candles = MarketDataStoreFactory.CreateDefault().Read(file, "BTC-Minute-1-20240101");
                Assert.Equal(new[] { hour, hour.AddMinutes(2), hour.AddMinutes(7), hour.AddHours(1).AddMinutes(1) }, candles.Select(x => x.Time.ToUniversalTime()));
                // A candle from one snapshot has its mid as open, high, low and close and a count
                // of 1.
                Assert.Equal((100.0, 100.0, 100.0, 100.0, 1), (candles[0].Open, candles[0].High, candles[0].Low, candles[0].Close, candles[0].Count));
                Assert.Equal((104.0, 96.0, 201.0), (candles[1].Close, candles[2].Close, candles[3].Close));

                // A later hour widens the stored range; the row is not repeated.
                server.AddArchiveFile("market_data/20240102/06/l2Book/BTC.lz4", Snapshots(hour.AddHours(3), (10, 300, 302)));
                await HyperliquidArchiveCandleBuilder.BuildFromMenuAsync("BTC", hour.AddHours(3), hour.AddHours(3).AddMinutes(20), 9);
                using var context = Session.Instance.DbContextFactory.GetContext();
                var row = Assert.Single(context.HistoricalMetaDatas.Where(x => x.Symbol == "BTC" && x.DataProviderId == 9 && x.DataSeriesValue == 1));
                // PeriodEnd widens to the end of the new candle's minute, hour + 3:11 less one
                // tick, and PeriodStart stays at hour.
                Assert.Equal((hour, hour.AddHours(3).AddMinutes(11).AddTicks(-1)), (row.PeriodStart, row.PeriodEnd));
                Assert.Equal(5, MarketDataStoreFactory.CreateDefault().Read(file, "BTC-Minute-1-20240101").Count);
            }
            finally
            {
                // Metadata rows for BTC under provider 9 are deleted whatever the outcome, so the
                // next archive test starts without them.
                using (var context = Session.Instance.DbContextFactory.GetContext())
                {
                    context.HistoricalMetaDatas.RemoveRange(context.HistoricalMetaDatas.Where(x => x.Symbol == "BTC" && x.DataProviderId == 9));
                    context.SaveChanges();
                }

                Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", null);
                Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", null);
                HyperliquidArchiveCandleBuilder.ArchiveBaseUrl = previous;
            }
        }

        /// <summary>
        /// Builds two-minute candles twice, the second time ending halfway into the stored 03:10
        /// bar, and checks that the bar is kept whole. It then builds two-day candles over two days
        /// of snapshots and checks they merge into one bar.
        /// </summary>
        [Fact]
        public async Task Archive_PeriodEndingInsideABar_KeepsTheStoredBarWhole_TwoDayBarsEveryOtherDay()
        {
            var server = await Server();
            var previous = HyperliquidArchiveCandleBuilder.ArchiveBaseUrl;
            HyperliquidArchiveCandleBuilder.ArchiveBaseUrl = server.BaseAddress.ToString().TrimEnd('/');
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "AKIDEXAMPLE");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "secret");
            var hour = new DateTime(2023, 5, 1, 3, 0, 0, DateTimeKind.Utc);
            // Books at 03:10 and 03:11 give mids 100 and 104; the next day's book at 03:00 gives
            // 96.
            server.AddArchiveFile("market_data/20230501/3/l2Book/BTC.lz4", Snapshots(hour, (10, 99, 101), (11, 103, 105)));
            server.AddArchiveFile("market_data/20230502/3/l2Book/BTC.lz4", Snapshots(hour.AddDays(1), (0, 95, 97)));
            var builder = new HyperliquidArchiveCandleBuilder();
            HyperliquidArchiveBuildRequest Request(DataSeriesType type, int value, DateTime start, DateTime end) =>
                new() { Symbol = "BTC", DataSeriesType = type, DataSeriesValue = value, PeriodStartUtc = start, PeriodEndUtc = end, DataProviderId = 9 };

            try
            {
                // The 2-minute bar from 03:10 is stored whole; a build ending at 03:10:30 leaves it so.
                await builder.BuildCandlesAsync(Request(DataSeriesType.Minute, 2, hour, hour.AddMinutes(12)));
                // This build ends at 03:10:30, inside the stored bar; the stored bar must keep
                // both minutes.
                await builder.BuildCandlesAsync(Request(DataSeriesType.Minute, 2, hour, hour.AddMinutes(10).AddSeconds(30)));
                var file = Path.Combine(TestHome.Documents, "GalteVan", "DB", "HistoricalData", "Hyperliquid", "minute", "2", "BTC", "20230101");
                var minutes = Assert.Single(MarketDataStoreFactory.CreateDefault().Read(file, "BTC-Minute-2-20230101"));
                // One two-minute bar from 03:10: open 100, close 104, from 2 snapshots.
                Assert.Equal((100.0, 104.0, 2), (minutes.Open, minutes.Close, minutes.Count));

                // Two-day bars: the 1st and the 2nd make one bar.
                var result = await builder.BuildCandlesAsync(Request(DataSeriesType.Day, 2, hour.Date, hour.Date.AddDays(2)));
                var days = Path.Combine(TestHome.Documents, "GalteVan", "DB", "HistoricalData", "Hyperliquid", "day", "BTC", "20230501");
                var bar = Assert.Single(MarketDataStoreFactory.CreateDefault().Read(days, "BTC-Day-2-20230501"));
                // One two-day bar over both days: open 100, high 104, low 96 from the second day,
                // close 96; the result's PeriodEndUtc is two days after the start less one tick.
                Assert.Equal((1, 100.0, 104.0, 96.0, 96.0, hour.Date.AddDays(2).AddTicks(-1)), (result.CandleCount, bar.Open, bar.High, bar.Low, bar.Close, result.PeriodEndUtc));
            }
            finally
            {
                using (var context = Session.Instance.DbContextFactory.GetContext())
                {
                    context.HistoricalMetaDatas.RemoveRange(context.HistoricalMetaDatas.Where(x => x.Symbol == "BTC" && x.DataProviderId == 9));
                    context.SaveChanges();
                }

                Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", null);
                Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", null);
                HyperliquidArchiveCandleBuilder.ArchiveBaseUrl = previous;
            }
        }

        /// <summary>
        /// Builds one JSON line per book, each with the time in Unix milliseconds at hour plus the
        /// given minute, the coin, and one bid and one ask level of size 1 and one order. The time
        /// is correct only when hour is UTC, as every caller passes.
        /// </summary>
        private static IEnumerable<string> Snapshots(DateTime hour, params (int Minute, double Bid, double Ask)[] books)
        {
            return books.Select(x =>
                $"{{\"time\":{new DateTimeOffset(hour.AddMinutes(x.Minute)).ToUnixTimeMilliseconds()},\"coin\":\"BTC\",\"levels\":[[{{\"px\":\"{x.Bid}\",\"sz\":\"1\",\"n\":1}}],[{{\"px\":\"{x.Ask}\",\"sz\":\"1\",\"n\":1}}]]}}");
        }

        /// <summary>
        /// Runs the Connect wallet flow against a WalletStandInServer reached through the
        /// GALTEVAN_WALLETCONNECT_RELAY variable. It checks the builder fee and agent approvals,
        /// the stored wallet options, the deposit and an order under the new agent. It then
        /// switches to a second wallet and back, and ends with a wallet that refuses the chain.
        /// </summary>
        [Fact]
        public async Task ConnectWallet_ApprovesBuilderFeeAndAgent_StoresTheWallet_Trades_DepositsUsdc_ARefusedPairingFails()
        {
            const string WalletKey = "0x8f2a55949038a9610f50fb23b5883af3b4ecb3c3bb792cbcefbd1542c692be63";
            var server = await Server();
            // The wallet server is given its key and the Hyperliquid server's address, so what it
            // signs and deposits lands on that server.
            await using var wallet = await WalletStandIn.WalletStandInServer.StartAsync(WalletKey, server.BaseAddress);
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", wallet.BaseAddress.ToString());
            var connection = await Load(server);
            WaitFor(() => connection.IsConnected);

            // Hyperliquid > Connect wallet, the user funding 25 USDC when asked.
            var steps = new WalletSteps(25m);
            // WalletSteps(25m) answers the funding prompt with 25 USDC; the failure message is
            // shown if the flow returns false.
            Assert.True(await new HyperliquidWalletConnectFlow(connection).ConnectAsync(steps), steps.Failure);
            var address = wallet.Address.ToLowerInvariant();
            var options = (HyperliquidConnectionOptions)connection.Options;
            Assert.Equal((address, true, true), (options.MainWalletAddress, options.EnableTrading, options.BuilderFeeApproved));
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                var stored = context.ConnectionOptions.Where(x => x.ConnectionId == connection.Id).ToDictionary(x => x.Name, x => x.Value);
                Assert.Equal((address, options.ApiWalletAddress, options.ApiWalletPrivateKey), (stored["MainWalletAddress"], stored["ApiWalletAddress"], stored["ApiWalletPrivateKey"]));
            }

            Assert.Equal(options.ApiWalletAddress, EvmWalletValidator.DeriveAddressFromPrivateKey(options.ApiWalletPrivateKey));
            // The flow sent exactly two exchange actions, the builder fee approval before the
            // agent approval.
            Assert.Equal(new[] { "approveBuilderFee", "approveAgent" }, server.ExchangeActions.Select(x => (string?)x["type"]));
            Assert.Contains("deposit complete", steps.Steps);

            // The deposit reached the account, and an order goes under the new agent.
            WaitFor(() => Session.Instance.Accounts.Any(x => ReferenceEquals(x.Connection, connection) && x.AccountType == AccountType.Broker && x.StartingCapital == 25));
            var account = Session.Instance.Accounts.Single(x => ReferenceEquals(x.Connection, connection) && x.AccountType == AccountType.Broker);
            var order = Order(OrderAction.Buy, OrderType.Limit, 0.0002, 60000, null);
            await account.SubmitPreparedOrderAsync(order, HyperInstrument("BTC", 5, 40));
            WaitFor(() => order.OrderState == OrderState.Working && order.RealId > 0);
            // The order carries the connected wallet's lower-case address as its external account.
            Assert.Equal(address, order.ExternalAccountId);

            // Connect wallet again with a second wallet, funding 7 USDC: the account follows it.
            await using var second = await WalletStandIn.WalletStandInServer.StartAsync("0x59c6995e998f97a5a0044966f0945389dc9e86dae88c7a8412f4603b6b78690d", server.BaseAddress);
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", second.BaseAddress.ToString());
            // After connecting the second wallet and funding 7, the same account shows its balance
            // and short address.
            Assert.True(await new HyperliquidWalletConnectFlow(connection).ConnectAsync(new WalletSteps(7m)));
            WaitFor(() => account.StartingCapital == 7);
            Assert.Equal("Hyperliquid " + EvmWalletValidator.ShortAddress(second.Address.ToLowerInvariant()), account.TradingDisplayName);
            // It holds the second wallet's working orders only (none); the first wallet's resting
            // order is back, and cancels, when that wallet is connected again.
            Assert.DoesNotContain(account.GetOrdersSnapshot(), x => x.Guid == order.Guid);
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", wallet.BaseAddress.ToString());
            // Null funding: the flow is run without a deposit amount.
            Assert.True(await new HyperliquidWalletConnectFlow(connection).ConnectAsync(new WalletSteps(null)));
            var back = account.GetOrdersSnapshot().Single();
            Assert.Equal((order.Guid, OrderState.Working, 0.0002, 60000.0), (back.Guid, back.OrderState, back.Quantity, back.LimitPrice));
            Assert.True(await account.CancelOrderAsync(order.Guid));
            WaitFor(() => back.OrderState == OrderState.Cancelled);

            // A wallet on another chain refuses the pairing.
            await using var otherChain = await WalletStandIn.WalletStandInServer.StartAsync(WalletKey, server.BaseAddress, chainId: "eip155:1");
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", otherChain.BaseAddress.ToString());
            var refused = new WalletSteps(null);
            // The wallet serves another chain, so the pairing is refused with the flow's chain
            // message.
            Assert.False(await new HyperliquidWalletConnectFlow(connection).ConnectAsync(refused));
            Assert.Equal("Wallet: The wallet does not support chain eip155:42161.", refused.Failure);
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", null);
        }

        /// <summary>
        /// Checks the SaveCredentials option around the wallet flow. Connecting with it on stores
        /// the four wallet rows. Editing with it off deletes them while the connection keeps the
        /// wallet. Connecting again with it off writes none, and editing with it on stores what the
        /// connection holds.
        /// </summary>
        [Fact]
        public async Task SaveCredentialsOff_EditRemovesEveryWalletRow_ConnectWalletWritesNone_AndTheConnectionKeepsTheWallet_TickedOnItIsStored()
        {
            const string WalletKey = "0x8f2a55949038a9610f50fb23b5883af3b4ecb3c3bb792cbcefbd1542c692be63";
            var server = await Server();
            await using var wallet = await WalletStandIn.WalletStandInServer.StartAsync(WalletKey, server.BaseAddress);
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", wallet.BaseAddress.ToString());
            var connection = await Load(server);
            var options = (HyperliquidConnectionOptions)connection.Options;
            // Reads which of the four wallet-related option names have rows for this connection,
            // sorted by name, so each step can compare the stored set.
            string[] Stored()
            {
                using var context = Session.Instance.DbContextFactory.GetContext();
                // AsEnumerable moves the name filter to memory after the query loads the
                // connection's option names.
                return context.ConnectionOptions.Where(x => x.ConnectionId == connection.Id).Select(x => x.Name!).AsEnumerable()
                    .Where(x => x is "MainWalletAddress" or "ApiWalletAddress" or "ApiWalletPrivateKey" or "EnableTrading").OrderBy(x => x).ToArray();
            }

            // Connect wallet with Save credentials on (Hyperliquid's default) stores the wallet.
            Assert.True(await new HyperliquidWalletConnectFlow(connection).ConnectAsync(new WalletSteps(null)));
            Assert.Equal(new[] { "ApiWalletAddress", "ApiWalletPrivateKey", "EnableTrading", "MainWalletAddress" }, Stored());

            // Edit... with the box unticked removes every Credential-group row, the hidden key and
            // read-only addresses too; the connection keeps the wallet.
            var firstAgent = options.ApiWalletAddress;
            var editor = new ConnectionEditor(connection);
            editor.Fields.Single(x => x.Name == "SaveCredentials").Text = "False";
            // A null result from Save is read as success.
            Assert.Null(editor.Save());
            Assert.Empty(Stored());
            Assert.Equal((firstAgent, true), (EvmWalletValidator.DeriveAddressFromPrivateKey(options.ApiWalletPrivateKey), options.EnableTrading));

            // Connect wallet with the box off writes none; the connection holds the new agent for this run.
            var steps = new WalletSteps(null);
            Assert.True(await new HyperliquidWalletConnectFlow(connection).ConnectAsync(steps), steps.Failure);
            Environment.SetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY", null);
            Assert.Empty(Stored());
            // The second connect made a new agent, different from the first, and holds it only in
            // the connection's options.
            Assert.NotEqual(firstAgent, options.ApiWalletAddress);
            Assert.Equal((wallet.Address.ToLowerInvariant(), options.ApiWalletAddress, true),
                (options.MainWalletAddress, EvmWalletValidator.DeriveAddressFromPrivateKey(options.ApiWalletPrivateKey), options.EnableTrading));

            // Edit... ticking the box on stores every Credential-group value the connection holds,
            // the hidden key and read-only addresses too: the rows, as a restart reads them, hold the wallet.
            editor = new ConnectionEditor(connection);
            editor.Fields.Single(x => x.Name == "SaveCredentials").Text = "True";
            Assert.Null(editor.Save());
            // A fresh editor reads the options back from the rows, as a restart would.
            var stored = (HyperliquidConnectionOptions)new ConnectionEditor(connection).Options;
            Assert.Equal((options.MainWalletAddress, options.ApiWalletAddress, options.ApiWalletPrivateKey, true),
                (stored.MainWalletAddress, stored.ApiWalletAddress, stored.ApiWalletPrivateKey, stored.EnableTrading));
        }

        /// <summary>The wallet window's steps, as the flow reports them.</summary>
        internal sealed class WalletSteps : IHyperliquidWalletConnectView
        {
            /// <summary>
            /// Amount returned from the funding prompt; null is passed where no funding is wanted.
            /// </summary>
            private readonly decimal? _funding;

            public WalletSteps(decimal? funding) => _funding = funding;

            /// <summary>
            /// Step names in the order the flow reported them, for tests that check a step was
            /// reached.
            /// </summary>
            public List<string> Steps { get; } = new();

            public string? Failure { get; private set; }

            public void SetConnectedWallet(string shortAddress) => Steps.Add("connected " + shortAddress);
            public void SetBuilderApprovalPending() => Steps.Add("builder pending");
            public void SetBuilderApprovalComplete() => Steps.Add("builder complete");
            public void SetBuilderApprovalSkipped() => Steps.Add("builder skipped");
            public void SetAgentApprovalPending() => Steps.Add("agent pending");
            public void SetAgentApprovalComplete(string shortAgentAddress) => Steps.Add("agent complete");
            public void SetDepositPending(string amount) => Steps.Add("deposit pending " + amount);
            public void SetDepositSubmitted(string txHash) => Steps.Add("deposit submitted");
            public void SetDepositComplete(string txHash) => Steps.Add("deposit complete");
            /// <summary>
            /// Answers the flow's funding question with the amount given to the constructor.
            /// </summary>
            public Task<decimal?> PromptForFundingAmountAsync() => Task.FromResult(_funding);
            public void SetComplete() => Steps.Add("complete");
            public void SetFailure(string message) => Failure = message;
        }

        private async Task<HyperliquidStandInServer> Server()
        {
            var server = await HyperliquidStandInServer.StartAsync();
            _servers.Add(server);
            server.AddPerp("BTC", 5, 40, 65000m);
            server.AddPerp("kPEPE", 0, 10, 0.012m, onlyIsolated: true);
            server.AddPerp("OLD", 2, 3, 1m, isDelisted: true);
            server.AddSpot("PURR", 0, 0.2m);
            server.AddSpot("HYPE", 2, 30m, "@107");
            return server;
        }

        /// <summary>
        /// The connection as the program makes it: a Connections row with its option rows, loaded
        /// by the session, then connected as the main window's Connect does.
        /// </summary>
        private async Task<HyperliquidConnection> Load(HyperliquidStandInServer? server, params (string Name, string Value)[] options)
        {
            // A unique name, so the connection can be found among the session's configured
            // connections after the reload.
            var name = "Hyperliquid " + Guid.NewGuid().ToString("N");
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                var row = new Connection { Name = name, DataProviderId = context.DataProviders.Single(x => x.Code == "Hyperliquid").Id };
                // The server's address is added as the ApiAddress option after any options given;
                // tests that pass their own ApiAddress pass a null server.
                foreach (var (option, value) in options.Concat(server == null ? Array.Empty<(string, string)>() : new[] { ("ApiAddress", server.BaseAddress.ToString()) }))
                    row.Options.Add(new ConnectionOption { Name = option, Value = value });
                context.Connections.Add(row);
                context.SaveChanges();
                // Recorded as soon as the row is saved, so DisposeAsync removes it even if the
                // connect fails.
                _rows.Add(row.Id);
            }

            // The session reloads its connections from the database, which creates the Hyperliquid
            // connection from the new row and its options.
            Session.Instance.LoadConfiguredConnections();
            var connection = Assert.IsType<HyperliquidConnection>(Session.Instance.ConfiguredConnections.Single(x => x.Name == name));
            await connection.ConnectAsync();
            return connection;
        }

        /// <summary>
        /// A one-symbol Minute series of the given length, with no period; tests set PeriodStart
        /// and PeriodEnd where they need them.
        /// </summary>
        private static DataSeriesParams Series(string symbol, int minutes)
        {
            return new DataSeriesParams { Instrument = new Instrument { Symbol = symbol }, DataSeriesType = DataSeriesType.Minute, DataSeriesValue = minutes };
        }

        /// <summary>
        /// Serializes the symbol's size decimals and leverage limit into ProviderData as XML, the
        /// form the orders and accounts read instrument details from.
        /// </summary>
        private static Instrument HyperInstrument(string symbol, int sizeDecimals, int maxLeverage)
        {
            var data = new HyperliquidInstrument { Symbol = symbol, QuantityDecimals = sizeDecimals, MaxLeverage = maxLeverage };
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(HyperliquidInstrument));
            using var writer = new StringWriter();
            serializer.Serialize(writer, data);
            return new Instrument { Symbol = symbol, ProviderData = writer.ToString() };
        }

        /// <summary>
        /// With a null symbol the order has no instrument, for SubmitPreparedOrderAsync, which
        /// takes the instrument as an argument.
        /// </summary>
        private static Order Order(OrderAction action, OrderType type, double quantity, double price, string? symbol)
        {
            return new Order
            {
                OrderAction = action, OrderType = type, Quantity = quantity, LimitPrice = price,
                Instrument = symbol == null ? null : HyperInstrument(symbol, 5, 40)
            };
        }

        /// <summary>
        /// Binding port 0 lets the system choose a free port; the listener is stopped before
        /// returning, so nothing is listening on the port afterwards.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 20 ms on the calling thread and fails the test with "timed out" once ten
        /// seconds have passed without the condition holding.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(20);
            }
        }
    }
}
