using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models.Request;
using GalteVan.Core.DataProviders.InteractiveBrokers.Models.Response;
using GalteVan.Core.Interfaces;
using IBApi;

namespace GalteVan.Core.DataProviders.InteractiveBrokers;

/// <summary>
/// Talks to TWS (or IB Gateway) through the TWS API: connects to ServerName ("host:port") with the
/// connection id as client id, and finds contracts by matching symbols and their contract details.
/// TWS answers through the EWrapper callbacks, which run on this client's message-loop thread; each
/// request waits for the callback that ends it.
/// </summary>
public class InteractiveBrokersClient : IDataProviderClient, EWrapper
{
    private const int ConnectTimeout = 10000;
    private const int RequestTimeout = 30000;

    /// <summary>
    /// TWS's answer to a contract details request that matches no contract.
    /// </summary>
    private const int NoSecurityDefinition = 200;

    private readonly ConcurrentDictionary<int, TaskCompletionSource<object>> _requests = new();
    private readonly ConcurrentDictionary<int, List<ContractDetails>> _contractDetails = new();
    private EReaderMonitorSignal _signal;
    private EClientSocket _clientSocket;
    private int _requestId;

    // The connect handshake: connectAck, then nextValidId and managedAccounts in either order.
    private TaskCompletionSource<bool> _handshake;
    private ConnectionStatusMessage _connectionStatus;
    private ManagedAccountsMessage _managedAccounts;
    private int _nextValidOrderId = -1;

    /// <summary>
    /// TWS takes no credentials over the API (the login is made in TWS itself), so the user name
    /// and password are not used.
    /// </summary>
    public InteractiveBrokersClient(ClientConfiguration configuration, bool isTestMode = false)
    {
        ConnectionId = configuration.ConnectionId;
        ServerName = configuration.ServerName;
        IsTestMode = isTestMode;
        _signal = new EReaderMonitorSignal();
        _clientSocket = new EClientSocket(this, _signal);
    }

    public int ConnectionId { get; set; }

    public string ServerName { get; set; }

    public TimeSpan TimestampOffset { get; set; }

    public string Message { get; set; }

    public bool IsTestMode { get; set; }

    public EventHandler<IResponse> OrderStatusChanged { get; set; }

    public EventHandler<IResponse> PositionChanged { get; set; }

    public EventHandler<IResponse> AccountChanged { get; set; }

    /// <summary>
    /// Connects on a new socket and waits up to 10 s for the handshake. False when TWS refuses
    /// (Message holds its error), closes the connection or does not finish the handshake in time.
    /// </summary>
    public async Task<bool> Connect(IRequest request = null)
    {
        try
        {
            var separator = ServerName.LastIndexOf(':');
            var host = ServerName[..separator];
            var port = int.Parse(ServerName[(separator + 1)..], CultureInfo.InvariantCulture);

            _connectionStatus = null;
            _managedAccounts = null;
            _nextValidOrderId = -1;
            _handshake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A socket per connection, so a message loop left from an earlier one ends with its
            // own socket.
            _signal = new EReaderMonitorSignal();
            _clientSocket = new EClientSocket(this, _signal);

            // A refusal is reported through error(-1, ...) before eConnect returns.
            _clientSocket.eConnect(host, port, ConnectionId);
            if (!_clientSocket.IsConnected())
                return false;

            StartMessageLoop();
            if (await _handshake.Task.WaitAsync(TimeSpan.FromMilliseconds(ConnectTimeout)))
            {
                LogController.Print($"InteractiveBrokers {ServerName}: accounts {string.Join(", ", _managedAccounts.ManagedAccounts)}, next order id {_nextValidOrderId}.", true);
                return true;
            }
        }
        catch (Exception e)
        {
            Message = e.Message;
        }

        _clientSocket.eDisconnect();
        return false;
    }

    public Task<IResponse> TestConnection(IRequest request)
    {
        return Task.FromResult<IResponse>(null);
    }

    public Task<bool> SubscribeToOrderRouting(IRequest request)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// TWS offers no full contract list; contracts are only found by symbol.
    /// </summary>
    public Task<IResponse> GetInstruments(IRequest request = null)
    {
        return Task.FromResult<IResponse>(new InstrumentsResponse { Instruments = new List<IBInstrument>() });
    }

    public Task<object> GetInstrument(IRequest request)
    {
        return Task.FromResult<object>(null);
    }

