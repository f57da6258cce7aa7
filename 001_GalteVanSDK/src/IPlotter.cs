using System.Drawing;

namespace GalteVan.SDK;

/// <summary>
/// Plotting interface for indicators and strategies.
/// </summary>
public interface IPlotter
{
    /// <summary>
    /// Plots a single value on the chart as a line.
    /// </summary>
    void PlotLine(string name, float value, Color color);

    /// <summary>
    /// Plots a series of values on the chart as a line or bar.
    /// </summary>
    void PlotSeries(string name, ISeries<float> series, Color color, int pane = 0);

    /// <summary>
    /// Adds a chart marker (buy / sell / info) at a specific bar index.
    /// </summary>
    void PlotMarker(int index, float price, MarkerShape shape, Color color);
}

/// <summary>
/// Supported marker shapes for plotting.
/// </summary>
public enum MarkerShape
{
    /// <summary>
    /// Each value maps to one marker shape passed to IPlotter.PlotMarker; values are numbered from
    /// 0 in this order, so inserting a shape in the middle renumbers the ones after it.
    /// </summary>
    Circle,
    Square,
    TriangleUp,
    TriangleDown,
    Diamond,
    Arrow,
    Triangle
}
