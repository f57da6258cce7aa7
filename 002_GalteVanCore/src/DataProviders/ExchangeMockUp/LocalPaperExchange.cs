using System;
using System.Collections.Generic;
using System.Linq;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.ExchangeMockUp;

/// <summary>
/// The exchange a local paper account trades on. It keeps the account's working orders and net
/// positions and fills the orders against the prices of the account's connection: the close of
/// each bar or tick its live data brings, subscribed per instrument when the first order for it
/// arrives. Orders fill whole: a market order at the last price, a limit order once the price is
/// at or through its limit, a stop once the price trades through it (a stop-limit then rests as a
/// limit). When an order of an OCO group fills, the group's other working orders are cancelled.
/// Every order change is raised as OrderStatusChanged; every fill or move of an open position's
/// price as AccountChanged, with the realized and the open profit. At each connect the connection's
/// client takes the feeds again (RenewPriceFeeds); of the prices a feed replays from before it
/// was made, only the last counts.
/// </summary>
public class LocalPaperExchange
{
    private readonly object _gate = new object();
    private readonly ConnectionBase _connection;
    private readonly List<Order> _workingOrders = new List<Order>();
    private readonly HashSet<string> _acceptedOrderIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<Order> _triggeredStopLimits = new HashSet<Order>();
    private readonly Dictionary<string, Position> _positions = new Dictionary<string, Position>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _lastPrices = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _priceFeeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private double _realized;

    public LocalPaperExchange(ConnectionBase connection)
    {
        _connection = connection;
    }

    public event EventHandler<ExchangeOrderStatusEventArgs> OrderStatusChanged;

    public event EventHandler<AccountEventArgs> AccountChanged;

    public IReadOnlyList<Position> GetPositionsSnapshot()
    {
        lock (_gate)
        {
            return _positions.Values.ToList();
        }
    }

    /// <summary>
    /// Accepts the order as working and fills it at once when the price allows. An order id that
    /// was accepted before is ignored, as an exchange ignores a repeated client order id; an order
    /// without a quantity, or of a type other than market, limit, stop-market and stop-limit, is
    /// rejected. An order without an instrument has no price to fill against and stays working.
    /// </summary>
    public void Submit(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);
        var key = GetInstrumentKey(order.Instrument);
        var changed = new List<Order>();
        var filled = false;
        lock (_gate)
        {
            if (!_acceptedOrderIds.Add(order.Guid ?? string.Empty))
                return;

            if (!(order.Quantity > 0)
                || order.OrderType is not (OrderType.Market or OrderType.Limit or OrderType.StopMarket or OrderType.StopLimit))
            {
                order.OrderState = OrderState.Rejected;
                changed.Add(order);
            }
            else
            {
                order.OrderState = OrderState.Working;
                order.RemainingQuantity = order.Quantity - order.FilledQuantity;
                _workingOrders.Add(order);
                changed.Add(order);
                if (key != null && _lastPrices.TryGetValue(key, out var price))
                    filled = Match(key, price, changed);
            }
        }

