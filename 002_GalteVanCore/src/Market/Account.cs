using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.ExchangeMockUp;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Helpers;
using GalteVan.Model.Model;

namespace GalteVan.Core.Market;

/// <summary>
/// A trading account of one connection: its order book and open positions, the P&amp;L and
/// balance figures the provider reports, and order submit, cancel and change through the
/// connection's client. Provider updates arrive as OrderStatusChangedResponse,
/// PositionChangedResponse and AccountChangedResponse through the client's callbacks; an update
/// is taken only when its account id and scope key match this account's (a blank one matches any);
/// a local paper account takes none.
/// A local paper account never routes orders to the provider: its orders go to its own
/// LocalPaperExchange, which fills them against the connection's prices and reports back fills,
/// positions and profit.
/// </summary>
public class Account : INotifyPropertyChanged
{
    private readonly object _gate = new object();
    private readonly List<Order> _orders = new List<Order>();
    private readonly List<Position> _positions = new List<Position>();
    private IDataProviderClient _subscribedClient;
    private int _subscribedConnects;
    private string _clientDisplayName;
    private LocalPaperExchange _paperExchange;
    private bool _isActive;
    private double _startingCapital;
    private double? _realized;
    private double? _unrealized;
    private double? _externalAvailableBalance;
    private string _externalAccountCurrency;
    private int _selectedLeverage = 1;

    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler<OrderChangeEventArgs> OnOrdersChanged;

    public event EventHandler<PositionChangeEventArgs> OnPositionsChanged;

    public string LocalId { get; set; }

    public AccountType AccountType { get; set; }

    public ConnectionBase Connection { get; private set; }

    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    public string ExternalAccountId { get; set; }

    public string ProviderScopeKey { get; set; }

    public string ProviderDisplayName { get; set; }

    public string ExternalAccountCurrency
    {
        get => _externalAccountCurrency;
        set => SetField(ref _externalAccountCurrency, value);
    }

    public double? ExternalAvailableBalance
    {
        get => _externalAvailableBalance;
        set => SetField(ref _externalAvailableBalance, value);
    }

    public double StartingCapital
    {
        get => _startingCapital;
        set => SetField(ref _startingCapital, value);
    }

    public double? Realized
    {
        get => _realized;
        set => SetField(ref _realized, value);
    }

    public double? Unrealized
    {
        get => _unrealized;
        set => SetField(ref _unrealized, value);
    }

    /// <summary>
    /// Realized plus unrealized; null while neither has been reported.
    /// </summary>
    public double? TotalPnL => Realized.HasValue || Unrealized.HasValue
        ? Realized.GetValueOrDefault() + Unrealized.GetValueOrDefault()
        : null;

    public double Equity => StartingCapital + TotalPnL.GetValueOrDefault();

    /// <summary>
    /// The available balance the provider reported, or else equity less the margin the open
    /// positions tie up.
    /// </summary>
    public double BuyingPower => ExternalAvailableBalance
        ?? Equity - GetPositionsSnapshot().Sum(position => position.MarginRequirement);

    /// <summary>
    /// Margin the open positions tie up.
    /// </summary>
    public double UsedMargin => GetPositionsSnapshot().Sum(position => position.MarginRequirement);

    /// <summary>
    /// Equity not tied up as margin.
    /// </summary>
    public double ExcessMargin => Equity - UsedMargin;

    public int SelectedLeverage
    {
        get => _selectedLeverage;
        set => SetField(ref _selectedLeverage, value);
    }

    public double SimulationCommissionPerOrder { get; set; }

    public double SimulationCommissionPerUnit { get; set; }

    public double? AutoLiquidateThreshold { get; set; }

    public DateTime? AutoLiquidateThresholdTime { get; set; }

    public IReadOnlyList<Position> Positions => GetPositionsSnapshot();

