// A plain WPF stand-in for the product's chart renderer, which is not rebuilt here. It draws one
// data-calc context: its bars as candles on the price pane, each script's plots (the price pane's,
// then one pane below per script pane), and calls every script that is an IChartOverlayRenderer
// with an IChartRenderContext over the same DrawingContext. The latest bars that fit are shown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Chart.Rendering;
using GalteVan.Core.DataCalc;

namespace GalteVan.Chart.Controls;

public class ChartStandIn : FrameworkElement
{
    /// <summary>
    /// Horizontal room per bar in device-independent pixels; candle bodies and the overlay bar
    /// width take 70% of it.
    /// </summary>
    private const double BarSlot = 8;
    /// <summary>
    /// A strip on the right reserved for axis labels; plots never extend into it.
    /// </summary>
    private const double AxisWidth = 64;

    /// <summary>
    /// These brushes and pens are frozen once and shared by every render, which WPF allows across
    /// threads for frozen objects.
    /// </summary>
    private static readonly Brush Background = Frozen(new SolidColorBrush(Color.FromRgb(0x10, 0x10, 0x10)));
    private static readonly Brush AxisText = Frozen(new SolidColorBrush(Color.FromRgb(0xB4, 0xBD, 0xC8)));
    private static readonly Pen GridPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x2D)), 1));
    private static readonly Brush UpBrush = Frozen(new SolidColorBrush(Color.FromRgb(0x26, 0xA6, 0x9A)));
    private static readonly Brush DownBrush = Frozen(new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50)));

    public ChartStandIn(DataCalcContext dataCalcContext)
    {
        DataCalcContext = dataCalcContext ?? throw new ArgumentNullException(nameof(dataCalcContext));
        // BeginInvoke queues the redraw on this element's dispatcher, so the event can be raised
        // from any thread.
        DataCalcContext.ChartRefreshRequested += (_, _) => Dispatcher.BeginInvoke(InvalidateVisual);
        ClipToBounds = true;
    }

    public DataCalcContext DataCalcContext { get; }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var candles = DataCalcContext.Candles;
        double plotWidth = ActualWidth - AxisWidth;
        // When nothing is loaded or the plot area is no wider than one bar slot, only the
        // placeholder label is drawn.
        if (candles == null || candles.Count == 0 || plotWidth <= BarSlot || ActualHeight <= 0)
        {
            DrawLabel(drawingContext, "No bars loaded", new Point(8, 8));
            return;
        }

        // The latest bars that fit are shown: at 864 px wide the plot area is 800 px, or 100
        // slots, so 250 candles give from 150 and to 249, and X(150) is 4, the centre of the first
        // slot.
        int visibleCount = (int)(plotWidth / BarSlot);
        int to = candles.Count - 1;
        int from = Math.Max(0, candles.Count - visibleCount);
        double X(int index) => (index - from + 0.5) * BarSlot;

        var scripts = DataCalcContext.Scripts.ToList();
        var panes = scripts.SelectMany(script => script.Panes).Where(pane => pane.Plots.Count > 0).ToList();
        // Script panes with plots share 30% of the height evenly: at 500 px with two panes, the
        // price pane gets 350 and each script pane 75.
        double priceHeight = panes.Count == 0 ? ActualHeight : ActualHeight * 0.7;
        double paneHeight = panes.Count == 0 ? 0 : (ActualHeight - priceHeight) / panes.Count;

        // Price pane: the scale covers the bars in view and the price-pane plots.
        var pricePlots = scripts.SelectMany(script => script.Plots).ToList();
        var priceValues = Enumerable.Range(from, to - from + 1)
            .SelectMany(i => new[] { candles[i].H, candles[i].L })
            .Concat(VisibleValues(pricePlots, from, to));
        // The price scale spans both the candle extremes and the price plots, so no line runs off
        // the pane.
        var yByPrice = Scale(priceValues, 0, priceHeight);
        DrawAxis(drawingContext, yByPrice, 0, priceHeight, plotWidth);

        for (int i = from; i <= to; i++)
            DrawCandle(drawingContext, candles[i], X(i), yByPrice.Map);

        foreach (var plot in pricePlots)
            DrawPlot(drawingContext, plot, from, to, X, yByPrice.Map);

        // Overlays are drawn after candles and plots, in ascending RenderPass, so a higher pass
        // paints over a lower one.
        var overlays = scripts.OfType<IChartOverlayRenderer>().OrderBy(overlay => overlay.RenderPass).ToList();
        foreach (var overlay in overlays)
        {
            // Every overlay receives the price scale and the price-pane height; RenderOnPricePanel
            // is only passed through to the context.
            var context = new DrawingChartRenderContext(drawingContext, overlay.RenderOnPricePanel, plotWidth, priceHeight,
                from, to, BarSlot * 0.7, DataCalcContext.TickSize, X, yByPrice.Map);
            overlay.OnRender(context);
        }

        // One pane per script pane below the price pane, each on its own scale.
        double top = priceHeight;
        foreach (var pane in panes)
        {
            drawingContext.DrawLine(GridPen, new Point(0, top), new Point(ActualWidth, top));
            // Each pane scales only its own plots' visible values, independent of prices and of
            // the other panes.
            var yByValue = Scale(VisibleValues(pane.Plots, from, to), top, paneHeight);
            DrawAxis(drawingContext, yByValue, top, paneHeight, plotWidth);
            foreach (var plot in pane.Plots)
                DrawPlot(drawingContext, plot, from, to, X, yByValue.Map);

            DrawLabel(drawingContext, pane.Name, new Point(4, top + 2));
            top += paneHeight;
        }
    }

    private static IEnumerable<double> VisibleValues(IEnumerable<Plot> plots, int from, int to)
    {
        foreach (var series in plots.Select(plot => plot.DataSource).Where(series => series != null))
        {
            // The bound stops at the series' last index, because a series may hold fewer values
            // than there are candles.
            for (int i = from; i <= Math.Min(to, series.Count - 1); i++)
            {
                if (series.IsValidPoint(i))
                    yield return series.GetValueAt(i);
            }
        }
    }

    /// <summary>
    /// Maps values to y in a band from top of the given height, with 5% room above and below.
    /// </summary>
    private static (Func<double, double> Map, double Min, double Max) Scale(IEnumerable<double> values, double top, double height)
    {
        // NaN and infinities are ignored; with no usable value the range falls back to 0 to 1.
        var finite = values.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).ToList();
        double min = finite.Count == 0 ? 0 : finite.Min();
        double max = finite.Count == 0 ? 1 : finite.Max();
        // A flat range is widened by 1 each way, so a constant 50 becomes 49 to 51 and then 48.9
        // to 51.1 after padding, which keeps the division in Map away from zero.
        if (max - min <= 0)
        {
            min -= 1;
            max += 1;
        }

        double pad = (max - min) * 0.05;
        min -= pad;
        max += pad;
        // Higher values map nearer the top: for 100 to 200, padded to 95 to 205, Map(150) is top
        // plus half the height.
        return (value => top + (max - value) / (max - min) * height, min, max);
    }

    private void DrawAxis(DrawingContext drawingContext, (Func<double, double> Map, double Min, double Max) scale, double top, double height, double plotWidth)
    {
        for (int step = 0; step <= 4; step++)
        {
            // Five grid lines sit at quarter steps from Max down to Min; each label is moved up 7
            // px to centre it and clamped so it stays inside the band.
            double value = scale.Max - (scale.Max - scale.Min) * step / 4;
            double y = scale.Map(value);
            drawingContext.DrawLine(GridPen, new Point(0, y), new Point(plotWidth, y));
            DrawLabel(drawingContext, value.ToString("G6", CultureInfo.CurrentCulture), new Point(plotWidth + 4, Math.Min(top + height - 14, Math.Max(top, y - 7))));
        }
    }

    private static void DrawCandle(DrawingContext drawingContext, ICandle candle, double x, Func<double, double> y)
    {
        // A close equal to the open counts as an up candle.
        var brush = candle.C >= candle.O ? UpBrush : DownBrush;
        var pen = new Pen(brush, 1);
        pen.Freeze();
        drawingContext.DrawLine(pen, new Point(x, y(candle.H)), new Point(x, y(candle.L)));
        double bodyTop = y(Math.Max(candle.O, candle.C));
        double bodyBottom = y(Math.Min(candle.O, candle.C));
        // The body is at least 1 px tall, so an open equal to the close still shows as a line.
        drawingContext.DrawRectangle(brush, null, new Rect(x - BarSlot * 0.35, bodyTop, BarSlot * 0.7, Math.Max(1, bodyBottom - bodyTop)));
    }

    /// <summary>
    /// A line through the plot's valid values in view, in its colour and thickness.
    /// </summary>
    private static void DrawPlot(DrawingContext drawingContext, Plot plot, int from, int to, Func<int, double> x, Func<double, double> y)
    {
        var series = plot.DataSource;
        if (series == null)
            return;

        var pen = new Pen(new SolidColorBrush(plot.Color), Math.Max(0.5, plot.Thickness));
        pen.Freeze();
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            bool open = false;
            for (int i = from; i <= Math.Min(to, series.Count - 1); i++)
            {
                // An invalid point ends the current figure, so gaps in the series stay gaps
                // instead of being bridged by a line.
                if (!series.IsValidPoint(i))
                {
                    open = false;
                    continue;
                }

                var point = new Point(x(i), y(series.GetValueAt(i)));
                if (open)
                {
                    figure.LineTo(point, true, false);
                }
                else
                {
                    // Figures are neither filled nor closed, so each one is stroked as an open
                    // polyline.
                    figure.BeginFigure(point, false, false);
                    open = true;
                }
            }
        }

        geometry.Freeze();
        drawingContext.DrawGeometry(null, pen, geometry);
    }

    private void DrawLabel(DrawingContext drawingContext, string text, Point origin)
    {
        // PixelsPerDip comes from this element's DPI, which is why DrawLabel is an instance
        // method; null text is drawn as an empty string.
        var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, AxisText, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(formatted, origin);
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
