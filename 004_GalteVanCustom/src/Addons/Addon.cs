using GalteVan.Core.DataCalc.Addons;

namespace GalteVan.Custom.Addons;

/// <summary>
/// Base type for the addons in this package.
/// </summary>
public abstract class Addon : AddonBase
{
    /// <summary>
    /// Protected, so only derived addons can create instances.
    /// </summary>
    protected Addon()
    {
    }
}
