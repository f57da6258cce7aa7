/*
 * Computes an optimal-trade-entry retracement zone and population standard-deviation bands from
 * candles. TryCalculateOte takes the highest high and lowest low over all valid candles as the
 * swing and infers direction from which extreme comes first by Index. It then measures the 62%,
 * 70.5% and 79% levels back from the swing's end. TryCalculateStandardDeviation uses positive
 * finite closes only. Both methods return false with a default analysis when input is too thin or
 * not finite. Current price is always the last usable close in list order.
 */
namespace GalteVan.Core.AIAgent;

public readonly record struct RionOteAnalysis(
    bool IsBullish,
    int LowIndex,
    int HighIndex,
    double SwingLow,
    double SwingHigh,
    double Level62,
    double Ideal705,
    double Level79,
    double ZoneLow,
    double ZoneHigh,
    double CurrentPrice,
    bool IsCurrentPriceInZone);

public readonly record struct RionStandardDeviationAnalysis(
    int ObservationCount,
    double Mean,
    double Deviation,
    double Positive1,
    double Negative1,
    double Positive2,
    double Negative2,
    double CurrentClose,
    double ZScore);

public static class RionOteStdvAnalyzer
{
    public static bool TryCalculateOte(
        IReadOnlyList<RionPriceCandle> candles,
        out RionOteAnalysis analysis)
    {
        analysis = default;

        // Non-finite or inverted candles are dropped; a null list becomes empty and fails the
        // count check.
        var valid = candles?
            .Where(candle => double.IsFinite(candle.High)
                && double.IsFinite(candle.Low)
                && candle.High >= candle.Low)
            .ToList() ?? [];
        if (valid.Count < 2) return false;

        // Both orderings are stable, so on ties the earliest candle in list order wins.
        var highCandle = valid.OrderByDescending(candle => candle.High).First();
        var lowCandle = valid.OrderBy(candle => candle.Low).First();
        var range = highCandle.High - lowCandle.Low;
        if (!double.IsFinite(range) || range <= 0) return false;

        // Bullish means the swing low has a smaller Index than the swing high.
        var bullish = lowCandle.Index < highCandle.Index;
        // When both inclusive extremes share an index on a single candle,
        // direction cannot be inferred from a high-before-low ordering.
        if (lowCandle.Index == highCandle.Index)
        {
            var closes = valid
                .Where(candle => double.IsFinite(candle.Close))
                .Select(candle => candle.Close)
                .ToList();
            // Direction comes from the net move between the first and last finite close; fewer
            // than two closes falls back to bearish.
            bullish = closes.Count >= 2 && closes[^1] >= closes[0];
        }
        // With low 100 and high 200, the range is 100. Bullish gives 138, 129.5 and 121; bearish
        // gives 162, 170.5 and 179.
        var level62 = bullish
            ? highCandle.High - (range * 0.62)
            : lowCandle.Low + (range * 0.62);
        var ideal705 = bullish
            ? highCandle.High - (range * 0.705)
            : lowCandle.Low + (range * 0.705);
        var level79 = bullish
            ? highCandle.High - (range * 0.79)
            : lowCandle.Low + (range * 0.79);

        // Bullish levels descend, from 62 to 79, so Min and Max order the zone for either
        // direction.
        var zoneLow = Math.Min(level62, level79);
        var zoneHigh = Math.Max(level62, level79);
        var closes2 = valid
            .Where(candle => double.IsFinite(candle.Close))
            .Select(candle => candle.Close)
            .ToList();
        var currentPrice = closes2.Count == 0 ? double.NaN : closes2[^1];
        // The zone check needs a finite, positive price; a set with no usable closes reports NaN
        // and false.
        var currentInZone = double.IsFinite(currentPrice)
            && currentPrice > 0
            && currentPrice >= zoneLow
            && currentPrice <= zoneHigh;

        analysis = new RionOteAnalysis(
            bullish,
            lowCandle.Index,
            highCandle.Index,
            lowCandle.Low,
            highCandle.High,
            level62,
            ideal705,
            level79,
            zoneLow,
            zoneHigh,
            currentPrice,
            currentInZone);
        return true;
    }

    public static bool TryCalculateStandardDeviation(
        IReadOnlyList<RionPriceCandle> candles,
        out RionStandardDeviationAnalysis analysis)
    {
        analysis = default;

        // Only finite, positive closes enter the statistics.
        var closes = candles?
            .Where(candle => double.IsFinite(candle.Close) && candle.Close > 0)
            .Select(candle => candle.Close)
            .ToList() ?? [];
        if (closes.Count < 2) return false;

        var mean = closes.Average();
        // This is the population deviation, dividing by N: closes 1 and 3 give mean 2 and
        // deviation 1.
        var deviation = Math.Sqrt(closes.Average(close => Math.Pow(close - mean, 2)));
        if (!double.IsFinite(deviation)) return false;

        var currentClose = closes[^1];
        // A flat series gives a z-score of 0 instead of dividing by zero; with closes 1 and 3 the
        // last close scores 1.
        var zScore = deviation <= double.Epsilon ? 0 : (currentClose - mean) / deviation;
        // Bands sit one and two deviations either side of the mean, for example 1/3 and 0/4 for
        // closes 1 and 3.
        analysis = new RionStandardDeviationAnalysis(
            closes.Count,
            mean,
            deviation,
            mean + deviation,
            mean - deviation,
            mean + (deviation * 2),
            mean - (deviation * 2),
            currentClose,
            zScore);
        return true;
    }
}
