/*
 * Turns trade ticks or base candles into classic Renko bricks of a fixed price size, emitting only
 * completed bricks and never an in-progress one. `Reset` fixes the brick size and clears state.
 * Each valid price goes through `ProcessPrice`, which anchors on the first price and then steps
 * `_lastClose` up or down a whole brick at a time through `CreateBrick`. Volume, bid/ask volume
 * and trade counts gather between bricks and are handed to the next brick made.
 */
using System;
using System.Collections.Generic;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataCalc.Bars.Builders;

public sealed class ClassicRenkoBarBuilder : IBarBuilder
{
    private const int DefaultBrickTicks = 10;
    /// <summary>
    /// Price distance of one brick, set by `Reset` as tick count times tick size.
    /// </summary>
    private double _brickSize;
    /// <summary>
    /// Null until the first valid price arrives; afterwards it holds the close of the last brick,
    /// which is where the next brick opens.
    /// </summary>
    private double? _lastClose;
    /// <summary>
    /// Volume received since the last brick was made, including ticks that formed no brick.
    /// </summary>
    private double _pendingVolume;
    private double _pendingBidVolume;
    private double _pendingAskVolume;
    private int _pendingTrades;

    public BarType BarType => BarType.ClassicRenko;

    public BarBuilderMetadata Metadata { get; } = new()
    {
        BuiltFrom = DataSeriesType.Tick,
        SourceRequirement = BarSourceRequirement.TradeTicks,
        IsTimeBased = false,
        IsIntraday = true,
        SupportsRemoveLastBar = false,
        DefaultDaysToLoad = 5,
        DefaultChartStyle = "Candlestick",
        UsesDataSeriesValueAsBarValue = true,
        DefaultDataSeriesValue = DefaultBrickTicks
    };

    public void Reset(BarBuilderContext context)
    {
        // A missing or non-positive tick size falls back to the default, so each brick step moves the price and the loops below end.
        double tickSize = context?.TickSize ?? 0.01;
        if (!(tickSize > 0))
        {
            tickSize = 0.01;
        }
        // With 10 ticks and a tick size of 0.25 the brick is 2.5 price units; a value below 1
        // becomes 1 so the brick is never zero.
        int brickTicks = Math.Max(1, context?.DataSeriesParams?.DataSeriesValue ?? DefaultBrickTicks);
        _brickSize = brickTicks * tickSize;
        _lastClose = null;
        _pendingVolume = 0;
        _pendingBidVolume = 0;
        _pendingAskVolume = 0;
        _pendingTrades = 0;
    }

    public IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        if (candle is null)
        {
            return [];
        }

        return ProcessPrice(
            candle.t,
            candle.C,
            candle.V,
            candle.BidVolume,
            candle.AskVolume,
            candle.TradeCount);
    }

    public IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
    {
        if (tick is null)
        {
            return [];
        }

        return ProcessPrice(
            tick.Time,
            tick.Price,
            tick.Volume,
            tick.BidVolume,
            tick.AskVolume,
            tick.TradeCount);
    }

    /// <summary>
    /// Nothing is left to flush, because an unfinished brick is never published.
    /// </summary>
    public IReadOnlyList<BarUpdate> Flush() => [];

    private IReadOnlyList<BarUpdate> ProcessPrice(
        DateTime time,
        double price,
        double volume,
        double bidVolume,
        double askVolume,
        int? tradeCount)
    {
        if (!IsValidPrice(price))
        {
            return [];
        }

        // Volumes are added before the anchor check, so the first price's volume also goes into
        // the first brick.
        _pendingVolume += Math.Max(0, volume);
        _pendingBidVolume += Math.Max(0, bidVolume);
        _pendingAskVolume += Math.Max(0, askVolume);
        _pendingTrades += Math.Max(0, tradeCount ?? 0);

        // The first valid price only sets the anchor and produces no brick.
        if (_lastClose is null)
        {
            _lastClose = price;
            return [];
        }

        List<BarUpdate> updates = new();
        // With the last close at 100, a brick of 2.5 and a price of 106, two bricks form
        // (100→102.5 and 102.5→105) and the last close becomes 105.
        while (price >= _lastClose.Value + _brickSize)
        {
            double close = _lastClose.Value + _brickSize;
            updates.Add(BarUpdate.Add(CreateBrick(time, _lastClose.Value, close)));
        }

        // Runs only when the up loop made no brick, so one call emits bricks in a single
        // direction; a move of one brick against the trend is enough for a reversal brick.
        while (price <= _lastClose.Value - _brickSize)
        {
            double close = _lastClose.Value - _brickSize;
            updates.Add(BarUpdate.Add(CreateBrick(time, _lastClose.Value, close)));
        }

        return updates;
    }

    private Candle CreateBrick(DateTime time, double open, double close)
    {
        // Moving `_lastClose` here is what makes both loops step forward and stop.
        _lastClose = close;
        Candle brick = new()
        {
            t = time,
            ct = time,
            O = open,
            H = Math.Max(open, close),
            L = Math.Min(open, close),
            C = close,
            V = _pendingVolume,
            BidVolume = _pendingBidVolume,
            AskVolume = _pendingAskVolume,
            TradeCount = _pendingTrades <= 0 ? null : _pendingTrades
        };
        brick.IsClosed = true;

        // Clearing the pending values means that in a multi-brick move only the first brick
        // carries the volume, and later bricks get zero volume and a null trade count.
        _pendingVolume = 0;
        _pendingBidVolume = 0;
        _pendingAskVolume = 0;
        _pendingTrades = 0;
        return brick;
    }

    private static bool IsValidPrice(double price) =>
        price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
}
