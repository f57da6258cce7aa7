/*
 * Lists Hyperliquid market data tiers: Public is 0, then Pro, Enterprise.
 */
namespace GalteVan.Core.DataProviders.Hyperliquid.Enums;

public enum HyperliquidMarketDataTier
{
    Public,
    Pro,
    Enterprise
}
