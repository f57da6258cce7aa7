using System.Globalization;
using CsvHelper.Configuration;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;

namespace GalteVan.Core.DataProviders.DataWriters.Csv.Map.DxFeed.MapHeaders;

/// <summary>
/// Column layout of the stored-candle CSV: every Candle property under its own name, in declaration
/// order; times in round-trip ("O") form so their kind survives and is read back, missing values as
/// empty fields, enums by name.
/// </summary>
public sealed class HistoricalCandleWriteMapHeader : ClassMap<Candle>
{
    public HistoricalCandleWriteMapHeader()
    {
        AutoMap(CultureInfo.InvariantCulture);
        foreach (var time in new[] { Map(m => m.EventTime), Map(m => m.Time), Map(m => m.CloseTime) })
        {
            time.TypeConverterOption.Format("O").TypeConverterOption.DateTimeStyles(DateTimeStyles.RoundtripKind);
        }
    }
}
