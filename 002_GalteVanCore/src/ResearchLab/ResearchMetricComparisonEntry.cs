namespace GalteVan.Core.ResearchLab;

/// <summary>
/// One metric of a Python vs C# comparison; a value missing from a report stays null.
/// </summary>
public class ResearchMetricComparisonEntry
{
    public string Metric { get; set; } = string.Empty;
    public double? PythonValue { get; set; }
    public double? CSharpValue { get; set; }
    public double? Difference { get; set; }
    public double? PercentDifference { get; set; }
    public string Status { get; set; } = string.Empty;
}
