namespace GalteVan.Chart.Rendering;

/// <summary>
/// The pane an overlay draws on: its size in pixels, the bars in view, the bar and price to pixel
/// mapping, and the shapes it can draw. Bar indexes count from the oldest bar (0).
/// </summary>
public interface IChartRenderContext
{
    bool IsMainPane { get; }

    double Width { get; }

    double Height { get; }

    int VisibleFromIndex { get; }

    int VisibleToIndex { get; }

    /// <summary>
    /// The width of one bar's body in pixels.
    /// </summary>
    double CandleWidth { get; }

    /// <summary>
    /// The price step of the chart's instrument; 0 when unknown.
    /// </summary>
    double TickSize { get; }

    /// <summary>
    /// The x of the bar's centre.
    /// </summary>
    double GetXByBarIndex(int barIndex);

    double GetYByPrice(double price);

    void DrawText(string text, ChartRect rect, ChartTextStyle style);

    void DrawCircle(ChartPoint center, double radius, ChartPaint fill, ChartStroke stroke);

    void DrawRectangle(ChartRect rect, ChartPaint fill, ChartStroke stroke);
}
