/*
 * Lists archive markets; Futures is 0 here, while KucoinMarketType puts Spot first.
 */
namespace GalteVan.Core.DataProviders.Kucoin.Archive;

public enum KucoinArchiveMarket
{
    Futures,
    Spot
}
