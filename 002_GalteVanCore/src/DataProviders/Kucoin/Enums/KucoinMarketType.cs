/*
 * Lists KuCoin market kinds: Spot is 0 and Futures is 1.
 */
namespace GalteVan.Core.DataProviders.Kucoin.Enums;

public enum KucoinMarketType
{
    Spot,
    Futures
}
