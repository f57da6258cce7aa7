using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace GalteVan.Core.DataProviders.DataReaders.Csv;

/// <summary>
/// Writes rows of T to a CSV file, replacing it, with the columns laid out by the class map TMap.
/// </summary>
public static class CsvDataWriter<T, TMap> where TMap : ClassMap<T>
{
    public static void Write(string path, IEnumerable<T> rows, bool hasHeader = true, string separator = ",")
    {
        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = hasHeader,
            Delimiter = separator
        };

        using var writer = new StreamWriter(path, false);
        using var csv = new CsvWriter(writer, configuration);
        csv.Context.RegisterClassMap<TMap>();
        csv.WriteRecords(rows);
    }
}