    /// <summary>
    /// The contracts of the requested type whose symbol matches: TWS's matching symbols that are of
    /// that type or have derivatives of it, then the contract details of each such symbol and
    /// type. A failed request leaves the list empty and its error in Message.
    /// </summary>
    public async Task<IResponse> FindInstruments(IRequest request)
    {
        var response = new InstrumentsResponse { Instruments = new List<IBInstrument>() };
        if (request is not FindInstrumentsRequest findRequest)
            return response;

        try
        {
            var samples = (SymbolSamplesMessage)await Send(reqId => _clientSocket.reqMatchingSymbols(reqId, findRequest.Symbol));
            var symbols = samples.ContractDescriptions
                .Where(x => string.Equals(x.Contract.SecType, findRequest.Type, StringComparison.OrdinalIgnoreCase) ||
                            (x.DerivativeSecTypes ?? []).Contains(findRequest.Type, StringComparer.OrdinalIgnoreCase))
                .Select(x => x.Contract.Symbol)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var symbol in symbols)
            {
                var details = new List<ContractDetails>();
                await Send(reqId =>
                {
                    _contractDetails[reqId] = details;
                    _clientSocket.reqContractDetails(reqId, new Contract { Symbol = symbol, SecType = findRequest.Type });
                });

                response.Instruments.AddRange(details.Select(ToInstrument));
            }
        }
        catch (Exception e)
        {
            Message = e.Message;
            LogController.Print($"InteractiveBrokers find instruments failed: {e.Message}", true);
        }

