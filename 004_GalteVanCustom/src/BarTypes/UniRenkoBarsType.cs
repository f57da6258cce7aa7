using GalteVan.Core.DataCalc.Bars.Builders;

namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds UniRenko bars using the core UniRenko builder.
/// </summary>
public sealed class UniRenkoBarsType : DelegatingCustomBarType
{
    public override string Name => "UniRenkoBarsType";
    public override string DisplayName => "UniRenko Bars";
    public override string Description => "Builds UniRenko bars using the GalteVan core UniRenko builder.";

    /// <summary>
    /// Bar logic comes entirely from the core UniRenko builder.
    /// </summary>
    public UniRenkoBarsType() : base(new UniRenkoBarBuilder())
    {
    }
}
