// Stand-in for HyperLiquid.Net (not served here): perpetuals with their day figures, from the info
// "metaAndAssetCtxs" answer. Written from the GalteVan callers.

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidFuturesExchangeInfoAndTickers
    {
        public HyperLiquidFuturesExchangeInfo ExchangeInfo { get; set; }

        public HyperLiquidFuturesTicker[] Tickers { get; set; }
    }

    public class HyperLiquidFuturesExchangeInfo
    {
        public HyperLiquidFuturesSymbol[] Symbols { get; set; }
    }
}
