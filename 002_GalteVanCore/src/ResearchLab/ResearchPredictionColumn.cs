/*
 * Holds a column name, source and target, each empty by default.
 */
namespace GalteVan.Core.ResearchLab;

public class ResearchPredictionColumn
{
    public string Name { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
}
