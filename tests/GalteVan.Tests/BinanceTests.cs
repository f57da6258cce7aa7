using System.Collections.Concurrent;
using BinanceStandIn;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Binance;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models;
using GalteVan.Core.DataProviders.Binance.Models.Request.Custom;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.Tests
{
    /// <summary>
    /// The Binance connection as the program makes it (a Connections row of the Binance provider
    /// loaded by the started session) against a Binance stand-in host, named by the row's
    /// ServerName option, that serves spot and futures of whichever Binance the row chooses. In
    /// the Session collection: Session is process-wide.
    /// </summary>
    [Collection("Session")]
    public class BinanceTests : IAsyncLifetime
    {
        /// <summary>
        /// Anchor for every trade the tests add: a Wednesday at UTC midnight. Minutes starts at Day
        /// plus 9.5 hours, Trade counts seconds from Day plus 10 hours, and the expected times are
        /// built from the same value.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2025, 1, 15, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Ids of the Connections rows Load inserted; DisposeAsync deletes exactly these from the
        /// shared database.
        /// </summary>
        private readonly List<int> _rows = new List<int>();
        /// <summary>
        /// Connections Load obtained from the Session; DisposeAsync disconnects them and takes them
        /// and their accounts out of the Session.
        /// </summary>
        private readonly List<Binance> _connections = new List<Binance>();
        private BinanceStandInServer _server;

        public async Task InitializeAsync()
        {
            // Started before any test body runs, so its RestAddress is ready when Load writes the
            // ServerName option.
            _server = await BinanceStandInServer.StartAsync();
        }

        public async Task DisposeAsync()
        {
            foreach (var connection in _connections)
            {
                Session.Instance.ConfiguredConnections.Remove(connection);
                await connection.Client.Disconnect();
                connection.Disconnect();
                // ToList copies the matching accounts before the loop removes them, so the
                // Accounts collection is not changed while it is being enumerated. Matching is by
                // reference to this test's connection object, so accounts of other tests'
                // connections stay.
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection)).ToList())
                {
                    Session.Instance.Accounts.Remove(account);
                }
            }

            // Disposed after every connection is closed; its live streams have no subscribers left
            // by then.
            await _server.DisposeAsync();

            // The session's database is shared with the other Session tests.
            using var context = Session.Instance.DbContextFactory.GetContext();
            // Include loads each row's options so they are tracked and removed with the row. Only
            // ids recorded by Load are touched, which leaves rows made by other Session tests in
            // place.
            context.Connections.RemoveRange(context.Connections.Include(x => x.Options).Where(x => _rows.Contains(x.Id)));
            context.SaveChanges();
        }

        /// <summary>
        /// A Binance Connections row with these options (the server the stand-in unless given),
        /// loaded by the session as at start-up; the session connects it (AutoConnect) and this
        /// waits for the outcome.
        /// </summary>
        private async Task<Binance> Load(bool testnet = false, bool us = false, string server = null)
        {
            var session = Session.Instance;
            // The Guid suffix makes the name unique. That lets the log line Load waits for
            // ("<name>: connecting -> disconnected") match this connection only, even though the
            // log holds lines from other tests.
            var row = new Connection { Name = "Binance " + Guid.NewGuid().ToString("N") };
            using (var context = session.DbContextFactory.GetContext())
            {
                // Single throws unless the database holds exactly one provider with that code; the
                // row must reference it so the Session builds a Binance connection from it.
                row.DataProviderId = context.DataProviders.Single(x => x.Code == "Binance").Id;
                row.Options = new List<ConnectionOption>
                {
                    new ConnectionOption { Name = "APIKey", Value = "key" },
                    new ConnectionOption { Name = "APISecret", Value = "secret" },
                    new ConnectionOption { Name = "UseTestnet", Value = testnet.ToString() },
                    new ConnectionOption { Name = "UseBinanceUS", Value = us.ToString() },
                    new ConnectionOption { Name = "ServerName", Value = server ?? _server.RestAddress },
                    new ConnectionOption { Name = "AutoConnect", Value = "True" }
                };
                context.Connections.Add(row);
                context.SaveChanges();
            }

            // Recorded right after SaveChanges has assigned the id, and before anything that can
            // fail, so DisposeAsync can clean up a row whose connection never came up.
            _rows.Add(row.Id);
            // Reloads the configured rows as the program does at start-up. GetConnection then
            // finds the connection built for this row's id, and IsType checks that it is a Binance
            // one.
            session.LoadConfiguredConnections();
            var connection = Assert.IsType<Binance>(session.GetConnection(row.Id));
            // Recorded before the wait below, so a connection that failed to connect is still
            // disconnected and removed in DisposeAsync.
            _connections.Add(connection);
            // Waits for either outcome: connected, or the logged move from connecting to
            // disconnected. Load does not itself require a successful connect, so the refused-host
            // test can still get a connection back and inspect it.
            Assert.True(await WaitUntil(() => connection.IsConnected || Logged(row.Name + ": connecting -> disconnected")));
            return connection;
        }

        /// <summary>
        /// Substring match over a snapshot of the log lines; an empty text would match any line.
        /// </summary>
        private static bool Logged(string text) => LogController.SnapshotLogLines().Any(x => x.Contains(text));

        /// <summary>
        /// Polls up to 500 times at 20 ms, about 10 seconds in all. It returns the condition's
        /// final value instead of throwing, so callers wrap it in Assert.True. A condition that is
        /// already true returns at once without any delay.
        /// </summary>
        private static async Task<bool> WaitUntil(Func<bool> condition)
        {
            // The condition is checked before each delay. A true condition ends the loop early,
            // and one more evaluation after the loop decides the result.
            for (var i = 0; i < 500 && !condition(); i++)
            {
                await Task.Delay(20);
            }

            return condition();
        }

        /// <summary>
        /// Builds the series description the provider reads. Exchanges carries the market text,
        /// "Spot" unless market is given; the interval test passes "futures" in lower case to show
        /// the case is ignored. DataSeriesValue is the length in units of the type, so 5 with
        /// Minute means five-minute bars.
        /// </summary>
        private static DataSeriesParams Series(string symbol, DataSeriesType type, int value = 1, string market = "Spot")
        {
            return new DataSeriesParams
            {
                Instrument = new Instrument { Symbol = symbol, Exchanges = market },
                DataSeriesType = type,
                DataSeriesValue = value
            };
        }

        /// <summary>
        /// One trade a minute from 09:30 on Day, trade i priced 100 + i with quantity 1.
        /// </summary>
        private static BinanceStandInTrade[] Minutes(int count)
        {
            // Example: Minutes(3) gives 09:30 at 100, 09:31 at 101 and 09:32 at 102, each of
            // quantity 1, so every one-minute kline holds a single trade.
            return Enumerable.Range(0, count).Select(i => new BinanceStandInTrade(Day.AddHours(9.5).AddMinutes(i), 100 + i, 1)).ToArray();
        }

        private static BinanceStandInTrade Trade(int second, decimal price, decimal quantity = 1)
        {
            // Seconds count from 10:00 on Day and may leave that minute. Trade(-30, ...) is
            // 09:59:30 and Trade(65, ...) is 10:01:05, which puts that trade in the next
            // one-minute kline.
            return new BinanceStandInTrade(Day.AddHours(10).AddSeconds(second), price, quantity);
        }

        /// <summary>
        /// Stands in for a chart's live callback and keeps every delivered batch, in order of
        /// arrival.
        /// </summary>
        private sealed class Receiver
        {
            /// <summary>
            /// A concurrent queue, because the callback can run on whatever thread receives the
            /// stream while the test thread reads the queue.
            /// </summary>
            public readonly ConcurrentQueue<(string Symbol, ICandle[] Candles)> Batches = new();

            /// <summary>
            /// Each read returns a new delegate, but all of them share the same method and this
            /// receiver as target. Delegates compare equal on method and target, so the one passed
            /// to UnSubscribeFromLive equals the one passed to SubscribeToLive.
            /// </summary>
            public Action<string, IEnumerable<ICandle>> Callback => (symbol, candles) => Batches.Enqueue((symbol, candles.ToArray()));

            /// <summary>
            /// Flattens all batches in arrival order into a fresh array, so the count tests wait on
            /// includes every interim update of a kline as well as the final one.
            /// </summary>
            public ICandle[] Candles => Batches.SelectMany(x => x.Candles).ToArray();
        }

        [Fact]
        public async Task Connect_AsTheProgramLoadsIt_ReadsTheServerTimeOfItsServer()
        {
            _server.ClockOffset = TimeSpan.FromMinutes(10);

            var connection = await Load();

            Assert.True(connection.IsConnected);
            Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains("Binance successfully connected!"));
            // Connecting asks only for the server time: one request, with no exchange info or
            // klines.
            Assert.Equal(new[] { "/api/v3/time" }, _server.Requests);

            // The offset is the server's clock less the local one.
            Assert.InRange(connection.Client.TimestampOffset.TotalSeconds, 595, 605);
        }

        [Fact]
        public async Task Connect_WhenTheHostDoesNotAnswer_StaysDisconnected_AndLogsWhy()
        {
            var gone = await BinanceStandInServer.StartAsync();
            var address = gone.RestAddress;
            await gone.DisposeAsync();

            // Load does not fail here: its wait ends on the logged move to disconnected.
            var connection = await Load(server: address);

            Assert.False(connection.IsConnected);
            Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains("Binance not connected: Request to the server API was refused"));
        }

        [Fact]
        public async Task Connect_KeepsLocalPaperOnly_AndOrdersAreNotSupported()
        {
            var connection = await Load();

            // Only one active account is tied to the connection, a LocalPaper one; no broker or
            // server-paper account is made.
            Assert.Equal(new[] { AccountType.LocalPaper },
                Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection) && x.IsActive).Select(x => x.AccountType));
            Assert.False(connection.IsBrokerSupported);
            Assert.False(connection.IsServerPaperSupported);
            // Order routing is absent: submit, cancel and order-routing subscription throw
            // NotImplementedException, and TestConnection gives null.
            await Assert.ThrowsAsync<NotImplementedException>(() => connection.Client.SubmitOrder(new SubmitOrderRequest()));
            await Assert.ThrowsAsync<NotImplementedException>(() => connection.Client.CancelOrder(new CancelOrderRequest()));
            await Assert.ThrowsAsync<NotImplementedException>(() => connection.Client.SubscribeToOrderRouting(null));
            Assert.Null(connection.Client.TestConnection(null));
        }

        [Fact]
        public async Task GetInstruments_ListsEverySpotThenFuturesSymbol_WithItsMarketAndTickSize()
        {
            // Different tick sizes and minimums per symbol show that each instrument takes its own
            // filters from exchange info, not from a shared default.
            _server.AddSymbol("BTCUSDT", "BTC", "USDT", tickSize: 0.01m, minQty: 0.00001m, minNotional: 5m);
            _server.AddSymbol("ETHBTC", "ETH", "BTC", tickSize: 0.00001m, minQty: 0.0001m, minNotional: 0.0001m);
            var connection = await Load();

            var instruments = (await connection.GetInstruments()).Cast<BinanceInstrument>().ToList();

            // The stand-in serves the same symbols to both markets.
            Assert.Equal(new[] { ("BTCUSDT", MarketType.Spot), ("ETHBTC", MarketType.Spot), ("BTCUSDT", MarketType.Futures), ("ETHBTC", MarketType.Futures) },
                instruments.Select(x => (x.Symbol, x.Type)));
            // Tick sizes come back as doubles, in the same order as the instruments, spot first
            // and then futures.
            Assert.Equal(new[] { 0.01, 0.00001, 0.01, 0.00001 }, instruments.Select(x => x.TickSize));
            Assert.Equal(("ETH", "BTC"), (instruments[1].BaseAsset, instruments[1].QuoteAsset));
            Assert.Equal(new[] { "PRICE_FILTER", "LOT_SIZE", "NOTIONAL" }, instruments[0].Filters.Select(x => x.FilterType));
            Assert.Equal((0.00001, 5.0), (instruments[0].Filters[1].MinQty, instruments[0].Filters[2].MinNotional));
            // Spot exchange info is asked for before futures, which matches the order of the
            // instruments above.
            Assert.Equal(new[] { "/api/v3/exchangeInfo", "/fapi/v1/exchangeInfo" }, _server.Requests.Where(x => x.EndsWith("exchangeInfo")));
        }

        [Fact]
        public async Task GetInstruments_OnBinanceUS_ListsItsSpotSymbolsOnly_AndOnTheTestnetBothOfTheTestnet()
        {
            _server.AddSymbol("BTCUSD", "BTC", "USD");

            // With UseBinanceUS the provider asks for spot symbols only; no /fapi path is
            // requested at all.
            var us = await Load(us: true);
            Assert.Equal(new[] { ("BTCUSD", MarketType.Spot) }, (await us.GetInstruments()).Cast<BinanceInstrument>().Select(x => (x.Symbol, x.Type)));
            Assert.DoesNotContain(_server.Requests, x => x.StartsWith("/fapi"));

            var testnet = await Load(testnet: true);
            Assert.Equal(new[] { ("BTCUSD", MarketType.Spot), ("BTCUSD", MarketType.Futures) },
                (await testnet.GetInstruments()).Cast<BinanceInstrument>().Select(x => (x.Symbol, x.Type)));
            Assert.Contains("/fapi/v1/exchangeInfo", _server.Requests);
        }

        [Fact]
        public async Task FindInstruments_IsEmpty_AndAsksTheHostNothing()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            var connection = await Load();
            // The request count after connecting is taken as the baseline, so only requests made
            // by FindInstruments would change it.
            var asked = _server.Requests.Count;

            Assert.Empty(await connection.FindInstruments(new HistoricalDataRequest { Symbol = "BTCUSDT" }));
            // A null request also gives an empty result rather than throwing.
            Assert.Empty(await connection.FindInstruments(null));
            Assert.Equal(asked, _server.Requests.Count);
        }

        [Fact]
        public async Task TwoConnections_EachOnItsOwnServer_ListAndLoadTheirOwnWhileBothAreConnected()
        {
            await using var other = await BinanceStandInServer.StartAsync();
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            _server.AddTrades("BTCUSDT", Minutes(3));
            other.AddSymbol("ETHUSDT", "ETH", "USDT");
            var first = await Load();
            var second = await Load(server: other.RestAddress);
            Assert.True(first.IsConnected && second.IsConnected);

            Assert.Equal(new[] { "BTCUSDT", "BTCUSDT" }, (await first.GetInstruments()).Cast<BinanceInstrument>().Select(x => x.Symbol));
            Assert.Equal(new[] { "ETHUSDT", "ETHUSDT" }, (await second.GetInstruments()).Cast<BinanceInstrument>().Select(x => x.Symbol));
            var series = Series("BTCUSDT", DataSeriesType.Minute);
            // The three one-minute trades from Minutes(3) come back as three one-minute klines of
            // the first host. The second host has no trades for this symbol.
            Assert.Equal(3, (await first.GetHistoricalData(first.Client.GetHistoricalDataRequest(series, Day, Day.AddDays(1)))).Count());
            first.Client.SubscribeToLive(first.Client.GetLiveDataRequest(series), new Receiver().Callback);
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 1));
        }

        [Fact]
        public async Task GetHistoricalData_ForADataSeries_GivesTheKlinesOfItsIntervalInTheRange()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            _server.AddTrades("BTCUSDT", Minutes(15));
            // An extra trade inside the 09:30 minute, at 09:30:30 for 2 at price 99. It becomes
            // the first five-minute bar's low and adds to its volume and trade count.
            _server.AddTrades("BTCUSDT", new BinanceStandInTrade(Day.AddHours(9.5).AddSeconds(30), 99, 2));
            var connection = await Load();

            // The end is 09:44, which still lies inside the 09:40 slot. The range therefore yields
            // slots 09:30, 09:35 and 09:40 from the fifteen trades between 09:30 and 09:44.
            var request = connection.Client.GetHistoricalDataRequest(Series("BTCUSDT", DataSeriesType.Minute, 5), Day, Day.AddHours(9).AddMinutes(44));
            var candles = (await connection.GetHistoricalData(request)).ToList();

            var open = Day.AddHours(9.5);
            Assert.Equal(new[] { open, open.AddMinutes(5), open.AddMinutes(10) }, candles.Select(x => x.Time));
            Assert.All(candles, x => Assert.Equal(DateTimeKind.Utc, x.Time.Kind));
            Assert.All(candles, x => Assert.Equal("BTCUSDT", x.Symbol));
            // CloseTime of the first bar is its open plus five minutes, the start of the next
            // slot.
            Assert.Equal(open.AddMinutes(5), candles[0].CloseTime);
            var first = candles[0];
            // Traced: the 09:30 to 09:34 trades are priced 100 to 104 with quantity 1 each, and
            // the extra trade is 2 at 99. That gives open 100, high 104, low 99 and close 104. The
            // volume is 5 + 2 = 7 over 6 trades.
            Assert.Equal((100.0, 104.0, 99.0, 104.0, 7.0, 6), (first.Open.Value, first.High.Value, first.Low.Value, first.Close.Value, first.Volume.Value, first.Count.Value));
            var query = Assert.Single(_server.Requests, x => x.StartsWith("/api/v3/klines"));
            // Exactly one kline request is made. Its start and end are the request's own bounds in
            // Unix milliseconds, and the limit is 1000, which is the page size the paging test
            // relies on.
            Assert.Equal($"/api/v3/klines?symbol=BTCUSDT&interval=5m&startTime={Ms(Day)}&endTime={Ms(Day.AddHours(9).AddMinutes(44))}&limit=1000", query);
        }

        [Fact]
        public async Task GetHistoricalData_ForARangeGivenInNewYorkLocalTime_AsksTheSameMilliseconds()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            var connection = await Load();

            // The time zone is process-wide, so it is set only around this one call and always
            // reset in finally.
            TestHome.SetTimeZone("America/New_York");
            try
            {
                // Day.ToLocalTime gives the same instant with Local kind. The request must still
                // be sent as the same UTC milliseconds as the Utc-kind values.
                await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(Series("BTCUSDT", DataSeriesType.Minute, 5), Day.ToLocalTime(), Day.AddHours(9).ToLocalTime()));
            }
            finally
            {
                TestHome.SetTimeZone(null);
            }

            var query = Assert.Single(_server.Requests, x => x.StartsWith("/api/v3/klines"));
            // The trailing ampersand pins endTime as a whole parameter, not as a prefix of a
            // longer number.
            Assert.Contains($"&startTime={Ms(Day)}&endTime={Ms(Day.AddHours(9))}&", query);
        }

        [Fact]
        public async Task SeriesOfALengthWithNoBinanceInterval_LoadedAsTheProgramLoadsIt_IsMadeFromTheOneUnitKlinesOfItsType_AndStoredAsSuch()
        {
            // A fresh symbol for each run keeps the stored bars of other tests and runs out of
            // this one. symbol[..^4] drops the USDT suffix to give the base asset.
            var symbol = TestStore.NewSymbol("SV") + "USDT";
            _server.AddSymbol(symbol, symbol[..^4], "USDT");
            _server.AddTrades(symbol, Minutes(15));
            // Day is a Wednesday: three more Wednesdays, then one in March, each quantity 2.
            _server.AddTrades(symbol, new BinanceStandInTrade(Day.AddDays(7), 201, 2), new BinanceStandInTrade(Day.AddDays(14), 202, 2),
                new BinanceStandInTrade(Day.AddDays(21), 203, 2), new BinanceStandInTrade(Day.AddDays(49), 204, 2));
            var connection = await Load();
            // Seven minutes has no Binance interval. The series is built from one-minute klines
            // and must also be stored as seven-minute bars.
            var minutes = Series(symbol, DataSeriesType.Minute, 7);
            // 09:31 and 09:38 open 7-minute slots; the 1-minute klines 09:31 to 09:44 are 101 to 114.
            minutes.PeriodStart = Day.AddHours(9).AddMinutes(31);
            minutes.PeriodEnd = Day.AddHours(9).AddMinutes(44);
            // Two weeks is likewise built from one-week klines, and two months from one-month
            // klines below.
            var weeks = Series(symbol, DataSeriesType.Week, 2);
            // Mondays 6 and 20 January, 3 February and 3 March open 2-week slots; the 1-week klines
            // of 13, 20 and 27 January, 3 February and 3 March have volumes 15, 2, 2, 2 and 2.
            weeks.PeriodStart = new DateTime(2025, 1, 6, 0, 0, 0, DateTimeKind.Utc);
            weeks.PeriodEnd = new DateTime(2025, 3, 3, 0, 0, 0, DateTimeKind.Utc);
            // January and March open 2-month slots; the 1-month klines have volumes 19, 2 and 2.
            var months = Series(symbol, DataSeriesType.Month, 2);
            months.PeriodStart = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            months.PeriodEnd = new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            var expected = new[]
            {
                (minutes, new[] { (minutes.PeriodStart, 101d, 107d, 101d, 107d, 7d), (minutes.PeriodStart.AddMinutes(7), 108, 114, 108, 114, 7) }),
                (weeks, new[] { (weeks.PeriodStart, 100d, 114d, 100d, 114d, 15d), (weeks.PeriodStart.AddDays(14), 201, 202, 201, 202, 4), (weeks.PeriodStart.AddDays(28), 203, 203, 203, 203, 2), (weeks.PeriodEnd, 204, 204, 204, 204, 2) }),
                (months, new[] { (months.PeriodStart, 100d, 203d, 100d, 203d, 21d), (months.PeriodEnd, 204, 204, 204, 204, 2) })
            };
            try
            {
                // Each series is first loaded with download, then read again without it. Both
                // results must match the bars traced in the expected list.
                foreach (var (series, bars) in expected)
                {
                    var manager = new GalteVan.Core.Managers.HistoricalDataManager(new DataCalcContext(series, connection));
                    // The last argument is the download flag; the first read fetches from the host
                    // and stores the result.
                    var loaded = await manager.GetData(series, default, true, false, true);
                    // Without download the same bars must come from the store alone, so a wrong
                    // slot or volume stored by the first read would show here.
                    var stored = await manager.GetData(series, default, true, false, false);

                    foreach (var candles in new[] { loaded, stored })
                    {
                        // Month trace: the January kline holds the fifteen minute trades plus 201
                        // and 202 at quantity 2 each, so 15 + 2 + 2 = 19. February holds 203 at 2.
                        // The first two-month bar therefore runs 100 to 203 with volume 21, and
                        // March holds only 204.
                        Assert.Equal(bars, candles.Select(x => (x.Time, x.Open.Value, x.High.Value, x.Low.Value, x.Close.Value, x.Volume.Value)));
                    }
                }
            }
            finally
            {
                // Removes whatever the loads stored for the symbol, whether the asserts passed or
                // not.
                TestStore.Delete(symbol);
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(8)]
        public async Task ThreeDaySeries_OpenedAfterTheOneDaySeries_KeepsTheSlotsOfTheBarsMadeFromTheDayFiles_AndCountsEachTradeOnce_AlsoOpenedAgainAndWithoutDownload(int dayFrom)
        {
            var symbol = TestStore.NewSymbol("S3") + "USDT";
            // The base asset is the symbol without its four-letter USDT suffix.
            _server.AddSymbol(symbol, symbol[..^4], "USDT");
            // One trade a day, 16 to 27 January, the i-th priced 100 + i: 3-day slots counted from
            // 0001-01-01 open on 16, 19, 22 and 25 January (Binance's 3d klines, from 1970-01-01, on 15, 18, ...).
            _server.AddTrades(symbol, Enumerable.Range(0, 12).Select(i => new BinanceStandInTrade(Day.AddDays(1 + i), 100 + i, 1)).ToArray());
            var connection = await Load();
            try
            {
                // As a strategy's AddDataSeries (and, without download, the backtest) loads its series: the 1-day one
                // from the 16th, or from the 23rd within the slot of the 22nd (stored), then the 3-day one from the 16th,
                // read again without download, then opened again.
                foreach (var (value, from, download) in new[] { (1, dayFrom, true), (3, 1, true), (3, 1, false), (3, 1, true) })
                {
                    var series = Series(symbol, DataSeriesType.Day, value);
                    series.PeriodStart = Day.AddDays(from);
                    series.PeriodEnd = Day.AddDays(12);
                    // The download flag of each step decides whether this load may fetch from the
                    // host or must read only from the store.
                    var candles = await new GalteVan.Core.Managers.HistoricalDataManager(new DataCalcContext(series, connection)).GetData(series, default, true, false, download);
                    if (value == 3)
                        Assert.Equal(Enumerable.Range(0, 4).Select(i => (Day.AddDays(1 + 3 * i), 100d + 3 * i, 102d + 3 * i, 100d + 3 * i, 102d + 3 * i, 3d)),
                            candles.Select(x => (x.Time, x.Open.Value, x.High.Value, x.Low.Value, x.Close.Value, x.Volume.Value)));
                }
            }
            finally
            {
                TestStore.Delete(symbol);
            }
        }

        [Fact]
        public async Task Series_WhoseStoredBarsBeginOneBarAfterItsStart_GetsThatFirstBar_WithDownloadAndThenWithout()
        {
            var symbol = TestStore.NewSymbol("S1") + "USDT";
            // The base asset is the symbol without its four-letter USDT suffix.
            _server.AddSymbol(symbol, symbol[..^4], "USDT");
            // One trade a day, 16 to 27 January, 1 each (3-day slots open on 16, 19, 22 and 25 January).
            _server.AddTrades(symbol, Enumerable.Range(1, 12).Select(i => new BinanceStandInTrade(Day.AddDays(i), 100 + i, 1)).ToArray());
            var connection = await Load();
            try
            {
                // The 1-day series from the 19th is stored; then the 3-day series from the 16th (the bars its day files
                // make open on the 19th) and the 1-day series from the 18th, each loaded with download, then without.
                foreach (var (value, from, download) in new[] { (1, 4, true), (3, 1, true), (1, 3, true), (3, 1, false), (1, 3, false) })
                {
                    var series = Series(symbol, DataSeriesType.Day, value);
                    series.PeriodStart = Day.AddDays(from);
                    series.PeriodEnd = Day.AddDays(12);
                    var candles = await new GalteVan.Core.Managers.HistoricalDataManager(new DataCalcContext(series, connection)).GetData(series, default, true, false, download);
                    // Three-day series: four slots of volume 3 from Day plus 1. Daily series from
                    // day 'from': one bar of volume 1 for each day through Day plus 12. For
                    // example, from 3 gives ten bars, from Day plus 3 to Day plus 12.
                    var expected = value == 3 ? Enumerable.Range(0, 4).Select(i => (Day.AddDays(1 + 3 * i), 3d)) : Enumerable.Range(from, 13 - from).Select(i => (Day.AddDays(i), 1d));
                    Assert.Equal(expected, candles.Select(x => (x.Time, x.Volume.Value)));
                }
            }
            finally
            {
                TestStore.Delete(symbol);
            }
        }

        [Fact]
        public async Task StandInStartedByItself_WithTheReadmesFile_ListsItsSymbols_AndKlinesOfItsTrades()
        {
            using var standIn = new StandInProgram("BinanceStandIn", StandInProgram.Shipped("BinanceStandIn", "binance.example.json"));
            // The trailing slash of the program's address is trimmed before it is written as
            // ServerName.
            var connection = await Load(server: standIn.Address.TrimEnd('/'));

            // Single with a predicate requires exactly one spot instrument among those listed.
            var instrument = Assert.Single((await connection.GetInstruments()).Cast<BinanceInstrument>(), x => x.Type == MarketType.Spot);
            var day = new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc);
            // A five-minute window of one-minute klines; the file's trades produce exactly two of
            // them.
            var request = connection.Client.GetHistoricalDataRequest(Series("BTCUSDT", DataSeriesType.Minute), day, day.AddMinutes(5));
            var candles = (await connection.GetHistoricalData(request)).ToList();

            Assert.Equal(("BTCUSDT", 0.01), (instrument.Symbol, instrument.TickSize));
            Assert.Equal(new[] { day, day.AddMinutes(1) }, candles.Select(x => x.Time));
            Assert.Equal((65000.0, 65100.0, 65000.0, 65100.0, 0.7), (candles[0].Open.Value, candles[0].High.Value, candles[0].Low.Value, candles[0].Close.Value, candles[0].Volume.Value));
        }

        [Fact]
        public async Task GetHistoricalData_ALongRange_IsFetchedInPagesOfTheLimit()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            // 2500 one-minute trades are more than two pages of the 1000 limit, so three kline
            // requests are needed.
            _server.AddTrades("BTCUSDT", Minutes(2500));
            var connection = await Load();

            var request = connection.Client.GetHistoricalDataRequest(Series("BTCUSDT", DataSeriesType.Minute), Day, Day.AddDays(3));
            var candles = (await connection.GetHistoricalData(request)).ToList();

            // Open prices run unbroken from 100 to 2599. A gap or an overlap between pages would
            // show as a missing or repeated price.
            Assert.Equal(Enumerable.Range(0, 2500).Select(i => 100.0 + i), candles.Select(x => x.Open.Value));
            // Each page after a full one starts just after the last kline's close.
            var starts = _server.Requests.Where(x => x.StartsWith("/api/v3/klines")).Select(x => x.Split("startTime=")[1].Split('&')[0]);
            // Page starts are traced from 09:30: the first page covers klines 0 to 999, so the
            // next starts at 09:30 plus 1000 minutes. The third starts at plus 2000. Its 500
            // klines are fewer than the limit, so no fourth page is asked for.
            Assert.Equal(new[] { Ms(Day), Ms(Day.AddHours(9.5).AddMinutes(1000)), Ms(Day.AddHours(9.5).AddMinutes(2000)) }, starts);
        }

        [Fact]
        public async Task GetHistoricalData_OfAFuturesInstrument_AsksForFuturesKlines_AndAnEmptyPageEndsTheRange()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            _server.AddTrades("BTCUSDT", Minutes(1000));
            var connection = await Load();

            // market "Futures" switches the request to the futures kline path.
            var request = connection.Client.GetHistoricalDataRequest(Series("BTCUSDT", DataSeriesType.Minute, market: "Futures"), Day, Day.AddDays(2));
            Assert.Equal(1000, (await connection.GetHistoricalData(request)).Count());

            // The first page is full, so one more is asked for, which comes back empty.
            Assert.Equal(2, _server.Requests.Count(x => x.StartsWith("/fapi/v1/klines")));
            Assert.DoesNotContain(_server.Requests, x => x.StartsWith("/api/v3/klines"));
        }

        [Fact]
        public async Task GetHistoricalData_OfAnUnknownSymbol_FailsWithTheHostsError_AndAnotherRequestTypeGivesNothing()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            var connection = await Load();

            var unknown = connection.Client.GetHistoricalDataRequest(Series("XYZUSDT", DataSeriesType.Minute), Day, Day.AddDays(1));
            // The host's refusal surfaces as this exception, carrying the host's own error code
            // and message.
            var refused = await Assert.ThrowsAsync<GalteVan.Core.DataProviders.Common.GalteVanBadRequestException>(() => connection.GetHistoricalData(unknown));
            Assert.Equal(-1121, refused.Error.Code);
            Assert.Equal("Invalid symbol.", refused.Error.Message);

            // Passing a live request to GetHistoricalData gives an empty result and sets the
            // client's Message instead of throwing.
            Assert.Empty(await connection.GetHistoricalData(new LiveDataRequest { Symbol = "BTCUSDT" }));
            Assert.Equal("Invalid request type", connection.Client.Message);
        }

        [Theory]
        [InlineData(DataSeriesType.Minute, 1, KlineInterval.OneMinute)]
        [InlineData(DataSeriesType.Minute, 15, KlineInterval.FifteenMinutes)]
        [InlineData(DataSeriesType.Minute, 7, KlineInterval.OneMinute)]
        [InlineData(DataSeriesType.Hour, 4, KlineInterval.FourHours)]
        [InlineData(DataSeriesType.Hour, 3, KlineInterval.OneHour)]
        [InlineData(DataSeriesType.Day, 3, KlineInterval.OneDay)]
        [InlineData(DataSeriesType.Day, 2, KlineInterval.OneDay)]
        [InlineData(DataSeriesType.Week, 2, KlineInterval.OneWeek)]
        [InlineData(DataSeriesType.Month, 1, KlineInterval.OneMonth)]
        [InlineData(DataSeriesType.Second, 5, KlineInterval.OneSecond)]
        [InlineData(DataSeriesType.Tick, 100, KlineInterval.OneSecond)]
        public async Task DataRequests_TakeBinancesIntervalOfTheSeries_OrTheOneUnitIntervalOfItsType(DataSeriesType type, int value, KlineInterval expected)
        {
            var connection = await Load();

            // Interval rule, traced: a length Binance offers is used as is (15 minutes becomes
            // 15m, 4 hours becomes 4h). Any other length falls back to the one-unit interval of
            // its type (7 minutes becomes 1m, 3 days becomes 1d). Tick series use one-second
            // klines.
            var historical = (HistoricalDataRequest)connection.Client.GetHistoricalDataRequest(Series("BTCUSDT", type, value), Day, Day.AddDays(1));
            var live = (LiveDataRequest)connection.Client.GetLiveDataRequest(Series("BTCUSDT", type, value, market: "futures"));

            // The historical request keeps the given start and end unchanged and is spot, because
            // Series defaults the market.
            Assert.Equal((expected, MarketType.Spot, Day, Day.AddDays(1)), (historical.interval, historical.MarketType, historical.StartDate, historical.EndDate));
            // The market is the instrument's Exchanges text, in any case.
            Assert.Equal((expected, MarketType.Futures, "BTCUSDT"), (live.KlineInterval, live.MarketType, live.Symbol));
        }

        [Fact]
        public async Task SubscribeToLive_DeliversTheKlineOfEachTrade_ClosesItsMinute_UntilUnsubscribed()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            var connection = await Load();
            var chart = new Receiver();
            var request = connection.Client.GetLiveDataRequest(Series("BTCUSDT", DataSeriesType.Minute));

            // Subscribing opens the one-minute kline stream for the symbol in lower case. The wait
            // below makes sure the stream is open before trades are added, so no event is missed.
            connection.Client.SubscribeToLive(request, chart.Callback);
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 1));
            _server.AddTrades("BTCUSDT", Trade(0, 100), Trade(10, 101.5m, 2), Trade(65, 99));
            // Three trades give four events: one per trade, plus the final event of 10:00 sent
            // when the 10:01 trade arrives.
            Assert.True(await WaitUntil(() => chart.Candles.Length == 4));

            Assert.All(chart.Batches, x => Assert.Equal("BTCUSDT", x.Symbol));
            var candles = chart.Candles;
            var minute = Day.AddHours(10);
            // Candles expose their open time as t and close time as ct. The 10:00 kline's close is
            // one millisecond before 10:01.
            Assert.Equal(new[] { minute, minute, minute, minute.AddMinutes(1) }, candles.Select(x => x.t));
            Assert.Equal(minute.AddMinutes(1).AddMilliseconds(-1), candles[0].ct);
            // Second event, traced: after 100 for 1 and 101.5 for 2, the kline is open 100, high
            // 101.5, low 100, close 101.5, volume 3, over 2 trades.
            Assert.Equal((100.0, 101.5, 100.0, 101.5, 3.0, 2), (candles[1].O, candles[1].H, candles[1].L, candles[1].C, candles[1].V, candles[1].TradeCount.Value));
            // The minute's last event, sent when the next minute's first trade comes, is final.
            Assert.Equal(new[] { false, false, true, false }, candles.Select(x => x.IsClosed));
            // IsAggVolume is set on every event, because each one carries the kline's running
            // volume and not the increment since the last event.
            Assert.All(candles, x => Assert.True(x.IsAggVolume));

            connection.Client.UnSubscribeFromLive(request, chart.Callback);
            // The stream must be gone from the host before the next trade. Otherwise the unchanged
            // count below could simply reflect a slow delivery.
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 0));
            _server.AddTrades("BTCUSDT", Trade(70, 98));
            // A fixed pause gives a late event time to arrive. None may, so the count stays at the
            // four seen before the unsubscribe.
            await Task.Delay(200);
            Assert.Equal(4, chart.Candles.Length);
        }

        [Fact]
        public async Task SecondSubscriber_SharesTheStream_AndOnlyTheLastUnsubscribeClosesIt()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            var connection = await Load();
            var first = new Receiver();
            var second = new Receiver();
            var request = connection.Client.GetLiveDataRequest(Series("BTCUSDT", DataSeriesType.Minute, 5));
            connection.Client.SubscribeToLive(request, first.Callback);
            // The same request with a second callback adds a subscriber. It must not open a second
            // stream, which the StreamCount of 1 confirms.
            connection.Client.SubscribeToLive(request, second.Callback);
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_5m") == 1));

            _server.AddTrades("BTCUSDT", Trade(0, 100));
            // Both receivers get the same single event of the first trade.
            Assert.True(await WaitUntil(() => first.Batches.Count == 1 && second.Batches.Count == 1));

            // Removing one callback leaves the stream open for the other. The next trade reaches
            // the second receiver only, and the first keeps its single batch.
            connection.Client.UnSubscribeFromLive(request, first.Callback);
            _server.AddTrades("BTCUSDT", Trade(1, 101));
            Assert.True(await WaitUntil(() => second.Batches.Count == 2));
            Assert.Single(first.Batches);
            Assert.Equal(1, _server.StreamCount("btcusdt@kline_5m"));

            connection.Client.UnSubscribeFromLive(request, second.Callback);
            // The last unsubscribe closes the stream on the host.
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_5m") == 0));
        }

        [Fact]
        public async Task SubscribeToLive_OnTheTestnet_OpensTheTestnetsStreamOfTheMarket_AndDisconnectClosesIt()
        {
            _server.AddSymbol("ETHUSDT", "ETH", "USDT");
            var connection = await Load(testnet: true);
            var chart = new Receiver();

            // A four-hour futures series on a testnet connection. The stream opened is the host's
            // ethusdt@kline_4h.
            connection.Client.SubscribeToLive(connection.Client.GetLiveDataRequest(Series("ETHUSDT", DataSeriesType.Hour, 4, "Futures")), chart.Callback);
            Assert.True(await WaitUntil(() => _server.StreamCount("ethusdt@kline_4h") == 1));
            _server.AddTrades("ETHUSDT", Trade(0, 3000));
            Assert.True(await WaitUntil(() => chart.Candles.Length == 1));
            // The 10:00 trade falls in the four-hour kline that opens at 08:00, because four-hour
            // klines start at 00:00, 04:00, 08:00 and so on.
            Assert.Equal(Day.AddHours(8), chart.Candles[0].t);

            // Disconnecting the connection closes its open streams without an explicit
            // unsubscribe, and IsConnected turns false at once.
            connection.Disconnect();
            Assert.False(connection.IsConnected);
            Assert.True(await WaitUntil(() => _server.StreamCount("ethusdt@kline_4h") == 0));
        }

        [Fact]
        public async Task SubscribeToLive_OfASymbolTheHostRefuses_LogsTheFailedStream_AndDeliversNothing()
        {
            var connection = await Load();
            var chart = new Receiver();

            connection.Client.SubscribeToLive(connection.Client.GetLiveDataRequest(Series("XYZUSDT", DataSeriesType.Minute)), chart.Callback);

            // The failure is logged with the full stream address: the host's StreamAddress, then
            // "/" and the lower-case symbol@interval.
            Assert.True(await WaitUntil(() => Logged("Binance stream " + _server.StreamAddress + "/xyzusdt@kline_1m failed:")));
            // No batch reaches the callback of a stream that failed.
            Assert.Empty(chart.Batches);
        }

        [Fact]
        public async Task Chart_OnTheLoadedConnection_BuildsTheNextBarFromLiveTicks_UntilItCloses()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            // A trade at 09:59:30, so the history up to 10:00 holds one one-minute bar and the
            // first live trade opens the next one.
            _server.AddTrades("BTCUSDT", Trade(-30, 100));
            var connection = await Load();
            // As the main window opens a chart: its bars from the connection's history, calculated.
            var series = Series("BTCUSDT", DataSeriesType.Minute);
            series.PeriodStart = Day;
            series.PeriodEnd = Day.AddHours(10);
            var context = new DataCalcContext(series, connection);
            // History is loaded and calculated before the chart opens, and Calculate runs before
            // the chart is built, as the main window does it.
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, Day, Day.AddHours(10)))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);

            chart.Open();
            // As the chart window adds an indicator that asks for a five-minute series: loaded, calculated, followed.
            context.AddScript(new FiveMinuteSeries());
            await context.LoadPendingDataSeriesAsync();
            context.Calculate();
            chart.Open();
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 1 && _server.StreamCount("btcusdt@kline_5m") == 1));
            _server.AddTrades("BTCUSDT", Trade(0, 101), Trade(10, 102.5m));

            // Two bars: the 09:59 bar from history, and the 10:00 bar built from the live trades
            // 101 and 102.5.
            Assert.True(await WaitUntil(() => context.Candles.Count == 2 && context.LastCandle.C == 102.5));
            Assert.Equal((Day.AddHours(10), 101.0, 102.5, 101.0), (context.LastCandle.t, context.LastCandle.O, context.LastCandle.H, context.LastCandle.L));
            var extra = context.ExtraDataSeries[0].Candles;
            Assert.True(await WaitUntil(() => extra.Count == 2 && extra[^1].C == 102.5));
            // The five-minute series has the 09:55 bar from history and a live 10:00 bar that
            // opens at 101, the first live trade.
            Assert.Equal((Day.AddHours(9).AddMinutes(55), Day.AddHours(10), 101.0), (extra[0].t, extra[^1].t, extra[^1].O));
            chart.Close();
            // Closing the chart closes both streams it followed.
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 0 && _server.StreamCount("btcusdt@kline_5m") == 0));
        }

        [Fact]
        public async Task Chart_OfASevenMinuteSeries_OpenedWithinABar_OnLiveMinuteKlines_TakesTheVolumeOfEveryMinuteOfTheBarOnce_AndItsScriptGetsTheBarOnceClosed()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            // 10:06 opens a 7-minute slot; history ends in its minute 10:07 (minutes 10:06 and 10:07 trade 3 and 3).
            _server.AddTrades("BTCUSDT", Trade(360, 101, 2), Trade(400, 102), Trade(430, 103, 3));
            var connection = await Load();
            var series = Series("BTCUSDT", DataSeriesType.Minute, 7);
            var context = new DataCalcContext(series, connection);
            // The window reaches past the trades, so history ends inside minute 10:07 of the open
            // 10:06 bar.
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, Day, Day.AddHours(11)))).Select(Session.MapHistoricalCandle));
            var script = new BarRecorder();
            context.AddScript(script);
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);

            chart.Open();
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 1));
            // Live, 10:07 trades 0.5 more and 10:08 trades 1: the bar's volume is 3 + 3.5 + 1; 10:13 opens the next bar.
            _server.AddTrades("BTCUSDT", Trade(450, 104, 0.5m), Trade(500, 100), Trade(780, 99));

            Assert.True(await WaitUntil(() => context.Candles.Count == 2 && script.Bars.Count > 0));
            var bar = context.Candles[0];
            // The bar runs open 101, high 104, low 100, close 100. Its volume is 3 + 3.5 + 1 =
            // 7.5; minute 10:07's live kline carries 3.5 in total and must replace the 3 from
            // history, not add to it.
            Assert.Equal((Day.AddHours(10).AddMinutes(6), 101.0, 104.0, 100.0, 100.0, 7.5), (bar.t, bar.O, bar.H, bar.L, bar.C, bar.V));
            // The script gets the bar under way at opening once, when it closes.
            Assert.Equal(new[] { (bar.t, 7.5) }, script.Bars);
            chart.Close();
        }

        [Fact]
        public async Task Charts_OfOneAndFiveMinutes_OpenedWithinABar_LeaveItToTheLiveKlines_AndTheirScriptsGetItOnceWhole()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            // A five-minute slot still to close (it opens after now), opened in its third minute:
            // by then it traded 3 @3020.5, 3 @3022 and 1 @3024.5.
            var now = DateTime.UtcNow;
            // Truncates now to the minute, then adds minutes up to the next multiple of five. A
            // now minute already on a multiple of five adds a full five. Example: now 10:07:42
            // gives 10:07 plus 3, so 10:10.
            var slot = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(5 - now.Minute % 5);
            // Local helper that places a trade a number of seconds into the slot.
            BinanceStandInTrade At(int second, decimal price, decimal quantity) => new(slot.AddSeconds(second), price, quantity);
            _server.AddTrades("BTCUSDT", At(20, 3020.5m, 3), At(90, 3022, 3), At(125, 3024.5m, 1));
            var connection = await Load();
            var charts = new List<(DataCalcContext Context, BarRecorder Script, Chart.Classes.Chart Chart)>();
            foreach (var minutes in new[] { 1, 5 })
            {
                var series = Series("BTCUSDT", DataSeriesType.Minute, minutes);
                var context = new DataCalcContext(series, connection);
                // Both series load history from an hour before the slot to an hour after it, so
                // they include every trade placed in the slot so far.
                context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, slot.AddHours(-1), slot.AddHours(1)))).Select(Session.MapHistoricalCandle));
                var script = new BarRecorder();
                context.AddScript(script);
                context.Calculate();
                charts.Add((context, script, new Chart.Classes.Chart(context)));
                charts[^1].Chart.Open();
            }

            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 1 && _server.StreamCount("btcusdt@kline_5m") == 1));
            // Live, the third minute trades 0.5 @3025, the next two 2 @3026 and 1 @3023; the next slot opens the next bar.
            _server.AddTrades("BTCUSDT", At(160, 3025, 0.5m), At(190, 3026, 2), At(270, 3023, 1), At(310, 3027, 1));

            var (one, five) = (charts[0], charts[1]);
            // Six one-minute bars are minutes 0 to 4 plus the next slot's first minute. That
            // minute's arrival closes minute 4 and the five-minute bar, which is when both scripts
            // receive their bars.
            Assert.True(await WaitUntil(() => one.Context.Candles.Count == 6 && one.Script.Bars.Count >= 5 && five.Context.Candles.Count == 2 && five.Script.Bars.Count > 0));
            var (minute, bar) = (one.Context.Candles[2], five.Context.Candles[0]);
            // Minute 2, traced: 1 at 3024.5 from history, then 0.5 at 3025 live. That gives open
            // 3024.5, high and close 3025, volume 1.5.
            Assert.Equal((3024.5, 3025.0, 3024.5, 3025.0, 1.5), (minute.O, minute.H, minute.L, minute.C, minute.V));
            // Five-minute bar: 3 + 3 + 1.5 + 2 + 1 = 10.5. It opens at 3020.5, reaches a high of
            // 3026 and closes at 3023.
            Assert.Equal((slot, 3020.5, 3026.0, 3020.5, 3023.0, 10.5), (bar.t, bar.O, bar.H, bar.L, bar.C, bar.V));
            // Each script gets the bar under way at opening once, when it closes, whole.
            Assert.Equal(new[] { 3, 3, 1.5, 2, 1 }, one.Script.Bars.Select(x => x.Volume));
            Assert.Equal(new[] { (slot, 10.5) }, five.Script.Bars);
            one.Chart.Close();
            five.Chart.Close();
        }

        [Fact]
        public async Task Script_OnAChartOpenedAgain_ReadsItsSevenMinuteBarStoredWhileItFormed_WithTheTradesSince()
        {
            var symbol = TestStore.NewSymbol("SF") + "USDT";
            _server.AddSymbol(symbol, symbol[..^4], "USDT");
            // 10:06 opens a 7-minute slot: by the first opening it trades 1 @101 and 2 @103.
            _server.AddTrades(symbol, Trade(370, 101), Trade(450, 103, 2));
            var connection = await Load();
            var series = Series(symbol, DataSeriesType.Minute);
            series.PeriodStart = Day;
            series.PeriodEnd = Day.AddHours(11);
            try
            {
                // As the chart window adds the script: its series loaded (and stored), then opened again after 1 @102 and 3 @104.
                var bars = new List<ICandle>();
                // Two openings of a new context on the same one-minute series. The first loads the
                // script's seven-minute series and stores it; the second reads it back.
                for (var open = 0; open < 2; open++)
                {
                    var context = new DataCalcContext(series, connection);
                    context.AddScript(new SevenMinuteSeries());
                    await context.LoadPendingDataSeriesAsync();
                    // Single requires exactly one seven-minute bar in each opening; the one at
                    // 10:06 is still forming.
                    bars.Add(Assert.Single(context.ExtraDataSeries[0].Candles));
                    if (open == 0)
                        _server.AddTrades(symbol, Trade(520, 102), Trade(550, 104, 3));
                }

                // The second opening combines the stored bar with the trades since: volume 1 + 2 +
                // 1 + 3 = 7, and the high rises from 103 to 104.
                Assert.Equal(new[] { (Day.AddHours(10).AddMinutes(6), 101.0, 103.0, 101.0, 103.0, 3.0), (Day.AddHours(10).AddMinutes(6), 101.0, 104.0, 101.0, 104.0, 7.0) },
                    bars.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
            }
            finally
            {
                TestStore.Delete(symbol);
            }
        }

        [Fact]
        public async Task Script_OnAChartOpenedAgain_WestOfUtc_ReadsItsFiveMinuteBarsWithTheTradesSinceTheyWereStored()
        {
            var symbol = TestStore.NewSymbol("SZ") + "USDT";
            _server.AddSymbol(symbol, symbol[..^4], "USDT");
            // The 5-minute slot an hour ago (UTC, hours ahead of New York's clock): by the first opening it trades 1 @100 and 2 @101.
            var slot = new DateTime(DateTime.UtcNow.AddHours(-1).Ticks / TimeSpan.TicksPerMinute / 5 * 5 * TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            _server.AddTrades(symbol, new BinanceStandInTrade(slot.AddSeconds(10), 100, 1), new BinanceStandInTrade(slot.AddSeconds(70), 101, 2));
            var connection = await Load();
            var series = Series(symbol, DataSeriesType.Minute);
            // Starting at the slot's UTC date keeps the whole slot inside the series' range.
            series.PeriodStart = slot.Date;
            series.PeriodEnd = slot.AddHours(1);
            try
            {
                // As the chart window adds the script: its series loaded (and stored), then opened again after 1 @99 and, in the next slot, 0.5 @102.
                ICandle[] bars = null;
                for (var open = 0; open < 2; open++)
                {
                    // Opened again on a machine in New York time (TZ is read again once the cached zone is
                    // cleared); the zone is the process's, so it is set for that opening only.
                    if (open == 1)
                        TestHome.SetTimeZone("America/New_York");
                    var context = new DataCalcContext(series, connection);
                    context.AddScript(new FiveMinuteSeries());
                    await context.LoadPendingDataSeriesAsync();
                    // Reset straight after the load, so the New York zone never leaks into the
                    // asserts or into other tests.
                    TestHome.SetTimeZone(null);
                    bars = context.ExtraDataSeries[0].Candles.ToArray();
                    if (open == 0)
                        _server.AddTrades(symbol, new BinanceStandInTrade(slot.AddSeconds(130), 99, 1), new BinanceStandInTrade(slot.AddSeconds(310), 102, 0.5m));
                }

                // The first bar sums 1 + 2 + 1 = 4 and closes at 99, which is also its new low.
                // The second slot holds only the 0.5 at 102.
                Assert.Equal(new[] { (slot, 100.0, 101.0, 99.0, 99.0, 4.0), (slot.AddMinutes(5), 102, 102, 102, 102, 0.5) }, bars.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
            }
            finally
            {
                TestHome.SetTimeZone(null);
                TestStore.Delete(symbol);
            }
        }

        [Fact]
        public async Task Strategy_OnADailyChart_ReadsItsTwoWeekSeries_AddedAfterAOneWeekOne_OnlyOnceEachBarHasClosed_AlsoFromTheStore()
        {
            var symbol = TestStore.NewSymbol("SW") + "USDT";
            _server.AddSymbol(symbol, symbol[..^4], "USDT");
            // Fifteen trades from 09:30 on Day fill the first week's kline with volume 15.
            _server.AddTrades(symbol, Minutes(15));
            // Day is a Wednesday; three more Wednesdays, each quantity 2.
            _server.AddTrades(symbol, new BinanceStandInTrade(Day.AddDays(7), 201, 2), new BinanceStandInTrade(Day.AddDays(14), 202, 2), new BinanceStandInTrade(Day.AddDays(21), 203, 2));
            var connection = await Load();
            var series = Series(symbol, DataSeriesType.Day);
            series.PeriodStart = new DateTime(2025, 1, 6, 0, 0, 0, DateTimeKind.Utc);
            series.PeriodEnd = Day.AddDays(21);
            // Mondays 6 and 20 January and 3 February open 2-week slots; the 1-week klines of 13,
            // 20 and 27 January and 3 February have volumes 15, 2, 2 and 2.
            var slots = new[] { series.PeriodStart, series.PeriodStart.AddDays(14), series.PeriodStart.AddDays(28) };
            try
            {
                // Opened, then opened again later: the series' earlier bars are read from the store.
                for (var open = 0; open < 2; open++)
                {
                    var context = new DataCalcContext(series, connection);
                    // The daily bars are loaded first, then the strategy's weekly and two-week
                    // series are added and loaded, then everything is calculated, matching the
                    // order of the chart window.
                    context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, series.PeriodStart, series.PeriodEnd))).Select(Session.MapHistoricalCandle));
                    var strategy = new TwoWeekReader();
                    context.AddScript(strategy);
                    await context.LoadPendingDataSeriesAsync();
                    context.Calculate();

                    // Index 1 is the two-week series because the one-week series was added first.
                    // Each bar closes fourteen days after it opens, including the last, which is
                    // still forming.
                    Assert.Equal(new[] { (slots[0], slots[1], 15.0), (slots[1], slots[2], 4), (slots[2], slots[2].AddDays(14), 2) },
                        context.ExtraDataSeries[1].Candles.Select(x => (x.t, x.ct, x.V)));
                    // The days 15, 22 and 29 January and 5 February see none, the first, the first and two closed.
                    Assert.Equal(new[] { 0, 1, 1, 2 }, strategy.Closed);
                }
            }
            finally
            {
                TestStore.Delete(symbol);
            }
        }

        [Fact]
        public async Task Script_OnASecondChartOfItsSymbol_GetsEachFiveMinuteBarFromTheStoreWithTheMinuteItEndsIn()
        {
            var symbol = TestStore.NewSymbol("SX") + "USDT";
            _server.AddSymbol(symbol, symbol[..^4], "USDT");
            // One trade a minute, 10:00 to 10:11.
            _server.AddTrades(symbol, Enumerable.Range(0, 12).Select(i => Trade(60 * i, 100 + i)).ToArray());
            var connection = await Load();
            var series = Series(symbol, DataSeriesType.Minute);
            series.PeriodStart = Day.AddHours(10);
            series.PeriodEnd = Day.AddHours(11);
            try
            {
                // The five-minute bars 10:00 and 10:05 come with 10:04 and 10:09, also from the store.
                await ChartWindowSteps.TwoNewChartsGiveEachFiveMinuteBarWithTheMinuteItEndsIn(connection, series);
            }
            finally
            {
                TestStore.Delete(symbol);
            }
        }

        [Fact]
        public async Task WeekChart_OpensTheNextWeeksBar_WithTheNextWeeksFirstLiveKline()
        {
            var symbol = TestStore.NewSymbol("SN") + "USDT";
            _server.AddSymbol(symbol, symbol[..^4], "USDT");
            // The week of Monday 13 January trades 1 @100 and 2 @101.
            _server.AddTrades(symbol, new BinanceStandInTrade(Day, 100, 1), new BinanceStandInTrade(Day.AddDays(1), 101, 2));
            var connection = await Load();
            var series = Series(symbol, DataSeriesType.Week);
            var context = new DataCalcContext(series, connection);
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, Day.AddDays(-7), Day.AddDays(14)))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            // Week streams are named with the symbol in lower case and the 1w interval.
            Assert.True(await WaitUntil(() => _server.StreamCount($"{symbol.ToLowerInvariant()}@kline_1w") == 1));

            // Live, Tuesday 21 January trades 0.5 @102.
            _server.AddTrades(symbol, new BinanceStandInTrade(Day.AddDays(6), 102, 0.5m));
            Assert.True(await WaitUntil(() => context.LastCandle.C == 102));
            chart.Close();
            // Weekly klines open on Monday, so the first bar opens at Day minus 2. It is traced as
            // open 100, close 101 and volume 1 + 2 = 3, followed by the next week's live bar of
            // 0.5 at 102.
            Assert.Equal(new[] { (Day.AddDays(-2), 100.0, 101.0, 3.0), (Day.AddDays(5), 102, 102, 0.5) }, context.Candles.Select(x => (x.t, x.O, x.C, x.V)));
        }

        [Fact]
        public async Task Strategy_OnAChart_OrdersReachTheConnectionsAccount_AndItGoesOnDetachedAfterTheChartCloses()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            var connection = await Load();
            var context = new DataCalcContext(Series("BTCUSDT", DataSeriesType.Minute), connection);
            // Calculated with no history loaded, so the first live trade produces the strategies'
            // first tick.
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            var strategy = new FirstTickBuyer();
            var second = new FirstTickBuyer();

            // Adding a strategy to the chart also puts it among the Session's loaded strategies.
            chart.AddStrategy(strategy);
            chart.AddStrategy(second);
            Assert.Contains(strategy, Session.Instance.Strategies);
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 1));
            _server.AddTrades("BTCUSDT", Trade(0, 100));

            var account = Session.Instance.GetAccount(connection);
            // The entry order must appear in the connection's account, which is its LocalPaper
            // account. The second strategy must have seen exactly one tick.
            Assert.True(await WaitUntil(() => strategy.Entry != null && account.GetOrdersSnapshot().Contains(strategy.Entry) && second.Ticks == 1));
            Assert.Equal((OrderAction.Buy, 1.0), (strategy.Entry!.OrderAction, strategy.Entry.Quantity));

            // Closed with both enabled: they are adopted on the one context, still loaded, and each
            // gets each tick once (the 10:00 bar final, then the 10:01 bar).
            chart.Close();
            // Closing the chart does not unload an enabled strategy; it stays among the Session's
            // strategies and keeps receiving ticks.
            Assert.Contains(strategy, Session.Instance.Strategies);
            _server.AddTrades("BTCUSDT", Trade(70, 101));
            Assert.True(await WaitUntil(() => strategy.Ticks == 3 && second.Ticks == 3));

            // Removing the first from the loaded strategies releases it; the second goes on.
            Session.Instance.Strategies.Remove(strategy);
            // Removal from Session.Strategies terminates the strategy. It gets no further ticks,
            // so its count stays at 3 while the second's reaches 4.
            Assert.Equal(State.Terminated, strategy.State);
            _server.AddTrades("BTCUSDT", Trade(80, 102));
            Assert.True(await WaitUntil(() => second.Ticks == 4));
            Assert.Equal(3, strategy.Ticks);
            Session.Instance.Strategies.Remove(second);
            // Removing the last strategy on the context terminates the context as well.
            Assert.Equal(State.Terminated, context.State);
        }

        [Fact]
        public async Task Strategy_WithTheSeriesItAdds_GoesOnDetachedAfterTheChartCloses_EachSeriesBuiltFromItsOwnStream()
        {
            _server.AddSymbol("BTCUSDT", "BTC", "USDT");
            _server.AddSymbol("ETHUSDT", "ETH", "USDT");
            var connection = await Load();
            var series = Series("BTCUSDT", DataSeriesType.Minute);
            series.PeriodStart = Day;
            series.PeriodEnd = Day.AddHours(10);
            var context = new DataCalcContext(series, connection);
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            // As the chart window adds the strategy: its series loaded, calculated, followed.
            var strategy = new TwoSeriesStrategy();
            // The helper adds the strategy as the chart window does; its two extra series then get
            // streams of their own.
            await ChartWindowSteps.AddStrategy(chart, strategy);
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_5m") == 1 && _server.StreamCount("ethusdt@kline_1m") == 1));

            // Closed while enabled: each series goes on from its own stream.
            chart.Close();
            // BTC trades at 10:00:00, 10:00:10 and 10:01:10; ETH trades at 10:00:20 and 10:01:20.
            // Each series must be built from its own symbol's stream.
            _server.AddTrades("BTCUSDT", Trade(0, 101), Trade(10, 102.5m), Trade(70, 101.5m));
            _server.AddTrades("ETHUSDT", Trade(20, 3000), Trade(80, 3010));

            var five = context.ExtraDataSeries[0].Candles;
            var eth = context.ExtraDataSeries[1].Candles;
            Assert.True(await WaitUntil(() => context.Candles.Count == 2 && five.Count == 1 && five[0].C == 101.5 && eth.Count == 2));
            Assert.Equal(new[] { (Day.AddHours(10), 101.0, 102.5, 101.0, 102.5), (Day.AddHours(10).AddMinutes(1), 101.5, 101.5, 101.5, 101.5) },
                context.Candles.Select(c => (c.t, c.O, c.H, c.L, c.C)));
            // The five-minute bar takes all three BTC trades: open 101, high 102.5, low 101, close
            // 101.5, the 10:01:10 trade.
            Assert.Equal((Day.AddHours(10), 101.0, 102.5, 101.0, 101.5), (five[0].t, five[0].O, five[0].H, five[0].L, five[0].C));
            Assert.Equal(new[] { (Day.AddHours(10), 3000.0), (Day.AddHours(10).AddMinutes(1), 3010.0) }, eth.Select(c => (c.t, c.C)));

            // Released, it leaves every stream.
            Session.Instance.Strategies.Remove(strategy);
            // Releasing the strategy closes all three streams, including the primary one-minute
            // stream left open after the chart closed.
            Assert.True(await WaitUntil(() => _server.StreamCount("btcusdt@kline_1m") == 0 && _server.StreamCount("btcusdt@kline_5m") == 0 && _server.StreamCount("ethusdt@kline_1m") == 0));
        }

        internal sealed class FiveMinuteSeries : IndicatorBase
        {
            public override void OnStateChanged()
            {
                // The extra series is added in State.Configured. The empty symbol keeps the
                // chart's own instrument, which is why the five-minute stream the tests see is
                // btcusdt@kline_5m.
                if (State == State.Configured)
                    AddDataSeries(DataSeriesType.Minute, 5, "");
            }
        }

        internal sealed class SevenMinuteSeries : IndicatorBase
        {
            public override void OnStateChanged()
            {
                if (State == State.Configured)
                    AddDataSeries(DataSeriesType.Minute, 7, "");
            }
        }

        /// <summary>
        /// Records, on every bar of the primary daily series, the value of CurrentBars for the
        /// two-week series (index 2, after the primary and the one-week series).
        /// </summary>
        private sealed class TwoWeekReader : StrategyBase
        {
            public readonly List<int> Closed = new();

            public override void OnStateChanged()
            {
                if (State == State.Configured)
                {
                    AddDataSeries(DataSeriesType.Week, 1, "");
                    AddDataSeries(DataSeriesType.Week, 2, "");
                }
            }

            public override void OnBarUpdate()
            {
                // BarsInProgress 0 selects updates of the primary series, so each daily bar adds
                // exactly one entry.
                if (BarsInProgress == 0)
                    Closed.Add(CurrentBars[2]);
            }
        }

        private sealed class TwoSeriesStrategy : StrategyBase
        {
            public override void OnStateChanged()
            {
                if (State == State.Configured)
                {
                    AddDataSeries(DataSeriesType.Minute, 5, "");
                    AddDataSeries(DataSeriesType.Minute, 1, "ETHUSDT");
                }
            }
        }

        /// <summary>
        /// Buys one at market on its first real-time tick; counts the ticks it sees.
        /// </summary>
        private sealed class FirstTickBuyer : StrategyBase
        {
            /// <summary>
            /// Incremented with Interlocked because ticks can arrive on a stream thread while the
            /// test reads the count. Only the call that raises it to 1 places an order.
            /// </summary>
            public int Ticks;

            /// <summary>
            /// Null until the first tick; set to the order EnterLong returns.
            /// </summary>
            public Order? Entry;

            public override void OnTickUpdate(ICandle candle, ICandle tick)
            {
                if (Interlocked.Increment(ref Ticks) == 1)
                    Entry = EnterLong();
            }
        }

        /// <summary>
        /// Unix milliseconds as text, as they appear in request queries. All times passed here are
        /// Utc-kind, so the DateTimeOffset has a zero offset; for example, Ms(Day) is Day's
        /// milliseconds since the Unix epoch.
        /// </summary>
        private static string Ms(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds().ToString();
    }
}
