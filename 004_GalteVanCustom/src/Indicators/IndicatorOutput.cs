using GalteVan.Chart.Classes;
using GalteVan.Chart.Controls;
using GalteVan.Chart.Enums;
using GalteVan.Core.DataCalc;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Outputs of the standard indicators: a line plot made at SetDefaults (on the price panel, or on
    /// the pane given) and, at DataLoaded, the series it draws. A series added without a plot holds
    /// working values. The first series added is the one the indicator reads as (EMA(14)[0]).
    /// </summary>
    internal static class IndicatorOutput
    {
        internal static Plot AddPlot(ScriptBase script, string name, PaneControl pane = null)
        {
            var plot = new Plot
            {
                Name = name,
                ChartType = PlotChartType.Line
            };
            script.AddPanePlot(pane, plot);
            return plot;
        }

        internal static Series<double> AddSeries(ScriptBase script, Plot plot = null)
        {
            var series = new Series<double> { Name = plot?.Name };
            script.AddSeries(series);
            if (plot != null)
                plot.DataSource = series;
            return series;
        }
    }
}
