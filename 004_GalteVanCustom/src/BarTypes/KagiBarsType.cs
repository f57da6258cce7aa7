namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds Kagi reversal bars from GalteVan trade ticks.
/// </summary>
public sealed class KagiBarsType : KagiCustomBarType
{
    public override string Name => "KagiBarsType";
    public override string DisplayName => "Kagi Bars";
    /// <summary>
    /// The data series value sets the reversal size in ticks.
    /// </summary>
    public override string Description => "Builds Kagi-style bars from GalteVan trade ticks using the data series value as reversal ticks.";
}
