/*
 * Execution plotting choices with Description text; DoNotPlot is the default 0.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum PlotExecutions
{
    [Description("Do not plot")]
    DoNotPlot,
    [Description("Text and markers")]
    TextAndMarkers,
    [Description("Markers only")]
    MarkersOnly
}
