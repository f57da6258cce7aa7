using GalteVan.Chart.Classes;

namespace GalteVan.Chart.Controls;

/// <summary>
/// A chart pane that scripts add plots to; the chart lays one out per pane, below the price pane.
/// </summary>
public class PaneControl
{
    public PaneControl(string name)
    {
        Name = name;
    }

    public string Name { get; set; }

    public List<Plot> Plots { get; } = new List<Plot>();
}
