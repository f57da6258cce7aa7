/*
 * Holds three strings (name, kind and path), each empty by default.
 */
namespace GalteVan.Core.ResearchLab;

public class ResearchModelArtifact
{
    public string Name { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}
