using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace GalteVan.Core.DataProviders.DataReaders.Csv;

/// <summary>
/// Reads a whole CSV file into rows of T, with the columns mapped by the class map TMap.
/// </summary>
public static class CsvDataReader<T, TMap> where TMap : ClassMap<T>
{
    public static T[] Read(string path, bool hasHeader = true, string separator = ",")
    {
        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = hasHeader,
            Delimiter = separator,
            // Header names are matched regardless of case and surrounding blanks.
            PrepareHeaderForMatch = args => args.Header.Trim().ToLowerInvariant()
        };

        using var reader = new StreamReader(path);
        using var csv = new CsvReader(reader, configuration);
        csv.Context.RegisterClassMap<TMap>();
        return csv.GetRecords<T>().ToArray();
    }
}
