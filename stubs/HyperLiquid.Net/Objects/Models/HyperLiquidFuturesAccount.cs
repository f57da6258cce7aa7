// Stand-in for HyperLiquid.Net (not served here): a user's perpetuals account, from the info
// "clearinghouseState" answer. Written from the GalteVan callers; it keeps the fields GalteVan reads
// from that answer on its raw path (withdrawable, account values, each position's coin, size, entry,
// leverage, liquidation price, margin used and unrealized PnL).

using System;

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidFuturesAccount
    {
        public decimal? Withdrawable { get; set; }

        public HyperLiquidMarginSummary MarginSummary { get; set; }

        public HyperLiquidMarginSummary CrossMarginSummary { get; set; }

        /// <summary>
        /// "assetPositions", each one's "position".
        /// </summary>
        public HyperLiquidPosition[] Positions { get; set; }

        /// <summary>
        /// "time", UTC.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }

    public class HyperLiquidMarginSummary
    {
        public decimal? AccountValue { get; set; }

        public decimal? TotalMarginUsed { get; set; }
    }

    public class HyperLiquidPosition
    {
        /// <summary>
        /// "coin".
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// "szi": positive long, negative short.
        /// </summary>
        public decimal Quantity { get; set; }

        public decimal? EntryPrice { get; set; }

        /// <summary>
        /// "leverage.value".
        /// </summary>
        public decimal? Leverage { get; set; }

        /// <summary>
        /// "leverage.type": "cross" or "isolated".
        /// </summary>
        public string LeverageType { get; set; }

        public decimal? LiquidationPrice { get; set; }

        public decimal? MarginUsed { get; set; }

        public decimal? UnrealizedPnl { get; set; }
    }
}
