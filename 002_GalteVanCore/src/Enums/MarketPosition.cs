/*
 * Position side with Description text; Long is 0, so the default is Long, not Flat.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum MarketPosition 
{
    [Description("Long")]
    Long = 0,
    [Description("Short")]
    Short = 1,
    [Description("Flat")]
    Flat = 2,
}
