/*
 * Ranks market datasets by breakout and trend signals. Scan cleans the request, skips datasets
 * with fewer than three rows or that fail the symbol or timeframe filters, and passes each
 * remaining dataset to ScanDataset. ScanDataset takes a window of recent bars and sets support and
 * resistance from every bar in the window except the latest. From that window it builds a
 * direction, a list of reasons and a 0–100 confidence score. The results are sorted by score, then
 * volume ratio, then absolute price change, and trimmed to MaxResults.
 */
using System.Globalization;

namespace GalteVan.Core.ResearchLab;

public class ResearchMarketScanner
{
    public IReadOnlyList<ResearchMarketScanResult> Scan(
        IEnumerable<ResearchDataset> datasets,
        ResearchMarketScanRequest? request = null)
    {
        // NormalizeRequest writes its defaults and clamps back into the caller's request object,
        // so the caller sees the adjusted values after the call.
        request = NormalizeRequest(request);
        var results = new List<ResearchMarketScanResult>();

        foreach (var dataset in datasets ?? Enumerable.Empty<ResearchDataset>())
        {
            // This is only a cheap early check on the raw row count. ScanDataset checks again
            // after it drops null rows and rows whose close is zero or below, and returns null if
            // too few remain.
            if (dataset?.Rows == null || dataset.Rows.Count < 3)
                continue;

            // Matching is by substring after normalizing, so a filter "ES" matches a symbol "ES
            // 03-25" (token "ES0325") and also "MES".
            if (!MatchesFilter(dataset.Symbol, request.Symbols) ||
                !MatchesFilter(dataset.Timeframe, request.Timeframes))
            {
                continue;
            }

            var result = ScanDataset(dataset, request);
            if (result != null)
                results.Add(result);
        }

        // Ties on score are broken by volume ratio and then by the size of the price move. At
        // least one result is kept even if MaxResults is below 1.
        return results
            .OrderByDescending(result => result.ConfidenceScore)
            .ThenByDescending(result => result.VolumeRatio)
            .ThenByDescending(result => Math.Abs(result.PriceChangePercent))
            .Take(Math.Max(1, request.MaxResults))
            .ToList();
    }

