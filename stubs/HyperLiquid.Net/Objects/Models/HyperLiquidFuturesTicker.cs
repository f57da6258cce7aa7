// Stand-in for HyperLiquid.Net (not served here): a perpetual's day figures from the info
// "metaAndAssetCtxs" answer. Written from the GalteVan callers; the perpetual-only fields are those
// the instrument's market data keeps (oracle price, funding, open interest).

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidFuturesTicker : HyperLiquidTicker
    {
        /// <summary>
        /// "oraclePx".
        /// </summary>
        public decimal? OraclePrice { get; set; }

        /// <summary>
        /// "funding": the hourly funding rate.
        /// </summary>
        public decimal? FundingRate { get; set; }

        /// <summary>
        /// "openInterest", in coins.
        /// </summary>
        public decimal? OpenInterest { get; set; }
    }
}
