/*
 * Converts timestamps to local time for display, treating Unspecified kinds as UTC and returning a
 * default DateTime unchanged rather than shifting it.
 */
using System;

namespace GalteVan.Core.ResearchLab;

internal static class ResearchTimeDisplay
{
    public static DateTime ToLocal(DateTime value)
    {
        if (value == default)
            return value;

        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };

        return utc.ToLocalTime();
    }
}
