namespace GalteVan.Chart.Enums;

/// <summary>
/// The pane corner a HUD text is placed from; its offsets count from that corner.
/// </summary>
public enum ChartHudAnchor
{
    TopLeft
}
