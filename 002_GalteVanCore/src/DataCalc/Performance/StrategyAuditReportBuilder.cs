/*
 * Builds a strategy audit report from closed backtest trades and grades it as passed, warning or
 * failed. FromTrades filters and orders the trades, then fills in profit, drawdown,
 * execution-quality and daily Sharpe figures; FromStrategy wraps it and adds margin data and a
 * parameter hash taken from a strategy. ApplySelectionBias and ApplyRobustness can be called later
 * on the same report to add search-bias and robustness results. Each of these entry points
 * recomputes Status from the report's accumulated Failures and Warnings, and AddUnique keeps
 * repeated passes from duplicating a message.
 */
using System.Globalization;
using System.Security.Cryptography;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using System.Text;

namespace GalteVan.Core.DataCalc.Performance;

public static class StrategyAuditReportBuilder
{
    /// <summary>
    /// Below this many closed trades, a weak profit factor or a non-positive net profit only raises
    /// a warning instead of a failure.
    /// </summary>
    private const int MinimumTradeCount = 30;

    /// <summary>
    /// A null strategy is accepted: names and time frame become empty and starting capital becomes
    /// 0, so the report rests only on the trades.
    /// </summary>
    public static StrategyAuditReport FromStrategy(string sourceTool, StrategyBase strategy, IEnumerable<ITrade> sourceTrades, double? robustnessScore = null)
    {
        var dataSeries = strategy?.DataSeriesSeriesParams;
        // The time frame is the series value and type joined by a space; it is empty when there is
        // no data series.
        var timeFrame = dataSeries == null ? string.Empty : $"{dataSeries.DataSeriesValue} {dataSeries.DataSeriesType}";
        var report = FromTrades(
            sourceTool,
            strategy?.DisplayName ?? strategy?.Name,
            strategy?.Version,
            strategy?.Guid.ToString(),
            strategy?.Instrument?.Symbol ?? dataSeries?.Instrument?.Symbol,
            timeFrame,
            sourceTrades,
            robustnessScore,
            dataSeries?.HistoricalFillModel.ToString(),
            strategy?.BacktestStartingCapital ?? 0.0,
            strategy?.BacktestEquityCurve);
        // ApplyAuditRules already ran inside FromTrades, but the margin fields are set only
        // afterwards, so the rules run again here; AddUnique stops messages from the first pass
        // being added twice.
        report.ParameterHash = BuildParameterHash(strategy);
        if (strategy != null)
        {
            report.MarginRejectedOrderCount = strategy.BacktestMarginRejectedOrders;
            report.MaxUsedMargin = strategy.BacktestMaxUsedMargin;
            report.MinFreeMargin = strategy.BacktestMinFreeMargin;
            report.MinEquity = strategy.BacktestMinEquity;
            report.Metadata["backtestStartingCapital"] = strategy.BacktestStartingCapital;
            report.Metadata["backtestMaxUsedMargin"] = report.MaxUsedMargin;
            report.Metadata["backtestMinFreeMargin"] = report.MinFreeMargin;
            report.Metadata["backtestMinEquity"] = report.MinEquity;
            report.Metadata["backtestMarginRejectedOrders"] = report.MarginRejectedOrderCount;
        }
        ApplyAuditRules(report);
        return report;
    }

