// Stand-in for HyperLiquid.Net (not served here): one candle, from the info "candleSnapshot" answer
// and the "candle" stream ({t, T, s, i, o, c, h, l, v, n}). Written from the GalteVan callers.

using System;

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidKline
    {
        /// <summary>
        /// "s": the coin.
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// "t", UTC.
        /// </summary>
        public DateTime OpenTime { get; set; }

        /// <summary>
        /// "T", UTC: the last millisecond of the candle.
        /// </summary>
        public DateTime CloseTime { get; set; }

        public decimal OpenPrice { get; set; }

        public decimal HighPrice { get; set; }

        public decimal LowPrice { get; set; }

        public decimal ClosePrice { get; set; }

        /// <summary>
        /// "v": base volume.
        /// </summary>
        public decimal Volume { get; set; }

        /// <summary>
        /// "n": number of trades.
        /// </summary>
        public int TradeCount { get; set; }
    }
}
