/*
 * Implements the SDK plotting interface on a chart-hosted ScriptBase, turning SDK line, series and
 * marker calls into host series, pane plots and drawings. Plots are keyed by name without regard
 * to case. The first call for a name creates and registers the plot, and later calls reuse or skip
 * it. Extra panes are created on first use and cached by number. SDK colors are copied channel by
 * channel into WPF colors.
 */
using System;
using System.Collections.Generic;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Controls;
using GalteVan.Chart.Enums;
using GalteVan.SDK;
using WpfColor = System.Windows.Media.Color;

namespace GalteVan.Core.DataCalc.SdkRuntime;

internal sealed class SdkPlotterAdapter : IPlotter
{
    private readonly ScriptBase _host;
    private readonly Dictionary<string, Series<double>> _lineSeries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Records the names that already have a projection plot, only to stop duplicates.
    /// </summary>
    private readonly HashSet<string> _projectedSeries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<int, PaneControl> _panes = new();

    public SdkPlotterAdapter(ScriptBase host)
    {
        _host = host;
    }

    public void PlotLine(string name, float value, System.Drawing.Color color)
    {
        // Blank names all map to "SDK Plot", so unnamed lines share one series.
        string plotName = string.IsNullOrWhiteSpace(name) ? "SDK Plot" : name;
        // Only the first call for a name creates the plot, so colors passed on later calls are
        // ignored.
        if (!_lineSeries.TryGetValue(plotName, out Series<double>? series))
        {
            series = new Series<double> { Name = plotName };
            _host.AddSeries(series);
            _host.AddPanePlot(new Plot(ToWpfColor(color), series.Name, 2, PlotLineType.Solid, PlotChartType.Normal)
            {
                DataSource = series
            });
            _lineSeries[plotName] = series;
        }

        series[0] = value;
    }

    public void PlotSeries(string name, GalteVan.SDK.ISeries<float> series, System.Drawing.Color color, int pane = 0)
    {
        if (series == null)
            throw new ArgumentNullException(nameof(series));

        string plotName = string.IsNullOrWhiteSpace(name) ? "SDK Plot" : name;

        // A repeated name returns before anything is built, so its later color or pane arguments
        // have no effect.
        if (!_projectedSeries.Add(plotName))
            return;

        var projection = new SdkPlotProjectionSeries(_host, series) { Name = plotName };
        var plot = new Plot(ToWpfColor(color), projection.Name, 2, PlotLineType.Solid, PlotChartType.Normal)
        {
            DataSource = projection
        };

        // A pane of zero or below goes to the host's main plot area.
        if (pane <= 0)
        {
            _host.AddPanePlot(plot);
            return;
        }

        if (!_panes.TryGetValue(pane, out PaneControl? paneControl))
        {
            paneControl = _host.AddPane($"SDK Pane {pane}");
            _panes[pane] = paneControl;
        }

        _host.AddPanePlot(paneControl, plot);
    }

    public void PlotMarker(int index, float price, MarkerShape shape, System.Drawing.Color color)
    {
        // The SDK index is converted to bars-ago: with CurrentBar 100 and index 97 this gives 2.
        // Indexes at or beyond the current bar clamp to 0.
        int barsAgo = Math.Max(0, _host.CurrentBar - 1 - index);
        var wpfColor = ToWpfColor(color);
        var brush = new System.Windows.Media.SolidColorBrush(wpfColor);

        switch (shape)
        {
            case MarkerShape.Arrow:
            case MarkerShape.Triangle:
                // The tag combines index and shape, giving one tag per bar and shape. Triangles
                // point down and arrows point up.
                _host.Draw.Arrow(
                    _host,
                    shape == MarkerShape.Triangle ? ArrowDirection.Down : ArrowDirection.Up,
                    $"sdk-marker-{index}-{shape}",
                    barsAgo,
                    price,
                    ArrowConnector.None,
                    brush);
                break;
            default:
                // Other shapes are drawn as text glyphs, and any unlisted shape becomes a circle.
                string glyph = shape switch
                {
                    MarkerShape.Square => "■",
                    MarkerShape.Diamond => "◆",
                    _ => "●"
                };

                _host.Draw.Text(_host, $"sdk-marker-{index}-{shape}", glyph, barsAgo, price, brush);
                break;
        }
    }

    private static WpfColor ToWpfColor(System.Drawing.Color color)
    {
        return WpfColor.FromArgb(color.A, color.R, color.G, color.B);
    }
}
