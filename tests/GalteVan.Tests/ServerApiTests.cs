/*
 * Runs the platform API client against a PlatformApiStandInServer. Each test gets its own migrated
 * database in a temp folder and a server that knows the one user trader/secret. Client writes the
 * server address, user name and password into the SystemOptions rows, then
 * Session.CreateServerApiClient builds a ServerClient from them. Some server refusals come back as
 * false with the server's text in Message; others throw GalteVanBadRequestException. One test
 * drives ServerAPIProcessor over a fixed gzip body, and a theory checks the coming-soon
 * connections of the process-wide Session.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Enums;
using GalteVan.Core.DataProviders.ServerApi;
using GalteVan.Core.DataProviders.ServerApi.Models;
using GalteVan.Core.Market;
using GalteVan.DB.DAL;
using GalteVan.Model.Model;
using GalteVan.Model.Model.ServerApi;
using PlatformApiStandIn;

namespace GalteVan.Tests
{
    /// <summary>
    /// The platform API client as the program makes it (Session.CreateServerApiClient from the
    /// options of a fresh database per test) against the platform API stand-in; and the "coming
    /// soon" connections loaded by the started session. In the Session collection, so not run
    /// beside the start-up tests: ServerEndpoints.BaseUrl and Session are process-wide.
    /// </summary>
    [Collection("Session")]
    public class ServerApiTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the GUID gives each test its own database
        /// folder, which DisposeAsync deletes.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "GalteVanServerApiTests", Guid.NewGuid().ToString("N"));
        private readonly DbContextFactory _factory = new DbContextFactory();
        private PlatformApiStandInServer _server;

        public async Task InitializeAsync()
        {
            // Init must run before GetContext. Migrate creates the schema and its seeded rows; the
            // Single lookups of the Api options in Client throw if those rows are missing.
            _factory.Init(_folder);
            using (var context = _factory.GetContext())
            {
                context.Migrate();
            }

            // The server starts after the database is ready. AddUser registers trader/secret, the
            // only credentials it accepts in these tests.
            _server = await PlatformApiStandInServer.StartAsync();
            _server.AddUser("trader", "secret");
        }

        public async Task DisposeAsync()
        {
            // The server is stopped before the folder goes. An IOException from the delete is
            // swallowed, so a file still held open does not fail the test.
            await _server.DisposeAsync();
            try
            {
                Directory.Delete(_folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// All calls overwrite the same three option rows and save them before the client is built,
        /// so CreateServerApiClient reads the values just written. A null url means the running
        /// server's address. A null result passes through the cast as null, which the address test
        /// relies on.
        /// </summary>
        private ServerClient Client(string password = "secret", string url = null)
        {
            using var context = _factory.GetContext();
            context.SystemOptions.Single(x => x.Code == "ApiServerUrl").Value = url ?? _server.BaseAddress.ToString();
            context.SystemOptions.Single(x => x.Code == "ApiUserName").Value = "trader";
            context.SystemOptions.Single(x => x.Code == "ApiPassword").Value = password;
            context.SaveChanges();
            return (ServerClient)Session.CreateServerApiClient(context);
        }

        [Fact]
        public async Task GetToken_FromTheOptions_IsIssued_AndAWrongPasswordIsRefused()
        {
            var client = Client();
            // The parameterless GetToken logs in with the credentials read from the options and
            // keeps the issued token on the client.
            Assert.True(await client.GetToken());
            Assert.False(string.IsNullOrEmpty(client.Token));

            var refused = Client(password: "wrong");
            // With the wrong password the call returns false, the server's reason is left in
            // Message, and Token stays null.
            Assert.False(await refused.GetToken());
            Assert.Equal("Invalid login or password", refused.Message);
            Assert.Null(refused.Token);
        }

        [Fact]
        public async Task GetToken_WithGivenCredentials_OnlyChecksThem()
        {
            var client = Client(password: "wrong");
            // GetToken with explicit credentials only checks them: even on success Token stays
            // null, and a wrong password fails with the same message.
            Assert.True(await client.GetToken("trader", "secret"));
            Assert.Null(client.Token);
            Assert.False(await client.GetToken("trader", "nope"));
            Assert.Equal("Invalid login or password", client.Message);
        }

        [Fact]
        public async Task TwoClients_EachLogInWithTheirOwnCredentials()
        {
            var client = Client();
            // The second call rewrites the ApiPassword row after the first client was built. The
            // first client still logs in, so each client keeps the credentials it read when it was
            // made.
            var other = Client(password: "wrong");

            Assert.True(await client.GetToken());
            Assert.False(await other.GetToken());
        }

        [Fact]
        public void CreateServerApiClient_NormalizesTheAddress_AndRefusesAnInvalidOne()
        {
            Assert.NotNull(Client(url: " " + _server.BaseAddress.ToString().ToUpperInvariant() + " "));
            Assert.Equal(_server.BaseAddress.ToString().TrimEnd('/'), ServerEndpoints.BaseUrl);

            // A non-HTTP scheme and an empty address both make CreateServerApiClient return null
            // instead of a client.
            Assert.Null(Client(url: "ftp://127.0.0.1/"));
            Assert.Null(Client(url: ""));
        }

        [Fact]
        public async Task GetStrategies_FiltersBySymbolAndTimeFrame_AndGetStrategyInfoReadsAPeriod()
        {
            // AddStrategy returns the new strategy's id and stores its texts as periods 1, 2, … in
            // argument order. The GetStrategyInfo call below reads period 2 of this strategy.
            var esHour = _server.AddStrategy("ES", "H1", "es-h1 period 1", "es-h1 period 2");
            var esFive = _server.AddStrategy("ES", "M5", "es-m5");
            var euro = _server.AddStrategy("EUR/USD", "H1", "eur");
            var client = Client();

            Assert.Equal(new[] { esHour }, (await client.GetStrategies("ES", "H1")).Select(x => x.Id));
            // With only a symbol, every time frame of that symbol is listed, in the order the
            // strategies were added.
            Assert.Equal(new[] { esHour, esFive }, (await client.GetStrategies("ES")).Select(x => x.Id));
            Assert.Equal(new[] { euro }, (await client.GetStrategies("EUR/USD", "H1")).Select(x => x.Id));
            Assert.Equal(3, (await client.GetStrategies()).Count());
            // Without a symbol the time frame is not sent either.
            Assert.Equal(3, (await client.GetStrategies("", "H1")).Count());

            // The answer echoes the strategy id and the period number that were asked for, and
            // carries that period's text.
            var info = await client.GetStrategyInfo(esHour, 2);
            Assert.Equal(esHour, info.StrategyId);
            Assert.Equal(2, info.PeriodNumber);
            Assert.Equal("es-h1 period 2", info.Strategy);
        }

        [Fact]
        public async Task GetRequest_OfAFile_ReadsTheDecompressedBody()
        {
            var body = new MemoryStream();
            using (var gzip = new System.IO.Compression.GZipStream(body, System.IO.Compression.CompressionMode.Compress, true))
                gzip.Write(System.Text.Encoding.UTF8.GetBytes("{\"StrategyId\":7,\"PeriodNumber\":2,\"Strategy\":\"text\"}"));
            // The processor is built with nulls and given a RequestClient over FileHandler, so no
            // network is used and the response body is the gzip bytes written above.
            var processor = new ServerAPIProcessor(null, null, null) { RequestClient = new RequestClient(new HttpClient(new FileHandler(body.ToArray()))) };

            // The address ends in .gz and the body is gzip-compressed; the assertion shows the
            // JSON is read back after decompression.
            var info = await processor.ProcessGetRequest<StrategyInfo>(new EndpointData(new Uri("http://127.0.0.1/strategy.gz"), EndpointSecurityType.None), 5000, "file");

            Assert.Equal((7, 2, "text"), (info.StrategyId, info.PeriodNumber, info.Strategy));
        }

        [Fact]
        public async Task StandInStartedByItself_WithTheReadmesFile_ListsItsStrategiesBySymbolAndTimeFrame()
        {
            // StandInProgram runs PlatformApiStandIn with these credentials and the shipped
            // strategies.example.json file. The using disposes it when the test ends.
            using var standIn = new StandInProgram("PlatformApiStandIn", "trader", "secret", StandInProgram.Shipped("PlatformApiStandIn", "strategies.example.json"));
            var client = Client(url: standIn.Address);

            var esHour = Assert.Single(await client.GetStrategies("ES", "H1"));
            var info = await client.GetStrategyInfo(esHour.Id, 2);

            // That file defines two strategies, one of them ES/H1, whose period 2 text is checked
            // below.
            Assert.Equal(2, (await client.GetStrategies()).Count());
            Assert.Equal("ES hourly breakout, period 2", info.Strategy);
        }

        [Fact]
        public async Task GetStrategyInfo_ForAMissingStrategyOrPeriodOrNoId_ThrowsTheServersRefusal()
        {
            var id = _server.AddStrategy("ES", "H1", "only period");
            var client = Client();

            // For an unknown id the server's refusal is thrown, and its message is kept in
            // Error.Message.
            var missing = await Assert.ThrowsAsync<GalteVanBadRequestException>(() => client.GetStrategyInfo(99, 1));
            Assert.Equal("Strategy 99 not found", missing.Error.Message);

            // A known strategy with fewer periods than requested is refused with the strategy id
            // and the period number in the text.
            var noPeriod = await Assert.ThrowsAsync<GalteVanBadRequestException>(() => client.GetStrategyInfo(id, 2));
            Assert.Equal($"Strategy {id} has no period 2", noPeriod.Error.Message);

            // A strategy id of zero sends no query at all.
            var noId = await Assert.ThrowsAsync<GalteVanBadRequestException>(() => client.GetStrategyInfo(0, 1));
            Assert.Equal("strategyId is required", noId.Error.Message);
        }

        [Fact]
        public async Task DataCalls_WithARefusedToken_AreRefusedByTheServer()
        {
            _server.AddStrategy("ES", "H1", "text");
            var client = Client(password: "wrong");

            // A client whose login was refused still makes data calls. GetStrategies throws with
            // the HTTP status 401 in Error.Code.
            var refused = await Assert.ThrowsAsync<GalteVanBadRequestException>(() => client.GetStrategies());
            Assert.Equal(401, refused.Error.Code);

            // AddTrade does not throw on the same refusal. It returns false, prefixes Message with
            // its own text, and the server stores nothing under that key.
            Assert.False(await client.AddTrade("guid", "Sim", new Trade { Id = 1 }, 1));
            Assert.StartsWith("Can`t add strategy trade on the server.", client.Message);
            Assert.Empty(_server.TradesOf("guid"));
        }

        [Fact]
        public async Task PostTest_AndPostPeriod_AreReadBackAsStrategyPeriods()
        {
            var client = Client();
            var periods = new List<OptimizerPeriod>
            {
                new OptimizerPeriod { IsTrades = "is1", OsTrades = "os1", SimTrades = "sim1", Strategy = "period 1 text" },
                new OptimizerPeriod { IsTrades = "is2", OsTrades = "os2", SimTrades = "sim2", Strategy = "period 2 text" }
            };

            // PostTest creates one strategy whose periods are the list entries in order, so period
            // 2 carries the second entry's text.
            Assert.True(await client.PostTest("test", "strategy text", periods));
            var id = Assert.Single(await client.GetStrategies()).Id;
            Assert.Equal("period 2 text", (await client.GetStrategyInfo(id, 2)).Strategy);

            // PostPeriod appends to the existing strategy, and the new period gets the next
            // number, here 3.
            Assert.True(await client.PostPeriod(id, "third", new OptimizerPeriod { Strategy = "period 3 text" }));
            Assert.Equal("period 3 text", (await client.GetStrategyInfo(id, 3)).Strategy);
        }

        [Fact]
        public async Task PostTest_AndPostPeriod_RefusedByTheServer_ReportTheReason()
        {
            var client = Client();

            // An empty period list is refused with the server's text, and no strategy is created.
            Assert.False(await client.PostTest("test", "strategy text", new List<OptimizerPeriod>()));
            Assert.Equal("periods are required", client.Message);
            Assert.Empty(await client.GetStrategies());

            // Posting a period to an id the server does not know returns false with its not-found
            // text.
            Assert.False(await client.PostPeriod(42, "info", new OptimizerPeriod { Strategy = "text" }));
            Assert.Equal("Strategy 42 not found", client.Message);
        }

        [Fact]
        public async Task AddTrade_ThenChangeTrade_ReplacesTheStoredTrade()
        {
            var client = Client();

            // ChangeTrade with the same trade id, account type and period replaces the stored
            // trade rather than adding a second one.
            Assert.True(await client.AddTrade("guid", "Sim", new Trade { Id = 7, EntryPrice = 100, EntryQuantity = 2 }, 1));
            Assert.True(await client.ChangeTrade("guid", "Sim", new Trade { Id = 7, EntryPrice = 100, EntryQuantity = 2, ExitPrice = 105, ExitQuantity = 2 }, 1));

            var stored = Assert.Single(_server.TradesOf("guid"));
            Assert.Equal("Sim", stored.AccountType);
            Assert.Equal(1, stored.PeriodNumber);
            // The stored Trade is read by property name. 105 is the ExitPrice from the change, not
            // from the first add.
            Assert.Equal(105, (double)stored.Trade["ExitPrice"]);
        }

        [Fact]
        public async Task AddTrade_Twice_AndChangeTrade_OfAnUnknownTrade_AreRefused()
        {
            var client = Client();
            Assert.True(await client.AddTrade("guid", "Sim", new Trade { Id = 7, EntryPrice = 100 }, 1));

            // The server keys trades by id, account type and period, as its message "7/Sim/1"
            // shows. A second add under that key is refused.
            Assert.False(await client.AddTrade("guid", "Sim", new Trade { Id = 7, EntryPrice = 101 }, 1));
            Assert.Equal("Trade 7/Sim/1 already exists", client.Message);

            Assert.False(await client.ChangeTrade("guid", "Sim", new Trade { Id = 8 }, 1));
            Assert.Equal("Trade 8/Sim/1 not found", client.Message);

            // Neither refused call touched the stored trade: its entry price is still the 100 of
            // the first add.
            Assert.Equal(100, (double)Assert.Single(_server.TradesOf("guid")).Trade["EntryPrice"]);
        }

        [Fact]
        public async Task StartStrategy_Heartbeat_StopStrategy_RunTheStrategy()
        {
            var client = Client();

            // StartStrategy marks the strategy as running. Each SendStrategy counts one heartbeat
            // and keeps its text, so RunOf gives (running, 1, "slow feed").
            Assert.True(await client.StartStrategy("guid"));
            Assert.True(await client.SendStrategy("guid", "slow feed"));
            Assert.Equal(new PlatformApiStandInServer.StrategyRun(true, 1, "slow feed"), _server.RunOf("guid"));

            // Stopping keeps the run record but clears Running.
            Assert.True(await client.StopStrategy("guid"));
            Assert.False(_server.RunOf("guid").Running);
        }

        [Fact]
        public async Task StrategyRun_OutOfOrder_IsRefusedWithTheReason()
        {
            var client = Client();

            // The calls must come in order: a heartbeat or a stop before any start is refused.
            Assert.False(await client.SendStrategy("guid", null));
            Assert.Equal("Strategy guid is not running", client.Message);
            Assert.False(await client.StopStrategy("guid"));
            Assert.Equal("Strategy guid is not running", client.Message);

            Assert.True(await client.StartStrategy("guid"));
            // A second start while the strategy runs is refused as well.
            Assert.False(await client.StartStrategy("guid"));
            Assert.Equal("Strategy guid is already running", client.Message);
        }

        [Theory]
        [InlineData("Tradovate", "Tradovate connection support is coming soon.")]
        [InlineData("O1Exchange", "o1.exchange connection support is coming soon.")]
        [InlineData("Jupiter", "Jupiter Exchange connection support is coming soon.")]
        public void ComingSoonConnections_AreLoadedFromTheirRows_ConnectOnlyLogs_AndRefuseTheRest(string code, string message)
        {
            // Uses the started process-wide Session and its database. That is why the class sits
            // in the Session collection.
            var session = Session.Instance;
            var row = new Connection { Name = code + " test" };
            using (var context = session.DbContextFactory.GetContext())
            {
                // The migration seeds the provider row.
                row.DataProviderId = context.DataProviders.Single(x => x.Code == code).Id;
                context.Connections.Add(row);
                context.SaveChanges();
            }

            try
            {
                // LoadConfiguredConnections builds connections from the database rows, including
                // the one just added.
                session.LoadConfiguredConnections();
                var connection = Assert.IsAssignableFrom<ConnectionBase>(session.GetConnection(row.Id));
                // The connection is taken out of ConfiguredConnections straight away, so it does
                // not stay in the shared session after this test.
                session.ConfiguredConnections.Remove(connection);

                Assert.Equal(code, connection.GetType().Name);
                Assert.Equal(code + " test", connection.Options.Name);
                // The row has no options, and the built connection does not auto-connect.
                Assert.False(connection.Options.AutoConnect);

                // Connect only writes the coming-soon line to the log; the connection stays
                // disconnected.
                connection.Connect();
                Assert.False(connection.IsConnected);
                Assert.Contains(LogController.SnapshotLogLines(), line => line.Contains(message));

                // A coming-soon connection offers no client and no instrument manager; both throw
                // NotSupportedException.
                Assert.Throws<NotSupportedException>(() => connection.Client);
                Assert.Throws<NotSupportedException>(() => connection.CreateInstrumentManager());
            }
            finally
            {
                // The session's database is shared with the start-up tests.
                using var context = session.DbContextFactory.GetContext();
                // Runs even when an assertion above fails, so the added row never outlives the
                // test.
                context.Connections.Remove(context.Connections.Single(x => x.Id == row.Id));
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Answers every request with the given body.
        /// </summary>
        private sealed class FileHandler(byte[] body) : HttpMessageHandler
        {
            /// <summary>
            /// The request is ignored. Every call gets a new 200 response whose content is the same
            /// byte array.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }
}
