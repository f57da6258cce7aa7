namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds calendar day bars from GalteVan minute data.
/// </summary>
public sealed class DayBarsType : CalendarPeriodCustomBarType
{
    public override string Name => "DayBarsType";
    public override string DisplayName => "Day Bars";
    public override string Description => "Builds calendar day bars from GalteVan minute data.";

    /// <summary>
    /// Each bar spans one calendar day keyed by the date; 30 is passed as the third base argument.
    /// </summary>
    public DayBarsType() : base(GalteVan.Core.Enums.DataSeriesType.Minute, time => time.Date, 30)
    {
    }
}
