using GalteVan.Chart.Enums;
using GalteVan.Core.DataCalc;
using Brush = System.Windows.Media.Brush;
using DashStyle = System.Windows.Media.DashStyle;

namespace GalteVan.Chart.Classes;

/// <summary>
/// The drawing entry of scripts (script.Draw). Each call puts a drawing under its tag in the
/// owner's DrawObjects, replacing the one drawn before with that tag, and asks the chart to
/// redraw. Bars are given as bars ago from the owner's current bar and kept as positions from the
/// oldest bar, so the drawing stays on its bar as new bars come.
/// </summary>
public class Draw
{
    public ArrowDrawing Arrow(ScriptBase owner, ArrowDirection direction, string tag, int barsAgo, double y,
        ArrowConnector connector, Brush brush)
    {
        return Put(owner, new ArrowDrawing
        {
            Tag = tag,
            BarIndex = ToBarIndex(owner, barsAgo),
            Price = y,
            Direction = direction,
            Connector = connector,
            Brush = brush
        });
    }

    public TextDrawing Text(ScriptBase owner, string tag, string text, int barsAgo, double y, Brush brush)
    {
        return Put(owner, new TextDrawing
        {
            Tag = tag,
            BarIndex = ToBarIndex(owner, barsAgo),
            Price = y,
            Text = text,
            Brush = brush
        });
    }

    public TextDrawing Text(ScriptBase owner, string tag, string text, int barsAgo, double y, Brush brush,
        string font, double fontSize, Brush outlineBrush, Brush areaBrush, int areaOpacity, bool isBelowPrice)
    {
        return Put(owner, new TextDrawing
        {
            Tag = tag,
            BarIndex = ToBarIndex(owner, barsAgo),
            Price = y,
            Text = text,
            Brush = brush,
            Font = font,
            FontSize = fontSize,
            OutlineBrush = outlineBrush,
            AreaBrush = areaBrush,
            AreaOpacity = areaOpacity,
            IsBelowPrice = isBelowPrice
        });
    }

    public LineDrawing Line(ScriptBase owner, string tag, int startBarsAgo, double startY, int endBarsAgo, double endY,
        Brush brush, int width, DashStyle dashStyle, bool isAutoScale)
    {
        return Put(owner, new LineDrawing
        {
            Tag = tag,
            BarIndex = ToBarIndex(owner, startBarsAgo),
            Price = startY,
            EndBarIndex = ToBarIndex(owner, endBarsAgo),
            EndPrice = endY,
            Brush = brush,
            Width = width,
            DashStyle = dashStyle,
            IsAutoScale = isAutoScale
        });
    }

    public HorizontalLineDrawing LineHorizontal(ScriptBase owner, string tag, double y, Brush brush, int width,
        DashStyle dashStyle, string label, bool isGlobal, bool isAutoScale)
    {
        return Put(owner, new HorizontalLineDrawing
        {
            Tag = tag,
            BarIndex = ToBarIndex(owner, 0),
            Price = y,
            Brush = brush,
            Width = width,
            DashStyle = dashStyle,
            Label = label,
            IsGlobal = isGlobal,
            IsAutoScale = isAutoScale
        });
    }

    private static int ToBarIndex(ScriptBase owner, int barsAgo) => owner.CurrentBar - 1 - barsAgo;

    private static T Put<T>(ScriptBase owner, T drawing) where T : DrawingObject
    {
        owner.DrawObjects[drawing.Tag ?? string.Empty] = drawing;
        owner.InvalidateChartVisual();
        return drawing;
    }
}

/// <summary>
/// One script drawing: its tag, the bar (position from the oldest bar) and price it is anchored
/// at, and its brush.
/// </summary>
public abstract class DrawingObject
{
    public string Tag { get; set; }

    public int BarIndex { get; set; }

    public double Price { get; set; }

    public Brush Brush { get; set; }
}

public class ArrowDrawing : DrawingObject
{
    public ArrowDirection Direction { get; set; }

    public ArrowConnector Connector { get; set; }
}

public class TextDrawing : DrawingObject
{
    public string Text { get; set; }

    public string Font { get; set; }

    public double FontSize { get; set; }

    public Brush OutlineBrush { get; set; }

    public Brush AreaBrush { get; set; }

    public int AreaOpacity { get; set; }

    public bool IsBelowPrice { get; set; }
}

public class LineDrawing : DrawingObject
{
    public int EndBarIndex { get; set; }

    public double EndPrice { get; set; }

    public int Width { get; set; }

    public DashStyle DashStyle { get; set; }

    public bool IsAutoScale { get; set; }
}

public class HorizontalLineDrawing : DrawingObject
{
    public int Width { get; set; }

    public DashStyle DashStyle { get; set; }

    public string Label { get; set; }

    public bool IsGlobal { get; set; }

    public bool IsAutoScale { get; set; }
}

/// <summary>
/// Text held at a fixed place of the pane (not at a bar): Offset X / Y from the anchor corner, in
/// pixels. Width null sizes the box to the text; the box is never narrower than MinWidth.
/// </summary>
public class HudTextDrawing : DrawingObject
{
    public string Text { get; set; }

    public ChartHudAnchor Anchor { get; set; }

    public double OffsetX { get; set; }

    public double OffsetY { get; set; }

    public Brush BackgroundBrush { get; set; }

    public Brush BorderBrush { get; set; }

    public string FontFamily { get; set; }

    public double FontSize { get; set; }

    public double BorderThickness { get; set; }

    public double Padding { get; set; }

    public double? Width { get; set; }

    public double MinWidth { get; set; }
}
