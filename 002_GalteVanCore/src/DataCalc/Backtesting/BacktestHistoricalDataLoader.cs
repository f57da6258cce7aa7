/*
 * Loads a data series' historical candles for a backtest through a per-call HistoricalDataManager,
 * optionally trying a cache-only pass first and reusing it when CanReuseCachedData accepts it. The
 * provider result is stripped of nulls, mapped, built into a bar series, trimmed of bars at or
 * past the next interval boundary and of bars outside the requested period, then wrapped in a
 * BacktestHistoricalDataResult. FromCandles derives the loaded range, a SHA-256 fingerprint, a
 * tail summary and a coverage warning, and a non-empty warning is what stops a cached result from
 * being reused. Manager messages are relayed through RaiseMessageEvent for the duration of one
 * call.
 */
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.DataCalc.Backtesting;

/// <summary>
/// Loads backtest historical data through the shared HistoricalDataManager instead of
/// talking to the data providers directly.
/// </summary>
public sealed class BacktestHistoricalDataLoader
{
    /// <summary>
    /// Relayed from each call's HistoricalDataManager; handlers must be attached before LoadAsync
    /// starts, because whether to subscribe to the manager is decided once per call.
    /// </summary>
    public event EventHandler<Messages.MessageEventArgs> RaiseMessageEvent;

    /// <summary>
    /// Throws on a null request, series or instrument; other failures from the manager propagate,
    /// with the message relay detached by the finally block.
    /// </summary>
    public async Task<BacktestHistoricalDataResult> LoadAsync(
        BacktestHistoricalDataRequest request,
        CancellationToken token)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (request.DataSeriesParams == null)
        {
            throw new InvalidOperationException("Backtest historical data request has no data series.");
        }

        if (request.DataSeriesParams.Instrument == null)
        {
            throw new InvalidOperationException("Backtest historical data request has no instrument selected.");
        }

        var dataSeriesParams = request.DataSeriesParams;
        // A blank Source falls back to "Backtest"; the trimmed value labels log lines and the
        // returned result.
        var source = string.IsNullOrWhiteSpace(request.Source) ? "Backtest" : request.Source.Trim();

        // Both flags must be set: the cache-only pass is tried first, and the provider load below
        // runs only if its result is rejected.
        if (request.PreferCachedHistoricalData &&
            request.DownloadMissingHistoricalData)
        {
            // The nested request turns off downloading, both repairs and PreferCached, so the
            // recursive call goes straight to the manager and cannot recurse again; the " cache"
            // suffix marks its log lines.
            var cachedRequest = new BacktestHistoricalDataRequest
            {
                DataCalcContext = request.DataCalcContext,
                DataSeriesParams = dataSeriesParams,
                Source = source + " cache",
                RepairMissingCandleRanges = false,
                EnableProviderContinuityRepair = false,
                DownloadMissingHistoricalData = false,
                PreferCachedHistoricalData = false,
                TrimFutureTimeCandles = request.TrimFutureTimeCandles
            };

            var cachedResult = await LoadAsync(cachedRequest, token).ConfigureAwait(false);
            if (CanReuseCachedData(cachedResult))
            {
                LogController.PrintDebug($"[BACKTEST-DATA] Reusing cached historical data source={source} series={dataSeriesParams.DataSeriesName} candles={cachedResult.CandleCount:N0} loaded={FormatDate(cachedResult.LoadedStart)}->{FormatDate(cachedResult.LoadedEnd)}.");
                // The cached result is relabelled so callers see the outer source rather than the
                // " cache" one.
                cachedResult.Source = source;
                return cachedResult;
            }

            // On rejection the cached result is discarded and the full load below runs with the
            // caller's original repair and download flags.
            LogController.PrintDebug($"[BACKTEST-DATA] Cached historical range is incomplete; provider refresh required source={source} series={dataSeriesParams.DataSeriesName} requested={dataSeriesParams.PeriodStart:yyyy-MM-dd HH:mm:ss}->{dataSeriesParams.PeriodEnd:yyyy-MM-dd HH:mm:ss} loaded={FormatDate(cachedResult.LoadedStart)}->{FormatDate(cachedResult.LoadedEnd)}.");
        }

        // A new manager per call keeps the continuity-repair flag and the event subscription
        // scoped to this load.
        var historicalDataManager = new HistoricalDataManager(request.DataCalcContext)
        {
            EnableProviderContinuityRepair = request.EnableProviderContinuityRepair
        };

