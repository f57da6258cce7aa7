// Part of the plain WPF stand-in chart (the product's chart renderer is not rebuilt): the
// IChartRenderContext that overlays draw through, over a WPF DrawingContext.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace GalteVan.Chart.Rendering;

internal sealed class DrawingChartRenderContext : IChartRenderContext
{
    private readonly DrawingContext _drawingContext;
    /// <summary>
    /// Pixel positions come only from the caller's delegates, which GetXByBarIndex and GetYByPrice
    /// forward to, so the context never knows the chart's scale itself.
    /// </summary>
    private readonly Func<int, double> _xByBarIndex;
    private readonly Func<double, double> _yByPrice;

    public DrawingChartRenderContext(DrawingContext drawingContext, bool isMainPane, double width, double height,
        int visibleFromIndex, int visibleToIndex, double candleWidth, double tickSize,
        Func<int, double> xByBarIndex, Func<double, double> yByPrice)
    {
        _drawingContext = drawingContext;
        IsMainPane = isMainPane;
        Width = width;
        Height = height;
        VisibleFromIndex = visibleFromIndex;
        VisibleToIndex = visibleToIndex;
        CandleWidth = candleWidth;
        TickSize = tickSize;
        _xByBarIndex = xByBarIndex;
        _yByPrice = yByPrice;
    }

    public bool IsMainPane { get; }

    public double Width { get; }

    public double Height { get; }

    public int VisibleFromIndex { get; }

    public int VisibleToIndex { get; }

    public double CandleWidth { get; }

    public double TickSize { get; }

    public double GetXByBarIndex(int barIndex) => _xByBarIndex(barIndex);

    public double GetYByPrice(double price) => _yByPrice(price);

    /// <summary>
    /// Fills and outlines the box, then centres the text in it, cut off at its edges.
    /// </summary>
    public void DrawText(string text, ChartRect rect, ChartTextStyle style)
    {
        // A null style falls back to a default ChartTextStyle, so callers may leave it out.
        style ??= new ChartTextStyle();
        var box = ToRect(rect);
        // The box is drawn first so the text lands on top of it; a transparent background or
        // border turns into a null brush or pen, which WPF draws as no fill or no outline.
        _drawingContext.DrawRectangle(ToBrush(style.Background), ToPen(new ChartStroke(style.Border)), box);

        // Null text draws as empty, and the font size is kept at 1 or more because FormattedText
        // rejects a size of zero or less.
        var formatted = new FormattedText(text ?? string.Empty, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(style.FontFamily ?? "Segoe UI"), Math.Max(1, style.FontSize), ToBrush(style.Paint), 1.0);
        // The clip keeps text wider or taller than the box from spilling out; the Pop after the
        // draw must pair with it, or every later drawing would stay clipped.
        _drawingContext.PushClip(new RectangleGeometry(box));
        // Example: in a 100-wide box, 40-wide text starts 30 in; 140-wide text starts 20 before
        // the box, and the clip trims both ends.
        _drawingContext.DrawText(formatted, new Point(
            box.X + (box.Width - formatted.Width) / 2,
            box.Y + (box.Height - formatted.Height) / 2));
        _drawingContext.Pop();
    }

    public void DrawCircle(ChartPoint center, double radius, ChartPaint fill, ChartStroke stroke)
    {
        _drawingContext.DrawEllipse(ToBrush(fill), ToPen(stroke), new Point(center.X, center.Y), radius, radius);
    }

    public void DrawRectangle(ChartRect rect, ChartPaint fill, ChartStroke stroke)
    {
        _drawingContext.DrawRectangle(ToBrush(fill), ToPen(stroke), ToRect(rect));
    }

    /// <summary>
    /// Negative sizes are clamped to 0 because WPF's Rect throws on a negative width or height.
    /// </summary>
    private static Rect ToRect(ChartRect rect) => new Rect(rect.X, rect.Y, Math.Max(0, rect.Width), Math.Max(0, rect.Height));

    /// <summary>
    /// A fully transparent paint draws nothing (null brush).
    /// </summary>
    private static Brush ToBrush(ChartPaint paint)
    {
        if (paint.Opacity <= 0 || paint.Color.A == 0)
            return null;

        // Opacity above 1 is capped at 1, and freezing makes the brush unchangeable and usable
        // from other threads.
        var brush = new SolidColorBrush(paint.Color) { Opacity = Math.Min(1, paint.Opacity) };
        brush.Freeze();
        return brush;
    }

    private static Pen ToPen(ChartStroke stroke)
    {
        var brush = ToBrush(stroke.Paint);
        // A stroke whose paint is invisible, or whose thickness is zero or less, gives no pen, so
        // the shape is drawn without an outline.
        if (brush == null || stroke.Thickness <= 0)
            return null;

        var pen = new Pen(brush, stroke.Thickness);
        pen.Freeze();
        return pen;
    }
}
