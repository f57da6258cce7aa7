/*
 * Chart rendering profiles with Description text; Auto is the default 0.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum ChartRenderProfile
{
    [Description("Auto")]
    Auto,
    [Description("Performance")]
    Performance,
    [Description("Quality")]
    Quality
}
