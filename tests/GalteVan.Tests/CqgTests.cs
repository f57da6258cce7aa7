/*
 * Integration tests that drive the program's CQG connection end to end against a CQGStandInServer,
 * plus protobuf round trips of CQG request messages. Before each test, InitializeAsync starts a
 * new server with one user and four contracts. Each test then calls Load, which saves a
 * Connections row with its options and two local instruments, has the shared Session load and
 * connect it, and records the row id and the connection object. The tests act through the
 * session's account and connection and poll with WaitUntil, because logon, snapshots and order
 * updates arrive asynchronously. DisposeAsync stops the server, disconnects and unregisters every
 * loaded connection, and deletes the rows Load saved.
 */
using System.Diagnostics;
using System.Reflection;
using CQGStandIn;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.CQG;
using GalteVan.Core.DataProviders.CQG.Models;
using GalteVan.Core.DataProviders.CQG.Models.Request;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using Microsoft.EntityFrameworkCore;
using ProtoBuf;
using CqgRequests = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest;
using CqgOrderStatus = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus;
using Order = GalteVan.Core.Market.Order;
using OrderType = GalteVan.Core.Enums.OrderType;

namespace GalteVan.Tests
{
    /// <summary>
    /// The CQG connection as the program makes it (a Connections row of the CQG provider, loaded by
    /// the started session, its ServerName option pointing at the CQG stand-in on a free local port)
    /// and the CQG WebAPI stand-in behind it. CQGClient trades the account 17650672, so the
    /// stand-in's user holds that account. In the Session collection: Session is process-wide.
    /// </summary>
    [Collection("Session")]
    public sealed class CqgTests : IAsyncLifetime
    {
        /// <summary>
        /// The one account id used throughout: it goes to the server's user, to every position,
        /// order and collateral the tests add, and to the protocol messages built below.
        /// </summary>
        private const int Account = 17650672;
        /// <summary>
        /// Ids of the Connections rows saved by Load. DisposeAsync deletes these rows and the
        /// instruments that point at them. An id is recorded before its connection is loaded, so
        /// the row is cleaned up even when a later assert fails.
        /// </summary>
        private readonly List<int> _rows = new List<int>();
        /// <summary>
        /// Connection objects the session created for Load's rows. DisposeAsync removes each one
        /// from the session and disconnects it.
        /// </summary>
        private readonly List<CQG> _connections = new List<CQG>();
        /// <summary>
        /// Set in InitializeAsync. xUnit calls that on each test's own instance before the test
        /// runs, so every test gets its own server.
        /// </summary>
        private CQGStandInServer _server = null!;

        /// <summary>
        /// Contract ids 1 to 4 are what AddPosition, AddWorkingOrder and SetLastPrice refer to.
        /// Load stores local instruments only for ESZ5 (id 1) and CLF6 (id 2), so contracts 3 and 4
        /// have no local match.
        /// </summary>
        public async Task InitializeAsync()
        {
            _server = await CQGStandInServer.StartAsync();
            _server.AddUser("trader", "secret", Account);
            // Contract's ES branch gives this contract a tick value of 12.5 and MIC XCME, which
            // the instrument-info asserts expect. The other contracts get 10 and XNYM.
            _server.AddContract(Contract(1, "ESZ5", "ES", 0.25, "FFICSX", "E-mini S&P 500 Dec 25"));
            _server.AddContract(Contract(2, "CLF6", "CL", 0.01, "FCECSX", "Crude Oil Jan 26"));
            _server.AddContract(Contract(3, "EURUSD", "EU", 0.00001, "IFXXXP", "Euro / US dollar spot"));
            _server.AddContract(Contract(4, "GCG6", "GC", 0.1, "FCEPSX", "Gold Feb 26"));
        }

