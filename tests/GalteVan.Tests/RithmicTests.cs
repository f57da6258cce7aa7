/*
 * Exercises the Rithmic connection end to end through the session, driving the in-process
 * RithmicSimulation and waiting for the effects to reach connections, accounts, orders, charts and
 * strategies. Each test gets a freshly seeded simulation from InitializeAsync, obtains its
 * connection through Load (or Connected, which also logs in), and then pushes trades, logouts or
 * account changes into the simulation. Because these pushes arrive asynchronously, results are
 * awaited with Until, which polls a condition against a deadline rather than sleeping for a fixed
 * time. Every connection Load creates is remembered with its database row id, so DisposeAsync can
 * disconnect it, detach it and its accounts from the session and delete the row, leaving the
 * shared session and database as they were.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Rithmic;
using GalteVan.Core.DataProviders.Storage;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using RithmicSimulation = com.omnesys.rapi.RithmicSimulation;

namespace GalteVan.Tests
{
    /// <summary>
    /// The Rithmic connection against the R|API+ stand-in: each test seeds the in-process
    /// simulation, stores a Rithmic connection row with its options in the session's database and
    /// lets the session load it, as the program does. The simulation and the connection catalog
    /// are process-wide, so these tests share the non-parallel Session collection and reset the
    /// simulation first. The catalog file (read once per process) lives in the test home.
    /// </summary>
    [Collection("Session")]
    public sealed class RithmicTests : IAsyncLifetime
    {
        /// <summary>
        /// Used both to seed the simulation's credentials and to fill the saved UserName and
        /// Password options, so a default Load logs in; only an explicit password argument to Load
        /// makes the login fail.
        /// </summary>
        private const string User = "trader";
        private const string Password = "secret";
        /// <summary>
        /// Seeded as the first account in InitializeAsync; tests expect it back as the descriptor's
        /// AccountId, the broker account's ExternalAccountId and the tail of its LocalId.
        /// </summary>
        private const string AccountId = "SIM-1001";
        /// <summary>
        /// Filled only by Load, one entry per created connection, pairing the Connections row id
        /// with the loaded instance so DisposeAsync can undo both, even when the test failed after
        /// loading.
        /// </summary>
        private readonly List<(int RowId, Rithmic Connection)> _connections = new();

        /// <summary>
        /// Runs once, before the first test of this class, so the catalog file and the environment
        /// variable pointing at it exist before any connection reads the catalog. The single entry
        /// is for system "Rithmic Test", gateway "Chicago Area", version 17.90; the tests expect
        /// the default "Chicago" gateway option to connect against it and "Frankfurt" to find
        /// nothing.
        /// </summary>
        static RithmicTests()
        {
            var folder = Path.Combine(TestHome.Root, "rithmic");
            Directory.CreateDirectory(folder);
            var catalog = Path.Combine(folder, "RithmicConnections.json");
            File.WriteAllText(catalog, """
                [
                  { "SystemName": "Rithmic Test", "GatewayName": "Chicago Area", "FileVersion": "17.90",
                    "RepositoryConnectPoint": "sim-repository", "MarketDataConnectPoint": "sim-md",
                    "HistoryConnectPoint": "sim-ih", "TradingSystemConnectPoint": "sim-ts", "PnlConnectPoint": "sim-pnl" }
                ]
                """);
            // Set only after the file is fully written, so a reader that follows the variable
            // never sees a partial catalog.
            Environment.SetEnvironmentVariable(RithmicConnectionCatalog.CatalogPathEnvironmentVariable, catalog);
        }

        /// <summary>
        /// xUnit calls this before each test. It seeds one login, one account with a 50000 starting
        /// balance and the ESZ5 contract with a 0.25 tick and a point value of 50, so one tick is
        /// worth 12.5 per contract and 4 points are worth 200, figures the PnL tests depend on.
        /// </summary>
        public Task InitializeAsync()
        {
            // Clears whatever an earlier test in the collection left in the process-wide
            // simulation before seeding.
            RithmicSimulation.Reset();
            RithmicSimulation.SetCredentials(User, Password);
            RithmicSimulation.AddAccount("FCM", "IB", AccountId, "Sim account", startingBalance: 50000);
            RithmicSimulation.AddInstrument("CME", "ESZ5", "E-mini S&P 500 Dec 2025", "ES", "20251219", tickSize: 0.25, pointValue: 50);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs after each test. The time zone is cleared first because the chart theory sets it,
        /// then each remembered connection is torn down in order: disconnect, drop it from the
        /// configured connections, drop the accounts tied to it by reference, and delete its row.
        /// </summary>
        public async Task DisposeAsync()
        {
            TestHome.SetTimeZone(null);
            foreach (var (rowId, connection) in _connections)
            {
                await connection.DisconnectAsync();
                Session.Instance.ConfiguredConnections.Remove(connection);
                // ToList takes a copy, so the loop removes from Session.Instance.Accounts without
                // enumerating it at the same time.
                foreach (var account in Session.Instance.Accounts.Where(account => ReferenceEquals(account.Connection, connection)).ToList())
                    Session.Instance.Accounts.Remove(account);

                // The session's database is shared with the start-up tests.
                using var context = Session.Instance.DbContextFactory.GetContext();
                // Single throws if the row is already gone, so a test must not delete the rows
                // Load created.
                context.Connections.Remove(context.Connections.Single(row => row.Id == rowId));
                context.SaveChanges();
            }

            // Reset again so nothing seeded or pushed by this test remains for the next one.
            RithmicSimulation.Reset();
        }

        /// <summary>
        /// A Connections row for the Rithmic provider with the options a user saves, loaded by the
        /// session.
        /// </summary>
        private Rithmic Load(string password = Password, string gateway = "Chicago", bool autoConnect = false, bool marketData = true)
        {
            // Eight hex characters of a new GUID keep row names distinct in the database shared by
            // all tests.
            var row = new Connection { Name = "Rithmic " + Guid.NewGuid().ToString("N")[..8] };
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                // Requires exactly one DataProviders row with code "Rithmic"; Single throws on
                // zero or several.
                row.DataProviderId = context.DataProviders.Single(provider => provider.Code == "Rithmic").Id;
                // Every option is saved as a string; the booleans become "True" or "False" through
                // ToString.
                foreach (var (name, value) in new[]
                         {
                             ("UserName", User), ("Password", password), ("System", "Rithmic Test"), ("Gateway", gateway),
                             ("EnableMarketData", marketData.ToString()), ("AutoConnect", autoConnect.ToString())
                         })
                {
                    row.Options.Add(new ConnectionOption { Name = name, Value = value });
                }

                // Saving inside the using block assigns row.Id before the session is asked to load
                // it below.
                context.Connections.Add(row);
                context.SaveChanges();
            }

            // The session reads the saved rows here; with AutoConnect "True" it also starts the
            // connection itself, which the first test waits for.
            Session.Instance.LoadConfiguredConnections();
            // Fails the test if the session returns null or a connection of another type for the
            // new row id.
            var connection = Assert.IsType<Rithmic>(Session.Instance.GetConnection(row.Id));
            // Recorded before returning, so teardown covers this connection whatever the test does
            // next.
            _connections.Add((row.Id, connection));
            return connection;
        }

        /// <summary>
        /// Loads a row without AutoConnect and logs in explicitly; the client's message becomes the
        /// failure text when the login does not succeed.
        /// </summary>
        private async Task<Rithmic> Connected()
        {
            var connection = Load();
            await connection.ConnectAsync();
            Assert.True(connection.IsConnected, connection.Client.Message);
            return connection;
        }

        /// <summary>
        /// Single requires exactly one broker account tied to this connection instance; tests with
        /// a second seeded account select by ExternalAccountId instead.
        /// </summary>
        private static Account BrokerAccount(Rithmic connection)
            => Session.Instance.Accounts.Single(account => ReferenceEquals(account.Connection, connection) && account.AccountType == AccountType.Broker);

        /// <summary>
        /// Re-checks the condition every 50 ms and throws a TimeoutException naming what was
        /// awaited once the deadline passes, 15 seconds unless given. The condition runs on the
        /// test's thread, so callers lock any list a callback fills.
        /// </summary>
        private static async Task Until(Func<bool> condition, string what, int seconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Timed out waiting for " + what);
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Symbol, LocalSymbol and DpId all take the same symbol; passing a root such as "ES"
        /// instead of a contract gives the continuous alias that the depth and order tests expect
        /// to be refused.
        /// </summary>
        private static Instrument Es(Rithmic connection, string symbol = "ESZ5")
            => new Instrument { Symbol = symbol, LocalSymbol = symbol, DpId = symbol, Exchanges = "CME", ConnectionId = connection.Id, Type = "Future" };

        /// <summary>
        /// Limit and stop prices default to 0, which is what market orders are built with here.
        /// </summary>
        private static Order NewOrder(OrderAction action, OrderType type, double quantity, double limit = 0, double stop = 0)
            => new Order { Name = "test", OrderAction = action, OrderType = type, Quantity = quantity, LimitPrice = limit, StopPrice = stop };

        [Fact]
        public async Task Connect_FromTheSavedRow_LogsIntoEveryPlant_SyncsTheAccount_FollowsIt_AndDisconnects()
        {
            // AutoConnect is on, so the test never calls ConnectAsync; it waits for the session's
            // own connect.
            var connection = Load(autoConnect: true);

            // The session connects an auto-connect row itself.
            await Until(() => connection.IsConnected, "the auto-connect");
            var client = Assert.IsType<RithmicClient>(connection.Client);
            // The message names each part the login reached: market data, account/order/PnL and
            // history.
            Assert.Equal("Connected successfully (direct market data + account/order/PnL + history)", client.Message);

            var descriptor = Assert.Single(connection.GetTradingAccountDescriptors());
            Assert.Equal((AccountId, "FCM", "IB"), (descriptor.AccountId, descriptor.FcmId, descriptor.IbId));
            var account = BrokerAccount(connection);
            Assert.Equal(AccountId, account.ExternalAccountId);
            // The local id joins the provider, the connection id and the account, e.g. connection
            // 7 gives "rithmic:7:SIM-1001".
            Assert.Equal($"rithmic:{connection.Id}:{AccountId}", account.LocalId);
            Assert.True(account.IsActive);

            // Account updates are followed once connected.
            RithmicSimulation.SetAutoLiquidateThreshold(AccountId, 47500);
            await Until(() => account.AutoLiquidateThreshold == 47500, "the auto-liquidate update");

            // Connections > Disconnect: the user's disconnect is not taken for a dropped connection.
            await connection.DisconnectAsync();
            Assert.False(connection.IsConnected);
            // A user disconnect must not be logged as an unexpected drop.
            Assert.DoesNotContain(LogController.SnapshotLogLines(), line => line.Contains($"Connection {connection.Name} dropped unexpectedly"));
            Assert.Equal("Disconnected successfully", client.Message);
            // Disconnecting replaces the connection's client, so the old instance is kept in
            // client for the checks below.
            Assert.NotSame(client, connection.Client);
            // The old session is shut down: its engine no longer answers.
            Assert.Empty(client.GetAvailableExchanges());
            // A later threshold change must not reach the account: after 300 ms it still holds the
            // 47500 from before the disconnect.
            RithmicSimulation.SetAutoLiquidateThreshold(AccountId, 40000);
            await Task.Delay(300);
            Assert.Equal(47500, account.AutoLiquidateThreshold);
        }

        [Fact]
        public async Task ForcedLogout_StaysDisconnected_UntilTheUserConnectsAgain()
        {
            // Connected first, then the simulation ends the session from its side with the given
            // reason.
            var connection = await Connected();
            RithmicSimulation.ForceLogout("Rithmic forced logout: maximum session count exceeded.");
            await Until(() => !connection.IsConnected, "the forced logout");
            // The extra 300 ms gives an automatic reconnect time to happen; the test expects none.
            await Task.Delay(300);
            Assert.False(connection.IsConnected);

            // The same connection instance logs in again when the user asks.
            await connection.ConnectAsync();
            Assert.True(connection.IsConnected, connection.Client.Message);
        }

        [Fact]
        public async Task Connect_Fails_OnWrongPassword_UnacceptedAgreement_OrAGatewayTheCatalogLacks()
        {
            // The expected message nests the repository plant's own error inside the connection's
            // prefix.
            var wrongPassword = Load(password: "wrong");
            await wrongPassword.ConnectAsync();
            Assert.False(wrongPassword.IsConnected);
            Assert.Equal("Rithmic repository login failed: Repository login failed: login failed: invalid user name or password.", wrongPassword.Client.Message);

            // The catalog written in the static constructor has no entry for this gateway, so the
            // login stops before contacting the simulation.
            var noProfile = Load(gateway: "Frankfurt");
            await noProfile.ConnectAsync();
            Assert.False(noProfile.IsConnected);
            Assert.Equal("No approved Rithmic 17.90 configuration found for Rithmic Test / Frankfurt.", noProfile.Client.Message);

            // An agreement that is not mandatory does not block the login.
            RithmicSimulation.AddAgreement(mandatory: false);
            var optionalOnly = Load();
            await optionalOnly.ConnectAsync();
            Assert.True(optionalOnly.IsConnected, optionalOnly.Client.Message);

            // Added after the optional one has been shown to pass, so only the mandatory agreement
            // can explain the failure that follows.
            RithmicSimulation.AddAgreement(mandatory: true);
            var unaccepted = Load();
            await unaccepted.ConnectAsync();
            Assert.False(unaccepted.IsConnected);
            Assert.Equal("You have unaccepted agreements. Please log in using R|Trader Pro and accept them.", unaccepted.Client.Message);
        }

        [Fact]
        public async Task GetInstruments_KeepsOnlyApprovedOutrightFutures_WithTheirTickSizes_AndSearchSkipsUnapprovedRoots()
        {
            // Only COMEX is listed, so only its four approved roots are searched.
            RithmicSimulation.Reset();
            RithmicSimulation.SetCredentials(User, Password);
            RithmicSimulation.AddAccount("FCM", "IB", AccountId);
            // Gold, micro gold and copper are outright contracts with their own tick sizes; the
            // test expects all three back.
            RithmicSimulation.AddInstrument("COMEX", "GCZ5", "Gold Dec 2025", "GC", "20251229", 0.1, 100);
            RithmicSimulation.AddInstrument("COMEX", "MGCZ5", "Micro Gold Dec 2025", "MGC", "20251229", 0.1, 10);
            RithmicSimulation.AddInstrument("COMEX", "HGZ5", "Copper Dec 2025", "HG", "20251229", 0.0005, 25000);
            // Listed as an option, this contract is expected to be left out.
            RithmicSimulation.AddInstrument("COMEX", "SIZ5", "Silver Option Dec 2025", "SI", "20251229", 0.005, 5000);
            // A continuous alias with no expiration that points at GCZ5; it is expected to be left
            // out.
            RithmicSimulation.AddInstrument("COMEX", "GC", "Gold continuous", "GC", null, 0.1, 100, "COMEX", "GCZ5");
            // ALI is not among the approved roots, so neither listing nor search should return it.
            RithmicSimulation.AddInstrument("COMEX", "ALIZ5", "Aluminum Dec 2025", "ALI", "20251229", 0.25, 25);
            var connection = await Connected();

            // The cast fails the test if any returned instrument is not a RithmicInstrument.
            var instruments = (await connection.GetInstruments()).Cast<GalteVan.Core.DataProviders.Rithmic.Models.RithmicInstrument>().ToList();

            // The option, the continuous alias and the unapproved root are left out.
            Assert.Equal(new[] { "GCZ5", "HGZ5", "MGCZ5" }, instruments.Select(instrument => instrument.Symbol).OrderBy(symbol => symbol));
            var gold = instruments.Single(instrument => instrument.Symbol == "GCZ5");
            // The name is built from the root and the expiration's month and two-digit year:
            // expiration 20251229 gives "GC 12-25".
            Assert.Equal(("COMEX", "Future", "GC", "GC 12-25"), (gold.Exchange, gold.ProductType, gold.Product, gold.Name));
            // Each contract keeps its own tick size.
            Assert.Equal(new[] { 0.1, 0.0005, 0.1 }, instruments.OrderBy(instrument => instrument.Symbol).Select(instrument => instrument.TickSize));

            var client = (RithmicClient)connection.Client;
            // Searching an unapproved root returns nothing at all.
            Assert.Empty(client.SearchSymbols("COMEX", "ALI"));
            // The MGC search returns only the micro contract, not the GC contract whose symbol it
            // overlaps.
            Assert.Equal(new[] { "MGCZ5" }, client.SearchSymbols("COMEX", "MGC").Select(info => info.Symbol));
        }

        [Fact]
        public async Task HistoricalBars_AreReplayedAsClosedCandles_AnEmptyRangeGivesNone()
        {
            // The start lies on a minute boundary, so each trade's minute is easy to read from its
            // offset.
            var start = new DateTime(2024, 3, 4, 14, 30, 0, DateTimeKind.Utc);
            // Three trades in the first minute: 5000x2, 5002.50x1, 4999.75x3; one more at 2 min 5
            // s; the minute in between has none.
            RithmicSimulation.AddTrade("CME", "ESZ5", 5000.00, 2, start.AddSeconds(10));
            RithmicSimulation.AddTrade("CME", "ESZ5", 5002.50, 1, start.AddSeconds(50));
            RithmicSimulation.AddTrade("CME", "ESZ5", 4999.75, 3, start.AddSeconds(55));
            RithmicSimulation.AddTrade("CME", "ESZ5", 5001.00, 4, start.AddMinutes(2).AddSeconds(5));
            var connection = await Connected();
            var series = new DataSeriesParams { Instrument = Es(connection), DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 1 };

            var request = connection.Client.GetHistoricalDataRequest(series, start, start.AddMinutes(5));
            var candles = (await connection.GetHistoricalData(request)).ToList();

            // Two candles, not three: the minute without trades gives no bar.
            Assert.Equal(2, candles.Count);
            var first = candles[0];
            // First minute traced: open 5000 (first trade), high 5002.50, low and close 4999.75
            // (last trade), volume 2+1+3 = 6.
            Assert.Equal(new double?[] { 5000.00, 5002.50, 4999.75, 4999.75, 6 }, new[] { first.Open, first.High, first.Low, first.Close, first.Volume });
            // Count is the number of trades in the bar, three here.
            Assert.Equal(3, first.Count);
            // A one-minute bar closes one minute after it opens.
            Assert.Equal((start, start.AddMinutes(1)), (first.Time, first.CloseTime));
            Assert.True(first.IsClosed);
            Assert.Equal(new double?[] { 5001.00, 4 }, new[] { candles[1].Close, candles[1].Volume });
            Assert.Equal(start.AddMinutes(2), candles[1].Time);

            // Daily bars carry their date.
            var daily = new DataSeriesParams { Instrument = Es(connection), DataSeriesType = DataSeriesType.Day, DataSeriesValue = 1 };
            // A day request from the trades' date to the same date yields one bar dated that day.
            var day = Assert.Single(await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(daily, start.Date, start.Date)));
            // The daily volume sums all four trades: 2+1+3+4 = 10.
            Assert.Equal((start.Date, (double?)10), (day.Time, day.Volume));

            // No trades in the range: the replay answers "no data" and nothing is returned.
            Assert.Empty(await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, start.AddDays(-3), start.AddDays(-2))));
        }

        [Fact]
        public async Task LiveBars_ComeFromTradePrints_AreCachedLocally_AndStopAfterUnsubscribe()
        {
            // A print from a minute ago exists before subscribing; the test expects only the print
            // made after subscribing to reach the callback.
            RithmicSimulation.AddTrade("CME", "ESZ5", 5000, 1, DateTime.UtcNow.AddMinutes(-1));
            var connection = await Connected();
            var client = (RithmicClient)connection.Client;
            var series = new DataSeriesParams { Instrument = Es(connection), DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 1 };
            var received = new List<ICandle>();
            // The lock guards the list, because the callback can run alongside the test's reads of
            // it.
            Action<string, IEnumerable<ICandle>> callback = (_, candles) => { lock (received) received.AddRange(candles); };

            var request = client.GetLiveDataRequest(series);
            client.SubscribeToLive(request, callback);
            var traded = DateTime.UtcNow;
            RithmicSimulation.AddTrade("CME", "ESZ5", 5003.25, 7, traded);
            await Until(() => { lock (received) return received.Count > 0; }, "the live print");

            // Single also proves the older print was not replayed through the live callback.
            var print = received.Single();
            // One print gives a bar whose open and close are the print's price and whose volume is
            // its size, still open.
            Assert.Equal((5003.25, 5003.25, 7.0, false), (print.O, print.C, print.V, print.IsClosed));

            // The print is kept in the local market-data cache under the client's tick key.
            var key = new MarketDataCacheKey
            {
                Provider = "Rithmic",
                Exchange = "CME",
                Symbol = "ESZ5",
                TimeZoneId = SystemOptions.Instance?.TimeZone?.Id ?? TimeZoneInfo.Local.Id,
                DataSeriesType = DataSeriesType.Minute,
                BarType = BarType.Time
            };
            // Reads a two-second window around the trade time and looks for the trade event at its
            // price.
            await Until(() => ParquetMarketDataCache.Instance.ReadTicks(key, traded.AddSeconds(-1), traded.AddSeconds(1))
                .Any(tick => tick.EventType == "Trade" && tick.LastPrice == 5003.25), "the cached print");

            // After unsubscribing, a new print must add nothing: the list still holds one item
            // after 300 ms.
            client.UnSubscribeFromLive(request, callback);
            RithmicSimulation.AddTrade("CME", "ESZ5", 5004, 1, DateTime.UtcNow);
            await Task.Delay(300);
            Assert.Single(received);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("America/New_York")]
        public async Task Chart_OfOneMinute_OpenedWithinAMinute_TakesTheLiveTrades_AndAScriptsFiveMinuteSeriesOpenedAgainFromTheStoreGetsTheTradeSince(string zone)
        {
            // The theory runs once with no configured zone and once with New York; DisposeAsync
            // clears the setting again.
            TestHome.SetTimeZone(zone);
            // The chart opens within 10:09, which trades 5003x1 by then; 10:06, 10:07 and 10:08 trade 5000x1, 5001x2, 5002x3.
            var slot = new DateTime(2025, 1, 15, 10, 5, 0, DateTimeKind.Utc);
            // For i = 1 to 4 the price is 4999 + i and the size i, except that i = 4 uses 1, each
            // one second into minute slot + i: 5000x1, 5001x2, 5002x3, 5003x1.
            for (var i = 1; i < 5; i++)
                RithmicSimulation.AddTrade("CME", "ESZ5", 4999 + i, i == 4 ? 1 : i, slot.AddMinutes(i).AddSeconds(1));
            var connection = await Connected();
            // The chart's period runs from slot to nine minutes later.
            var series = new DataSeriesParams { Instrument = Es(connection), DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 1, PeriodStart = slot, PeriodEnd = slot.AddMinutes(9) };
            var context = new DataCalcContext(series, connection);
            // The chart is seeded from history before it opens, mapped through
            // Session.MapHistoricalCandle.
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, slot, series.PeriodEnd))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            try
            {
                chart.Open();
                // Live, 5004x2 and 5005x1: 10:09 is O5003 H5005 L5003 C5005 V4.
                RithmicSimulation.AddTrade("CME", "ESZ5", 5004, 2, slot.AddMinutes(4.3));
                RithmicSimulation.AddTrade("CME", "ESZ5", 5005, 1, slot.AddMinutes(4.6));
                // Volume 4 is 1 + 2 + 1, the historical trade plus both live trades.
                await Until(() => context.LastCandle.C == 5005 && context.LastCandle.V == 4, "the live trades");
                chart.Close();
                // Four bars from slot + 1 min; slot itself traded nothing, so it has no bar.
                Assert.Equal(new[] { (slot.AddMinutes(1), 5000.0, 5000.0, 5000.0, 5000.0, 1.0), (slot.AddMinutes(2), 5001, 5001, 5001, 5001, 2), (slot.AddMinutes(3), 5002, 5002, 5002, 5002, 3), (slot.AddMinutes(4), 5003, 5005, 5003, 5005, 4) },
                    context.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));

                // A script's AddDataSeries(Minute, 5) loads 10:05 O5000 H5005 L5000 C5005 V10 and stores it; opened again after 5006x1: H5006 C5006 V11.
                var bars = new List<(DateTime, double, double, double, double, double)>();
                // Two contexts are built the same way: the first loads the five-minute series and
                // stores it, the second loads it again after one more trade has been added.
                for (var open = 0; open < 2; open++)
                {
                    var scripted = new DataCalcContext(series, connection);
                    // The script from BinanceTests requests a five-minute series alongside the
                    // one-minute chart.
                    scripted.AddScript(new BinanceTests.FiveMinuteSeries());
                    await scripted.LoadPendingDataSeriesAsync();
                    bars.AddRange(scripted.ExtraDataSeries[0].Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                    if (open == 0)
                        RithmicSimulation.AddTrade("CME", "ESZ5", 5006, 1, slot.AddMinutes(4.8));
                }

                // Both bars start at slot; the first sums 1+2+3+1+2+1 = 10 over every trade so
                // far.
                Assert.Equal(new[] { (slot, 5000.0, 5005.0, 5000.0, 5005.0, 10.0), (slot, 5000, 5006, 5000, 5006, 11) }, bars);
            }
            finally
            {
                // In finally, so stored ESZ5 bars do not reach later tests even when an assertion
                // fails.
                TestStore.Delete("ESZ5");
            }
        }

        [Fact]
        public async Task Chart_OfOneMinute_OpenedWithinAMinute_LeavesItToTheLivePrints_AndAStrategyAddedAtOnceGetsItOnceWhole()
        {
            // A separate contract, so no trade seeded elsewhere in this test touches its bars.
            RithmicSimulation.AddInstrument("CME", "NQH6", "E-mini Nasdaq-100 Mar 2026", "NQ", "20260320", tickSize: 0.25, pointValue: 20);
            var connection = await Connected();
            // The chart opens in the first half of minute M, which traded 1 @21030 at M+1 s; the three minutes before, 1 @21000, 2 @21010, 3 @21020.
            while (DateTime.UtcNow.Second is < 3 or >= 30)
                await Task.Delay(200);
            var now = DateTime.UtcNow;
            // Truncates now to the start of its minute by dropping the ticks past the last whole
            // minute.
            var minute = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
            // For i = 1 to 3 the price is 21030 - 10i and the size 4 - i at M - i: M-1 21020x3,
            // M-2 21010x2, M-3 21000x1.
            for (var i = 1; i <= 3; i++)
                RithmicSimulation.AddTrade("CME", "NQH6", 21030 - 10 * i, 4 - i, minute.AddMinutes(-i));
            RithmicSimulation.AddTrade("CME", "NQH6", 21030, 1, minute.AddSeconds(1));
            var series = new DataSeriesParams { Instrument = Es(connection, "NQH6"), DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 1 };
            var context = new DataCalcContext(series, connection);
            // History from ten minutes before M to five after covers the three closed minutes and
            // M's first trade.
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, minute.AddMinutes(-10), minute.AddMinutes(5)))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            // As the chart window adds a strategy, at once: it gets the three closed minutes.
            var strategy = new BarRecorder();
            // Added at once after the chart opens, as the chart window does.
            await ChartWindowSteps.AddStrategy(chart, strategy);
            // Reversed so the bars run oldest first: M-3 21000 volume 1, M-2 21010 volume 2, M-1
            // 21020 volume 3, all historical; M, still open, is not given.
            var closed = Enumerable.Range(1, 3).Reverse().Select(i => (minute.AddMinutes(-i), 21030.0 - 10 * i, 21030.0 - 10 * i, 21030.0 - 10 * i, 21030.0 - 10 * i, 4.0 - i, State.Historical));
            Assert.Equal(closed, strategy.BarsWithState);

            // Live, M trades 2 @21040 and 1 @21050, M+1 1 @21060, M+2 1 @21070: M is given once, whole, as M+1 opens.
            RithmicSimulation.AddTrade("CME", "NQH6", 21040, 2, minute.AddSeconds(40));
            RithmicSimulation.AddTrade("CME", "NQH6", 21050, 1, minute.AddSeconds(50));
            // M's volume reaches 1 + 2 + 1 = 4 on the chart, yet the strategy still has only three
            // bars: M is not given while it is open.
            await Until(() => context.LastCandle.V == 4, "M's live prints");
            Assert.Equal(3, strategy.BarsWithState.Count);
            // 65 s past M falls in M + 1, so M closes and is given whole: open 21030, high and
            // close 21050, volume 4.
            RithmicSimulation.AddTrade("CME", "NQH6", 21060, 1, minute.AddSeconds(65));
            await Until(() => strategy.BarsWithState.Count == 4, "M+1's open");
            // 125 s past M opens M + 2, which closes M + 1 with its single trade.
            RithmicSimulation.AddTrade("CME", "NQH6", 21070, 1, minute.AddSeconds(125));
            await Until(() => strategy.BarsWithState.Count == 5, "M+2's open");
            chart.Close();
            // The strategy registered by AddStrategy is removed so it does not stay in the session
            // for later tests.
            Session.Instance.Strategies.Remove(strategy);
            Assert.Equal(closed.Append((minute, 21030.0, 21050.0, 21030.0, 21050.0, 4.0, State.RealTime)).Append((minute.AddMinutes(1), 21060.0, 21060.0, 21060.0, 21060.0, 1.0, State.RealTime)), strategy.BarsWithState);
        }

        [Fact]
        public async Task MonthChart_IsMadeOfTheDailyBarsFromThe1st_AndTheMonthUnderWayTakesTheLiveTrades()
        {
            RithmicSimulation.AddInstrument("CME", "RTYH6", "E-mini Russell 2000 Mar 2026", "RTY", "20260320", tickSize: 0.1, pointValue: 50);
            var connection = await Connected();
            var now = DateTime.UtcNow;
            // The month starts at midnight on the 1st, in UTC.
            var month = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var (before, next) = (month.AddMonths(-1), month.AddMonths(1));
            // The month before trades 1 @2000 on its 20th and 2 @2010 on its 25th; this month 1 @2020 on its 1st and 3 @2030 a second ago.
            RithmicSimulation.AddTrade("CME", "RTYH6", 2000, 1, before.AddDays(19));
            RithmicSimulation.AddTrade("CME", "RTYH6", 2010, 2, before.AddDays(24));
            RithmicSimulation.AddTrade("CME", "RTYH6", 2020, 1, month.AddSeconds(1));
            RithmicSimulation.AddTrade("CME", "RTYH6", 2030, 3, now.AddSeconds(-1));
            var series = new DataSeriesParams { Instrument = Es(connection, "RTYH6"), DataSeriesType = DataSeriesType.Month, DataSeriesValue = 1, PeriodStart = before, PeriodEnd = next };
            var context = new DataCalcContext(series, connection);
            // History is asked for from the month before up to the next month's start.
            context.LoadCandles((await connection.GetHistoricalData(connection.Client.GetHistoricalDataRequest(series, before, next))).Select(Session.MapHistoricalCandle));
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            // A one-second pause after opening, before the live trades are added.
            await Task.Delay(1000);
            // Live, 1 @2040 now, then 2 @2050 as the next month opens.
            RithmicSimulation.AddTrade("CME", "RTYH6", 2040, 1, DateTime.UtcNow);
            // Stamped 30 s into the next month, so it must open a third bar rather than join the
            // current one.
            RithmicSimulation.AddTrade("CME", "RTYH6", 2050, 2, next.AddSeconds(30));
            await Until(() => context.Candles.Count == 3 && context.LastCandle.V == 2, "the next month");
            chart.Close();
            // The month before: open 2000, close 2010, volume 1 + 2 = 3; this month: open 2020,
            // high and close 2040 from the live print, volume 1 + 3 + 1 = 5.
            Assert.Equal(new[] { (before, 2000.0, 2010.0, 2000.0, 2010.0, 3.0), (month, 2020, 2040, 2020, 2040, 5), (next, 2050, 2050, 2050, 2050, 2) },
                context.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
        }

        [Fact]
        public async Task MarketDepth_SnapshotHasTheBook_StreamFollowsTrades_UntilReleased_AliasesGetNone()
        {
            // Gives the book a last trade of 5000 with size 3 before the snapshot is taken.
            RithmicSimulation.AddTrade("CME", "ESZ5", 5000, 3, DateTime.UtcNow);
            var connection = await Connected();
            var client = (RithmicClient)connection.Client;
            var es = Es(connection);

            // Asks for three levels and fails if no answer comes within ten seconds.
            var snapshot = await client.GetMarketDepthAsync(es, 3).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.False(snapshot.IsTopOfBookOnly);
            // The expected bids step down one 0.25 tick at a time from 4999.75, the asks up from
            // 5000.25, one tick either side of the last trade.
            Assert.Equal(new[] { 4999.75, 4999.50, 4999.25 }, snapshot.Bids.Select(level => level.Price));
            Assert.Equal(new[] { 5000.25, 5000.50, 5000.75 }, snapshot.Asks.Select(level => level.Price));
            // The best bid's size is expected to equal the last trade's size, 3.
            Assert.Equal(3.0, snapshot.Bids[0].Size);

            var updates = new List<MarketDepthSnapshot>();
            EventHandler<MarketDepthUpdatedEventArgs> handler = (_, e) => { lock (updates) updates.Add(e.Snapshot); };
            client.MarketDepthUpdated += handler;
            // Keeps a stream open on the instrument beyond the one-shot request above.
            await client.EnsureMarketDepthSubscriptionAsync(es, 1);
            RithmicSimulation.AddTrade("CME", "ESZ5", 5010, 2, DateTime.UtcNow);
            // A trade at 5010 must move the streamed book to one tick either side: 5009.75 bid,
            // 5010.25 ask.
            await Until(() => { lock (updates) return updates.Any(update => update.BestBid == 5009.75 && update.BestAsk == 5010.25); }, "the streamed book");
            Assert.True(client.TryGetMarketDepthSnapshot(es, out var latest));
            Assert.Equal(5010, latest.LastTradePrice);

            // The one-shot request and the stream both let go: the instrument is unsubscribed.
            client.ReleaseMarketDepthSubscription(es, 1);
            // The pause lets updates already in flight arrive before the list is cleared.
            await Task.Delay(200);
            lock (updates) updates.Clear();
            RithmicSimulation.AddTrade("CME", "ESZ5", 5020, 2, DateTime.UtcNow);
            await Task.Delay(300);
            // No update may follow the 5020 trade once the subscription has been released.
            lock (updates) Assert.Empty(updates);
            client.MarketDepthUpdated -= handler;

            // The continuous alias "ES" is expected to return a snapshot without market data.
            var alias = await client.GetMarketDepthAsync(Es(connection, "ES"), 1);
            Assert.False(alias.HasMarketData);
        }

        [Fact]
        public async Task Orders_AreSubmittedChangedCancelledAndFilled_WithPositionAndPnlFollowed()
        {
            // The last trade at 5000 is the price a market order is expected to fill at.
            RithmicSimulation.AddTrade("CME", "ESZ5", 5000, 1, DateTime.UtcNow);
            var connection = await Connected();
            var account = BrokerAccount(connection);
            var es = Es(connection);

            // A buy limit below the market stays working; a non-empty Sid is also awaited before
            // the order is changed.
            var limit = await account.SubmitPreparedOrderAsync(NewOrder(OrderAction.Buy, OrderType.Limit, 2, limit: 4990), es);
            await Until(() => limit.OrderState == OrderState.Working && !string.IsNullOrEmpty(limit.Sid), "the working limit");

            // Changes and cancels address the order by its Guid.
            account.ChangeOrderPrice(limit.Guid, 4995);
            await Until(() => limit.OrderState == OrderState.Working && limit.LimitPrice == 4995, "the changed limit");

            account.CancelOrder(limit.Guid);
            await Until(() => limit.OrderState == OrderState.Cancelled, "the cancel");

            var market = await account.SubmitPreparedOrderAsync(NewOrder(OrderAction.Buy, OrderType.Market, 1), es);
            await Until(() => market.OrderState == OrderState.Filled, "the market fill");
            // The fill takes the last trade's price.
            Assert.Equal(5000, market.FillPrice);
            await Until(() => account.GetPositionsSnapshot().Any(position => position.Quantity == 1 && position.MarketPosition == MarketPosition.Long), "the position");

            // A later trade re-marks the position: 4 points on one ES contract.
            RithmicSimulation.AddTrade("CME", "ESZ5", 5004, 1, DateTime.UtcNow);
            // One long contract re-marked from 5000 to 5004 gives (5004 - 5000) x 1 x 50 = 200.
            await Until(() => account.Unrealized == 200, "the PnL update");
            // The starting capital is the 50000 balance seeded in InitializeAsync.
            Assert.Equal(50000, account.StartingCapital);
        }

        [Fact]
        public async Task DisconnectAndConnect_ThenAFill_ThePositionAndPnlFollow()
        {
            // A second account: the connection's generic account sync reaches only the first.
            RithmicSimulation.AddAccount("FCM", "IB", "SIM-1002", "Second sim account", startingBalance: 50000);
            // The market fill below takes this 5000 print.
            RithmicSimulation.AddTrade("CME", "ESZ5", 5000, 1, DateTime.UtcNow);
            var connection = await Connected();
            // A disconnect followed by a fresh connect, before any order is placed.
            await connection.DisconnectAsync();
            await connection.ConnectAsync();
            Assert.True(connection.IsConnected, connection.Client.Message);
            // Selected by external id because the connection now owns two broker accounts.
            var account = Session.Instance.Accounts.Single(account => ReferenceEquals(account.Connection, connection) && account.ExternalAccountId == "SIM-1002");

            var market = await account.SubmitPreparedOrderAsync(NewOrder(OrderAction.Buy, OrderType.Market, 2), Es(connection));
            await Until(() => market.OrderState == OrderState.Filled, "the market fill");
            await Until(() => account.GetPositionsSnapshot().Any(position => position.Quantity == 2 && position.MarketPosition == MarketPosition.Long), "the position");
            RithmicSimulation.AddTrade("CME", "ESZ5", 5004, 1, DateTime.UtcNow);
            // Two contracts from 5000 to 5004 give (5004 - 5000) x 2 x 50 = 400.
            await Until(() => account.Unrealized == 400, "the PnL update");
        }

        [Fact]
        public async Task Chart_KeptOpenAcrossDisconnectAndConnect_FollowsTheNewClientsTrades_AndItsStrategyIsGivenTheBars()
        {
            var connection = await Connected();
            // An ESZ5 1-minute chart is open, before anything traded, with a strategy; the user disconnects and connects: a new client.
            var context = new DataCalcContext(new DataSeriesParams { Instrument = Es(connection), DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 1 }, connection);
            context.Calculate();
            var chart = new Chart.Classes.Chart(context);
            chart.Open();
            var strategy = new BarRecorder();
            await ChartWindowSteps.AddStrategy(chart, strategy);
            // Kept so the test can show the connection got a new client after reconnecting.
            var before = connection.Client;
            await connection.DisconnectAsync();
            await connection.ConnectAsync();
            Assert.NotSame(before, connection.Client);
            try
            {
                // 2 @5000.25 and 1 @5001 in the next minute, 3 @4999.50 in the one after, 1 @5002 in the third.
                var now = DateTime.UtcNow;
                // The start of the next whole minute, so every trade below is still in the future
                // when it is added.
                var next = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(1);
                // Next minute: 5000.25x2 at 10 s and 5001x1 at 30 s give open 5000.25, high and
                // close 5001, volume 3; 65 s falls in the minute after, 121 s in the third.
                RithmicSimulation.AddTrade("CME", "ESZ5", 5000.25, 2, next.AddSeconds(10));
                RithmicSimulation.AddTrade("CME", "ESZ5", 5001, 1, next.AddSeconds(30));
                RithmicSimulation.AddTrade("CME", "ESZ5", 4999.5, 3, next.AddSeconds(65));
                RithmicSimulation.AddTrade("CME", "ESZ5", 5002, 1, next.AddSeconds(121));
                // Waits for two bars: the third minute is still open, so only the first two can
                // have been given.
                await Until(() => strategy.Bars.Count == 2, "the two minutes given");

                Assert.Equal(new[] { (next, 5000.25, 5001, 5000.25, 5001, 3), (next.AddMinutes(1), 4999.5, 4999.5, 4999.5, 4999.5, 3), (next.AddMinutes(2), 5002.0, 5002.0, 5002.0, 5002.0, 1.0) },
                    context.Candles.Select(x => (x.t, x.O, x.H, x.L, x.C, x.V)));
                // The strategy receives each closed bar's time and volume, 3 for both minutes.
                Assert.Equal(new[] { (next, 3.0), (next.AddMinutes(1), 3.0) }, strategy.Bars);
            }
            finally
            {
                chart.Close();
                Session.Instance.Strategies.Remove(strategy);
            }
        }

        [Fact]
        public async Task Connect_TwoAccounts_EachTakesOnlyItsOwnCapital()
        {
            // The login's PnL replay comes while the connection ties its accounts.
            RithmicSimulation.AddAccount("FCM", "IB", "SIM-1002", "Second sim account", startingBalance: 25000);
            var connection = await Connected();
            // Looks an account up by external id among those tied to this connection.
            Account Of(string id) => Session.Instance.Accounts.Single(account => ReferenceEquals(account.Connection, connection) && account.ExternalAccountId == id);

            // Uses a 5 second timeout instead of the default 15.
            await Until(() => Of(AccountId).StartingCapital == 50000 && Of("SIM-1002").StartingCapital == 25000, "each account's own capital", 5);
        }

        [Fact]
        public async Task BracketOrder_EntersItsLegsThroughTheOpenOrderReplay_AndATargetFillCancelsTheStop()
        {
            RithmicSimulation.AddTrade("CME", "ESZ5", 5000, 1, DateTime.UtcNow);
            var connection = await Connected();
            var account = BrokerAccount(connection);
            // The entry is added to the account before submitting, so the account holds the order
            // whose state the test follows.
            var entry = NewOrder(OrderAction.Buy, OrderType.Market, 1);
            entry.Instrument = Es(connection);
            entry.ExternalAccountId = AccountId;
            account.AddOrder(entry);

            // With a fill at 5000 and a 0.25 tick, 8 target ticks give 5000 + 8 x 0.25 = 5002 and
            // 4 stop ticks give 5000 - 4 x 0.25 = 4999.
            await connection.Client.SubmitOrder(new SubmitBracketOrderRequest
            {
                EntryOrder = entry,
                ExternalAccountId = AccountId,
                TargetTiers = { new BracketExitTier { Quantity = 1, Ticks = 8 } },
                StopTiers = { new BracketExitTier { Quantity = 1, Ticks = 4 } }
            });

            await Until(() => entry.OrderState == OrderState.Filled, "the entry fill");
            // Finds the sell leg of the given type; it is null until that leg appears, and
            // SingleOrDefault throws if two match.
            Order Leg(OrderType type) => account.GetOrdersSnapshot().SingleOrDefault(order => order.OrderType == type && order.OrderAction == OrderAction.Sell);
            // The stop waits for its trigger, which maps to Accepted.
            await Until(() => Leg(OrderType.Limit)?.OrderState == OrderState.Working && Leg(OrderType.StopMarket)?.OrderState == OrderState.Accepted, "the bracket legs");
            var target = Leg(OrderType.Limit);
            var stop = Leg(OrderType.StopMarket);
            Assert.Equal((5002.0, 4999.0), (target.LimitPrice, stop.StopPrice));
            // Both legs carry the same non-empty OCO id, which ties the stop's cancel to the
            // target's fill.
            Assert.False(string.IsNullOrEmpty(target.Oco));
            Assert.Equal(target.Oco, stop.Oco);

            // A trade at the target price fills the target and, through the shared OCO, cancels
            // the stop.
            RithmicSimulation.AddTrade("CME", "ESZ5", 5002, 1, DateTime.UtcNow);
            await Until(() => target.OrderState == OrderState.Filled && stop.OrderState == OrderState.Cancelled, "the target fill");
        }

        [Fact]
        public async Task Orders_AreRejected_ForAContinuousAlias_AMismatchedBracket_OrWhenDisconnected()
        {
            var connection = await Connected();
            var client = connection.Client;

            var alias = NewOrder(OrderAction.Buy, OrderType.Market, 1);
            alias.Instrument = Es(connection, "ES");
            // The rejection is checked right after the await, with no polling.
            await client.SubmitOrder(new SubmitOrderRequest { Order = alias, ExternalAccountId = AccountId });
            Assert.Equal(OrderState.Rejected, alias.OrderState);
            Assert.Contains("specific futures contract", alias.Comment);

            // Target and stop tiers must each add up to the entry quantity.
            var bracket = NewOrder(OrderAction.Buy, OrderType.Market, 2);
            bracket.Instrument = Es(connection);
            await client.SubmitOrder(new SubmitBracketOrderRequest
            {
                EntryOrder = bracket,
                TargetTiers = { new BracketExitTier { Quantity = 1, Ticks = 8 } },
                StopTiers = { new BracketExitTier { Quantity = 2, Ticks = 4 } }
            });
            Assert.Equal(OrderState.Rejected, bracket.OrderState);
            Assert.Contains("Entry=2, targets=1, stops=2", bracket.Comment);

            var unknownAccount = NewOrder(OrderAction.Buy, OrderType.Market, 1);
            unknownAccount.Instrument = Es(connection);
            // An account id the connection does not know is rejected with that id in the comment.
            await client.SubmitOrder(new SubmitOrderRequest { Order = unknownAccount, ExternalAccountId = "NOPE" });
            Assert.Equal(("Rithmic account 'NOPE' is unavailable.", OrderState.Rejected), (unknownAccount.Comment, unknownAccount.OrderState));

            // client still refers to the instance obtained before this disconnect, so the order
            // goes through a client that is no longer connected.
            await connection.DisconnectAsync();
            var late = NewOrder(OrderAction.Buy, OrderType.Market, 1);
            late.Instrument = Es(connection);
            await client.SubmitOrder(new SubmitOrderRequest { Order = late });
            Assert.Equal(("Rithmic is not connected.", OrderState.Rejected), (late.Comment, late.OrderState));
        }
    }
}
