/*
 * Formats a value through IFormattable with the given format and provider. Null and
 * non-formattable values such as strings give an empty string. For example, Format(1.5, "F2",
 * CultureInfo.InvariantCulture) gives "1.50".
 */
using System;

namespace GalteVan.Core.Helpers;

public static class StringHelper
{
    public static string Format(object value, string format, IFormatProvider formatProvider = null)
    {
        if (value == null)
        {
            return string.Empty;
        }

        if (value is IFormattable formattable)
        {
            return formattable.ToString(format, formatProvider);
        }
        return string.Empty;
    }
}
