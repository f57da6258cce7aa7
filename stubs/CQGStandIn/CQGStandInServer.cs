// Stand-in for CQG's WebAPI server: one WebSocket carrying protobuf ClientMsg frames in and ServerMsg
// frames out, written from what CQGClient sends and reads and using the message classes that
// GalteVan.Core ships. It keeps in memory the users it is given (with their accounts), contracts,
// last prices, the orders it accepted, open positions and collateral, and answers from them:
// logon -> logon result (user name and password checked); symbol list -> the symbols of its
// contracts, in reports of SymbolsPerReport; symbol resolution and contract metadata -> the
// contract's metadata, or NOT_FOUND; trade subscription -> its status, the order, position,
// collateral and account-summary snapshots of the subscribed accounts and the snapshot completion;
// new / modify / cancel order -> order statuses pushed to every subscription of the account (a
// market order fills at the contract's last price and moves the position, which is pushed too),
// or an OrderRequestReject saying why; logoff -> logged off, then the socket is closed.
// CQG's protocol declares account ids, position ids and scaled prices as sint32 / sint64 (zigzag
// encoded on the wire), while the shipped classes map those fields as plain int / long, so the
// stand-in zigzag-encodes and -decodes them itself, as a CQG server's protobuf runtime does. Prices
// it holds are correct prices: scaled price times the contract's CorrectPriceScale.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.InformationRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Logon;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ProtoBuf;
using CqgOrder = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Order;
using CqgOrderStatus = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.OrderStatus;
using CqgTransactionStatus = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.TransactionStatus;
using InformationStatus = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server.StatusCode;
using OrderStatusCode = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus;
using SubscriptionStatus = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting.StatusCode;
using TransactionStatusCode = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.TransactionStatus;
using WebSocketState = System.Net.WebSockets.WebSocketState;

namespace CQGStandIn;

/// <summary>
/// An order as the stand-in holds it: the account and contract, the server's current order id and
/// the chain's first one, the last accepted client order id, and correct prices.
/// </summary>
public sealed record CQGStandInOrder(
    int AccountId,
    uint ContractId,
    string OrderId,
    string ChainOrderId,
    string ClOrderId,
    Side Side,
    OrderType OrderType,
    uint Quantity,
    double LimitPrice,
    double StopPrice,
    OrderStatusCode Status,
    uint FilledQuantity,
    double AverageFillPrice);

public sealed class CQGStandInServer : IAsyncDisposable
{
    private sealed record User(uint Id, string Password, HashSet<int> Accounts);

    private sealed record Collateral(string Currency, double TotalMargin, double PurchasingPower, double CurrentBalance);

    private sealed class Lot
    {
        public int Id;
        public uint Quantity;
        public double Price;
        public bool IsShort;
        public DateTime TradeUtc;
    }

    private sealed class HeldOrder
    {
        public int AccountId;
        public uint ContractId;
        public string OrderId = "";
        public string ChainOrderId = "";
        public string ClOrderId = "";
        public Side Side;
        public OrderType OrderType;
        public Duration Duration;
        public uint Quantity;
        public double LimitPrice;
        public double StopPrice;
        public OrderStatusCode Status;
        public uint FilledQuantity;
        public double AverageFillPrice;
        public DateTime WhenUtc;
        public DateTime SubmissionUtc;
        public DateTime? FillUtc;
        public DateTime? CancelUtc;
        public readonly List<CqgTransactionStatus> Transactions = new();
    }

    private sealed class Subscription
    {
        public uint Id;
        public HashSet<SubscriptionScope> Scopes = new();
        public HashSet<int> Accounts = new();
    }

    private sealed class Session
    {
        public WebSocket Socket = null!;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public string? User;
        public readonly List<Subscription> Subscriptions = new();
    }

    private readonly object _sync = new();
    private readonly Dictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly SortedDictionary<uint, ContractMetadata> _contracts = new();
    private readonly Dictionary<uint, double> _lastPrices = new();
    private readonly Dictionary<int, Collateral> _collateral = new();
    private readonly Dictionary<(int Account, uint Contract), List<Lot>> _positions = new();
    private readonly List<HeldOrder> _orders = new();
    private readonly ConcurrentDictionary<Guid, Session> _sessions = new();
    private long _nextOrderId = 1000;
    private long _nextTransactionId = 1;
    private int _nextLotId = 1;
    private WebApplication _app = null!;

