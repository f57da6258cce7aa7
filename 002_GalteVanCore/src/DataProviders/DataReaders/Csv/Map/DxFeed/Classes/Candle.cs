using GalteVan.Chart.Interfaces;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;

/// <summary>
/// One candle row: a dxFeed candle-data CSV row, a stored historical candle (CSV or Parquet), or a
/// candle built from cached ticks or bars. A new candle counts as closed.
/// </summary>
public class Candle : IHistoricalCandle, IHistoricalCandleProvenance
{
    public string Symbol { get; set; }
    public DateTime EventTime { get; set; }
    public DateTime Time { get; set; }
    public DateTime CloseTime { get; set; }
    public string Sequence { get; set; }
    public int? Count { get; set; }
    public double? Open { get; set; }
    public double? High { get; set; }
    public double? Low { get; set; }
    public double? Close { get; set; }
    public double? Volume { get; set; }
    public double? VWAP { get; set; }
    public int? BidVolume { get; set; }
    public int? AskVolume { get; set; }
    public double? ImpVolatility { get; set; }
    public long? OpenInterest { get; set; }
    public bool IsClosed { get; set; } = true;
    public CandleOrigin Origin { get; set; }
    public CandleQualityFlags QualityFlags { get; set; }
}
