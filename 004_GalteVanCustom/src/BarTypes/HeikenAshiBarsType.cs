using GalteVan.Core.DataCalc.Bars.Builders;

namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds Heiken Ashi bars using the core Heiken Ashi processor.
/// </summary>
public sealed class HeikenAshiBarsType : DelegatingCustomBarType
{
    public override string Name => "HeikenAshiBarsType";
    public override string DisplayName => "Heiken Ashi Bars";
    public override string Description => "Builds Heiken Ashi bars using the GalteVan core Heiken Ashi processor.";

    /// <summary>
    /// All bar logic comes from the core Heiken Ashi builder; this type only adds names.
    /// </summary>
    public HeikenAshiBarsType() : base(new HeikenAshiBarBuilder())
    {
    }
}