        EventHandler<Messages.MessageEventArgs> forwardMessage = null;
        if (RaiseMessageEvent != null)
        {
            // The lambda reads RaiseMessageEvent at raise time, so handlers added or removed
            // during the load take effect immediately.
            forwardMessage = (sender, args) => RaiseMessageEvent?.Invoke(sender, args);
            historicalDataManager.RaiseMessageEvent += forwardMessage;
        }

        try
        {
            LogController.PrintDebug($"[BACKTEST-DATA] Load begin source={source} series={dataSeriesParams.DataSeriesName} requested={dataSeriesParams.PeriodStart:yyyy-MM-dd HH:mm:ss}->{dataSeriesParams.PeriodEnd:yyyy-MM-dd HH:mm:ss} repair={request.RepairMissingCandleRanges} download={request.DownloadMissingHistoricalData}");
            var rawHistoricalData = await historicalDataManager.GetData(
                    dataSeriesParams,
                    token,
                    true,
                    request.RepairMissingCandleRanges,
                    request.DownloadMissingHistoricalData)
                .ConfigureAwait(false);

            // Nulls are dropped here, so RawHistoricalCount counts only non-null provider candles.
            var historicalCandles = rawHistoricalData.Where(candle => candle != null).ToList();

            // A cancelled load returns a result with no candles; its CandleCount of zero means it
            // can never pass CanReuseCachedData.
            if (token.IsCancellationRequested)
            {
                return BacktestHistoricalDataResult.FromCandles(
                    dataSeriesParams,
                    source,
                    Array.Empty<ICandle>(),
                    historicalCandles.Count,
                    0,
                    0);
            }

            // rawCandles keeps the mapped candles from before the bar-series build; its count
            // becomes RawCandleCount.
            var rawCandles = new ObservableCollection<ICandle>(
                historicalCandles.Select(Session.MapHistoricalCandle));
            var orderedCandles = Bars.BarSeriesBuilder.BuildObservable(dataSeriesParams, rawCandles);
            // Future trimming runs before the range trim and its count is reported separately; a
            // zero interval (any series type outside second to month) turns it off.
            int trimmedFutureCandleCount = request.TrimFutureTimeCandles
                ? TrimFutureTimeCandles(
                    orderedCandles,
                    ResolveInterval(dataSeriesParams))
                : 0;
            // The count removed here is not kept; the result reflects it only through CandleCount
            // and the loaded range.
            TrimOutsideRequestedRange(
                orderedCandles,
                dataSeriesParams.PeriodStart,
                dataSeriesParams.PeriodEnd);

            // FromCandles is handed the trimmed series, so the loaded range, fingerprint and
            // warning describe the candles the backtest will actually run on.
            var result = BacktestHistoricalDataResult.FromCandles(
                dataSeriesParams,
                source,
                orderedCandles,
                historicalCandles.Count,
                rawCandles.Count,
                trimmedFutureCandleCount);
            // These replace the empty defaults FromCandles leaves, giving callers the candles at
            // each stage: provider, mapped, and built and trimmed.
            result.HistoricalCandles = historicalCandles;
            result.RawCandles = rawCandles;
            result.Candles = orderedCandles;
            LogResult(result);
            return result;
        }
        finally
        {
            // Detaching even when GetData throws keeps the manager from calling this loader's
            // handlers afterwards.
            if (forwardMessage != null)
            {
                historicalDataManager.RaiseMessageEvent -= forwardMessage;
            }
        }
    }

    /// <summary>
    /// Writes one debug line per result, plus a tail line when a summary exists; a null result or
    /// series writes nothing.
    /// </summary>
    public static void LogResult(BacktestHistoricalDataResult result)
    {
        if (result == null ||
            result.DataSeriesParams == null)
        {
            return;
        }

        string symbol = result.DataSeriesParams.Instrument?.Symbol ?? "Unknown";
        // Only the first 16 hex characters of the fingerprint are logged; shorter or blank values
        // go through unchanged.
        string shortHash = string.IsNullOrWhiteSpace(result.Fingerprint) || result.Fingerprint.Length <= 16
            ? result.Fingerprint
            : result.Fingerprint.Substring(0, 16);
        LogController.PrintDebug($"[BACKTEST-DATA] source={result.Source} symbol={symbol} series={result.DataSeriesParams.DataSeriesName} rawHistorical={result.RawHistoricalCount} raw={result.RawCandleCount} built={result.CandleCount} trimmedFuture={result.TrimmedFutureCandleCount} loaded={FormatDate(result.LoadedStart)}->{FormatDate(result.LoadedEnd)} requested={result.RequestedStart:yyyy-MM-dd HH:mm:ss}->{result.RequestedEnd:yyyy-MM-dd HH:mm:ss} hash={shortHash} warning={result.LoadedDataWarning}");
        if (!string.IsNullOrWhiteSpace(result.TailSummary))
        {
            LogController.PrintDebug($"[BACKTEST-DATA] tail source={result.Source} symbol={symbol}: {result.TailSummary}");
        }
    }

    /// <summary>
    /// Converts a series' type and value into a bar length, treating values below 1 as 1: Minute 15
    /// gives 15 minutes, Minute 0 gives 1 minute. Week counts 7 days and Month a flat 30 days; any
    /// other type yields zero, which callers treat as having no fixed interval.
    /// </summary>
    public static TimeSpan ResolveInterval(DataSeriesParams dataSeriesParams)
    {
        if (dataSeriesParams == null)
        {
            return TimeSpan.Zero;
        }

        int value = Math.Max(1, dataSeriesParams.DataSeriesValue);
        return dataSeriesParams.DataSeriesType switch
        {
            DataSeriesType.Second => TimeSpan.FromSeconds(value),
            DataSeriesType.Minute => TimeSpan.FromMinutes(value),
            DataSeriesType.Hour => TimeSpan.FromHours(value),
            DataSeriesType.Day => TimeSpan.FromDays(value),
            DataSeriesType.Week => TimeSpan.FromDays(value * 7),
            DataSeriesType.Month => TimeSpan.FromDays(value * 30),
            _ => TimeSpan.Zero
        };
    }

    /// <summary>
    /// Decides whether a cache-only result is good enough to skip the provider; currentLocalTime
    /// lets a caller fix "now", otherwise the local clock is used.
    /// </summary>
    public static bool CanReuseCachedData(
        BacktestHistoricalDataResult result,
        DateTime? currentLocalTime = null)
    {
        // Any coverage warning set by FromCandles rejects the cache outright, as does an empty
        // result or an empty or inverted requested range.
        if (result == null ||
            result.CandleCount <= 0 ||
            result.LoadedStart == null ||
            result.LoadedEnd == null ||
            result.RequestedEnd <= result.RequestedStart ||
            !string.IsNullOrWhiteSpace(result.LoadedDataWarning))
        {
            return false;
        }

        // A requested end in the future is clamped to now, since no bars past now can exist; if
        // that leaves no span, as for a period starting in the future, the cache is rejected.
        var requestedEnd = result.RequestedEnd;
        var now = currentLocalTime ?? DateTime.Now;
        if (requestedEnd > now)
        {
            requestedEnd = now;
        }
        if (requestedEnd <= result.RequestedStart)
        {
            return false;
        }

        var interval = ResolveInterval(result.DataSeriesParams);
        // Each tolerance is the larger of a fixed span and four bars. For 5-minute bars, 4 × 5 min
        // = 20 min, so the fixed 2 and 3 days apply; for weekly bars, 4 × 7 = 28 days wins for
        // both.
        var startTolerance = MaxTimeSpan(
            TimeSpan.FromDays(2),
            MultiplyTimeSpan(interval, 4));
        var endTolerance = MaxTimeSpan(
            TimeSpan.FromDays(3),
            MultiplyTimeSpan(interval, 4));

        // Rejects data that begins later than the start tolerance allows or ends earlier than the
        // end tolerance allows before the clamped end; data reaching beyond the request on either
        // side is accepted.
        if (result.LoadedStart.Value > result.RequestedStart.Add(startTolerance) ||
            result.LoadedEnd.Value < requestedEnd.Subtract(endTolerance))
        {
            return false;
        }

        // A short Backtest period may legitimately begin/end inside a larger
        // historical gap. Do not reject the already-downloaded covering span.
        var requestedTimeSpan = requestedEnd - result.RequestedStart;
        // Periods of two days or less are accepted once the boundary checks pass.
        if (requestedTimeSpan <= TimeSpan.FromDays(2))
        {
            return true;
        }

        // The covered span runs from the earlier of the two starts to the later of the two ends
        // and is compared against 85% of the clamped requested span.
        var coveredStart = result.LoadedStart.Value < result.RequestedStart
            ? result.LoadedStart.Value
            : result.RequestedStart;
        var coveredEnd = result.LoadedEnd.Value > requestedEnd
            ? result.LoadedEnd.Value
            : requestedEnd;
        var coveredTimeSpan = coveredEnd > coveredStart
            ? coveredEnd - coveredStart
            : TimeSpan.Zero;
        return coveredTimeSpan.Ticks >= requestedTimeSpan.Ticks * 0.85;
    }

    /// <summary>
    /// Removes the trailing run of candles opening at or after the start of the bar that follows
    /// the current one. With 5-minute bars at 10:07:30 the current bar aligns to 10:05, so candles
    /// opening at 10:10 or later are cut and the 10:05 bar stays.
    /// </summary>
    private static int TrimFutureTimeCandles(
        System.Collections.ObjectModel.Collection<ICandle> candles,
        TimeSpan interval)
    {
        if (candles == null ||
            candles.Count == 0 ||
            interval <= TimeSpan.Zero)
        {
            return 0;
        }

        var currentBarStart = AlignTimeToInterval(DateTime.Now, interval);
        var futureBarStart = currentBarStart.Add(interval);
        int trimmed = 0;
        // Walking backward and stopping at the first non-null candle before the boundary assumes
        // ascending time order; nulls are skipped, not removed.
        for (int i = candles.Count - 1; i >= 0; i--)
        {
            var candle = candles[i];
            if (candle == null)
            {
                continue;
            }

            if (candle.t < futureBarStart)
            {
                break;
            }

            candles.RemoveAt(i);
            trimmed++;
        }

        return trimmed;
    }

    /// <summary>
    /// Removes nulls and every candle whose open time lies outside the inclusive requested range;
    /// an inverted range leaves the list untouched.
    /// </summary>
    internal static int TrimOutsideRequestedRange(
        Collection<ICandle> candles,
        DateTime requestedStart,
        DateTime requestedEnd)
    {
        if (candles == null ||
            candles.Count == 0 ||
            requestedEnd < requestedStart)
        {
            return 0;
        }

        int removed = 0;
        // Iterating from the end keeps RemoveAt from shifting indices that are still to be
        // visited.
        for (int i = candles.Count - 1; i >= 0; i--)
        {
            var candle = candles[i];
            if (candle == null ||
                candle.t < requestedStart ||
                candle.t > requestedEnd)
            {
                candles.RemoveAt(i);
                removed++;
            }
        }

        return removed;
    }

    /// <summary>
    /// Floors to a whole multiple of the interval counted in ticks from DateTime.MinValue, keeping
    /// the Kind; for intervals that divide a day evenly this lands on clock boundaries.
    /// </summary>
    private static DateTime AlignTimeToInterval(DateTime value, TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
        {
            return value;
        }

        return new DateTime(
            value.Ticks - (value.Ticks % interval.Ticks),
            value.Kind);
    }

    /// <summary>
    /// Saturates at TimeSpan.MaxValue instead of overflowing and returns zero for a non-positive
    /// span or multiplier, so a zero interval leaves the fixed tolerances in charge.
    /// </summary>
    private static TimeSpan MultiplyTimeSpan(TimeSpan value, int multiplier)
    {
        if (value <= TimeSpan.Zero || multiplier <= 0)
        {
            return TimeSpan.Zero;
        }

        if (value.Ticks > TimeSpan.MaxValue.Ticks / multiplier)
        {
            return TimeSpan.MaxValue;
        }

        return TimeSpan.FromTicks(value.Ticks * multiplier);
    }

    private static TimeSpan MaxTimeSpan(TimeSpan left, TimeSpan right) =>
        left >= right ? left : right;

    private static string FormatDate(DateTime? value) =>
        value == null
            ? "none"
            : value.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}

