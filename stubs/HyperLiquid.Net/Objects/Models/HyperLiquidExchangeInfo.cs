// Stand-in for HyperLiquid.Net (not served here): spot markets with their day figures, from the info
// "spotMetaAndAssetCtxs" answer. Written from the GalteVan callers.

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidExchangeInfoAndTickers
    {
        public HyperLiquidExchangeInfo ExchangeInfo { get; set; }

        public HyperLiquidTicker[] Tickers { get; set; }
    }

    public class HyperLiquidExchangeInfo
    {
        public HyperLiquidSymbol[] Symbols { get; set; }
    }
}