        public async Task DisposeAsync()
        {
            // The stand-in goes first, so the connections' logoff finds no server to wait for.
            await _server.DisposeAsync();
            // Each connection is taken out of the configured list before Disconnect, and its
            // accounts go after. ToList copies the matches first, so Accounts is not changed while
            // the query is still enumerating it.
            foreach (var connection in _connections)
            {
                Session.Instance.ConfiguredConnections.Remove(connection);
                connection.Disconnect();
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection)).ToList())
                    Session.Instance.Accounts.Remove(account);
            }

            // Instruments and connection rows go in one SaveChanges. Include loads each row's
            // options into the context, so they are tracked along with the row being removed.
            using var context = Session.Instance.DbContextFactory.GetContext();
            context.Instruments.RemoveRange(context.Instruments.Where(x => _rows.Contains(x.ConnectionId)));
            context.Connections.RemoveRange(context.Connections.Include(x => x.Options).Where(x => _rows.Contains(x.Id)));
            context.SaveChanges();
        }

        /// <summary>
        /// Logon with the options' user name, an account whose type follows ConnectionType, and
        /// repeated disconnect and connect cycles on one connection object.
        /// </summary>
        [Fact]
        public async Task Connect_LogsOnWithTheOptionsCredentials_DisconnectLogsOff()
        {
            var paper = await Load();
            Assert.True(paper.IsConnected);
            // The server lists the logged-on user by the UserName option Load wrote.
            Assert.Equal(new[] { "trader" }, _server.LoggedOnUsers);
            Assert.Contains(Session.Instance.Accounts, x => ReferenceEquals(x.Connection, paper) && x.AccountType == AccountType.ServerPaper);

            // Connections > Disconnect / Connect, twice: each disconnect logs off, and ends on the
            // server's answer, not on the logoff's 5 s timeout.
            var watch = Stopwatch.StartNew();
            await paper.DisconnectAsync();
            // The threshold of 4 s sits below the 5 s logoff timeout. A disconnect that waited the
            // timeout out would fail here.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(4), $"The disconnect took {watch.Elapsed}.");
            Assert.False(paper.IsConnected);
            // Polled rather than asserted at once: the server's list is checked until the logoff
            // is seen or WaitUntil gives up.
            Assert.True(await WaitUntil(() => _server.LoggedOnUsers.Count == 0));
            // The same object reconnects. Connected and a single logged-on user must both hold, so
            // the earlier session is not counted twice.
            await paper.ConnectAsync();
            Assert.True(await WaitUntil(() => paper.IsConnected && _server.LoggedOnUsers.Count == 1));
            await paper.DisconnectAsync();
            Assert.True(await WaitUntil(() => _server.LoggedOnUsers.Count == 0));

            // A Real connection trades as a broker account.
            var real = await Load(connectionType: "Real");
            Assert.True(real.IsConnected);
            Assert.Contains(Session.Instance.Accounts, x => ReferenceEquals(x.Connection, real) && x.AccountType == AccountType.Broker);
        }

        /// <summary>
        /// Both failures end with IsConnected false and a log line that carries the reason.
        /// </summary>
        [Fact]
        public async Task Connect_WrongPasswordOrNoServer_StaysDisconnectedAndSaysWhy()
        {
            // Load returns once it sees the row's "connecting -> disconnected" line, since this
            // connection never reaches IsConnected.
            var refused = await Load(password: "wrong");
            Assert.False(refused.IsConnected);
            Assert.Empty(_server.LoggedOnUsers);
            // The log line carries the server's own refusal text after the client's prefix.
            Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains("CQG not connected: Incorrect user name or password."));

            // Nothing listens at this address: the port of a server that has stopped.
            var stopped = await CQGStandInServer.StartAsync();
            // The address is read before disposal. Disposing frees the port, so a connection to it
            // finds nothing listening.
            var address = stopped.BaseAddress.ToString();
            await stopped.DisposeAsync();
            var nowhere = await Load(serverName: address);
            Assert.False(nowhere.IsConnected);
            Assert.Contains(LogController.SnapshotLogLines(), x => x.Contains($"CQG not connected: Can`t connect to the CQG server {address}."));
        }

        /// <summary>
        /// A refused connection edited through ConnectionEditor and reconnected uses the new option
        /// value, not the one it was loaded with.
        /// </summary>
        [Fact]
        public async Task Connect_AfterThePasswordIsEdited_LogsOnWithTheEditedOne()
        {
            var connection = await Load(password: "wrong");
            Assert.False(connection.IsConnected);

            // Edit...: the right password, then Connect.
            var editor = new ConnectionEditor(connection);
            editor.Fields.Single(x => x.Name == "Password").Text = "secret";
            // The test expects Save to return null when it accepts the edit.
            Assert.Null(editor.Save());
            await connection.ConnectAsync();

            Assert.True(await WaitUntil(() => connection.IsConnected));
            Assert.Equal(new[] { "trader" }, _server.LoggedOnUsers);
        }

        [Fact]
        public async Task FindInstruments_ListsEverySymbolAcrossReports_GetInstrumentInfoResolvesOne()
        {
            // Four symbols in reports of three: the list is only complete with the last report.
            _server.SymbolsPerReport = 3;
            // With four contracts and reports of three, the server answers in two reports, 3 and
            // then 1. A client that stopped at the first would list only ESZ5, CLF6 and EURUSD.
            var connection = await Load();

            var symbols = (await connection.FindInstruments(new FindInstrumentsRequest())).Cast<CQGInstrument>().ToList();
            Assert.Equal(new[] { "ESZ5", "CLF6", "EURUSD", "GCG6" }, symbols.Select(x => x.Symbol));
            // InstrumentId is the contract id written as a string, in the order the contracts were
            // added.
            Assert.Equal(new[] { "1", "2", "3", "4" }, symbols.Select(x => x.InstrumentId));
            Assert.Equal("Crude Oil Jan 26", symbols[1].Description);

            var info = Assert.IsType<CQGInstrument>(await connection.GetInstrumentInfo(new InstrumentRequest { Symbol = "ESZ5" }));
            Assert.Equal(("ESZ5", "ESZ5", "ES", "Future"), (info.Symbol, info.FullName, info.InstrumentGroupName, info.InstrumentType));
            // 12.5 and XCME come from Contract's ES branch, and USD from the metadata's Currency.
            Assert.Equal((0.25, 12.5, "USD", "XCME"), (info.TickSize, info.TickValue, info.Currency, info.ExchangeAbbreviation));
            Assert.Equal("E-mini S&P 500 Dec 25", info.Description);
            Assert.Equal("Spots", ((CQGInstrument)await connection.GetInstrumentInfo(new InstrumentRequest { Symbol = "EURUSD" })).InstrumentType);

            // An unknown symbol resolves to nothing; the server's reason is the client's message.
            Assert.Null(await connection.GetInstrumentInfo(new InstrumentRequest { Symbol = "ZZZ9" }));
            // After a failed lookup the client keeps the server's reason in Client.Message, where
            // the test reads it.
            Assert.Equal("Symbol ZZZ9 is not found.", connection.Client.Message);
        }

        [Fact]
        public async Task StandInStartedByItself_WithTheReadmesFile_ListsAndResolvesItsContracts()
        {
            // Disposing at the end of the test stops the program. Its Port is what the
            // connection's ServerName is built from.
            using var standIn = new StandInProgram("CQGStandIn", "trader", "secret", Account.ToString(), StandInProgram.Shipped("CQGStandIn", "cqg.example.json"));
            var connection = await Load(serverName: $"ws://127.0.0.1:{standIn.Port}/");

            var symbols = (await connection.FindInstruments(new FindInstrumentsRequest())).Cast<CQGInstrument>().ToList();
            var info = Assert.IsType<CQGInstrument>(await connection.GetInstrumentInfo(new InstrumentRequest { Symbol = "ESZ6" }));

            Assert.Equal(new[] { "ESZ6", "CLF7" }, symbols.Select(x => x.Symbol));
            Assert.Equal(("ES", 0.25, 12.5, "E-mini S&P 500 Dec 26"), (info.InstrumentGroupName, info.TickSize, info.TickValue, info.Description));
        }

        /// <summary>
        /// The server's snapshot of positions, working orders and collateral reaches the account,
        /// each matched to the connection's local instruments.
        /// </summary>
        [Fact]
        public async Task SubscribeToOrderRouting_SnapshotOrdersAndPositions_ReachTheAccountMatchedToLocalInstruments()
        {
            // Two lots on contract 1: 2 at 5000 and 1 at 5003. (2×5000 + 1×5003) / 3 = 15003 / 3 =
            // 5001.
            _server.AddPosition(Account, 1, 2, 5000);
            _server.AddPosition(Account, 1, 1, 5003);
            var orderId = _server.AddWorkingOrder(Account, 2, Side.SIDE_SELL, GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_LMT, 4, limitPrice: 75.13);
            _server.SetCollateral(Account, "USD", 12000, 88000, 100000);

            var connection = await Load();
            var account = Session.Instance.GetAccount(connection);
            // Both lists are polled together, because positions and orders come in separate
            // updates.
            Assert.True(await WaitUntil(() => account.GetPositionsSnapshot().Count == 1 && account.GetOrdersSnapshot().Count == 1));

            // Lots of 2 at 5000 and 1 at 5003 are one long position of 3 at 5001.
            var position = account.GetPositionsSnapshot().Single();
            Assert.Equal(("ES", MarketPosition.Long, 3.0, 5001.0), (position.Instrument.LocalSymbol, position.MarketPosition, position.Quantity, position.AverageEntryPrice));
            // The position's instrument is the local ES row Load stored for this connection, not
            // one made from the contract.
            Assert.Equal(connection.Id, position.Instrument.ConnectionId);

            var order = account.GetOrdersSnapshot().Single();
            Assert.Equal(("CL", OrderAction.Sell, OrderType.Limit, OrderState.Working), (order.Instrument.LocalSymbol, order.OrderAction, order.OrderType, order.OrderState));
            Assert.Equal((4.0, orderId), (order.Quantity, order.Sid));
            // Compared to 6 decimal places, since 75.13 travels as a scaled price and need not
            // come back bit for bit.
            Assert.Equal(75.13, order.LimitPrice, 6);

            // The collateral's purchasing power and the summary's current balance are the account's figures.
            Assert.True(await WaitUntil(() => account.StartingCapital == 100000));
            // The test expects 88000, the middle SetCollateral figure, as both the available
            // balance and the buying power.
            Assert.Equal(((double?)88000, 88000.0, "USD"), (account.ExternalAvailableBalance, account.BuyingPower, account.ExternalAccountCurrency));
        }

        /// <summary>
        /// Contract 3 (EURUSD) and contract 4 (GCG6) have no local instrument for this connection.
        /// </summary>
        [Fact]
        public async Task SubscribeToOrderRouting_ContractWithoutLocalInstrument_IsLoggedAndLeftOut()
        {
            // The position on contract 3 gives the "native instrument EURUSD" line, which names
            // the connection.
            _server.AddPosition(Account, 3, 10000, 1.1);
            _server.AddWorkingOrder(Account, 4, Side.SIDE_BUY, GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_LMT, 1, limitPrice: 2400.5);

            var connection = await Load();
            var logged = await WaitUntil(() => LogController.SnapshotLogLines().Any(x => x.Contains("Instrument for CQG symbol GC not found!")) &&
                                               LogController.SnapshotLogLines().Any(x => x.Contains($"Can`t find native instrument EURUSD for connection {connection.Name}")));
            // The order on contract 4 gives the "symbol GC" line, which names the group. Neither
            // entry reaches the account, as the empty orders snapshot shows.
            Assert.True(logged);
            Assert.Empty(Session.Instance.GetAccount(connection).GetOrdersSnapshot());
        }

        [Fact]
        public async Task SubscribeToOrderRouting_PositionAndOrderOnOneContract_ReachTheAccountAtEachConnect()
        {
            // The order and the position at the snapshot ask for the same contract at once, from a
            // client with empty caches at each connect.
            _server.AddPosition(Account, 1, 2, 5000);
            // Same contract as the position, so both lookups for contract 1 are in flight together
            // on a fresh client.
            _server.AddWorkingOrder(Account, 1, Side.SIDE_SELL, GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_LMT, 2, limitPrice: 5010);
            var connection = await Load();
            var account = Session.Instance.GetAccount(connection);
            Assert.True(await WaitUntil(() => account.GetPositionsSnapshot().Count == 1 && account.GetOrdersSnapshot().Count == 1));

            // Connections > Disconnect; a lot of 1 at 5003 is bought meanwhile; Connect: the
            // position is 3 at 5001.
            await connection.DisconnectAsync();
            // Added while disconnected, so only the reconnect's new snapshot can carry it: 2 at
            // 5000 and 1 at 5003 make 3 at 5001.
            _server.AddPosition(Account, 1, 1, 5003);
            await connection.ConnectAsync();

            // SingleOrDefault with ?. lets the poll read an empty list during the reconnect
            // without throwing.
            Assert.True(await WaitUntil(() => account.GetPositionsSnapshot().SingleOrDefault()?.Quantity == 3));
            var position = account.GetPositionsSnapshot().Single();
            Assert.Equal(("ES", MarketPosition.Long, 5001.0), (position.Instrument.LocalSymbol, position.MarketPosition, position.AverageEntryPrice));
            // The reconnect replaces the working order rather than adding a second copy.
            Assert.Equal("ES", Assert.Single(account.GetOrdersSnapshot()).Instrument.LocalSymbol);
        }

        [Fact]
        public async Task Orders_PlaceChangeCancel_TheServerHoldsTheOrderAsSentAndTheAccountFollows()
        {
            var connection = await Load();
            var account = Session.Instance.GetAccount(connection);
            var es = Local(connection, "ES");
            // Local gives the stored ES row for this connection, which the server knows as
            // contract 1.
            var order = new Order { OrderAction = OrderAction.Buy, OrderType = OrderType.Limit, Quantity = 2, LimitPrice = 5000.25, Instrument = es };

            await account.SubmitPreparedOrderAsync(order, es);
            Assert.True(await WaitUntil(() => order.OrderState == OrderState.Working));
            // The server reads the order for the subscribed account at the sent price: the client's
            // doubled account id and scaled prices are CQG's zigzag (sint32 / sint64) encoding.
            var placed = Assert.Single(_server.GetOrders());
            // ContractId 1 is ESZ5, the contract behind the local ES row.
            Assert.Equal((Account, 1u, Side.SIDE_BUY, 2u, 5000.25), (placed.AccountId, placed.ContractId, placed.Side, placed.Quantity, placed.LimitPrice));
            // The client order id sent is the order's Guid, and the server's OrderId comes back as
            // the order's Sid.
            Assert.Equal((order.Guid, placed.OrderId), (placed.ClOrderId, order.Sid));

            // Quantity 3 at limit 5001.5. The server keeps the change as one order, not two.
            Assert.True(await account.ChangeOrderAsync(order.Guid, 3, 5001.5, null));
            // Sid must differ from the first OrderId: the changed order gets a new id on the
            // server while its ChainOrderId stays.
            Assert.True(await WaitUntil(() => order.LimitPrice == 5001.5 && order.OrderState == OrderState.Working && order.Sid != placed.OrderId));
            var changed = Assert.Single(_server.GetOrders());
            Assert.Equal((3u, 5001.5, placed.ChainOrderId, order.Sid), (changed.Quantity, changed.LimitPrice, changed.ChainOrderId, changed.OrderId));
            Assert.Equal(3.0, order.Quantity);

            Assert.True(await account.CancelOrderAsync(order.Guid));
            Assert.True(await WaitUntil(() => order.OrderState == OrderState.Cancelled));
            // The cancelled order stays in the server's list with status CANCELLED instead of
            // being removed.
            Assert.Equal(CqgOrderStatus.CANCELLED, Assert.Single(_server.GetOrders()).Status);
        }

        [Fact]
        public async Task Orders_PriceOffTheBinaryGrid_IsSentAtThatPrice()
        {
            var connection = await Load();
            var cl = Local(connection, "CL");
            // 75.13 / 0.01 is 7512.999... in binary floating point.
            var order = new Order { OrderAction = OrderAction.Sell, OrderType = OrderType.Limit, Quantity = 1, LimitPrice = 75.13, Instrument = cl };

            await Session.Instance.GetAccount(connection).SubmitPreparedOrderAsync(order, cl);

            // The server's order list is polled directly, because the assert is about the price
            // the server received.
            Assert.True(await WaitUntil(() => _server.GetOrders().Count == 1));
            Assert.Equal(75.13, _server.GetOrders().Single().LimitPrice, 6);
        }

        [Fact]
        public async Task Orders_MarketOrderFills_PositionUpdateReachesTheAccount_RejectIsLogged()
        {
            _server.AddPosition(Account, 1, 1, 5000);
            // The market order fills at this last price. 1 at 5000 plus 1 at 5010 averages (5000 +
            // 5010) / 2 = 5005.
            _server.SetLastPrice(1, 5010);
            var connection = await Load();
            var account = Session.Instance.GetAccount(connection);
            Assert.True(await WaitUntil(() => account.GetPositionsSnapshot().Count == 1));
            var es = Local(connection, "ES");

            var market = new Order { OrderAction = OrderAction.Buy, OrderType = OrderType.Market, Quantity = 1, Instrument = es };
            await account.SubmitPreparedOrderAsync(market, es);

            Assert.True(await WaitUntil(() => market.OrderState == OrderState.Filled && account.GetPositionsSnapshot().Single().Quantity == 2));
            Assert.Equal(5010, market.FillPrice);
            Assert.Equal(5005, account.GetPositionsSnapshot().Single().AverageEntryPrice);
            // The server's own net position agrees with the account's: 1 + 1 = 2.
            Assert.Equal(2, _server.NetPosition(Account, 1));

            // A stop order without a stop price: the server rejects the request, the client logs it.
            var stop = new Order { OrderAction = OrderAction.Sell, OrderType = OrderType.StopMarket, Quantity = 1, Instrument = es };
            await account.SubmitPreparedOrderAsync(stop, es);
            Assert.True(await WaitUntil(() => LogController.SnapshotLogLines().Any(x => x.Contains("Order rejected: A stop price is required for STP and STL orders."))));
            // Only the filled market order is on the server: the rejected stop never became an
            // order there.
            Assert.Single(_server.GetOrders());
        }

        // Messages of CQG's protocol that the client's socket carries, written and read back as
        // protobuf frames.

        [Fact]
        public void ApproveOrder_Rejection_IsWrittenWithItsAction()
        {
            // Serializer.DeepClone writes the message as protobuf and reads it back, so each field
            // must survive its wire encoding.
            var sent = new CqgRequests.ApproveOrder { OrderId = "O-7", AccountId = Account, Action = CqgRequests.Enums.Action.APPROVE_ORDER_ACTION_REJECT, WhenUtcTimestamp = new DateTime(2026, 3, 2, 14, 30, 0, DateTimeKind.Utc) };

            var read = Serializer.DeepClone(sent);

            Assert.Equal(("O-7", Account, CqgRequests.Enums.Action.APPROVE_ORDER_ACTION_REJECT, sent.WhenUtcTimestamp), (read.OrderId, read.AccountId, read.Action, read.WhenUtcTimestamp));
        }

        [Fact]
        public void Order_CrossOrderParameters_AreWrittenWithTheOrder()
        {
            // Two sides of one cross, on two accounts and opposite sides.
            var cross = new CqgRequests.CrossOrderParameters
            {
                SideAllocations = new List<CqgRequests.SideAllocation>
                {
                    new CqgRequests.SideAllocation { SideId = 1, AccountId = Account, Qty = 2, Side = Side.SIDE_BUY },
                    new CqgRequests.SideAllocation { SideId = 2, AccountId = Account + 1, Qty = 2, Side = Side.SIDE_SELL }
                },
                Price = 5000.25,
                TransactionId = "X-1"
            };

            var read = Serializer.DeepClone(new CqgRequests.Order { AccountId = Account, ContractId = 1, ClOrderId = "C-1", OrderType = CqgRequests.Enums.OrderType.ORDER_TYPE_CROSS, CrossOrderParameters = cross }).CrossOrderParameters;

            Assert.Equal((5000.25, "X-1"), (read.Price, read.TransactionId));
            // The order of the allocations is kept, and each keeps its own account and side.
            Assert.Equal(new[] { (Account, Side.SIDE_BUY), (Account + 1, Side.SIDE_SELL) }, read.SideAllocations.Select(x => (x.AccountId, x.Side)));
        }

        [Fact]
        public void SideAllocation_Quantity_IsWrittenAsTheProtocolsDecimal()
        {
            // The frame is written to a stream and rewound, then read as a different contract, so
            // the field is checked as another reader would decode it.
            using var wire = new MemoryStream();
            Serializer.Serialize(wire, new CqgRequests.SideAllocation { SideId = 1, AccountId = Account, Qty = 2.5m, Side = Side.SIDE_BUY });
            wire.Position = 0;

            // The server reads field 4 as the protocol's Decimal message, the one Order.Qty is.
            Assert.Equal(2.5m, (decimal)Serializer.Deserialize<SideAllocationQuantity>(wire).Qty);
        }

        [Fact]
        public void NewCompoundOrder_CompoundOrderAndPartialFillsHandling_AreWritten()
        {
            // One cancels the other: two working orders, used by their ids.
            var sent = new CqgRequests.NewCompoundOrder
            {
                CompoundOrder = new CqgRequests.CompoundOrder
                {
                    Type = CompoundOrderType.TYPE_OCO,
                    ClCompoundId = "B-1",
                    CompoundOrderEntries = new List<CqgRequests.CompoundOrderEntry>
                    {
                        new CqgRequests.CompoundOrderEntry { UseOrder = new CqgRequests.UseOrder { OrderId = "101", AccountId = Account } },
                        new CqgRequests.CompoundOrderEntry { UseOrder = new CqgRequests.UseOrder { OrderId = "102", AccountId = Account } }
                    }
                },
                PartialFillsHandling = true
            };

            // Round trip of a compound order whose entries refer to existing orders by id.
            var read = Serializer.DeepClone(sent);

            Assert.Equal((CompoundOrderType.TYPE_OCO, "B-1", true), (read.CompoundOrder?.Type, read.CompoundOrder?.ClCompoundId, read.PartialFillsHandling));
            // The ! is safe because the previous assert already required CompoundOrder to be
            // present.
            Assert.Equal(new[] { "101", "102" }, read.CompoundOrder!.CompoundOrderEntries.Select(x => x.UseOrder.OrderId));
        }

        [Fact]
        public void ContractMetadata_TickSizesByPrice_KeepsEveryTier()
        {
            // An option ticking 0.05 below 3.00 and 0.10 from there up.
            var sent = Contract(5, "ESH6C6000", "ES", 0.05, "OCAFPS", "ES Mar 26 Call 6000");
            // Tiers as the BoundaryPrice they start at: 0.05 from 0, and 0.1 from 3.
            sent.TickSizesByPrice = new List<TickSizeByPrice>
            {
                new TickSizeByPrice { TickSize = 0.05, TickValue = 2.5, BoundaryPrice = 0 },
                new TickSizeByPrice { TickSize = 0.1, TickValue = 5, BoundaryPrice = 3 }
            };

            var read = Serializer.DeepClone(sent);

            // Both tiers come back in order, with boundaries 0 and 3.
            Assert.Equal(new[] { (0.05, 0.0), (0.1, 3.0) }, read.TickSizesByPrice.Select(x => (x.TickSize, x.BoundaryPrice)));
        }

        [Fact]
        public async Task InstrumentManager_FoundSymbolBecomesPlatformInstrumentWithResolvedDetails()
        {
            var connection = await Load();

            // As Instruments... makes it, on a database with no saved layout for its list.
            var manager = Assert.IsType<CQGInstrumentManager>(connection.CreateInstrumentManager());
            // These are the defaults on a database with no saved column layout: Symbol first, the
            // All type, and four type choices.
            Assert.Equal("Symbol", manager.InstrumentColumnCustomization.Columns[0].Name);
            Assert.Equal("All", manager.SelectedType);
            Assert.Equal(new[] { "All", "Future", "Option", "Stock" }, manager.TypesItems);

            // The found instruments come from the server, so the conversion below starts from real
            // lookup results.
            var found = (await connection.FindInstruments(new FindInstrumentsRequest())).Cast<CQGInstrument>().ToList();
            var future = await Convert(manager, connection, found.Single(x => x.Symbol == "ESZ5"));
            // Type is stored upper case as FUTURE, unlike the client's Future, and DpId is the
            // contract id.
            Assert.Equal(("1", "ESZ5", "ES", "FUTURE"), (future.DpId, future.Symbol, future.LocalSymbol, future.Type));
            Assert.Equal(("USD", "XCME", "0.25", "E-mini S&P 500 Dec 25"), (future.Currency, future.Exchanges, future.PriceIncrements, future.Description));
            // The new instrument belongs to the connection that found it.
            Assert.Equal(connection.Id, future.ConnectionId);
            // The stored provider data keeps the provider-specific fields, not the Main ones.
            Assert.Contains("<TickValue>12.5</TickValue>", future.ProviderData);
            Assert.Contains("<InstrumentGroupName>ES</InstrumentGroupName>", future.ProviderData);
            // Symbol is kept on the Instrument itself, so the provider data leaves it out.
            Assert.DoesNotContain("<Symbol>", future.ProviderData);

            // A type the table does not name passes through unchanged.
            Assert.Equal("Spots", (await Convert(manager, connection, found.Single(x => x.Symbol == "EURUSD"))).Type);
        }

        /// <summary>
        /// A CQG Connections row with its options and the ES and CL instruments stored for it (their
        /// LocalSymbol is the contract's instrument group), loaded by the session as at start-up,
        /// which connects it; this waits for the outcome (when connected, also for its account, which
        /// the connection makes just after IsConnected is set).
        /// </summary>
        private async Task<CQG> Load(string connectionType = "Paper", string password = "secret", string? serverName = null)
        {
            // The row name is unique per call, so the log line Load waits for cannot come from
            // another test's connection.
            var session = Session.Instance;
            var row = new Connection { Name = "CQG " + Guid.NewGuid().ToString("N") };
            using (var context = session.DbContextFactory.GetContext())
            {
                row.DataProviderId = context.DataProviders.Single(x => x.Code == "CQG").Id;
                row.Options = new List<ConnectionOption>
                {
                    new ConnectionOption { Name = "UserName", Value = "trader" },
                    new ConnectionOption { Name = "Password", Value = password },
                    new ConnectionOption { Name = "ConnectionType", Value = connectionType },
                    new ConnectionOption { Name = "ServerName", Value = serverName ?? _server.BaseAddress.ToString() },
                    new ConnectionOption { Name = "AutoConnect", Value = "True" }
                };
                // Saving first gives the row its Id, which the instrument rows below need as their
                // ConnectionId.
                context.Connections.Add(row);
                context.SaveChanges();
                context.Instruments.AddRange(
                    new Instrument { ConnectionId = row.Id, Symbol = "ESZ5", LocalSymbol = "ES", DpId = "1", Type = "FUTURE", Currency = "USD", PriceIncrements = "0.25" },
                    new Instrument { ConnectionId = row.Id, Symbol = "CLF6", LocalSymbol = "CL", DpId = "2", Type = "FUTURE", Currency = "USD", PriceIncrements = "0.01" });
                context.SaveChanges();
            }

            _rows.Add(row.Id);
            // The session loads the configured rows from the database. The new row has AutoConnect
            // set to True, so loading it starts the connection.
            session.LoadConfiguredConnections();
            var connection = Assert.IsType<CQG>(session.GetConnection(row.Id));
            _connections.Add(connection);
            // Ends on either outcome: connected with an account, or the row's own disconnected log
            // line. A refused connection returns here without failing.
            Assert.True(await WaitUntil(() => connection.IsConnected && session.GetAccount(connection) != null ||
                                              LogController.SnapshotLogLines().Any(x => x.Contains(row.Name + ": connecting -> disconnected"))));
            return connection;
        }

        /// <summary>
        /// Single throws unless exactly one row matches. Load stores one ES and one CL per
        /// connection.
        /// </summary>
        private static Instrument Local(CQG connection, string localSymbol)
        {
            using var context = Session.Instance.DbContextFactory.GetContext();
            return context.Instruments.Single(x => x.ConnectionId == connection.Id && x.LocalSymbol == localSymbol);
        }

        /// <summary>
        /// scale is used as both CorrectPriceScale and TickSize. Only group decides TickValue and
        /// Mic: ES gets 12.5 and XCME, any other group gets 10 and XNYM.
        /// </summary>
        private static ContractMetadata Contract(uint id, string symbol, string group, double scale, string cfi, string description)
        {
            return new ContractMetadata
            {
                ContractId = id, ContractSymbol = symbol, InstrumentGroupName = group, CorrectPriceScale = scale, TickSize = scale,
                TickValue = group == "ES" ? 12.5 : 10, CFICode = cfi, Description = description, Title = symbol, Currency = "USD",
                Mic = group == "ES" ? "XCME" : "XNYM"
            };
        }

        /// <summary>
        /// ProviderInstrumentToInstrument is what the manager's add commands run for a found
        /// instrument. It waits on the detail lookup, so it runs off the test's thread.
        /// </summary>
        private static Task<Instrument> Convert(CQGInstrumentManager manager, CQG connection, CQGInstrument found)
        {
            // The method is non-public, so reflection reaches it. Renaming it makes GetMethod
            // return null, and this helper then fails when it is called.
            var method = typeof(CQGInstrumentManager).GetMethod("ProviderInstrumentToInstrument", BindingFlags.Instance | BindingFlags.NonPublic)!;
            // Invoke wraps any exception the method throws in a TargetInvocationException, which
            // the awaiting test sees.
            return Task.Run(() => (Instrument)method.Invoke(manager, new object[] { new CQGInstrumentViewModel(found, connection) })!);
        }

        /// <summary>
        /// Field 4 of a side allocation as the server reads it: the protocol's Decimal message.
        /// </summary>
        [ProtoContract]
        public sealed class SideAllocationQuantity
        {
            /// <summary>
            /// Declared as field 4 to match SideAllocation's Qty. It starts as a new instance, so
            /// Qty is never null.
            /// </summary>
            [ProtoMember(4)]
            public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal Qty { get; set; } = new();
        }

        /// <summary>
        /// Polls from the test while the client updates state asynchronously, and returns the
        /// result so callers can Assert.True it.
        /// </summary>
        private static async Task<bool> WaitUntil(Func<bool> condition)
        {
            // At most 500 checks 20 ms apart, about 10 s in total, and it stops at the first true
            // check.
            for (var i = 0; i < 500 && !condition(); i++)
                await Task.Delay(20);

            // Checked once more after the last delay, so a condition that turned true during that
            // final wait still counts.
            return condition();
        }
    }
}
