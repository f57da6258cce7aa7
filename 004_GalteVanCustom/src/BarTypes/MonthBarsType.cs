namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds calendar month bars from GalteVan daily data.
/// </summary>
public sealed class MonthBarsType : CalendarPeriodCustomBarType
{
    public override string Name => "MonthBarsType";
    public override string DisplayName => "Month Bars";
    public override string Description => "Builds calendar month bars from GalteVan daily data.";

    /// <summary>
    /// Daily bars are grouped under the first day of their month.
    /// </summary>
    public MonthBarsType() : base(GalteVan.Core.Enums.DataSeriesType.Day, time => new DateTime(time.Year, time.Month, 1), 365)
    {
    }
}
