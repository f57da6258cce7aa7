using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Request;

/// <summary>
/// A live kline stream: the source stream's granularity (and spot interval code), and the chart
/// timeframe that is built from it locally when the two differ.
/// </summary>
public class KucoinLiveDataRequest : IRequest
{
	public string Symbol { get; set; }
	public KucoinMarketType MarketType { get; set; }
	public int GranularityMinutes { get; set; }
	public string SpotInterval { get; set; }
	public int TargetGranularityMinutes { get; set; }
	public bool TargetIsCalendarMonth { get; set; }
}
