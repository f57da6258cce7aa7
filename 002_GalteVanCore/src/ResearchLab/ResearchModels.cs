/*
 * Holds the data shapes for research jobs, datasets, feature rows and scan settings, several of
 * them serialized with Newtonsoft.Json. Each settings class follows one pattern. CreateDefault
 * returns fresh defaults, and Normalize builds a new instance with clamped or fallback values.
 * Clone simply calls Normalize, so a clone is also a cleaned copy. ResearchJob adds computed
 * display properties that shorten its text fields for compact views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace GalteVan.Core.ResearchLab;

public class ResearchJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public Guid DatasetId { get; set; }
    public string Instrument { get; set; } = string.Empty;
    public string Connection { get; set; } = string.Empty;
    public string Timeframe { get; set; } = string.Empty;
    public string Period { get; set; } = string.Empty;
    public string JobType { get; set; } = string.Empty;
    /// <summary>
    /// Free-form job data. IsIndeterminateProgress reads the workerProcessId and workerLogPath keys
    /// from it.
    /// </summary>
    public Dictionary<string, object?> Parameters { get; set; } = new();
    public ResearchJobStatus Status { get; set; } = ResearchJobStatus.Pending;
    public string StatusMessage { get; set; } = string.Empty;
    public double ProgressPercent { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Marked JsonIgnore so that only the stored UTC times are written out.
    /// </summary>
    [JsonIgnore]
    public DateTime CreatedAtLocal => ResearchTimeDisplay.ToLocal(CreatedAt);

    [JsonIgnore]
    public DateTime? CompletedAtLocal => CompletedAt.HasValue ? ResearchTimeDisplay.ToLocal(CompletedAt.Value) : null;

    /// <summary>
    /// These computed display strings are not marked JsonIgnore, so Newtonsoft writes them out when
    /// serializing and skips them when reading.
    /// </summary>
    public string InstrumentDisplay => CompactText(Instrument, 14);

    public string ConnectionDisplay => CompactConnection(Connection);

    public string TimeDisplay => CompactTimeframe(Timeframe);

    public string PeriodDisplay => CompactPeriod(Period);

    public string TypeDisplay => CompactJobType(JobType);

    /// <summary>
    /// A running job below 100% with either worker key present is shown as indeterminate instead of
    /// by its percent.
    /// </summary>
    [JsonIgnore]
    public bool IsIndeterminateProgress =>
        Status == ResearchJobStatus.Running &&
        ProgressPercent < 100d &&
        Parameters != null &&
        (Parameters.ContainsKey("workerProcessId") || Parameters.ContainsKey("workerLogPath"));

    /// <summary>
    /// The value is clamped and rounded with invariant culture. For example, 99.6 shows as "100%"
    /// and -5 shows as "0%".
    /// </summary>
    [JsonIgnore]
    public string ProgressDisplayText => $"{Math.Clamp(ProgressPercent, 0d, 100d).ToString("0", CultureInfo.InvariantCulture)}%";

    /// <summary>
    /// Example: "My Sim Account" becomes "Sim Account" with no length limit. Any other value is cut
    /// to 12 characters.
    /// </summary>
    private static string CompactConnection(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        return text.StartsWith("My ", StringComparison.OrdinalIgnoreCase)
            ? text[3..].Trim()
            : CompactText(text, 12);
    }

    /// <summary>
    /// Examples: "5 Minute" gives "5M", "1 Day" gives "D" and "2 Days" gives "2D". Text that
    /// doesn't start with a number and a known unit is only shortened.
    /// </summary>
    private static string CompactTimeframe(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount))
        {
            var unit = parts[1].Trim();
            if (unit.StartsWith("sec", StringComparison.OrdinalIgnoreCase))
                return $"{amount}S";
            if (unit.StartsWith("min", StringComparison.OrdinalIgnoreCase))
                return $"{amount}M";
            if (unit.StartsWith("hour", StringComparison.OrdinalIgnoreCase))
                return $"{amount}H";
            if (unit.StartsWith("day", StringComparison.OrdinalIgnoreCase))
                return amount == 1 ? "D" : $"{amount}D";
            if (unit.StartsWith("week", StringComparison.OrdinalIgnoreCase))
                return $"{amount}W";
            if (unit.StartsWith("month", StringComparison.OrdinalIgnoreCase))
                return $"{amount}MO";
        }

        return CompactText(text, 10);
    }

    /// <summary>
    /// Removes midnight time parts and the spaces around the dash. For example, "&lt;start&gt;
    /// 12:00:00 AM - &lt;end&gt; 12:00:00 AM" becomes "&lt;start&gt;-&lt;end&gt;".
    /// </summary>
    private static string CompactPeriod(string? value)
    {
        return (value ?? string.Empty)
            .Trim()
            .Replace(" 12:00:00 AM", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace(" - ", "-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The match is exact and case-sensitive. Any other job type is shortened to 14 characters.
    /// </summary>
    private static string CompactJobType(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        return text switch
        {
            "Local Pattern Scan" => "Local",
            "ML Pattern Scan" => "ML",
            "Feature Optimization" => "Feature Opt",
            "Strategy Improvement" => "Improve",
            _ => CompactText(text, 14)
        };
    }

    /// <summary>
    /// Cutting keeps maxLength-1 characters and appends "...". For example, maxLength 14 turns a
    /// 20-character string into 13 characters plus "...", which is 16 characters long.
    /// </summary>
    private static string CompactText(string? value, int maxLength)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length <= maxLength)
            return text;

        return maxLength <= 1
            ? text[..maxLength]
            : text[..(maxLength - 1)] + "...";
    }
}

public class PatternCandidate
{
    public string PatternId { get; set; } = string.Empty;
    public string PatternName { get; set; } = string.Empty;
    public int SampleSize { get; set; }
    public double WinRate { get; set; }
    public double AverageReturn { get; set; }
    public double ProfitFactor { get; set; }
    public double MaxDrawdown { get; set; }
    public double EdgeScore { get; set; }
    public double PredictionScore { get; set; }
    public ResearchCostMetrics CostMetrics { get; set; } = new();
    public ResearchPatternRiskProfile RiskProfile { get; set; } = new();
    public Dictionary<string, object?> Conditions { get; set; } = new();
}

public class ResearchBar
{
    public DateTime Time { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public string Timeframe { get; set; } = string.Empty;
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
    public Dictionary<string, double> Features { get; set; } = new();
    public Dictionary<string, double> Indicators { get; set; } = new();
    public Dictionary<string, object?> Metadata { get; set; } = new();
}

public class ResearchIndicatorFeature
{
    public string Name { get; set; } = string.Empty;
    public double Value { get; set; }
}

/// <summary>
/// The scanner reads this row's Time, OHLC and Volume. The forward-looking fields are nullable, so
/// a row can have no value for them.
/// </summary>
public class ResearchFeatureRow
{
    public DateTime Time { get; set; }
    public string Symbol { get; set; } = string.Empty;
    public string Timeframe { get; set; } = string.Empty;
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public double Volume { get; set; }
    public Dictionary<string, double> Features { get; set; } = new();
    public double? FutureReturn5Bars { get; set; }
    public double? FutureReturn10Bars { get; set; }
    public double? FutureReturn20Bars { get; set; }
    public bool? FutureMoveWasGreen { get; set; }
    public double? FutureMfe10Bars { get; set; }
    public double? FutureMae10Bars { get; set; }
    public int? TripleBarrierLabel10Bars { get; set; }
    public int? TripleBarrierBarsToEvent10Bars { get; set; }
    public bool? LongTargetBeforeStop10Bars { get; set; }
    public bool? ShortTargetBeforeStop10Bars { get; set; }
}

/// <summary>
/// Defaults to a 09:30–09:45 window labelled "Chart time".
/// </summary>
public class ResearchOpeningRangeSettings
{
    public TimeSpan Start { get; set; } = new(9, 30, 0);
    public TimeSpan End { get; set; } = new(9, 45, 0);
    public string TimeZone { get; set; } = "Chart time";

    public static ResearchOpeningRangeSettings CreateDefault()
    {
        return new ResearchOpeningRangeSettings();
    }

    /// <summary>
    /// Returns a new object and leaves the input untouched. Times are clamped to
    /// 00:00:00..23:59:59, and any time zone text other than the three known names becomes "Chart
    /// time".
    /// </summary>
    public static ResearchOpeningRangeSettings Normalize(ResearchOpeningRangeSettings? settings)
    {
        if (settings == null)
            return CreateDefault();

        return new ResearchOpeningRangeSettings
        {
            Start = ClampToDay(settings.Start),
            End = ClampToDay(settings.End),
            TimeZone = NormalizeTimeZone(settings.TimeZone)
        };
    }

    public ResearchOpeningRangeSettings Clone()
    {
        return Normalize(this);
    }

    /// <summary>
    /// For TimeSpan, hh is the hour count, so the default shows "09:30-09:45 Chart time".
    /// </summary>
    public string DisplayText => $"{Start:hh\\:mm}-{End:hh\\:mm} {TimeZone}";

    private static TimeSpan ClampToDay(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
            return TimeSpan.Zero;
        if (value >= TimeSpan.FromDays(1))
            return TimeSpan.FromDays(1).Subtract(TimeSpan.FromSeconds(1));
        return value;
    }

    /// <summary>
    /// Matching ignores case, but the result always uses the canonical spelling.
    /// </summary>
    private static string NormalizeTimeZone(string? value)
    {
        if (string.Equals(value, "New York", StringComparison.OrdinalIgnoreCase))
            return "New York";
        if (string.Equals(value, "UTC", StringComparison.OrdinalIgnoreCase))
            return "UTC";
        if (string.Equals(value, "Local", StringComparison.OrdinalIgnoreCase))
            return "Local";
        return "Chart time";
    }
}

/// <summary>
/// Every settings property starts with its own default instance, so none is null on construction.
/// Rows holds the bars that the scanner reads.
/// </summary>
public class ResearchDataset
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string ConnectionName { get; set; } = string.Empty;
    public int ConnectionId { get; set; }
    public string Timeframe { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public ResearchOpeningRangeSettings OpeningRange { get; set; } = ResearchOpeningRangeSettings.CreateDefault();
    public ResearchTargetLabelSettings LabelSettings { get; set; } = ResearchTargetLabelSettings.CreateDefault();
    public ResearchFeaturePackSettings FeaturePack { get; set; } = ResearchFeaturePackSettings.CreateDefault();
    public ResearchPipelineMetadata Pipeline { get; set; } = ResearchPipelineMetadata.CreateDefault();
    public List<ResearchFeatureRow> Rows { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class ResearchDatasetRequest
{
    public int ConnectionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string ConnectionName { get; set; } = string.Empty;
    public string Timeframe { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<string> SelectedIndicators { get; set; } = new();
    public List<string> SelectedFeatures { get; set; } = new();
    /// <summary>
    /// The defaults are the same bar counts named by ResearchFeatureRow's FutureReturn fields.
    /// </summary>
    public List<int> FutureLookaheadBars { get; set; } = new() { 5, 10, 20 };
    public string TargetType { get; set; } = "next_10_bars_return";
    public ResearchTargetLabelSettings LabelSettings { get; set; } = ResearchTargetLabelSettings.CreateDefault();
    public ResearchFeaturePackSettings FeaturePack { get; set; } = ResearchFeaturePackSettings.CreateDefault();
    public ResearchPipelineMetadata Pipeline { get; set; } = ResearchPipelineMetadata.CreateDefault();
    public ResearchOpeningRangeSettings OpeningRange { get; set; } = ResearchOpeningRangeSettings.CreateDefault();
}

public class ResearchTargetLabelSettings
{
    /// <summary>
    /// Normalize keeps the two percent fields within 0.0001..0.25.
    /// </summary>
    public int LookaheadBars { get; set; } = 10;
    public double ProfitTargetPercent { get; set; } = 0.003;
    public double StopLossPercent { get; set; } = 0.003;

    public static ResearchTargetLabelSettings CreateDefault()
    {
        return new ResearchTargetLabelSettings();
    }

    /// <summary>
    /// Example: a LookaheadBars of 0 becomes 10, and 900 is clamped to 500.
    /// </summary>
    public static ResearchTargetLabelSettings Normalize(ResearchTargetLabelSettings? settings)
    {
        if (settings == null)
            return CreateDefault();

        return new ResearchTargetLabelSettings
        {
            LookaheadBars = Math.Clamp(settings.LookaheadBars <= 0 ? 10 : settings.LookaheadBars, 1, 500),
            ProfitTargetPercent = ClampPercent(settings.ProfitTargetPercent, 0.003),
            StopLossPercent = ClampPercent(settings.StopLossPercent, 0.003)
        };
    }

    public ResearchTargetLabelSettings Clone()
    {
        return Normalize(this);
    }

    /// <summary>
    /// Examples: 0.5 becomes 0.25 and 0.00001 becomes 0.0001. Negative, zero, NaN or infinite
    /// values return the fallback instead of being clamped.
    /// </summary>
    private static double ClampPercent(double value, double fallback)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0)
            return fallback;
        return Math.Clamp(value, 0.0001, 0.25);
    }
}

public class ResearchFeaturePackSettings
{
    public string Name { get; set; } = "balanced";
    public string Version { get; set; } = "1";
    public List<string> SelectedFeatures { get; set; } = new();
    public List<string> SelectedIndicators { get; set; } = new();

    public static ResearchFeaturePackSettings CreateDefault()
    {
        return new ResearchFeaturePackSettings();
    }

    /// <summary>
    /// A blank name becomes "balanced" and a blank version becomes "1". The selection lists are
    /// trimmed and deduplicated.
    /// </summary>
    public static ResearchFeaturePackSettings Normalize(ResearchFeaturePackSettings? settings)
    {
        if (settings == null)
            return CreateDefault();

        return new ResearchFeaturePackSettings
        {
            Name = string.IsNullOrWhiteSpace(settings.Name) ? "balanced" : settings.Name.Trim(),
            Version = string.IsNullOrWhiteSpace(settings.Version) ? "1" : settings.Version.Trim(),
            SelectedFeatures = CleanList(settings.SelectedFeatures),
            SelectedIndicators = CleanList(settings.SelectedIndicators)
        };
    }

    public ResearchFeaturePackSettings Clone()
    {
        return Normalize(this);
    }

    /// <summary>
    /// Uses the same cleaning rules as the scanner's CleanList: blanks are dropped, entries
    /// trimmed, and case-insensitive duplicates removed with the first spelling kept.
    /// </summary>
    private static List<string> CleanList(IEnumerable<string>? values)
    {
        return (values ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

public class ResearchPipelineMetadata
{
    public string PipelineVersion { get; set; } = "research-pipeline-v1";
    public string DataStage { get; set; } = "dataset";
    public string FeatureStage { get; set; } = "features";
    public string LabelStage { get; set; } = "triple_barrier";
    public string TrainingMode { get; set; } = "walk_forward_ready";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public static ResearchPipelineMetadata CreateDefault()
    {
        return new ResearchPipelineMetadata();
    }

    /// <summary>
    /// An unset CreatedAt (default DateTime) is replaced with the current UTC time. Cloning such
    /// metadata therefore stamps it with the time of the clone.
    /// </summary>
    public static ResearchPipelineMetadata Normalize(ResearchPipelineMetadata? metadata)
    {
        if (metadata == null)
            return CreateDefault();

        return new ResearchPipelineMetadata
        {
            PipelineVersion = Clean(metadata.PipelineVersion, "research-pipeline-v1"),
            DataStage = Clean(metadata.DataStage, "dataset"),
            FeatureStage = Clean(metadata.FeatureStage, "features"),
            LabelStage = Clean(metadata.LabelStage, "triple_barrier"),
            TrainingMode = Clean(metadata.TrainingMode, "walk_forward_ready"),
            CreatedAt = metadata.CreatedAt == default ? DateTime.UtcNow : metadata.CreatedAt
        };
    }

    public ResearchPipelineMetadata Clone()
    {
        return Normalize(this);
    }

    private static string Clean(string? value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}

/// <summary>
/// A negative RowCount shows as "rows load on demand". Otherwise N0 formats it with the current
/// culture's grouping, such as "12,345 rows".
/// </summary>
public class ResearchDatasetSummary
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string ConnectionName { get; set; } = string.Empty;
    public int ConnectionId { get; set; }
    public string Timeframe { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public ResearchOpeningRangeSettings OpeningRange { get; set; } = ResearchOpeningRangeSettings.CreateDefault();
    public int RowCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// A null OpeningRange falls back to the default text, "09:30-09:45 Chart time".
    /// </summary>
    public string OpeningRangeDisplay => OpeningRange?.DisplayText ?? ResearchOpeningRangeSettings.CreateDefault().DisplayText;
    public string RowCountDisplay => RowCount < 0 ? "rows load on demand" : $"{RowCount:N0} rows";
}
