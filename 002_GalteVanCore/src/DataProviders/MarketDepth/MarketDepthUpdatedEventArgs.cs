/*
 * Immutable event payload that pairs a depth snapshot with the connection id, instrument key,
 * exchange and symbol it belongs to.
 */
using System;

namespace GalteVan.Core.DataProviders.MarketDepth;

public sealed class MarketDepthUpdatedEventArgs : EventArgs
{
	public MarketDepthUpdatedEventArgs(int connectionId, string instrumentKey, string exchange, string symbol, MarketDepthSnapshot snapshot)
	{
		ConnectionId = connectionId;
		InstrumentKey = instrumentKey;
		Exchange = exchange;
		Symbol = symbol;
		Snapshot = snapshot;
	}

	public int ConnectionId { get; }
	public string InstrumentKey { get; }
	public string Exchange { get; }
	public string Symbol { get; }
	public MarketDepthSnapshot Snapshot { get; }
}
