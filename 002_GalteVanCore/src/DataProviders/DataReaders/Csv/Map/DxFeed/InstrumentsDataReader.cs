using System.Globalization;
using System.Reflection;
using CsvHelper;
using CsvHelper.Configuration;
using GalteVan.Core.DataProviders.DxFeed.Models;

namespace GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed;

/// <summary>
/// Reads a dxFeed instrument-profile file: each instrument type brings its own header line
/// ("#FUTURE::=TYPE,SYMBOL,DESCRIPTION,...") and its rows follow ("FUTURE,/ESH25,..."); lines
/// starting with "##" are comments. Columns are matched to DxFeedInstrument properties by name with
/// the underscores dropped, ignoring case (LOCAL_SYMBOL is LocalSymbol; ADDITIONAL_UNDERLYINGS is
/// AdditionalUnderlying); other columns, and rows of a type with no header yet, are skipped. Empty
/// or unreadable numbers and dates stay null.
/// </summary>
public static class InstrumentsDataReader
{
    public static List<DxFeedInstrument> Read(string path)
    {
        var instruments = new List<DxFeedInstrument>();
        var columnsByType = new Dictionary<string, PropertyInfo?[]>(StringComparer.OrdinalIgnoreCase);
        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture) { HasHeaderRecord = false };

        using var reader = new StreamReader(path);
        using var parser = new CsvParser(reader, configuration);
        while (parser.Read())
        {
            var fields = parser.Record;
            if (fields == null || fields.Length == 0 || fields[0].StartsWith("##", StringComparison.Ordinal))
            {
                continue;
            }

            if (fields[0].StartsWith('#'))
            {
                var definition = fields[0].IndexOf("::=", StringComparison.Ordinal);
                if (definition > 1)
                {
                    var type = fields[0][1..definition];
                    fields[0] = fields[0][(definition + 3)..];
                    columnsByType[type] = fields.Select(FindProperty).ToArray();
                }

                continue;
            }

            if (!columnsByType.TryGetValue(fields[0], out var columns))
            {
                continue;
            }

            var instrument = new DxFeedInstrument();
            for (var i = 0; i < Math.Min(fields.Length, columns.Length); i++)
            {
                if (columns[i] != null && fields[i].Length > 0)
                {
                    columns[i]!.SetValue(instrument, ToValue(fields[i], columns[i]!.PropertyType));
                }
            }

            instruments.Add(instrument);
        }

        return instruments;
    }

    private static PropertyInfo? FindProperty(string column)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        var name = column.Trim().Replace("_", string.Empty);
        return typeof(DxFeedInstrument).GetProperty(name, flags)
               ?? (name.EndsWith('S') || name.EndsWith('s') ? typeof(DxFeedInstrument).GetProperty(name[..^1], flags) : null);
    }

    private static object? ToValue(string text, Type type)
    {
        if (type == typeof(double?))
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
        }

        if (type == typeof(DateTime?))
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        }

        return text;
    }
}
