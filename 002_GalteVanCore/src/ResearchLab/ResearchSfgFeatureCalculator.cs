/*
 * Turns a bar series into one feature snapshot per bar. For each bar it builds volume-weighted
 * levels over calendar buckets and session windows in several time zones, plus a rolling 20-bar
 * level. Each level is a VWAP widened into an upper and lower band by a tenth of the average range
 * times 0.618. The per-bar loop then adds smoothed close averages, a double-smoothed momentum
 * ratio, gap states keyed on Eastern calendar days, and trailing percentile ranks. Every helper
 * returns an array indexed like the bars, so the snapshot loop reads all of them at the same
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.ResearchLab;

internal static class ResearchSfgFeatureCalculator
{
    /// <summary>
    /// Window length for the simple average of true ranges in BuildAtr.
    /// </summary>
    private const int AtrPeriod = 15;
    /// <summary>
    /// Maximum number of completed session ranges kept for a session's average range.
    /// </summary>
    private const int AverageRangeLookback = 10;
    private const double SfgVwapMultiplier = 0.618;
    /// <summary>
    /// Each zone is resolved once, and any zone the system cannot find becomes UTC, which moves
    /// every session window that uses it.
    /// </summary>
    private static readonly TimeZoneInfo CentralTime = FindTimeZone("Central Standard Time");
    private static readonly TimeZoneInfo EasternTime = FindTimeZone("Eastern Standard Time");
    private static readonly TimeZoneInfo SingaporeTime = FindTimeZone("Singapore Standard Time");
    private static readonly TimeZoneInfo BerlinTime = FindTimeZone("W. Europe Standard Time");

    /// <summary>
    /// trueRanges should line up with bars by index. If it is shorter, TrendBiasPosition is 0 for
    /// the indexes it lacks.
    /// </summary>
    public static ResearchSfgFeatureSnapshot[] Build(
        IReadOnlyList<ResearchBar> bars,
        IReadOnlyList<double> trueRanges)
    {
        // Null or empty input gives an empty array instead of an exception.
        if (bars == null || bars.Count == 0)
        {
            return Array.Empty<ResearchSfgFeatureSnapshot>();
        }

        var count = bars.Count;
        // Period 3 gives an EMA multiplier of 0.5, and period 10 gives 2/11, about 0.18.
        var emaFast = BuildEma(bars.Select(bar => bar.Close).ToArray(), 3);
        var emaSlow = BuildEma(bars.Select(bar => bar.Close).ToArray(), 10);
        var atr = BuildAtr(trueRanges, AtrPeriod);
        var tsi = BuildTsi(bars);
        // Keyed by Central calendar date, with only bars between 8:30 and 15:15 inclusive
        // contributing to the VWAP and the range.
        var dsfg = BuildSessionSfg(
            bars,
            CentralTime,
            timestamp => timestamp.Date,
            new TimeSpan(8, 30, 0),
            new TimeSpan(15, 15, 0));
        // Week, month and year buckets pass no time window, so every bar in the bucket
        // contributes.
        var wsfg = BuildSessionSfg(bars, CentralTime, StartOfWeek);
        var msfg = BuildSessionSfg(bars, CentralTime, timestamp => new DateTime(timestamp.Year, timestamp.Month, 1));
        var ysfg = BuildSessionSfg(bars, CentralTime, timestamp => new DateTime(timestamp.Year, 1, 1));
        var asfg = BuildSessionSfg(bars, SingaporeTime, timestamp => timestamp.Date, new TimeSpan(7, 30, 0), new TimeSpan(14, 25, 0));
        var esfg = BuildSessionSfg(bars, BerlinTime, timestamp => timestamp.Date, new TimeSpan(8, 0, 0), new TimeSpan(22, 0, 0));
        var nyseSfg = BuildSessionSfg(bars, CentralTime, timestamp => timestamp.Date, new TimeSpan(8, 30, 0), new TimeSpan(15, 15, 0));
        var pnyseSfg = BuildSessionSfg(bars, CentralTime, timestamp => timestamp.Date, new TimeSpan(7, 30, 0), new TimeSpan(8, 30, 0));
        var rsfg = BuildRollingSfg(bars, 20);
        var gapStates = BuildGapStates(bars);

        var result = new ResearchSfgFeatureSnapshot[count];
        for (var index = 0; index < count; index++)
        {
            var close = bars[index].Close;
            var levels = new[] { dsfg[index], wsfg[index], msfg[index], ysfg[index], asfg[index], esfg[index], nyseSfg[index], pnyseSfg[index], rsfg[index] };
            // Default levels have Sfg 0 and drop out here, so bars before a window opens or with
            // no price data do not count toward confluence.
            var validSfgs = levels.Select(level => level.Sfg).Where(value => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value)).ToList();
            var bullConfluence = validSfgs.Count(value => close > value);
            var bearConfluence = validSfgs.Count(value => close < value);
            // Nearest distance is a fraction of the close. With close 100 and the nearest level at
            // 99, the result is 0.01.
            var nearestDistance = validSfgs.Count == 0 ? 0 : validSfgs.Min(value => Math.Abs(SafeDivide(close - value, close)));
            var gapState = gapStates[index];
            // Confluence needs at least 4 valid levels and at least 65% of them on one side. With
            // 9 levels the bar must be above or below at least 6, because 5.85 rounds up in the
            // comparison. With 5 levels it needs 4.
            result[index] = new ResearchSfgFeatureSnapshot
            {
                AverageSessionRange = dsfg[index].AverageRange,
                Tsi = tsi[index],
                Dsfg = dsfg[index],
                Wsfg = wsfg[index],
                Msfg = msfg[index],
                Ysfg = ysfg[index],
                Asfg = asfg[index],
                Esfg = esfg[index],
                NyseSfg = nyseSfg[index],
                PnyseSfg = pnyseSfg[index],
                Rsfg = rsfg[index],
                SfgAlignmentScore = validSfgs.Count == 0 ? 0 : SafeDivide(bullConfluence - bearConfluence, validSfgs.Count),
                SfgBullConfluence = validSfgs.Count >= 4 && bullConfluence >= Math.Max(4, validSfgs.Count * 0.65) ? 1 : 0,
                SfgBearConfluence = validSfgs.Count >= 4 && bearConfluence >= Math.Max(4, validSfgs.Count * 0.65) ? 1 : 0,
                SfgNearestDistance = nearestDistance,
                GapType = gapState.GapType,
                GapBias = gapState.GapBias,
                GapFilled = gapState.GapFilled ? 1 : 0,
                BiasAlignment = BuildBiasAlignment(close, emaFast[index], emaSlow[index], wsfg[index], dsfg[index]),
                TrendBiasPosition = PercentileRank(atr, index, 100),
                VolumeBiasPosition = PercentileRank(bars, index, 100, bar => bar.Volume),
                AlphaBiasPosition = PercentileRank(
                    tsi.Select((value, barIndex) =>
                    {
                        // Bar body as a percent of the open. An open of 100 and a close of 101
                        // give 1. A non-positive open gives 0.
                        var direction = bars[barIndex].Open > 0 ? SafeDivide(bars[barIndex].Close - bars[barIndex].Open, bars[barIndex].Open) * 100 : 0;
                        // Blends the momentum ratio, EMA order and body. A ratio of 20, fast above
                        // slow and a body of 1 give 10 + 15 + 0.2 = 25.2. This blended array is
                        // then ranked like the other positions.
                        return value * 0.5 + ((emaFast[barIndex] > emaSlow[barIndex]) ? 50 : -50) * 0.3 + direction * 0.2;
                    }).ToArray(),
                    index,
                    100)
            };
        }

        return result;
    }

    /// <summary>
    /// One pass over the bars. Running sums reset whenever the bucket key changes, so the key
    /// selector's result and bar order decide where sessions split.
    /// </summary>
    private static SfgLevel[] BuildSessionSfg(
        IReadOnlyList<ResearchBar> bars,
        TimeZoneInfo timeZone,
        Func<DateTime, DateTime> sessionKeySelector,
        TimeSpan? sessionStart = null,
        TimeSpan? sessionEnd = null)
    {
        var result = new SfgLevel[bars.Count];
        var currentSession = DateTime.MinValue;
        double weightedPrice = 0;
        double volume = 0;
        double vwap = 0;
        double sessionHigh = 0;
        double sessionLow = 0;
        var completedRanges = new Queue<double>();

        for (var index = 0; index < bars.Count; index++)
        {
            // The key and time of day are taken in the target zone, so a UTC bar can fall into a
            // different local date than its UTC date.
            var local = ConvertFromUtcLike(bars[index].Time, timeZone);
            var sessionKey = sessionKeySelector(local);
            // Before resetting, the finished bucket's high-low range is queued. On the first bar
            // the high and low are 0, so nothing is queued.
            if (sessionKey != currentSession)
            {
                CaptureCompletedRange(completedRanges, sessionHigh, sessionLow);
                currentSession = sessionKey;
                weightedPrice = 0;
                volume = 0;
                vwap = 0;
                sessionHigh = 0;
                sessionLow = 0;
            }

            // A missing end defaults to 23:59:59. Bars outside the window keep the bucket's last
            // VWAP, or 0 if no bar in the window has been seen yet.
            var includeBar = !sessionStart.HasValue || IsTimeInRange(local.TimeOfDay, sessionStart.Value, sessionEnd ?? TimeSpan.FromDays(1).Subtract(TimeSpan.FromSeconds(1)));
            if (includeBar)
            {
                // Volume is floored at 1, so zero-volume bars still count with weight 1.
                var effectiveVolume = Math.Max(1, bars[index].Volume);
                weightedPrice += bars[index].Close * effectiveVolume;
                volume += effectiveVolume;
                vwap = volume > 0 ? weightedPrice / volume : vwap;
                // A high or low of 0 marks the first included bar, so that bar seeds both
                // extremes.
                sessionHigh = sessionHigh <= 0 ? bars[index].High : Math.Max(sessionHigh, bars[index].High);
                sessionLow = sessionLow <= 0 ? bars[index].Low : Math.Min(sessionLow, bars[index].Low);
            }

            // Until one bucket has finished, the current bucket's own range so far stands in for
            // the average.
            var averageRange = completedRanges.Count > 0 ? completedRanges.Average() : Range(sessionHigh, sessionLow);
            result[index] = BuildSfgLevel(vwap, averageRange, bars[index].Close);
        }

        return result;
    }


    /// <summary>
    /// For each bar, recomputes the VWAP, high and low over up to `period` bars ending at that bar.
    /// The first bars use shorter windows.
    /// </summary>
    private static SfgLevel[] BuildRollingSfg(IReadOnlyList<ResearchBar> bars, int period)
    {
        var result = new SfgLevel[bars.Count];
        for (var index = 0; index < bars.Count; index++)
        {
            var start = Math.Max(0, index - period + 1);
            double weightedPrice = 0;
            double volume = 0;
            double high = bars[index].High;
            double low = bars[index].Low;
            for (var scan = start; scan <= index; scan++)
            {
                var effectiveVolume = Math.Max(1, bars[scan].Volume);
                weightedPrice += bars[scan].Close * effectiveVolume;
                volume += effectiveVolume;
                high = Math.Max(high, bars[scan].High);
                low = Math.Min(low, bars[scan].Low);
            }

            result[index] = BuildSfgLevel(volume > 0 ? weightedPrice / volume : 0, Range(high, low), bars[index].Close);
        }

        return result;
    }

    /// <summary>
    /// With VWAP 100 and average range 20, the adjustment is 20 / 10 × 0.618 = 1.236, giving bands
    /// of 101.236 and 98.764. A close of 102 gives direction 1 and Sfg 101.236. A close inside the
    /// bands gives Sfg equal to the VWAP.
    /// </summary>
    private static SfgLevel BuildSfgLevel(double vwap, double averageRange, double close)
    {
        if (vwap <= 0)
        {
            // A non-positive VWAP means no bar has contributed, so the result is an all-zero
            // level.
            return default;
        }

        var adjustment = Math.Max(0, averageRange) / 10.0 * SfgVwapMultiplier;
        var upper = vwap + adjustment;
        var lower = vwap - adjustment;
        var direction = close > upper ? 1 : close < lower ? -1 : 0;
        return new SfgLevel
        {
            Vwap = vwap,
            Sfg = direction > 0 ? upper : direction < 0 ? lower : vwap,
            Upper = upper,
            Lower = lower,
            Direction = direction,
            AverageRange = averageRange
        };
    }

    /// <summary>
    /// Non-positive ranges are skipped. The queue keeps only the newest AverageRangeLookback
    /// entries.
    /// </summary>
    private static void CaptureCompletedRange(Queue<double> ranges, double sessionHigh, double sessionLow)
    {
        var range = Range(sessionHigh, sessionLow);
        if (range <= 0)
        {
            return;
        }

        ranges.Enqueue(range);
        while (ranges.Count > AverageRangeLookback)
        {
            ranges.Dequeue();
        }
    }

    /// <summary>
    /// Either side at or below 0 counts as unset and gives 0, which keeps unseeded sessions out of
    /// range averages.
    /// </summary>
    private static double Range(double high, double low)
    {
        if (high <= 0 || low <= 0)
        {
            return 0;
        }

        return Math.Max(0, high - low);
    }

    /// <summary>
    /// For each index, the plain mean of up to `period` true ranges ending there. Early indexes
    /// average fewer values.
    /// </summary>
    private static double[] BuildAtr(IReadOnlyList<double> trueRanges, int period)
    {
        var result = new double[trueRanges.Count];
        for (var index = 0; index < trueRanges.Count; index++)
        {
            var start = Math.Max(0, index - period + 1);
            var count = index - start + 1;
            result[index] = count <= 0 ? 0 : trueRanges.Skip(start).Take(count).Average();
        }

        return result;
    }

    /// <summary>
    /// Seeded with the first value instead of an average, so early results follow the first values
    /// closely.
    /// </summary>
    private static double[] BuildEma(IReadOnlyList<double> values, int period)
    {
        var result = new double[values.Count];
        if (values.Count == 0)
        {
            return result;
        }

        var multiplier = 2.0 / (period + 1);
        result[0] = values[0];
        for (var index = 1; index < values.Count; index++)
        {
            result[index] = values[index] * multiplier + result[index - 1] * (1 - multiplier);
        }

        return result;
    }

    /// <summary>
    /// Fewer than 2 bars give all zeros. The first momentum value is always 0.
    /// </summary>
    private static double[] BuildTsi(IReadOnlyList<ResearchBar> bars)
    {
        var result = new double[bars.Count];
        if (bars.Count < 2)
        {
            return result;
        }

        var momentum = new double[bars.Count];
        for (var index = 1; index < bars.Count; index++)
        {
            momentum[index] = bars[index].Close - bars[index - 1].Close;
        }

        // Both series are smoothed with the same weights, so the ratio stays within −100 to 100. A
        // zero smoothed range gives 0.
        var smoothedMomentum = BuildEma(BuildEma(momentum, 14), 3);
        var smoothedRange = BuildEma(BuildEma(momentum.Select(Math.Abs).ToArray(), 14), 3);
        for (var index = 0; index < bars.Count; index++)
        {
            result[index] = smoothedRange[index] == 0 ? 0 : 100.0 * smoothedMomentum[index] / smoothedRange[index];
        }

        return result;
    }

    /// <summary>
    /// Days are Eastern calendar dates. Each new date compares its first bar's open with the
    /// previous date's high, low and last close. The state then carries through the day, and
    /// GapFilled turns on once a bar trades through that close.
    /// </summary>
    private static GapState[] BuildGapStates(IReadOnlyList<ResearchBar> bars)
    {
        var result = new GapState[bars.Count];
        var priorRthHigh = 0.0;
        var priorRthLow = 0.0;
        var priorRthClose = 0.0;
        var currentDate = DateTime.MinValue.Date;
        var sessionHigh = 0.0;
        var sessionLow = 0.0;
        var active = new GapState();

        for (var index = 0; index < bars.Count; index++)
        {
            var local = ConvertFromUtcLike(bars[index].Time, EasternTime);
            var localDate = local.Date;
            if (localDate != currentDate)
            {
                // The first date has no prior day, so the prior values stay 0 and DetectGap
                // returns no gap.
                if (currentDate != DateTime.MinValue.Date)
                {
                    priorRthHigh = sessionHigh;
                    priorRthLow = sessionLow;
                    // The bar just before the date change is the previous day's last bar.
                    priorRthClose = bars[Math.Max(0, index - 1)].Close;
                }

                currentDate = localDate;
                sessionHigh = bars[index].High;
                sessionLow = bars[index].Low;
                active = DetectGap(bars[index].Open, priorRthClose, priorRthHigh, priorRthLow);
            }
            else
            {
                sessionHigh = Math.Max(sessionHigh, bars[index].High);
                sessionLow = Math.Min(sessionLow, bars[index].Low);
            }

            // The check runs for every bar, including the day's first bar and days with gap type
            // 0, and once set it stays set until the next date.
            if (!active.GapFilled && priorRthClose > 0 && bars[index].Low <= priorRthClose && bars[index].High >= priorRthClose)
            {
                active = active with { GapFilled = true };
            }

            result[index] = active;
        }

        return result;
    }

    /// <summary>
    /// With prior close 100, high 105 and low 95: an open of 103 gives type 1 and bias 50, 107
    /// gives 2 and 100, 97 gives −1 and −50, 93 gives −2 and −100, and exactly 100 gives 0.
    /// </summary>
    private static GapState DetectGap(double open, double priorClose, double priorHigh, double priorLow)
    {
        if (priorClose <= 0 || priorHigh <= 0 || priorLow <= 0)
        {
            return default;
        }

        var gapType = 0;
        if (open > priorClose && open <= priorHigh)
        {
            gapType = 1;
        }
        else if (open > priorHigh)
        {
            gapType = 2;
        }
        else if (open < priorClose && open >= priorLow)
        {
            gapType = -1;
        }
        else if (open < priorLow)
        {
            gapType = -2;
        }

        return new GapState
        {
            GapType = gapType,
            GapBias = gapType == 0 ? 0 : Math.Sign(gapType) * (Math.Abs(gapType) == 2 ? 100 : 50),
            GapFilled = false
        };
    }

    /// <summary>
    /// EMA order adds ±34 and each valid daily or weekly band adds ±33, so full agreement gives
    /// exactly ±100. Bands with a zero side count as 0.
    /// </summary>
    private static double BuildBiasAlignment(double close, double emaFast, double emaSlow, SfgLevel wsfg, SfgLevel dsfg)
    {
        var score = 0;
        if (emaFast > emaSlow) score += 34;
        else if (emaFast < emaSlow) score -= 34;
        if (dsfg.Upper > 0 && dsfg.Lower > 0)
        {
            score += close > dsfg.Upper ? 33 : close < dsfg.Lower ? -33 : 0;
        }
        if (wsfg.Upper > 0 && wsfg.Lower > 0)
        {
            score += close > wsfg.Upper ? 33 : close < wsfg.Lower ? -33 : 0;
        }

        return Math.Clamp(score, -100, 100);
    }

    /// <summary>
    /// Returns the Monday of the week. Sunday (DayOfWeek 0) gives offset (0 − 1 + 7) % 7 = 6, and
    /// Wednesday gives 2.
    /// </summary>
    private static DateTime StartOfWeek(DateTime time)
    {
        var offset = ((int)time.DayOfWeek - 1 + 7) % 7;
        return time.Date.AddDays(-offset);
    }

    /// <summary>
    /// When start is after end the window wraps past midnight. For 22:00 to 02:00, both 23:00 and
    /// 01:00 are in range.
    /// </summary>
    private static bool IsTimeInRange(TimeSpan value, TimeSpan start, TimeSpan end)
    {
        return start <= end
            ? value >= start && value <= end
            : value >= start || value <= end;
    }

    /// <summary>
    /// Unspecified kinds are treated as UTC. If conversion throws, the time is returned unchanged
    /// and used as if it were local.
    /// </summary>
    private static DateTime ConvertFromUtcLike(DateTime time, TimeZoneInfo timeZone)
    {
        try
        {
            var utc = time.Kind switch
            {
                DateTimeKind.Utc => time,
                DateTimeKind.Local => time.ToUniversalTime(),
                _ => DateTime.SpecifyKind(time, DateTimeKind.Utc)
            };

            return TimeZoneInfo.ConvertTimeFromUtc(utc, timeZone);
        }
        catch
        {
            return time;
        }
    }

    /// <summary>
    /// Any lookup failure returns UTC instead of throwing.
    /// </summary>
    private static TimeZoneInfo FindTimeZone(string id)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch
        {
            return TimeZoneInfo.Utc;
        }
    }

    /// <summary>
    /// Share of values in the trailing window at or below the current one. For a window of [3, 5,
    /// 4] with current 4, the result is 2/3 × 100 ≈ 66.7. A single-value window gives 50, and an
    /// out-of-range index gives 0.
    /// </summary>
    private static double PercentileRank(IReadOnlyList<double> values, int index, int lookback)
    {
        if (values == null || index < 0 || index >= values.Count)
        {
            return 0;
        }

        var start = Math.Max(0, index - lookback + 1);
        var count = index - start + 1;
        if (count <= 1)
        {
            return 50;
        }

        var current = values[index];
        var lessOrEqual = 0;
        for (var scan = start; scan <= index; scan++)
        {
            if (values[scan] <= current)
            {
                lessOrEqual++;
            }
        }

        return 100.0 * lessOrEqual / count;
    }

    /// <summary>
    /// Projects every bar before ranking, so the whole series is rebuilt on each call.
    /// </summary>
    private static double PercentileRank(IReadOnlyList<ResearchBar> bars, int index, int lookback, Func<ResearchBar, double> selector)
    {
        return PercentileRank(bars.Select(selector).ToArray(), index, lookback);
    }

    /// <summary>
    /// Any denominator smaller in magnitude than double.Epsilon gives 0 instead of an infinity or
    /// NaN.
    /// </summary>
    private static double SafeDivide(double numerator, double denominator)
    {
        return Math.Abs(denominator) < double.Epsilon ? 0 : numerator / denominator;
    }

}

/// <summary>
/// One bar's features. The level and indicator values mirror the calculator's arrays at the same
/// index, and flags such as GapFilled and confluence are stored as 0 or 1.
/// </summary>
internal sealed class ResearchSfgFeatureSnapshot
{
    public double AverageSessionRange { get; init; }
    public double Tsi { get; init; }
    public SfgLevel Dsfg { get; init; }
    public SfgLevel Wsfg { get; init; }
    public SfgLevel Msfg { get; init; }
    public SfgLevel Ysfg { get; init; }
    public SfgLevel Asfg { get; init; }
    public SfgLevel Esfg { get; init; }
    public SfgLevel NyseSfg { get; init; }
    public SfgLevel PnyseSfg { get; init; }
    public SfgLevel Rsfg { get; init; }
    public double SfgAlignmentScore { get; init; }
    public double SfgBullConfluence { get; init; }
    public double SfgBearConfluence { get; init; }
    public double SfgNearestDistance { get; init; }
    public double GapType { get; init; }
    public double GapBias { get; init; }
    public double GapFilled { get; init; }
    public double BiasAlignment { get; init; }
    public double TrendBiasPosition { get; init; }
    public double VolumeBiasPosition { get; init; }
    public double AlphaBiasPosition { get; init; }
}
