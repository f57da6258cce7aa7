/*
 * Splits a series of returns into contiguous folds, sums each fold and grades how consistently the
 * folds are positive. AddStats then writes the resulting metrics into a stats map under two
 * parallel key sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.ResearchLab;

public class ResearchWalkForwardMetrics
{
    public string MetricName { get; set; } = "Return stability";
    public int FoldCount { get; set; }
    public int PassingFolds { get; set; }
    public double PassRate { get; set; }
    public double WorstFoldReturn { get; set; }
    public double BestFoldReturn { get; set; }
    /// <summary>
    /// Spread between the best and worst fold as a fraction of the best fold; it is 0 when the best
    /// fold is not positive.
    /// </summary>
    public double Degradation { get; set; }
    public string Result { get; set; } = string.Empty;
}

public static class ResearchWalkForwardAnalyzer
{
    public static ResearchWalkForwardMetrics Analyze(IEnumerable<double> returns, int foldCount = 5)
    {
        var sequence = (returns ?? Enumerable.Empty<double>())
            .Where(value => !double.IsNaN(value) && !double.IsInfinity(value))
            .ToList();
        // Non-finite values are dropped first, so fewer than 10 finite returns gives an ungraded
        // result with FoldCount 0.
        if (sequence.Count < 10)
        {
            return new ResearchWalkForwardMetrics { FoldCount = 0, Result = "Not enough samples" };
        }

        foldCount = Math.Clamp(foldCount, 2, 10);
        // Integer division leaves a remainder that forms an extra short fold: 23 returns with
        // foldCount 5 give foldSize 4 and six folds, the last holding 3 returns, so FoldCount can
        // exceed the request.
        var foldSize = Math.Max(1, sequence.Count / foldCount);
        var folds = new List<double>();
        for (var start = 0; start < sequence.Count; start += foldSize)
        {
            var fold = sequence.Skip(start).Take(foldSize).ToList();
            if (fold.Count > 0)
            {
                folds.Add(fold.Sum());
            }
        }

        var passing = folds.Count(value => value > 0d);
        var best = folds.Count == 0 ? 0d : folds.Max();
        var worst = folds.Count == 0 ? 0d : folds.Min();
        var passRate = folds.Count == 0 ? 0d : (double)passing / folds.Count;
        // A pass needs worst > 0, which means every fold is positive; otherwise a pass rate of at
        // least 0.5 is mixed. Degradation example: best 0.10 and worst -0.02 give (0.10 + 0.02) /
        // 0.10 = 1.2.
        return new ResearchWalkForwardMetrics
        {
            FoldCount = folds.Count,
            PassingFolds = passing,
            PassRate = passRate,
            BestFoldReturn = best,
            WorstFoldReturn = worst,
            Degradation = best <= 0d ? 0d : Math.Max(0d, (best - worst) / Math.Abs(best)),
            Result = passRate >= 0.70d && worst > 0d
                ? "Return stability passed"
                : passRate >= 0.50d
                    ? "Mixed return stability"
                    : "Return stability failed"
        };
    }

    public static void AddStats(IDictionary<string, object> stats, ResearchWalkForwardMetrics? metrics)
    {
        if (stats == null || metrics == null)
        {
            return;
        }

        // The payload uses "returnStability" keys and repeats them under "walkForward" aliases.
        stats["returnStability.metricName"] = metrics.MetricName;
        stats["returnStability.foldCount"] = metrics.FoldCount;
        stats["returnStability.passingFolds"] = metrics.PassingFolds;
        stats["returnStability.passRate"] = metrics.PassRate;
        stats["returnStability.worstFoldReturn"] = metrics.WorstFoldReturn;
        stats["returnStability.bestFoldReturn"] = metrics.BestFoldReturn;
        stats["returnStability.degradation"] = metrics.Degradation;
        stats["returnStability.result"] = metrics.Result;
        stats["walkForward.metricAlias"] = "returnStability";
        stats["walkForward.foldCount"] = metrics.FoldCount;
        stats["walkForward.passingFolds"] = metrics.PassingFolds;
        stats["walkForward.passRate"] = metrics.PassRate;
        stats["walkForward.worstFoldReturn"] = metrics.WorstFoldReturn;
        stats["walkForward.bestFoldReturn"] = metrics.BestFoldReturn;
        stats["walkForward.degradation"] = metrics.Degradation;
        stats["walkForward.result"] = metrics.Result;
    }
}