/// <summary>
/// Input to LoadAsync. By default downloads, provider continuity repair and future trimming are on,
/// while missing-range repair and the cache-first pass are off.
/// </summary>
public sealed class BacktestHistoricalDataRequest
{
    public DataCalcContext DataCalcContext { get; set; }

    public DataSeriesParams DataSeriesParams { get; set; }

    // Preserve the real provider range by default. Gap Removed remains a
    // chart display mode; Backtest must not silently change its history.
    public bool RepairMissingCandleRanges { get; set; }

    public bool EnableProviderContinuityRepair { get; set; } = true;

    public bool DownloadMissingHistoricalData { get; set; } = true;

    public bool PreferCachedHistoricalData { get; set; }

    public bool TrimFutureTimeCandles { get; set; } = true;

    public string Source { get; set; } = "Backtest";
}

/// <summary>
/// Outcome of one load: the candles at each stage plus counts, the requested and loaded ranges, and
/// diagnostics used for logging and cache reuse.
/// </summary>
public sealed class BacktestHistoricalDataResult
{
    public string Source { get; set; }

    public DataSeriesParams DataSeriesParams { get; set; }

    public IReadOnlyList<IHistoricalCandle> HistoricalCandles { get; set; } =
        Array.Empty<IHistoricalCandle>();

