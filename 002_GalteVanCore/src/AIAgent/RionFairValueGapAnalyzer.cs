/*
 * Finds three-candle fair value gaps in an ordered candle list and reports whether later candles
 * fully filled each gap. Find compares the first and third candle of every consecutive triple and
 * never reads the middle one. Each gap records the candles' own Index values rather than list
 * positions, together with the third candle's Time.
 */
namespace GalteVan.Core.AIAgent;

/// <summary>
/// Close defaults to NaN so candles can be built without a close; RionOteStdvAnalyzer skips
/// non-finite closes.
/// </summary>
public readonly record struct RionPriceCandle(
    int Index,
    DateTime Time,
    double High,
    double Low,
    double Close = double.NaN);

public readonly record struct RionFairValueGap(
    bool IsBullish,
    int StartIndex,
    int EndIndex,
    double Low,
    double High,
    DateTime Time,
    bool IsFullyFilled);

public static class RionFairValueGapAnalyzer
{
    public static IReadOnlyList<RionFairValueGap> Find(
        IReadOnlyList<RionPriceCandle> candles,
        double tickSize = 0)
    {
        var gaps = new List<RionFairValueGap>();
        // A null list or fewer than three candles gives an empty list.
        if (candles is null || candles.Count < 3) return gaps;

        // A zero, negative or non-finite tick size means any strictly positive gap counts. With
        // first.High 100 and third.Low 100.25, a tick of 0.25 keeps the gap and a tick of 0.5
        // rejects it.
        var minSize = tickSize > 0 && double.IsFinite(tickSize) ? tickSize : 0;
        for (int endIndex = 2; endIndex < candles.Count; endIndex++)
        {
            var first = candles[endIndex - 2];
            var third = candles[endIndex];

            if (third.Low > first.High && third.Low - first.High >= minSize)
            {
                var gapLow = first.High;
                var gapHigh = third.Low;
                var filled = false;
                // The gap counts as filled as soon as any later low reaches the gap's bottom edge,
                // which is the first candle's high.
                for (int later = endIndex + 1; later < candles.Count; later++)
                {
                    if (candles[later].Low <= gapLow)
                    {
                        filled = true;
                        break;
                    }
                }
                gaps.Add(new RionFairValueGap(
                    true, first.Index, third.Index, gapLow, gapHigh, third.Time, filled));
            }

            if (third.High < first.Low && first.Low - third.High >= minSize)
            {
                var gapLow = third.High;
                var gapHigh = first.Low;
                var filled = false;
                for (int later = endIndex + 1; later < candles.Count; later++)
                {
                    // The mirror case: a later high reaching the first candle's low fills the
                    // bearish gap.
                    if (candles[later].High >= gapHigh)
                    {
                        filled = true;
                        break;
                    }
                }
                gaps.Add(new RionFairValueGap(
                    false, first.Index, third.Index, gapLow, gapHigh, third.Time, filled));
            }
        }

        return gaps;
    }
}
