using GalteVan.Core.DataCalc.Bars.Builders;

namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds range bars using the core range bar builder.
/// </summary>
public sealed class RangeBarsType : DelegatingCustomBarType
{
    public override string Name => "RangeBarsType";
    public override string DisplayName => "Range Bars";
    public override string Description => "Builds range bars using the GalteVan core range bar builder.";

    /// <summary>
    /// Range logic comes entirely from the core range bar builder.
    /// </summary>
    public RangeBarsType() : base(new RangeBarBuilder())
    {
    }
}
