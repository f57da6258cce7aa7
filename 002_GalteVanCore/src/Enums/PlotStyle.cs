/*
 * Has one member, Line, valued 1, so default(PlotStyle), which is 0, matches no member.
 */
namespace GalteVan.Core.Enums;
public enum PlotStyle
{
    Line = 1,
}
