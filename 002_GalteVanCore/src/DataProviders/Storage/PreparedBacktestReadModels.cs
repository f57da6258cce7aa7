/*
 * Data holders for prepared backtest replays: a manifest with a day's source length, write time,
 * record count and sealed flag; a read result with candles and cache hit/built day counts; and a
 * per-day progress report.
 */
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Storage;

internal sealed class PreparedBacktestReplayManifest
{
    public string Schema { get; set; } = string.Empty;
    public DateTime DayUtc { get; set; }
    public long SourceLength { get; set; }
    public long SourceLastWriteUtcTicks { get; set; }
    public int RecordCount { get; set; }
    public bool IsSealed { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastUsedUtc { get; set; }
}

internal sealed record PreparedBacktestReplayReadResult(
    IReadOnlyList<IHistoricalCandle> Candles,
    int CacheHitDays,
    int CacheBuiltDays)
{
    /// <summary>
    /// A single shared instance with no candles and both day counts at zero, created once when the
    /// type is first used.
    /// </summary>
    public static PreparedBacktestReplayReadResult Empty { get; } = new(Array.Empty<IHistoricalCandle>(), 0, 0);
}

internal sealed record PreparedBacktestReplayProgress(int DayNumber, int TotalDays, DateTime DayUtc, bool CacheHit, bool CacheBuilt, int RecordCount);
