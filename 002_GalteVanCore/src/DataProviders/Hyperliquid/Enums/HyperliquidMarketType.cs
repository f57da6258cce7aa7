/*
 * Lists Hyperliquid market kinds: Perpetual is 0 and Spot is 1.
 */
namespace GalteVan.Core.DataProviders.Hyperliquid.Enums;

public enum HyperliquidMarketType
{
    Perpetual,
    Spot
}
