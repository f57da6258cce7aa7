/*
 * Static helpers that create, copy and merge Candle objects for the custom bar types. Create seeds
 * a flat bar at one price and Clone copies an ICandle into a new Candle. The Update methods fold a
 * later candle or tick into an existing target: the high and low widen, the close and end time
 * move to the latest input, and only non-negative volumes are added.
 */
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc.Bars;

namespace GalteVan.Custom.BarTypes;

internal static class CustomBarTypeCandles
{
    public static bool IsValidPrice(double price)
    {
        // Zero, negative, NaN and infinite prices are all rejected.
        return price > 0 && !double.IsNaN(price) && !double.IsInfinity(price);
    }

    public static Candle Create(DateTime time, double price, bool closed)
    {
        return new Candle
        {
            t = time,
            ct = time,
            O = price,
            H = price,
            L = price,
            C = price,
            V = 0,
            IsClosed = closed
        };
    }

    /// <summary>
    /// A null closed keeps the source's IsClosed flag, and a default end time ct falls back to the
    /// open time t.
    /// </summary>
    public static Candle Clone(ICandle source, bool? closed = null)
    {
        var candle = new Candle
        {
            t = source.t,
            ct = source.ct == default ? source.t : source.ct,
            O = source.O,
            H = source.H,
            L = source.L,
            C = source.C,
            V = source.V,
            BidVolume = source.BidVolume,
            AskVolume = source.AskVolume,
            TradeCount = source.TradeCount,
            IsAggVolume = source.IsAggVolume,
            IsFirstTickOfBar = source.IsFirstTickOfBar,
            IsClosed = closed ?? source.IsClosed
        };
        return candle;
    }

    public static void UpdateWithCandle(Candle target, ICandle source)
    {
        target.ct = source.ct == default ? source.t : source.ct;
        target.C = source.C;
        target.H = Math.Max(target.H, source.H);
        target.L = Math.Min(target.L, source.L);
        // Negative incoming volumes count as zero, so merged totals never shrink.
        target.V += Math.Max(0, source.V);
        target.BidVolume += Math.Max(0, source.BidVolume);
        target.AskVolume += Math.Max(0, source.AskVolume);
        target.TradeCount = AddTradeCount(target.TradeCount, source.TradeCount);
        target.IsAggVolume = target.IsAggVolume || source.IsAggVolume;
    }

    /// <summary>
    /// Moves the price fields to the tick, then leaves end time and volume to UpdateVolumeOnly.
    /// </summary>
    public static void UpdateWithTick(Candle target, MarketTick tick)
    {
        target.ct = tick.Time;
        target.C = tick.Price;
        target.H = Math.Max(target.H, tick.Price);
        target.L = Math.Min(target.L, tick.Price);
        UpdateVolumeOnly(target, tick);
    }

    /// <summary>
    /// Prices stay as they are, so this records activity for ticks that must not move the bar's
    /// close, high or low.
    /// </summary>
    public static void UpdateVolumeOnly(Candle target, MarketTick tick)
    {
        target.ct = tick.Time;
        target.V += Math.Max(0, tick.Volume);
        target.BidVolume += Math.Max(0, tick.BidVolume);
        target.AskVolume += Math.Max(0, tick.AskVolume);
        target.TradeCount = AddTradeCount(target.TradeCount, tick.TradeCount);
        target.IsAggVolume = target.IsAggVolume || tick.IsAggVolume;
    }

    /// <summary>
    /// A null incoming count leaves current unchanged, and negatives are clamped to zero: null + 5
    /// gives 5, 3 + null stays 3, and -2 + 4 gives 4.
    /// </summary>
    public static int? AddTradeCount(int? current, int? incoming)
    {
        return incoming.HasValue ? Math.Max(0, current ?? 0) + Math.Max(0, incoming.Value) : current;
    }
}
