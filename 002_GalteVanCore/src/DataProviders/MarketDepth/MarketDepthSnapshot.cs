/*
 * Mutable snapshot of one symbol's order book, last trade, and mark and index prices, with receipt
 * times and the provider's sequence number and scope. Both book sides start as empty arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.DataProviders.MarketDepth;

public sealed class MarketDepthSnapshot
{
	public string Symbol { get; set; }
	public string Provider { get; set; }
	public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
	public DateTime ReceivedAtUtc { get; set; } = DateTime.UtcNow;
	public DateTime ProviderTimestampUtc { get; set; }
	public long? ProviderSequence { get; set; }
	public string ProviderSequenceScope { get; set; }

	public IReadOnlyList<MarketDepthLevel> Bids { get; set; } = Array.Empty<MarketDepthLevel>();
	public IReadOnlyList<MarketDepthLevel> Asks { get; set; } = Array.Empty<MarketDepthLevel>();

	public double LastTradePrice { get; set; }
	public double LastTradeSize { get; set; }
	public DateTime LastTradeTime { get; set; }

	public double MarkPrice { get; set; }
	public double IndexPrice { get; set; }
	public DateTime ReferencePriceTimestampUtc { get; set; }
	public DateTime ReferencePriceReceivedAtUtc { get; set; }
	public bool IsTopOfBookOnly { get; set; }
	public bool HasDepth => Bids.Count > 0 || Asks.Count > 0;
	/// <summary>
	/// A last trade price above zero counts as market data even when the book is empty.
	/// </summary>
	public bool HasMarketData => HasDepth || LastTradePrice > 0;
	/// <summary>
	/// Best prices read the first level, so each side must be ordered best price first; an empty
	/// side gives 0.
	/// </summary>
	public double BestBid => Bids.FirstOrDefault()?.Price ?? 0;
	public double BestAsk => Asks.FirstOrDefault()?.Price ?? 0;
}
