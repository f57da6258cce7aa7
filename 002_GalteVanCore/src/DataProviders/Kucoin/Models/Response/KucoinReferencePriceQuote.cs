using System;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Response;

/// <summary>
/// A futures mark and index price push.
/// </summary>
public class KucoinReferencePriceQuote
{
	public string Symbol { get; set; }
	public double MarkPrice { get; set; }
	public double IndexPrice { get; set; }
	public DateTime TimestampUtc { get; set; }
	public DateTime ReceivedAtUtc { get; set; }
}
