using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Performance;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataCalc.Backtesting;

/// <summary>
/// Fills a strategy's working orders on historical bars and keeps its account: trades, equity,
/// margin, liquidation. On each bar the orders working at its open are walked along two price
/// paths, Open-Low-High-Close and Open-High-Low-Close: a market order fills at the open, a limit or
/// stop order at the open when the open is already past its price, else at its price where the
/// path reaches it; a stop-limit fills where its stop is reached if that price is within its
/// limit. Once an order of an OCO group fills, the others of the group do not. Where the two paths
/// fill differently the bar is ambiguous: OhlcStopFirst takes the first path, OhlcVirtualPath the
/// one that leaves less equity at the close, and the bar is recorded. Orders placed while the bar
/// is filled (managed exits) work from the next bar.
/// </summary>
internal sealed class BacktestSimulation
{
    private const string AmbiguityCategory = "IntrabarAmbiguity";

    private readonly StrategyBase _strategy;
    private readonly DataCalcContext _context;
    private readonly HistoricalFillModel _fillModel;
    private readonly BacktestRunner _settings;
    private readonly double _pointValue;
    private readonly bool _isFuture;
    private readonly InstrumentMarketMetadata _metadata;
    private readonly List<Trade> _trades = new List<Trade>();
    private readonly List<BacktestDiagnosticRecord> _diagnostics = new List<BacktestDiagnosticRecord>();
    private readonly List<EquityCurvePoint> _equityCurve = new List<EquityCurvePoint>();

    private double _position;
    private double _averagePrice;
    private DateTime _entryTime;
    private int _entryBar;
    private double _balance;
    private double _cumProfit;

    public BacktestSimulation(StrategyBase strategy, DataCalcContext context, BacktestRunner settings)
    {
        _strategy = strategy;
        _context = context;
        _settings = settings;
        _fillModel = context.DataSeriesParams.HistoricalFillModel;
        var instrument = context.DataSeriesParams.Instrument;
        _metadata = InstrumentMarketMetadataResolver.Resolve(instrument);
        _pointValue = _metadata.ContractMultiplier > 0 ? _metadata.ContractMultiplier : 1d;
        _isFuture = HistoricalMarginPolicy.IsStandardExchangeFuture(instrument);
        _balance = settings.StartingCapital;

        strategy.BacktestStartingCapital = settings.StartingCapital;
        strategy.BacktestEquity = settings.StartingCapital;
        strategy.BacktestFreeMargin = settings.StartingCapital;
        strategy.BacktestUsedMargin = 0;
        strategy.BacktestMaxUsedMargin = 0;
        strategy.BacktestMinFreeMargin = settings.StartingCapital;
        strategy.BacktestMinEquity = settings.StartingCapital;
        strategy.BacktestMarginRejectedOrders = 0;
        strategy.BacktestEquityCurve = _equityCurve;
    }

    public IReadOnlyList<ITrade> Trades => _trades;

    public IReadOnlyList<BacktestDiagnosticRecord> Diagnostics => _diagnostics;

    private bool ChecksMargin => _settings.StartingCapital > 0;

    /// <summary>
    /// Fills the orders working at the open of bar index, then liquidates a position the bar's
    /// worst price leaves without margin, then takes the account figures at the bar's close.
    /// </summary>
    public void FillOnBar(int index)
    {
        var candle = _context.Candles[index];
        var working = _strategy.GetOrders(TradeSourceType.Historical)
            .Where(order => order.OrderState == OrderState.Working)
            .ToList();

        if (working.Count > 0)
        {
            var lowFirst = Walk(working, new[] { candle.O, candle.L, candle.H, candle.C });
            var highFirst = Walk(working, new[] { candle.O, candle.H, candle.L, candle.C });
            var ambiguous = !lowFirst.Select(fill => (fill.Order, fill.Price)).SequenceEqual(highFirst.Select(fill => (fill.Order, fill.Price)));
            var chosen = lowFirst;
            if (ambiguous)
            {
                if (_fillModel == HistoricalFillModel.OhlcVirtualPath && CloseEquity(highFirst, candle.C) < CloseEquity(lowFirst, candle.C))
                    chosen = highFirst;
                _diagnostics.Add(new BacktestDiagnosticRecord
                {
                    Time = candle.t,
                    BarIndex = index + 1,
                    Category = AmbiguityCategory,
                    Detail = $"O-L-H-C: {Describe(lowFirst)}; O-H-L-C: {Describe(highFirst)}; used {(ReferenceEquals(chosen, lowFirst) ? "O-L-H-C" : "O-H-L-C")} ({_fillModel})"
                });
            }

            foreach (var (order, price) in chosen)
            {
                if (order.OrderState == OrderState.Working)
                    Fill(order, price, candle, index + 1, ambiguous, false);
            }
        }

        Liquidate(candle, index + 1);
        TakeFigures(candle);
    }

