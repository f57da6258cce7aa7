// Stand-in only (no such type in dxFeed's API): a candle a test publishes to the simulated feed (see
// SimulatedDxFeed), delivered to listeners as an IDxCandle.
using System;
using com.dxfeed.api.candle;
using com.dxfeed.api.events;

namespace com.dxfeed.native
{
    /// <summary>
    /// Stand-in only. One candle for SimulatedDxFeed.Publish. EventSymbol is set on delivery to the
    /// candle symbol the subscription added.
    /// </summary>
    public class SimulatedCandle : IDxCandle
    {
        public CandleSymbol EventSymbol { get; private set; }
        public DateTime Time { get; set; }
        public long Count { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public double Volume { get; set; }
        public double BidVolume { get; set; }
        public double AskVolume { get; set; }

        /// <summary>
        /// A copy carrying the given event symbol.
        /// </summary>
        internal SimulatedCandle For(CandleSymbol symbol)
        {
            var copy = (SimulatedCandle)MemberwiseClone();
            copy.EventSymbol = symbol;
            return copy;
        }
    }
}