    public static StrategyAuditReport FromTrades(
        string sourceTool,
        string strategyName,
        string strategyVersion,
        string strategyGuid,
        string symbol,
        string timeFrame,
        IEnumerable<ITrade> sourceTrades,
        double? robustnessScore = null,
        string historicalFillModel = null,
        double startingCapital = 0.0,
        IReadOnlyList<EquityCurvePoint> equityCurve = null)
    {
        // Null and still-open trades are dropped, and the rest are sorted by exit time, because
        // the drawdown walk depends on the order in which profits are realised.
        var trades = (sourceTrades ?? Array.Empty<ITrade>())
            .Where(trade => trade != null && trade.IsClosed)
            .OrderBy(trade => trade.ExitTime)
            .ToList();

        var report = new StrategyAuditReport
        {
            SourceTool = sourceTool ?? string.Empty,
            StrategyName = strategyName ?? string.Empty,
            StrategyVersion = strategyVersion ?? string.Empty,
            StrategyGuid = strategyGuid ?? string.Empty,
            Symbol = symbol ?? string.Empty,
            TimeFrame = timeFrame ?? string.Empty,
            HistoricalFillModel = ResolveHistoricalFillModel(trades, historicalFillModel),
            Trades = trades.Count,
            StartTime = trades.Count == 0 ? null : trades.Min(trade => trade.EntryTime),
            EndTime = trades.Count == 0 ? null : trades.Max(trade => trade.ExitTime),
            NetProfit = trades.Sum(trade => trade.Profit),
            MaxDrawDown = CalculateClosedTradeDrawDown(trades),
            Commission = trades.Sum(trade => trade.Commission),
            RobustnessScore = robustnessScore,
            PlateauScore = robustnessScore,
            RobustnessClassification = ClassifyRobustness(robustnessScore)
        };

        var grossProfit = trades.Where(trade => trade.Profit > 0d).Sum(trade => trade.Profit);
        var grossLossAbs = Math.Abs(trades.Where(trade => trade.Profit < 0d).Sum(trade => trade.Profit));

        // With no losing trades the factor is +Infinity if there was any profit, and null if there
        // was none. Example: gross profit 300 and losses of 130 give about 2.31.
        report.ProfitFactor = grossLossAbs > 0d
            ? grossProfit / grossLossAbs
            : grossProfit > 0d ? double.PositiveInfinity : null;
        report.WinPercent = trades.Count == 0 ? 0d : trades.Count(trade => trade.Profit > 0d) * 100d / trades.Count;
        ApplyExecutionQuality(report, trades);
        ApplyDailySharpe(report, trades, startingCapital, equityCurve);
        // These flags are fixed values rather than values computed from the trades.
        report.Metadata["executionQualitySameBarAvailable"] = true;
        report.Metadata["executionQualityIntrabarAmbiguityAvailable"] = true;
        report.Metadata["executionQualityExactIntrabarSequenceAvailable"] = false;
        report.Metadata["historicalFillModel"] = report.HistoricalFillModel;
        ApplyAuditRules(report);
        return report;
    }

    /// <summary>
    /// Walks cumulative profit, with the peak starting at 0, so losses before any gain count as
    /// drawdown. Example: profits +100, -50, -80, +200 give equity 100, 50, -30, 170 and a peak of
    /// 100 until the last trade, so the result is 130.
    /// </summary>
    private static double CalculateClosedTradeDrawDown(IEnumerable<ITrade> trades)
    {
        var equity = 0d;
        var peak = 0d;
        var drawDown = 0d;

        foreach (var trade in trades)
        {
            equity += trade.Profit;
            peak = Math.Max(peak, equity);
            drawDown = Math.Max(drawDown, peak - equity);
        }

        return drawDown;
    }

    /// <summary>
    /// The explicit value wins, then the first trade that carries a non-blank model, then the
    /// stop-first default.
    /// </summary>
    private static string ResolveHistoricalFillModel(IReadOnlyList<ITrade> trades, string fallback)
    {
        if (!string.IsNullOrWhiteSpace(fallback))
        {
            return NormalizeHistoricalFillModelLabel(fallback);
        }

        var tradeModel = trades
            .Select(trade => trade.HistoricalFillModel)
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        if (!string.IsNullOrWhiteSpace(tradeModel))
        {
            return NormalizeHistoricalFillModelLabel(tradeModel);
        }

        return NormalizeHistoricalFillModelLabel(nameof(HistoricalFillModel.OhlcStopFirst));
    }

