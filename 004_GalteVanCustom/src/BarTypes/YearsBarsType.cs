namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds calendar year bars from GalteVan monthly data.
/// </summary>
public sealed class YearsBarsType : CalendarPeriodCustomBarType
{
    public override string Name => "YearsBarsType";
    public override string DisplayName => "Year Bars";
    public override string Description => "Builds calendar year bars from GalteVan monthly data.";

    /// <summary>
    /// Monthly bars are grouped under January 1 of their year.
    /// </summary>
    public YearsBarsType() : base(GalteVan.Core.Enums.DataSeriesType.Month, time => new DateTime(time.Year, 1, 1), 3650)
    {
    }
}
