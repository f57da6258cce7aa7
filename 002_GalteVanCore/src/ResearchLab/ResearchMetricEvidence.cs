/*
 * Holds the data shapes for walk-forward research evidence: two internal value records for level
 * figures and gap state, plus two public mutable classes for walk-forward results.
 * ResearchTrueWalkForwardMetrics carries run-wide totals and means, and its Windows list holds one
 * ResearchTrueWalkForwardWindow per train/test split. Each window flattens itself into a
 * string-keyed dictionary through ToStats, with dates rendered as text by FormatDate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalteVan.Core.ResearchLab
{
    /// <summary>
    /// Readonly record struct with init-only properties, so values are set only at creation and two
    /// instances compare equal when every field matches.
    /// </summary>
    internal readonly record struct SfgLevel
    {
        public double Vwap { get; init; }
        public double Sfg { get; init; }
        public double Upper { get; init; }
        public double Lower { get; init; }
        public double Direction { get; init; }
        public double AverageRange { get; init; }
    }

    /// <summary>
    /// Positional record; nothing here limits the range of GapType or GapBias.
    /// </summary>
    internal readonly record struct GapState(
        int GapType,
        int GapBias,
        bool GapFilled);

    /// <summary>
    /// Mode and LeakageGuard start with fixed default labels, and Windows starts as an empty list,
    /// so a fresh instance can be read without null checks.
    /// </summary>
    public sealed class ResearchTrueWalkForwardMetrics
    {
        public bool IsAvailable { get; set; }
        public string Mode { get; set; } = "train_select_test";
        public int AttemptedWindowCount { get; set; }
        public int WindowCount { get; set; }
        public int PassingWindows { get; set; }
        public double MeanTrainReturn { get; set; }
        public double MeanTestReturn { get; set; }
        public double MeanTestWinRate { get; set; }
        public double MeanTestProfitFactor { get; set; }
        public double Efficiency { get; set; }
        public string LeakageGuard { get; set; } = "train_only_selection";
        public string Result { get; set; } = string.Empty;
        public string SelectedPatterns { get; set; } = string.Empty;
        public List<ResearchTrueWalkForwardWindow> Windows { get; set; } = new();
    }

    /// <summary>
    /// Train and test figures sit side by side so each window's in-sample and out-of-sample results
    /// can be compared.
    /// </summary>
    public sealed class ResearchTrueWalkForwardWindow
    {
        public int WindowNumber { get; set; }
        public bool IsValid { get; set; }
        public string Reason { get; set; } = string.Empty;
        public DateTime TrainStart { get; set; }
        public DateTime TrainEnd { get; set; }
        public DateTime TestStart { get; set; }
        public DateTime TestEnd { get; set; }
        public int TrainRows { get; set; }
        public int TestRows { get; set; }
        public string SelectedPattern { get; set; } = string.Empty;
        public double SelectionScore { get; set; }
        public int TrainSampleSize { get; set; }
        public double TrainWinRate { get; set; }
        public double TrainAverageReturn { get; set; }
        public double TrainProfitFactor { get; set; }
        public int TestSampleSize { get; set; }
        public double TestWinRate { get; set; }
        public double TestAverageReturn { get; set; }
        public double TestProfitFactor { get; set; }
        public double TestMaxDrawdown { get; set; }
        public double TestZeroCostNetReturn { get; set; }
        public double TestRealCostNetReturn { get; set; }

        /// <summary>
        /// Builds a new dictionary on each call with camelCase keys, so changes to the returned map
        /// do not touch this window; numeric and bool values are boxed as object.
        /// </summary>
        public Dictionary<string, object> ToStats()
        {
            return new Dictionary<string, object>
            {
                ["window"] = WindowNumber,
                ["valid"] = IsValid,
                ["reason"] = Reason,
                ["trainStart"] = FormatDate(TrainStart),
                ["trainEnd"] = FormatDate(TrainEnd),
                ["testStart"] = FormatDate(TestStart),
                ["testEnd"] = FormatDate(TestEnd),
                ["trainRows"] = TrainRows,
                ["testRows"] = TestRows,
                ["selectedPattern"] = SelectedPattern,
                ["selectionScore"] = SelectionScore,
                ["trainSampleSize"] = TrainSampleSize,
                ["trainWinRate"] = TrainWinRate,
                ["trainAverageReturn"] = TrainAverageReturn,
                ["trainProfitFactor"] = TrainProfitFactor,
                ["testSampleSize"] = TestSampleSize,
                ["testWinRate"] = TestWinRate,
                ["testAverageReturn"] = TestAverageReturn,
                ["testProfitFactor"] = TestProfitFactor,
                ["testMaxDrawdown"] = TestMaxDrawdown,
                ["testZeroCostNetReturn"] = TestZeroCostNetReturn,
                ["testRealCostNetReturn"] = TestRealCostNetReturn
            };
        }

        private static string FormatDate(DateTime value)
        {
            // An unset DateTime (the default value) becomes an empty string rather than a year-one
            // timestamp, and the invariant culture keeps the same text on every machine locale.
            return value == default
                ? string.Empty
                : value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
