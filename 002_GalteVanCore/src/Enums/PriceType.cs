/*
 * Candle price fields with Unset as 0, and ExcludePriceTypeConverter attached as the enum's type
 * converter.
 */
using System.ComponentModel;
using GalteVan.Core.CustomProperties.Converters;

namespace GalteVan.Core.Enums;

[TypeConverter(typeof(ExcludePriceTypeConverter))]
public enum PriceType
{
    Unset = 0,
    Open = 1,
    High = 2,
    Low = 3,
    Close = 4,
}