    /// <summary>The WebSocket address (ws://127.0.0.1:port/), the CQG connection's ServerName.</summary>
    public Uri BaseAddress { get; private set; } = null!;

    /// <summary>How many symbols one symbol-list report carries; longer lists go in several.</summary>
    public int SymbolsPerReport { get; set; } = 100;

    public static async Task<CQGStandInServer> StartAsync(int port = 0)
    {
        var server = new CQGStandInServer();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/", server.Accept);
        server._app = app;
        await app.StartAsync();

        var address = new Uri(app.Services.GetRequiredService<IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First());
        server.BaseAddress = new UriBuilder(address) { Scheme = "ws" }.Uri;
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var session in _sessions.Values)
        {
            try
            {
                session.Socket.Abort();
            }
            catch (ObjectDisposedException)
            {
                // The session ended while the server was stopping.
            }
        }

        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C, SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    // ---- seeding ----------------------------------------------------------------------------

    /// <summary>A user who may log on, and the trade-routing accounts the user may trade.</summary>
    public void AddUser(string userName, string password, params int[] accountIds)
    {
        lock (_sync) _users[userName] = new User((uint)_users.Count + 1, password, accountIds.ToHashSet());
    }

    /// <summary>
    /// A contract: listed as a symbol named ContractSymbol, resolved by that name, described by
    /// this metadata.
    /// </summary>
    public void AddContract(ContractMetadata contract)
    {
        lock (_sync) _contracts[contract.ContractId] = contract;
    }

    /// <summary>The price market orders on the contract fill at.</summary>
    public void SetLastPrice(uint contractId, double price)
    {
        lock (_sync) _lastPrices[contractId] = price;
    }

    /// <summary>An open position lot of the account in the contract.</summary>
    public void AddPosition(int accountId, uint contractId, uint quantity, double price, bool isShort = false)
    {
        lock (_sync) Lots(accountId, contractId).Add(new Lot { Id = _nextLotId++, Quantity = quantity, Price = price, IsShort = isShort, TradeUtc = DateTime.UtcNow });
    }

    public void SetCollateral(int accountId, string currency, double totalMargin, double purchasingPower, double currentBalance)
    {
        lock (_sync) _collateral[accountId] = new Collateral(currency, totalMargin, purchasingPower, currentBalance);
    }

    /// <summary>A working order placed before anyone connected; returns its order id.</summary>
    public string AddWorkingOrder(int accountId, uint contractId, Side side, OrderType orderType, uint quantity, double limitPrice = 0, double stopPrice = 0)
    {
        lock (_sync)
        {
            var order = new HeldOrder
            {
                AccountId = accountId, ContractId = contractId, Side = side, OrderType = orderType, Duration = Duration.DURATION_GTC,
                Quantity = quantity, LimitPrice = limitPrice, StopPrice = stopPrice, ClOrderId = Guid.NewGuid().ToString(),
                WhenUtc = DateTime.UtcNow, SubmissionUtc = DateTime.UtcNow, Status = OrderStatusCode.WORKING
            };
            order.OrderId = order.ChainOrderId = (_nextOrderId++).ToString();
            AddTransaction(order, TransactionStatusCode.ACK_PLACE, null);
            _orders.Add(order);
            return order.OrderId;
        }
    }

    // ---- state ------------------------------------------------------------------------------

    public IReadOnlyList<CQGStandInOrder> GetOrders()
    {
        lock (_sync)
        {
            return _orders.Select(x => new CQGStandInOrder(x.AccountId, x.ContractId, x.OrderId, x.ChainOrderId, x.ClOrderId, x.Side, x.OrderType,
                x.Quantity, x.LimitPrice, x.StopPrice, x.Status, x.FilledQuantity, x.AverageFillPrice)).ToList();
        }
    }

    /// <summary>The account's signed position in the contract (long positive, short negative).</summary>
    public long NetPosition(int accountId, uint contractId)
    {
        lock (_sync) return Lots(accountId, contractId).Sum(x => x.IsShort ? -x.Quantity : x.Quantity);
    }