    private List<(Order Order, double Price)> Walk(IReadOnlyList<Order> orders, double[] path)
    {
        var triggered = orders
            .Select(order => (Order: order, Hit: Trigger(order, path)))
            .Where(entry => entry.Hit.HasValue)
            .OrderBy(entry => entry.Hit.Value.At)
            .ToList();

        var fills = new List<(Order, double)>();
        var filledGroups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (order, hit) in triggered)
        {
            if (!string.IsNullOrWhiteSpace(order.Oco) && !filledGroups.Add(order.Oco))
                continue;
            fills.Add((order, hit.Value.Price));
        }

        return fills;
    }

    private static (double At, double Price)? Trigger(Order order, double[] path)
    {
        var buy = order.OrderAction is OrderAction.Buy or OrderAction.BuyToCover;
        switch (order.OrderType)
        {
            case OrderType.Market:
                return (0, path[0]);
            case OrderType.Limit:
                return Reach(path, order.LimitPrice, buy);
            case OrderType.StopMarket:
                return Reach(path, order.StopPrice, !buy);
            case OrderType.StopLimit:
                var hit = Reach(path, order.StopPrice, !buy);
                return hit.HasValue && (buy ? hit.Value.Price <= order.LimitPrice : hit.Value.Price >= order.LimitPrice) ? hit : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Where along the path (segment number and part of it) the price first is at or below
    /// (below) or at or above the level, and the price there: the open itself, else the level.
    /// </summary>
    private static (double At, double Price)? Reach(double[] path, double level, bool below)
    {
        if (below ? path[0] <= level : path[0] >= level)
            return (0, path[0]);

        for (var i = 1; i < path.Length; i++)
        {
            if (below ? path[i] <= level : path[i] >= level)
                return (i - 1 + (path[i - 1] - level) / (path[i - 1] - path[i]), level);
        }

        return null;
    }

    private double CloseEquity(IEnumerable<(Order Order, double Price)> fills, double close)
    {
        var position = _position;
        var cash = 0d;
        foreach (var (order, price) in fills)
        {
            var signed = Signed(order, order.RemainingQuantity);
            cash -= signed * price * _pointValue;
            position += signed;
        }

        return cash + (position - _position) * close * _pointValue;
    }

    private static string Describe(IEnumerable<(Order Order, double Price)> fills) =>
        string.Join(", ", fills.Select(fill => $"{fill.Order.Name ?? fill.Order.OrderType.ToString()} @ {fill.Price.ToString("0.########", CultureInfo.InvariantCulture)}"));

    private static double Signed(Order order, double quantity) =>
        order.OrderAction is OrderAction.Buy or OrderAction.BuyToCover ? quantity : -quantity;

    /// <summary>
    /// Fills the order at price: an order that grows the position is rejected when the margin it
    /// adds is more than the free margin; the part that reduces the position closes a trade.
    /// </summary>
    private void Fill(Order order, double price, ICandle candle, int bar, bool ambiguous, bool liquidation)
    {
        var quantity = order.RemainingQuantity > 0 ? order.RemainingQuantity : order.Quantity;
        var signed = Signed(order, quantity);
        var next = _position + signed;
        if (ChecksMargin && Math.Abs(next) > Math.Abs(_position))
        {
            var added = Math.Abs(next) * InitialMargin(price) - Math.Abs(_position) * InitialMargin(_averagePrice);
            if (added > FreeMargin(price))
            {
                order.OrderState = OrderState.Rejected;
                order.Comment = "Rejected by backtest margin";
                _strategy.BacktestMarginRejectedOrders++;
                return;
            }
        }

        order.OrderState = OrderState.Filled;
        order.FilledQuantity = quantity;
        order.RemainingQuantity = 0;
        order.FillPrice = price;
        order.OrderFillDate = candle.t;

        var closing = _position != 0 && Math.Sign(signed) != Math.Sign(_position) ? Math.Min(quantity, Math.Abs(_position)) : 0;
        if (closing > 0)
            CloseTrade(closing, price, candle.t, bar, ambiguous, liquidation);

        var opening = quantity - closing;
        if (opening > 0)
        {
            if (_position == 0)
            {
                _entryTime = candle.t;
                _entryBar = bar;
                _averagePrice = price;
            }
            else
            {
                _averagePrice = (Math.Abs(_position) * _averagePrice + opening * price) / (Math.Abs(_position) + opening);
            }

            _position += Math.Sign(signed) * opening;
        }

        _strategy.OnOrderFilled(order, quantity, price);
        if (!string.IsNullOrWhiteSpace(order.Oco))
            _strategy.CancelOrder(order, true);
    }

    private void CloseTrade(double quantity, double price, DateTime time, int bar, bool ambiguous, bool liquidation)
    {
        var direction = Math.Sign(_position);
        var trade = new Trade
        {
            Id = _trades.Count + 1,
            MarketPosition = direction > 0 ? MarketPosition.Long : MarketPosition.Short,
            EntryPrice = _averagePrice,
            EntryQuantity = quantity,
            ExitPrice = price,
            ExitQuantity = quantity,
            EntryTime = _entryTime,
            ExitTime = time,
            EntryBar = _entryBar,
            ExitBar = bar,
            IsClosed = true,
            HistoricalFillModel = _fillModel.ToString(),
            IntrabarAmbiguous = ambiguous,
            Liquidated = liquidation
        };
        trade.Commission = _settings.Commission?.GetCommission(trade) ?? 0;
        trade.Profit = (price - _averagePrice) * quantity * _pointValue * direction - trade.Commission;
        _cumProfit += trade.Profit;
        _balance += trade.Profit;
        trade.CumProfit = _cumProfit;

        _position -= direction * quantity;
        if (Math.Abs(_position) < 1e-12)
        {
            _position = 0;
            _averagePrice = 0;
        }

        trade.AccountEquity = Equity(price);
        _trades.Add(trade);
    }

    /// <summary>
    /// Closes the position at the price where the margin behind it runs out, when the bar reaches
    /// it (at the open when the bar opens past it). Cross: the account's equity falls to the
    /// maintenance margin. Isolated: the position's initial margin and its open profit fall to the
    /// maintenance margin (to nothing when the maintenance margin is not below the initial margin).
    /// </summary>
    private void Liquidate(ICandle candle, int bar)
    {
        if (!ChecksMargin || _position == 0)
            return;

        var quantity = Math.Abs(_position);
        var maintenance = quantity * MaintenanceMargin(_averagePrice);
        var initial = quantity * InitialMargin(_averagePrice);
        var cross = _settings.MarginMode == BacktestMarginMode.Cross;
        if (!cross && initial <= 0)
            return;

        var backing = cross ? _balance : initial;
        var floor = cross || maintenance < initial ? maintenance : 0;

        var liquidationPrice = _averagePrice + (floor - backing) / (_position * _pointValue);
        var isLong = _position > 0;
        if (isLong ? candle.L > liquidationPrice : candle.H < liquidationPrice)
            return;

        var price = isLong ? Math.Min(candle.O, liquidationPrice) : Math.Max(candle.O, liquidationPrice);
        var order = new Order
        {
            Name = "Liquidation",
            Instrument = _strategy.Instrument,
            OrderAction = isLong ? OrderAction.Sell : OrderAction.BuyToCover,
            OrderType = OrderType.Market,
            Quantity = quantity,
            RemainingQuantity = quantity,
            StrategyOwnerId = _strategy.StrategyOwnerId,
            EnabledStrategyGui = _strategy.LocalId,
            OrderInitDate = candle.t,
            OrderState = OrderState.Working
        };
        Fill(order, price, candle, bar, false, true);
    }

    private void TakeFigures(ICandle candle)
    {
        var equity = Equity(candle.C);
        var used = Math.Abs(_position) * InitialMargin(_averagePrice);
        _strategy.BacktestEquity = equity;
        _strategy.BacktestUsedMargin = used;
        _strategy.BacktestFreeMargin = equity - used;

        if ((_context.EvaluationStartDate.HasValue && candle.t < _context.EvaluationStartDate.Value) ||
            (_context.EvaluationEndDate.HasValue && candle.t > _context.EvaluationEndDate.Value))
            return;

        _strategy.BacktestMaxUsedMargin = Math.Max(_strategy.BacktestMaxUsedMargin, used);
        _strategy.BacktestMinFreeMargin = Math.Min(_strategy.BacktestMinFreeMargin, equity - used);
        _strategy.BacktestMinEquity = Math.Min(_strategy.BacktestMinEquity, equity);
        _equityCurve.Add(new EquityCurvePoint(candle.ct, equity));
    }

    private double Equity(double price) => _balance + _position * (price - _averagePrice) * _pointValue;

    private double FreeMargin(double price) => Equity(price) - Math.Abs(_position) * InitialMargin(_averagePrice);

    /// <summary>
    /// Initial margin of one contract: for standard futures by HistoricalMarginPolicy (the
    /// instrument's figure, else MarginPerContract, else none), otherwise the notional over the
    /// instrument's leverage.
    /// </summary>
    private double InitialMargin(double price)
    {
        if (_isFuture)
            return HistoricalMarginPolicy.TryResolveInitialMarginPerContract(_context.DataSeriesParams.Instrument, _settings.MarginPerContract, out var margin, out _) ? margin : 0;

        return Math.Abs(price) * _pointValue / Math.Max(1, _metadata.MaxLeverage);
    }

    private double MaintenanceMargin(double price)
    {
        if (_isFuture)
            return HistoricalMarginPolicy.TryResolveMaintenanceMarginPerContract(_context.DataSeriesParams.Instrument, _settings.MarginPerContract, out var margin) ? margin : 0;

        return Math.Abs(price) * _pointValue * _metadata.MaintenanceMarginRate;
    }
}
