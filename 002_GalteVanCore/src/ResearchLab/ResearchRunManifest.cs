using System;

namespace GalteVan.Core.ResearchLab;

/// <summary>
/// What a saved report was run from: ResearchLabStorage.SaveReport fills it from the report and its
/// Stats on every save.
/// </summary>
public class ResearchRunManifest
{
    public Guid ReportId { get; set; }
    public Guid JobId { get; set; }
    public Guid DatasetId { get; set; }
    public string DatasetName { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string TimeFrame { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int CandidateCount { get; set; }
    public string AuditStatus { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}
