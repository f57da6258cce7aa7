namespace GalteVan.Chart.Enums;

/// <summary>
/// Normal draws the plot as the chart's default style for it; Line always joins the points.
/// </summary>
public enum PlotChartType
{
    Normal,
    Line
}
