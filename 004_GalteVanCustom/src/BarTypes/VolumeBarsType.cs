using GalteVan.Core.DataCalc.Bars.Builders;

namespace GalteVan.Custom.BarTypes;

/// <summary>
/// Builds volume bars using the core volume bar builder.
/// </summary>
public sealed class VolumeBarsType : DelegatingCustomBarType
{
    public override string Name => "VolumeBarsType";
    public override string DisplayName => "Volume Bars";
    public override string Description => "Builds volume bars using the GalteVan core volume bar builder.";

    /// <summary>
    /// Volume thresholds are handled by the core volume bar builder.
    /// </summary>
    public VolumeBarsType() : base(new VolumeBarBuilder())
    {
    }
}