        return response;
    }

    public Task<IResponse> GetHistoricalData(IRequest request)
    {
        return Task.FromResult<IResponse>(new HistoricalDataResponse { Candles = new List<IHistoricalCandle>() });
    }

    public void SubscribeToLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
    {
    }

    public void UnSubscribeFromLive(IRequest request, Action<string, IEnumerable<ICandle>> callback)
    {
    }

    public Task InitAccount()
    {
        return Task.CompletedTask;
    }

    public Task SubmitOrder(IRequest request)
    {
        return Task.FromException(new NotSupportedException("InteractiveBrokers does not route orders."));
    }

    public Task CancelOrder(IRequest request)
    {
        return Task.FromException(new NotSupportedException("InteractiveBrokers does not route orders."));
    }

    public Task ChangeOrder(IRequest request)
    {
        return Task.FromException(new NotSupportedException("InteractiveBrokers does not route orders."));
    }

    public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate)
    {
        return null;
    }

    public IRequest GetLiveDataRequest(DataSeriesParams dataSeriesParams)
    {
        return null;
    }

    /// <summary>
    /// Closes the socket; connectionClosed then fails any request still waiting.
    /// </summary>
    public Task Disconnect()
    {
        _clientSocket.eDisconnect();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The TWS API's reading loop, on a thread of its own until the socket closes.
    /// </summary>
    private void StartMessageLoop()
    {
        var clientSocket = _clientSocket;
        var signal = _signal;
        var reader = new EReader(clientSocket, signal);
        reader.Start();
        new Thread(() =>
        {
            while (clientSocket.IsConnected())
            {
                signal.waitForSignal();
                reader.processMsgs();
            }
        }) { IsBackground = true, Name = "InteractiveBrokers messages" }.Start();
    }

    /// <summary>
    /// Sends one request under a new id and waits up to 30 s for the message that ends it.
    /// </summary>
    private async Task<object> Send(Action<int> send)
    {
        var reqId = Interlocked.Increment(ref _requestId);
        var answer = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests[reqId] = answer;
        try
        {
            send(reqId);
            return await answer.Task.WaitAsync(TimeSpan.FromMilliseconds(RequestTimeout));
        }
        finally
        {
            _requests.TryRemove(reqId, out _);
            _contractDetails.TryRemove(reqId, out _);
        }
    }

    private bool Answer(int reqId, object message)
    {
        return _requests.TryRemove(reqId, out var answer) && answer.TrySetResult(message);
    }

    private void CompleteHandshake()
    {
        if (_connectionStatus?.IsConnected == true && _managedAccounts != null && _nextValidOrderId >= 0)
            _handshake?.TrySetResult(true);
    }

    private static IBInstrument ToInstrument(ContractDetails details)
    {
        var contract = details.Contract;
        return new IBInstrument
        {
            ConId = contract.ConId,
            Type = contract.SecType,
            Symbol = contract.Symbol,
            LocalSymbol = contract.LocalSymbol,
            LongName = details.LongName,
            Exchange = contract.Exchange,
            Currency = contract.Currency,
            Multiplier = contract.Multiplier,
            MinTick = details.MinTick,
            TradingHours = details.TradingHours,
            MarketName = details.MarketName,
            PriceMagnifier = details.PriceMagnifier,
            OrderTypes = details.OrderTypes,
            ValidExchanges = details.ValidExchanges,
            UnderConId = details.UnderConId,
            ContractMonth = details.ContractMonth,
            Industry = details.Industry,
            Category = details.Category,
            Subcategory = details.Subcategory,
            TimeZoneId = details.TimeZoneId,
            LiquidHours = details.LiquidHours,
            EvRule = details.EvRule,
            EvMultiplier = details.EvMultiplier,
            MdSizeMultiplier = details.MdSizeMultiplier,
            AggGroup = details.AggGroup,
            UnderSymbol = details.UnderSymbol,
            UnderSecType = details.UnderSecType,
            MarketRuleIds = details.MarketRuleIds,
            RealExpirationDate = details.RealExpirationDate,
            LastTradeTime = details.LastTradeTime,
            StockType = details.StockType,
            ComboLegsDescription = contract.ComboLegsDescription,
            Cusip = details.Cusip,
            Ratings = details.Ratings,
            DescAppend = details.DescAppend,
            BondType = details.BondType,
            CouponType = details.CouponType,
            Callable = details.Callable,
            Putable = details.Putable,
            Coupon = details.Coupon,
            Convertible = details.Convertible,
            Maturity = details.Maturity,
            IssueDate = details.IssueDate,
            NextOptionDate = details.NextOptionDate,
            NextOptionType = details.NextOptionType,
            NextOptionPartial = details.NextOptionPartial,
            Notes = details.Notes,
            LastTradeDateOrContractMonth = contract.LastTradeDateOrContractMonth,
            Strike = contract.Strike,
            Right = contract.Right,
            PrimaryExch = contract.PrimaryExch,
            TradingClass = contract.TradingClass,
            IncludeExpired = contract.IncludeExpired,
            SecIdType = contract.SecIdType,
            SecId = contract.SecId
        };
    }

    #region EWrapper

    void EWrapper.connectAck()
    {
        _connectionStatus = new ConnectionStatusMessage(true);
    }

    void EWrapper.nextValidId(int orderId)
    {
        _nextValidOrderId = orderId;
        CompleteHandshake();
    }

    void EWrapper.managedAccounts(string accountsList)
    {
        _managedAccounts = new ManagedAccountsMessage(accountsList);
        CompleteHandshake();
    }

    void EWrapper.error(Exception e)
    {
        Message = e.Message;
        LogController.Print($"InteractiveBrokers error: {e.Message}", true);
    }

    /// <summary>
    /// A connection error (id -1) ends a connect that is waiting; a request's error ends that
    /// request, "no security definition" as an answer with no contracts. Any other error is logged.
    /// </summary>
    void EWrapper.error(int id, int errorCode, string errorMsg)
    {
        Message = errorMsg;
        bool handled;
        if (id == -1)
            handled = _handshake?.TrySetResult(false) == true;
        else if (errorCode == NoSecurityDefinition)
            handled = Answer(id, new ContractDetailsEndMessage());
        else
            handled = _requests.TryRemove(id, out var answer) && answer.TrySetException(new InvalidOperationException(errorMsg));

        if (!handled)
            LogController.Print($"InteractiveBrokers error {errorCode}: {errorMsg}", true);
    }

    void EWrapper.symbolSamples(int reqId, ContractDescription[] contractDescriptions)
    {
        Answer(reqId, new SymbolSamplesMessage(reqId, contractDescriptions));
    }

    void EWrapper.contractDetails(int reqId, ContractDetails contractDetails)
    {
        if (_contractDetails.TryGetValue(reqId, out var details))
            details.Add(contractDetails);
    }

    void EWrapper.contractDetailsEnd(int reqId)
    {
        Answer(reqId, new ContractDetailsEndMessage());
    }

    /// <summary>
    /// Ends a connect that is waiting and fails every request still waiting.
    /// </summary>
    void EWrapper.connectionClosed()
    {
        _connectionStatus = new ConnectionStatusMessage(false);
        _handshake?.TrySetResult(false);
        foreach (var reqId in _requests.Keys)
        {
            if (_requests.TryRemove(reqId, out var answer))
                answer.TrySetException(new InvalidOperationException("The connection to TWS closed."));
        }
    }

    #endregion
}