    private static string NormalizeHistoricalFillModelLabel(string value)
    {
        // Every value that parses as an enum member other than OhlcVirtualPath becomes the
        // stop-first label. Text that does not parse is returned trimmed as it is.
        if (Enum.TryParse<HistoricalFillModel>(value, ignoreCase: true, out var parsed))
        {
            return parsed == HistoricalFillModel.OhlcVirtualPath
                ? "OHLC virtual path"
                : "OHLC stop-first";
        }

        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of "key=value;" pairs. The keys are sorted ordinally so
    /// dictionary order cannot change the hash, and the values are formatted with the invariant
    /// culture so the hash does not depend on locale. It returns an empty string when there are no
    /// properties.
    /// </summary>
    public static string BuildParameterHash(StrategyBase strategy)
    {
        if (strategy?.GalteVanPropertyTypes == null || strategy.GalteVanPropertyTypes.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        foreach (var key in strategy.GalteVanPropertyTypes.Keys.OrderBy(value => value, StringComparer.Ordinal))
        {
            var value = strategy.GetGalteVanPropertyValue(key);
            builder.Append(key).Append('=').Append(Convert.ToString(value, CultureInfo.InvariantCulture)).Append(';');
        }

        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// With zero or one trial there is nothing to correct for, and the report is left untouched.
    /// </summary>
    public static void ApplySelectionBias(StrategyAuditReport report, int selectionTrials)
    {
        if (report == null || selectionTrials <= 1)
        {
            return;
        }

        report.SelectionTrials = selectionTrials;
        if (report.DailySharpe.HasValue && report.DailyReturnCount > 1)
        {
            var expectedNoiseMax = EstimateExpectedNoiseMax(selectionTrials, report.DailyReturnCount);
            // The deflated Sharpe is the daily Sharpe minus the largest Sharpe expected from pure
            // noise across the given number of trials.
            report.DeflatedSharpe = report.DailySharpe.Value - expectedNoiseMax;
            report.Metadata["expectedNoiseMaxSharpe"] = Math.Round(expectedNoiseMax, 3);
        }
        ApplyAuditRules(report);
    }

    private static void ApplyDailySharpe(StrategyAuditReport report, IReadOnlyList<ITrade> trades, double startingCapital, IReadOnlyList<EquityCurvePoint> equityCurve)
    {
        // An equity curve with at least two points is preferred. Otherwise the daily returns are
        // rebuilt from the trades and the starting capital.
        var dailyReturns = equityCurve is { Count: > 1 }
            ? PerformanceMetricCalculator.BuildDailyEquityReturns(equityCurve, report.StartTime, report.EndTime)
            : PerformanceMetricCalculator.BuildDailyEquityReturns(trades, report.StartTime, report.EndTime, startingCapital);
        report.DailyReturnCount = dailyReturns.Returns.Count;
        if (dailyReturns.Returns.Count < 2)
        {
            return;
        }

        var annualizedSharpe = PerformanceMetricCalculator.CalculateAnnualizedSharpe(dailyReturns.Returns);
        // A Sharpe of exactly zero is treated as no result, so DailySharpe and its confidence
        // bounds stay unset.
        if (annualizedSharpe == 0d)
        {
            return;
        }

        report.DailySharpe = annualizedSharpe;
        ApplySharpeConfidence(report, dailyReturns.Returns.Count);
    }

    /// <summary>
    /// This is a 95% interval. The annual Sharpe is scaled down to a daily one with √365, a
    /// standard error is taken from that daily value and the day count, and the error is scaled
    /// back up. Example: Sharpe 1.5 over 100 days gives a daily value of about 0.0785 and an error
    /// of about 1.91, so the range is about -2.25 to 5.25.
    /// </summary>
    private static void ApplySharpeConfidence(StrategyAuditReport report, int dailyCount)
    {
        if (!report.DailySharpe.HasValue || dailyCount <= 1)
        {
            return;
        }

        const double periodsPerYear = 365d;
        var sqrtPeriods = Math.Sqrt(periodsPerYear);
        var dailySharpe = report.DailySharpe.Value / sqrtPeriods;
        var standardError = Math.Sqrt((1d + 0.5 * dailySharpe * dailySharpe) / dailyCount) * sqrtPeriods;
        report.SharpeConfidenceLow = report.DailySharpe.Value - 1.96 * standardError;
        report.SharpeConfidenceHigh = report.DailySharpe.Value + 1.96 * standardError;
    }

    private static void ApplyExecutionQuality(StrategyAuditReport report, IReadOnlyList<ITrade> trades)
    {
        if (trades.Count == 0)
        {
            return;
        }

        // Trades only count as same-bar when both bar indices are positive, so trades without bar
        // data are never counted.
        report.SameBarTradeCount = trades.Count(trade => trade.EntryBar > 0 && trade.ExitBar > 0 && trade.EntryBar == trade.ExitBar);
        report.SameBarWinCount = trades.Count(trade => trade.Profit > 0d && trade.EntryBar > 0 && trade.ExitBar > 0 && trade.EntryBar == trade.ExitBar);
        var winCount = trades.Count(trade => trade.Profit > 0d);
        // This is a share of winning trades, not of all trades. Example: 4 same-bar winners out of
        // 15 winners is about 26.7%, which later triggers the more-than-20% warning.
        report.SameBarWinPercent = winCount == 0 ? 0d : report.SameBarWinCount * 100d / winCount;
        report.AmbiguousIntrabarCount = trades.Count(trade => trade.IntrabarAmbiguous);
        report.LiquidationCount = trades.Count(trade => trade.Liquidated);
        report.Metadata["liquidationCount"] = report.LiquidationCount;
    }

    /// <summary>
    /// Messages are only added and never removed, so a condition found in an earlier pass stays in
    /// the report even after the data changes. Status depends only on whether the lists are empty.
    /// </summary>
    private static void ApplyAuditRules(StrategyAuditReport report)
    {
        if (report.Trades == 0)
        {
            AddUnique(report.Failures, "No closed trades were available for audit.");
        }

        if (report.Trades > 0 && report.Trades < MinimumTradeCount)
        {
            AddUnique(report.Warnings, $"Only {report.Trades} closed trades. Treat this result as low confidence.");
        }

        // A null profit factor counts as 0 here. Below the trade minimum, a factor under 1.05
        // falls through to the "below 1.20" warning instead of a failure.
        if (report.Trades >= MinimumTradeCount && report.ProfitFactor.GetValueOrDefault() < 1.05)
        {
            AddUnique(report.Failures, "Profit factor is below 1.05.");
        }
        else if (report.ProfitFactor.GetValueOrDefault() < 1.20)
        {
            AddUnique(report.Warnings, "Profit factor is below 1.20.");
        }

        if (report.Trades >= MinimumTradeCount && report.NetProfit <= 0d)
        {
            AddUnique(report.Failures, "Net profit is not positive.");
        }
        else if (report.NetProfit <= 0d)
        {
            AddUnique(report.Warnings, "Net profit is not positive.");
        }

        if (report.Commission == 0d && report.Trades > 0)
        {
            AddUnique(report.Warnings, "Commission is zero. Confirm the test used realistic costs.");
        }

        // With trades present but fewer than 10 daily returns, the weak-Sharpe check below is
        // skipped.
        if (report.DailyReturnCount < 10 && report.Trades > 0)
        {
            AddUnique(report.Warnings, "Too few daily returns for reliable Sharpe analysis.");
        }
        else if (report.DailySharpe.HasValue && report.DailySharpe.Value < 0.5)
        {
            AddUnique(report.Warnings, "Daily Sharpe is weak.");
        }

        if (report.SharpeConfidenceLow.HasValue &&
            report.SharpeConfidenceHigh.HasValue &&
            report.SharpeConfidenceHigh.Value - report.SharpeConfidenceLow.Value > 2d)
        {
            AddUnique(report.Warnings, "Sharpe confidence range is wide. Treat the point estimate carefully.");
        }

        if (report.SameBarWinPercent.GetValueOrDefault() > 20d)
        {
            AddUnique(report.Warnings, "More than 20% of winning trades entered and exited on the same bar. Confirm fill assumptions.");
        }

        if (report.AmbiguousIntrabarCount.GetValueOrDefault() > 0)
        {
            AddUnique(report.Warnings, $"{report.AmbiguousIntrabarCount} trades touched both stop and target inside the same historical OHLC bar. GalteVan used {report.HistoricalFillModel} ordering.");
        }

        if (report.LiquidationCount > 0)
        {
            AddUnique(report.Warnings, $"{report.LiquidationCount} trades were closed by backtest liquidation simulation.");
        }

        if (report.MarginRejectedOrderCount > 0)
        {
            AddUnique(report.Warnings, $"{report.MarginRejectedOrderCount} entry orders were rejected by backtest margin checks.");
        }

        if (report.MinFreeMargin < 0d)
        {
            AddUnique(report.Failures, "Backtest free margin went negative.");
        }

        if (report.RobustnessScore.HasValue && report.RobustnessScore.Value < 0.5)
        {
            AddUnique(report.Warnings, "Robustness score is below 50%.");
        }

        if (string.Equals(report.RobustnessClassification, "Spiky", StringComparison.OrdinalIgnoreCase))
        {
            AddUnique(report.Warnings, "Optimizer result is classified as spiky. Neighboring parameter values did not hold up.");
        }

        if (report.DeflatedSharpe.HasValue && report.DeflatedSharpe.Value <= 0d)
        {
            AddUnique(report.Warnings, "Deflated Sharpe is not positive after search-bias adjustment.");
        }

        report.Status = report.Failures.Count > 0
            ? StrategyAuditStatus.Failed
            : report.Warnings.Count > 0
                ? StrategyAuditStatus.Warning
                : StrategyAuditStatus.Passed;
    }

    /// <summary>
    /// Overwrites both scores and the classification. A blank classification is derived from the
    /// score instead. Only the two robustness rules run here, not the full rule set, and Status is
    /// then recomputed.
    /// </summary>
    public static void ApplyRobustness(StrategyAuditReport report, double? plateauScore, string classification, IDictionary<string, object> metadata = null)
    {
        if (report == null)
        {
            return;
        }

        report.PlateauScore = plateauScore;
        report.RobustnessScore = plateauScore;
        report.RobustnessClassification = string.IsNullOrWhiteSpace(classification)
            ? ClassifyRobustness(plateauScore)
            : classification.Trim();
        if (metadata != null)
        {
            foreach (var item in metadata)
            {
                // Incoming keys overwrite existing metadata entries with the same name.
                report.Metadata[item.Key] = item.Value;
            }
        }

        if (plateauScore.HasValue && plateauScore.Value < 0.5d)
        {
            AddUnique(report.Warnings, "Robustness score is below 50%.");
        }

        if (string.Equals(report.RobustnessClassification, "Spiky", StringComparison.OrdinalIgnoreCase))
        {
            AddUnique(report.Warnings, "Optimizer result is classified as spiky. Neighboring parameter values did not hold up.");
        }

        report.Status = report.Failures.Count > 0
            ? StrategyAuditStatus.Failed
            : report.Warnings.Count > 0
                ? StrategyAuditStatus.Warning
                : StrategyAuditStatus.Passed;
    }

    /// <summary>
    /// A missing score gives an empty class. Scores below 0.25 are Dead, below 0.5 are Spiky, and
    /// the rest are Plateau; for example, 0.3 gives Spiky.
    /// </summary>
    private static string ClassifyRobustness(double? score)
    {
        if (!score.HasValue)
        {
            return string.Empty;
        }

        if (score.Value < 0.25d)
        {
            return "Dead";
        }

        return score.Value < 0.5d ? "Spiky" : "Plateau";
    }

    /// <summary>
    /// Skips a null target, blank messages and messages already present, which makes repeated rule
    /// passes idempotent for identical text.
    /// </summary>
    private static void AddUnique(ICollection<string> target, string message)
    {
        if (target == null || string.IsNullOrWhiteSpace(message) || target.Contains(message))
        {
            return;
        }

        target.Add(message);
    }

    /// <summary>
    /// Turns the trial count into a normal quantile, then scales it from a daily to an annual
    /// Sharpe. Example: 10 trials give a probability of 9.625 / 10.25 ≈ 0.939 and z ≈ 1.55; over
    /// 250 days that is multiplied by √(365/250) ≈ 1.21, giving about 1.87.
    /// </summary>
    private static double EstimateExpectedNoiseMax(int trials, int dailyReturnCount)
    {
        if (trials <= 1 || dailyReturnCount <= 1)
        {
            return 0d;
        }

        const double periodsPerYear = 365d;
        var probability = (trials - 0.375) / (trials + 0.25);
        // The clamp keeps the probability strictly inside (0, 1), so InverseNormalCdf never throws
        // when called from here.
        probability = Math.Clamp(probability, 0.500001, 0.999999);
        var z = InverseNormalCdf(probability);
        return z * Math.Sqrt(periodsPerYear / dailyReturnCount);
    }

    /// <summary>
    /// Approximates the inverse standard normal CDF with rational functions. One formula covers the
    /// central range in p − 0.5, and another covers the tails in √(−2 ln p).
    /// </summary>
    private static double InverseNormalCdf(double p)
    {
        if (p <= 0d || p >= 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(p));
        }

        double[] a =
        {
            -3.969683028665376e+01,
            2.209460984245205e+02,
            -2.759285104469687e+02,
            1.383577518672690e+02,
            -3.066479806614716e+01,
            2.506628277459239e+00
        };
        double[] b =
        {
            -5.447609879822406e+01,
            1.615858368580409e+02,
            -1.556989798598866e+02,
            6.680131188771972e+01,
            -1.328068155288572e+01
        };
        double[] c =
        {
            -7.784894002430293e-03,
            -3.223964580411365e-01,
            -2.400758277161838e+00,
            -2.549732539343734e+00,
            4.374664141464968e+00,
            2.938163982698783e+00
        };
        double[] d =
        {
            7.784695709041462e-03,
            3.224671290700398e-01,
            2.445134137142996e+00,
            3.754408661907416e+00
        };

        const double lower = 0.02425;
        const double upper = 0.97575;

        if (p < lower)
        {
            var q = Math.Sqrt(-2.0 * Math.Log(p));
            return (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) /
                   ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1.0);
        }

        // The upper tail reuses the lower-tail formula on 1 − p with the sign flipped, because the
        // normal distribution is symmetric.
        if (p > upper)
        {
            var q = Math.Sqrt(-2.0 * Math.Log(1.0 - p));
            return -(((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) /
                   ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1.0);
        }

        var r = p - 0.5;
        var s = r * r;
        return (((((a[0] * s + a[1]) * s + a[2]) * s + a[3]) * s + a[4]) * s + a[5]) * r /
               (((((b[0] * s + b[1]) * s + b[2]) * s + b[3]) * s + b[4]) * s + 1.0);
    }
}
