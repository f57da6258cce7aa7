/*
 * Hour bars from minute data: the key function truncates each time to the start of its hour, so
 * 14:37 falls in the 14:00 bar.
 */
namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds calendar hour bars from GalteVan minute data.
/// </summary>
public sealed class HourBarsType : CalendarPeriodCustomBarType
{
    public override string Name => "HourBarsType";
    public override string DisplayName => "Hour Bars";
    public override string Description => "Builds calendar hour bars from GalteVan minute data.";

    public HourBarsType() : base(GalteVan.Core.Enums.DataSeriesType.Minute, time => new DateTime(time.Year, time.Month, time.Day, time.Hour, 0, 0), 10)
    {
    }
}
