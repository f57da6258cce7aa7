/*
 * Turns an equity curve, or a list of closed trades, into day-to-day fractional returns, and
 * measures drawdown directly from an equity curve. Both BuildDailyEquityReturns overloads return a
 * DailyReturnSeries that pairs the returns with the daily equity values. The Sharpe and Sortino
 * methods take those returns and scale them by the square root of 365 calendar days. Null input,
 * too few points or a non-positive starting equity give DailyReturnSeries.Empty,
 * EquityDrawdownMetrics.Empty or 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataCalc.Performance;

public static class PerformanceMetricCalculator
{
    /// <summary>
    /// These are calendar days, not trading days, so the ratios are scaled by sqrt(365), about
    /// 19.1.
    /// </summary>
    public const double AnnualizationDays = 365.0;

    public static DailyReturnSeries BuildDailyEquityReturns(
        IEnumerable<EquityCurvePoint> sourceEquityCurve,
        DateTime? dateBegin,
        DateTime? dateEnd)
    {
        // Points with an unset time, or a non-positive or non-finite equity, are dropped so that
        // no return divides by zero or NaN. Sorting lets First and Last give the default range
        // ends.
        List<EquityCurvePoint> points = (sourceEquityCurve ?? Array.Empty<EquityCurvePoint>())
            .Where(point => point.Time != default
                            && point.Equity > 0
                            && double.IsFinite(point.Equity))
            .OrderBy(point => point.Time)
            .ToList();

        if (points.Count < 2)
            return DailyReturnSeries.Empty;

        DateTime start = dateBegin ?? points.First().Time;
        DateTime end = dateEnd ?? points.Last().Time;
        // Both bounds are cut to whole days, so a dateEnd at 15:00 still includes every point from
        // that day.
        start = start.Date;
        end = end.Date;

        // An inverted range collapses to a single day, which leaves fewer than two daily values
        // and so returns Empty.
        if (end < start)
            end = start;

        // Only the last point of each calendar day is kept: points of 100 at 09:00 and 104 at
        // 16:00 on the same day become a single 104.
        List<double> equityByDay = points
            .Where(point => point.Time.Date >= start
                            && point.Time.Date <= end)
            .GroupBy(point => point.Time.Date)
            .OrderBy(group => group.Key)
            .Select(group => group.Last().Equity)
            .Where(equity => equity > 0 && double.IsFinite(equity))
            .ToList();

        if (equityByDay.Count < 2)
            return DailyReturnSeries.Empty;

        var returns = new List<double>();
        // Each return is measured against the previous day's value. For example, 104 followed by
        // 101.92 gives (101.92-104)/104 = -0.02. Returns therefore has one entry fewer than
        // equityByDay.
        for (int i = 1; i < equityByDay.Count; i++)
        {
            double previous = equityByDay[i - 1];
            double current = equityByDay[i];
            if (previous > 0)
                returns.Add((current - previous) / previous);
        }

        return new DailyReturnSeries(returns, equityByDay);
    }

    public static DailyReturnSeries BuildDailyEquityReturns(
        IEnumerable<ITrade> sourceTrades,
        DateTime? dateBegin,
        DateTime? dateEnd,
        double startingCapital)
    {
        // Trades that are open, or whose ExitTime is default or DateTime.MaxValue, are left out.
        // Ordering by exit makes the first trade the earliest-closed one for
        // ResolveStartingEquity.
        List<ITrade> trades = (sourceTrades ?? Array.Empty<ITrade>())
            .Where(trade => trade != null && trade.IsClosed && trade.ExitTime != default && trade.ExitTime != DateTime.MaxValue)
            .OrderBy(trade => trade.ExitTime)
            .ToList();

        if (trades.Count == 0)
            return DailyReturnSeries.Empty;

        // By default the range starts at the earliest entry, not the earliest exit. Days before
        // the first exit therefore appear as flat, zero-return days.
        DateTime start = (dateBegin ?? trades.Min(trade => trade.EntryTime)).Date;
        DateTime end = (dateEnd ?? trades.Max(trade => trade.ExitTime)).Date;
        if (end < start)
            end = start;

        double equity = ResolveStartingEquity(trades, startingCapital);
        if (equity <= 0 || double.IsNaN(equity) || double.IsInfinity(equity))
            return DailyReturnSeries.Empty;

        // Profits are summed per exit date, so equity only moves on the day a trade closes.
        Dictionary<DateTime, double> profitByDay = trades
            .GroupBy(trade => trade.ExitTime.Date)
            .ToDictionary(group => group.Key, group => group.Sum(trade => trade.Profit));

        var equityByDay = new List<double>();
        var returns = new List<double>();
        // The opening equity is stored before the first day. While equity stays positive,
        // equityByDay holds one more value than returns.
        equityByDay.Add(equity);

        // Every calendar day in the range is visited, including days with no exits. For example,
        // equity of 10000 with a profit of 200 on day two gives returns of 0, 0.02 and 0 over
        // three days.
        for (DateTime day = start; day <= end; day = day.AddDays(1))
        {
            double previous = equity;
            if (profitByDay.TryGetValue(day, out double profit))
                equity += profit;

            equityByDay.Add(equity);
            // Once equity reaches zero or below, later days still extend equityByDay but add no
            // return.
            if (previous > 0)
                returns.Add((equity - previous) / previous);
        }

        return new DailyReturnSeries(returns, equityByDay);
    }

    public static EquityDrawdownMetrics CalculateEquityDrawdown(
        IEnumerable<EquityCurvePoint> sourceEquityCurve,
        DateTime? dateBegin,
        DateTime? dateEnd)
    {
        List<EquityCurvePoint> points = (sourceEquityCurve ?? Array.Empty<EquityCurvePoint>())
            .Where(point => point.Time != default
                            && point.Equity > 0
                            && double.IsFinite(point.Equity))
            .OrderBy(point => point.Time)
            .ToList();

        if (points.Count < 2)
            return EquityDrawdownMetrics.Empty;

        // Unlike the return builders, these bounds are not cut to dates, so a dateEnd at midnight
        // excludes later points from that day.
        DateTime start = dateBegin ?? points.First().Time;
        DateTime end = dateEnd ?? points.Last().Time;
        if (end < start)
            end = start;

        points = points
            .Where(point => point.Time >= start
                            && point.Time <= end)
            .ToList();

        if (points.Count < 2)
            return EquityDrawdownMetrics.Empty;

        double peakEquity = points[0].Equity;
        DateTime peakTime = points[0].Time;
        double maxDrawdown = 0;
        double maxDrawdownPercent = 0;
        double longestDays = 0;

        foreach (EquityCurvePoint point in points)
        {
            // Equal or higher equity becomes the new peak and restarts the duration clock.
            if (point.Equity >= peakEquity)
            {
                peakEquity = point.Equity;
                peakTime = point.Time;
                continue;
            }

            // Drawdown is a negative money amount: a peak of 1000 and equity of 850 give -150 and
            // -15%. The percentage is recorded only together with the deepest money drawdown.
            double drawdown = point.Equity - peakEquity;
            if (drawdown < maxDrawdown)
            {
                maxDrawdown = drawdown;
                maxDrawdownPercent = peakEquity <= 0 ? 0 : (drawdown / peakEquity) * 100.0;
            }

            // Duration runs from the latest peak to each point below it. A drawdown still open at
            // the last point counts up to that point.
            double durationDays = (point.Time - peakTime).TotalDays;
            if (durationDays > longestDays)
                longestDays = durationDays;
        }

        return new EquityDrawdownMetrics(maxDrawdown, maxDrawdownPercent, longestDays, points.Count);
    }

    public static double CalculateAnnualizedSharpe(IReadOnlyList<double> dailyReturns)
    {
        if (dailyReturns == null || dailyReturns.Count < 2)
            return 0;

        double standardDeviation = SampleStandardDeviation(dailyReturns);
        if (standardDeviation <= 0)
            return 0;

        // The ratio is the mean over the sample deviation with no risk-free rate. For example, a
        // mean of 0.001 and a deviation of 0.01 give 0.1 × 19.105 ≈ 1.91.
        return dailyReturns.Average() / standardDeviation * Math.Sqrt(AnnualizationDays);
    }

    public static double CalculateAnnualizedSortino(IReadOnlyList<double> dailyReturns)
    {
        if (dailyReturns == null || dailyReturns.Count < 2)
            return 0;

        double mean = dailyReturns.Average();
        // Downside deviation is the root mean square of the negative returns, divided by all N
        // returns, with gains counted as zero. For returns of 0.02 and -0.01, the mean is 0.005,
        // the downside is sqrt(0.0001/2) ≈ 0.00707, and the ratio is about 13.5.
        double downside = Math.Sqrt(dailyReturns.Sum(value =>
        {
            double losing = Math.Min(0, value);
            return losing * losing;
        }) / dailyReturns.Count);

        // A series with no losing day gives 0 rather than an infinite ratio.
        if (downside <= 0)
            return 0;

        return mean / downside * Math.Sqrt(AnnualizationDays);
    }

    public static double SampleStandardDeviation(IReadOnlyList<double> values)
    {
        if (values == null || values.Count < 2)
            return 0;

        double average = values.Average();
        // The divisor is n-1: values of 1 and 3 give sqrt(2/1) ≈ 1.414.
        return Math.Sqrt(values.Sum(value => Math.Pow(value - average, 2)) / (values.Count - 1));
    }

    /// <summary>
    /// Uses startingCapital when it is positive. Otherwise it tries values derived from the
    /// earliest-exit trade, and then the first positive AccountEquity of any trade, returning 0 if
    /// none is positive.
    /// </summary>
    private static double ResolveStartingEquity(IReadOnlyList<ITrade> trades, double startingCapital)
    {
        if (startingCapital > 0)
            return startingCapital;

        ITrade first = trades.FirstOrDefault();
        if (first == null)
            return 0;

        // Subtracting this trade's own Profit from CumProfit gives the value before that trade.
        double firstEquity = first.CumProfit - first.Profit;
        if (firstEquity > 0)
            return firstEquity;

        double accountEquityFallback = first.AccountEquity - first.Profit;
        if (accountEquityFallback > 0)
            return accountEquityFallback;

        double fallback = trades.Select(trade => trade.AccountEquity).FirstOrDefault(value => value > 0);
        return fallback > 0 ? fallback : 0;
    }
}

/// <summary>
/// Null arguments become empty arrays, so consumers can read Count without checking for null.
/// </summary>
public sealed class DailyReturnSeries
{
    public static readonly DailyReturnSeries Empty = new DailyReturnSeries(Array.Empty<double>(), Array.Empty<double>());

    public DailyReturnSeries(IReadOnlyList<double> returns, IReadOnlyList<double> equityByDay)
    {
        Returns = returns ?? Array.Empty<double>();
        EquityByDay = equityByDay ?? Array.Empty<double>();
    }

    public IReadOnlyList<double> Returns { get; }

    public IReadOnlyList<double> EquityByDay { get; }
}
