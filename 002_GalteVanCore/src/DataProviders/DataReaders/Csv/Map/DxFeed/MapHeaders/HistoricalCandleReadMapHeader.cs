using CsvHelper.Configuration;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;
using GalteVan.Core.DataProviders.DataWriters.Csv.Map.DxFeed.MapHeaders;

namespace GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.MapHeaders;

/// <summary>
/// Reads the stored-candle CSV with the very columns HistoricalCandleWriteMapHeader writes: matched
/// by name, times parsed back from round-trip ("O") form with their kind, empty fields as missing
/// values.
/// </summary>
public sealed class HistoricalCandleReadMapHeader : ClassMap<Candle>
{
    public HistoricalCandleReadMapHeader()
    {
        MemberMaps.AddRange(new HistoricalCandleWriteMapHeader().MemberMaps);
    }
}
