/*
 * Plain data holders for research results: pattern risk profiles, trading cost settings and
 * metrics, market scan requests and results, feature importance, validation comparisons, and the
 * report that gathers them. Properties are settable and most have defaults, so a new instance is
 * usable without setup, and the collections start empty rather than null. ResearchReport nests the
 * importance entries, comparisons and signal aggregation settings. It also exposes its UTC
 * creation time converted to local time through ResearchTimeDisplay, and that value is left out of
 * Newtonsoft.Json serialization. Only the cost model and the importance entry compute values: a
 * round-trip cost fraction and display strings.
 */
using System;
using System.Collections.Generic;
using GalteVan.Core.DataCalc.Performance;

namespace GalteVan.Core.ResearchLab;

public class ResearchPatternRiskProfile
{
    public double AverageMovePercent { get; set; }
    public double MedianMovePercent { get; set; }
    public double AverageMfePercent { get; set; }
    public double MedianMfePercent { get; set; }
    public double AverageMaePercent { get; set; }
    public double MedianMaePercent { get; set; }
    public double WinMedianMovePercent { get; set; }
    public double LossMedianMovePercent { get; set; }
    public double RecommendedStopPercent { get; set; }
    public double RecommendedTargetPercent { get; set; }
    public double RecommendedTrailStartPercent { get; set; }
    public double RecommendedTrailAmountPercent { get; set; }
    public double RecommendedRiskReward { get; set; }
    /// <summary>
    /// Defaults to 10 bars, while every other recommendation starts at zero.
    /// </summary>
    public int RecommendedHoldBars { get; set; } = 10;
    public double SampleDrawdownPercent { get; set; }
    public string Summary { get; set; } = string.Empty;
}

public class ResearchCostModel
{
    public double CommissionPerSide { get; set; } = 0.0;
    public double SlippagePerSidePercent { get; set; } = 0.0001;
    public double TickValue { get; set; } = 1.0;
    public double ContractMultiplier { get; set; } = 1.0;
    public double StartingCapital { get; set; } = 100000.0;

    /// <summary>
    /// Sums commission as a share of capital and slippage, each doubled for entry plus exit and
    /// clamped at zero. Max(1, StartingCapital) keeps the division finite when capital is zero or
    /// negative. The defaults give 0 + 0.0001 × 2 = 0.0002, and a commission of 5 on 100000 capital
    /// adds 10 / 100000 = 0.0001, for 0.0003.
    /// </summary>
    public double RoundTripCostPercent =>
        Math.Max(0.0, CommissionPerSide * 2.0 / Math.Max(1.0, StartingCapital)) +
        Math.Max(0.0, SlippagePerSidePercent * 2.0);

    /// <summary>
    /// Returns a new instance on each call, so a caller can change it without affecting other users
    /// of the defaults.
    /// </summary>
    public static ResearchCostModel CreateDefault()
    {
        return new ResearchCostModel();
    }
}

public class ResearchCostMetrics
{
    public bool IsEstimated { get; set; }
    public double ZeroCostNetReturn { get; set; }
    public double RealCostNetReturn { get; set; }
    public double CostDrag { get; set; }
    public double BuyAndHoldReturn { get; set; }
    public double VsBuyAndHold { get; set; }
    public int TradeCount { get; set; }
    public double TradesPerDay { get; set; }
    public double AverageHoldBars { get; set; }
    public double CommissionDrag { get; set; }
    public double SlippageDrag { get; set; }
    public string CostBasis { get; set; } = string.Empty;
    public string EdgeQuality { get; set; } = string.Empty;
    public List<string> Warnings { get; set; } = new();
}

public class ResearchSignalAggregation
{
    public string Method { get; set; } = "weighted_edge_score";
    public List<string> Inputs { get; set; } = new();
    public double MinimumEdgeScore { get; set; } = 70.0;
    public string Summary { get; set; } = string.Empty;
}

public class ResearchMarketScanRequest
{
    public List<string> Symbols { get; set; } = new();
    public List<string> Timeframes { get; set; } = new();
    public int LookbackBars { get; set; } = 50;
    public int MaxResults { get; set; } = 20;
    public double VolumeSpikeRatio { get; set; } = 1.4;
}