    private static ResearchMarketScanResult? ScanDataset(
        ResearchDataset dataset,
        ResearchMarketScanRequest request)
    {
        // Sorting by time makes window[^1] the newest bar. Dropping rows whose close is zero or
        // below keeps the later divisions by latest.Close finite.
        var rows = dataset.Rows
            .Where(row => row != null && row.Close > 0)
            .OrderBy(row => row.Time)
            .ToList();
        if (rows.Count < 3)
            return null;

        // Example: with 200 usable rows and a lookback of 50, the first 150 are skipped and the
        // window holds the last 50.
        var lookback = Math.Clamp(request.LookbackBars, 10, 500);
        var window = rows.Skip(Math.Max(0, rows.Count - lookback)).ToList();
        var latest = window[^1];
        var previous = window.Count >= 2 ? window[^2] : latest;
        // The latest bar is left out of baseRows so a breakout compares today's close against the
        // range before it. The window always has at least three rows, so baseRows is never empty.
        var baseRows = window.Take(Math.Max(1, window.Count - 1)).ToList();
        var support = baseRows.Min(row => row.Low);
        var resistance = baseRows.Max(row => row.High);
        // If support or resistance is zero or negative, the breakout test compares against
        // double.Epsilon instead.
        var hardResistance = Math.Max(resistance, double.Epsilon);
        var hardSupport = Math.Max(support, double.Epsilon);
        var latestVolume = Math.Max(0, latest.Volume);
        // Negative volumes count as zero. Example: latest 3000 against an average of 2000 gives a
        // ratio of 1.5. An all-zero history gives 0.
        var averageVolume = baseRows.Select(row => Math.Max(0, row.Volume)).DefaultIfEmpty(0).Average();
        var volumeRatio = averageVolume > 0 ? latestVolume / averageVolume : 0d;
        // Example: high 101, low 99 and close 100 give a RangePercent of 2.
        var rangePercent = Percent((latest.High - latest.Low) / latest.Close);
        var priceChangePercent = previous.Close > 0 ? Percent((latest.Close - previous.Close) / previous.Close) : 0d;
        // Windows shorter than 21 bars make the long average cover the whole window.
        var shortAverage = AverageClose(window, 8);
        var longAverage = AverageClose(window, 21);
        // A trend needs the short average on the correct side of the long average and the close on
        // the correct side of the short average. If neither trend holds, the direction falls back
        // to Range.
        var trendUp = shortAverage > longAverage && latest.Close >= shortAverage;
        var trendDown = shortAverage < longAverage && latest.Close <= shortAverage;
        var breakoutUp = latest.Close > hardResistance;
        var breakoutDown = latest.Close < hardSupport;
        var direction = ResolveDirection(breakoutUp, breakoutDown, trendUp, trendDown);
        var reasons = BuildReasons(direction, latest, volumeRatio, request.VolumeSpikeRatio, shortAverage, longAverage);
        var score = Score(direction, volumeRatio, request.VolumeSpikeRatio, priceChangePercent, window.Count, trendUp, trendDown);

        return new ResearchMarketScanResult
        {
            DatasetId = dataset.Id,
            DatasetName = dataset.Name,
            Symbol = string.IsNullOrWhiteSpace(dataset.Symbol) ? latest.Symbol : dataset.Symbol,
            Timeframe = string.IsNullOrWhiteSpace(dataset.Timeframe) ? latest.Timeframe : dataset.Timeframe,
            LatestTime = latest.Time,
            LastPrice = latest.Close,
            PriceChangePercent = priceChangePercent,
            VolumeRatio = volumeRatio,
            RangePercent = rangePercent,
            Support = support,
            Resistance = resistance,
            DistanceToSupportPercent = latest.Close > 0 ? Percent((latest.Close - support) / latest.Close) : 0d,
            DistanceToResistancePercent = latest.Close > 0 ? Percent((resistance - latest.Close) / latest.Close) : 0d,
            Direction = direction,
            ConfidenceScore = score,
            SampleSize = window.Count,
            Reasons = reasons
        };
    }

    /// <summary>
    /// Defaults for missing or non-positive values are lookback 50, 20 results and a volume spike
    /// ratio of 1.4. Lookback is clamped to 10..500 and result count to 1..100.
    /// </summary>
    private static ResearchMarketScanRequest NormalizeRequest(ResearchMarketScanRequest? request)
    {
        request ??= new ResearchMarketScanRequest();
        request.LookbackBars = Math.Clamp(request.LookbackBars <= 0 ? 50 : request.LookbackBars, 10, 500);
        request.MaxResults = Math.Clamp(request.MaxResults <= 0 ? 20 : request.MaxResults, 1, 100);
        request.VolumeSpikeRatio = request.VolumeSpikeRatio <= 0 ? 1.4 : request.VolumeSpikeRatio;
        request.Symbols = CleanList(request.Symbols);
        request.Timeframes = CleanList(request.Timeframes);
        return request;
    }

