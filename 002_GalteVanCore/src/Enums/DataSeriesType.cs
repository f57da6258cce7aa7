using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum DataSeriesType
{
    [Description("Minute")]
    Minute = 0,
    [Description("Hour")]
    Hour = 1,
    [Description("Day")]
    Day = 2,
    [Description("Week")]
    Week = 3,
    [Description("Month")]
    Month = 4,

    /// <summary>
    /// Second and Tick are 5 and 6, so numeric order does not follow duration.
    /// </summary>
    [Description("Second")]
    Second = 5,
    [Description("Tick")]
    Tick = 6,

    /// <summary>
    /// Built from whatever base series the chart supplies (the custom line-break bars).
    /// </summary>
    [Description("Default")]
    Default = 7,
}
