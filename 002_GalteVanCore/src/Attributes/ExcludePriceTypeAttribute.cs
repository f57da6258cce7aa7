using GalteVan.Core.Enums;

namespace GalteVan.Core.Attributes;

/// <summary>
/// Lists the PriceType values that ExcludePriceTypeConverter leaves out of a property's choices.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ExcludePriceTypeAttribute : Attribute
{
    public ExcludePriceTypeAttribute(params PriceType[] exclude)
    {
        Exclude = exclude ?? Array.Empty<PriceType>();
    }

    public PriceType[] Exclude { get; }
}
