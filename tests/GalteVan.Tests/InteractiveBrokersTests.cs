/*
 * Tests the Interactive Brokers connection by running it against simulated TWS endpoints that
 * listen inside the test process. Each test registers endpoints on ports of its own through Tws,
 * and creates connection rows through Load, which the session then loads and auto-connects. The
 * connection then reaches the endpoint for its port on its own time, so tests poll with WaitFor
 * before asserting. Dispose then undoes the shared Session.Instance state: connections, accounts,
 * instruments and database rows, with the endpoints closed last. Being in the "Session" xUnit
 * collection keeps these tests from running in parallel with the other tests of that collection,
 * which use the same session.
 */
using System.Reflection;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.InteractiveBrokers;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models.Request;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models.Response;
using GalteVan.Core.Enums;
using GalteVan.Model.Model;
using IBApi;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.Tests
{
    /// <summary>
    /// The Interactive Brokers connection against the in-process TWS stand-in (SimulatedTws). Each
    /// test registers its own TWS on ports of its own, and removes the connections it loaded.
    /// </summary>
    [Collection("Session")]
    public class InteractiveBrokersTests : IDisposable
    {
        /// <summary>
        /// Ids of the Connections rows that Load created. Dispose uses them to find the session's
        /// connections, the instruments whose ConnectionId points at them, and the rows to delete.
        /// </summary>
        private readonly List<int> _rows = new();
        /// <summary>
        /// Endpoints registered by Tws, disposed only after every loaded connection has been
        /// disconnected.
        /// </summary>
        private readonly List<SimulatedTwsEndpoint> _tws = new();

        /// <summary>
        /// The order matters: live connections and their accounts leave the session first, then the
        /// database rows, then the endpoints the connections were talking to.
        /// </summary>
        public void Dispose()
        {
            // ToList takes a copy so that the loop can remove from the same collection it
            // filtered.
            foreach (var connection in Session.Instance.ConfiguredConnections.Where(x => _rows.Contains(x.Id)).ToList())
            {
                connection.Disconnect();
                Session.Instance.ConfiguredConnections.Remove(connection);
                // Accounts are matched to the connection object by reference, not by id.
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection)).ToList())
                    Session.Instance.Accounts.Remove(account);
            }

            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                context.Instruments.RemoveRange(context.Instruments.Where(x => _rows.Contains(x.ConnectionId)));
                // Include loads each connection's option rows, so they are tracked together with
                // the connection being removed.
                context.Connections.RemoveRange(context.Connections.Include(x => x.Options).Where(x => _rows.Contains(x.Id)));
                context.SaveChanges();
            }

            foreach (var tws in _tws)
                tws.Dispose();
        }

        [Fact]
        public void Connect_PaperAndRealEachOnTheirPort_RefusedConnectionReported()
        {
            // Load takes the paper port first and the real port second, so 17497 is paper and
            // 17496 is real throughout this test.
            var paperTws = Tws(17497);
            paperTws.ManagedAccounts = "DU1234567";
            var realTws = Tws(17496);
            realTws.ManagedAccounts = "U7654321";

            // With ConnectionType "Paper" only the endpoint on the paper port gets a client, which
            // the count of 1 checks.
            var paper = Load("Paper", "17497", "17496");
            WaitFor(() => paper.IsConnected);
            Assert.Equal(1, paperTws.ConnectedClientCount);
            Assert.Contains(Session.Instance.Accounts, x => ReferenceEquals(x.Connection, paper) && x.AccountType == AccountType.ServerPaper);

            var real = Load("Real", "17497", "17496");
            WaitFor(() => real.IsConnected);
            Assert.Equal(1, realTws.ConnectedClientCount);
            Assert.Contains(Session.Instance.Accounts, x => ReferenceEquals(x.Connection, real) && x.AccountType == AccountType.Broker);
            // The log line names the host and port as configured, the managed accounts, and the
            // next order id; the endpoint's default order id gives 1 here.
            Assert.Contains(LogController.SnapshotLogLines(), x => x.EndsWith("InteractiveBrokers localhost:17496: accounts U7654321, next order id 1."));

            // Nothing listens on the real port this one names.
            var refused = Load("Real", "17497", "17495");
            WaitFor(() => LogController.SnapshotLogLines().Any(x => x.EndsWith($"{refused.Name}: connecting -> disconnected.")));
            Assert.False(refused.IsConnected);
            Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains("InteractiveBrokers not connected: Couldn't connect to TWS."));

            // Disconnect takes effect before it returns: the endpoint's client count is already 0
            // on the next line.
            paper.Disconnect();
            Assert.False(paper.IsConnected);
            Assert.Equal(0, paperTws.ConnectedClientCount);
        }

        [Fact]
        public async Task Connect_AfterTheConnectionTypeIsEditedToReal_ConnectsToTheRealPort()
        {
            var paperTws = Tws(17470);
            var realTws = Tws(17471);
            var connection = Load("Paper", "17470", "17471");
            WaitFor(() => connection.IsConnected);

            // Disconnect, Edit...: Real, then Connect.
            connection.Disconnect();
            // The editor edits the loaded connection. Save returns null when the edit is accepted.
            var editor = new ConnectionEditor(connection);
            editor.Fields.Single(x => x.Name == "ConnectionType").Text = "Real";
            Assert.Null(editor.Save());
            await connection.ConnectAsync();

            WaitFor(() => connection.IsConnected);
            // The tuple (0, 1) shows the reconnect went to the real port and left no client on the
            // paper endpoint.
            Assert.Equal((0, 1), (paperTws.ConnectedClientCount, realTws.ConnectedClientCount));
        }

        [Fact]
        public async Task FindInstruments_ByTypeAndSymbol_GivesTheContractsOfThatType()
        {
            // The endpoint serves the six contracts of Contracts(): two AAPL, one MSFT, and ES
            // with two futures.
            Tws(17410, Contracts());
            var connection = Load("Paper", "17410", "17411");
            WaitFor(() => connection.IsConnected);

            // The lower-case "aapl" still finds the stock. Single shows that the STK search
            // returns neither the AAPL option nor MSFT.
            var stock = Assert.IsType<IBInstrument>(Assert.Single(await connection.FindInstruments(new FindInstrumentsRequest { Type = "STK", Symbol = "aapl" })));
            Assert.Equal(265598, stock.ConId);
            Assert.Equal("STK", stock.Type);
            Assert.Equal("APPLE INC", stock.LongName);
            Assert.Equal("NASDAQ", stock.PrimaryExch);
            Assert.Equal("SMART,NASDAQ,ARCA", stock.ValidExchanges);
            Assert.Equal(0.01, stock.MinTick);
            Assert.Equal("Technology", stock.Industry);

            // Options have no symbol match of their own: they are found through their underlying.
            var option = Assert.IsType<IBInstrument>(Assert.Single(await connection.FindInstruments(new FindInstrumentsRequest { Type = "OPT", Symbol = "AAPL" })));
            // The option keeps its right, strike, multiplier string and underlying contract id
            // 265598, the stock's ConId.
            Assert.Equal(("C", 200.0, "100", 265598), (option.Right, option.Strike, option.Multiplier, option.UnderConId));

            // Both ES futures come back, in the order ESH7, ESM7. No contract is of type BOND, so
            // that search is empty.
            var futures = (await connection.FindInstruments(new FindInstrumentsRequest { Type = "FUT", Symbol = "ES" })).Cast<IBInstrument>().ToList();
            Assert.Equal(new[] { "ESH7", "ESM7" }, futures.Select(x => x.LocalSymbol));
            Assert.Empty(await connection.FindInstruments(new FindInstrumentsRequest { Type = "BOND", Symbol = "AAPL" }));
        }

        [Fact]
        public async Task InstrumentManager_TypesStartAtStk_FoundContractBecomesPlatformInstrument()
        {
            Tws(17420, Contracts());
            // Here the real port is 17420, the registered one, so the "Real" connection reaches
            // the endpoint.
            var connection = Load("Real", "17421", "17420");
            WaitFor(() => connection.IsConnected);

            // As Instruments... makes it, on a database with no saved layout for its list.
            var manager = Assert.IsType<InteractiveBrokersInstrumentManager>(connection.CreateInstrumentManager());
            // The manager's type list starts at STK and includes CONTFUT.
            Assert.Equal("STK", manager.SelectedType);
            Assert.Contains("CONTFUT", manager.TypesItems);

            var found = (IBInstrument)(await connection.FindInstruments(new FindInstrumentsRequest { Type = manager.SelectedType, Symbol = "AAPL" })).Single();
            // Traced for the AAPL stock: ConId 265598 becomes the DpId "265598", STK becomes
            // "STOCK", Exchange SMART fills Exchanges, and MinTick 0.01 becomes the text "0.01". A
            // stock with no multiplier gets a null Multiplier.
            var instrument = Convert(manager, found);
            Assert.Equal(("265598", "AAPL", "STOCK", "SMART", "USD", "APPLE INC"), (instrument.DpId, instrument.Symbol, instrument.Type, instrument.Exchanges, instrument.Currency, instrument.Description));
            Assert.Equal("0.01", instrument.PriceIncrements);
            Assert.Null(instrument.Multiplier);
            Assert.Equal(connection.Id, instrument.ConnectionId);
            // The stored provider data keeps the provider-specific fields, not the Main ones.
            Assert.Contains("<Industry>Technology</Industry>", instrument.ProviderData);
            Assert.DoesNotContain("<ConId>", instrument.ProviderData);
        }

        [Fact]
        public async Task AddedInstruments_TwoFuturesOfOneUnderlying_AreBothStored()
        {
            Tws(17460, Contracts());
            var connection = Load("Paper", "17460", "17461");
            WaitFor(() => connection.IsConnected);
            var manager = (InteractiveBrokersInstrumentManager)connection.CreateInstrumentManager();
            var futures = (await connection.FindInstruments(new FindInstrumentsRequest { Type = "FUT", Symbol = "ES" })).Cast<IBInstrument>().ToList();

            // Added one at a time, as the instrument window's Add hands them to the session.
            Session.Instance.StoreInstruments(new List<Instrument> { Convert(manager, futures[1]) });
            // The two futures share the ES underlying and are stored in separate calls. The sorted
            // query below shows the second call adds a row and does not replace the first.
            Session.Instance.StoreInstruments(new List<Instrument> { Convert(manager, futures[0]) });

            // A new context reads what StoreInstruments saved to the database.
            using var context = Session.Instance.DbContextFactory.GetContext();
            Assert.Equal(new[] { "ESH7", "ESM7" }, context.Instruments.Where(x => x.ConnectionId == connection.Id).Select(x => x.LocalSymbol).OrderBy(x => x).ToArray());
        }

        [Fact]
        public void InstrumentManager_MultiplierWithCommaOrDot_UnknownTypeKeptAsIs()
        {
            Tws(17430);
            var connection = Load("Paper", "17430", "17431");
            WaitFor(() => connection.IsConnected);
            var manager = (InteractiveBrokersInstrumentManager)connection.CreateInstrumentManager();

            // "0,5" with a comma parses to 0.5, FUT maps to "FUTURE", and MinTick 0.25 becomes
            // "0.25".
            var future = Convert(manager, new IBInstrument { ConId = 1, Type = "FUT", Multiplier = "0,5", MinTick = 0.25 });
            Assert.Equal(("FUTURE", 0.5, "0.25"), (future.Type, future.Multiplier, future.PriceIncrements));
            // CASH has no mapping here and is kept as given. The multiplier "x" does not parse and
            // ends up null.
            var cash = Convert(manager, new IBInstrument { ConId = 2, Type = "CASH", Multiplier = "x" });
            Assert.Equal("CASH", cash.Type);
            Assert.Null(cash.Multiplier);
        }

        [Fact]
        public async Task Client_ClientIdInUse_RefusedWithTwsError_DisconnectEndsRequests()
        {
            // Both clients below connect to port 17440 and so get the same connection id, 9000 +
            // 17440 = 26440.
            var tws = Tws(17440, Contracts());
            tws.ManagedAccounts = "DU1,DU2";
            // Several managed accounts are logged separated by ", ", and this order id replaces
            // the default 1 in the log line.
            tws.NextValidOrderId = 42;
            var first = Client(17440);
            Assert.True(await first.Connect(new ConnectRequest()));
            Assert.Contains(LogController.SnapshotLogLines(), x => x.EndsWith("InteractiveBrokers 127.0.0.1:17440: accounts DU1, DU2, next order id 42."));

            // The client id is the connection id, so a second client of the same connection is refused.
            var second = Client(17440);
            // The second client's Connect returns false, and the TWS error text is kept in its
            // Message.
            Assert.False(await second.Connect(new ConnectRequest()));
            Assert.Contains("client id is already in use", second.Message);

            await first.Disconnect();
            Assert.Equal(0, tws.ConnectedClientCount);
            // Once disconnected, FindInstruments does not fail: it returns an empty
            // InstrumentsResponse and sets Message to "Not connected".
            var response = (InstrumentsResponse)await first.FindInstruments(new FindInstrumentsRequest { Type = "STK", Symbol = "AAPL" });
            Assert.Empty(response.Instruments);
            Assert.Equal("Not connected", first.Message);

            // The id is free again once the first client has gone.
            Assert.True(await second.Connect(new ConnectRequest()));
        }

        [Fact]
        public async Task Client_SymbolWithoutContractsOfTheType_SkippedWhileOthersAreFound()
        {
            // FESX's underlying is ESTX50, so ESTX50 has futures but none under its own symbol:
            // TWS answers that symbol's details with error 200.
            Tws(17450, Index(4356500, "ESTX50"), Future(5001, "FESX", "FESXH7", 4356500), Contracts()[3], Contracts()[4], Contracts()[5]);
            var client = Client(17450);
            Assert.True(await client.Connect(new ConnectRequest()));

            var response = (InstrumentsResponse)await client.FindInstruments(new FindInstrumentsRequest { Type = "FUT", Symbol = "ES" });

            // The ES futures are still returned, and the error text from the symbol with no
            // matching contracts is left in Message.
            Assert.Equal(new[] { "ESH7", "ESM7" }, response.Instruments.Select(x => x.LocalSymbol));
            Assert.Equal("No security definition has been found for the request", client.Message);
            await client.Disconnect();
        }

        private static InteractiveBrokersClient Client(int port)
        {
            // The connection id comes from the port alone. Two clients on one port therefore
            // collide, and clients on different ports never do.
            return new InteractiveBrokersClient(new ClientConfiguration { ServerName = "127.0.0.1:" + port, ConnectionId = 9000 + port });
        }

        /// <summary>
        /// The connection as the program makes it: a Connections row with its option rows, loaded
        /// by the session, which connects it because it is set to auto-connect.
        /// </summary>
        private InteractiveBrokers Load(string connectionType, string paperPort, string realPort)
        {
            // A unique name lets the Single call below pick this test's connection out of
            // everything the session has loaded.
            var name = "IB " + Guid.NewGuid().ToString("N");
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                var row = new Connection { Name = name, DataProviderId = context.DataProviders.Single(x => x.Code == "InteractiveBrokers").Id };
                foreach (var (option, value) in new[]
                         {
                             ("ConnectionType", connectionType), ("Host", "localhost"), ("PaperPort", paperPort),
                             ("RealPort", realPort), ("AutoConnect", "True")
                         })
                    row.Options.Add(new ConnectionOption { Name = option, Value = value });
                context.Connections.Add(row);
                context.SaveChanges();
                // The row's Id is only known after SaveChanges, and is recorded then for Dispose.
                _rows.Add(row.Id);
            }

            // Loading picks up the new row. Its AutoConnect option set to "True" starts the
            // connection, which is why callers then wait for IsConnected.
            Session.Instance.LoadConfiguredConnections();
            return Assert.IsType<InteractiveBrokers>(Session.Instance.ConfiguredConnections.Single(x => x.Name == name));
        }

        private SimulatedTwsEndpoint Tws(int port, params ContractDetails[] contracts)
        {
            var tws = SimulatedTws.Register("127.0.0.1", port, contracts);
            _tws.Add(tws);
            return tws;
        }

        /// <summary>
        /// ProviderInstrumentToInstrument is what the manager's add commands run for a found
        /// instrument.
        /// </summary>
        private static Instrument Convert(InteractiveBrokersInstrumentManager manager, IBInstrument found)
        {
            // ProviderInstrumentToInstrument is a non-public instance method, so it is found by
            // reflection. The found contract is passed to it wrapped in an IBInstrumentViewModel.
            var method = typeof(InteractiveBrokersInstrumentManager).GetMethod("ProviderInstrumentToInstrument", BindingFlags.Instance | BindingFlags.NonPublic);
            return (Instrument)method.Invoke(manager, new object[] { new IBInstrumentViewModel(found) });
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to 10 seconds and fails with "timed out" after that. The
            // condition is checked first, so one that is already true returns at once.
            var until = DateTime.UtcNow.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Builds new objects on each call. Index 0 is the AAPL stock, 1 is an AAPL call whose
        /// UnderConId links it to the stock, 2 is MSFT, 3 is the ES index, and 4 and 5 are ES
        /// futures on that index.
        /// </summary>
        private static ContractDetails[] Contracts()
        {
            return new[]
            {
                new ContractDetails
                {
                    Contract = new Contract { ConId = 265598, Symbol = "AAPL", SecType = "STK", Exchange = "SMART", PrimaryExch = "NASDAQ", Currency = "USD", LocalSymbol = "AAPL" },
                    LongName = "APPLE INC", MinTick = 0.01, ValidExchanges = "SMART,NASDAQ,ARCA", Industry = "Technology"
                },
                new ContractDetails
                {
                    Contract = new Contract { ConId = 500001, Symbol = "AAPL", SecType = "OPT", Exchange = "SMART", Currency = "USD", Right = "C", Strike = 200, Multiplier = "100" },
                    UnderConId = 265598
                },
                new ContractDetails
                {
                    Contract = new Contract { ConId = 272093, Symbol = "MSFT", SecType = "STK", Exchange = "SMART", Currency = "USD" }
                },
                Index(11004968, "ES"),
                Future(495512551, "ES", "ESH7", 11004968),
                Future(495512552, "ES", "ESM7", 11004968)
            };
        }

        private static ContractDetails Index(int conId, string symbol)
        {
            // An index contract on CME in USD; futures point to it through its ConId.
            return new ContractDetails { Contract = new Contract { ConId = conId, Symbol = symbol, SecType = "IND", Exchange = "CME", Currency = "USD" } };
        }

        private static ContractDetails Future(int conId, string symbol, string localSymbol, int underConId)
        {
            // Every future made here has the multiplier "50" and a tick of 0.25, and is linked to
            // its underlying by underConId.
            return new ContractDetails
            {
                Contract = new Contract { ConId = conId, Symbol = symbol, SecType = "FUT", Exchange = "CME", Currency = "USD", LocalSymbol = localSymbol, Multiplier = "50" },
                MinTick = 0.25,
                UnderConId = underConId
            };
        }
    }
}
