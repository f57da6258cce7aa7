namespace GalteVan.Chart.Rendering;

/// <summary>
/// A script that draws on the chart itself, beside its plots: the chart calls OnRender on every
/// redraw, in the pass it names.
/// </summary>
public interface IChartOverlayRenderer
{
    ChartRenderPass RenderPass { get; }

    /// <summary>
    /// True to draw on the price pane.
    /// </summary>
    bool RenderOnPricePanel { get; }

    void OnRender(IChartRenderContext context);
}
