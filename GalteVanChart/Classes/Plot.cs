using GalteVan.Chart.Enums;
using GalteVan.Chart.Interfaces;

namespace GalteVan.Chart.Classes;

/// <summary>
/// One drawn line of a script: its look and the series it draws. The colour is held as ARGB
/// bytes, not as a WPF Color, so scripts that keep plots load and compute where WPF is absent;
/// only the Color property and the colour constructor touch WPF.
/// </summary>
public class Plot
{
    private uint _argb = 0xFF000000;

    public Plot()
    {
    }

    public Plot(System.Windows.Media.Color color, string name, double thickness, PlotLineType lineType, PlotChartType chartType)
    {
        Color = color;
        Name = name;
        Thickness = thickness;
        LineType = lineType;
        ChartType = chartType;
    }

    public string Name { get; set; }

    public System.Windows.Media.Color Color
    {
        get => System.Windows.Media.Color.FromArgb((byte)(_argb >> 24), (byte)(_argb >> 16), (byte)(_argb >> 8), (byte)_argb);
        set => _argb = ((uint)value.A << 24) | ((uint)value.R << 16) | ((uint)value.G << 8) | value.B;
    }

    public double Thickness { get; set; } = 1;

    public PlotLineType LineType { get; set; }

    public PlotChartType ChartType { get; set; }

    /// <summary>
    /// The series whose values the plot draws; null until a script assigns one.
    /// </summary>
    public ISeries<double> DataSource { get; set; }

    public override string ToString() => Name ?? base.ToString();
}
