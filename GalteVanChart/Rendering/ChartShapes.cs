using System.Windows.Media;

namespace GalteVan.Chart.Rendering;

public readonly record struct ChartPoint(double X, double Y);

/// <summary>
/// A rectangle in pane pixels: its top-left corner and its size.
/// </summary>
public readonly record struct ChartRect(double X, double Y, double Width, double Height);

/// <summary>
/// A colour with an opacity from 0 (invisible) to 1.
/// </summary>
public readonly record struct ChartPaint(Color Color, double Opacity)
{
    public static ChartPaint Transparent { get; } = new ChartPaint(Colors.Transparent, 0);
}

public readonly record struct ChartStroke(ChartPaint Paint, double Thickness = 1);

public enum ChartTextHorizontalAlignment
{
    Center
}

public enum ChartTextVerticalAlignment
{
    Center
}

/// <summary>
/// How DrawText draws: the text's paint, the box's background and border, the font, and where the
/// text sits in the box.
/// </summary>
public class ChartTextStyle
{
    public ChartPaint Paint { get; set; }

    public ChartPaint Background { get; set; } = ChartPaint.Transparent;

    public ChartPaint Border { get; set; } = ChartPaint.Transparent;

    public string FontFamily { get; set; } = "Segoe UI";

    public double FontSize { get; set; } = 12;

    public ChartTextHorizontalAlignment HorizontalAlignment { get; set; }

    public ChartTextVerticalAlignment VerticalAlignment { get; set; }
}
