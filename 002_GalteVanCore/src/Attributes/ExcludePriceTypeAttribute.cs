using System;
using GalteVan.Core.Enums;

namespace GalteVan.Core.Attributes;

/// <summary>
/// Price types that a property's drop-down leaves out.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ExcludePriceTypeAttribute : Attribute
{
    public ExcludePriceTypeAttribute(params PriceType[] exclude)
    {
        Exclude = exclude;
    }

    public PriceType[] Exclude { get; }
}
