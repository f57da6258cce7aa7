/*
 * Connects to CQG over a WebSocket and logs on. It resolves contracts, then places, modifies and
 * cancels orders, and turns the server's order, position and account updates into the
 * application's Order and Position objects and events. Requests and replies are matched through
 * _results: a request method registers a slot, sends, and blocks on it, while
 * ProcessServerMessage, called with each incoming message, stores and signals the reply. Contract
 * metadata is cached in two maps that are filled together, and order routing, order and position
 * processing and the database instrument lookup all read them. Order and position statuses are
 * posted to the UI synchronization context, and snapshot statuses are held until the server
 * reports the snapshot complete. Connect must succeed first, since it creates the socket and the
 * stores the other methods use.
 */
using System.Globalization;
using System.Net.WebSockets;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.CQG.Models;
using GalteVan.Core.DataProviders.CQG.Models.Request;
using GalteVan.Core.DataProviders.CQG.Models.Response;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.ContractMetadataRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.InformationRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.InformationRequest.SymbolListRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.InformationRequest.SymbolResolutionRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Logoff;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Logon;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;
using GalteVan.Core.DataProviders.CQG.Websockets;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Utility;
using GalteVan.Core.Enums;
using GalteVan.Core.Helpers;
using GalteVan.Core.Market;
using GalteVan.DB.DAL;
using GalteVan.DB.DAL.Repositories.Instruments;
using GalteVan.Model.Model;
using Order = GalteVan.Core.Market.Order;
using SubmitOrderRequest = GalteVan.Core.DataProviders.Common.Request.SubmitOrderRequest;
using Trade = GalteVan.Core.Market.Trade;

namespace GalteVan.Core.DataProviders.CQG;

/// <summary>
/// The history, live-data, instrument-search and connection-test members of IDataProviderClient
/// return null or do nothing. Connection, instrument lookup, trade subscription, order routing and
/// logoff carry the behaviour.
/// </summary>
public class CQGClient : IDataProviderClient
{
    /// <summary>
    /// Sent unchanged as the trade subscription's account, and doubled into an int for new,
    /// modified and cancelled orders.
    /// </summary>
    public uint AccountId { get; set; } = 17650672;
    public const int CONTRACT_ID_BASE = 60000000;
    public const int CONTRACT_DETAILS_ID = 60000001;
    public const int FUNDAMENTALS_ID = 60000002;
    /// <summary>
    /// Collects every symbol from every symbol-list report, across all requests; Connect does not
    /// clear it.
    /// </summary>
    private readonly List<Symbol> _symbolList = [];
    /// <summary>
    /// Maps a contract's InstrumentGroupName to its contract id. Every path here that adds an entry
    /// also adds the same contract to _contractMetadataById, so an id found among these values has
    /// metadata. The order methods look it up by the instrument's LocalSymbol, so LocalSymbol must
    /// hold the group name.
    /// </summary>
    private readonly Dictionary<string, uint> SymbolContracts = [];
    /// <summary>
    /// Lets one EnsureContractMetadata call at a time run its check-and-fetch.
    /// </summary>
    private readonly SemaphoreSlim _initLockSemaphore = new(1, 1);
    private readonly string _password;
    /// <summary>
    /// Captured at construction from the session, with the null-forgiving operator, so the UI
    /// context must already be set. Order and position batches are posted to it, so the stores and
    /// the events are handled on that thread.
    /// </summary>
    private readonly SynchronizationContext _sc;
    private readonly string _userName;
    /// <summary>
    /// These stores are created on each successful logon, so they are null before Connect succeeds
    /// and are replaced on every reconnect.
    /// </summary>
    private Dictionary<uint, ContractMetadata> _contractMetadataById;
    /// <summary>
    /// Keyed by ChainOrderId; statuses that share a chain id update one Order object in place.
    /// </summary>
    private Dictionary<string, Order> _orderCollection;
    /// <summary>
    /// Keyed by contract id: one Position per contract, holding one Trade per open position id.
    /// </summary>
    private Dictionary<uint, Position> _positionCollection;
    /// <summary>
    /// Holds the last request id issued; GetNextRequestId pre-increments it, so ids start at 1.
    /// </summary>
    public uint _requestId;
    /// <summary>
    /// Pairs each reply with its waiting request, by request id, or by reply type for logon and
    /// logoff.
    /// </summary>
    private readonly ResultDictionary _results;
    private DisposableCQGWebSocketClient _cqgWebSocketClient;
    /// <summary>
    /// Identifies the socket inside _cqgWebSocketClient; every SendMessage passes it.
    /// </summary>
    private Guid _webSocketId;
    /// <summary>
    /// Each waiting request puts a new source here. ProcessServerMessage and ProcessException
    /// cancel whichever source the field holds, which ends that wait early.
    /// </summary>
    private CancellationTokenSource _wsCancellationTokenSource;

    /// <summary>
    /// Guard rejects a null configuration, password, user name or connection id before anything is
    /// stored; ServerName is taken without a check.
    /// </summary>
    public CQGClient(ClientConfiguration configuration, bool isTestMode = false)
    {
        Guard.AgainstNull(configuration);
        Guard.AgainstNull(configuration.Password);
        Guard.AgainstNull(configuration.UserName);
        Guard.AgainstNull(configuration.ConnectionId);
        ConnectionId = configuration.ConnectionId;
        ServerName = configuration.ServerName;
        IsTestMode = isTestMode;
        _userName = configuration.UserName;
        _password = configuration.Password;
        _sc = Session.Instance.UiContext!;
        _requestId = 0;
        _results = new ResultDictionary();
    }

    public string Token { get; set; }
    
    public int ConnectionId { get; set; }
    
    public int ClientId { get; set; }

    public TimeSpan TimestampOffset { get; set; }
    public bool IsTestMode { get; set; }
    public string Message { get; set; }
    
    public string ServerName { get; set; }

    public event Action<int, int, string, Exception> Error;
    public EventHandler<IResponse> OrderStatusChanged { get; set; }
    public EventHandler<IResponse> AccountChanged { get; set; }
    public EventHandler<IResponse> PositionChanged { get; set; }
    
    /// <summary>
    /// Hold snapshot statuses until a TradeSnapshotCompletion for their scope arrives; Connect
    /// creates both lists.
    /// </summary>
    private List<PositionStatus> _initPositionsStatuses;
    private List<OrderStatus> _initOrderStatuses;

