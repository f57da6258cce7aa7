// Stand-in for dxFeed's native .NET API (com.dxfeed.*), not served here: written from GalteVan's callers, not the real library.
using System;
using com.dxfeed.api.candle;

namespace com.dxfeed.api.events
{
    /// <summary>
    /// One candle of a candle symbol. EventSymbol is the symbol the subscription added.
    /// </summary>
    public interface IDxCandle
    {
        CandleSymbol EventSymbol { get; }

        /// <summary>
        /// Start of the candle, UTC.
        /// </summary>
        DateTime Time { get; }

        /// <summary>
        /// Number of trades in the candle.
        /// </summary>
        long Count { get; }

        double Open { get; }
        double High { get; }
        double Low { get; }
        double Close { get; }
        double Volume { get; }
        double BidVolume { get; }
        double AskVolume { get; }
    }
}
