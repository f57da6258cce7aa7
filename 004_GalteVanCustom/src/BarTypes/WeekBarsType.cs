/*
 * Week bars from daily data, grouping each day under the Monday that starts its week.
 */
namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds Monday-start week bars from GalteVan daily data.
/// </summary>
public sealed class WeekBarsType : CalendarPeriodCustomBarType
{
    public override string Name => "WeekBarsType";
    public override string DisplayName => "Week Bars";
    public override string Description => "Builds Monday-start week bars from GalteVan daily data.";

    public WeekBarsType() : base(
        GalteVan.Core.Enums.DataSeriesType.Day,
        GetWeekStart,
        180)
    {
    }

    private static DateTime GetWeekStart(DateTime time)
    {
        // Shifts DayOfWeek so Monday is 0 and Sunday is 6: Sunday (0) gives (0 - 1 + 7) % 7 = 6,
        // so it maps back six days.
        var daysFromMonday = ((int)time.DayOfWeek - (int)DayOfWeek.Monday + 7) % 7;
        return time.Date.AddDays(-daysFromMonday);
    }
}