public class ResearchMarketScanResult
{
    public string DatasetName { get; set; } = string.Empty;
    public Guid DatasetId { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public string Timeframe { get; set; } = string.Empty;
    public DateTime LatestTime { get; set; }
    public double LastPrice { get; set; }
    public double PriceChangePercent { get; set; }
    public double VolumeRatio { get; set; }
    public double RangePercent { get; set; }
    public string Direction { get; set; } = string.Empty;
    public double Support { get; set; }
    public double Resistance { get; set; }
    public double DistanceToSupportPercent { get; set; }
    public double DistanceToResistancePercent { get; set; }
    public double ConfidenceScore { get; set; }
    public int SampleSize { get; set; }
    public List<string> Reasons { get; set; } = new();
}

public class ResearchFeatureImportanceEntry
{
    public string Feature { get; set; } = string.Empty;
    public double Importance { get; set; }

    /// <summary>
    /// True when the feature name carries the <c>indicator.</c> prefix.
    /// </summary>
    public bool IsIndicatorFeature =>
        !string.IsNullOrWhiteSpace(Feature) &&
        Feature.StartsWith("indicator.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Importance formatted with a precision that depends on its magnitude.
    /// </summary>
    public string ImportanceDisplay => FormatImportance(Importance);

    /// <summary>
    /// Display name without the <c>indicator.</c> prefix.
    /// </summary>
    public string DisplayFeature =>
        IsIndicatorFeature ? Feature["indicator.".Length..] : Feature;

    /// <summary>
    /// Picks a format by magnitude and always uses the invariant culture, so separators do not
    /// follow the machine locale. For example, 1234.6 gives "1,235", 3.14159 gives "3.14", 0.00012
    /// gives "0.00012" and 0.00001234 gives "1.234E-5". Zero falls through to "0", and so does NaN,
    /// because every comparison against it is false.
    /// </summary>
    private static string FormatImportance(double value)
    {
        var abs = Math.Abs(value);
        if (abs >= 1000)
            return value.ToString("0,0", System.Globalization.CultureInfo.InvariantCulture);
        if (abs >= 1)
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        if (abs >= 1e-4)
            return value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        if (abs > 0)
            return value.ToString("0.###E+0", System.Globalization.CultureInfo.InvariantCulture);
        return "0";
    }
}

public class ResearchValidationComparison
{
    public Guid PythonReportId { get; set; }
    public Guid CSharpReportId { get; set; }
    public string PythonTitle { get; set; } = string.Empty;
    public string CSharpTitle { get; set; } = string.Empty;
    public string Verdict { get; set; } = string.Empty;
    public List<ResearchMetricComparisonEntry> Metrics { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Stamped with DateTime.UtcNow when the object is constructed.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

public class ResearchReport
{
    /// <summary>
    /// A new Guid is generated for each constructed instance, so reports built in code get distinct
    /// Ids unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid JobId { get; set; }
    public string Title { get; set; } = string.Empty;
    public ResearchReportSource Source { get; set; }
    public List<PatternCandidate> Candidates { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    public Dictionary<string, object> Stats { get; set; } = new();
    public List<ResearchFeatureImportanceEntry> FeatureImportance { get; set; } = new();
    public List<ResearchPredictionColumn> PredictionColumns { get; set; } = new();
    public List<ResearchModelArtifact> ModelArtifacts { get; set; } = new();
    public List<ResearchValidationComparison> ValidationComparisons { get; set; } = new();
    public ResearchSignalAggregation SignalAggregation { get; set; } = new();
    /// <summary>
    /// Starts from ResearchPipelineMetadata.CreateDefault() instead of a bare constructor, so a new
    /// report carries whatever pipeline metadata that factory supplies.
    /// </summary>
    public ResearchPipelineMetadata Pipeline { get; set; } = ResearchPipelineMetadata.CreateDefault();
    public ResearchRunManifest RunManifest { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public StrategyAuditReport? AuditReport { get; set; }

    /// <summary>
    /// Computed from CreatedAt on each read and skipped by Newtonsoft.Json, so only the UTC value
    /// is stored. A default CreatedAt is returned unchanged rather than shifted.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public DateTime CreatedAtLocal => ResearchTimeDisplay.ToLocal(CreatedAt);
}