    /// <summary>
    /// Both collections default to empty, so a result built only by FromCandles, such as a
    /// cancelled one, exposes no null lists.
    /// </summary>
    public ObservableCollection<ICandle> RawCandles { get; set; } = new();

    public ObservableCollection<ICandle> Candles { get; set; } = new();

    public DateTime RequestedStart { get; set; }

    public DateTime RequestedEnd { get; set; }

    public DateTime? LoadedStart { get; set; }

    public DateTime? LoadedEnd { get; set; }

    public int RawHistoricalCount { get; set; }

    public int RawCandleCount { get; set; }

    public int CandleCount { get; set; }

    public int TrimmedFutureCandleCount { get; set; }

    /// <summary>
    /// True only with candles, a loaded range and no warning text; the range itself is judged
    /// solely through the warning.
    /// </summary>
    public bool HasCompleteRequestedCoverage =>
        CandleCount > 0 &&
        LoadedStart != null &&
        LoadedEnd != null &&
        string.IsNullOrWhiteSpace(LoadedDataWarning);

    public string Fingerprint { get; set; } = string.Empty;

    public string TailSummary { get; set; } = string.Empty;

    public string LoadedDataWarning { get; set; } = string.Empty;

    /// <summary>
    /// Expects candles in time order: after nulls are removed, LoadedStart is the first candle's t
    /// and LoadedEnd the last candle's ct. The warning is set after construction because it needs
    /// the loaded range.
    /// </summary>
    public static BacktestHistoricalDataResult FromCandles(
        DataSeriesParams dataSeriesParams,
        string source,
        IReadOnlyList<ICandle> candles,
        int rawHistoricalCount,
        int rawCandleCount,
        int trimmedFutureCandleCount,
        DateTime? currentLocalTime = null)
    {
        var orderedCandles = (candles ?? Array.Empty<ICandle>())
            .Where(candle => candle != null)
            .ToList();
        var interval = BacktestHistoricalDataLoader.ResolveInterval(dataSeriesParams);

        var result = new BacktestHistoricalDataResult
        {
            Source = source,
            DataSeriesParams = dataSeriesParams,
            RequestedStart = dataSeriesParams?.PeriodStart ?? default,
            RequestedEnd = dataSeriesParams?.PeriodEnd ?? default,
            LoadedStart = orderedCandles.FirstOrDefault()?.t,
            LoadedEnd = orderedCandles.LastOrDefault()?.ct,
            RawHistoricalCount = rawHistoricalCount,
            RawCandleCount = rawCandleCount,
            CandleCount = orderedCandles.Count,
            TrimmedFutureCandleCount = trimmedFutureCandleCount,
            Fingerprint = BuildFingerprint(orderedCandles),
            TailSummary = BuildTailSummary(orderedCandles, interval)
        };

        result.LoadedDataWarning = BuildLoadedRangeWarning(
            dataSeriesParams,
            dataSeriesParams?.PeriodStart ?? default,
            dataSeriesParams?.PeriodEnd ?? default,
            result.LoadedStart,
            result.LoadedEnd,
            orderedCandles.Count,
            currentLocalTime ?? DateTime.Now);

        return result;
    }

