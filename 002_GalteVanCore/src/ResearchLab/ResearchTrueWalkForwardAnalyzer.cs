/*
 * Runs an anchored walk-forward test on a dataset's rows. Rows are sorted by time and the tail is
 * cut into 3 to 10 consecutive test blocks. For each block, a pattern is chosen by scanning only
 * the rows before it, and that pattern is then scored on the block. Analyze sizes the blocks,
 * calls EvaluateWindow for each one, and reduces the valid windows to averages and a verdict from
 * ResolveResult. AddStats and ApplyCandidateDiagnostics both read the metrics Analyze returns: the
 * first flattens them into a key map, the second writes per-pattern results onto candidates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.ResearchLab;

public static class ResearchTrueWalkForwardAnalyzer
{
    /// <summary>
    /// Lowest valid-window count for IsAvailable and for a verdict from ResolveResult, and also the
    /// floor that targetWindowCount is clamped to.
    /// </summary>
    private const int MinimumValidWindows = 3;

    /// <summary>
    /// Sizing example with 140 rows, minSampleSize 20 and 5 windows: minimumTestRows is 5, testSize
    /// is max(5, 140/7) = 20 and firstTestStart is max(40, 140 - 100) = 40. Tests then cover rows
    /// 40-59 through 120-139, and each train set is every earlier row, growing from 40 to 120.
    /// </summary>
    public static ResearchTrueWalkForwardMetrics Analyze(
        ResearchDataset dataset,
        int minSampleSize,
        ResearchCostModel? costModel = null,
        int targetWindowCount = 5)
    {
        // Sorting by Time keeps each train slice strictly before its test slice; a null dataset
        // gives no rows and exits at the check below.
        var rows = (dataset?.Rows ?? new List<ResearchFeatureRow>())
            .Where(row => row != null)
            .OrderBy(row => row.Time)
            .ToList();
        var result = new ResearchTrueWalkForwardMetrics();
        minSampleSize = Math.Max(1, minSampleSize);
        targetWindowCount = Math.Clamp(targetWindowCount, MinimumValidWindows, 10);
        var minimumTestRows = Math.Max(5, minSampleSize / 4);
        // Leaves room for the 2 x minSampleSize training floor plus at least minSampleSize rows to
        // test.
        if (rows.Count < Math.Max(minSampleSize * 3, minimumTestRows * 3))
        {
            result.Result = "Not enough rows for true walk-forward";
            return result;
        }

        var testSize = Math.Max(minimumTestRows, rows.Count / (targetWindowCount + 2));
        // Places the blocks so they end at the last row, unless that would give fewer than 2 x
        // minSampleSize training rows. Example: 70 rows with minSampleSize 20 give testSize 10 and
        // firstTestStart max(40, 20) = 40, so blocks start at 40, 50 and 60, and a fourth at 70
        // stops the loop.
        var firstTestStart = Math.Max(minSampleSize * 2, rows.Count - (testSize * targetWindowCount));
        if (firstTestStart + minimumTestRows > rows.Count)
        {
            result.Result = "Not enough rows after train/test window sizing";
            return result;
        }

        var scanner = new ResearchPatternScanner();
        for (var index = 0; index < targetWindowCount; index++)
        {
            var testStart = firstTestStart + (index * testSize);
            if (testStart >= rows.Count)
            {
                break;
            }

            var testEnd = Math.Min(rows.Count, testStart + testSize);
            var trainRows = rows.Take(testStart).ToList();
            var testRows = rows.Skip(testStart).Take(testEnd - testStart).ToList();
            // EvaluateWindow calls First and Last on both lists, which throw on empty sequences,
            // so empty slices are skipped.
            if (trainRows.Count == 0 || testRows.Count == 0)
            {
                continue;
            }

            // Window numbers count added windows from 1, valid or not; dataset is non-null here
            // because a null dataset has no rows and returned earlier.
            result.Windows.Add(EvaluateWindow(
                scanner,
                dataset!,
                trainRows,
                testRows,
                minSampleSize,
                minimumTestRows,
                costModel,
                result.Windows.Count + 1));
        }

        result.AttemptedWindowCount = result.Windows.Count;
        var validWindows = result.Windows.Where(window => window.IsValid).ToList();
        result.WindowCount = validWindows.Count;
        result.PassingWindows = validWindows.Count(IsPassing);
        result.IsAvailable = validWindows.Count >= MinimumValidWindows;
        result.MeanTrainReturn = Average(validWindows.Select(window => window.TrainAverageReturn));
        result.MeanTestReturn = Average(validWindows.Select(window => window.TestAverageReturn));
        result.MeanTestWinRate = Average(validWindows.Select(window => window.TestWinRate));
        result.MeanTestProfitFactor = Average(validWindows.Select(window => window.TestProfitFactor));
        // Out-of-sample to in-sample ratio, e.g. train 0.004 and test 0.002 give 0.5; a train mean
        // at or below 0.000001 yields 0 rather than dividing by a tiny or negative value.
        result.Efficiency = result.MeanTrainReturn > 0.000001
            ? result.MeanTestReturn / result.MeanTrainReturn
            : 0d;
        result.SelectedPatterns = string.Join(", ", validWindows
            .Select(window => window.SelectedPattern)
            .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
            .Distinct(StringComparer.OrdinalIgnoreCase));
        result.Result = ResolveResult(result);
        return result;
    }

    public static void AddStats(
        IDictionary<string, object> stats,
        ResearchTrueWalkForwardMetrics? metrics)
    {
        if (stats == null || metrics == null)
        {
            return;
        }

        stats["trueWalkForward.mode"] = metrics.Mode;
        stats["trueWalkForward.leakageGuard"] = metrics.LeakageGuard;
        stats["trueWalkForward.available"] = metrics.IsAvailable;
        stats["trueWalkForward.result"] = metrics.Result;
        stats["trueWalkForward.attemptedWindowCount"] = metrics.AttemptedWindowCount;
        stats["trueWalkForward.windowCount"] = metrics.WindowCount;
        stats["trueWalkForward.passingWindows"] = metrics.PassingWindows;
        stats["trueWalkForward.meanTrainReturn"] = metrics.MeanTrainReturn;
        stats["trueWalkForward.meanTestReturn"] = metrics.MeanTestReturn;
        stats["trueWalkForward.meanTestWinRate"] = metrics.MeanTestWinRate;
        stats["trueWalkForward.meanTestProfitFactor"] = metrics.MeanTestProfitFactor;
        stats["trueWalkForward.efficiency"] = metrics.Efficiency;
        stats["trueWalkForward.selectedPatterns"] = metrics.SelectedPatterns;
        stats["trueWalkForward.windows"] = metrics.Windows.Select(window => window.ToStats()).ToList();
    }

    public static void ApplyCandidateDiagnostics(
        IEnumerable<PatternCandidate> candidates,
        ResearchTrueWalkForwardMetrics? metrics)
    {
        if (candidates == null || metrics == null)
        {
            return;
        }

        // Only valid windows with a chosen pattern are grouped, keyed without regard to case, so
        // each candidate is matched to every window whose train scan picked its pattern.
        var byPattern = metrics.Windows
            .Where(window => window.IsValid && !string.IsNullOrWhiteSpace(window.SelectedPattern))
            .GroupBy(window => window.SelectedPattern, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates.Where(candidate => candidate != null))
        {
            candidate.Conditions ??= new Dictionary<string, object>();
            // A null PatternName becomes an empty string, which never matches because blank
            // patterns were filtered out; unmatched candidates show the overall result when too
            // few windows were valid.
            if (!byPattern.TryGetValue(candidate.PatternName ?? string.Empty, out var windows))
            {
                candidate.Conditions["True walk-forward"] = metrics.IsAvailable
                    ? "Not selected by train windows"
                    : metrics.Result;
                continue;
            }

            // Example: a pattern chosen in 3 valid windows, 2 of them passing, is labelled 2/3
            // windows passed.
            var passing = windows.Count(IsPassing);
            var winRate = Average(windows.Select(window => window.TestWinRate));
            var trainReturn = Average(windows.Select(window => window.TrainAverageReturn));
            var testReturn = Average(windows.Select(window => window.TestAverageReturn));
            var efficiency = trainReturn > 0.000001 ? testReturn / trainReturn : 0d;
            candidate.Conditions["True walk-forward"] = $"{passing}/{windows.Count} windows passed";
            candidate.Conditions["WF test win rate"] = winRate;
            candidate.Conditions["WF windows"] = windows.Count;
            candidate.Conditions["WF efficiency"] = efficiency;
        }
    }

    private static ResearchTrueWalkForwardWindow EvaluateWindow(
        ResearchPatternScanner scanner,
        ResearchDataset sourceDataset,
        IReadOnlyList<ResearchFeatureRow> trainRows,
        IReadOnlyList<ResearchFeatureRow> testRows,
        int minSampleSize,
        int minTestSamples,
        ResearchCostModel? costModel,
        int windowNumber)
    {
        var window = new ResearchTrueWalkForwardWindow
        {
            WindowNumber = windowNumber,
            TrainStart = trainRows.First().Time,
            TrainEnd = trainRows.Last().Time,
            TestStart = testRows.First().Time,
            TestEnd = testRows.Last().Time,
            TrainRows = trainRows.Count,
            TestRows = testRows.Count
        };
        var trainDataset = CreateDatasetSlice(sourceDataset, trainRows, "WF Train");
        // Only the first candidate the scanner returns for the train slice is used, and test rows
        // are never passed to the scan, so selection cannot see them.
        var candidate = scanner.Scan(trainDataset, null, minSampleSize, costModel)
            .ToList()
            .FirstOrDefault();
        if (candidate == null)
        {
            window.Reason = "No train candidate met thresholds";
            return window;
        }

        window.SelectedPattern = candidate.PatternName;
        window.SelectionScore = candidate.EdgeScore;
        window.TrainSampleSize = candidate.SampleSize;
        window.TrainWinRate = candidate.WinRate;
        window.TrainAverageReturn = candidate.AverageReturn;
        window.TrainProfitFactor = candidate.ProfitFactor;
        // The chosen pattern is reapplied to the test rows, and only finite primary future returns
        // are kept, so rows without one shrink the test sample.
        var selectedTestRows = ResearchPatternScanner.SelectRows(testRows, candidate.PatternName).ToList();
        var testReturns = selectedTestRows
            .Select(ResearchPatternScanner.GetPrimaryFutureReturn)
            .Where(value => value.HasValue && IsFinite(value!.Value))
            .Select(value => value!.Value)
            .ToList();
        window.TestSampleSize = testReturns.Count;
        if (testReturns.Count < minTestSamples)
        {
            window.Reason = $"Insufficient test samples ({testReturns.Count}/{minTestSamples})";
            return window;
        }

        // Example with returns 0.02, -0.01, 0.03, 0, -0.01: 2 wins give a win rate of 2/5 = 0.4
        // and the mean is 0.006. Gross profit 0.05 over gross loss 0.02 gives a profit factor of
        // 2.5. A zero return counts as neither a win nor a loss but stays in the denominator. With
        // no losses, the factor is the sentinel 999 if there was any profit, else 0.
        var wins = testReturns.Count(value => value > 0d);
        var losses = testReturns.Where(value => value < 0d).ToList();
        var grossProfit = testReturns.Where(value => value > 0d).Sum();
        var grossLoss = Math.Abs(losses.Sum());
        var testDataset = CreateDatasetSlice(sourceDataset, selectedTestRows, "WF Test");
        var costMetrics = ResearchCostAnalyzer.Analyze(testDataset, testReturns, costModel);
        window.IsValid = true;
        window.Reason = "Scored on test window";
        window.TestWinRate = (double)wins / testReturns.Count;
        window.TestAverageReturn = testReturns.Average();
        window.TestProfitFactor = grossLoss <= 0d
            ? (grossProfit > 0d ? 999d : 0d)
            : grossProfit / grossLoss;
        window.TestMaxDrawdown = ResearchPatternScanner.CalculateMaxDrawdown(testReturns);
        window.TestZeroCostNetReturn = costMetrics.ZeroCostNetReturn;
        window.TestRealCostNetReturn = costMetrics.RealCostNetReturn;
        return window;
    }

    private static ResearchDataset CreateDatasetSlice(
        ResearchDataset source,
        IReadOnlyList<ResearchFeatureRow> rows,
        string suffix)
    {
        // Copies the source metadata, using defaults when the source is null, and takes the dates
        // from the first and last given row; the rows go into a new list over the same row
        // objects.
        return new ResearchDataset
        {
            Id = source?.Id ?? Guid.Empty,
            Name = string.IsNullOrWhiteSpace(source?.Name) ? suffix : source!.Name + " " + suffix,
            Symbol = source?.Symbol ?? string.Empty,
            ConnectionName = source?.ConnectionName ?? string.Empty,
            ConnectionId = source?.ConnectionId ?? 0,
            Timeframe = source?.Timeframe ?? string.Empty,
            StartDate = rows.Count > 0 ? rows.First().Time : default,
            EndDate = rows.Count > 0 ? rows.Last().Time : default,
            OpeningRange = source?.OpeningRange ?? ResearchOpeningRangeSettings.CreateDefault(),
            LabelSettings = source?.LabelSettings ?? ResearchTargetLabelSettings.CreateDefault(),
            FeaturePack = source?.FeaturePack ?? ResearchFeaturePackSettings.CreateDefault(),
            Pipeline = source?.Pipeline ?? ResearchPipelineMetadata.CreateDefault(),
            Rows = rows.ToList(),
            CreatedAt = source?.CreatedAt ?? DateTime.UtcNow
        };
    }

    private static string ResolveResult(ResearchTrueWalkForwardMetrics metrics)
    {
        if (metrics == null || metrics.WindowCount < MinimumValidWindows)
        {
            return "Insufficient valid true walk-forward windows";
        }

        // Example: 4 of 5 passing gives 0.8, which passes if the mean test return is positive and
        // the mean win rate exceeds 0.5. 3 of 5 (0.6) with a positive mean is mixed, and anything
        // else fails.
        var passRate = (double)metrics.PassingWindows / Math.Max(1, metrics.WindowCount);
        if (passRate >= 0.7 && metrics.MeanTestReturn > 0d && metrics.MeanTestWinRate > 0.50d)
        {
            return "True walk-forward passed";
        }

        return passRate >= 0.5 && metrics.MeanTestReturn > 0d
            ? "Mixed true walk-forward"
            : "True walk-forward failed";
    }

    private static bool IsPassing(ResearchTrueWalkForwardWindow window)
    {
        return window != null &&
               window.IsValid &&
               window.TestAverageReturn > 0d &&
               window.TestWinRate > 0.50d;
    }

    private static double Average(IEnumerable<double> values)
    {
        // Non-finite values are ignored and an empty set gives 0, so a 0 mean can also mean there
        // were no usable values.
        var list = values.Where(IsFinite).ToList();
        return list.Count == 0 ? 0d : list.Average();
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
