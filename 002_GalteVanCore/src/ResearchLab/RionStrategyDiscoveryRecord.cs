/*
 * Mutable record for one discovered strategy: its identity and source pattern, file and report
 * paths, status and decision text, compile diagnostics, backtest figures and free-form metadata.
 * Each new instance gets fresh GUIDs for Id and DiscoveryJobId, and both timestamps are set to the
 * UTC time of construction. Setting properties does not update UpdatedAt; callers must call Touch
 * after changing a record.
 */
using System;
using System.Collections.Generic;

namespace GalteVan.Core.ResearchLab;

public sealed class RionStrategyDiscoveryRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? SourceReportId { get; set; }
    /// <summary>
    /// Defaults to its own new GUID, so a record not assigned a job id never shares one with
    /// another record.
    /// </summary>
    public Guid DiscoveryJobId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string StrategyClassName { get; set; } = string.Empty;
    public string Instrument { get; set; } = string.Empty;
    public string Timeframe { get; set; } = string.Empty;
    public string SourcePattern { get; set; } = string.Empty;
    /// <summary>
    /// Status is kept as the enum member's name text, starting at Draft, so comparisons against the
    /// enum need its string form.
    /// </summary>
    public string Status { get; set; } = RionStrategyDiscoveryStatus.Draft.ToString();
    public string SourceFilePath { get; set; } = string.Empty;
    public string SourceReportPath { get; set; } = string.Empty;
    public string ReportFolderPath { get; set; } = string.Empty;
    public string OptimizerResultPath { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string DataRange { get; set; } = string.Empty;
    public string LastError { get; set; } = string.Empty;
    public string FinalDecision { get; set; } = string.Empty;
    public string LastRunSummary { get; set; } = string.Empty;
    public string PassFailReason { get; set; } = string.Empty;
    public List<string> CompileDiagnostics { get; set; } = new();
    public double Score { get; set; }
    public double ProfitFactor { get; set; }
    public double NetProfit { get; set; }
    public double MaxDrawdown { get; set; }
    public double Trades { get; set; }
    public double WinRate { get; set; }
    public double Sharpe { get; set; }
    public int AttemptNumber { get; set; }
    public Dictionary<string, object> Metadata { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Only UpdatedAt changes; CreatedAt keeps its construction time.
    /// </summary>
    public void Touch()
    {
        UpdatedAt = DateTime.UtcNow;
    }
}
