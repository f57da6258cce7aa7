using System;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Response;

/// <summary>
/// Best bid and ask with the last trade price from a ticker push. Timestamp is the provider's
/// time (UTC), ReceivedAtUtc when it arrived here.
/// </summary>
public class KucoinTickerQuote
{
	public string Symbol { get; set; }
	public double LastPrice { get; set; }
	public double BestBidPrice { get; set; }
	public double BestBidSize { get; set; }
	public double BestAskPrice { get; set; }
	public double BestAskSize { get; set; }
	public DateTime Timestamp { get; set; }
	public DateTime ReceivedAtUtc { get; set; }
	public long? ProviderSequence { get; set; }
}