    /// <summary>
    /// Blanks are dropped and entries trimmed. Duplicates are removed without regard to case, and
    /// the first spelling is kept.
    /// </summary>
    private static List<string> CleanList(IEnumerable<string>? values)
    {
        return (values ?? Enumerable.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// An empty filter list accepts every value. A blank value normalizes to an empty string and so
    /// fails any filter with a non-empty token.
    /// </summary>
    private static bool MatchesFilter(string value, IReadOnlyCollection<string> filters)
    {
        if (filters == null || filters.Count == 0)
            return true;

        var normalized = NormalizeToken(value);
        return filters.Any(filter =>
        {
            var token = NormalizeToken(filter);
            return normalized.Equals(token, StringComparison.OrdinalIgnoreCase)
                || normalized.Contains(token, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Example: "es-03/25" becomes "ES0325".
    /// </summary>
    private static string NormalizeToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return value.Trim()
            .Replace(" ", string.Empty)
            .Replace("-", string.Empty)
            .Replace("/", string.Empty)
            .Replace("_", string.Empty)
            .ToUpperInvariant();
    }

    /// <summary>
    /// Averages the closes of the last count rows, or every row if there are fewer. An empty list
    /// gives 0.
    /// </summary>
    private static double AverageClose(IReadOnlyList<ResearchFeatureRow> rows, int count)
    {
        return rows.Skip(Math.Max(0, rows.Count - count)).Select(row => row.Close).DefaultIfEmpty(0).Average();
    }

    /// <summary>
    /// Breakouts take priority over trends, and upward checks over downward ones.
    /// </summary>
    private static string ResolveDirection(bool breakoutUp, bool breakoutDown, bool trendUp, bool trendDown)
    {
        if (breakoutUp)
            return "BreakoutUp";
        if (breakoutDown)
            return "BreakoutDown";
        if (trendUp)
            return "TrendUp";
        if (trendDown)
            return "TrendDown";
        return "Range";
    }

    /// <summary>
    /// The direction is always the first entry. Equal averages, or a close equal to the open, add
    /// no reason.
    /// </summary>
    private static List<string> BuildReasons(
        string direction,
        ResearchFeatureRow latest,
        double volumeRatio,
        double volumeSpikeRatio,
        double shortAverage,
        double longAverage)
    {
        var reasons = new List<string> { direction };
        if (volumeRatio >= volumeSpikeRatio)
            reasons.Add($"Volume expansion {volumeRatio.ToString("0.00x", CultureInfo.InvariantCulture)}");
        if (shortAverage > longAverage)
            reasons.Add("Short trend average above long trend average");
        else if (shortAverage < longAverage)
            reasons.Add("Short trend average below long trend average");

        if (latest.Close > latest.Open)
            reasons.Add("Latest candle closed green");
        else if (latest.Close < latest.Open)
            reasons.Add("Latest candle closed red");

        return reasons;
    }

    /// <summary>
    /// Worked example: BreakoutUp gives 25+30=55. A volume ratio of 2.0 at a 1.4 threshold adds
    /// min(20,12)=12. A 0.5% move adds min(12,1)=1. A window of 50 bars adds 5, for a total of 73.
    /// </summary>
    private static double Score(
        string direction,
        double volumeRatio,
        double volumeSpikeRatio,
        double priceChangePercent,
        int sampleSize,
        bool trendUp,
        bool trendDown)
    {
        var score = 25d;
        if (direction is "BreakoutUp" or "BreakoutDown")
            score += 30d;
        else if (direction is "TrendUp" or "TrendDown")
            score += 18d;

        if (volumeRatio >= volumeSpikeRatio)
            score += Math.Min(20d, (volumeRatio - 1d) * 12d);

        // priceChangePercent is already in percent units, so 0.15 means a 0.15% move.
        if (Math.Abs(priceChangePercent) >= 0.15)
            score += Math.Min(12d, Math.Abs(priceChangePercent) * 2d);

        // ResolveDirection returns a trend direction only when its flag is true, so every TrendUp
        // or TrendDown gets this bonus and scores 51 before the volume, move and sample bonuses.
        if ((direction == "TrendUp" && trendUp) || (direction == "TrendDown" && trendDown))
            score += 8d;

        if (sampleSize >= 50)
            score += 5d;

        return Math.Clamp(score, 0d, 100d);
    }

    /// <summary>
    /// NaN and infinite ratios are turned into 0 rather than passed on.
    /// </summary>
    private static double Percent(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value) ? 0d : value * 100d;
    }
}