    /// <summary>The users logged on through a socket that is still open.</summary>
    public IReadOnlyList<string> LoggedOnUsers => _sessions.Values.Where(x => x.User != null).Select(x => x.User!).ToList();

    // ---- socket -----------------------------------------------------------------------------

    private async Task Accept(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = 400;
            return;
        }

        var session = new Session { Socket = await http.WebSockets.AcceptWebSocketAsync() };
        var id = Guid.NewGuid();
        _sessions[id] = session;
        try
        {
            var buffer = new byte[16384];
            while (session.Socket.State == WebSocketState.Open)
            {
                using var frame = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await session.Socket.ReceiveAsync(buffer, http.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    frame.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                frame.Position = 0;
                if (!await Handle(session, Serializer.Deserialize<ClientMsg>(frame)))
                    return;
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            _sessions.TryRemove(id, out _);
        }
    }

    /// <summary>Answers one client message; false once the session is over.</summary>
    private async Task<bool> Handle(Session session, ClientMsg message)
    {
        if (message.Logon != null && !await Logon(session, message.Logon))
            return false;

        foreach (var request in message.InformationRequests ?? new())
            await Information(session, request);

        foreach (var subscription in message.TradeSubscriptions ?? new())
            await Subscribe(session, subscription);

        foreach (var request in message.OrderRequests ?? new())
            await HandleOrder(session, request);

        if (message.Logoff != null)
        {
            await Send(session, new ServerMsg { LoggedOff = new LoggedOff { LogoffReason = LogoffReason.LOGOFF_REASON_BY_REQUEST, TextMessage = "Logged off." } });
            session.User = null;
            await session.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Logged off", CancellationToken.None);
            return false;
        }

        return true;
    }

    private async Task<bool> Logon(Session session, Logon logon)
    {
        User? user;
        lock (_sync) _users.TryGetValue(logon.UserName ?? "", out user);
        if (user == null || user.Password != logon.Password)
        {
            await Send(session, new ServerMsg { LogonResult = new LogonResult { ResultCode = ResultCode.RESULT_CODE_FAILURE, TextMessage = "Incorrect user name or password." } });
            return true;
        }

        session.User = logon.UserName;
        await Send(session, new ServerMsg
        {
            LogonResult = new LogonResult
            {
                ResultCode = ResultCode.RESULT_CODE_SUCCESS,
                SessionToken = Guid.NewGuid().ToString("N"),
                BaseTime = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
                UserId = user.Id,
                ProtocolVersionMajor = 2
            }
        });
        return true;
    }

    // ---- information ------------------------------------------------------------------------

    private async Task Information(Session session, InformationRequest request)
    {
        if (session.User == null)
        {
            await Send(session, Report(request.Id, InformationStatus.STATUS_CODE_FAILURE, "Not logged on."));
            return;
        }

        if (request.SymbolListRequest != null)
        {
            List<Symbol> symbols;
            lock (_sync)
            {
                symbols = _contracts.Values.Select(x => new Symbol
                {
                    Id = x.ContractId.ToString(), Name = x.ContractSymbol, Description = x.Description, CfiCode = x.CFICode,
                    InstrumentGroupName = x.InstrumentGroupName, MaturityMonthYear = x.MaturityMonthYear
                }).ToList();
            }

            var size = Math.Max(1, SymbolsPerReport);
            for (var start = 0; start == 0 || start < symbols.Count; start += size)
            {
                var report = Report(request.Id, InformationStatus.STATUS_CODE_SUCCESS, null);
                report.InformationReports[0].IsReportComplete = start + size >= symbols.Count;
                report.InformationReports[0].SymbolListReport = new SymbolListReport { Symbols = symbols.Skip(start).Take(size).ToList() };
                await Send(session, report);
            }
        }
        else if (request.SymbolResolutionRequest != null)
        {
            var symbol = request.SymbolResolutionRequest.Symbol;
            ContractMetadata? contract;
            lock (_sync) contract = _contracts.Values.FirstOrDefault(x => string.Equals(x.ContractSymbol, symbol, StringComparison.OrdinalIgnoreCase));
            var report = Report(request.Id, contract == null ? InformationStatus.STATUS_CODE_NOT_FOUND : InformationStatus.STATUS_CODE_SUCCESS,
                contract == null ? $"Symbol {symbol} is not found." : null);
            if (contract != null)
                report.InformationReports[0].SymbolResolutionReport = new SymbolResolutionReport { ContractMetadata = contract };
            await Send(session, report);
        }
        else if (request.ContractMetadataRequest != null)
        {
            var contractId = request.ContractMetadataRequest.ContractId;
            ContractMetadata? contract;
            lock (_sync) _contracts.TryGetValue(contractId, out contract);
            var report = Report(request.Id, contract == null ? InformationStatus.STATUS_CODE_NOT_FOUND : InformationStatus.STATUS_CODE_SUCCESS,
                contract == null ? $"Contract {contractId} is not found." : null);
            if (contract != null)
                report.InformationReports[0].ContractMetadataReport = new ContractMetadataReport { ContractMetadata = contract };
            await Send(session, report);
        }
        else
        {
            await Send(session, Report(request.Id, InformationStatus.STATUS_CODE_INVALID_PARAMS, "Unsupported information request."));
        }
    }

    private static ServerMsg Report(uint id, InformationStatus status, string? text)
    {
        return new ServerMsg
        {
            InformationReports = new List<InformationReport>
            {
                new InformationReport { Id = id, StatusCode = status, TextMessage = text, IsReportComplete = true }
            }
        };
    }

    // ---- trade subscription -----------------------------------------------------------------

    private async Task Subscribe(Session session, TradeSubscription request)
    {
        if (!request.Subscribe)
        {
            lock (_sync) session.Subscriptions.RemoveAll(x => x.Id == request.Id);
            return;
        }

        string? failure = null;
        var subscription = new Subscription { Id = request.Id, Scopes = request.SubscriptionScopes.ToHashSet() };
        lock (_sync)
        {
            var user = session.User == null ? null : _users[session.User];
            if (user == null)
                failure = "Not logged on.";
            else if (subscription.Scopes.Count == 0)
                failure = "No subscription scope is given.";
            else if (request.PublicationType == PublicationType.PUBLICATION_TYPE_ALL_AUTHORIZED)
                subscription.Accounts = user.Accounts.ToHashSet();
            else if (request.PublicationType == PublicationType.PUBLICATION_TYPE_ACCOUNT && user.Accounts.Contains((int)request.AccountId))
                subscription.Accounts.Add((int)request.AccountId);
            else if (request.PublicationType == PublicationType.PUBLICATION_TYPE_ACCOUNT)
                failure = $"Account {request.AccountId} is not authorized.";
            else
                failure = $"Publication type {request.PublicationType} is not supported.";

            if (failure == null)
                session.Subscriptions.Add(subscription);
        }

        await Send(session, new ServerMsg
        {
            TradeSubscriptionStatuses = new List<TradeSubscriptionStatus>
            {
                new TradeSubscriptionStatus
                {
                    Id = request.Id,
                    StatusCode = failure == null ? SubscriptionStatus.STATUS_CODE_SUCCESS : SubscriptionStatus.STATUS_CODE_FAILURE,
                    Details = failure
                }
            }
        });
        if (failure != null)
            return;

        var snapshot = new ServerMsg
        {
            OrderStatuses = new(), PositionStatuses = new(), CollateralStatuses = new(), AccountSummaryStatuses = new()
        };
        var ids = new List<uint> { subscription.Id };
        var scopes = subscription.Scopes;
        lock (_sync)
        {
            foreach (var account in subscription.Accounts.OrderBy(x => x))
            {
                if (scopes.Contains(SubscriptionScope.SUBSCRIPTION_SCOPE_ORDERS))
                    snapshot.OrderStatuses.AddRange(_orders.Where(x => x.AccountId == account).Select(x => Status(x, ids, true)));

                if (scopes.Contains(SubscriptionScope.SUBSCRIPTION_SCOPE_POSITIONS))
                {
                    snapshot.PositionStatuses.AddRange(_positions
                        .Where(x => x.Key.Account == account && x.Value.Any(lot => lot.Quantity > 0))
                        .Select(x => Position(account, x.Key.Contract, x.Value.Where(lot => lot.Quantity > 0), ids, true)));
                }

                if (_collateral.TryGetValue(account, out var collateral))
                {
                    if (scopes.Contains(SubscriptionScope.SUBSCRIPTION_SCOPE_COLLATERAL))
                    {
                        snapshot.CollateralStatuses.Add(new CollateralStatus
                        {
                            SubscriptionIds = ids, IsSnapshot = true, account_id = ToSint32(account), Currency = collateral.Currency,
                            TotalMargin = collateral.TotalMargin, PurchasingPower = collateral.PurchasingPower, StatusUtcTimestamp = DateTime.UtcNow
                        });
                    }

                    if (scopes.Contains(SubscriptionScope.SUBSCRIPTION_SCOPE_ACCOUNT_SUMMARY))
                        snapshot.AccountSummaryStatuses.Add(Summary(account, collateral, request.AccountSummaryParameters?.RequestedFields, ids));
                }
            }
        }

        await Send(session, snapshot);
        await Send(session, new ServerMsg
        {
            TradeSnapshotCompletions = new List<TradeSnapshotCompletion>
            {
                new TradeSnapshotCompletion { SubscriptionId = subscription.Id, SubscriptionScopes = request.SubscriptionScopes }
            }
        });
    }

    /// <summary>
    /// The account summary with the fields asked for, by their field number in the message (6 total
    /// margin, 8 purchasing power, 15 current balance); all three when none is asked for.
    /// </summary>
    private static AccountSummaryStatus Summary(int account, Collateral collateral, List<uint>? fields, List<uint> ids)
    {
        var summary = new AccountSummaryStatus { SubscriptionIds = ids, IsSnapshot = true, AccountId = ToSint32(account), Currency = collateral.Currency };
        foreach (var field in fields is { Count: > 0 } ? fields : new List<uint> { 6, 8, 15 })
        {
            switch (field)
            {
                case 6:
                    summary.TotalMargin = collateral.TotalMargin;
                    break;
                case 8:
                    summary.PurchasingPower = collateral.PurchasingPower;
                    break;
                case 15:
                    summary.CurrentBalance = collateral.CurrentBalance;
                    break;
            }
        }

        return summary;
    }

    // ---- orders -----------------------------------------------------------------------------

    private async Task HandleOrder(Session session, OrderRequest request)
    {
        string? reject;
        HeldOrder? changed = null;
        List<Lot>? moved = null;
        lock (_sync)
        {
            var user = session.User == null ? null : _users[session.User];
            if (user == null)
                reject = "Not logged on.";
            else if (request.NewOrder?.Order != null)
                reject = Place(user, request.NewOrder.Order, out changed, out moved);
            else if (request.ModifyOrder != null)
                reject = Modify(user, request.ModifyOrder, out changed);
            else if (request.CancelOrder != null)
                reject = Cancel(user, request.CancelOrder, out changed);
            else
                reject = "Unsupported order request.";
        }

        if (reject != null)
        {
            await Send(session, new ServerMsg
            {
                OrderRequestRejects = new List<OrderRequestReject> { new OrderRequestReject { RequestId = request.RequestId, RejectCode = 1, TextMessage = reject } }
            });
            return;
        }

        await Push(changed!, moved);
    }

    private string? Place(User user, CqgOrder request, out HeldOrder? placed, out List<Lot>? moved)
    {
        placed = null;
        moved = null;
        var account = FromSint32(request.AccountId);
        if (!user.Accounts.Contains(account))
            return $"Account {account} is not authorized.";
        if (!_contracts.TryGetValue(request.ContractId, out var contract))
            return $"Contract {request.ContractId} is not found.";
        if (request.Side is not (Side.SIDE_BUY or Side.SIDE_SELL))
            return "The order side is not given.";
        if (request.Uint32Qty == 0)
            return "The order quantity must be positive.";
        if (string.IsNullOrWhiteSpace(request.ClOrderId) || _orders.Any(x => x.AccountId == account && x.ClOrderId == request.ClOrderId))
            return $"Client order id '{request.ClOrderId}' is missing or already used.";

        var order = new HeldOrder
        {
            AccountId = account, ContractId = request.ContractId, ClOrderId = request.ClOrderId, Side = request.Side, OrderType = request.OrderType,
            Duration = request.Duration, Quantity = request.Uint32Qty, WhenUtc = request.WhenUtcTimestamp, SubmissionUtc = DateTime.UtcNow,
            LimitPrice = FromSint64(request.ScaledLimitPrice) * contract.CorrectPriceScale,
            StopPrice = FromSint64(request.ScaledStopPrice) * contract.CorrectPriceScale
        };
        var priceProblem = CheckPrices(order);
        if (priceProblem != null)
            return priceProblem;

        double lastPrice = 0;
        if (order.OrderType == OrderType.ORDER_TYPE_MKT && !_lastPrices.TryGetValue(order.ContractId, out lastPrice))
            return $"There is no market for contract {order.ContractId}.";

        order.OrderId = order.ChainOrderId = (_nextOrderId++).ToString();
        order.Status = OrderStatusCode.WORKING;
        AddTransaction(order, TransactionStatusCode.ACK_PLACE, null);
        // Here a market order is acknowledged and filled at once, in full, as one FILL transaction
        // at the price set by SetLastPrice; a real CQG server routes it to the exchange and
        // reports fills later, possibly in parts and at other prices.
        if (order.OrderType == OrderType.ORDER_TYPE_MKT)
        {
            order.Status = OrderStatusCode.FILLED;
            order.FilledQuantity = order.Quantity;
            order.AverageFillPrice = lastPrice;
            order.FillUtc = DateTime.UtcNow;
            AddTransaction(order, TransactionStatusCode.FILL, null, ToSint64((long)Math.Round(lastPrice / contract.CorrectPriceScale)));
            // Only the lots change on a fill. The collateral and account summary seeded by
            // SetCollateral stay as they were and are sent only in subscription snapshots, while a
            // real server updates margin and balance as trades change the account.
            moved = Fill(order.AccountId, order.ContractId, order.Side, order.Quantity, lastPrice);
        }

        _orders.Add(order);
        placed = order;
        return null;
    }

    private string? Modify(User user, ModifyOrder request, out HeldOrder? modified)
    {
        modified = null;
        var order = Working(user, FromSint32(request.AccountId), request.OrderId, request.OrigClOrderId, out var problem);
        if (order == null)
            return problem;
        if (string.IsNullOrWhiteSpace(request.ClOrderId))
            return "The client order id of the modify is missing.";

        var scale = _contracts[order.ContractId].CorrectPriceScale;
        var changed = new HeldOrder
        {
            OrderType = order.OrderType,
            Quantity = request.Uint32Qty > 0 ? request.Uint32Qty : order.Quantity,
            LimitPrice = request.ScaledLimitPrice != 0 ? FromSint64(request.ScaledLimitPrice) * scale : order.LimitPrice,
            StopPrice = request.ScaledStopPrice != 0 ? FromSint64(request.ScaledStopPrice) * scale : order.StopPrice
        };
        var priceProblem = CheckPrices(changed);
        if (priceProblem != null)
            return priceProblem;

        var previous = order.ClOrderId;
        (order.Quantity, order.LimitPrice, order.StopPrice) = (changed.Quantity, changed.LimitPrice, changed.StopPrice);
        order.ClOrderId = request.ClOrderId;
        // The server gives the order a new id on every accepted modify; the chain id stays.
        order.OrderId = (_nextOrderId++).ToString();
        AddTransaction(order, TransactionStatusCode.ACK_MODIFY, previous);
        modified = order;
        return null;
    }

    private string? Cancel(User user, CancelOrder request, out HeldOrder? cancelled)
    {
        cancelled = null;
        var order = Working(user, FromSint32(request.AccountId), request.OrderId, request.OrigClOrderId, out var problem);
        if (order == null)
            return problem;

        var previous = order.ClOrderId;
        order.ClOrderId = string.IsNullOrWhiteSpace(request.ClOrderId) ? order.ClOrderId : request.ClOrderId;
        order.Status = OrderStatusCode.CANCELLED;
        order.CancelUtc = DateTime.UtcNow;
        AddTransaction(order, TransactionStatusCode.ACK_CANCEL, previous);
        cancelled = order;
        return null;
    }

    /// <summary>
    /// The working order a modify or cancel names: by its current order id, in an account of the
    /// user, with the last accepted client order id as its original one.
    /// </summary>
    private HeldOrder? Working(User user, int account, string orderId, string origClOrderId, out string? problem)
    {
        var order = _orders.FirstOrDefault(x => x.OrderId == orderId);
        problem = order == null || !user.Accounts.Contains(order.AccountId) || order.AccountId != account
            ? $"Order {orderId} is not found in account {account}."
            : order.Status != OrderStatusCode.WORKING
                ? $"Order {orderId} is not working ({order.Status})."
                : order.ClOrderId != origClOrderId
                    ? $"Order {orderId}: the original client order id '{origClOrderId}' is not its last one."
                    : null;
        return problem == null ? order : null;
    }

    private static string? CheckPrices(HeldOrder order)
    {
        if (order.OrderType is OrderType.ORDER_TYPE_LMT or OrderType.ORDER_TYPE_STL && order.LimitPrice <= 0)
            return "A limit price is required for LMT and STL orders.";
        if (order.OrderType is OrderType.ORDER_TYPE_STP or OrderType.ORDER_TYPE_STL && order.StopPrice <= 0)
            return "A stop price is required for STP and STL orders.";
        return order.OrderType is OrderType.ORDER_TYPE_MKT or OrderType.ORDER_TYPE_LMT or OrderType.ORDER_TYPE_STP or OrderType.ORDER_TYPE_STL
            ? null
            : $"Order type {order.OrderType} is not supported.";
    }

    private void AddTransaction(HeldOrder order, TransactionStatusCode status, string? origClOrderId, long scaledFillPrice = 0)
    {
        order.Transactions.Add(new CqgTransactionStatus
        {
            Status = status,
            TransId = _nextTransactionId++,
            TransUtcTimestamp = DateTime.UtcNow,
            ClOrderId = order.ClOrderId,
            OrigClOrderId = origClOrderId,
            Uint32FillQty = status == TransactionStatusCode.FILL ? order.FilledQuantity : 0,
            ScaledFillPrice = scaledFillPrice
        });
    }

    /// <summary>
    /// Books a fill on the account's lots in the contract: it closes opposite lots first (oldest
    /// first), and what is left opens a new lot. Returns the lots it changed, closed ones with
    /// quantity 0.
    /// </summary>
    private List<Lot> Fill(int account, uint contract, Side side, uint quantity, double price)
    {
        var lots = Lots(account, contract);
        var changed = new List<Lot>();
        var isShort = side == Side.SIDE_SELL;
        foreach (var lot in lots.Where(x => x.IsShort != isShort && x.Quantity > 0).ToList())
        {
            if (quantity == 0)
                break;
            var closed = Math.Min(quantity, lot.Quantity);
            lot.Quantity -= closed;
            quantity -= closed;
            changed.Add(lot);
        }

        lots.RemoveAll(x => x.Quantity == 0);
        if (quantity > 0)
        {
            var lot = new Lot { Id = _nextLotId++, Quantity = quantity, Price = price, IsShort = isShort, TradeUtc = DateTime.UtcNow };
            lots.Add(lot);
            changed.Add(lot);
        }

        return changed;
    }

    private List<Lot> Lots(int account, uint contract)
    {
        if (!_positions.TryGetValue((account, contract), out var lots))
            _positions[(account, contract)] = lots = new List<Lot>();
        return lots;
    }

    /// <summary>
    /// Sends the order's status (and the lots it moved) to every subscription of its account with
    /// the orders (positions) scope.
    /// </summary>
    private async Task Push(HeldOrder order, List<Lot>? moved)
    {
        var messages = new List<(Session Session, ServerMsg Message)>();
        lock (_sync)
        {
            foreach (var session in _sessions.Values)
            {
                var orders = Ids(session, order.AccountId, SubscriptionScope.SUBSCRIPTION_SCOPE_ORDERS);
                var positions = Ids(session, order.AccountId, SubscriptionScope.SUBSCRIPTION_SCOPE_POSITIONS);
                var message = new ServerMsg();
                if (orders.Count > 0)
                    message.OrderStatuses = new List<CqgOrderStatus> { Status(order, orders, false) };
                if (positions.Count > 0 && moved is { Count: > 0 })
                    message.PositionStatuses = new List<PositionStatus> { Position(order.AccountId, order.ContractId, moved, positions, false) };
                if (message.OrderStatuses != null || message.PositionStatuses != null)
                    messages.Add((session, message));
            }
        }

        foreach (var (session, message) in messages)
            await Send(session, message);
    }

    private static List<uint> Ids(Session session, int account, SubscriptionScope scope)
    {
        return session.Subscriptions.Where(x => x.Accounts.Contains(account) && x.Scopes.Contains(scope)).Select(x => x.Id).ToList();
    }

    private CqgOrderStatus Status(HeldOrder order, List<uint> subscriptionIds, bool snapshot)
    {
        var scale = _contracts.TryGetValue(order.ContractId, out var contract) ? contract.CorrectPriceScale : 1;
        return new CqgOrderStatus
        {
            SubscriptionIds = subscriptionIds,
            IsSnapshot = snapshot,
            Status = order.Status,
            OrderId = order.OrderId,
            ChainOrderId = order.ChainOrderId,
            AccountId = ToSint32(order.AccountId),
            StatusUtcTimestamp = DateTime.UtcNow,
            SubmissionUtcTimestamp = order.SubmissionUtc,
            FillUtcTimestamp = order.FillUtc,
            CancelUtcTimestamp = order.CancelUtc,
            Uint32FillQty = order.FilledQuantity,
            FillCnt = order.FilledQuantity > 0 ? 1u : 0,
            AvgFillPriceCorrect = order.AverageFillPrice,
            ScaledAvgFillPrice = ToSint64((long)Math.Round(order.AverageFillPrice / scale)),
            Uint32RemainingQty = order.Status == OrderStatusCode.WORKING ? order.Quantity - order.FilledQuantity : 0,
            TransactionStatuses = order.Transactions.ToList(),
            Order = new CqgOrder
            {
                AccountId = ToSint32(order.AccountId),
                WhenUtcTimestamp = order.WhenUtc,
                ContractId = order.ContractId,
                ClOrderId = order.ClOrderId,
                OrderType = order.OrderType,
                Duration = order.Duration,
                Side = order.Side,
                Uint32Qty = order.Quantity,
                ScaledLimitPrice = ToSint64((long)Math.Round(order.LimitPrice / scale)),
                ScaledStopPrice = ToSint64((long)Math.Round(order.StopPrice / scale))
            }
        };
    }

    private static PositionStatus Position(int account, uint contract, IEnumerable<Lot> lots, List<uint> subscriptionIds, bool snapshot)
    {
        return new PositionStatus
        {
            SubscriptionIds = subscriptionIds,
            IsSnapshot = snapshot,
            AccountId = (uint)ToSint32(account),
            ContractId = contract,
            OpenPositions = lots.Select(x => new OpenPosition
            {
                Id = ToSint32(x.Id), Uint32Qty = x.Quantity, PriceCorrect = x.Price, IsShort = x.IsShort, TradeUtcTimestamp = x.TradeUtc
            }).ToList()
        };
    }

    private static async Task Send(Session session, ServerMsg message)
    {
        using var stream = new MemoryStream();
        Serializer.Serialize(stream, message);
        await session.SendLock.WaitAsync();
        try
        {
            if (session.Socket.State == WebSocketState.Open)
                await session.Socket.SendAsync(stream.ToArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // The client went away; its session ends with the receive loop.
        }
        finally
        {
            session.SendLock.Release();
        }
    }

    // ---- zigzag (CQG's sint32 / sint64 fields) ----------------------------------------------

    private static int ToSint32(int value) => (value << 1) ^ (value >> 31);

    private static int FromSint32(int raw) => (int)((uint)raw >> 1) ^ -(raw & 1);

    private static long ToSint64(long value) => (value << 1) ^ (value >> 63);

    private static long FromSint64(long raw) => (long)((ulong)raw >> 1) ^ -(raw & 1);
}
