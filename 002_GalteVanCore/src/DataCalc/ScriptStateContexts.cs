/*
 * Five small facades give a script scoped access to orders, account figures, its position, logging
 * and runtime state. Each holds the ScriptBase it was built with and resolves everything live from
 * that script or from the session's account for its connection, caching nothing. Order helpers
 * mostly funnel into a private Submit that checks quantity and forwards to the strategy, and
 * strategy-only members throw when the script is not a StrategyBase. When a strategy has no
 * account, cancel and change act on the strategy's own order list instead.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataCalc;

public sealed class ScriptOrdersContext
{
    private readonly ScriptBase _script;

    internal ScriptOrdersContext(ScriptBase script)
    {
        _script = script;
    }

    /// <summary>
    /// Market helpers send zero limit and stop prices and no OCO group; through Submit they throw
    /// on a non-positive quantity or a non-strategy script.
    /// </summary>
    public Order? BuyMarket(double quantity, string signalName = "Buy") =>
        Submit(OrderAction.Buy, OrderType.Market, quantity, 0d, 0d, null, signalName);

    public Order? SellMarket(double quantity, string signalName = "Sell") =>
        Submit(OrderAction.Sell, OrderType.Market, quantity, 0d, 0d, null, signalName);

    public Order? SellShortMarket(double quantity, string signalName = "SellShort") =>
        Submit(OrderAction.SellShort, OrderType.Market, quantity, 0d, 0d, null, signalName);

    public Order? BuyToCoverMarket(double quantity, string signalName = "BuyToCover") =>
        Submit(OrderAction.BuyToCover, OrderType.Market, quantity, 0d, 0d, null, signalName);

    /// <summary>
    /// Entry and exit helpers skip Submit and its quantity check, passing values straight to the
    /// strategy, so the exits' default quantity 0 reaches the strategy as is.
    /// </summary>
    public Order? EnterLong(double quantity = 1, string signalName = "Long") =>
        RequireStrategy().EnterLong(quantity, signalName);

    public Order? EnterShort(double quantity = 1, string signalName = "Short") =>
        RequireStrategy().EnterShort(quantity, signalName);

    public Order? ExitLong(double quantity = 0, string signalName = "Exit long", string fromEntrySignal = "") =>
        RequireStrategy().ExitLong(quantity, signalName, fromEntrySignal);

    public Order? ExitShort(double quantity = 0, string signalName = "Exit short", string fromEntrySignal = "") =>
        RequireStrategy().ExitShort(quantity, signalName, fromEntrySignal);

    /// <summary>
    /// The managed setters reorder arguments: the entry signal goes first to the strategy's method.
    /// </summary>
    public void SetManagedStopLoss(double stopPrice, string fromEntrySignal = "") =>
        RequireStrategy().SetStopLoss(fromEntrySignal, stopPrice);

    public void SetManagedStopLossTicks(double ticks, string fromEntrySignal = "") =>
        RequireStrategy().SetStopLossTicks(fromEntrySignal, ticks);

    public void SetManagedProfitTarget(double targetPrice, string fromEntrySignal = "") =>
        RequireStrategy().SetProfitTarget(fromEntrySignal, targetPrice);

    public void SetManagedProfitTargetTicks(double ticks, string fromEntrySignal = "") =>
        RequireStrategy().SetProfitTargetTicks(fromEntrySignal, ticks);

    /// <summary>
    /// Limit helpers fill the limit slot and zero the stop; the stop helpers below do the reverse
    /// and submit StopMarket.
    /// </summary>
    public Order? BuyLimit(double quantity, double price, string signalName = "BuyLimit", string? oco = null) =>
        Submit(OrderAction.Buy, OrderType.Limit, quantity, price, 0d, oco, signalName);

    public Order? SellLimit(double quantity, double price, string signalName = "SellLimit", string? oco = null) =>
        Submit(OrderAction.Sell, OrderType.Limit, quantity, price, 0d, oco, signalName);

    public Order? SellShortLimit(double quantity, double price, string signalName = "SellShortLimit", string? oco = null) =>
        Submit(OrderAction.SellShort, OrderType.Limit, quantity, price, 0d, oco, signalName);

    public Order? BuyToCoverLimit(double quantity, double price, string signalName = "BuyToCoverLimit", string? oco = null) =>
        Submit(OrderAction.BuyToCover, OrderType.Limit, quantity, price, 0d, oco, signalName);

    public Order? BuyStop(double quantity, double stopPrice, string signalName = "BuyStop", string? oco = null) =>
        Submit(OrderAction.Buy, OrderType.StopMarket, quantity, 0d, stopPrice, oco, signalName);

    public Order? SellStop(double quantity, double stopPrice, string signalName = "SellStop", string? oco = null) =>
        Submit(OrderAction.Sell, OrderType.StopMarket, quantity, 0d, stopPrice, oco, signalName);

    public Order? SellShortStop(double quantity, double stopPrice, string signalName = "SellShortStop", string? oco = null) =>
        Submit(OrderAction.SellShort, OrderType.StopMarket, quantity, 0d, stopPrice, oco, signalName);

    public Order? BuyToCoverStop(double quantity, double stopPrice, string signalName = "BuyToCoverStop", string? oco = null) =>
        Submit(OrderAction.BuyToCover, OrderType.StopMarket, quantity, 0d, stopPrice, oco, signalName);

    /// <summary>
    /// Zero or negative quantity takes the position's whole size. Returns null when there is no
    /// position, it is flat, or the resolved size is not positive; e.g. long 3 with quantity 0
    /// gives a Sell StopMarket for 3.
    /// </summary>
    public Order? SetStopLoss(double stopPrice, double quantity = 0, string signalName = "StopLoss", string? oco = null)
    {
        var strategy = RequireStrategy();
        var position = strategy.LastPosition;
        var resolvedQuantity = ResolveQuantity(quantity, position);
        if (resolvedQuantity <= 0 || position == null || position.MarketPosition == MarketPosition.Flat)
            return null;

        var protectiveAction = position.MarketPosition == MarketPosition.Long
            ? OrderAction.Sell
            : OrderAction.Buy;
        // Working StopMarket orders with the same action and signal name are cancelled first, so a
        // repeat call replaces the stop rather than stacking another.
        CancelWorkingProtectionOrders(strategy, signalName, OrderType.StopMarket, protectiveAction);
        return Submit(protectiveAction, OrderType.StopMarket, resolvedQuantity, 0d, stopPrice, oco, signalName);
    }

    public Order? SetProfitTarget(double limitPrice, double quantity = 0, string signalName = "ProfitTarget", string? oco = null)
    {
        var strategy = RequireStrategy();
        var position = strategy.LastPosition;
        var resolvedQuantity = ResolveQuantity(quantity, position);
        if (resolvedQuantity <= 0 || position == null || position.MarketPosition == MarketPosition.Flat)
            return null;

        var protectiveAction = position.MarketPosition == MarketPosition.Long
            ? OrderAction.Sell
            : OrderAction.Buy;
        // Only working Limit orders with this name and action are replaced, so a stop set by
        // SetStopLoss is left in place.
        CancelWorkingProtectionOrders(strategy, signalName, OrderType.Limit, protectiveAction);
        return Submit(protectiveAction, OrderType.Limit, resolvedQuantity, limitPrice, 0d, oco, signalName);
    }

    /// <summary>
    /// A blank id does nothing. The id may match either Guid or RealGuid, in the account's snapshot
    /// or else among the strategy's own orders (those a backtest fills). An id found in neither is
    /// still passed to the account as is.
    /// </summary>
    public void Cancel(string orderId)
    {
        if (string.IsNullOrWhiteSpace(orderId))
            return;

        var strategy = RequireStrategy();
        var order = strategy.Account?.GetOrdersSnapshot()
            .FirstOrDefault(x => x.Guid == orderId || x.RealGuid == orderId)
            ?? strategy.GetOrders(TradeSourceType.Total).FirstOrDefault(x => x.Guid == orderId || x.RealGuid == orderId);
        // A matched order is cancelled through the strategy; an unmatched id goes to the account,
        // and with no account it is dropped without error.
        if (order != null)
            strategy.CancelOrder(order, false);
        else
            strategy.Account?.CancelOrder(orderId);
    }

    /// <summary>
    /// Works for non-strategy scripts too, using the account of the script's connection. Each
    /// supplied value is sent as its own call, in the order quantity, limit, stop. A strategy
    /// without an account (a backtest) changes its own order in place, as the account would, and
    /// ignores an id that is none of its orders, as Cancel does.
    /// </summary>
    public void Change(
        string orderId,
        double? quantity = null,
        double? limitPrice = null,
        double? stopPrice = null)
    {
        if (string.IsNullOrWhiteSpace(orderId))
            return;

        // The pattern matches only a strategy whose Account is null; a strategy with an account,
        // or any other script, takes the account path below.
        if (_script is StrategyBase { Account: null } strategy)
        {
            var order = strategy.GetOrders(TradeSourceType.Total).FirstOrDefault(x => x.Guid == orderId || x.RealGuid == orderId);
            if (order != null)
            {
                // A found order in a state outside IsWorkingOrder's list is left unchanged.
                if (IsWorkingOrder(order))
                    ChangeOwnOrder(order, quantity, limitPrice, stopPrice);
            }

            return;
        }

        // Throws when neither the strategy nor the session supplies an account. Because each value
        // is a separate call, a throw on a later call leaves earlier changes applied.
        var account = RequireAccount();
        if (quantity.HasValue)
            account.ChangeOrderQuantity(orderId, quantity.Value);
        if (limitPrice.HasValue)
            account.ChangeOrderPrice(orderId, limitPrice.Value);
        if (stopPrice.HasValue)
            account.ChangeOrderStopPrice(orderId, stopPrice.Value);
    }

    public Order? Flatten(string signalName = "Flatten")
    {
        // Sends a market order for the full position on the opposite side, e.g. short 2 gives a
        // Buy of 2; working orders are not touched.
        var position = RequireStrategy().LastPosition;
        if (position == null || position.MarketPosition == MarketPosition.Flat || position.Quantity <= 0d)
            return null;

        var action = position.MarketPosition == MarketPosition.Long ? OrderAction.Sell : OrderAction.Buy;
        return Submit(action, OrderType.Market, position.Quantity, 0d, 0d, null, signalName);
    }

    /// <summary>
    /// Cancels only orders owned by this strategy, matched by StrategyOwnerId or by
    /// EnabledStrategyGui equal to LocalId, both compared ordinally. A blank id on the strategy
    /// never matches. Without an account the strategy's own working orders are cancelled.
    /// </summary>
    public void CancelStrategyWorking(bool currentInstrumentOnly = true)
    {
        var strategy = RequireStrategy();
        var account = strategy.Account;
        // This path ignores currentInstrumentOnly and cancels every working order the strategy
        // holds.
        if (account == null)
        {
            foreach (var order in strategy.GetOrders(TradeSourceType.Total).Where(IsWorkingOrder).ToList())
                strategy.CancelOrder(order, false);
            return;
        }

        // ToList materializes the filtered set before any cancel, so cancellations cannot disturb
        // the enumeration.
        foreach (var order in account.GetOrdersSnapshot()
                     .Where(IsWorkingOrder)
                     .Where(order =>
                         !currentInstrumentOnly ||
                         IsInstrumentMatch(order.Instrument, strategy.Instrument))
                     .Where(order =>
                         (!string.IsNullOrWhiteSpace(strategy.StrategyOwnerId) &&
                          string.Equals(order.StrategyOwnerId, strategy.StrategyOwnerId, StringComparison.Ordinal)) ||
                         (!string.IsNullOrWhiteSpace(strategy.LocalId) &&
                          string.Equals(order.EnabledStrategyGui, strategy.LocalId, StringComparison.Ordinal)))
                     .ToList())
        {
            // Cancels by Guid through the account directly, not through the strategy's CancelOrder
            // as the no-account path does.
            account.CancelOrder(order.Guid);
        }
    }

    /// <summary>
    /// Cancels working orders on the account whatever their owner, filtered only by instrument;
    /// without an account it does nothing.
    /// </summary>
    public void CancelAccountWorking(bool currentInstrumentOnly = true)
    {
        var strategy = RequireStrategy();
        var account = strategy.Account;
        if (account == null)
            return;

        foreach (var order in account.GetOrdersSnapshot()
                     .Where(IsWorkingOrder)
                     .Where(order =>
                         !currentInstrumentOnly ||
                         IsInstrumentMatch(order.Instrument, strategy.Instrument))
                     .ToList())
        {
            account.CancelOrder(order.Guid);
        }
    }

    /// <summary>
    /// Forwards to CancelAccountWorking, so it also cancels orders that other owners placed.
    /// </summary>
    [Obsolete("Account-wide cancellation is ambiguous. Use CancelStrategyWorking or CancelAccountWorking explicitly.")]
    public void CancelAllWorking(bool currentInstrumentOnly = true)
        => CancelAccountWorking(currentInstrumentOnly);

    /// <summary>
    /// A blank prefix falls back to HX and others are trimmed; e.g. " A " yields "A-" plus 32 hex
    /// digits, a new group on every call.
    /// </summary>
    public string CreateOcoGroup(string prefix = "HX")
    {
        var resolvedPrefix = string.IsNullOrWhiteSpace(prefix) ? "HX" : prefix.Trim();
        return $"{resolvedPrefix}-{Guid.NewGuid():N}";
    }

    private Order? Submit(
        OrderAction action,
        OrderType orderType,
        double quantity,
        double limitPrice,
        double stopPrice,
        string? oco,
        string signalName)
    {
        // The quantity check runs before RequireStrategy, so a bad quantity throws
        // ArgumentOutOfRangeException even in a non-strategy script.
        if (quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(quantity), "Order quantity must be greater than zero.");

        return RequireStrategy().SubmitOrder(0, action, orderType, quantity, limitPrice, stopPrice, oco, signalName);
    }

    private static void CancelWorkingProtectionOrders(
        StrategyBase strategy,
        string signalName,
        OrderType orderType,
        OrderAction action)
    {
        if (strategy == null)
            return;

        // A blank signal normalizes to empty and so matches orders whose Name is null, empty or
        // whitespace.
        var normalizedSignal = string.IsNullOrWhiteSpace(signalName) ? string.Empty : signalName.Trim();
        foreach (var order in strategy.GetOrders(TradeSourceType.Total)
                     .Where(order =>
                         IsWorkingOrder(order) &&
                         order.OrderType == orderType &&
                         order.OrderAction == action &&
                         string.Equals(order.Name?.Trim() ?? string.Empty, normalizedSignal, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            strategy.CancelOrder(order, false);
        }
    }

    /// <summary>
    /// What Account.ChangeOrderQuantity, ChangeOrderPrice and ChangeOrderStopPrice do to a tracked
    /// order: a limit price moves the stop of a stop-market or MIT order and the limit of any other,
    /// a stop price moves the stop; non-positive values are ignored.
    /// </summary>
    private static void ChangeOwnOrder(Order order, double? quantity, double? limitPrice, double? stopPrice)
    {
        // A null quantity compares false here. Remaining is clamped at zero: new quantity 5 with 2
        // filled leaves 3, with 7 filled leaves 0.
        if (quantity > 0)
        {
            order.Quantity = quantity.Value;
            order.RemainingQuantity = Math.Max(0, quantity.Value - order.FilledQuantity);
        }

        // Limit is applied before stop, so when both are given for a stop-market or MIT order the
        // stop price is the one that remains.
        foreach (var (price, isStop) in new[] { (limitPrice, false), (stopPrice, true) }.Where(change => change.Item1 > 0))
        {
            if (isStop || order.OrderType is OrderType.StopMarket or OrderType.MIT)
                order.StopPrice = price.Value;
            else
                order.LimitPrice = price.Value;
        }
    }

    /// <summary>
    /// Gate for every strategy-only member; any other ScriptBase gets InvalidOperationException.
    /// </summary>
    private StrategyBase RequireStrategy()
    {
        if (_script is StrategyBase strategy)
            return strategy;

        throw new InvalidOperationException("Ctx.Orders is available only inside StrategyBase scripts.");
    }

    private Account RequireAccount()
    {
        // A strategy's own account wins; otherwise the session account for the script's connection
        // is used, which lets non-strategy scripts change orders.
        var account = (_script as StrategyBase)?.Account ?? Session.Instance.GetAccount(_script.Connection);
        if (account == null)
            throw new InvalidOperationException("No account is available for the current script connection.");

        return account;
    }

    private static double ResolveQuantity(double requestedQuantity, Position? position)
    {
        // A positive request is used as is, even above the position size; otherwise the position's
        // size, or zero without a position.
        if (requestedQuantity > 0d)
            return requestedQuantity;

        return position?.Quantity ?? 0d;
    }

    /// <summary>
    /// Pending, accepted, triggered and part-filled states count as working; every other state, and
    /// a null order, does not.
    /// </summary>
    private static bool IsWorkingOrder(Order order) =>
        order != null && order.OrderState switch
        {
            OrderState.Accepted or
            OrderState.Submitted or
            OrderState.Working or
            OrderState.PartFilled or
            OrderState.Initialized or
            OrderState.TriggerPending or
            OrderState.AcceptedByRisk => true,
            _ => false,
        };

    /// <summary>
    /// Equal non-zero ids match outright. Otherwise symbols must match ignoring case and connection
    /// ids must agree unless either is zero; e.g. ABC on connection 0 matches ABC on connection 4.
    /// </summary>
    private static bool IsInstrumentMatch(Instrument? left, Instrument? right)
    {
        if (left == null || right == null)
            return false;

        if (left.Id != 0 &&
            right.Id != 0 &&
            left.Id == right.Id)
        {
            return true;
        }

        return string.Equals(left.Symbol, right.Symbol, StringComparison.OrdinalIgnoreCase) &&
               (left.ConnectionId == 0 || right.ConnectionId == 0 || left.ConnectionId == right.ConnectionId);
    }
}

/// <summary>
/// Read-only account figures for any script; each read re-resolves the account and falls back to
/// empty, zero or leverage 1 when there is none.
/// </summary>
public sealed class ScriptAccountContext
{
    private readonly ScriptBase _script;

    internal ScriptAccountContext(ScriptBase script)
    {
        _script = script;
    }

    private Account? Account =>
        (_script as StrategyBase)?.Account ?? Session.Instance.GetAccount(_script.Connection);

    /// <summary>
    /// Reports the account type's enum text.
    /// </summary>
    public string Name => Account?.AccountType.ToString() ?? string.Empty;

    /// <summary>
    /// Falls back to the script's own connection name when the account or its connection is
    /// missing.
    /// </summary>
    public string ConnectionName => Account?.Connection?.Name ?? _script.ConnectionName;

    /// <summary>
    /// Balance reports StartingCapital.
    /// </summary>
    public double Balance => Account?.StartingCapital ?? 0d;

    public double Equity => Account?.Equity ?? 0d;

    public double BuyingPower => Account?.BuyingPower ?? 0d;

    public double Realized => Account?.Realized ?? 0d;

    public double Unrealized => Account?.Unrealized ?? 0d;

    public double TotalPnL => Account?.TotalPnL ?? 0d;

    public int Leverage => Account?.SelectedLeverage ?? 1;

    public IReadOnlyList<Order> Orders => Account?.GetOrdersSnapshot() ?? Array.Empty<Order>();

    public IReadOnlyList<Position> Positions => Account?.GetPositionsSnapshot() ?? Array.Empty<Position>();
}

/// <summary>
/// Resolves the position afresh on every property read, so two reads can see different positions.
/// </summary>
public sealed class ScriptPositionContext
{
    private readonly ScriptBase _script;

    internal ScriptPositionContext(ScriptBase script)
    {
        _script = script;
    }

    private Position? Position => ResolvePosition();

    public MarketPosition MarketPosition => Position?.MarketPosition ?? MarketPosition.Flat;

    public double Quantity => Position?.Quantity ?? 0d;

    public double AveragePrice => Position?.AverageEntryPrice ?? 0d;

    public double Unrealized => Position?.Unrealized ?? 0d;

    public int Leverage => Position?.Leverage ?? 1;

    /// <summary>
    /// Either a Flat side or a zero quantity is enough to count as flat.
    /// </summary>
    public bool IsFlat => MarketPosition == MarketPosition.Flat || Quantity == 0d;

    private Position? ResolvePosition()
    {
        // A strategy always reports its LastPosition, even when null; the account lookup serves
        // only other scripts.
        if (_script is StrategyBase strategy)
            return strategy.LastPosition;

        var account = Session.Instance.GetAccount(_script.Connection);
        var instrument = _script.Instrument;
        if (account == null || instrument == null)
            return null;

        // Takes the first snapshot position whose instrument matches by the same rules as the
        // orders context.
        return account.GetPositionsSnapshot()
            .FirstOrDefault(position => IsInstrumentMatch(position.Instrument, instrument));
    }

    private static bool IsInstrumentMatch(Instrument? left, Instrument? right)
    {
        if (left == null || right == null)
            return false;

        if (left.Id != 0 &&
            right.Id != 0 &&
            left.Id == right.Id)
        {
            return true;
        }

        return string.Equals(left.Symbol, right.Symbol, StringComparison.OrdinalIgnoreCase) &&
               (left.ConnectionId == 0 || right.ConnectionId == 0 || left.ConnectionId == right.ConnectionId);
    }
}

/// <summary>
/// Print and Info go through the script, Debug and Error straight to LogController, with a null
/// message sent as empty text.
/// </summary>
public sealed class ScriptLogContext
{
    private readonly ScriptBase _script;

    internal ScriptLogContext(ScriptBase script)
    {
        _script = script;
    }

    public void Print(object? message) => _script.Print(message);

    public void Info(object? message) => _script.Log(message);

    public void Debug(object? message) => LogController.PrintDebug(message?.ToString() ?? string.Empty);

    public void Error(object? message) => LogController.Print(message?.ToString() ?? string.Empty, true);
}

/// <summary>
/// Live views of the script's bar counters and state; CurrentBars is an empty array when the script
/// has no data context.
/// </summary>
public sealed class ScriptRuntimeContext
{
    private readonly ScriptBase _script;

    internal ScriptRuntimeContext(ScriptBase script)
    {
        _script = script;
    }

    public int CurrentBar => _script.CurrentBar;

    public int BarsInProgress => _script.BarsInProgress;

    public int[] CurrentBars => _script.DataCalcContextInternal?.CurrentBarsBySeries ?? Array.Empty<int>();

    public CalculateMode Calculate => _script.Calculate;

    public State State => _script.State;

    public bool IsOptimization => _script.IsOptimization;
}
