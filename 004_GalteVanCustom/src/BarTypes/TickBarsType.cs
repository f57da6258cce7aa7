namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds fixed tick-count bars from GalteVan trade ticks.
/// </summary>
public sealed class TickBarsType : TickCountCustomBarType
{
    public override string Name => "TickBarsType";
    public override string DisplayName => "Tick Bars";
    /// <summary>
    /// The data series value sets how many trade ticks go into each bar.
    /// </summary>
    public override string Description => "Builds custom tick bars from GalteVan trade ticks using the data series value as ticks per bar.";
}
