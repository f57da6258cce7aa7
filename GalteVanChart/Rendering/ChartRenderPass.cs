namespace GalteVan.Chart.Rendering;

/// <summary>
/// When an overlay is drawn: after the bars and plots, or after those and the AfterSeries
/// overlays, on top of everything.
/// </summary>
public enum ChartRenderPass
{
    AfterSeries,
    OverlayAfterSeries
}
