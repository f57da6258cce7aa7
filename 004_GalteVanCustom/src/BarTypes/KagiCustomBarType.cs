/*
 * Builds Kagi lines from ticks or base bar closes. A bar grows while price keeps moving in its
 * direction. A new bar starts when price pulls back from the extreme by at least the reversal
 * size, which is DataSeriesValue ticks. Both entry points feed ProcessPrice, which keeps
 * direction, extreme and the open candle, and returns Add, UpdateLast or ReplaceLast updates in
 * chart order. Reset must run first so the reversal size is computed.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using System;
using System.Collections.Generic;

namespace GalteVan.Custom.BarTypes;

public abstract class KagiCustomBarType : CustomBarType
{
    /// <summary>
    /// Price distance that ends the current line; it is set only in Reset.
    /// </summary>
    private double _reversalSize;
    private double _tickSize;
    private Candle? _current;
    private bool _published;
    /// <summary>
    /// 0 until the first move away from the opening price, then 1 for a rising line and -1 for a
    /// falling one.
    /// </summary>
    private int _direction;
    /// <summary>
    /// Highest close of a rising line or lowest close of a falling one; reversals are measured from
    /// here.
    /// </summary>
    private double _extreme;

    public override BarBuilderMetadata Metadata { get; } = new()
    {
        BuiltFrom = DataSeriesType.Tick,
        SourceRequirement = BarSourceRequirement.MarketTick,
        IsTimeBased = false,
        IsIntraday = true,
        SupportsRemoveLastBar = true,
        DefaultDaysToLoad = 5,
        DefaultChartStyle = "Line",
        UsesDataSeriesValueAsBarValue = true,
        DefaultDataSeriesValue = 10
    };

    public override void Reset(BarBuilderContext context)
    {
        // Example: DataSeriesValue 10 and tick size 0.25 give a reversal of 2.5. With no context,
        // the defaults of 10 and 0.01 give 0.1. Clamping keeps both the reversal count and the
        // tick size positive.
        var reversalTicks = Math.Max(1, context?.DataSeriesParams?.DataSeriesValue ?? 10);
        var tickSize = Math.Max(context?.TickSize ?? 0.01, double.Epsilon);
        _reversalSize = reversalTicks * tickSize;
        _tickSize = tickSize;
        _current = null;
        _published = false;
        _direction = 0;
        _extreme = 0;
    }

    public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
    {
        return candle is null
            ? []
            : ProcessPrice(candle.t, candle.C, candle.V, candle.BidVolume, candle.AskVolume, candle.TradeCount);
    }

    public override IReadOnlyList<BarUpdate> ProcessTick(MarketTick tick)
    {
        return tick is null
            ? []
            : ProcessPrice(tick.Time, tick.Price, tick.Volume, tick.BidVolume, tick.AskVolume, tick.TradeCount);
    }

    public override IReadOnlyList<BarUpdate> Flush()
    {
        return _current is not null && _published
            ? [BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, true))]
            : [];
    }

    private IReadOnlyList<BarUpdate> ProcessPrice(
        DateTime time,
        double price,
        double volume,
        double bidVolume,
        double askVolume,
        int? tradeCount)
    {
        if (!CustomBarTypeCandles.IsValidPrice(price))
            return [];

        var updates = new List<BarUpdate>();
        if (_current is null)
        {
            _current = CustomBarTypeCandles.Create(time, price, false);
            _extreme = price;
            AddVolume(volume, bidVolume, askVolume, tradeCount);
            Publish(updates);
            return updates;
        }

        // The first bar takes its direction from the first price that differs from its open. A
        // price equal to the open leaves the direction at 0 and only extends the bar.
        if (_direction == 0)
        {
            if (price > _current.O)
                _direction = 1;
            else if (price < _current.O)
                _direction = -1;

            _extreme = price;
            UpdateCurrent(time, price, volume, bidVolume, askVolume, tradeCount);
            Publish(updates);
            return updates;
        }

        if (_direction > 0)
        {
            if (price >= _extreme)
            {
                _extreme = price;
                UpdateCurrent(time, price, volume, bidVolume, askVolume, tradeCount);
                Publish(updates);
                return updates;
            }

            // A tiny fraction of a tick is subtracted so a pullback of exactly the reversal size
            // still counts despite floating-point rounding. Example: a rising line with extreme
            // 105 and reversal 2.5 reverses at a price of 102.5.
            if (_extreme - price >= _reversalSize - _tickSize * 1e-9)
            {
                updates.Add(BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, true)));
                // The finished line was finalized just above. The new line is published by Add
                // below, so Publish is skipped and the flag is set by hand.
                StartReversal(time, _extreme, price, -1, volume, bidVolume, askVolume, tradeCount);
                updates.Add(BarUpdate.Add(CustomBarTypeCandles.Clone(_current, false)));
                _published = true;
                return updates;
            }

            // A pullback smaller than the reversal size leaves price, high and low unchanged but
            // still counts its volume in the current line.
            AddVolume(volume, bidVolume, askVolume, tradeCount);
            Publish(updates);
            return updates;
        }

        // Mirror of the rising case for a falling line: a new low extends it, and a rise of the
        // reversal size from the low reverses it.
        if (price <= _extreme)
        {
            _extreme = price;
            UpdateCurrent(time, price, volume, bidVolume, askVolume, tradeCount);
            Publish(updates);
            return updates;
        }

        if (price - _extreme >= _reversalSize - _tickSize * 1e-9)
        {
            updates.Add(BarUpdate.ReplaceLast(CustomBarTypeCandles.Clone(_current, true)));
            StartReversal(time, _extreme, price, 1, volume, bidVolume, askVolume, tradeCount);
            updates.Add(BarUpdate.Add(CustomBarTypeCandles.Clone(_current, false)));
            _published = true;
            return updates;
        }

        AddVolume(volume, bidVolume, askVolume, tradeCount);
        Publish(updates);
        return updates;
    }

    private void StartReversal(
        DateTime time,
        double open,
        double close,
        int direction,
        double volume,
        double bidVolume,
        double askVolume,
        int? tradeCount)
    {
        _direction = direction;
        _extreme = close;
        // The new line opens at the old line's extreme, so consecutive lines join at the turning
        // point.
        _current = CustomBarTypeCandles.Create(time, open, false);
        UpdateCurrent(time, close, volume, bidVolume, askVolume, tradeCount);
    }

    private void UpdateCurrent(
        DateTime time,
        double price,
        double volume,
        double bidVolume,
        double askVolume,
        int? tradeCount)
    {
        if (_current is null)
            return;

        _current.ct = time;
        _current.C = price;
        _current.H = Math.Max(_current.H, price);
        _current.L = Math.Min(_current.L, price);
        AddVolume(volume, bidVolume, askVolume, tradeCount);
    }

    private void AddVolume(double volume, double bidVolume, double askVolume, int? tradeCount)
    {
        if (_current is null)
            return;

        // Negative volumes are clamped to zero so they cannot shrink the totals.
        _current.V += Math.Max(0, volume);
        _current.BidVolume += Math.Max(0, bidVolume);
        _current.AskVolume += Math.Max(0, askVolume);
        _current.TradeCount = CustomBarTypeCandles.AddTradeCount(_current.TradeCount, tradeCount);
    }

    /// <summary>
    /// Adds the bar the first time it is shown, then sends UpdateLast for it after that.
    /// </summary>
    private void Publish(ICollection<BarUpdate> updates)
    {
        if (_current is null)
            return;

        updates.Add(_published
            ? BarUpdate.UpdateLast(CustomBarTypeCandles.Clone(_current, false))
            : BarUpdate.Add(CustomBarTypeCandles.Clone(_current, false)));
        _published = true;
    }
}
