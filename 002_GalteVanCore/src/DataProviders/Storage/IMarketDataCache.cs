/*
 * Declares a market data cache keyed by MarketDataCacheKey. Ticks and bars are appended one row at
 * a time and read back by UTC time range. The cache also reports per-key coverage, prunes ticks
 * older than a retention span, clears a key and flushes.
 */
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Storage;

public interface IMarketDataCache
{
    void AppendTick(MarketDataCacheKey key, MarketTickRow tick);
    void AppendBar(MarketDataCacheKey key, MarketBarRow bar);
    IReadOnlyList<MarketTickRow> ReadTicks(MarketDataCacheKey key, DateTime startUtc, DateTime endUtc);
    IReadOnlyList<MarketBarRow> ReadBars(MarketDataCacheKey key, DateTime startUtc, DateTime endUtc);
    /// <summary>
    /// Returns IHistoricalCandle values rather than the row types read by the two methods above.
    /// </summary>
    IReadOnlyList<IHistoricalCandle> ReadCandles(MarketDataCacheKey key, DateTime startUtc, DateTime endUtc);
    MarketDataCacheCoverage GetCoverage(MarketDataCacheKey key);
    void PruneExpiredTicks(TimeSpan retention);
    void Clear(MarketDataCacheKey key);
    void Flush();
}
