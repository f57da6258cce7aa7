using System.Collections.Concurrent;
using com.dxfeed.native;
using DxFeedStandIn;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.DxFeed;
using GalteVan.Core.DataProviders.DxFeed.Models;
using GalteVan.Core.DataProviders.DxFeed.Models.Request;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Core.ViewModels.DataSeries;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.Tests
{
    /// <summary>
    /// The DxFeed connection as the program makes it (a Connections row of the DxFeed provider
    /// loaded by the started session) against the dxFeed HTTP stand-in, named by the row's
    /// ServerAddress option, and the simulated live feed of the DxFeedNative stand-in, registered
    /// on the stand-in's host and port, where that option points the live feed. In the Session
    /// collection: DxFeed's credentials and Session are process-wide.
    /// </summary>
    [Collection("Session")]
    public class DxFeedTests : IAsyncLifetime
    {
        private static readonly DateTime Day = new DateTime(2025, 1, 15, 0, 0, 0, DateTimeKind.Utc);
        private readonly List<int> _rows = new List<int>();
        private readonly List<DxFeed> _connections = new List<DxFeed>();
        private DxFeedStandInServer _server;

        private string LiveAddress => _server.BaseAddress.Authority;

        public async Task InitializeAsync()
        {
            _server = await DxFeedStandInServer.StartAsync();
            _server.AddUser("trader", "secret");
        }

        public async Task DisposeAsync()
        {
            TestHome.SetTimeZone(null);
            foreach (var connection in _connections)
            {
                Session.Instance.ConfiguredConnections.Remove(connection);
                connection.Disconnect();
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection)).ToList())
                {
                    Session.Instance.Accounts.Remove(account);
                }
            }

            SimulatedDxFeed.Unregister(LiveAddress);
            await _server.DisposeAsync();

            // The session's database is shared with the other Session tests.
            using var context = Session.Instance.DbContextFactory.GetContext();
            context.Connections.RemoveRange(context.Connections.Include(x => x.Options).Where(x => _rows.Contains(x.Id)));
            context.SaveChanges();
        }

        /// <summary>
        /// A DxFeed Connections row with the login options, loaded by the session as at start-up;
        /// with autoConnect the session connects it and this waits for the outcome.
        /// </summary>
        private async Task<DxFeed> Load(string password = "secret", bool autoConnect = true, string server = null)
        {
            var session = Session.Instance;
            var row = new Connection { Name = "dxFeed " + Guid.NewGuid().ToString("N") };
            using (var context = session.DbContextFactory.GetContext())
            {
                row.DataProviderId = context.DataProviders.Single(x => x.Code == "DxFeed").Id;
                row.Options = new List<ConnectionOption>
                {
                    new ConnectionOption { Name = "UserName", Value = "trader" },
                    new ConnectionOption { Name = "Password", Value = password },
                    new ConnectionOption { Name = "ServerAddress", Value = server ?? _server.BaseAddress.ToString() },
                    new ConnectionOption { Name = "AutoConnect", Value = autoConnect.ToString() }
                };
                context.Connections.Add(row);
                context.SaveChanges();
            }

            _rows.Add(row.Id);
            session.LoadConfiguredConnections();
            // Left in the session until the test ends, so a later load does not make it again.
            var connection = Assert.IsType<DxFeed>(session.GetConnection(row.Id));
            _connections.Add(connection);
            if (autoConnect)
            {
                Assert.True(await WaitUntil(() => connection.IsConnected || Logged(row.Name, "disconnected")));
            }

            return connection;
        }

        private static bool Logged(string name, string text)
        {
            return LogController.SnapshotLogLines().Any(x => x.Contains(name + ": connecting -> " + text));
        }

        private static async Task<bool> WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 500 && !condition(); i++)
            {
                await Task.Delay(20);
            }

            return condition();
        }

        private static DataSeriesParams Series(string symbol, DataSeriesType type, int value = 1, DateTime periodEnd = default)
        {
            return new DataSeriesParams
            {
                Instrument = new Instrument { Symbol = symbol },
                DataSeriesType = type,
                DataSeriesValue = value,
                PeriodEnd = periodEnd
            };
        }

        /// <summary>
        /// One-minute candles from 09:30 on Day, minute i opening at 100 + i.
        /// </summary>
        private void AddMinutes(string symbol, int count)
        {
            _server.AddCandles(symbol, Enumerable.Range(0, count)
                .Select(i => new DxFeedStandInCandle(Day.AddHours(9.5).AddMinutes(i), 100 + i, 101 + i, 99 + i, 100.5 + i, 10, 2, 4, 6))
                .ToArray());
        }

        private static SimulatedCandle Tick(DateTime time, double price)
        {
            return new SimulatedCandle { Time = time, Count = 1, Open = price, High = price, Low = price, Close = price, Volume = 1, AskVolume = 1 };
        }

        private static SimulatedCandle At(DateTime time, double price, double volume) =>
            new SimulatedCandle { Time = time, Count = 1, Open = price, High = price, Low = price, Close = price, Volume = volume };

        /// <summary>
        /// An XLF 1-minute chart of range (XLF traded x1 @50 two minutes ago) is open, and the chart
        /// window adds a strategy with the week and month series of symbol, which traded the given
        /// trades before the opening (the feed replays them); then the live batches come, a second
        /// apart. The caller closes the chart and removes the strategy.
        /// </summary>
        private async Task<(Chart.Classes.Chart Chart, OtherSymbolMinutes Strategy)> WeekAndMonthOnAnOpenXlfChart(DxFeed connection, string symbol, (DateTime Start, DateTime End) range, SimulatedCandle[] traded, params (double Price, double Volume)[][] live)
        {
            var now = DateTime.UtcNow;
            _server.AddCandles(symbol, traded.Select(x => new DxFeedStandInCandle(x.Time, x.Open, x.High, x.Low, x.Close, x.Volume)).ToArray());
            SimulatedDxFeed.Publish(LiveAddress, symbol, traded);
            _server.AddCandles("XLF", new DxFeedStandInCandle(now.AddMinutes(-2), 50, 50, 50, 50, 1));
            var series = Series("XLF", DataSeriesType.Minute, 1, range.End);
            series.PeriodStart = range.Start;
            var context = new DataCalcContext(series, connection);
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, series.PeriodStart, series.PeriodEnd))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            var strategy = new OtherSymbolMinutes { Symbol = symbol, Types = new[] { DataSeriesType.Week, DataSeriesType.Month } };
            await ChartWindowSteps.AddStrategy(chart, strategy);
            var second = DateTime.UtcNow;
            foreach (var batch in live)
                SimulatedDxFeed.Publish(LiveAddress, symbol, batch.Select(x => At(second = second.AddSeconds(1), x.Price, x.Volume)).ToArray());
            return (chart, strategy);
        }

        /// <summary>
        /// A limit order for 10 on the connection's local paper account.
        /// </summary>
        private static Task<Order> Place(DxFeed connection, string symbol, OrderAction action, double limit)
        {
            var paper = Session.Instance.Accounts.Single(x => ReferenceEquals(x.Connection, connection) && x.AccountType == AccountType.LocalPaper);
            return paper.SubmitPreparedOrderAsync(new Order { OrderAction = action, OrderType = OrderType.Limit, Quantity = 10, LimitPrice = limit }, new Instrument { Symbol = symbol });
        }

        /// <summary>
        /// Asks for the 1-minute series (or one series of each of Types) of another symbol and
        /// records each bar it is given: its series (0 the main one) and open time.
        /// </summary>
        private sealed class OtherSymbolMinutes : StrategyBase
        {
            public readonly List<(int Series, DateTime Time)> Given = new();

            public string Symbol = "";

            public DataSeriesType[] Types = { DataSeriesType.Minute };

            public override void OnStateChanged()
            {
                if (State == State.Configured)
                    foreach (var type in Types)
                        AddDataSeries(type, 1, Symbol);
            }

            public override void OnBarUpdate() => Given.Add((BarsInProgress, Api.Series(BarsInProgress).Time[0]));
        }

        private sealed class Receiver
        {
            public readonly ConcurrentQueue<(string Symbol, ICandle[] Candles)> Batches = new();

            public Action<string, IEnumerable<ICandle>> Callback => (symbol, candles) => Batches.Enqueue((symbol, candles.ToArray()));

            public double[] Prices => Batches.SelectMany(x => x.Candles).Select(x => x.C).ToArray();
        }

        [Fact]
        public async Task Connect_AsTheProgramLoadsIt_LogsInWithItsOptions()
        {
            var connection = await Load();

            Assert.True(connection.IsConnected);
            Assert.False(string.IsNullOrEmpty(((DxFeedClient)connection.Client).Token));
            Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains("DxFeed successfully connected!"));
        }

        [Fact]
        public async Task NewConnection_WithAutoConnect_AndSaveCredentialsOff_LogsInWithTheTypedCredentials_AndStoresThemNot()
        {
            // Connections > New connection..., DxFeed, Auto connect ticked, Save credentials left unticked.
            var editor = new ConnectionEditor("DxFeed");
            var name = "dxFeed " + Guid.NewGuid().ToString("N");
            foreach (var (field, text) in new[] { ("Name", name), ("UserName", "trader"), ("Password", "secret"), ("ServerAddress", _server.BaseAddress.ToString()), ("AutoConnect", "True") })
            {
                editor.Fields.Single(x => x.Name == field).Text = text;
            }

            Assert.Null(editor.Save());
            var connection = Assert.IsType<DxFeed>(Session.Instance.ConfiguredConnections.Single(x => x.Name == name));
            _rows.Add(connection.Id);
            _connections.Add(connection);

            Assert.True(await WaitUntil(() => connection.IsConnected || Logged(name, "disconnected")));
            Assert.True(connection.IsConnected);
            using var context = Session.Instance.DbContextFactory.GetContext();
            Assert.DoesNotContain(context.ConnectionOptions.Where(x => x.ConnectionId == connection.Id).Select(x => x.Name), x => x == "UserName" || x == "Password");
        }

        [Fact]
        public async Task Connect_WithAWrongPassword_IsRefusedWithTheReason_AndDataCallsStayUnauthorized()
        {
            var connection = await Load(password: "wrong");

            Assert.False(connection.IsConnected);
            Assert.Equal("Invalid login or password", connection.Client.Message);
            Assert.Null(((DxFeedClient)connection.Client).Token);
            Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains("DxFeed not connected: Invalid login or password"));

            // The API key, not a token, is still the bearer value, so the data services refuse.
            var refused = await Assert.ThrowsAsync<Exception>(() => connection.GetInstruments());
            Assert.Equal("Unauthorized", refused.Message);
        }

        [Fact]
        public async Task GetInstruments_ListsEveryProfileTheServiceHolds()
        {
            _server.AddInstrument("FUTURE", "/ESH25", ("DESCRIPTION", "E-mini S&P 500, March 2025"), ("PRODUCT", "/ES"), ("MULTIPLIER", "50"));
            _server.AddInstrument("PRODUCT", "/ES", ("DESCRIPTION", "E-mini S&P 500"));
            _server.AddInstrument("STOCK", "AAPL", ("DESCRIPTION", "Apple Inc."), ("CURRENCY", "USD"));
            var connection = await Load();

            var instruments = (await connection.GetInstruments()).Cast<DxFeedInstrument>().ToList();

            Assert.Equal(new[] { "/ESH25", "/ES", "AAPL" }, instruments.Select(x => x.Symbol));
            Assert.Equal(new[] { "FUTURE", "PRODUCT", "STOCK" }, instruments.Select(x => x.Type));
            Assert.Equal("E-mini S&P 500, March 2025", instruments[0].Description);
            Assert.Equal("/ES", instruments[0].Product);
            Assert.Equal(50, instruments[0].Multiplier);
            Assert.Equal("USD", instruments[2].Currency);
        }

        [Fact]
        public async Task TwoConnections_EachOnItsOwnServer_ListAndLoadTheirOwnWhileBothAreConnected()
        {
            await using var other = await DxFeedStandInServer.StartAsync();
            other.AddUser("trader", "secret");
            _server.AddInstrument("STOCK", "AAPL");
            other.AddInstrument("STOCK", "MSFT");
            AddMinutes("AAPL", 3);
            var first = await Load();
            var second = await Load(server: other.BaseAddress.ToString());
            Assert.True(first.IsConnected && second.IsConnected);

            Assert.Equal(new[] { "AAPL" }, (await first.GetInstruments()).Cast<DxFeedInstrument>().Select(x => x.Symbol));
            Assert.Equal(new[] { "MSFT" }, (await second.GetInstruments()).Cast<DxFeedInstrument>().Select(x => x.Symbol));
            var request = first.Client.GetHistoricalDataRequest(Series("AAPL", DataSeriesType.Minute), Day, Day.AddHours(10));
            Assert.Equal(3, (await first.GetHistoricalData(request)).Count());
        }

        [Fact]
        public async Task StandInStartedByItself_WithTheReadmesFile_GivesItsProfilesAndCandles()
        {
            using var standIn = new StandInProgram("DxFeedStandIn", "trader", "secret", StandInProgram.Shipped("DxFeedStandIn", "dxfeed.example.json"));
            var connection = await Load(server: standIn.Address);

            var instruments = (await connection.GetInstruments()).Cast<DxFeedInstrument>().ToList();
            var day = new DateTime(2026, 12, 14, 0, 0, 0, DateTimeKind.Utc);
            var request = connection.Client.GetHistoricalDataRequest(Series("AAPL", DataSeriesType.Minute), day, day.AddHours(15));
            var candles = (await connection.GetHistoricalData(request)).ToList();

            Assert.Equal(new[] { ("/ESZ26", "FUTURE", "/ES"), ("AAPL", "STOCK", null) }, instruments.Select(x => (x.Symbol, x.Type, x.Product)));
            Assert.Equal(new[] { day.AddHours(14.5), day.AddHours(14.5).AddMinutes(1) }, candles.Select(x => x.Time));
            Assert.Equal((250.1, 250.8, 249.9, 250.5, 12000.0), (candles[0].Open.Value, candles[0].High.Value, candles[0].Low.Value, candles[0].Close.Value, candles[0].Volume.Value));
        }

        [Fact]
        public async Task FindInstruments_ByTypeAndSymbolPattern_AsTheInstrumentManagerAsks()
        {
            _server.AddInstrument("FUTURE", "/ESH25", ("PRODUCT", "/ES"), ("MULTIPLIER", "50"));
            _server.AddInstrument("FUTURE", "/ESM25", ("PRODUCT", "/ES"), ("MULTIPLIER", "50"));
            _server.AddInstrument("FUTURE", "/NQH25", ("PRODUCT", "/NQ"), ("MULTIPLIER", "20"));
            _server.AddInstrument("PRODUCT", "/ES");
            _server.AddInstrument("STOCK", "ESRT");
            var connection = await Load();

            async Task<string[]> Find(FindInstrumentsRequest request) =>
                (await connection.FindInstruments(request)).Cast<DxFeedInstrument>().Select(x => x.Symbol).ToArray();

            // The manager wraps the search text in wildcards; the query is sent upper-cased, so
            // lower-case text finds the upper-case symbols.
            Assert.Equal(new[] { "/ESH25", "/ESM25" }, await Find(new FindInstrumentsRequest { Type = "FUTURE", Symbol = "*es*" }));
            Assert.Equal(new[] { "/ESH25", "/ESM25", "/ES", "ESRT" }, await Find(new FindInstrumentsRequest { Symbol = "*ES*" }));
            Assert.Equal(new[] { "/ES" }, await Find(new FindInstrumentsRequest { Type = "product" }));
            Assert.Empty(await Find(new FindInstrumentsRequest { Type = "OPTION" }));
            // With no filter set ("ALL" and an empty search box) it is the full list.
            Assert.Equal(5, (await Find(new FindInstrumentsRequest())).Length);

            // The futures carry the product and multiplier the manager keys ProductMultipliers by.
            var futures = (await connection.FindInstruments(new FindInstrumentsRequest { Type = "FUTURE" })).Cast<DxFeedInstrument>();
            Assert.Equal(new[] { ("/ES", 50.0), ("/ES", 50.0), ("/NQ", 20.0) }, futures.Select(x => (x.Product, x.Multiplier.Value)));
        }

        [Fact]
        public async Task InstrumentManager_OnAFreshDatabase_HasAColumnLayout_WhoseEditsAreReadBackAtTheNextStart()
        {
            var connection = await Load(autoConnect: false);
            // As Instruments... makes it; nothing is saved for its list yet.
            var layout = Assert.IsType<DxFeedInstrumentManager>(connection.CreateInstrumentManager()).InstrumentColumnCustomization;
            Assert.Equal("Symbol", layout.Columns[0].Name);

            // What OK in the Columns... window does: the entries edited in place, then stored.
            layout.Columns[1].IsVisible = false;
            layout.Columns[0].Width = 150;
            SystemOptions.Instance.SaveViewOption(layout);
            try
            {
                // The next start reads the options from the database into new SystemOptions.
                var restarted = new SystemOptions();
                using (var context = Session.Instance.DbContextFactory.GetContext())
                    restarted.Load(context);
                Assert.Equal(layout.Columns.Select(x => (x.Name, x.IsVisible, x.Width)), restarted.ViewOptions["DxFeedInstruments"].Columns.Select(x => (x.Name, x.IsVisible, x.Width)));
            }
            finally
            {
                using var context = Session.Instance.DbContextFactory.GetContext();
                context.ViewOptions.RemoveRange(context.ViewOptions.Where(x => x.Code == "DxFeedInstruments"));
                context.SaveChanges();
            }
        }

        [Fact]
        public async Task GetHistoricalData_ForADataSeries_GivesCandlesOfItsPeriod()
        {
            AddMinutes("AAPL", 15);
            var connection = await Load();

            var request = connection.Client.GetHistoricalDataRequest(Series("AAPL", DataSeriesType.Minute, 5), Day, Day.AddHours(9).AddMinutes(44));
            var candles = (await connection.GetHistoricalData(request)).ToList();

            Assert.Equal(new[] { Day.AddHours(9.5), Day.AddHours(9.5).AddMinutes(5), Day.AddHours(9.5).AddMinutes(10) }, candles.Select(x => x.Time));
            Assert.All(candles, x => Assert.Equal(DateTimeKind.Utc, x.Time.Kind));
            Assert.All(candles, x => Assert.Equal("AAPL{=5m}", x.Symbol));
            var first = candles[0];
            Assert.Equal((100.0, 105.0, 99.0, 104.5, 50.0), (first.Open.Value, first.High.Value, first.Low.Value, first.Close.Value, first.Volume.Value));
            Assert.Equal((10, 20, 30), (first.Count.Value, first.BidVolume.Value, first.AskVolume.Value));
        }

        [Fact]
        public async Task GetHistoricalDataRequest_StartsAtMidnight_EndsAtTheEndTime_AndTickSeriesRunToTheEndOfTheDay()
        {
            AddMinutes("AAPL", 15);
            _server.AddCandles("AAPL", new DxFeedStandInCandle(Day.AddDays(-1).AddHours(23), 1, 1, 1, 1, 1));
            var connection = await Load();

            // The start's time of day is dropped; the end's is kept.
            var minutes = connection.Client.GetHistoricalDataRequest(Series("AAPL", DataSeriesType.Minute), Day.AddHours(9).AddMinutes(40), Day.AddHours(9).AddMinutes(33));
            Assert.Equal(new[] { 100.0, 101, 102, 103 }, (await connection.GetHistoricalData(minutes)).Select(x => x.Open.Value));

            var ticks = connection.Client.GetHistoricalDataRequest(Series("AAPL", DataSeriesType.Tick), Day, Day.AddHours(9).AddMinutes(33));
            Assert.Equal(15, (await connection.GetHistoricalData(ticks)).Count());
        }

        [Fact]
        public async Task GetHistoricalData_WithNothingInTheRange_IsEmpty_AndForAnUnknownSymbolIsNotFound()
        {
            AddMinutes("AAPL", 15);
            var connection = await Load();

            // The service answers one row of NaN for a range without candles.
            var empty = connection.Client.GetHistoricalDataRequest(Series("AAPL", DataSeriesType.Minute), Day.AddDays(1), Day.AddDays(2));
            Assert.Empty(await connection.GetHistoricalData(empty));

            var unknown = connection.Client.GetHistoricalDataRequest(Series("MSFT", DataSeriesType.Minute), Day, Day.AddDays(1));
            var missing = await Assert.ThrowsAsync<Exception>(() => connection.GetHistoricalData(unknown));
            Assert.Equal("File not found", missing.Message);
        }

        [Fact]
        public async Task SubscribeToLive_DeliversOneTickCandles_UntilUnsubscribed()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)connection.Client).Token);
            var chart = new Receiver();
            var probe = new Receiver();
            var request = connection.Client.GetLiveDataRequest(Series("AAPL", DataSeriesType.Minute, periodEnd: DateTime.UtcNow));

            connection.Client.SubscribeToLive(request, chart.Callback);
            connection.Client.SubscribeToLive(connection.Client.GetLiveDataRequest(Series("MSFT", DataSeriesType.Minute, periodEnd: DateTime.UtcNow)), probe.Callback);
            SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 187.5), Tick(DateTime.UtcNow, 187.75));
            Assert.True(await WaitUntil(() => chart.Batches.Count == 1));

            var (symbol, candles) = Assert.Single(chart.Batches);
            Assert.Equal("AAPL", symbol);
            Assert.Equal(new[] { 187.5, 187.75 }, candles.Select(x => x.C));
            Assert.All(candles, x => Assert.Equal((1.0, 1.0, 1), (x.V, x.AskVolume, x.TradeCount.Value)));

            connection.Client.UnSubscribeFromLive(request, chart.Callback);
            SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 188));
            // Deliveries keep their order, so once the probe's arrives the chart's would have.
            SimulatedDxFeed.Publish(LiveAddress, "MSFT", Tick(DateTime.UtcNow, 400));
            Assert.True(await WaitUntil(() => probe.Batches.Count == 1));
            Assert.Single(chart.Batches);
        }

        [Theory]
        [InlineData(DataSeriesType.Minute, 14)]
        [InlineData(DataSeriesType.Day, 10)]
        [InlineData(DataSeriesType.Week, 13)]
        [InlineData(DataSeriesType.Month, 1)]
        public async Task SubscribeToLive_ReplaysTheFeedFromTheStartOfTheSeriesPeriod(DataSeriesType type, int firstDay)
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)connection.Client).Token);
            // Kept by the feed before the subscription: one tick at midnight of each day from
            // 2024-12-31 to the period end's day, 2025-01-15 (a Wednesday), priced by the day.
            foreach (var day in Enumerable.Range(-1, 16).Select(x => new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(x)))
            {
                SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(day, day.Month * 100 + day.Day));
            }

            var chart = new Receiver();
            connection.Client.SubscribeToLive(connection.Client.GetLiveDataRequest(Series("AAPL", type, periodEnd: Day.AddHours(12))), chart.Callback);

            var expected = Enumerable.Range(firstDay, 16 - firstDay).Select(x => 100.0 + x).ToArray();
            Assert.True(await WaitUntil(() => chart.Prices.Length >= expected.Length));
            Assert.Equal(expected, chart.Prices);
        }

        [Fact]
        public async Task Charts_OfOneAndFiveMinutes_OpenedWithinABar_LeaveItToTheLiveFeed_AndAStrategyAddedToTheOpenChartGetsItOnceWhole()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)connection.Client).Token);
            // A five-minute slot still to close (it opens after now), opened in its third minute: by
            // then it traded 3 @3020.5, 3 @3022 and 1 @3024.5; ten minutes before it, 1 @3000.
            var now = DateTime.UtcNow;
            var slot = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(5 - now.Minute % 5);
            SimulatedCandle At(int second, double price, double volume) => new SimulatedCandle { Time = slot.AddSeconds(second), Count = 1, Open = price, High = price, Low = price, Close = price, Volume = volume };
            var traded = new[] { At(-600, 3000, 1), At(20, 3020.5, 3), At(90, 3022, 3), At(125, 3024.5, 1) };
            // AAPL for one minute, MSFT for five: each chart the first on its symbol's feed, which replays the day.
            var symbols = new[] { ("AAPL", 1), ("MSFT", 5) };
            var charts = new List<(DataCalcContext Context, BarRecorder Strategy, Chart.Classes.Chart Chart)>();
            var processed = 0;
            foreach (var (symbol, minutes) in symbols)
            {
                _server.AddCandles(symbol, traded.Select(x => new DxFeedStandInCandle(x.Time, x.Open, x.High, x.Low, x.Close, x.Volume)).ToArray());
                SimulatedDxFeed.Publish(LiveAddress, symbol, traded);
                // As the main window opens a chart (its bars from the connection's history,
                // calculated) and its window follows the live data.
                var series = Series(symbol, DataSeriesType.Minute, minutes, slot.AddHours(1));
                var context = new DataCalcContext(series, connection);
                context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, slot.AddHours(-1), series.PeriodEnd))).Select(Session.MapHistoricalCandle));
                context.Calculate();
                charts.Add((context, new BarRecorder(), new Chart.Classes.Chart(context)));
                charts[^1].Chart.TicksProcessed += (_, _) => Interlocked.Increment(ref processed);
                charts[^1].Chart.Open();
            }

            // Each chart has taken in its feed's replay (one batch) before a strategy is added.
            Assert.True(await WaitUntil(() => processed == 2));
            foreach (var (context, strategy, chart) in charts)
            {
                // As the chart window adds a strategy: added, its series loaded, calculated, followed.
                await ChartWindowSteps.AddStrategy(chart, strategy);
            }

            // Live, the third minute trades 0.5 @3025, the next two 2 @3026 and 1 @3023; the next slot opens the next bar.
            foreach (var (symbol, _) in symbols)
            {
                SimulatedDxFeed.Publish(LiveAddress, symbol, At(160, 3025, 0.5), At(190, 3026, 2), At(270, 3023, 1), At(310, 3027, 1));
            }

            var (one, five) = (charts[0], charts[1]);
            Assert.True(await WaitUntil(() => one.Context.Candles.Count == 7 && one.Strategy.Bars.Count >= 6 && five.Context.Candles.Count == 3 && five.Strategy.Bars.Count >= 2));
            var (minute, bar) = (one.Context.Candles[3], five.Context.Candles[1]);
            Assert.Equal((slot.AddMinutes(2), 3024.5, 3025.0, 3024.5, 3025.0, 1.5), (minute.t, minute.O, minute.H, minute.L, minute.C, minute.V));
            Assert.Equal((slot, 3020.5, 3026.0, 3020.5, 3023.0, 10.5), (bar.t, bar.O, bar.H, bar.L, bar.C, bar.V));
            // Each strategy gets the bar under way at opening once, when it closes, whole.
            Assert.Equal(new[] { 1, 3, 3, 1.5, 2, 1 }, one.Strategy.Bars.Select(x => x.Volume));
            Assert.Equal(new[] { (slot.AddMinutes(-10), 1.0), (slot, 10.5) }, five.Strategy.Bars);
            foreach (var (_, strategy, chart) in charts)
            {
                chart.Close();
                Session.Instance.Strategies.Remove(strategy);
            }
        }

        [Fact]
        public async Task Strategy_OnAFiveMinuteChart_GetsEachMinuteOfItsOtherSymbol_WithTheFiveMinuteBarItEndsIn()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)connection.Client).Token);
            var futures = TestStore.NewSymbol("/NQ");
            // XLF and the futures trade 1 each minute from 10:00 to 10:09.
            foreach (var symbol in new[] { "XLF", futures })
            {
                _server.AddCandles(symbol, Enumerable.Range(0, 10).Select(i => new DxFeedStandInCandle(Day.AddHours(10).AddMinutes(i), 100 + i, 100 + i, 100 + i, 100 + i, 1)).ToArray());
            }

            // As the main window's New chart... opens an XLF 5-minute chart and its window adds a
            // strategy with the futures' 1-minute series.
            var series = Series("XLF", DataSeriesType.Minute, 5, Day.AddHours(11));
            series.PeriodStart = Day.AddHours(10);
            var context = new DataCalcContext(series, connection);
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, series.PeriodStart, series.PeriodEnd))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            var strategy = new OtherSymbolMinutes { Symbol = futures };
            try
            {
                await ChartWindowSteps.AddStrategy(chart, strategy);
            }
            finally
            {
                chart.Close();
                Session.Instance.Strategies.Remove(strategy);
                TestStore.Delete(futures.Replace('/', '@'));
            }

            // The minutes 10:00 to 10:04 with the 10:00 bar, 10:05 to 10:09 with the 10:05 bar.
            var minutes = Enumerable.Range(0, 10).Select(i => (1, series.PeriodStart.AddMinutes(i))).ToList();
            minutes.Insert(10, (0, series.PeriodStart.AddMinutes(5)));
            minutes.Insert(5, (0, series.PeriodStart));
            Assert.Equal(minutes, strategy.Given);
        }

        [Fact]
        public async Task Strategy_OnAnOpenChart_GetsTheWeekAndMonthOfItsOtherSymbol_OneBarAPeriod_TheFeedsReplayCountedOnce_AndNotThePeriodUnderWay()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)connection.Client).Token);
            var symbol = TestStore.NewSymbol("INTC");
            var now = DateTime.UtcNow;
            var monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
            var month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            // Traded before the opening: 31.00 x100 four weeks back, 31.50 x200 the week before, this week 32.00 x300 and 32.20 x100.
            var traded = new[] { At(monday.AddDays(-27), 31, 100), At(monday.AddDays(-6), 31.5, 200), At(now.AddSeconds(-2), 32, 300), At(now.AddSeconds(-1), 32.2, 100) };

            // An XLF 1-minute chart from four weeks back is open; the strategy's week series of the symbol is fed this week's
            // trades again (the week's live request starts on Monday). Live in the week: 32.40 x50; 32.10 x25 and 32.30 x25; 32.25 x100.
            var (chart, strategy) = await WeekAndMonthOnAnOpenXlfChart(connection, symbol, (monday.AddDays(-28), now.AddHours(1)), traded,
                new[] { (32.4, 50.0) }, new[] { (32.1, 25.0), (32.3, 25.0) }, new[] { (32.25, 100.0) });
            try
            {
                var (weeks, months) = (chart.DataCalcContext.ExtraDataSeries[0].Candles, chart.DataCalcContext.ExtraDataSeries[1].Candles);
                Assert.True(await WaitUntil(() => weeks[^1].C == 32.25 && months[^1].C == 32.25));

                Assert.Equal(new[] { (monday.AddDays(-28), 31.0, 31.0, 31.0, 31.0, 100.0), (monday.AddDays(-7), 31.5, 31.5, 31.5, 31.5, 200), (monday, 32, 32.4, 32, 32.25, 600) },
                    weeks.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                var inMonth = traded.Where(x => x.Time >= month).ToList();
                Assert.Equal((month, month.AddMonths(1), inMonth[0].Open, 32.4, inMonth.Min(x => x.Low), 32.25, inMonth.Sum(x => x.Volume) + 200),
                    (months[^1].t, months[^1].ct, months[^1].O, months[^1].H, months[^1].L, months[^1].C, months[^1].V));
                // Given the weeks that closed, not the week or the month under way.
                Assert.Equal(new[] { monday.AddDays(-28), monday.AddDays(-7) }, strategy.Given.Where(x => x.Series == 1).Select(x => x.Time));
                Assert.DoesNotContain((2, month), strategy.Given);
            }
            finally
            {
                chart.Close();
                Session.Instance.Strategies.Remove(strategy);
                TestStore.Delete(symbol);
            }
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData(null, true)]
        [InlineData("America/New_York", true)]
        public async Task Strategy_OnAChartFromYesterday_GetsTheWeekAndMonthUnderWayThenWhole_WithTheirTradesBeforeTheChartsStartAndAfterItsEnd(string zone, bool endedYesterday)
        {
            TestHome.SetTimeZone(zone);
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)connection.Client).Token);
            var futures = TestStore.NewSymbol("/NQM26");
            var now = DateTime.UtcNow;
            var yesterday = now.Date.AddDays(-1);
            DateTime Monday(DateTime time) => time.Date.AddDays(-(((int)time.DayOfWeek + 6) % 7));
            DateTime First(DateTime time) => new DateTime(time.Year, time.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            // Traded before the opening: 21000 x1 in the month before yesterday's, 21100 x2 in yesterday's week and month
            // (before yesterday but on its Monday or 1st), 21200 x3 and 21250 x1 just now; the feed replays them.
            var after = Monday(yesterday) > First(yesterday) ? Monday(yesterday) : First(yesterday);
            var traded = new[] { At(First(yesterday).AddDays(-11), 21000, 1), At(after.AddHours(1), 21100, 2), At(now.AddSeconds(-2), 21200, 3), At(now.AddSeconds(-1), 21250, 1) };

            // An XLF 1-minute chart from yesterday is open, or one that ended yesterday (its dates typed as the chart window takes
            // them: the trades just now are after its end, and only the feed's replay gives them); the strategy adds the futures'
            // week and month series.
            // Live: 21300 x1; 21150 x1 and 21280 x1; 21220 x2.
            var range = endedYesterday ? DataSeriesParamsViewModel.NormalizeInclusiveCalendarRange(yesterday, yesterday) : (yesterday, now.AddHours(1));
            var (chart, strategy) = await WeekAndMonthOnAnOpenXlfChart(connection, futures, range, traded,
                new[] { (21300.0, 1.0) }, new[] { (21150.0, 1.0), (21280.0, 1.0) }, new[] { (21220.0, 2.0) });
            try
            {
                var (weeks, months) = (chart.DataCalcContext.ExtraDataSeries[0].Candles, chart.DataCalcContext.ExtraDataSeries[1].Candles);
                Assert.True(await WaitUntil(() => weeks[^1].C == 21220 && months[^1].C == 21220));

                // Yesterday's week and month from their Monday and 1st, whole: with today's trades, or closed before today's.
                (DateTime, double, double, double, double, double)[] Bars(DateTime open, DateTime today) => open == today
                    ? new[] { (open, 21100.0, 21300.0, 21100.0, 21220.0, 11.0) }
                    : new[] { (open, 21100.0, 21100.0, 21100.0, 21100.0, 2.0), (today, 21200, 21300, 21150, 21220, 9) };
                Assert.Equal(Bars(Monday(yesterday), Monday(now)), weeks.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                Assert.Equal(Bars(First(yesterday), First(now)), months.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // Given yesterday's week once closed; not on the chart that ended yesterday, which holds no XLF minute to give it with.
                Assert.Equal(endedYesterday || Monday(yesterday) == Monday(now) ? Array.Empty<DateTime>() : new[] { Monday(yesterday) }, strategy.Given.Where(x => x.Series == 1).Select(x => x.Time));
            }
            finally
            {
                chart.Close();
                Session.Instance.Strategies.Remove(strategy);
                TestStore.Delete(futures.Replace('/', '@'));
            }
        }

        [Fact]
        public async Task SecondSubscriber_SharesTheSymbolsFeed_AndOnlyTheLastUnsubscribeEndsIt()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)connection.Client).Token);
            var first = new Receiver();
            var second = new Receiver();
            var request = connection.Client.GetLiveDataRequest(Series("AAPL", DataSeriesType.Minute, periodEnd: DateTime.UtcNow));
            connection.Client.SubscribeToLive(request, first.Callback);
            connection.Client.SubscribeToLive(request, second.Callback);

            SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 1));
            Assert.True(await WaitUntil(() => first.Batches.Count == 1 && second.Batches.Count == 1));

            connection.Client.UnSubscribeFromLive(request, first.Callback);
            SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 2));
            Assert.True(await WaitUntil(() => second.Batches.Count == 2));
            Assert.Single(first.Batches);

            // The last one tears the subscription down: the feed has nobody to deliver to.
            connection.Client.UnSubscribeFromLive(request, second.Callback);
            Assert.Equal(0, SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 3)));
        }

        [Fact]
        public async Task ThirdChart_SubscribingWhileTheFirstTakesABatch_LeavesThatBatchToTheSecond_AndGetsTheNext()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)connection.Client).Token);
            var request = connection.Client.GetLiveDataRequest(Series("AAPL", DataSeriesType.Minute, periodEnd: DateTime.UtcNow));
            var (first, second, third) = (new Receiver(), new Receiver(), new Receiver());
            var (taking, subscribed) = (new SemaphoreSlim(0), new SemaphoreSlim(0));
            // Two AAPL charts are open; the first is still busy with the first batch when a third opens.
            connection.Client.SubscribeToLive(request, (symbol, candles) =>
            {
                first.Callback(symbol, candles);
                if (first.Batches.Count == 1)
                {
                    taking.Release();
                    subscribed.Wait(10000);
                }
            });
            connection.Client.SubscribeToLive(request, second.Callback);

            SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 1));
            Assert.True(await taking.WaitAsync(10000));
            connection.Client.SubscribeToLive(request, third.Callback);
            subscribed.Release();
            SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 2));

            Assert.True(await WaitUntil(() => second.Prices.Contains(2) && third.Prices.Contains(2)));
            Assert.Equal(new[] { 1.0, 2.0 }, second.Prices);
            Assert.Equal(new[] { 2.0 }, third.Prices);
        }

        [Fact]
        public async Task SubscribeToLive_WithoutALogin_IsRefusedByTheFeed_AndLogged()
        {
            var loggedIn = await Load();
            SimulatedDxFeed.Register(LiveAddress, ((DxFeedClient)loggedIn.Client).Token);
            var notLoggedIn = await Load(autoConnect: false);
            var refused = new Receiver();
            var accepted = new Receiver();
            var series = Series("AAPL", DataSeriesType.Minute, periodEnd: DateTime.UtcNow);

            notLoggedIn.Client.SubscribeToLive(notLoggedIn.Client.GetLiveDataRequest(series), refused.Callback);
            Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains("Subscribe to live DxFeed native exception: Failed to connect: the feed refused the token."));

            loggedIn.Client.SubscribeToLive(loggedIn.Client.GetLiveDataRequest(series), accepted.Callback);
            Assert.Equal(1, SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 1)));
            Assert.True(await WaitUntil(() => accepted.Batches.Count == 1));
            Assert.Empty(refused.Batches);
        }

        [Fact]
        public async Task Disconnect_EndsLiveDelivery_AndClearsTheProductMultipliers_AndALaterSubscribeWorksAgain()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress);
            var request = connection.Client.GetLiveDataRequest(Series("AAPL", DataSeriesType.Minute, periodEnd: DateTime.UtcNow));
            connection.Client.SubscribeToLive(request, new Receiver().Callback);
            connection.ProductMultipliers["/ES"] = 50;

            connection.Disconnect();
            Assert.False(connection.IsConnected);
            Assert.Empty(connection.ProductMultipliers);
            Assert.Equal(0, SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 1)));

            // Cleared even when not connected.
            connection.ProductMultipliers["/ES"] = 50;
            connection.Disconnect();
            Assert.Empty(connection.ProductMultipliers);

            // Subscribing again after the disconnect: both new subscribers of the symbol receive.
            var first = new Receiver();
            var second = new Receiver();
            connection.Client.SubscribeToLive(request, first.Callback);
            connection.Client.SubscribeToLive(request, second.Callback);
            SimulatedDxFeed.Publish(LiveAddress, "AAPL", Tick(DateTime.UtcNow, 2));
            Assert.True(await WaitUntil(() => first.Prices.Contains(2) && second.Prices.Contains(2)));
        }

        [Fact]
        public async Task LocalPaper_FillsAtTheFeedsPrices_AndAfterDisconnectAndConnect_AtTheNewSessionsPrices()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress);

            // First session: the buy @151.90 rests until a trade at 151.80 reaches it.
            var buy = await Place(connection, "AMD", OrderAction.Buy, 151.90);
            SimulatedDxFeed.Publish(LiveAddress, "AMD", Tick(DateTime.UtcNow, 151.80));
            await WaitUntil(() => buy.OrderState == OrderState.Filled);
            Assert.Equal((OrderState.Filled, 151.80), (buy.OrderState, buy.FillPrice));

            // A sell @152.20 placed before Disconnect; AMD trades at 152.40 while disconnected.
            var sell = await Place(connection, "AMD", OrderAction.Sell, 152.20);
            await connection.DisconnectAsync();
            SimulatedDxFeed.Publish(LiveAddress, "AMD", Tick(DateTime.UtcNow, 152.40));
            await connection.ConnectAsync();

            // The new session's feed replays today's trades, the last 152.40: the sell fills at it,
            // and a buy @151.90 rests (the old 151.80 is gone) until a trade at 151.85.
            await WaitUntil(() => sell.OrderState == OrderState.Filled);
            Assert.Equal((OrderState.Filled, 152.40), (sell.OrderState, sell.FillPrice));
            var again = await Place(connection, "AMD", OrderAction.Buy, 151.90);
            Assert.Equal(OrderState.Working, again.OrderState);
            SimulatedDxFeed.Publish(LiveAddress, "AMD", Tick(DateTime.UtcNow, 151.85));
            await WaitUntil(() => again.OrderState == OrderState.Filled);
            Assert.Equal(151.85, again.FillPrice);
        }

        [Fact]
        public async Task LocalPaper_ALimitFillsAtATradeInsideABatch_ButNotAtTheTradesFromBeforeItsFeed()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress);
            SimulatedDxFeed.Publish(LiveAddress, "INTC", Tick(DateTime.UtcNow, 29.80), Tick(DateTime.UtcNow, 30.00));

            // The buy @29.90 makes the feed, which replays 29.80 and 30.00: only the last, 30.00,
            // counts. In the live batch 29.95 / 29.85 / 29.97, 29.85 reaches it.
            var buy = await Place(connection, "INTC", OrderAction.Buy, 29.90);
            SimulatedDxFeed.Publish(LiveAddress, "INTC", Tick(DateTime.UtcNow, 29.95), Tick(DateTime.UtcNow, 29.85), Tick(DateTime.UtcNow, 29.97));
            await WaitUntil(() => buy.OrderState == OrderState.Filled);
            Assert.Equal((OrderState.Filled, 29.85), (buy.OrderState, buy.FillPrice));
        }

        [Fact]
        public async Task LocalPaper_KeepsItsFeed_WhenAChartOpenedBeforeDisconnectAndConnect_Closes()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress);
            // A chart on INTC as the main window opens it and its window follows the live data.
            var context = new DataCalcContext(Series("INTC", DataSeriesType.Minute, periodEnd: DateTime.UtcNow), connection);
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            var buy = await Place(connection, "INTC", OrderAction.Buy, 30.20);
            await connection.DisconnectAsync();
            await connection.ConnectAsync();
            // Connected again, the chart closes.
            Assert.True(await WaitUntil(() => connection.IsConnected));
            chart.Close();

            // The working buy @30.20 fills at 30.15; a new buy @30.10 rests at it, then fills at 30.05.
            SimulatedDxFeed.Publish(LiveAddress, "INTC", Tick(DateTime.UtcNow, 30.15));
            await WaitUntil(() => buy.OrderState == OrderState.Filled);
            var again = await Place(connection, "INTC", OrderAction.Buy, 30.10);
            SimulatedDxFeed.Publish(LiveAddress, "INTC", Tick(DateTime.UtcNow, 30.05));
            await WaitUntil(() => again.OrderState == OrderState.Filled);
            Assert.Equal((OrderState.Filled, 30.15, OrderState.Filled, 30.05), (buy.OrderState, buy.FillPrice, again.OrderState, again.FillPrice));
        }

        [Fact]
        public async Task TwoChartsAndAPaperOrder_KeptAcrossDisconnectAndConnect_EachGetTheTradeMadeWhileDisconnected()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress);
            var (symbol, now) = ("INTC", DateTime.UtcNow);
            var (minute, charts) = (new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc), new List<Chart.Classes.Chart>());
            var next = minute.AddMinutes(1);
            // INTC traded 1 @32.10 two minutes before the opening.
            _server.AddCandles(symbol, new DxFeedStandInCandle(minute.AddMinutes(-2), 32.1, 32.1, 32.1, 32.1, 1));
            try
            {
                // Two INTC 1-minute charts are open. At a connect the first subscribes again first; the second (and then the paper
                // account) waits until the first has taken the feed's replay, where the feed is subscribed before all are in (a second at most).
                foreach (var _ in new[] { 1, 2 })
                {
                    var series = Series(symbol, DataSeriesType.Minute, 1, minute.AddHours(1));
                    series.PeriodStart = minute.AddHours(-1);
                    charts.Add(await PlaybackTests.OpenChart(connection, series));
                    var context = charts[^1].DataCalcContext;
                    if (charts.Count == 1)
                        connection.PropertyChanged += (_, _) => SpinWait.SpinUntil(() => !connection.IsConnected || context.Candles[^1].V == 31, 1000);
                }

                // The paper account has a buy limit @32.00. In the next minute INTC trades 1 @32.05, then 30 @31.95 while disconnected.
                var buy = await Place(connection, symbol, OrderAction.Buy, 32);
                SimulatedDxFeed.Publish(LiveAddress, symbol, Tick(next.AddSeconds(5), 32.05));
                Assert.True(await WaitUntil(() => charts.All(x => x.DataCalcContext.Candles.Count == 2)));
                await connection.DisconnectAsync();
                SimulatedDxFeed.Publish(LiveAddress, symbol, At(next.AddSeconds(8), 31.95, 30));
                await connection.ConnectAsync();
                await WaitUntil(() => charts.All(x => x.DataCalcContext.Candles[^1].V == 31) && buy.OrderState == OrderState.Filled);

                // Each chart's minute holds both trades once; the buy fills at 31.95.
                foreach (var chart in charts)
                    Assert.Equal(new[] { (minute.AddMinutes(-2), 32.1, 32.1, 32.1, 32.1, 1.0), (next, 32.05, 32.05, 31.95, 31.95, 31) },
                        chart.DataCalcContext.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                Assert.Equal((OrderState.Filled, 31.95), (buy.OrderState, buy.FillPrice));
            }
            finally
            {
                charts.ForEach(x => x.Close());
            }
        }

        [Fact]
        public async Task Chart_KeptOpenAcrossDisconnectAndConnect_FollowsTheLiveTradesAfterIt_AndItsStrategyIsGivenTheBars()
        {
            var connection = await Load();
            SimulatedDxFeed.Register(LiveAddress);
            var (symbol, other) = (TestStore.NewSymbol("INTC"), TestStore.NewSymbol("XLF"));
            var now = DateTime.UtcNow;
            var minute = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            // Each traded 1 @30 two minutes before the opening.
            foreach (var name in new[] { symbol, other })
                _server.AddCandles(name, new DxFeedStandInCandle(minute.AddMinutes(-2), 30, 30, 30, 30, 1));

            // An INTC 1-minute chart is open, and the chart window adds a strategy with the 1-minute series of XLF.
            var series = Series(symbol, DataSeriesType.Minute, 1, minute.AddHours(1));
            series.PeriodStart = minute.AddHours(-1);
            var context = new DataCalcContext(series, connection);
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, series.PeriodStart, series.PeriodEnd))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            var strategy = new OtherSymbolMinutes { Symbol = other };
            try
            {
                await ChartWindowSteps.AddStrategy(chart, strategy);
                // In the next minute INTC trades 1 @30.05 before the disconnect and 1 @30.20 while disconnected; the feed,
                // subscribed again, replays both.
                var next = minute.AddMinutes(1);
                SimulatedDxFeed.Publish(LiveAddress, symbol, Tick(next.AddSeconds(5), 30.05));
                Assert.True(await WaitUntil(() => context.Candles.Count == 2));
                await connection.DisconnectAsync();
                SimulatedDxFeed.Publish(LiveAddress, symbol, Tick(next.AddSeconds(8), 30.2));
                await connection.ConnectAsync();
                Assert.True(await WaitUntil(() => connection.IsConnected));

                // Then, in time order: INTC trades 2 @30.10 and 1 @30.30 in the next minute, XLF 4 @31; in the minute
                // after, XLF 1 @32, then INTC 3 @30.20; in the third minute INTC 1 @30.40.
                SimulatedDxFeed.Publish(LiveAddress, symbol, Tick(next.AddSeconds(10), 30.1), Tick(next.AddSeconds(10), 30.1), Tick(next.AddSeconds(40), 30.3));
                SimulatedDxFeed.Publish(LiveAddress, other, Tick(next.AddSeconds(20), 31), Tick(next.AddSeconds(20), 31), Tick(next.AddSeconds(21), 31), Tick(next.AddSeconds(22), 31));
                SimulatedDxFeed.Publish(LiveAddress, other, Tick(next.AddSeconds(70), 32));
                SimulatedDxFeed.Publish(LiveAddress, symbol, Tick(next.AddSeconds(75), 30.2), Tick(next.AddSeconds(76), 30.2), Tick(next.AddSeconds(77), 30.2));
                SimulatedDxFeed.Publish(LiveAddress, symbol, Tick(next.AddSeconds(121), 30.4));
                Assert.True(await WaitUntil(() => strategy.Given.Count(x => x.Series == 0) == 3));

                Assert.Equal(new[] { (minute.AddMinutes(-2), 30, 30, 30, 30, 1), (next, 30.05, 30.3, 30.05, 30.3, 5), (next.AddMinutes(1), 30.2, 30.2, 30.2, 30.2, 3), (next.AddMinutes(2), 30.4, 30.4, 30.4, 30.4, 1.0) },
                    context.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                Assert.Equal(new[] { (minute.AddMinutes(-2), 30.0, 30.0, 30.0, 30.0, 1.0), (next, 31.0, 31.0, 31.0, 31.0, 4.0), (next.AddMinutes(1), 32.0, 32.0, 32.0, 32.0, 1.0) },
                    context.ExtraDataSeries[0].Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // Each XLF minute is given with the INTC minute whose period covers its end, before it.
                Assert.Equal(new[] { (1, minute.AddMinutes(-2)), (0, minute.AddMinutes(-2)), (1, next), (0, next), (1, next.AddMinutes(1)), (0, next.AddMinutes(1)) }, strategy.Given);
            }
            finally
            {
                chart.Close();
                Session.Instance.Strategies.Remove(strategy);
                TestStore.Delete(symbol, other);
            }
        }
    }
}