    /// <summary>
    /// The provider's name for the account when it gave one; otherwise the connection name, with
    /// the broker account id or the account type added.
    /// </summary>
    public string TradingDisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(ProviderDisplayName))
                return ProviderDisplayName;

            string name = Connection?.Name ?? LocalId ?? "Account";
            if (AccountType != AccountType.Broker)
                return $"{name} ({AccountType.Description()})";

            return string.IsNullOrWhiteSpace(ExternalAccountId) ? name : $"{name} {ExternalAccountId}";
        }
    }

    /// <summary>
    /// The available balance when reported, else the equity, with the account currency (USD when
    /// unknown).
    /// </summary>
    public string BalanceDisplay =>
        $"{(ExternalAvailableBalance ?? Equity).ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} {ExternalAccountCurrency ?? "USD"}";

    public IReadOnlyList<Order> GetOrdersSnapshot()
    {
        lock (_gate)
        {
            return _orders.ToList();
        }
    }

    public IReadOnlyList<Position> GetPositionsSnapshot()
    {
        lock (_gate)
        {
            return _positions.ToList();
        }
    }

    /// <summary>
    /// Ties the account to a connection and listens to its client's order, position and account
    /// callbacks. A previous connection's (or previous client's) callbacks are released first.
    /// </summary>
    public void InitConnection(ConnectionBase connection)
    {
        if (Connection != null && !ReferenceEquals(Connection, connection))
            UnsubscribeServer(Connection);

        Connection = connection;
        SubscribeServer();
        RefreshDisplayMetadata();
    }

    /// <summary>
    /// Stops listening to the connection's client; the account keeps its connection, orders and
    /// positions.
    /// </summary>
    public void UnsubscribeServer(ConnectionBase connection)
    {
        if (connection == null || !ReferenceEquals(connection, Connection))
            return;

        var client = _subscribedClient;
        _subscribedClient = null;
        if (client == null)
            return;

        client.OrderStatusChanged -= ClientOrderStatusChanged;
        client.PositionChanged -= ClientPositionChanged;
        client.AccountChanged -= ClientAccountChanged;
    }

    /// <summary>
    /// Stops listening to the provider. The order book and positions stay as they were.
    /// </summary>
    public void Disconnect()
    {
        UnsubscribeServer(Connection);
    }

    public void RefreshDisplayMetadata()
    {
        OnPropertyChanged(nameof(TradingDisplayName));
        OnPropertyChanged(nameof(BalanceDisplay));
    }

    /// <summary>
    /// Adds the order to the book, or replaces the tracked order with the same Guid.
    /// </summary>
    public void AddOrder(Order order)
    {
        if (order == null)
            return;

        OrderChangeAction action;
        lock (_gate)
        {
            int index = _orders.FindIndex(existing => IsSameOrder(existing, order));
            if (index >= 0)
            {
                _orders[index] = order;
                action = OrderChangeAction.Update;
            }
            else
            {
                _orders.Add(order);
                action = OrderChangeAction.Add;
            }
        }

        RaiseOrdersChanged(action, order);
    }

    public void RemoveOrder(string orderId)
    {
        Order removed = FindOrder(orderId);
        if (removed == null)
            return;

        lock (_gate)
        {
            _orders.Remove(removed);
        }

        RaiseOrdersChanged(OrderChangeAction.Remove, removed);
    }

    /// <summary>
    /// Sends an order that is already filled in to the provider, tracking it in the book first.
    /// The instrument, when given, replaces the order's; the account id and scope key fill in what
    /// the order leaves blank. A local paper account keeps the order working here without routing
    /// it. A routing failure marks the order Rejected and is rethrown.
    /// </summary>
    public async Task<Order> SubmitPreparedOrderAsync(Order order, Instrument instrument, double? immediateMarketPrice = null)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (instrument != null)
            order.Instrument = instrument;
        if (string.IsNullOrWhiteSpace(order.ExternalAccountId))
            order.ExternalAccountId = ExternalAccountId;
        if (string.IsNullOrWhiteSpace(order.ProviderScopeKey))
            order.ProviderScopeKey = ProviderScopeKey;
        if (order.OrderInitDate == default)
            order.OrderInitDate = DateTime.Now;
        if (order.RemainingQuantity <= 0)
            order.RemainingQuantity = Math.Max(0, order.Quantity - order.FilledQuantity);

        if (FindOrder(order.Guid) == null)
            AddOrder(order);

        if (AccountType == AccountType.LocalPaper)
        {
            PaperExchange.Submit(order);
            return order;
        }

        var client = Connection?.Client ?? throw new InvalidOperationException($"Account {TradingDisplayName} has no connection to route the order.");
        UpdateOrderState(order, OrderState.Submitted);
        try
        {
            await client.SubmitOrder(new SubmitOrderRequest
            {
                Order = order,
                ExternalAccountId = order.ExternalAccountId,
                ProviderScopeKey = order.ProviderScopeKey
            }).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            UpdateOrderState(order, OrderState.Rejected);
            LogController.Print($"Order {order.Name ?? order.Guid} was not submitted on {TradingDisplayName}: {exception.Message}", true);
            throw;
        }

        return order;
    }

    /// <summary>
    /// Cancels the tracked order whose Guid or provider id is orderId. An order in a final state,
    /// or one not tracked here, is left alone.
    /// </summary>
    public void CancelOrder(string orderId)
    {
        Order order = FindOrder(orderId);
        if (order == null || IsFinal(order.OrderState))
            return;

        if (AccountType == AccountType.LocalPaper)
        {
            PaperExchange.Cancel(order);
            return;
        }

        UpdateOrderState(order, OrderState.CancelPending);
        Route(client => client.CancelOrder(new CancelOrderRequest
        {
            Order = order,
            ExternalAccountId = order.ExternalAccountId ?? ExternalAccountId,
            ProviderScopeKey = order.ProviderScopeKey ?? ProviderScopeKey
        }), order, "cancel");
    }

    public void ChangeOrderQuantity(string orderId, double quantity)
    {
        Order order = FindOrder(orderId);
        if (order == null || IsFinal(order.OrderState) || quantity <= 0)
            return;

        order.Quantity = quantity;
        order.RemainingQuantity = Math.Max(0, quantity - order.FilledQuantity);
        SendChange(order);
    }

    /// <summary>
    /// Moves the order's price: the stop price of a stop-market or MIT order, the limit price of
    /// any other order.
    /// </summary>
    public void ChangeOrderPrice(string orderId, double price)
    {
        Order order = FindOrder(orderId);
        if (order == null || IsFinal(order.OrderState) || price <= 0)
            return;

        if (order.OrderType is OrderType.StopMarket or OrderType.MIT)
            order.StopPrice = price;
        else
            order.LimitPrice = price;

        SendChange(order);
    }

    /// <summary>
    /// Moves the order's stop price (its trigger).
    /// </summary>
    public void ChangeOrderStopPrice(string orderId, double stopPrice)
    {
        Order order = FindOrder(orderId);
        if (order == null || IsFinal(order.OrderState) || stopPrice <= 0)
            return;

        order.StopPrice = stopPrice;
        SendChange(order);
    }

    /// <summary>
    /// Cancels the tracked order whose Guid or provider id is orderId and waits until the cancel is
    /// done (local paper) or sent. True as well when the order is already final (nothing is left
    /// to cancel); false when the order is not tracked here; a routing failure is thrown.
    /// </summary>
    public async Task<bool> CancelOrderAsync(string orderId)
    {
        Order order = FindOrder(orderId);
        if (order == null)
            return false;
        if (IsFinal(order.OrderState))
            return true;

        if (AccountType == AccountType.LocalPaper)
            return PaperExchange.Cancel(order);

        var client = Connection?.Client ?? throw new InvalidOperationException($"Account {TradingDisplayName} has no connection to route the cancel.");
        UpdateOrderState(order, OrderState.CancelPending);
        await client.CancelOrder(new CancelOrderRequest
        {
            Order = order,
            ExternalAccountId = order.ExternalAccountId ?? ExternalAccountId,
            ProviderScopeKey = order.ProviderScopeKey ?? ProviderScopeKey
        }).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Changes the quantity, the limit price (price) and the stop price (trigger) of a tracked
    /// order; a null or non-positive value keeps the current one. True as well when nothing would
    /// change; false when the order is not tracked here or already final; a routing failure is thrown.
    /// </summary>
    public async Task<bool> ChangeOrderAsync(string orderId, double? quantity, double? price, double? trigger)
    {
        Order order = FindOrder(orderId);
        if (order == null || IsFinal(order.OrderState))
            return false;

        bool changes = (quantity > 0 && quantity != order.Quantity)
                       || (price > 0 && price != order.LimitPrice)
                       || (trigger > 0 && trigger != order.StopPrice);
        if (!changes)
            return true;

        if (quantity > 0)
        {
            order.Quantity = quantity.Value;
            order.RemainingQuantity = Math.Max(0, quantity.Value - order.FilledQuantity);
        }
        if (price > 0)
            order.LimitPrice = price.Value;
        if (trigger > 0)
            order.StopPrice = trigger.Value;

        if (AccountType == AccountType.LocalPaper)
            return PaperExchange.Change(order);

        var client = Connection?.Client ?? throw new InvalidOperationException($"Account {TradingDisplayName} has no connection to route the change.");
        UpdateOrderState(order, OrderState.ChangePending);
        await client.ChangeOrder(new ChangeOrderRequest
        {
            Order = order,
            ExternalAccountId = order.ExternalAccountId ?? ExternalAccountId,
            ProviderScopeKey = order.ProviderScopeKey ?? ProviderScopeKey
        }).ConfigureAwait(false);
        return true;
    }

    public override string ToString()
    {
        return TradingDisplayName;
    }

    /// <summary>
    /// The local paper account's exchange, made on first use, on the account's connection.
    /// </summary>
    private LocalPaperExchange PaperExchange
    {
        get
        {
            lock (_gate)
            {
                if (_paperExchange == null)
                {
                    _paperExchange = new LocalPaperExchange(Connection);
                    _paperExchange.OrderStatusChanged += PaperExchangeOrderStatusChanged;
                    _paperExchange.AccountChanged += PaperExchangeAccountChanged;
                }

                return _paperExchange;
            }
        }
    }

    /// <summary>
    /// A fill changes the positions first, so listeners of the order see the position it left.
    /// </summary>
    private void PaperExchangeOrderStatusChanged(object sender, ExchangeOrderStatusEventArgs e)
    {
        if (e?.Order == null)
            return;

        if (e.Order.OrderState == OrderState.Filled)
            SyncPaperPositions(e.Order.Instrument);
        RaiseOrdersChanged(OrderChangeAction.Update, e.Order);
    }

    private void PaperExchangeAccountChanged(object sender, AccountEventArgs e)
    {
        Realized = e.Realized;
        Unrealized = e.Unrealized;
        OnPropertyChanged(nameof(TotalPnL));
        OnPropertyChanged(nameof(Equity));
        RefreshDisplayMetadata();
    }

    /// <summary>
    /// Takes the exchange's open positions: new ones are added, those of the filled instrument
    /// updated, closed ones removed.
    /// </summary>
    private void SyncPaperPositions(Instrument filledInstrument)
    {
        var open = _paperExchange.GetPositionsSnapshot();
        var changes = new List<(PositionChangeAction Action, Position Position)>();
        lock (_gate)
        {
            foreach (var held in _positions.Where(held => !open.Contains(held)).ToList())
            {
                _positions.Remove(held);
                changes.Add((PositionChangeAction.Remove, held));
            }

            foreach (var position in open)
            {
                if (!_positions.Contains(position))
                {
                    _positions.Add(position);
                    changes.Add((PositionChangeAction.Add, position));
                }
                else if (InstrumentProviderIdentity.Equals(position.Instrument, filledInstrument))
                {
                    changes.Add((PositionChangeAction.Update, position));
                }
            }
        }

        foreach (var (action, position) in changes)
            OnPositionsChanged?.Invoke(this, new PositionChangeEventArgs(action, new[] { position }));
        OnPropertyChanged(nameof(BuyingPower));
    }

    private void SendChange(Order order)
    {
        if (AccountType == AccountType.LocalPaper)
        {
            PaperExchange.Change(order);
            return;
        }

        UpdateOrderState(order, OrderState.ChangePending);
        Route(client => client.ChangeOrder(new ChangeOrderRequest
        {
            Order = order,
            ExternalAccountId = order.ExternalAccountId ?? ExternalAccountId,
            ProviderScopeKey = order.ProviderScopeKey ?? ProviderScopeKey
        }), order, "change");
    }

    private void Route(Func<IDataProviderClient, Task> send, Order order, string operation)
    {
        var client = Connection?.Client;
        if (client == null)
        {
            LogController.Print($"Order {operation} on {TradingDisplayName} failed: the account has no connection.", true);
            return;
        }

        send(client).ContinueWith(task =>
            LogController.Print($"Order {operation} for {order.Name ?? order.Guid} on {TradingDisplayName} failed: {task.Exception?.GetBaseException().Message}", true),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void SubscribeServer()
    {
        var client = Connection?.Client;
        if (client != null && ReferenceEquals(client, _subscribedClient) && _subscribedConnects != Connection.Connects)
        {
            // A client kept across connects (DxFeed's) dropped the local paper price feeds at the
            // disconnect; they are made again at each connect.
            _subscribedConnects = Connection.Connects;
            _paperExchange?.RenewPriceFeeds();
        }

        if (client == null || ReferenceEquals(client, _subscribedClient))
            return;

        // A client of an earlier session of the same connection is released first.
        UnsubscribeServer(Connection);
        _subscribedClient = client;
        _subscribedConnects = Connection.Connects;
        client.OrderStatusChanged += ClientOrderStatusChanged;
        client.PositionChanged += ClientPositionChanged;
        client.AccountChanged += ClientAccountChanged;
        // The local paper exchange's price feeds were made on the earlier client.
        _paperExchange?.RenewPriceFeeds();
    }

    private void ClientOrderStatusChanged(object sender, IResponse response)
    {
        if (response is not OrderStatusChangedResponse { Order: not null } update ||
            !IsForThisAccount(update.ExternalAccountId, update.ProviderScopeKey))
            return;

        Order reported = update.Order;
        OrderChangeAction action;
        Order changed;
        lock (_gate)
        {
            Order tracked = _orders.FirstOrDefault(existing => IsSameOrder(existing, reported));
            if (tracked == null)
            {
                _orders.Add(reported);
                changed = reported;
                action = OrderChangeAction.Add;
            }
            else
            {
                if (!ReferenceEquals(tracked, reported))
                    CopyProviderState(reported, tracked);
                changed = tracked;
                action = OrderChangeAction.Update;
            }
        }

        RaiseOrdersChanged(action, changed);
    }

    /// <summary>
    /// A flat or empty position removes the one held for the same instrument and provider key.
    /// </summary>
    private void ClientPositionChanged(object sender, IResponse response)
    {
        if (response is not PositionChangedResponse { Position: not null } update ||
            !IsForThisAccount(update.ExternalAccountId, update.ProviderScopeKey))
            return;

        Position reported = update.Position;
        PositionChangeAction action;
        Position changed;
        lock (_gate)
        {
            int index = _positions.FindIndex(existing => IsSamePosition(existing, reported));
            bool flat = reported.MarketPosition == MarketPosition.Flat || reported.Quantity == 0;
            if (flat)
            {
                if (index < 0)
                    return;
                changed = _positions[index];
                _positions.RemoveAt(index);
                action = PositionChangeAction.Remove;
            }
            else if (index < 0)
            {
                _positions.Add(reported);
                changed = reported;
                action = PositionChangeAction.Add;
            }
            else
            {
                _positions[index] = reported;
                changed = reported;
                action = PositionChangeAction.Update;
            }
        }

        OnPositionsChanged?.Invoke(this, new PositionChangeEventArgs(action, new[] { changed }));
        OnPropertyChanged(nameof(BuyingPower));
    }

    private void ClientAccountChanged(object sender, IResponse response)
    {
        if (response is not AccountChangedResponse update ||
            !IsForThisAccount(update.ExternalAccountId, update.ProviderScopeKey))
            return;

        if (update.Realized.HasValue)
            Realized = update.Realized;
        if (update.Unrealized.HasValue)
            Unrealized = update.Unrealized;
        if (update.StartingCapital.HasValue)
            StartingCapital = update.StartingCapital.Value;
        if (update.AvailableBalance.HasValue)
            ExternalAvailableBalance = update.AvailableBalance;
        if (!string.IsNullOrWhiteSpace(update.ExternalAccountCurrency))
            ExternalAccountCurrency = update.ExternalAccountCurrency;
        if (update.AutoLiquidateThreshold.HasValue)
            AutoLiquidateThreshold = update.AutoLiquidateThreshold;
        if (update.AutoLiquidateThresholdTime.HasValue)
            AutoLiquidateThresholdTime = update.AutoLiquidateThresholdTime;
        // A name the connection gave the account (e.g. its "<name> Spot") is kept, so accounts of
        // two connections of one provider stay apart; a name the client gave follows the client
        // (e.g. the wallet it now names).
        if (!string.IsNullOrWhiteSpace(update.ProviderDisplayName) &&
            (string.IsNullOrWhiteSpace(ProviderDisplayName) || ProviderDisplayName == _clientDisplayName))
            ProviderDisplayName = _clientDisplayName = update.ProviderDisplayName;

        OnPropertyChanged(nameof(TotalPnL));
        OnPropertyChanged(nameof(Equity));
        RefreshDisplayMetadata();
    }

    private bool IsForThisAccount(string externalAccountId, string providerScopeKey)
    {
        // A local paper account's state comes from its own exchange, never from the client.
        if (AccountType == AccountType.LocalPaper)
            return false;

        return Matches(ExternalAccountId, externalAccountId) && Matches(ProviderScopeKey, providerScopeKey);

        static bool Matches(string own, string reported) =>
            string.IsNullOrWhiteSpace(own) || string.IsNullOrWhiteSpace(reported) ||
            string.Equals(own.Trim(), reported.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private Order FindOrder(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
            return null;

        lock (_gate)
        {
            return _orders.FirstOrDefault(order =>
                string.Equals(order.Guid, orderId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(order.RealGuid, orderId, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(order.Sid, orderId, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static bool IsSameOrder(Order left, Order right)
    {
        if (string.Equals(left.Guid, right.Guid, StringComparison.OrdinalIgnoreCase))
            return true;

        return !string.IsNullOrWhiteSpace(left.RealGuid) &&
               string.Equals(left.RealGuid, right.RealGuid, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSamePosition(Position left, Position right)
    {
        if (!string.IsNullOrWhiteSpace(left.ProviderPositionKey) || !string.IsNullOrWhiteSpace(right.ProviderPositionKey))
            return string.Equals(left.ProviderPositionKey, right.ProviderPositionKey, StringComparison.OrdinalIgnoreCase);

        return InstrumentProviderIdentity.Equals(left.Instrument, right.Instrument) &&
               string.Equals(left.ProviderPositionSide ?? string.Empty, right.ProviderPositionSide ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies what the provider reports about an order onto the tracked order, keeping the
    /// program's own identity and ownership fields.
    /// </summary>
    private static void CopyProviderState(Order reported, Order tracked)
    {
        tracked.OrderState = reported.OrderState;
        tracked.FilledQuantity = reported.FilledQuantity;
        tracked.RemainingQuantity = reported.RemainingQuantity;
        tracked.FillPrice = reported.FillPrice;
        tracked.OrderFillDate = reported.OrderFillDate ?? tracked.OrderFillDate;
        tracked.Fee = reported.Fee;
        tracked.FeeCurrency = reported.FeeCurrency ?? tracked.FeeCurrency;
        if (reported.Quantity > 0)
            tracked.Quantity = reported.Quantity;
        if (reported.LimitPrice > 0)
            tracked.LimitPrice = reported.LimitPrice;
        if (reported.StopPrice > 0)
            tracked.StopPrice = reported.StopPrice;
        if (reported.RealId > 0)
            tracked.RealId = reported.RealId;
        tracked.RealGuid = reported.RealGuid ?? tracked.RealGuid;
        tracked.Sid = reported.Sid ?? tracked.Sid;
    }

    private void UpdateOrderState(Order order, OrderState state)
    {
        order.OrderState = state;
        RaiseOrdersChanged(OrderChangeAction.Update, order);
    }

    internal static bool IsFinal(OrderState state) =>
        state is OrderState.Filled or OrderState.Cancelled or OrderState.Rejected or OrderState.Expired;

    private void RaiseOrdersChanged(OrderChangeAction action, Order order)
    {
        OnOrdersChanged?.Invoke(this, new OrderChangeEventArgs(action, new[] { order }));
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        OnPropertyChanged(propertyName);
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
