using System.Globalization;
using CsvHelper.Configuration;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;

namespace GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.MapHeaders;

/// <summary>
/// Columns of a dxFeed candle-data CSV, matched by header name; the first column (the record name,
/// e.g. "#=Candle" in the header and "Candle" in the rows) is not read. Times are written as
/// yyyyMMdd-HHmmss[.fff] with a UTC offset (e.g. 20250115-093000-0500) and read as UTC; "NaN" or
/// an empty field reads as a missing value.
/// </summary>
public sealed class CandleMapHeader : ClassMap<Candle>
{
    private static readonly string[] TimeFormats = ["yyyyMMdd-HHmmsszzz", "yyyyMMdd-HHmmss.fffzzz"];

    public CandleMapHeader()
    {
        Map(m => m.Symbol).Name("EventSymbol");
        Map(m => m.EventTime).Name("EventTime")
            .TypeConverterOption.Format(TimeFormats)
            .TypeConverterOption.DateTimeStyles(DateTimeStyles.AdjustToUniversal);
        Map(m => m.Time).Name("Time")
            .TypeConverterOption.Format(TimeFormats)
            .TypeConverterOption.DateTimeStyles(DateTimeStyles.AdjustToUniversal);
        Map(m => m.Sequence).Name("Sequence").Optional();
        Map(m => m.Count).Name("Count").Optional().TypeConverterOption.NullValues("NaN", "");
        Map(m => m.Open).Name("Open").TypeConverterOption.NullValues("NaN", "");
        Map(m => m.High).Name("High").TypeConverterOption.NullValues("NaN", "");
        Map(m => m.Low).Name("Low").TypeConverterOption.NullValues("NaN", "");
        Map(m => m.Close).Name("Close").TypeConverterOption.NullValues("NaN", "");
        Map(m => m.Volume).Name("Volume").TypeConverterOption.NullValues("NaN", "");
        Map(m => m.VWAP).Name("VWAP").Optional().TypeConverterOption.NullValues("NaN", "");
        Map(m => m.BidVolume).Name("BidVolume").Optional().TypeConverterOption.NullValues("NaN", "");
        Map(m => m.AskVolume).Name("AskVolume").Optional().TypeConverterOption.NullValues("NaN", "");
        Map(m => m.ImpVolatility).Name("ImpVolatility").Optional().TypeConverterOption.NullValues("NaN", "");
        Map(m => m.OpenInterest).Name("OpenInterest").Optional().TypeConverterOption.NullValues("NaN", "");
    }
}
