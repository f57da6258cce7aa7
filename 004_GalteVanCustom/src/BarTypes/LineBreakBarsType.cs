namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds line-break bars from GalteVan base bars.
/// </summary>
public sealed class LineBreakBarsType : LineBreakCustomBarType
{
    public override string Name => "LineBreakBarsType";
    public override string DisplayName => "Line Break Bars";
    /// <summary>
    /// The data series value sets how many prior lines are looked back over.
    /// </summary>
    public override string Description => "Builds line break bars from GalteVan base bars using the data series value as the lookback line count.";
}
