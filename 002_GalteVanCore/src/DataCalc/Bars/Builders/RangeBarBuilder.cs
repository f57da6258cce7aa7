/*
 * Builds range bars from trade ticks or base candles. A bar stays open until its high-low span
 * reaches a fixed number of ticks, and its progress is streamed as Add, UpdateLast and ReplaceLast
 * messages. Each valid price goes through `ProcessPrice`, which either opens `_current` or updates
 * it, queues a snapshot, and replaces that snapshot with a closed copy once the range is reached.
 * `_currentPublished` ties `StartCurrent`, `PublishCurrent` and `Flush` together by recording
 * whether the consumer already holds the open bar.
 */
using System;
using System.Collections.Generic;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataCalc.Bars.Builders;

public sealed class RangeBarBuilder : IBarBuilder
{
    private const int DefaultRangeTicks = 10;
    /// <summary>
    /// The bar being built; it is changed in place, and only clones are ever published.
    /// </summary>
    private Candle? _current;
    /// <summary>
    /// Whether the consumer already has `_current`, which decides between Add and UpdateLast.
    /// </summary>
    private bool _currentPublished;
    private double _rangeSize;
    private double _tickSize;

    public BarType BarType => BarType.Range;

    public BarBuilderMetadata Metadata { get; } = new()
    {
        BuiltFrom = DataSeriesType.Tick,
        SourceRequirement = BarSourceRequirement.TradeTicks,
        IsTimeBased = false,
        IsIntraday = true,
        SupportsRemoveLastBar = true,
        DefaultDaysToLoad = 5,
        DefaultChartStyle = "Candlestick",
        UsesDataSeriesValueAsBarValue = true,
        DefaultDataSeriesValue = DefaultRangeTicks
    };

    public void Reset(BarBuilderContext context)
    {
        // A null context uses 0.01, and a zero or negative tick size is raised to `double.Epsilon`
        // so the range is never zero.
        double tickSize = Math.Max(context?.TickSize ?? 0.01, double.Epsilon);
        int rangeTicks = Math.Max(1, context?.DataSeriesParams?.DataSeriesValue ?? DefaultRangeTicks);
        _rangeSize = rangeTicks * tickSize;
        _tickSize = tickSize;
        _current = null;
        _currentPublished = false;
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

    public IReadOnlyList<BarUpdate> Flush()
    {
        // Only a bar the consumer already holds is closed out; a bar just started after a close
        // has not been published, so nothing is emitted for it.
        if (_current is not null && _currentPublished)
        {
            _current.IsClosed = true;
            return [BarUpdate.ReplaceLast(Clone(_current, true))];
        }

        return [];
    }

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

        List<BarUpdate> updates = new();
        // The first price opens a bar that has zero span, and it goes out straight away as an Add.
        if (_current is null)
        {
            StartCurrent(time, price);
            AddVolume(volume, bidVolume, askVolume, tradeCount);
            PublishCurrent(updates, false);
            return updates;
        }

        UpdateCurrent(time, price, volume, bidVolume, askVolume, tradeCount);
        PublishCurrent(updates, false);

        // A billionth of a tick absorbs floating-point error, so a range of exactly the size closes
        // the bar.
        if (_current.H - _current.L < _rangeSize - _tickSize * 1e-9)
        {
            return updates;
        }

        // With a 0.25 tick and 10 ticks, a bar opened at 100 closes when a price reaches 102.5; a
        // gap to 103 closes it with a high of 103.
        Candle closed = Clone(_current, true);
        // The update just queued for this tick is replaced, so the chart sees one operation per
        // tick: the closing bar, still added when this tick opened it.
        updates[^1] = updates[^1].Type == BarUpdateType.Add ? BarUpdate.Add(closed) : BarUpdate.ReplaceLast(closed);
        // The next bar opens at the closed bar's close with no volume and stays unpublished until
        // the next price arrives, because this tick's volume already went into the closed bar.
        StartCurrent(time, closed.C);
        return updates;
    }

    /// <summary>
    /// Resetting the flag makes the next `PublishCurrent` an Add for the new bar.
    /// </summary>
    private void StartCurrent(DateTime time, double price)
    {
        _current = new Candle
        {
            t = time,
            ct = time,
            O = price,
            H = price,
            L = price,
            C = price,
            V = 0,
            IsClosed = false
        };
        _currentPublished = false;
    }

    private void UpdateCurrent(
        DateTime time,
        double price,
        double volume,
        double bidVolume,
        double askVolume,
        int? tradeCount)
    {
        _current!.ct = time;
        _current.C = price;
        _current.H = Math.Max(_current.H, price);
        _current.L = Math.Min(_current.L, price);
        AddVolume(volume, bidVolume, askVolume, tradeCount);
    }

    private void AddVolume(double volume, double bidVolume, double askVolume, int? tradeCount)
    {
        _current!.V += Math.Max(0, volume);
        _current.BidVolume += Math.Max(0, bidVolume);
        _current.AskVolume += Math.Max(0, askVolume);
        // The trade count stays null until some tick supplies one, so bars built from feeds
        // without counts keep null.
        if (tradeCount.HasValue)
        {
            _current.TradeCount = (_current.TradeCount ?? 0) + Math.Max(0, tradeCount.Value);
        }
    }

    private void PublishCurrent(List<BarUpdate> updates, bool closed)
    {
        Candle clone = Clone(_current!, closed);
        updates.Add(_currentPublished ? BarUpdate.UpdateLast(clone) : BarUpdate.Add(clone));
        _currentPublished = true;
    }

    /// <summary>
    /// Published bars are copies, so later changes to `_current` do not change bars the consumer
    /// already has.
    /// </summary>
    private static Candle Clone(ICandle source, bool closed) => new()
    {
        t = source.t,
        ct = source.ct,
        O = source.O,
        H = source.H,
        L = source.L,
        C = source.C,
        V = source.V,
        BidVolume = source.BidVolume,
        AskVolume = source.AskVolume,
        TradeCount = source.TradeCount,
        IsAggVolume = source.IsAggVolume,
        IsClosed = closed
    };

    private static bool IsValidPrice(double price) =>
        price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
}
