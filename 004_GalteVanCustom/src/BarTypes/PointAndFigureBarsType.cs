namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds classic point-and-figure bars from GalteVan trade ticks.
/// </summary>
public sealed class PointAndFigureBarsType : PointAndFigureCustomBarType
{
    public override string Name => "PointAndFigureBarsType";
    public override string DisplayName => "Point and Figure Bars";
    /// <summary>
    /// The data series value is the box size in ticks.
    /// </summary>
    public override string Description => "Builds point and figure columns from GalteVan trade ticks using the data series value as box ticks.";
}
