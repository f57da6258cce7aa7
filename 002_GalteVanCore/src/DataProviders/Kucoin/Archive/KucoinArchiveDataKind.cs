/*
 * Lists KuCoin archive data kinds: klines, trades and depth.
 */
namespace GalteVan.Core.DataProviders.Kucoin.Archive;

public enum KucoinArchiveDataKind
{
    Klines,
    Trades,
    Depth
}
