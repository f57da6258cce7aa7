using GalteVan.Core.DataCalc.Bars.Builders;

namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds classic Renko bars using the core Renko builder.
/// </summary>
public sealed class RenkoBarsType : DelegatingCustomBarType
{
    public override string Name => "RenkoBarsType";
    public override string DisplayName => "Renko Bars";
    public override string Description => "Builds classic Renko bars using the GalteVan core Renko builder.";

    /// <summary>
    /// Brick logic comes entirely from the core classic Renko builder.
    /// </summary>
    public RenkoBarsType() : base(new ClassicRenkoBarBuilder())
    {
    }
}
