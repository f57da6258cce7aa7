/*
 * Plain holder for the outcome of a Hyperliquid deposit; every value, including the amount and
 * chain id, is a string.
 */
namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public sealed class HyperliquidDepositResult
    {
        public string Address { get; set; }
        public string Amount { get; set; }
        public string TxHash { get; set; }
        public string ChainId { get; set; }
        public string BridgeAddress { get; set; }
        public string UsdcAddress { get; set; }
    }
}
