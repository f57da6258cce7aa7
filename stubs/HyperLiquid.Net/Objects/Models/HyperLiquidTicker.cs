// Stand-in for HyperLiquid.Net (not served here): a market's day figures, from the asset contexts of
// the info "spotMetaAndAssetCtxs" / "metaAndAssetCtxs" answers. Written from the GalteVan callers.

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidTicker
    {
        /// <summary>
        /// The market's name, as the symbol list gives it ("PURR/USDC", "@107", "BTC").
        /// </summary>
        public string Symbol { get; set; }

        /// <summary>
        /// "markPx".
        /// </summary>
        public decimal? MarkPrice { get; set; }

        /// <summary>
        /// "midPx"; null when the book has no mid.
        /// </summary>
        public decimal? MidPrice { get; set; }

        /// <summary>
        /// "dayNtlVlm": the day's notional (quote) volume.
        /// </summary>
        public decimal? Volume { get; set; }

        /// <summary>
        /// "prevDayPx".
        /// </summary>
        public decimal? PreviousDayPrice { get; set; }
    }
}
