using System;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Response;

/// <summary>
/// A KuCoin candle from the REST kline endpoints or the historical-data archive. Times are UTC;
/// Sequence marks archive candles, Origin says where the candle came from.
/// </summary>
public class HistoricalCandle : IHistoricalCandle, IHistoricalCandleProvenance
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
	public bool IsClosed { get; set; }
	public CandleOrigin Origin { get; set; }
	public CandleQualityFlags QualityFlags { get; set; }
}