        Raise(changed, filled);
        if (key != null && order.OrderState != OrderState.Rejected)
            EnsurePriceFeed(order.Instrument, key);
    }

    /// <summary>
    /// False when the order is not working here.
    /// </summary>
    public bool Cancel(Order order)
    {
        lock (_gate)
        {
            if (order == null || !_workingOrders.Remove(order))
                return false;

            _triggeredStopLimits.Remove(order);
            order.OrderState = OrderState.Cancelled;
        }

        Raise(new List<Order> { order }, false);
        return true;
    }

    /// <summary>
    /// Takes the order's new quantity and prices, already set on it, and matches it against the
    /// last price again. False when the order is not working here.
    /// </summary>
    public bool Change(Order order)
    {
        var changed = new List<Order>();
        var filled = false;
        lock (_gate)
        {
            if (order == null || !_workingOrders.Contains(order))
                return false;

            changed.Add(order);
            var key = GetInstrumentKey(order.Instrument);
            if (key != null && _lastPrices.TryGetValue(key, out var price))
                filled = Match(key, price, changed);
        }

        Raise(changed, filled);
        return true;
    }

    private void OnPrice(string key, double price)
    {
        if (!(price > 0) || !double.IsFinite(price))
            return;

        var changed = new List<Order>();
        bool accountChanged;
        lock (_gate)
        {
            _lastPrices[key] = price;
            accountChanged = Match(key, price, changed);
            if (_positions.TryGetValue(key, out var position))
            {
                position.Price = price;
                position.Unrealized = OpenProfit(position);
                accountChanged = true;
            }
        }

        Raise(changed, accountChanged);
    }

    /// <summary>
    /// Fills what the price reaches, in the order the orders came in; true when something filled.
    /// </summary>
    private bool Match(string key, double price, List<Order> changed)
    {
        var filledAny = false;
        foreach (var order in _workingOrders.Where(order => GetInstrumentKey(order.Instrument) == key).ToList())
        {
            if (!_workingOrders.Contains(order) || !Reaches(order, price))
                continue;

            _workingOrders.Remove(order);
            _triggeredStopLimits.Remove(order);
            order.FilledQuantity = order.Quantity;
            order.RemainingQuantity = 0;
            order.FillPrice = price;
            order.OrderFillDate = DateTime.Now;
            order.OrderState = OrderState.Filled;
            ApplyFill(key, order, price);
            if (!changed.Contains(order))
                changed.Add(order);
            filledAny = true;

            if (string.IsNullOrWhiteSpace(order.Oco))
                continue;

            foreach (var sibling in _workingOrders.Where(other =>
                         string.Equals(other.Oco, order.Oco, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                _workingOrders.Remove(sibling);
                _triggeredStopLimits.Remove(sibling);
                sibling.OrderState = OrderState.Cancelled;
                if (!changed.Contains(sibling))
                    changed.Add(sibling);
            }
        }

        return filledAny;
    }

    private bool Reaches(Order order, double price)
    {
        var isBuy = order.OrderAction is OrderAction.Buy or OrderAction.BuyToCover;
        switch (order.OrderType)
        {
            case OrderType.Market:
                return true;
            case OrderType.Limit:
                return isBuy ? price <= order.LimitPrice : price >= order.LimitPrice;
            case OrderType.StopMarket:
                return isBuy ? price >= order.StopPrice : price <= order.StopPrice;
            case OrderType.StopLimit:
                if (!_triggeredStopLimits.Contains(order))
                {
                    if (!(isBuy ? price >= order.StopPrice : price <= order.StopPrice))
                        return false;
                    _triggeredStopLimits.Add(order);
                }

                return isBuy ? price <= order.LimitPrice : price >= order.LimitPrice;
            default:
                return false;
        }
    }

    /// <summary>
    /// Nets the fill into the instrument's position. The part that reduces the position realizes
    /// (fill - entry) x quantity x multiplier, with the sign of the position; a part beyond it opens
    /// the other side at the fill price. A position that ends flat is removed.
    /// </summary>
    private void ApplyFill(string key, Order order, double price)
    {
        var fillSigned = order.OrderAction is OrderAction.Buy or OrderAction.BuyToCover ? order.Quantity : -order.Quantity;
        _positions.TryGetValue(key, out var position);
        var currentSigned = position == null ? 0 : position.MarketPosition == MarketPosition.Short ? -position.Quantity : position.Quantity;
        var entry = position?.AverageEntryPrice ?? price;
        var resultSigned = currentSigned + fillSigned;

        if (currentSigned != 0 && Math.Sign(currentSigned) != Math.Sign(fillSigned))
        {
            var closed = Math.Min(Math.Abs(currentSigned), Math.Abs(fillSigned));
            _realized += (price - entry) * closed * Math.Sign(currentSigned) * Multiplier(order.Instrument);
            if (Math.Abs(resultSigned) > 0.00000001d && Math.Sign(resultSigned) != Math.Sign(currentSigned))
                entry = price;
        }
        else
        {
            entry = (Math.Abs(currentSigned) * entry + Math.Abs(fillSigned) * price) / Math.Abs(resultSigned);
        }

        if (Math.Abs(resultSigned) <= 0.00000001d)
        {
            _positions.Remove(key);
            return;
        }

        if (position == null)
        {
            position = new Position
            {
                Instrument = order.Instrument,
                EntryDate = DateTime.Now,
                Leverage = Math.Max(1, order.Leverage),
                IsRealTime = true
            };
            _positions[key] = position;
        }

        position.MarketPosition = resultSigned > 0 ? MarketPosition.Long : MarketPosition.Short;
        position.Quantity = Math.Abs(resultSigned);
        position.AverageEntryPrice = entry;
        position.Price = price;
        position.Unrealized = OpenProfit(position);
    }

    private static double OpenProfit(Position position)
    {
        var sign = position.MarketPosition == MarketPosition.Short ? -1 : 1;
        return (position.Price - position.AverageEntryPrice) * position.Quantity * sign * Multiplier(position.Instrument);
    }

    private static double Multiplier(Instrument instrument) => instrument?.Multiplier is > 0 ? instrument.Multiplier.Value : 1d;

    private static string GetInstrumentKey(Instrument instrument)
    {
        var symbol = instrument?.Symbol ?? instrument?.LocalSymbol ?? instrument?.DpId;
        return string.IsNullOrWhiteSpace(symbol) ? null : symbol.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// At each connect, on a new client or on one kept from the session before (whose disconnect
    /// dropped its live subscriptions, as DxFeed's does), the feeds of the working orders' and open
    /// positions' instruments are made again on the connection's current one, and a last price of
    /// the earlier session is no longer filled against.
    /// </summary>
    public void RenewPriceFeeds()
    {
        List<Instrument> instruments;
        lock (_gate)
        {
            _priceFeeds.Clear();
            _lastPrices.Clear();
            instruments = _workingOrders.Select(order => order.Instrument).Concat(_positions.Values.Select(position => position.Instrument)).ToList();
        }

        foreach (var instrument in instruments.Where(instrument => GetInstrumentKey(instrument) != null))
            EnsurePriceFeed(instrument, GetInstrumentKey(instrument));
    }

    /// <summary>
    /// One live subscription per instrument on the connection's client. Without a client, or when
    /// it refuses, orders wait for prices that do not come; that is logged.
    /// </summary>
    private void EnsurePriceFeed(Instrument instrument, string key)
    {
        lock (_gate)
        {
            if (!_priceFeeds.Add(key))
                return;
        }

        var client = _connection?.Client;
        try
        {
            var request = client?.GetLiveDataRequest(new DataSeriesParams
            {
                Instrument = instrument,
                DataSeriesType = DataSeriesType.Tick,
                DataSeriesValue = 1,
                // A period up to now, as a chart's series carries one (its range ends today).
                PeriodStart = DateTime.UtcNow.Date,
                PeriodEnd = DateTime.UtcNow
            });
            if (request == null)
                throw new InvalidOperationException("the connection gives no live data");

            // Each trade made after the feed was made meets the orders, in order; of the trades it
            // replays from before, only the last.
            var made = DateTime.UtcNow;
            client.SubscribeToLive(request, (_, candles) =>
            {
                var trades = candles?.Where(candle => candle != null && candle.C > 0).ToList() ?? new List<ICandle>();
                foreach (var trade in trades.Where((trade, i) => trade.t >= made || i == trades.Count - 1 || trades[i + 1].t >= made))
                    OnPrice(key, trade.C);
            });
        }
        catch (Exception exception)
        {
            lock (_gate)
            {
                _priceFeeds.Remove(key);
            }

            LogController.Print($"Local paper prices for {key} on {_connection?.Name} are unavailable: {exception.Message}", true);
        }
    }

    private void Raise(List<Order> changed, bool accountChanged)
    {
        foreach (var order in changed)
            OrderStatusChanged?.Invoke(this, new ExchangeOrderStatusEventArgs(order));

        if (!accountChanged)
            return;

        double realized;
        double unrealized;
        lock (_gate)
        {
            realized = _realized;
            unrealized = _positions.Values.Sum(position => position.Unrealized ?? 0);
        }

        AccountChanged?.Invoke(this, new AccountEventArgs(realized, unrealized));
    }
}
