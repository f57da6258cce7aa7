/*
 * Builds volume bars from trade ticks or base candles. Each bar closes once its volume reaches a
 * threshold, and a single large input is split across as many bars as it fills. `ProcessPrice`
 * cuts the input into slices that fit the remaining capacity of `_current`. It shares bid volume,
 * ask volume and trade count out in proportion to each slice, and queues a snapshot after each
 * slice. A bar that fills is swapped for a closed copy, and `_current` is cleared so the next
 * slice opens a new bar at the same price and time.
 */
using System;
using System.Collections.Generic;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataCalc.Bars.Builders;

public sealed class VolumeBarBuilder : IBarBuilder
{
    private const int DefaultVolumeThreshold = 1000;
    private Candle? _current;
    private bool _currentPublished;
    private double _volumeThreshold;

    public BarType BarType => BarType.Volume;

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
        DefaultDataSeriesValue = DefaultVolumeThreshold
    };

    public void Reset(BarBuilderContext context)
    {
        // A missing value uses 1000, and anything below 1 is raised to 1, so a bar always has
        // positive capacity.
        _volumeThreshold = Math.Max(1, context?.DataSeriesParams?.DataSeriesValue ?? DefaultVolumeThreshold);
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
        // Sends a closed copy of the published open bar; `_current` itself is left open and keeps
        // taking input.
        if (_current is not null && _currentPublished)
        {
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
        // Negative volumes count as zero, so they can neither shrink a bar nor add slices.
        double remainingVolume = Math.Max(0, volume);
        double remainingBidVolume = Math.Max(0, bidVolume);
        double remainingAskVolume = Math.Max(0, askVolume);
        // Not clamped here; `SplitTrades` treats a non-positive count as no trades.
        int remainingTrades = tradeCount ?? 0;

        // A tick with no volume still moves the bar's close, high and low, opening a bar if none
        // exists, but it can never close one.
        if (remainingVolume <= 0)
        {
            EnsureCurrent(time, price);
            UpdateCurrent(time, price, 0, 0, 0, tradeCount);
            PublishCurrent(updates, false);
            return updates;
        }

        while (remainingVolume > 0)
        {
            EnsureCurrent(time, price);
            double capacity = Math.Max(0, _volumeThreshold - _current!.V);
            // Normally the room left in the bar; if the bar is already at or over the threshold,
            // the whole remainder goes in.
            double used = Math.Min(remainingVolume, capacity <= 0 ? remainingVolume : capacity);

            // Threshold 1000, bar at 900, tick of 250 with bid 100, ask 150 and 5 trades: the
            // first slice takes 100 (bid 40, ask 60, 2 trades) and closes the bar, and the second
            // opens a new bar with 150 (bid 60, ask 90, 3 trades).
            double inputBid = SplitProportion(remainingBidVolume, remainingVolume, used);
            double inputAsk = SplitProportion(remainingAskVolume, remainingVolume, used);
            int? inputTrades = SplitTrades(remainingTrades, remainingVolume, used);
            UpdateCurrent(time, price, used, inputBid, inputAsk, inputTrades);
            PublishCurrent(updates, false);

            remainingVolume -= used;
            remainingBidVolume -= inputBid;
            remainingAskVolume -= inputAsk;
            remainingTrades -= inputTrades ?? 0;

            // Because the slice was capped at the remaining capacity, a bar normally reaches the
            // threshold exactly here.
            if (_current!.V >= _volumeThreshold)
            {
                // The closed bar replaces its own just-queued update (still an Add when this slice
                // opened it), and clearing _current makes the next slice open a new bar at the same
                // price and time.
                updates[^1] = updates[^1].Type == BarUpdateType.Add
                    ? BarUpdate.Add(Clone(_current, true))
                    : BarUpdate.ReplaceLast(Clone(_current, true));
                _current = null;
                _currentPublished = false;
            }
        }

        return updates;
    }

    private void EnsureCurrent(DateTime time, double price)
    {
        if (_current is not null)
        {
            return;
        }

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
        _current.V += volume;
        _current.BidVolume += bidVolume;
        _current.AskVolume += askVolume;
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
    /// Gives the share of a component that matches the slice, capped at what is left of it, so the
    /// slices add up to the original amount.
    /// </summary>
    private static double SplitProportion(double sourceValue, double sourceTotal, double used)
    {
        if (sourceValue <= 0 || sourceTotal <= 0 || used <= 0)
        {
            return 0;
        }

        return Math.Min(sourceValue, sourceValue * used / sourceTotal);
    }

    /// <summary>
    /// Rounds to the nearest whole trade, with at least one per slice while trades remain and never
    /// more than remain; null means no trades to record.
    /// </summary>
    private static int? SplitTrades(int sourceTrades, double sourceTotal, double used)
    {
        if (sourceTrades <= 0 || sourceTotal <= 0 || used <= 0)
        {
            return null;
        }

        return Math.Min(sourceTrades, Math.Max(1, (int)Math.Round(sourceTrades * used / sourceTotal)));
    }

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
