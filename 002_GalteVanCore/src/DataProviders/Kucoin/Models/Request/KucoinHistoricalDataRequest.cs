using System;
using System.Threading;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Request;

/// <summary>
/// A historical kline range. Futures requests page by GranularityMinutes, spot requests by the
/// SpotInterval code. A length KuCoin has no interval (or live feed) for is asked as the finer
/// klines it streams and made into bars of its length (BarLength; months: BarMonths).
/// </summary>
public class KucoinHistoricalDataRequest : ICancellableRequest
{
	public string Symbol { get; set; }
	public KucoinMarketType MarketType { get; set; }
	public int GranularityMinutes { get; set; }
	public string SpotInterval { get; set; }
	public DateTime StartDate { get; set; }
	public DateTime EndDate { get; set; }
	public bool IsCalendarMonth { get; set; }
	public TimeSpan? BarLength { get; set; }
	public int? BarMonths { get; set; }
	public CancellationToken CancellationToken { get; set; }
}
