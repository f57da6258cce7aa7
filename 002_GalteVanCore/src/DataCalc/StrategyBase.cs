using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc.Optimization;
using GalteVan.Core.DataCalc.Performance;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// Base of strategies: order entry and exits, managed stop-loss / profit target, the
    /// strategy's own position and the backtest figures. Orders placed while calculating history
    /// stay with the strategy for the backtest to fill; in real time they go to Account. The
    /// position follows the fills of the strategy's own orders (OnOrderFilled), whoever reports them.
    /// </summary>
    public abstract class StrategyBase : ScriptBase
    {
        private const string StopLossSignal = "Stop loss";
        private const string ProfitTargetSignal = "Profit target";

        private readonly object _ordersLock = new object();
        private readonly List<(Order Order, TradeSourceType Source)> _orders = new List<(Order, TradeSourceType)>();
        private readonly Dictionary<string, double> _accountedFills = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, ManagedExit> _stopLosses = new Dictionary<string, ManagedExit>(StringComparer.Ordinal);
        private readonly Dictionary<string, ManagedExit> _profitTargets = new Dictionary<string, ManagedExit>(StringComparer.Ordinal);
        private readonly List<Order> _managedExitOrders = new List<Order>();
        private Position _position;
        private Account _account;
        private bool _enabled = true;
        private string _lastEntrySignal = string.Empty;

        protected StrategyBase()
        {
            StrategyOwnerId = LocalId;
            // The optimizer varies the parameters that have a range: the host properties that
            // SdkScriptHostSourceGenerator makes from the SDK's [Parameter(Min, Max)], in their group.
            foreach (var property in GetType().GetProperties())
            {
                if (property.IsDefined(typeof(System.ComponentModel.DataAnnotations.RangeAttribute), true))
                    Optimizer.OptimizerParameters.Add(new OptimizerParameter { Name = property.Name, GroupName = property.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>()?.GroupName });
            }
        }

        /// <summary>
        /// A disabled strategy gets no bar or tick events; turning it off runs OnStrategyStopping.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;

                _enabled = value;
                if (!value)
                    OnStrategyStopping();
                OnPropertyChanged(nameof(Enabled));
            }
        }

        public string StrategyOwnerId { get; set; }

        public Optimizer Optimizer { get; } = new Optimizer();

        public DataSeriesParams DataSeriesSeriesParams => DataCalcContextInternal?.DataSeriesParams;

        /// <summary>
        /// The account real-time orders go to; its order updates move the strategy's position.
        /// </summary>
        public Account Account
        {
            get => _account;
            set
            {
                if (ReferenceEquals(_account, value))
                    return;

                if (_account != null)
                    _account.OnOrdersChanged -= Account_OnOrdersChanged;
                _account = value;
                if (_account != null)
                    _account.OnOrdersChanged += Account_OnOrdersChanged;
            }
        }

        /// <summary>
        /// The strategy's position from its own fills; null before the first fill.
        /// </summary>
        public Position LastPosition => _position;

        public double BacktestStartingCapital { get; set; }

        public double BacktestEquity { get; set; }

        public double BacktestFreeMargin { get; set; }

        public double BacktestUsedMargin { get; set; }

        public double BacktestMaxUsedMargin { get; set; }

        public double BacktestMinFreeMargin { get; set; }

        public double BacktestMinEquity { get; set; }

        public int BacktestMarginRejectedOrders { get; set; }

        /// <summary>
        /// The backtest's equity at the close of each bar of the evaluation range.
        /// </summary>
        public IReadOnlyList<EquityCurvePoint> BacktestEquityCurve { get; set; }

        /// <summary>
        /// Places an order for the strategy. Outside the context's evaluation range (when the
        /// context restricts strategies to it) nothing is placed and null is returned.
        /// </summary>
        public Order SubmitOrder(
            int barsInProgressIndex,
            OrderAction orderAction,
            OrderType orderType,
            double quantity,
            double limitPrice,
            double stopPrice,
            string oco = null,
            string label = null)
        {
            var context = DataCalcContextInternal;
            if (context != null && !context.IsInEvaluationRange())
                return null;

            var realTime = State == State.RealTime;
            var order = new Order
            {
                Name = label,
                Oco = oco,
                Instrument = Instrument,
                OrderAction = orderAction,
                OrderType = orderType,
                Quantity = quantity,
                RemainingQuantity = quantity,
                LimitPrice = limitPrice,
                StopPrice = stopPrice,
                StrategyOwnerId = StrategyOwnerId,
                EnabledStrategyGui = LocalId,
                OrderInitDate = realTime || context == null || CurrentBar <= 0
                    ? System.DateTime.Now
                    : context.GetBarTime(barsInProgressIndex)
            };

            lock (_ordersLock)
            {
                _orders.Add((order, realTime ? TradeSourceType.RealTime : TradeSourceType.Historical));
            }

            if (realTime && Account != null)
            {
                Account.SubmitPreparedOrderAsync(order, Instrument).ContinueWith(
                    task => LogController.Print($"{DisplayName}: order {label} was not placed: {task.Exception?.GetBaseException().Message}"),
                    System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                order.OrderState = OrderState.Working;
            }

            return order;
        }

        /// <summary>
        /// Goes long by quantity at market; a short position is covered first.
        /// </summary>
        public Order EnterLong(double quantity = 1, string signalName = "Long")
        {
            if (_position?.MarketPosition == MarketPosition.Short && _position.Quantity > 0)
                SubmitOrder(0, OrderAction.BuyToCover, OrderType.Market, _position.Quantity, 0, 0, null, "Close position");

            _lastEntrySignal = signalName ?? string.Empty;
            return SubmitOrder(0, OrderAction.Buy, OrderType.Market, quantity, 0, 0, null, signalName);
        }

        /// <summary>
        /// Goes short by quantity at market; a long position is sold first.
        /// </summary>
        public Order EnterShort(double quantity = 1, string signalName = "Short")
        {
            if (_position?.MarketPosition == MarketPosition.Long && _position.Quantity > 0)
                SubmitOrder(0, OrderAction.Sell, OrderType.Market, _position.Quantity, 0, 0, null, "Close position");

            _lastEntrySignal = signalName ?? string.Empty;
            return SubmitOrder(0, OrderAction.SellShort, OrderType.Market, quantity, 0, 0, null, signalName);
        }

        /// <summary>
        /// Sells quantity of a long position (0 or less: all of it); null when not long.
        /// </summary>
        public Order ExitLong(double quantity = 0, string signalName = "Exit long", string fromEntrySignal = "")
        {
            if (_position?.MarketPosition != MarketPosition.Long || _position.Quantity <= 0)
                return null;

            var exitQuantity = quantity > 0 ? Math.Min(quantity, _position.Quantity) : _position.Quantity;
            return SubmitOrder(0, OrderAction.Sell, OrderType.Market, exitQuantity, 0, 0, null, signalName);
        }

        /// <summary>
        /// Covers quantity of a short position (0 or less: all of it); null when not short.
        /// </summary>
        public Order ExitShort(double quantity = 0, string signalName = "Exit short", string fromEntrySignal = "")
        {
            if (_position?.MarketPosition != MarketPosition.Short || _position.Quantity <= 0)
                return null;

            var exitQuantity = quantity > 0 ? Math.Min(quantity, _position.Quantity) : _position.Quantity;
            return SubmitOrder(0, OrderAction.BuyToCover, OrderType.Market, exitQuantity, 0, 0, null, signalName);
        }

        /// <summary>
        /// Protects positions opened by fromEntrySignal (blank: any entry) with a stop at price. The
        /// stop is placed when such a position opens, and at once when one is open.
        /// </summary>
        public void SetStopLoss(string fromEntrySignal, double price) =>
            SetManagedExit(_stopLosses, fromEntrySignal, new ManagedExit(price, false));

        /// <summary>
        /// Like SetStopLoss with the stop ticks away from the average entry price.
        /// </summary>
        public void SetStopLossTicks(string fromEntrySignal, double ticks) =>
            SetManagedExit(_stopLosses, fromEntrySignal, new ManagedExit(ticks, true));

        public void SetProfitTarget(string fromEntrySignal, double price) =>
            SetManagedExit(_profitTargets, fromEntrySignal, new ManagedExit(price, false));

        public void SetProfitTargetTicks(string fromEntrySignal, double ticks) =>
            SetManagedExit(_profitTargets, fromEntrySignal, new ManagedExit(ticks, true));

        /// <summary>
        /// Cancels a working order of the strategy, and with cancelOcoGroup the other working
        /// orders of its OCO group. Real-time orders are cancelled through the account.
        /// </summary>
        public void CancelOrder(Order order, bool cancelOcoGroup)
        {
            if (order == null)
                return;

            var targets = new List<Order> { order };
            if (cancelOcoGroup && !string.IsNullOrWhiteSpace(order.Oco))
                targets.AddRange(GetOrders(TradeSourceType.Total).Where(other => !ReferenceEquals(other, order) && other.Oco == order.Oco));

            foreach (var target in targets.Where(IsWorking))
            {
                if (Account != null && Account.GetOrdersSnapshot().Any(tracked => ReferenceEquals(tracked, target)))
                    Account.CancelOrder(target.Guid);
                else
                    target.OrderState = OrderState.Cancelled;
            }
        }

        /// <summary>
        /// The strategy's orders placed while calculating history, in real time, or both (Total).
        /// </summary>
        public IReadOnlyList<Order> GetOrders(TradeSourceType source)
        {
            lock (_ordersLock)
            {
                return _orders
                    .Where(entry => source == TradeSourceType.Total || entry.Source == source)
                    .Select(entry => entry.Order)
                    .ToList();
            }
        }

        /// <summary>
        /// Moves the strategy's position by a fill of one of its orders: buys add, sells take away;
        /// the average entry price is the fills' average while the position grows, stays while it
        /// shrinks, and is the fill price when the position turns over. An entry that leaves a
        /// position open places the managed stop and target for it; a flat position cancels them.
        /// </summary>
        public void OnOrderFilled(Order order, double quantity, double price)
        {
            if (order == null || quantity <= 0)
                return;

            var signedFill = order.OrderAction is OrderAction.Buy or OrderAction.BuyToCover ? quantity : -quantity;
            var current = _position == null ? 0d
                : _position.MarketPosition == MarketPosition.Long ? _position.Quantity
                : _position.MarketPosition == MarketPosition.Short ? -_position.Quantity
                : 0d;
            var next = current + signedFill;
            var average = _position?.AverageEntryPrice ?? 0d;

            if (Math.Abs(next) < 1e-12)
                average = 0;
            else if (current == 0 || Math.Sign(next) != Math.Sign(current))
                average = price;
            else if (Math.Abs(next) > Math.Abs(current))
                average = (Math.Abs(current) * average + quantity * price) / Math.Abs(next);

            _position ??= new Position { Instrument = Instrument, StrategyOwnerId = StrategyOwnerId, EnabledStrategyGui = LocalId };
            _position.Quantity = Math.Abs(next) < 1e-12 ? 0 : Math.Abs(next);
            _position.MarketPosition = _position.Quantity == 0 ? MarketPosition.Flat
                : next > 0 ? MarketPosition.Long : MarketPosition.Short;
            _position.AverageEntryPrice = average;
            _position.IsRealTime = State == State.RealTime;

            if (_position.MarketPosition == MarketPosition.Flat)
            {
                CancelManagedExits(order);
            }
            else if (!_managedExitOrders.Contains(order))
            {
                if (!string.IsNullOrEmpty(order.Name) && Math.Abs(next) > Math.Abs(current))
                    _lastEntrySignal = order.Name;
                PlaceManagedExits();
            }
        }

        /// <summary>
        /// Forgets orders and position (the evaluation range starts, or a new run).
        /// </summary>
        internal void ResetTradingState()
        {
            lock (_ordersLock)
            {
                _orders.Clear();
                _accountedFills.Clear();
            }

            _managedExitOrders.Clear();
            _position = null;
        }

        protected virtual void OnStrategyStopping()
        {
        }

        private void SetManagedExit(Dictionary<string, ManagedExit> exits, string fromEntrySignal, ManagedExit exit)
        {
            exits[fromEntrySignal ?? string.Empty] = exit;
            if (_position != null && _position.MarketPosition != MarketPosition.Flat)
                PlaceManagedExits();
        }

        private void PlaceManagedExits()
        {
            CancelManagedExits();
            var position = _position;
            if (position == null || position.MarketPosition == MarketPosition.Flat || position.Quantity <= 0)
                return;

            var stop = FindExit(_stopLosses);
            var target = FindExit(_profitTargets);
            if (stop == null && target == null)
                return;

            var isLong = position.MarketPosition == MarketPosition.Long;
            var action = isLong ? OrderAction.Sell : OrderAction.BuyToCover;
            var oco = stop != null && target != null ? Ctx.Orders.CreateOcoGroup("SLPT") : null;
            if (stop != null)
            {
                var stopPrice = stop.IsTicks
                    ? position.AverageEntryPrice + (isLong ? -1 : 1) * stop.Value * TickSize
                    : stop.Value;
                AddManagedExit(SubmitOrder(0, action, OrderType.StopMarket, position.Quantity, 0, stopPrice, oco, StopLossSignal));
            }

            if (target != null)
            {
                var targetPrice = target.IsTicks
                    ? position.AverageEntryPrice + (isLong ? 1 : -1) * target.Value * TickSize
                    : target.Value;
                AddManagedExit(SubmitOrder(0, action, OrderType.Limit, position.Quantity, targetPrice, 0, oco, ProfitTargetSignal));
            }
        }

        private void AddManagedExit(Order order)
        {
            if (order != null)
                _managedExitOrders.Add(order);
        }

        private ManagedExit FindExit(Dictionary<string, ManagedExit> exits)
        {
            if (exits.TryGetValue(_lastEntrySignal, out var exit))
                return exit;
            return exits.TryGetValue(string.Empty, out exit) ? exit : null;
        }

        private void CancelManagedExits(Order filled = null)
        {
            foreach (var order in _managedExitOrders.Where(order => !ReferenceEquals(order, filled)).ToList())
                CancelOrder(order, false);
            _managedExitOrders.Clear();
        }

        private void Account_OnOrdersChanged(object sender, OrderChangeEventArgs e)
        {
            if (e?.Orders == null)
                return;

            foreach (var order in e.Orders)
            {
                double delta;
                lock (_ordersLock)
                {
                    if (order == null || !_orders.Any(entry => ReferenceEquals(entry.Order, order) || entry.Order.Guid == order.Guid))
                        continue;

                    _accountedFills.TryGetValue(order.Guid, out var accounted);
                    delta = order.FilledQuantity - accounted;
                    if (delta <= 0)
                        continue;
                    _accountedFills[order.Guid] = order.FilledQuantity;
                }

                OnOrderFilled(order, delta, order.FillPrice);
            }
        }

        private static bool IsWorking(Order order) =>
            order.OrderState is OrderState.Initialized or OrderState.Submitted or OrderState.Accepted or
                OrderState.AcceptedByRisk or OrderState.TriggerPending or OrderState.Working or OrderState.PartFilled;

        private sealed record ManagedExit(double Value, bool IsTicks);
    }
}
