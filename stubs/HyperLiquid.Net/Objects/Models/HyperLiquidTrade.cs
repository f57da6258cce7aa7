// Stand-in for HyperLiquid.Net (not served here): one public trade from the "trades" stream
// ({coin, side, px, sz, time, ...}). Written from the GalteVan callers.

using System;
using HyperLiquid.Net.Enums;

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidTrade
    {
        public string Symbol { get; set; }

        /// <summary>
        /// The aggressor: "B" is Buy, "A" is Sell.
        /// </summary>
        public OrderSide Side { get; set; }

        public decimal Price { get; set; }

        public decimal Quantity { get; set; }

        /// <summary>
        /// "time", UTC.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
