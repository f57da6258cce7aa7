namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Passes GalteVan minute bars through as a custom bar type.
/// </summary>
public sealed class MinuteBarsType : PassThroughCustomBarType
{
    public override string Name => "MinuteBarsType";
    public override string DisplayName => "Minute Bars";
    public override string Description => "Passes GalteVan minute bars through as a custom bar type.";

    /// <summary>
    /// Minute bars pass through unchanged as intraday bars, with five days loaded by
    /// default.
    /// </summary>
    public MinuteBarsType() : base(GalteVan.Core.Enums.DataSeriesType.Minute, isIntraday: true, defaultDaysToLoad: 5)
    {
    }
}
