/*
 * A single line type, Solid, which has value 0 and so is also the enum's default.
 */
namespace GalteVan.Chart.Enums;

public enum PlotLineType
{
    Solid
}
