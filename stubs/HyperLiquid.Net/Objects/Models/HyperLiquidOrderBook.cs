// Stand-in for HyperLiquid.Net (not served here): an aggregated book, from the info "l2Book" answer
// and the "l2Book" stream ({coin, time, levels: [bids, asks]}). Written from the GalteVan callers.

using System;

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidOrderBook
    {
        public string Symbol { get; set; }

        /// <summary>
        /// "time", UTC.
        /// </summary>
        public DateTime Timestamp { get; set; }

        public HyperLiquidOrderBookLevels Levels { get; set; }
    }

    public class HyperLiquidOrderBookLevels
    {
        /// <summary>
        /// Best (highest) first.
        /// </summary>
        public HyperLiquidOrderBookEntry[] Bids { get; set; }

        /// <summary>
        /// Best (lowest) first.
        /// </summary>
        public HyperLiquidOrderBookEntry[] Asks { get; set; }
    }

    /// <summary>
    /// One price level: {px, sz, n}.
    /// </summary>
    public class HyperLiquidOrderBookEntry
    {
        public decimal Price { get; set; }

        public decimal Quantity { get; set; }

        /// <summary>
        /// "n": how many orders rest at this price.
        /// </summary>
        public int Orders { get; set; }
    }
}
