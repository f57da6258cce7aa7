namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Passes GalteVan second bars through as a custom bar type.
/// </summary>
public sealed class SecondBarsType : PassThroughCustomBarType
{
    public override string Name => "SecondBarsType";
    public override string DisplayName => "Second Bars";
    public override string Description => "Passes GalteVan second bars through as a custom bar type.";

    /// <summary>
    /// Second bars pass through unchanged as intraday bars, with five days loaded by
    /// default.
    /// </summary>
    public SecondBarsType() : base(GalteVan.Core.Enums.DataSeriesType.Second, isIntraday: true, defaultDaysToLoad: 5)
    {
    }
}