    /// <summary>
    /// Handles one server message by its populated parts in a fixed order: logon, logoff,
    /// information reports, order rejects, subscription statuses, order and position statuses,
    /// collateral, account summary, then snapshot completions. Exceptions are logged and not
    /// rethrown, so one bad message does not stop the next from being handled.
    /// </summary>
    private void ProcessServerMessage(ServerMsg serverMsg)
    {
        try
        {
            // Logon and logoff replies carry no request id, so they are stored under their type,
            // which is the key Connect and Disconnect wait on.
            if (serverMsg.LogonResult != null)
            {
                _results.SetValue(serverMsg.LogonResult);
                _results.Set<LogonResult>();
            }

            if (serverMsg.LoggedOff != null)
            {
                _results.SetValue(serverMsg.LoggedOff);
                _results.Set<LoggedOff>();
            }

            if (serverMsg.InformationReports != null && serverMsg.InformationReports.Any())
                foreach (var informationReport in serverMsg.InformationReports)
                {
                    var id = informationReport.Id;
                    // A failing report ends the whole message. Message gets the server text, and
                    // the current wait is cancelled so its requester stops at once. The return
                    // then skips the remaining reports and every later part of the message, orders
                    // and positions included.
                    if (informationReport.StatusCode != GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server.StatusCode.STATUS_CODE_SUCCESS)
                    {
                        Message = informationReport.TextMessage;
                        _wsCancellationTokenSource.Cancel();
                        return;
                    }

                    // A symbol list can arrive over several reports with the same id. The first
                    // report creates the result list and later ones append to it. Only the report
                    // flagged complete signals the waiter. Example: reports of 300 and 200 symbols
                    // under id 4, the second flagged complete, give one list of 500.
                    if (informationReport.SymbolListReport != null)
                    {
                        _symbolList.AddRange(informationReport.SymbolListReport.Symbols);
                        if (_results.GetValue(id) is not List<Symbol> symResult)
                        {
                            symResult = new List<Symbol>();
                            _results.SetValue(id, symResult);
                        }

                        symResult.AddRange(informationReport.SymbolListReport.Symbols);
                        if (informationReport.IsReportComplete) _results.Set(id);
                    }
                    else if (informationReport.SymbolResolutionReport != null)
                    {
                        _results.SetValue(id, informationReport.SymbolResolutionReport.ContractMetadata);
                        _results.Set(id);
                    }
                    else if (informationReport.ContractMetadataReport != null)
                    {
                        _results.SetValue(id, informationReport.ContractMetadataReport.ContractMetadata);
                        _results.Set(id);
                    }
                }

            // Rejections only reach the log; no event is raised and no Order changes state here.
            if (serverMsg.OrderRequestRejects != null && serverMsg.OrderRequestRejects.Any())
            {
                foreach (var orderRequestReject in serverMsg.OrderRequestRejects)
                {
                    LogController.Print("Order rejected: " + orderRequestReject.TextMessage, true);
                }
            }

            // SubscribeToOrderRouting waits on this id and reads the status code from the stored
            // object.
            if (serverMsg.TradeSubscriptionStatuses != null && serverMsg.TradeSubscriptionStatuses.Any())
            {
                foreach (var tradeSubStatus in serverMsg.TradeSubscriptionStatuses)
                {
                    _results.SetValue(tradeSubStatus.Id, tradeSubStatus);
                    _results.Set(tradeSubStatus.Id);
                }

            }

            // Snapshot statuses go into the buffer. Live ones are copied into a new list for this
            // message and posted to the UI context, so they are processed later on that thread and
            // this method does not wait for them.
            if (serverMsg.OrderStatuses != null && serverMsg.OrderStatuses.Any())
            {
                List<OrderStatus> ordersForProcess = new();
                foreach (var orderStatus in serverMsg.OrderStatuses)
                {
                    if(orderStatus.IsSnapshot) 
                    {
                        _initOrderStatuses.Add(orderStatus);   
                    }
                    else
                    {
                        ordersForProcess.Add(orderStatus);
                    }
                }
                
                if (ordersForProcess.Any())
                {
                    // The lambda captures this message's own list, so batches from different
                    // messages stay separate.
                    _sc.Post(t => ProcessOrdersAsync(ordersForProcess).FireAndForget(), null);
                }
            }

            if (serverMsg.PositionStatuses != null && serverMsg.PositionStatuses.Any())
            {
                List<PositionStatus> positionsForProcess = new();
                foreach (var positionStatus in serverMsg.PositionStatuses)
                {
                    // Statuses without an OpenPositions list are dropped here, which lets
                    // ProcessPositionsAsync call Any on it without a null check.
                    if (positionStatus.OpenPositions != null)
                    {
                        if(positionStatus.IsSnapshot)
                        {
                            _initPositionsStatuses.Add(positionStatus);   
                        }
                        else
                        {
                            positionsForProcess.Add(positionStatus);
                        }
                    }

                }
                
                if (positionsForProcess.Any())
                {
                    _sc.Post(t => ProcessPositionsAsync(positionsForProcess).FireAndForget(), null);
                }
            }

            // Collateral and the account summary reach the account as they come, snapshot or not:
            // purchasing power is its available balance, the summary's current balance its capital.
            // A summary update carries only the fields that changed, so a zero balance outside the
            // snapshot is read as not sent.
            if (serverMsg.CollateralStatuses != null && serverMsg.CollateralStatuses.Any())
            {
                // Each collateral status raises its own AccountChanged, carrying only the
                // available balance and the currency.
                foreach (var collateral in serverMsg.CollateralStatuses)
                    AccountChanged?.Invoke(this, new AccountChangedResponse { AvailableBalance = collateral.PurchasingPower, ExternalAccountCurrency = collateral.Currency });
            }

            if (serverMsg.AccountSummaryStatuses != null && serverMsg.AccountSummaryStatuses.Any())
            {
                foreach (var summary in serverMsg.AccountSummaryStatuses)
                    AccountChanged?.Invoke(this, new AccountChangedResponse { StartingCapital = summary.IsSnapshot || summary.CurrentBalance != 0 ? summary.CurrentBalance : null, ExternalAccountCurrency = summary.Currency });
            }

            // When the snapshot for a scope completes, the buffered statuses of that scope are
            // processed in one pass, posted to the UI context as live updates are, so on the UI
            // thread the snapshot and the live batches do not touch the stores at the same time.
            if (serverMsg.TradeSnapshotCompletions != null)
            {
                if (serverMsg.TradeSnapshotCompletions.Any())
                {
                    foreach (var snapshot in serverMsg.TradeSnapshotCompletions)
                    {
                        // One completion can list both scopes, and each scope posts its own pass.
                        // The buffered lists themselves are passed, not copies of them.
                        if (snapshot.SubscriptionScopes.Contains(SubscriptionScope.SUBSCRIPTION_SCOPE_POSITIONS))
                        {
                            _sc.Post(t => ProcessPositionsAsync(_initPositionsStatuses).FireAndForget(), null);
                        }

                        if (snapshot.SubscriptionScopes.Contains(SubscriptionScope.SUBSCRIPTION_SCOPE_ORDERS))
                        {
                            _sc.Post(t => ProcessOrdersAsync(_initOrderStatuses).FireAndForget(), null);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            LogController.Print("Error in ProcessServerMessage: " + e.Message, true);
        }
    }

    
    /// <summary>
    /// Turns order statuses into Order objects. For each status it resolves the contract's
    /// metadata, finds the database instrument, creates or updates the Order under its
    /// ChainOrderId, and raises OrderStatusChanged. It runs on the UI context. Any exception, an
    /// unparsable OrderId included, is logged and ends the batch, so later statuses in the list are
    /// not applied.
    /// </summary>
    private async Task ProcessOrdersAsync(List<OrderStatus> orderStatuses)
    {
        try
        {
            foreach (var orderStatus in orderStatuses)
            {
                var contractId = orderStatus.Order.ContractId;
                // Fetches the metadata over the socket when the contract id is not cached yet. The
                // wait inside runs on a pool thread, so the UI thread is not blocked while the
                // reply is pending.
                await EnsureContractMetadata(contractId);
            
                var lastOrderStatus = orderStatus.TransactionStatuses.LastOrDefault();
                
                long numId, numOrigId;
                
                // Prices cannot be scaled without metadata, and this return ends the whole batch,
                // not just this status.
                if (!_contractMetadataById.TryGetValue(contractId, out var contractMetaData) )
                {
                    LogController.Print($"Contract metadata not found for contract ID {contractId}", true);
                    return;
                }
                
                // OrderId must parse as a number; otherwise the throw below is caught and the rest
                // of the batch is dropped.
                if (long.TryParse(orderStatus.OrderId, NumberStyles.Any, CultureInfo.InvariantCulture, out numId))
                {
                    var nativeContractInstrument = await GetNativeInstrument(orderStatus.Order.ContractId);
                    if (nativeContractInstrument is not null)
                    {
                        Order? hOrd;
                        // An existing chain is updated in place. Guid keeps the first client order
                        // id, while RealGuid follows the latest one, which ChangeOrder and
                        // CancelOrder send as OrigClOrderId.
                        if (_orderCollection.TryGetValue(orderStatus.ChainOrderId, out hOrd))
                        {
                            hOrd.Sid = orderStatus.OrderId;
                            hOrd.RealGuid = orderStatus.Order.ClOrderId;
                            // Prices are scaled back by multiplying by CorrectPriceScale and
                            // halving, the inverse of SubmitOrder. Example: ScaledLimitPrice 8000
                            // with CorrectPriceScale 0.25 gives 8000 * 0.25 / 2 = 1000.
                            hOrd.LimitPrice = orderStatus.Order.ScaledLimitPrice * contractMetaData.CorrectPriceScale / 2;
                            hOrd.StopPrice = orderStatus.Order.ScaledStopPrice * contractMetaData.CorrectPriceScale / 2;
                            hOrd.OrderFillDate = orderStatus.FillUtcTimestamp;
                            hOrd.FillPrice = orderStatus.AvgFillPriceCorrect;
                            hOrd.OrderState = CQGOrderStatusToNative(orderStatus.Status);
                            // A filled order shows its filled quantity, and every other state,
                            // Working included, shows the remaining quantity. Example: 5 ordered,
                            // 2 filled and still working gives 3.
                            if (hOrd.OrderState == OrderState.Filled)
                            {
                                hOrd.Quantity = (int)orderStatus.Uint32FillQty;
                            }
                            else
                            {
                                if (hOrd.OrderState == OrderState.Working)
                                {
                                    hOrd.Quantity = (int)orderStatus.Uint32RemainingQty;
                                }
                                else
                                {
                                    hOrd.Quantity = (int)orderStatus.Uint32RemainingQty;
                                }
                            }
                        }
                        else
                        {
                            // A new chain is added only if ChainOrderId parses as a number, which
                            // becomes the Order's Id. Otherwise hOrd stays null from the failed
                            // TryGetValue and no event is raised.
                            if (long.TryParse(orderStatus.ChainOrderId, out numOrigId))
                            {
                                hOrd = new Order
                                {
                                    Id = numOrigId,
                                    Sid = orderStatus.OrderId,
                                    Guid = orderStatus.Order.ClOrderId,
                                    RealGuid = orderStatus.Order.ClOrderId,
                                    OrderState = CQGOrderStatusToNative(orderStatus.Status),
                                    LimitPrice = orderStatus.Order.ScaledLimitPrice * contractMetaData.CorrectPriceScale / 2,
                                    StopPrice = orderStatus.Order.ScaledStopPrice * contractMetaData.CorrectPriceScale / 2,
                                    OrderType = CQGOrderTypeToNative(orderStatus.Order.OrderType),
                                    OrderAction = CQGOrderActionToNative(orderStatus.Order.Side),
                                    OrderInitDate = orderStatus.Order.WhenUtcTimestamp,
                                    OrderFillDate = orderStatus.FillUtcTimestamp,
                                    FillPrice = orderStatus.AvgFillPriceCorrect,
                                    Instrument = nativeContractInstrument
                                };

                                // Same quantity rule as for an existing order.
                                if (hOrd.OrderState == OrderState.Filled)
                                {
                                    hOrd.Quantity = (int)orderStatus.Uint32FillQty;
                                }
                                else
                                {
                                    if (hOrd.OrderState == OrderState.Working)
                                    {
                                        hOrd.Quantity = (int)orderStatus.Uint32RemainingQty;
                                    }
                                    else
                                    {
                                        hOrd.Quantity = (int)orderStatus.Uint32RemainingQty;
                                    }
                                }

                                _orderCollection.Add(orderStatus.ChainOrderId, hOrd);
                            }
                        }
                        // Subscribers receive the stored Order itself, which later statuses keep
                        // changing.
                        if (hOrd != null)
                            OrderStatusChanged?.Invoke(this, new OrderStatusChangedResponse{Order = hOrd});
                    }
                    else
                    {
                        // Reached when the database has no instrument for this connection whose
                        // LocalSymbol equals the contract's group name.
                        if (_contractMetadataById.TryGetValue(contractId, out var contractMetadata))
                        {
                            LogController.Print(
                                $"Order {orderStatus.OrderId} can`t proceed. Instrument for CQG symbol {contractMetadata.InstrumentGroupName} not found!",
                                true);
                        }
                        else
                        {
                            LogController.Print(
                                $"Order {orderStatus.OrderId} can`t proceed. Symbol for contract id {contractId} not found!",
                                true);
                        }
                    }
                }
                else
                {
                    throw new Exception("Can`t parse id");
                }
            }
        }
        catch (Exception e)
        {
            LogController.Print("Error in ProcessOrders: " + e.Message, true);
        }
    }

    /// <summary>
    /// Folds position statuses into one Position per contract. Each open position id maps to a
    /// Trade, which is added, updated, or removed when its quantity is zero. The totals are then
    /// recomputed and PositionChanged is raised. It runs on the UI context, and an exception is
    /// logged and ends the batch.
    /// </summary>
    private async Task ProcessPositionsAsync(List<PositionStatus> positionStatuses)
    {
        try
        {
            foreach (var positionStatus in positionStatuses)
            {
                var contractId = positionStatus.ContractId;
                await EnsureContractMetadata(contractId);

                // Contracts whose metadata cannot be obtained are skipped, and the loop moves on
                // to the next status. A contract the orders path cached first is not skipped.
                if (!SymbolContracts.ContainsValue(contractId)) continue;

                // A status whose OpenPositions list is empty changes nothing and raises no event.
                if (positionStatus.OpenPositions.Any())
                {
                    Position? pos;
                    if (!_positionCollection.ContainsKey(contractId))
                    {
                        pos = new Position
                        {
                            Trades = new(),
                            Instrument = await GetNativeInstrument(contractId)
                        };
                    }
                    else
                    {
                        pos = _positionCollection[contractId];
                    }

                    foreach (var openPosition in positionStatus.OpenPositions)
                    {
                        // Trades are matched by the open position's Id within this contract's
                        // Position only.
                        var ht = pos.Trades.FirstOrDefault(x => x.Id == openPosition.Id);

                        if (ht == null)
                        {
                            ht = new Trade
                            {
                                Id = openPosition.Id,
                                EntryPrice = openPosition.PriceCorrect,
                                EntryQuantity = (int)openPosition.Uint32Qty,
                                MarketPosition = openPosition.IsShort ? 
                                    MarketPosition.Short : MarketPosition.Long,
                            };

                            pos.Trades.Add(ht);
                        }
                        else
                        {
                            // A zero quantity on a known trade removes it, while a zero quantity
                            // on an unknown id is still added as a new trade above.
                            if (openPosition.Uint32Qty == 0)
                            {
                                pos.Trades.Remove(ht);
                            }
                            else
                            {
                                ht.EntryPrice = openPosition.PriceCorrect;
                                ht.EntryQuantity = (int)openPosition.Uint32Qty;
                                ht.MarketPosition =  openPosition.IsShort ? 
                                    MarketPosition.Short : MarketPosition.Long;
                            }
                        }
                    }

                    // Example: trades at 100 for 2 and at 103 for 1 give Quantity 3,
                    // AverageEntryPrice (200 + 103) / 3 = 101, and the first trade's side. The
                    // empty branch avoids dividing by a zero total.
                    if (pos.Trades.Any())
                    {
                        pos.Quantity = pos.Trades.Sum(x => x.EntryQuantity);
                        pos.MarketPosition = pos.Trades.FirstOrDefault()!.MarketPosition;
                        pos.AverageEntryPrice = pos.Trades.Sum(x => x.EntryPrice * x.EntryQuantity) /
                                                pos.Trades.Sum(x => x.EntryQuantity);
                    }
                    else
                    {
                        pos.Quantity = 0;
                        pos.MarketPosition = MarketPosition.Flat;
                        pos.AverageEntryPrice = 0;
                    }

                    // A new Position is stored only here, after its trades are filled in.
                    if (!_positionCollection.ContainsKey(contractId))
                    {
                        _positionCollection.Add(contractId, pos);
                    }
                    
                    // Raised with the stored Position each time, so subscribers see the same
                    // object change.
                    PositionChanged?.Invoke(this, new PositionChangedResponse{Position = pos});
                }
            }
        }
        catch (Exception e)
        {
            LogController.Print("Error in ProcessPositions: " + e.Message, true);
        }
    }


    /// <summary>
    /// The socket's error callback, registered in Connect. It puts the text in Message, logs it,
    /// and cancels the current wait so the blocked request ends early instead of running out its
    /// timeout.
    /// </summary>
    private void ProcessException(Exception ex)
    {
        Message = ex.Message;
        LogController.Print("Server message deserialize exception: " + ex.Message, true);
        _wsCancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Maps the first letter of a CFI code, the ISO 10962 category letter, to a label; unlisted
    /// letters give "Unknown". An empty code throws IndexOutOfRangeException and a null code throws
    /// NullReferenceException, and GetInstrument's catch puts either into Message.
    /// </summary>
    private string CfiToInstrumentType(string cfiCode)
    {
        var instrumentType = "Unknown";
        
        switch (cfiCode[0])
        {
            case 'E':
                instrumentType = "Equties";
                break;
            case 'D':
                instrumentType = "DebtInstruments";
                break;
            case 'C':
                instrumentType = "CIV";
                break;
            case 'R':
                instrumentType = "Entitlement";
                break;
            case 'O':
                instrumentType = "Option";
                break;
            case 'F':
                instrumentType = "Future";
                break;
            case 'S':
                instrumentType = "Swaps";
                break;
            case 'I':
                instrumentType = "Spots";
                break;
            case 'K':
                instrumentType = "Strategies";
                break;
            case 'L':
                instrumentType = "Financing";
                break;
            case 'M':
                instrumentType = "Misc";
                break;
            default:
                instrumentType = "Unknown";
                break;
        }

        return instrumentType;
    }

    /// <summary>
    /// Pre-increments, so the first id is 1 and each call returns a new id until the uint wraps.
    /// </summary>
    private uint GetNextRequestId()
    {
        return ++_requestId;
    }

    #region IPlaformClient
    
    /// <summary>
    /// Creates the socket client and its socket, with ProcessServerMessage and ProcessException as
    /// callbacks, then logs on and waits up to 50 s for the LogonResult. A successful result
    /// creates the order, position, snapshot and metadata stores, clears the group-name map and
    /// returns true. Otherwise Message holds the server or exception text and the result is false.
    /// A request that is not a ConnectRequest returns false without a logon, though the socket is
    /// already created.
    /// </summary>
    public async Task<bool> Connect(IRequest request)
    {
        try
        {
            _cqgWebSocketClient = new DisposableCQGWebSocketClient(this);

            _webSocketId = _cqgWebSocketClient.CreateWebSocket(ProcessServerMessage, ProcessException);

            var connectRequest = request as ConnectRequest;
            if (connectRequest is not null)
            {
                // Registered before the send, since the reply can arrive as soon as the logon goes
                // out; the finally removes the slot on every path.
                _results.Add<LogonResult>();
                try
                {
                    var logonMessage = new ClientMsg
                    {
                        Logon = new Logon
                        {
                            ClientAppId = connectRequest.ClientAppId,
                            PrivateLabel = connectRequest.PrivateLabel,
                            UserName = _userName,
                            Password = _password,
                            ClientVersion = "",
                            MarketDataBandwidth = 0,
                            MaxCollapsingLevel = 0,
                        }
                    };
                                    
                    await _cqgWebSocketClient.SendMessage(_webSocketId, logonMessage);

                    // A fresh source for this wait; an error report or a socket exception cancels
                    // it and ends the wait.
                    _wsCancellationTokenSource = new CancellationTokenSource();

                    if (_results.WaitOne<LogonResult>(50000, _wsCancellationTokenSource.Token) &&
                        _results.GetValue<LogonResult>().ResultCode == ResultCode.RESULT_CODE_SUCCESS)
                    {
                        // The stores are replaced, not cleared, so a reconnect drops all orders,
                        // positions, buffered snapshots and cached metadata; _symbolList is kept.
                        _orderCollection = new Dictionary<string, Order>();
                        _positionCollection = new Dictionary<uint, Position>();
                        _initOrderStatuses = new List<OrderStatus>();
                        _initPositionsStatuses = new List<PositionStatus>();
                        _contractMetadataById = new Dictionary<uint, ContractMetadata>();
                        SymbolContracts.Clear();
                        return true;
                    }

                    // Reached on timeout, on cancellation, or on a non-success code; the
                    // null-conditional leaves Message null when no result was stored.
                    Message = _results.GetValue<LogonResult>()?.TextMessage;
                }
                finally
                {
                    _results.Remove<LogonResult>();
                }
            }

            return false;
        }
        catch (Exception e)
        { 
            Message = e.Message;
            return false; 
        }
    }

    /// <summary>
    /// Requests the full symbol list and maps each Symbol to a CQGInstrument with its id,
    /// description and name. The request must be a FindInstrumentsRequest, but none of its fields
    /// are sent. On timeout, on a request of another type, or on an exception, the response holds
    /// an empty list, with any exception text in Message.
    /// </summary>
    public async Task<IResponse> GetInstruments(IRequest request)
    {
        InstrumentsResponse instrumentsResponse = new InstrumentsResponse();

        try
        {
            instrumentsResponse.Instruments = new List<CQGInstrument>();

            if (request is FindInstrumentsRequest findRequest)
            {
                var requestId = GetNextRequestId();
                _results.Add(requestId);
                try
                {
                    var instrumentsRequest = new ClientMsg
                    {
                        InformationRequests = new List<InformationRequest>
                        {
                            new InformationRequest
                            {
                                Id = requestId,
                                SymbolListRequest = new SymbolListRequest()
                            }
                        }
                    };
                    
                    await _cqgWebSocketClient.SendMessage(_webSocketId, instrumentsRequest);

                    _wsCancellationTokenSource = new CancellationTokenSource();
                    

                    // The wait ends only when the report flagged complete has arrived, so the list
                    // read here is not partial.
                    if (_results.WaitOne(requestId, 50000, _wsCancellationTokenSource.Token))
                    {
                        if (_results.GetValue(requestId) is List<Symbol> symbolList && symbolList.Any())
                        {
                            foreach (var symbol in symbolList)
                            {
                                instrumentsResponse.Instruments.Add(new CQGInstrument
                                {
                                    InstrumentId = symbol.Id,
                                    Description = symbol.Description,
                                    Symbol = symbol.Name
                                });
                            }
                        }

                    }
                }
                finally
                {
                    _results.Remove(requestId);
                }
            }
        }
        catch (Exception e)
        {
            Message = e.Message;
        }

        return instrumentsResponse;
    }
    
    /// <summary>
    /// Always yields null; instrument lists come from GetInstruments.
    /// </summary>
    public async Task<IResponse> FindInstruments(IRequest request)
    {
        return null;
    }

    /// <summary>
    /// Resolves one symbol to ContractMetadata, caches the contract under its group name, and
    /// returns a CQGInstrument built from the metadata, with InstrumentType taken from the CFI
    /// code. Symbol echoes the requested symbol, not the contract's own. On timeout or a reply that
    /// is not metadata, Instrument stays unset; exceptions go to Message.
    /// </summary>
    public async Task<object> GetInstrument(IRequest request)
    {
        InstrumentResponse instrumentResponse = new InstrumentResponse();
        try
        {
            var cqgInstrumentRequest = request as InstrumentRequest;

            if (cqgInstrumentRequest is not null)
            {
                var requestId = GetNextRequestId();
                _results.Add(requestId);
                try
                {
                    var instrumentRequest = new ClientMsg
                    {
                        InformationRequests = new List<InformationRequest>
                        {
                            new InformationRequest
                            {
                                Id = requestId,
                                SymbolResolutionRequest = new SymbolResolutionRequest
                                {
                                    Symbol = cqgInstrumentRequest.Symbol,
                                }
                            }
                        }
                    };
                    await _cqgWebSocketClient.SendMessage(_webSocketId, instrumentRequest);

                    _wsCancellationTokenSource = new CancellationTokenSource();

                    if (_results.WaitOne(requestId, 50000, _wsCancellationTokenSource.Token))
                    {
                        if (_results.GetValue(requestId) is ContractMetadata result)
                        {
                            // Only the first contract seen for a group name is cached. A later
                            // contract of the same group is still returned to the caller but is
                            // not cached, so order routing keeps using the first id.
                            if (!SymbolContracts.ContainsKey(result.InstrumentGroupName))
                            {
                                SymbolContracts.Add(result.InstrumentGroupName, result.ContractId);
                                _contractMetadataById.Add(result.ContractId, result);
                            }
                            
                            instrumentResponse.Instrument = new CQGInstrument
                            {
                                InstrumentType = CfiToInstrumentType(result.CFICode),
                                Symbol = cqgInstrumentRequest.Symbol,
                                FullName = result.ContractSymbol,
                                Description = result.Description,
                                ExchangeAbbreviation = result.Mic,
                                Currency = result.Currency,
                                TickSize = result.TickSize,
                                DisplayPriceScale = result.DisplayPriceScale,
                                Title = result.Title,
                                TickValue = result.TickValue,
                                CfiCode = result.CFICode,
                                IsMostActive = result.IsMostActive,
                                LastTradingDate = result.LastTradingDate,
                                InstrumentGroupName = result.InstrumentGroupName,
                                SessionInfoId = result.SessionInfoId,
                                ShortInstrumentGroupName = result.ShortInstrumentGroupName,
                                InstrumentGroupDescription = result.InstrumentGroupDescription,
                                DialectId = result.DialectId,
                                CountryCode = result.CountryCode,
                                ContractSize = result.ContractSize,
                                PositionTracking = result.PositionTracking,
                                SpeculationTypeRequired = result.SpeculationTypeRequired,
                                MaturityMonthYear = result.MaturityMonthYear,
                                PriceDisplayMode = (int)result.PriceDisplayMode,
                                VolumeScaleSignificand = result.VolumeScale,
                                VolumeDisplayExponent = result.VolumeDisplayExponent,
                                TradeSizeIncrement = result.TradeSizeIncrement,
                                MicDescription = result.MicDescription,
                                HasExchangeVolume = result.HasExchangeVolume
                            };
                        }
                    }
                }
                finally
                {
                    _results.Remove(requestId);
                }
            }
        }
        catch (Exception e)
        {
            Message = e.Message;
        }

        return instrumentResponse;
    }

    /// <summary>
    /// Subscribes the account to the orders, positions, collateral and account summary scopes for
    /// all authorized publications, then waits up to 50 s for the TradeSubscriptionStatus. It
    /// returns false on a non-success code, with Details in Message, or on an exception. A wait
    /// that ends without a status still returns true.
    /// </summary>
    public async Task<bool> SubscribeToOrderRouting(IRequest request)
    {
        try
        {
            var requestId = GetNextRequestId();
            _results.Add(requestId);
            try
            {
                var subscribeToOrderRoutingRequest = new ClientMsg
                {
                    TradeSubscriptions = new List<TradeSubscription>
                    {
                        new TradeSubscription
                        {
                            Id = requestId,
                            SubscriptionScopes = new List<SubscriptionScope>
                            {
                                SubscriptionScope.SUBSCRIPTION_SCOPE_ORDERS,
                                SubscriptionScope.SUBSCRIPTION_SCOPE_POSITIONS,
                                SubscriptionScope.SUBSCRIPTION_SCOPE_COLLATERAL,
                                SubscriptionScope.SUBSCRIPTION_SCOPE_ACCOUNT_SUMMARY
                            },
                            PublicationType = PublicationType.PUBLICATION_TYPE_ALL_AUTHORIZED,
                            AccountId = AccountId,
                            Subscribe = true,
                            LastOrderUpdateUtcTimestamp = new DateTime(1970, 1, 1),
                            AccountSummaryParameters = new AccountSummaryParameters
                            {
                                RequestedFields = new List<uint>{6, 15}
                            }
                        }
                    }
                };
                await _cqgWebSocketClient.SendMessage(_webSocketId, subscribeToOrderRoutingRequest);

                _wsCancellationTokenSource = new CancellationTokenSource();

                // Snapshot and live statuses for the subscribed scopes arrive later through
                // ProcessServerMessage, not through this wait.
                if (_results.WaitOne(requestId, 50000, _wsCancellationTokenSource.Token))
                {
                    // A stored value that is not a TradeSubscriptionStatus becomes null here, so
                    // the property read throws into the catch and the method returns false.
                    var tradeSubscriptionStatus = _results.GetValue(requestId) as TradeSubscriptionStatus;
                    if (tradeSubscriptionStatus.StatusCode != GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting.StatusCode.STATUS_CODE_SUCCESS)
                    {
                        Message = tradeSubscriptionStatus.Details;
                        return false;
                    }
                }
            }
            finally
            {
                _results.Remove(requestId);
            }

            return true;
        }
        catch (Exception e)
        {
            Message = e.Message;
            return false;
        }
    }


    /// <summary>
    /// Resolves a symbol through a SymbolResolutionRequest, waiting up to 50 s on the calling
    /// thread, and caches the contract under its group name if that name is new. It returns true
    /// whenever metadata arrives, cached or not, and false on timeout or on another reply type. The
    /// order methods call it before looking the contract up by LocalSymbol.
    /// </summary>
    private async Task<bool> GetContractMetadata(string symbol)
    {
        var requestId = GetNextRequestId();
        _results.Add(requestId);
        try
        {
            var instrumentRequest = new ClientMsg
            {
                InformationRequests = new List<InformationRequest>
                {
                    new InformationRequest
                    {
                        Id = requestId,
                        SymbolResolutionRequest = new SymbolResolutionRequest
                        {
                            Symbol = symbol,
                        }
                    }
                }
            };
            await _cqgWebSocketClient.SendMessage(_webSocketId, instrumentRequest);

            _wsCancellationTokenSource = new CancellationTokenSource();

            if (_results.WaitOne(requestId, 50000, _wsCancellationTokenSource.Token))
            {
                if (_results.GetValue(requestId) is ContractMetadata result)
                {
                    if (!SymbolContracts.ContainsKey(result.InstrumentGroupName))
                    {
                        SymbolContracts.Add(result.InstrumentGroupName, result.ContractId);
                        _contractMetadataById.Add(result.ContractId, result);
                    }

                    return true;
                }
            }
        }
        finally
        {
            _results.Remove(requestId);
        }

        return false;
    }

    /// <summary>
    /// Fetches the contract's metadata unless it is cached. The semaphore serialises the
    /// check-and-fetch of the orders and positions paths. Without it, two batches could both miss
    /// the same contract and both add it, and the second Add into _contractMetadataById would
    /// throw.
    /// </summary>
    private async Task EnsureContractMetadata(uint contractId)
    {
        await _initLockSemaphore.WaitAsync();
        try
        {
            if (!SymbolContracts.ContainsValue(contractId))
            {
                await GetContractMetadata(contractId);
            }
        }
        finally
        {
            _initLockSemaphore.Release();
        }
    }

    
    /// <summary>
    /// Fetches metadata by contract id with a 5 s wait, made on a pool thread so a caller on the
    /// socket's receive thread does not hold the thread that delivers the reply. Returns true only
    /// when a new group name is cached. A contract whose group name is already present returns
    /// false, and its id is not added.
    /// </summary>
    private async Task<bool> GetContractMetadata(uint contractId)
    {
        var requestId = GetNextRequestId();
        _results.Add(requestId);
        try
        {
            var instrumentRequest = new ClientMsg
            {
                InformationRequests = new List<InformationRequest>
                {
                    new InformationRequest
                    {
                        Id = requestId,
                        ContractMetadataRequest = new ContractMetadataRequest
                        {
                            ContractId = contractId
                        }
                    }
                }
            };
            await _cqgWebSocketClient.SendMessage(_webSocketId, instrumentRequest);

            // The source is kept in a local, so the pool-thread wait uses this source even if
            // another request replaces the field in the meantime.
            var cancellation = _wsCancellationTokenSource = new CancellationTokenSource();

            if (await Task.Run(() => _results.WaitOne(requestId, 5000, cancellation.Token)))
            {
                if (_results.GetValue(requestId) is ContractMetadata result)
                {
                    if (!SymbolContracts.ContainsKey(result.InstrumentGroupName))
                    {
                        SymbolContracts.Add(result.InstrumentGroupName, result.ContractId);
                        _contractMetadataById.Add(result.ContractId, result);
                        return true;
                    }
                }
            }
        }
        finally
        {
            _results.Remove(requestId);
        }

        return false;
    }

    /// <summary>
    /// Places a new order. It makes sure the contract is cached, builds a NewOrder with scaled
    /// prices, and sends it without waiting for a reply. The outcome arrives later as an order
    /// status, which ProcessOrdersAsync turns into an Order, or as a reject, which is only logged.
    /// An unresolvable contract or an unknown order type or action throws, is logged, and nothing
    /// is sent.
    /// </summary>
    public async Task SubmitOrder(IRequest request)
    {
        try
        {
            var submitOrderRequest = request as SubmitOrderRequest;
            if (submitOrderRequest is not null)
            {
                var symbol = submitOrderRequest.Order.Instrument.Symbol;
                // The cache is keyed by group name, so the check uses LocalSymbol while resolution
                // uses Symbol. LocalSymbol must equal the group name that resolution returns, or
                // the lookup below fails even after a successful resolve.
                if (!SymbolContracts.ContainsKey(submitOrderRequest.Order.Instrument.LocalSymbol))
                {
                    await GetContractMetadata(symbol);
                }

                uint uint32ContractId = 0;
                if (!SymbolContracts.TryGetValue(submitOrderRequest.Order.Instrument.LocalSymbol, out uint32ContractId))
                {
                    throw new Exception("Contract id for symbols " + symbol + " not found");
                }

                var contractMetadata = _contractMetadataById[uint32ContractId];
                var requestId = GetNextRequestId();

                // A preset Guid becomes the client order id, which ProcessOrdersAsync later copies
                // into Guid and RealGuid; without one a new GUID is used.
                var clOrderId = String.IsNullOrWhiteSpace(submitOrderRequest.Order.Guid) ? Guid.NewGuid().ToString() : submitOrderRequest.Order.Guid;
                // The slot is removed right after the send; replies to order requests come back as
                // statuses or rejects, not through _results.
                _results.Add(requestId);
                try
                {
                    var subscribeToOrderRoutingRequest = new ClientMsg
                    {
                        OrderRequests = new List<OrderRequest>
                        {
                            new OrderRequest
                            {
                                RequestId = requestId,
                                NewOrder = new NewOrder()
                                {
                                    Order = new GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Order
                                    {
                                        AccountId = Convert.ToInt32(AccountId * 2),
                                        WhenUtcTimestamp = DateTime.UtcNow,                                        
                                        ContractId = uint32ContractId,
                                        ClOrderId = clOrderId,
                                        OrderType = NativeOrderTypeToCQG(submitOrderRequest.Order.OrderType),
                                        Duration = NativeTimeInForceToCQG(submitOrderRequest.Order.TimeInForce),
                                        Side = NativeOrderActionToCQG(submitOrderRequest.Order.OrderAction),
                                        Uint32Qty = (uint)submitOrderRequest.Order.Quantity,
                                        ScaledStopPrice = Convert.ToInt64(submitOrderRequest.Order.StopPrice / contractMetadata.CorrectPriceScale) * 2,
                                        ScaledLimitPrice = Convert.ToInt64(submitOrderRequest.Order.LimitPrice / contractMetadata.CorrectPriceScale) * 2,
                                    },
                                    Suspend = false
                                }
                            }
                        }
                    };
                    await _cqgWebSocketClient.SendMessage(_webSocketId, subscribeToOrderRoutingRequest);
                }
                finally
                {
                    _results.Remove(requestId);
                }
            }
        }
        catch (Exception e)
        {
            LogController.Print(e.Message, true);
        }
    }
    
    /// <summary>
    /// Modifies an order by its server order id (Sid) and its latest client order id (RealGuid),
    /// under a fresh client order id, with new scaled prices and quantity, and sends without
    /// waiting. ProcessOrdersAsync fills in Sid and RealGuid, so the Order must already have come
    /// through a status.
    /// </summary>
    public async Task ChangeOrder(IRequest request)
    {
        try
        {
            var changeOrderRequest = request as ChangeOrderRequest;
            if (changeOrderRequest is not null)
            {
                
                var symbol = changeOrderRequest.Order.Instrument.Symbol;
                if (!SymbolContracts.ContainsKey(changeOrderRequest.Order.Instrument.LocalSymbol))
                {
                    await GetContractMetadata(symbol);
                }
                
                uint uint32ContractId = 0;
                if (!SymbolContracts.TryGetValue(changeOrderRequest.Order.Instrument.LocalSymbol, out uint32ContractId))
                {
                    throw new Exception("Contract id for symbols " + symbol + " not found");
                }

                var contractMetadata = _contractMetadataById[uint32ContractId];
                var requestId = GetNextRequestId();
                _results.Add(requestId);
                try
                {
                    var modifyOrderRequest = new ClientMsg
                    {
                        OrderRequests = new List<OrderRequest>
                        {
                            new OrderRequest
                            {
                                RequestId = requestId,
                                ModifyOrder = new ModifyOrder()
                                {
                                    AccountId = Convert.ToInt32(AccountId * 2),
                                    OrderId = changeOrderRequest.Order.Sid,
                                    OrigClOrderId = changeOrderRequest.Order.RealGuid,
                                    ClOrderId = Guid.NewGuid().ToString(),
                                    WhenUtcTimestamp = DateTime.UtcNow,
                                    ScaledStopPrice = Convert.ToInt64(changeOrderRequest.Order.StopPrice / contractMetadata.CorrectPriceScale) * 2,
                                    ScaledLimitPrice = Convert.ToInt64(changeOrderRequest.Order.LimitPrice / contractMetadata.CorrectPriceScale) * 2,
                                    Uint32Qty = (uint)changeOrderRequest.Order.Quantity
                                }
                            }
                        }
                    };
                    await _cqgWebSocketClient.SendMessage(_webSocketId, modifyOrderRequest);
                }
                finally
                {
                    _results.Remove(requestId);
                }
            }
        }
        catch (Exception e)
        {
            LogController.Print(e.Message, true);
        }
    }
    
    /// <summary>
    /// Cancels by Sid and RealGuid under a fresh client order id and sends without waiting; the
    /// resulting status comes back through ProcessOrdersAsync.
    /// </summary>
    public async Task CancelOrder(IRequest request)
    {
        try
        {
            var cancelOrderRequest = request as CancelOrderRequest;
            if (cancelOrderRequest is not null)
            {
                var symbol = cancelOrderRequest.Order.Instrument.Symbol;
                if (!SymbolContracts.ContainsKey(cancelOrderRequest.Order.Instrument.LocalSymbol))
                {
                    await GetContractMetadata(symbol);
                }
                
                // The contract must still resolve, or the throw below stops the cancel before
                // anything is sent.
                uint uint32ContractId = 0;
                if (!SymbolContracts.TryGetValue(cancelOrderRequest.Order.Instrument.LocalSymbol, out uint32ContractId))
                {
                    throw new Exception("Contract id for symbols " + symbol + " not found");
                }

                var contractMetadata = _contractMetadataById[uint32ContractId];
                var requestId = GetNextRequestId();
                _results.Add(requestId);
                try
                {
                    var cancelOrderRequestToSend = new ClientMsg
                    {
                        OrderRequests = new List<OrderRequest>
                        {
                            new OrderRequest
                            {
                                RequestId = requestId,
                                CancelOrder = new CancelOrder()
                                {
                                    AccountId = Convert.ToInt32(AccountId * 2),
                                    OrderId = cancelOrderRequest.Order.Sid,
                                    OrigClOrderId = cancelOrderRequest.Order.RealGuid,
                                    ClOrderId = Guid.NewGuid().ToString(),
                                    WhenUtcTimestamp = DateTime.UtcNow
                                }
                            }
                        }
                    };
                    await _cqgWebSocketClient.SendMessage(_webSocketId, cancelOrderRequestToSend);
                }
                finally
                {
                    _results.Remove(requestId);
                }
            }
        }
        catch (Exception e)
        {
            LogController.Print(e.Message, true);
        }
    }

    public async Task<IResponse> GetHistoricalData(IRequest request)
    {
        return null;
    }

    public Task<IResponse> TestConnection(IRequest request)
    {
        return null;
    }

    /// <summary>
    /// CQG gives no historical or live data here, so there is no request for them.
    /// </summary>
    public IRequest GetHistoricalDataRequest(GalteVan.Core.Interfaces.DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate)
    {
        return null;
    }

    public IRequest GetLiveDataRequest(GalteVan.Core.Interfaces.DataSeriesParams dataSeriesParams)
    {
        return null;
    }

    #endregion


    /// <summary>
    /// Short sales and covers become plain sell and buy, so CQGOrderActionToNative maps them back
    /// as Sell and Buy. Any other action throws, which stops the submit.
    /// </summary>
    private GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Side NativeOrderActionToCQG(OrderAction orderAction)
    {
        switch (orderAction)
        {
            case GalteVan.Core.Enums.OrderAction.Buy:
                return GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Side.SIDE_BUY;
            case GalteVan.Core.Enums.OrderAction.Sell:
                return GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Side.SIDE_SELL;
            
            case GalteVan.Core.Enums.OrderAction.SellShort:
                return GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Side.SIDE_SELL;
            case GalteVan.Core.Enums.OrderAction.BuyToCover:
                return GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Side.SIDE_BUY;
            default:
                throw new Exception("Unknown order action " + EnumHelper.Description(orderAction) + " for CQG request");
        }
    }
    
    /// <summary>
    /// Only "GTC", in any letter case, gives GTC; every other value, null included, gives DAY.
    /// </summary>
    private static GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Duration NativeTimeInForceToCQG(string timeInForce)
    {
        return string.Equals(timeInForce, "GTC", StringComparison.OrdinalIgnoreCase)
            ? GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Duration.DURATION_GTC
            : GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Duration.DURATION_DAY;
    }
    
    /// <summary>
    /// An unmapped side throws, which ProcessOrdersAsync catches, ending that batch.
    /// </summary>
    private GalteVan.Core.Enums.OrderAction CQGOrderActionToNative(GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Side orderAction)
    {
        switch (orderAction)
        {
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Side.SIDE_BUY:
                return GalteVan.Core.Enums.OrderAction.Buy;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.Side.SIDE_SELL:
                return GalteVan.Core.Enums.OrderAction.Sell;
            default:
                throw new Exception($"Unknown order action {orderAction}");
        }
    }
    
    /// <summary>
    /// Unlisted native types throw before the order is sent, while the reverse mapping below
    /// returns Unknown instead of throwing.
    /// </summary>
    private GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType NativeOrderTypeToCQG(OrderType orderType)
    {
        switch (orderType)
        {
            case GalteVan.Core.Enums.OrderType.Limit:
                return GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_LMT;
            case GalteVan.Core.Enums.OrderType.Market:
                return GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_MKT;
            case GalteVan.Core.Enums.OrderType.StopLimit:
                return GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_STL;
            case GalteVan.Core.Enums.OrderType.StopMarket:
                return GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_STP;
            default:
                throw new Exception("Unknown order type " + EnumHelper.Description(orderType) + " for CQG request");
        }
    }
    
    /// <summary>
    /// Unmapped CQG types become Unknown, so a status for them still produces an Order.
    /// </summary>
    private GalteVan.Core.Enums.OrderType CQGOrderTypeToNative(GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType orderType)
    {
        switch (orderType)
        {
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_LMT:
                return GalteVan.Core.Enums.OrderType.Limit;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_MKT:
                return GalteVan.Core.Enums.OrderType.Market;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_STL:
                return GalteVan.Core.Enums.OrderType.StopLimit;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums.OrderType.ORDER_TYPE_STP:
                return GalteVan.Core.Enums.OrderType.StopMarket;
            default:
                return GalteVan.Core.Enums.OrderType.Unknown;
        }
    }
    
    /// <summary>
    /// IN_TRANSIT maps to Initialized. Unlisted statuses become Unknown, and ProcessOrdersAsync
    /// handles that like any other non-filled state, taking the remaining quantity.
    /// </summary>
    private GalteVan.Core.Enums.OrderState CQGOrderStatusToNative(GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus orderStatus)
    {
        switch (orderStatus)
        {
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus.WORKING:
                return GalteVan.Core.Enums.OrderState.Working;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus.IN_TRANSIT:
                return GalteVan.Core.Enums.OrderState.Initialized;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus.REJECTED:
                return GalteVan.Core.Enums.OrderState.Rejected;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus.FILLED:
                return GalteVan.Core.Enums.OrderState.Filled;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus.EXPIRED:
                return GalteVan.Core.Enums.OrderState.Expired;
            case GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.OrderStatus.CANCELLED:
                return GalteVan.Core.Enums.OrderState.Cancelled;
            default:
                return GalteVan.Core.Enums.OrderState.Unknown;
        }
    }
    
    /// <summary>
    /// Finds the database instrument for a cached contract by this connection's id and a
    /// LocalSymbol equal to the contract's group name, taking the first match. The session-wide
    /// DbSemaphoreSlim makes database access wait its turn and is released in the finally. After
    /// logging, it returns null when the contract is not cached or no row matches.
    /// </summary>
    private async Task<Instrument?> GetNativeInstrument(uint contractId)
    {
        await Session.DbSemaphoreSlim.WaitAsync();
        try
        {
            if (_contractMetadataById.TryGetValue(contractId, out var contractMetadata))
            {
                var context = Session.Instance.DbContextFactory.GetContext();
                // The using disposes the context on every return from the block.
                using (context)
                {
                    var instrument = new InstrumentRepository(context).FindBy(x =>
                            x.ConnectionId == ConnectionId &&
                            x.LocalSymbol == contractMetadata.InstrumentGroupName)
                        .FirstOrDefault();
                    if (instrument == null)
                        LogController.Print("Retrieve position information error. Can`t find native instrument " +
                                            contractMetadata.ContractSymbol + " for connection " + Session.Instance.GetConnection(ConnectionId).Name, true);

                    return instrument;
                }
            }
            else
            {
                LogController.Print($"Retrieve position information error. Can`t find native instrument {contractId} for connection {Session.Instance.GetConnection(ConnectionId).Name}", true);
            }

            return null;
        }
        finally
        {
            Session.DbSemaphoreSlim.Release();
        }
    }
    
    public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>>? callback)
    {
        
    }

    public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>>? callback)
    {
        
    }
    
    /// <summary>
    /// Sends a logoff and waits, on a pool thread, up to 5 s for the LoggedOff result or the
    /// socket's close. The server closes the socket right after LoggedOff, and the socket library
    /// drops a message that a close follows at once, so the close ends the wait too. The result is
    /// read but not used, and the socket is not disposed here. The LoggedOff slot is always
    /// removed, so a later Disconnect can register it again.
    /// </summary>
    public async Task Disconnect()
    {
        try
        {
            _results.Add<LoggedOff>(); 
            var cancellation = _wsCancellationTokenSource = new CancellationTokenSource();
            // The close handler cancels this call's own source, held in a local, so the wait also
            // ends when the server closes the socket.
            if (_cqgWebSocketClient.ActiveWebSockets.TryGetValue(_webSocketId, out var socket))
                socket.OnClose += (_, _) => cancellation.Cancel();
            await _cqgWebSocketClient.SendMessage(_webSocketId, new ClientMsg{ Logoff = new Logoff() });
            if (await Task.Run(() => _results.WaitOne<LoggedOff>(5000, cancellation.Token)))
            {
                _results.GetValue<LoggedOff>();
            }
        }
        catch (Exception e)
        {
            Message = e.Message;
        }
        finally
        {
            _results.Remove<LoggedOff>();
        }
    }

    /// <summary>
    /// Nothing to load here; account values arrive through AccountChanged once
    /// SubscribeToOrderRouting has subscribed to collateral and account summary.
    /// </summary>
    public Task InitAccount()
    {
        return Task.CompletedTask;
    }
}
