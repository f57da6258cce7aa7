using System.ComponentModel;
using System.Globalization;

using GalteVan.Core.Enums;

namespace GalteVan.Core.Helpers;

public static class EnumHelper
{
    /// <summary>
    /// Uses the Description attribute when there is one; otherwise "STOP_LIMIT" becomes "Stop
    /// Limit" in the current culture.
    /// </summary>
    public static string? Description(this Enum value)
    {
        // get attributes  
        object[] attributes = value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

        // Return the first if there was a match.  
        if (attributes.Any())
        {
            return (attributes.First() as DescriptionAttribute)?.Description;
        }

        var textInfo = CultureInfo.CurrentCulture.TextInfo;
        return textInfo.ToTitleCase(textInfo.ToLower(value.ToString().Replace("_", " ")));
    }

    /// <summary>
    /// Get all values from a specify enum type with title case Description
    /// </summary>
    /// <param name="t"></param>
    /// <param name="excludes"></param>
    /// <returns></returns>
    public static IEnumerable<ValueDescription> GetAllValuesAndDescriptions(Type t, object[]? excludes = null)
    {
        if (!t.IsEnum)
        {
            throw new ArgumentException("t must be an enum type");
        }

        // Excludes are compared with Equals on boxed values, so they must be values of the same
        // enum type to match.
        if (excludes != null && excludes.Length > 0)
        {
            return Enum.GetValues(t).Cast<Enum>().Where(x => !excludes.Contains(x))
                .Select(e => new ValueDescription() { Value = e, Description = Description(e) })
                .ToList();
        }

        return Enum.GetValues(t).Cast<Enum>()
            .Select(e => new ValueDescription() { Value = e, Description = Description(e) })
            .ToList();
    }

    /// <summary>
    /// Short suffixes for bar periods; any other value gives an empty string.
    /// </summary>
    public static string ToAbbr(this DataSeriesType EnumValue)
    {
        return EnumValue switch
        {
            DataSeriesType.Tick => "t",
            DataSeriesType.Second => "s",
            DataSeriesType.Minute => "m",
            DataSeriesType.Hour => "h",
            DataSeriesType.Day => "d",
            DataSeriesType.Week => "w",
            DataSeriesType.Month => "mo",
            _ => ""
        };
    }

    /// <summary>
    /// T must be an enum type; otherwise Enum.GetValues throws.
    /// </summary>
    public static IEnumerable<T> GetValues<T>()
    {
        return Enum.GetValues(typeof(T)).Cast<T>();
    }
}

/// <summary>
/// Value Description sample for Enum, use as DataTable and bind to Combobox or etc.
/// </summary>
public class ValueDescription
{
    public Enum? Value { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Returns Description so a ComboBox bound to these items shows the readable text.
    /// </summary>
    public override string? ToString()
    {
        return Description;
    }
}
