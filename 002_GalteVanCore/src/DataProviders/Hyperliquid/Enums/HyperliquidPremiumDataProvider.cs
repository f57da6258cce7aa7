/*
 * Lists premium Hyperliquid data sources, with None as 0 and a Custom option.
 */
namespace GalteVan.Core.DataProviders.Hyperliquid.Enums;

public enum HyperliquidPremiumDataProvider
{
    None,
    Broker,
    Dwellir,
    HypeRpc,
    Chainstack,
    Custom
}