    /// <summary>
    /// Hashes one UTF-8 line per candle (t and ct ticks, OHLCV in round-trip "R" format, closed
    /// flag) with invariant culture, so equal candles give the same uppercase hex digest under any
    /// locale; order matters, and an empty list gives an empty string.
    /// </summary>
    private static string BuildFingerprint(IReadOnlyList<ICandle> candles)
    {
        if (candles == null || candles.Count == 0)
        {
            return string.Empty;
        }

        using var sha256 = SHA256.Create();
        foreach (var candle in candles)
        {
            if (candle == null)
            {
                continue;
            }

            var row =
                candle.t.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                candle.ct.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                candle.O.ToString("R", CultureInfo.InvariantCulture) + "|" +
                candle.H.ToString("R", CultureInfo.InvariantCulture) + "|" +
                candle.L.ToString("R", CultureInfo.InvariantCulture) + "|" +
                candle.C.ToString("R", CultureInfo.InvariantCulture) + "|" +
                candle.V.ToString("R", CultureInfo.InvariantCulture) + "|" +
                (candle.IsClosed ? "1" : "0") + "\n";
            byte[] bytes = Encoding.UTF8.GetBytes(row);
            sha256.TransformBlock(bytes, 0, bytes.Length, null, 0);
        }

        sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha256.Hash ?? Array.Empty<byte>());
    }

    /// <summary>
    /// Summarises up to the last six candles. With a 5-minute interval and opens at 10:00, 10:00
    /// and 10:03, the zero gap counts one dup and the 3-minute gap one sub; defaults counts candles
    /// whose t or ct is DateTime.MinValue.
    /// </summary>
    private static string BuildTailSummary(
        IReadOnlyList<ICandle> candles,
        TimeSpan interval)
    {
        if (candles == null || candles.Count == 0)
        {
            return string.Empty;
        }

        var tail = candles.TakeLast(6).ToList();
        var sb = new StringBuilder();
        int duplicateIntervals = 0;
        int subIntervals = 0;
        int defaultTimeCount = tail.Count(candle =>
            candle.t == DateTime.MinValue ||
            candle.ct == DateTime.MinValue);
        for (int i = 1; i < tail.Count; i++)
        {
            var gap = tail[i].t - tail[i - 1].t;
            if (gap == TimeSpan.Zero)
            {
                duplicateIntervals++;
            }

            if (interval > TimeSpan.Zero && gap > TimeSpan.Zero && gap < interval)
            {
                subIntervals++;
            }
        }

        sb.Append($"defaults={defaultTimeCount}, dup={duplicateIntervals}, sub={subIntervals}, tail=");
        for (int i = 0; i < tail.Count; i++)
        {
            var candle = tail[i];
            if (i > 0)
            {
                sb.Append(" | ");
            }

            string gap = i == 0 ? "start" : (tail[i].t - tail[i - 1].t).ToString();
            sb.Append($"{candle.t:MM-dd HH:mm:ss}->{candle.ct:HH:mm:ss} C={candle.C.ToString("0.########", CultureInfo.InvariantCulture)} closed={candle.IsClosed} dt={gap}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns empty text when coverage is acceptable and a message otherwise; an empty or inverted
    /// requested range produces no warning at all.
    /// </summary>
    private static string BuildLoadedRangeWarning(
        DataSeriesParams dataSeriesParams,
        DateTime requestedStart,
        DateTime requestedEnd,
        DateTime? loadedStart,
        DateTime? loadedEnd,
        int loadedCount,
        DateTime currentLocalTime)
    {
        if (requestedEnd <= requestedStart)
        {
            return string.Empty;
        }

        // When now falls strictly inside the requested range the end is cut back to now, so a
        // period still in progress is not reported as short.
        var effectiveRequestedEnd = currentLocalTime > requestedStart && currentLocalTime < requestedEnd
            ? currentLocalTime
            : requestedEnd;
        // Days round up with a floor of 1. With 10 requested days, 9.4 loaded days rounds to 10
        // and passes the 95% test (10 ≥ 9.5), while exactly 9.0 days yields "Requested 10 days but
        // loaded 9 days".
        int requestedDays = Math.Max(
            1,
            (int)Math.Ceiling((effectiveRequestedEnd - requestedStart).TotalDays));

        if (loadedCount <= 0 || loadedStart == null || loadedEnd == null)
        {
            return $"Requested {requestedDays:N0} days but no historical data was loaded";
        }

        int loadedDays = Math.Max(
            1,
            (int)Math.Ceiling((loadedEnd.Value - loadedStart.Value).TotalDays));
        bool startCovered = IsStartBoundaryCovered(
            dataSeriesParams,
            requestedStart,
            loadedStart.Value);
        bool endCovered = IsEndBoundaryCovered(
            dataSeriesParams,
            effectiveRequestedEnd,
            loadedEnd.Value);
        if (startCovered &&
            endCovered &&
            loadedDays >= requestedDays * 0.95)
        {
            return string.Empty;
        }

        return $"Requested {requestedDays:N0} days but loaded {loadedDays:N0} days";
    }

    /// <summary>
    /// Covered when loaded data begins at most one day after the requested start. Beyond that, only
    /// instruments the margin policy marks as standard exchange futures get further allowances: the
    /// manager's cache-start check, then a holiday case where the request starts Thursday at or
    /// after 16:00 before Good Friday and data resumes by 19:00 the following Sunday, at most four
    /// days later.
    /// </summary>
    private static bool IsStartBoundaryCovered(
        DataSeriesParams dataSeriesParams,
        DateTime requestedStart,
        DateTime loadedStart)
    {
        var ordinaryTolerance = TimeSpan.FromDays(1);
        if (loadedStart <= requestedStart.Add(ordinaryTolerance))
        {
            return true;
        }

        if (!Market.HistoricalMarginPolicy.IsStandardExchangeFuture(
                dataSeriesParams?.Instrument))
        {
            return false;
        }

        if (HistoricalDataManager.IsRithmicCacheStartCovered(
                requestedStart,
                loadedStart,
                ordinaryTolerance))
        {
            return true;
        }

        var margin = loadedStart - requestedStart;
        return margin > TimeSpan.Zero &&
               margin <= TimeSpan.FromDays(4) &&
               requestedStart.DayOfWeek == DayOfWeek.Thursday &&
               requestedStart.TimeOfDay >= TimeSpan.FromHours(16) &&
               IsGoodFriday(requestedStart.Date.AddDays(1)) &&
               loadedStart.DayOfWeek == DayOfWeek.Sunday &&
               loadedStart.TimeOfDay <= TimeSpan.FromHours(19);
    }

    /// <summary>
    /// Mirror of the start check: covered within one day of the effective end, else, for standard
    /// exchange futures only, via the manager's cache-end check or when data ends Thursday at or
    /// after 16:00 before Good Friday while the request ends on Saturday or on Sunday by 18:00, at
    /// most four days later.
    /// </summary>
    private static bool IsEndBoundaryCovered(
        DataSeriesParams dataSeriesParams,
        DateTime requestedEnd,
        DateTime loadedEnd)
    {
        var ordinaryTolerance = TimeSpan.FromDays(1);
        if (loadedEnd >= requestedEnd.Subtract(ordinaryTolerance))
        {
            return true;
        }

        if (!Market.HistoricalMarginPolicy.IsStandardExchangeFuture(
                dataSeriesParams?.Instrument))
        {
            return false;
        }

        if (HistoricalDataManager.IsRithmicCacheEndCovered(
                requestedEnd,
                loadedEnd,
                ordinaryTolerance))
        {
            return true;
        }

        var margin = requestedEnd - loadedEnd;
        return margin > TimeSpan.Zero &&
               margin <= TimeSpan.FromDays(4) &&
               loadedEnd.DayOfWeek == DayOfWeek.Thursday &&
               loadedEnd.TimeOfDay >= TimeSpan.FromHours(16) &&
               IsGoodFriday(loadedEnd.Date.AddDays(1)) &&
               (requestedEnd.DayOfWeek == DayOfWeek.Saturday ||
                (requestedEnd.DayOfWeek == DayOfWeek.Sunday &&
                 requestedEnd.TimeOfDay <= TimeSpan.FromHours(18)));
    }

    /// <summary>
    /// Computes Gregorian Easter Sunday for the date's year with integer-only arithmetic and checks
    /// whether the date is two days earlier; the time of day is ignored.
    /// </summary>
    private static bool IsGoodFriday(DateTime date)
    {
        int year = date.Year,
            a = year % 19,
            b = year / 100,
            c = year % 100,
            d = b / 4,
            e = b % 4,
            f = (b + 8) / 25,
            g = (b - f + 1) / 3,
            h = (19 * a + b - d - g + 15) % 30,
            i = c / 4,
            k = c % 4,
            l = (32 + 2 * e + 2 * i - h - k) % 7,
            m = (a + 11 * h + 22 * l) / 451,
            month = (h + l - 7 * m + 114) / 31,
            day = ((h + l - 7 * m + 114) % 31) + 1;
        var easterSunday = new DateTime(year, month, day).Date;

        return date.Date == easterSunday.AddDays(-2);
    }
}
