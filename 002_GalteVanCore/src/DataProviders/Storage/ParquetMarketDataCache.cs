/*
 * Stores market ticks and bars as per-day Parquet files under a base folder. New rows wait in
 * memory queues keyed by their target file path until Flush writes them, either on demand or from
 * a one-shot timer that re-arms itself. Each tick with a positive last price also feeds an
 * in-memory one-minute accumulator, which Flush turns into a bar row, so tick streams produce
 * one-minute bar files as well. Reads flush first, then load each UTC day file in the range,
 * filter and sort it, and candle reads combine stored bars with candles built from ticks. A
 * separate replay cache keeps per-day tick candles for backtests, checks them against the source
 * tick file through a JSON manifest, and prunes them by age and total size. Cross-process file
 * access is serialised by a named mutex derived from each file path, and new files are written to
 * a temporary name and then moved over the target.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using Parquet;
using Parquet.Serialization;

namespace GalteVan.Core.DataProviders.Storage;

/// <summary>
/// Implements IMarketDataCache and is normally shared through Instance. The internal constructor
/// lets a caller choose the base folder and leaves the background timer off.
/// </summary>
public sealed class ParquetMarketDataCache : IMarketDataCache
{
    /// <summary>
    /// Last folder name of the singleton's base path under the user's Documents folder; the
    /// internal constructor does not use it.
    /// </summary>
    private const string CacheRoot = "MarketDataCache";
    /// <summary>
    /// Tag written into each new tick file's schema metadata entry; bar files get the tag on the
    /// next line instead.
    /// </summary>
    private const string TickSchema = "market-tick-v1";
    private const string BarSchema = "market-bar-v1";
    /// <summary>
    /// Compared with each manifest's Schema field; a manifest holding any other value counts as
    /// invalid, so changing this string makes every prepared day rebuild on its next read.
    /// </summary>
    private const string PreparedReplaySchema = "backtest-tick-replay-v1";
    /// <summary>
    /// Folder under the base path that holds the prepared replay tree, apart from the per-symbol
    /// tick and bar trees.
    /// </summary>
    private const string PreparedReplayRoot = "BacktestReplayCache";
    /// <summary>
    /// Prepared days whose file-name date is older than this many days before today's UTC date are
    /// deleted by the prune.
    /// </summary>
    private const int PreparedReplayRetentionDays = 365;
    /// <summary>
    /// Cap on the summed length of prepared replay files: 21,474,836,480 is 20 × 1024³, so pruning
    /// removes least recently used files until the total is at most 20 GiB.
    /// </summary>
    private const long PreparedReplayQuotaBytes = 21_474_836_480L;
    /// <summary>
    /// Delay before each background flush. The timer fires once, and FlushQuietly re-arms it with
    /// this value after every run, so two timer runs never overlap.
    /// </summary>
    private static readonly TimeSpan BackgroundFlushInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Minimum gap between rewrites of a manifest's LastUsedUtc on cache hits. With 6 hours, a day
    /// read at 09:00 and again at 14:00 rewrites the manifest only on the first read.
    /// </summary>
    private static readonly TimeSpan PreparedReplayUsageWriteInterval = TimeSpan.FromHours(6);
    /// <summary>
    /// Built on first access to Instance; Lazy's default thread-safe mode runs the factory once
    /// even under concurrent first calls.
    /// </summary>
    private static readonly Lazy<ParquetMarketDataCache> LazyInstance =
        new(() => new ParquetMarketDataCache());

    /// <summary>
    /// Settings for newly created files: Zstandard at its smallest-size level, with up to 500,000
    /// rows per row group.
    /// </summary>
    private static readonly ParquetOptions WriteOptions = new()
    {
        CompressionMethod = CompressionMethod.Zstd,
        CompressionLevel = CompressionLevel.SmallestSize,
        RowGroupSize = 500_000
    };

    /// <summary>
    /// Same compression with Append set. It is used only to add a new row group to an existing tick
    /// file instead of rewriting the whole file.
    /// </summary>
    private static readonly ParquetOptions AppendWriteOptions = new()
    {
        Append = true,
        CompressionMethod = CompressionMethod.Zstd,
        CompressionLevel = CompressionLevel.SmallestSize,
        RowGroupSize = 500_000
    };

    /// <summary>
    /// Matches Parquet column names to row properties without regard to letter case.
    /// </summary>
    private static readonly ParquetOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Manifests are written as compact JSON and read with case-insensitive property names.
    /// </summary>
    private static readonly JsonSerializerOptions PreparedReplayJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    /// <summary>
    /// Root folder for every cache file. The constructor rejects a blank value and creates the
    /// folder.
    /// </summary>
    private readonly string _basePath;
    /// <summary>
    /// Ticks waiting to be written, keyed by destination day file path. The ignore-case comparer
    /// makes paths that differ only in letter case share one queue.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<MarketTickRow>> _pendingTicks =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bars waiting for FlushBars, keyed the same way. FlushDerivedMinuteBars also enqueues its
    /// finished minute bars here.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<MarketBarRow>> _pendingBars =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Open one-minute accumulators, one per derived key and bucket. Each flush closes and removes
    /// every entry present when it starts.
    /// </summary>
    private readonly ConcurrentDictionary<DerivedMinuteKey, DerivedMinuteAccumulator> _pendingDerivedMinuteBars =
        new();
    /// <summary>
    /// Caches each source key's one-minute derived key, so the with-expression runs once per
    /// distinct key instead of once per tick.
    /// </summary>
    private readonly ConcurrentDictionary<MarketDataCacheKey, MarketDataCacheKey> _derivedMinuteKeys = new();
    /// <summary>
    /// One-shot timer that calls FlushQuietly. Its period is infinite, and FlushQuietly schedules
    /// the next run itself.
    /// </summary>
    private readonly Timer _flushTimer;
    /// <summary>
    /// Lets only one flush in this process run the three steps at a time. Named mutexes per file
    /// guard access across processes.
    /// </summary>
    private readonly object _flushSync = new();
    /// <summary>
    /// Stays 0 until the first append triggers the 30-day tick prune, then stays 1 for the life of
    /// the instance.
    /// </summary>
    private int _retentionPruned;
    /// <summary>
    /// Stays 0 until the first prepared replay read triggers the replay prune, then stays 1.
    /// </summary>
    private int _preparedReplayPruned;

    /// <summary>
    /// Singleton constructor. It points the cache at a fixed folder tree under the user's Documents
    /// folder and turns the background flush on.
    /// </summary>
    private ParquetMarketDataCache()
        : this(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "GalteVan",
                "DB",
                CacheRoot),
            startBackgroundFlush: true)
    {
    }

    /// <summary>
    /// Throws ArgumentException on a blank path and creates the folder. It starts the timer only
    /// when asked; with the default false, pending rows reach disk only through Flush or through
    /// the reads, coverage, clear and replay calls that flush first.
    /// </summary>
    internal ParquetMarketDataCache(
        string basePath,
        bool startBackgroundFlush = false)
    {
        _basePath = string.IsNullOrWhiteSpace(basePath)
            ? throw new ArgumentException("A cache base path is required.", nameof(basePath))
            : basePath;

        Directory.CreateDirectory(_basePath);
        // The due time is either the flush interval or infinite, and the period is always
        // infinite, so the callback runs at most once per scheduling.
        _flushTimer = new Timer(
            _ => FlushQuietly(),
            null,
            startBackgroundFlush ? BackgroundFlushInterval : Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
    }

    public static ParquetMarketDataCache Instance => LazyInstance.Value;

    /// <summary>
    /// Number of minute buckets still accumulating. It drops to zero after a flush and grows again
    /// as new ticks arrive.
    /// </summary>
    internal int PendingDerivedMinuteBarCount => _pendingDerivedMinuteBars.Count;

    /// <summary>
    /// Queues one tick. It ignores a null key or tick and a blank symbol, normalises the tick in
    /// place, runs the one-time tick prune, files the tick under its UTC day and feeds the minute
    /// accumulator. Nothing reaches disk until a flush.
    /// </summary>
    public void AppendTick(MarketDataCacheKey key, MarketTickRow tick)
    {
        if (key is null || tick is null || string.IsNullOrWhiteSpace(key.Symbol))
            return;

        var normalized = NormalizeTick(key, tick);
        if (normalized is null)
            return;

        // Acts only on the first append of either kind: it deletes tick day files older than 30
        // days before any rows are queued.
        PruneTicksOnce();

        // The day file comes from the normalised UTC timestamp's date. A tick at 23:59:59.9 UTC
        // goes to that day's file, and one 0.1 s later goes to the next day's file.
        var path = BuildTickPath(key, normalized.TimestampUtc.Date);
        _pendingTicks.GetOrAdd(path, _ => new ConcurrentQueue<MarketTickRow>()).Enqueue(normalized);
        AppendDerivedMinuteBar(key, normalized);
    }

    /// <summary>
    /// Queues a normalised copy of the bar in the file for its StartUtc day, inside the key's
    /// series folder. A bar that spans midnight is filed only under its start day.
    /// </summary>
    public void AppendBar(MarketDataCacheKey key, MarketBarRow bar)
    {
        if (key is null || bar is null || string.IsNullOrWhiteSpace(key.Symbol))
            return;

        var normalized = NormalizeBar(key, bar);
        if (normalized is null)
            return;

        // Uses the same flag as AppendTick, so whichever append runs first triggers the single
        // tick prune.
        PruneTicksOnce();

        var path = BuildBarPath(key, normalized.StartUtc.Date);
        _pendingBars.GetOrAdd(path, _ => new ConcurrentQueue<MarketBarRow>()).Enqueue(normalized);
    }

    public IReadOnlyList<MarketTickRow> ReadTicks(
        MarketDataCacheKey key,
        DateTime startUtc,
        DateTime endUtc)
    {
        return ReadTicksCore(key, startUtc, endUtc, flushPending: true);
    }

    /// <summary>
    /// Loads each UTC day file between the two dates and keeps ticks whose timestamps fall in the
    /// closed range from start to end. It returns them sorted by time. A null key or reversed range
    /// gives an empty list, and flushPending lets callers that have already flushed skip a second
    /// flush.
    /// </summary>
    private IReadOnlyList<MarketTickRow> ReadTicksCore(
        MarketDataCacheKey key,
        DateTime startUtc,
        DateTime endUtc,
        bool flushPending)
    {
        if (key is null)
            return Array.Empty<MarketTickRow>();

        if (flushPending)
            Flush();

        var start = EnsureUtc(startUtc);
        var end = EnsureUtc(endUtc);
        if (end < start)
            return Array.Empty<MarketTickRow>();

        var rows = new List<MarketTickRow>();
        // Both end dates are included, so a range from 22:00 on one day to 02:00 the next opens
        // two day files.
        foreach (var day in EnumerateDates(start.Date, end.Date))
        {
            var path = BuildTickPath(key, day);
            rows.AddRange(ReadRows<MarketTickRow>(path, TickSchema)
                .Where(row => row.TimestampUtc >= start && row.TimestampUtc <= end));
        }

        return rows.OrderBy(row => row.TimestampUtc).ToList();
    }

    public IReadOnlyList<MarketBarRow> ReadBars(
        MarketDataCacheKey key,
        DateTime startUtc,
        DateTime endUtc)
    {
        return ReadBarsCore(key, startUtc, endUtc, flushPending: true);
    }

    /// <summary>
    /// Walks the bar day files of the key's series the same way, but keeps any bar that overlaps
    /// the range: it must start at or before end and end at or after start. A bar that began before
    /// start is still returned.
    /// </summary>
    private IReadOnlyList<MarketBarRow> ReadBarsCore(
        MarketDataCacheKey key,
        DateTime startUtc,
        DateTime endUtc,
        bool flushPending)
    {
        if (key is null)
            return Array.Empty<MarketBarRow>();

        if (flushPending)
            Flush();

        var start = EnsureUtc(startUtc);
        var end = EnsureUtc(endUtc);
        if (end < start)
            return Array.Empty<MarketBarRow>();

        var rows = new List<MarketBarRow>();
        foreach (var day in EnumerateDates(start.Date, end.Date))
        {
            var path = BuildBarPath(key, day);
            rows.AddRange(ReadRows<MarketBarRow>(path, BarSchema)
                .Where(row => row.StartUtc <= end && row.EndUtc >= start));
        }

        return rows.OrderBy(row => row.StartUtc).ToList();
    }

    /// <summary>
    /// Flushes once, turns stored bars into candles and drops any candle lacking open, high, low or
    /// close. Non-tick series return the stored candles with duplicates by Time resolved. Tick
    /// series also build candles from raw ticks; stored candles are kept only before the first
    /// tick-built candle, and from there the tick-built ones take over.
    /// </summary>
    public IReadOnlyList<IHistoricalCandle> ReadCandles(
        MarketDataCacheKey key,
        DateTime startUtc,
        DateTime endUtc)
    {
        if (key is null)
            return Array.Empty<IHistoricalCandle>();

        Flush();

        // Both reads below pass flushPending false because the Flush just above has already
        // written everything queued.
        var persistedCandles = ReadBarsCore(key, startUtc, endUtc, flushPending: false)
            .Select(row => ToCandle(key, row))
            .Where(candle =>
                candle is not null
                && candle.Open.HasValue
                && candle.High.HasValue
                && candle.Low.HasValue
                && candle.Close.HasValue)
            .OrderBy(candle => candle.Time)
            .ToList();

        // Non-tick series never rebuild from ticks here; candles that share a Time collapse to one
        // through SelectBestCacheCandle.
        if (key.DataSeriesType != DataSeriesType.Tick)
            return persistedCandles
                .GroupBy(candle => candle.Time)
                .Select(SelectBestCacheCandle)
                .OrderBy(candle => candle.Time)
                .ToList();

        var tickCandles = BuildCandlesFromTicks(
            key,
            ReadTicksCore(key, startUtc, endUtc, flushPending: false))
            .Where(candle =>
                candle is not null
                && candle.Open.HasValue
                && candle.High.HasValue
                && candle.Low.HasValue
                && candle.Close.HasValue)
            .OrderBy(candle => candle.Time)
            .ToList();

        // With no raw ticks in the range, tick series fall back to the stored tick candles.
        if (tickCandles.Count == 0)
            return persistedCandles
                .GroupBy(candle => candle.Time)
                .Select(SelectBestCacheCandle)
                .OrderBy(candle => candle.Time)
                .ToList();

        if (persistedCandles.Count == 0)
            return tickCandles;

        // Example: if stored candles start at 09:00 and raw ticks only at 10:15, the result holds
        // stored candles before 10:15 followed by the rebuilt ones.
        var firstTickCandleTime = tickCandles[0].Time;

        return persistedCandles
            .Where(candle => candle.Time < firstTickCandleTime)
            .Concat(tickCandles)
            .GroupBy(candle => candle.Time)
            .Select(SelectBestCacheCandle)
            .OrderBy(candle => candle.Time)
            .ToList();
    }

    /// <summary>
    /// Picks one candle from a group sharing a Time. A candle that is not closed sorts first, then
    /// the one with larger volume (missing volume counts as 0), then the one with the later
    /// CloseTime. It returns null only if every member is null.
    /// </summary>
    private static IHistoricalCandle SelectBestCacheCandle(
        IEnumerable<IHistoricalCandle> group)
    {
        return group
            .Where(candle => candle is not null)
            .OrderByDescending(candle => !candle.IsClosed)
            .ThenByDescending(candle => candle.Volume ?? 0d)
            .ThenByDescending(candle => candle.CloseTime)
            .FirstOrDefault();
    }

    /// <summary>
    /// Flushes, then reads every tick and bar file under the key's symbol folder to find file
    /// counts and the earliest and latest times, so the cost grows with the whole stored history.
    /// Bar files are searched in every series subfolder, so bar coverage spans all bar series of
    /// the symbol, not just the key's series.
    /// </summary>
    public MarketDataCacheCoverage GetCoverage(MarketDataCacheKey key)
    {
        var coverage = new MarketDataCacheCoverage();
        if (key is null)
            return coverage;

        Flush();

        var root = BuildSymbolRootPath(key);
        var ticksRoot = Path.Combine(root, "ticks");
        if (Directory.Exists(ticksRoot))
        {
            // Tick files sit directly in the ticks folder, while bar files are one level deeper in
            // series folders; that is why the two searches use different SearchOption values.
            var tickFiles = Directory.GetFiles(ticksRoot, "*.parquet", SearchOption.TopDirectoryOnly);
            coverage.TickFiles = tickFiles.Length;
            foreach (var file in tickFiles)
            {
                foreach (var row in ReadRows<MarketTickRow>(file, TickSchema))
                {
                    coverage.FirstTickUtc = Min(coverage.FirstTickUtc, row.TimestampUtc);
                    coverage.LastTickUtc = Max(coverage.LastTickUtc, row.TimestampUtc);
                }
            }
        }

        var barsRoot = Path.Combine(root, "bars");
        if (Directory.Exists(barsRoot))
        {
            var barFiles = Directory.GetFiles(barsRoot, "*.parquet", SearchOption.AllDirectories);
            coverage.BarFiles = barFiles.Length;
            foreach (var file in barFiles)
            {
                foreach (var row in ReadRows<MarketBarRow>(file, BarSchema))
                {
                    coverage.FirstBarUtc = Min(coverage.FirstBarUtc, row.StartUtc);
                    coverage.LastBarUtc = Max(coverage.LastBarUtc, row.EndUtc);
                }
            }
        }

        return coverage;
    }

    /// <summary>
    /// Deletes tick day files whose yyyyMMdd name is before the UTC date of now minus retention. It
    /// searches every ticks folder under the base path, covering all symbols and both the live and
    /// test trees. Bar files are left alone, a non-positive retention does nothing, files with
    /// other names are kept, and any exception stops the prune and is only logged.
    /// </summary>
    public void PruneExpiredTicks(TimeSpan retention)
    {
        try
        {
            if (retention <= TimeSpan.Zero || !Directory.Exists(_basePath))
                return;

            // Example: with 30 days of retention at 10:00 UTC, the cutoff is midnight 30 days
            // earlier. That day's own file survives because the test below is strictly less-than.
            var cutoff = DateTime.UtcNow.Subtract(retention).Date;
            foreach (var root in Directory.GetDirectories(_basePath, "ticks", SearchOption.AllDirectories))
            {
                foreach (var file in Directory.GetFiles(root, "*.parquet", SearchOption.TopDirectoryOnly))
                {
                    if (DateTime.TryParseExact(
                            Path.GetFileNameWithoutExtension(file),
                            "yyyyMMdd",
                            null,
                            DateTimeStyles.None,
                            out var day)
                        && day < cutoff)
                    {
                        File.Delete(file);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogController.PrintDebug($"[MARKET-CACHE] Tick retention prune skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Flushes first so rows already queued are written before the delete. It then removes the
    /// whole symbol folder, including ticks and every bar series; ticks appended afterwards start
    /// new files.
    /// </summary>
    public void Clear(MarketDataCacheKey key)
    {
        if (key is null)
            return;

        Flush();
        var path = BuildSymbolRootPath(key);
        if (!Directory.Exists(path))
            return;

        Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// Writes pending ticks, then turns minute accumulators into queued bars, then writes bars. The
    /// middle step must come before FlushBars so that the derived bars produced now are written in
    /// the same call.
    /// </summary>
    public void Flush()
    {
        lock (_flushSync)
        {
            FlushTicks();
            FlushDerivedMinuteBars();
            FlushBars();
        }
    }

    /// <summary>
    /// Timer callback. It skips the run if another flush holds the lock instead of waiting, logs
    /// errors instead of throwing, and always re-arms the timer in finally so that one failure does
    /// not stop later flushes.
    /// </summary>
    private void FlushQuietly()
    {
        try
        {
            if (!Monitor.TryEnter(_flushSync))
                return;

            try
            {
                FlushTicks();
                FlushDerivedMinuteBars();
                FlushBars();
            }
            finally
            {
                Monitor.Exit(_flushSync);
            }
        }
        catch (Exception ex)
        {
            LogController.PrintDebug($"[MARKET-CACHE] Background flush skipped: {ex.Message}");
        }
        finally
        {
            _flushTimer.Change(BackgroundFlushInterval, Timeout.InfiniteTimeSpan);
        }
    }

    private void FlushTicks()
    {
        // ToArray takes a snapshot, so a queue added during this loop waits for the next flush.
        // Queues are never removed from the dictionary; an empty one is simply skipped.
        foreach (var pair in _pendingTicks.ToArray())
        {
            // Takes only what is queued now; rows enqueued while the file is being written stay
            // for the next flush.
            var rows = Drain(pair.Value);
            if (rows.Count == 0)
                continue;

            try
            {
                AppendTickRows(pair.Key, TickSchema, rows);
            }
            catch (Exception ex)
            {
                // On failure the drained rows go back to the end of the same queue and are retried
                // on the next flush. AppendTickRows sorts by timestamp, so their changed position
                // in the queue does not affect file order.
                Requeue(pair.Value, rows);
                LogController.PrintDebug($"[MARKET-CACHE] Tick flush skipped for {pair.Key}: {ex.Message}");
            }
        }
    }

    private void FlushBars()
    {
        foreach (var pair in _pendingBars.ToArray())
        {
            var rows = Drain(pair.Value);
            if (rows.Count == 0)
                continue;

            try
            {
                // Bars are merged with the existing day file through the dedup key, and the whole
                // file is rewritten.
                WriteMergedBarRows(
                    pair.Key,
                    BarSchema,
                    rows,
                    row => BuildBarDedupKey(row),
                    row => row.StartUtc);
            }
            catch (Exception ex)
            {
                Requeue(pair.Value, rows);
                LogController.PrintDebug($"[MARKET-CACHE] Bar flush skipped for {pair.Key}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Turns every open accumulator, including the current minute's, into a bar row. Setting Closed
    /// under the accumulator's lock stops further Add calls on it, and AppendDerivedMinuteBar then
    /// installs a fresh accumulator for the same bucket. Partial rows of one minute share a dedup
    /// key, so MergeBarGroup later joins them into one bar.
    /// </summary>
    private void FlushDerivedMinuteBars()
    {
        foreach (var pair in _pendingDerivedMinuteBars.ToArray())
        {
            MarketBarRow row;
            lock (pair.Value.Sync)
            {
                if (pair.Value.Closed)
                    continue;

                pair.Value.Closed = true;
                row = pair.Value.ToRow();
            }

            // Removes the entry only if it still maps to this accumulator, so a replacement
            // installed in the meantime stays pending.
            _pendingDerivedMinuteBars.TryRemove(pair);

            var path = BuildBarPath(pair.Key.Key, pair.Key.StartUtc.Date);
            _pendingBars
                .GetOrAdd(path, _ => new ConcurrentQueue<MarketBarRow>())
                .Enqueue(row);
        }
    }

    /// <summary>
    /// Runs under the file's mutex. It collapses rows in this batch that are equal in every field,
    /// keeping the last one, and sorts them by time. It then either appends them as a row group to
    /// the existing file or writes a new file with schema and creation-time metadata.
    /// </summary>
    private void AppendTickRows(
        string path,
        string schema,
        IReadOnlyList<MarketTickRow> newRows)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        WithMutex(CreateSafeMutexName(path), () =>
        {
            var mergedRows = newRows
                .GroupBy(TickIdentity.From)
                .Select(group => group.Last())
                .OrderBy(row => row.TimestampUtc)
                .ToList();

            if (mergedRows.Count == 0)
                return;

            var metadata = new Dictionary<string, string>
            {
                ["galtevan.schema"] = schema,
                ["galtevan.created_utc"] = DateTime.UtcNow.ToString("O")
            };

            // Append mode adds a row group and leaves the existing rows and the file's original
            // metadata in place.
            if (File.Exists(path))
            {
                RunSerializer(() =>
                    ParquetSerializer.SerializeAsync(
                        mergedRows,
                        path,
                        AppendWriteOptions,
                        cancellationToken: CancellationToken.None));
                return;
            }

            // A new file is written under a unique temporary name and then moved over the target,
            // so readers see either no file or a complete one. The finally removes the temporary
            // file if serialisation or the move fails.
            var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                RunSerializer(() => ParquetSerializer.SerializeAsync(
                    mergedRows,
                    tempPath,
                    WriteOptions,
                    metadata,
                    CancellationToken.None));
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        });
    }

    /// <summary>
    /// Read, merge and rewrite under the file's mutex. It loads the existing rows, adds the new
    /// ones, groups them by the dedup key with ordinal comparison, merges each group, and sorts by
    /// orderKey before writing a temporary file and moving it over the old one.
    /// </summary>
    private void WriteMergedBarRows(
        string path,
        string schema,
        IReadOnlyList<MarketBarRow> newRows,
        Func<MarketBarRow, string> dedupKey,
        Func<MarketBarRow, DateTime> orderKey)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        WithMutex(CreateSafeMutexName(path), () =>
        {
            var rows = new List<MarketBarRow>();
            if (File.Exists(path))
                rows.AddRange(ReadRowsWithoutMutex<MarketBarRow>(path));

            // Stored rows come before new ones, and the stable ordering inside MergeBarGroup keeps
            // that order when times are equal, so a merged bar sees its stored part before its
            // newer part.
            rows.AddRange(newRows);
            var merged = rows
                .GroupBy(dedupKey, StringComparer.Ordinal)
                .Select(MergeBarGroup)
                .OrderBy(orderKey)
                .ToList();

            var metadata = new Dictionary<string, string>
            {
                ["galtevan.schema"] = schema,
                ["galtevan.created_utc"] = DateTime.UtcNow.ToString("O")
            };

            var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                RunSerializer(() => ParquetSerializer.SerializeAsync(
                    merged,
                    tempPath,
                    WriteOptions,
                    metadata,
                    CancellationToken.None));
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        });
    }

    /// <summary>
    /// Reads a whole Parquet file under its mutex. A missing file gives an empty list, and any read
    /// error is logged and also gives an empty list, so a damaged day file reads as empty.
    /// </summary>
    private IReadOnlyList<T> ReadRows<T>(string path, string schema)
        where T : class, new()
    {
        if (!File.Exists(path))
            return Array.Empty<T>();

        try
        {
            return WithMutex(CreateSafeMutexName(path), () =>
                ReadRowsWithoutMutex<T>(path));
        }
        catch (Exception ex)
        {
            LogController.PrintDebug($"[MARKET-CACHE] Read skipped for {path}: {ex.Message}");
            return Array.Empty<T>();
        }
    }

    /// <summary>
    /// Takes no lock; it is called inside WithMutex blocks that already hold the file's mutex.
    /// </summary>
    private static IReadOnlyList<T> ReadRowsWithoutMutex<T>(string path)
        where T : class, new()
    {
        if (!File.Exists(path))
            return Array.Empty<T>();

        return RunSerializer(() => ParquetSerializer.DeserializeAsync<T>(path, ReadOptions))
            .Data
            .ToList();
    }

    /// <summary>
    /// Empties the queue into a list in dequeue order. Rows that other threads enqueue during the
    /// loop may be taken as well.
    /// </summary>
    private static List<T> Drain<T>(ConcurrentQueue<T> queue)
    {
        var rows = new List<T>();
        while (queue.TryDequeue(out var row))
            rows.Add(row);

        return rows;
    }

    private static void Requeue<T>(ConcurrentQueue<T> queue, IEnumerable<T> rows)
    {
        foreach (var row in rows)
            queue.Enqueue(row);
    }

    /// <summary>
    /// Changes and returns the caller's own tick object. A default timestamp becomes the current
    /// time and the kind is forced to UTC. Blank exchange and symbol fall back to the key's values
    /// and a blank event type to Unknown, while NaN or infinite numbers become null.
    /// </summary>
    private static MarketTickRow NormalizeTick(MarketDataCacheKey key, MarketTickRow tick)
    {
        var timestamp = EnsureUtc(tick.TimestampUtc == default ? DateTime.UtcNow : tick.TimestampUtc);
        if (timestamp == default)
            return null;

        tick.TimestampUtc = timestamp;
        tick.Exchange = Clean(tick.Exchange, key.Exchange);
        tick.Symbol = Clean(tick.Symbol, key.Symbol);
        tick.EventType = Clean(tick.EventType, "Unknown");
        tick.LastPrice = FiniteOrNull(tick.LastPrice);
        tick.LastSize = FiniteOrNull(tick.LastSize);
        tick.BidPrice = FiniteOrNull(tick.BidPrice);
        tick.AskPrice = FiniteOrNull(tick.AskPrice);
        tick.BidSize = FiniteOrNull(tick.BidSize);
        tick.AskSize = FiniteOrNull(tick.AskSize);
        return tick;
    }

    /// <summary>
    /// Returns a new row and leaves the input untouched. A default start drops the bar, a default
    /// end becomes the start, and an end before the start is raised to it, so EndUtc is never
    /// earlier than StartUtc. BarValue is at least 1, and a blank Source gets a fixed provider
    /// name.
    /// </summary>
    private static MarketBarRow NormalizeBar(MarketDataCacheKey key, MarketBarRow bar)
    {
        var startUtc = EnsureUtc(bar.StartUtc);
        var endUtc = EnsureUtc(bar.EndUtc == default ? bar.StartUtc : bar.EndUtc);

        if (startUtc == default)
            return null;

        if (endUtc < startUtc)
            endUtc = startUtc;

        return new MarketBarRow
        {
            StartUtc = startUtc,
            EndUtc = endUtc,
            Exchange = Clean(bar.Exchange, key.Exchange),
            Symbol = Clean(bar.Symbol, key.Symbol),
            BarType = Clean(bar.BarType, key.DataSeriesType.ToString()),
            BarValue = Math.Max(1, bar.BarValue),
            Open = FiniteOrNull(bar.Open),
            High = FiniteOrNull(bar.High),
            Low = FiniteOrNull(bar.Low),
            Close = FiniteOrNull(bar.Close),
            Volume = FiniteOrNull(bar.Volume),
            BidVolume = bar.BidVolume,
            AskVolume = bar.AskVolume,
            TradeCount = bar.TradeCount,
            IsClosed = bar.IsClosed,
            Source = Clean(bar.Source, "Rithmic")
        };
    }

    /// <summary>
    /// Adds a tick to the one-minute bar for its bucket. Only ticks with a positive last price
    /// count, and a missing size counts as 0. A trade at or below the bid adds its size to bid
    /// volume; otherwise one at or above the ask adds it to ask volume; otherwise it adds to
    /// neither.
    /// </summary>
    private void AppendDerivedMinuteBar(MarketDataCacheKey key, MarketTickRow tick)
    {
        if (key is null || tick?.LastPrice is not > 0d)
            return;

        // The derived key copies the source key but forces a one-minute time series, so its bars
        // go to that series' bar folder.
        var derivedKey = _derivedMinuteKeys.GetOrAdd(
            key,
            sourceKey => sourceKey with
            {
                DataSeriesType = DataSeriesType.Minute,
                DataSeriesValue = 1,
                BarType = GalteVan.Core.Enums.BarType.Time,
                CustomBarTypeName = string.Empty
            });
        // Example: a tick at 10:07:42.5 falls in the bucket from 10:07:00 to 10:08:00.
        var startUtc = GetBucketStartUtc(tick.TimestampUtc, derivedKey);
        var endUtc = GetBucketEndUtc(startUtc, derivedKey);
        var price = tick.LastPrice.Value;
        var volume = tick.LastSize ?? 0d;
        var bidVolume = 0d;
        var askVolume = 0d;

        if (volume > 0)
        {
            if (tick.BidPrice.HasValue && price <= tick.BidPrice.Value)
                bidVolume = volume;
            else if (tick.AskPrice.HasValue && price >= tick.AskPrice.Value)
                askVolume = volume;
        }

        var newKey = new DerivedMinuteKey(derivedKey, startUtc, endUtc);
        DerivedMinuteAccumulator accumulator;
        // Retry loop. If the accumulator found has already been closed by a flush, the code tries
        // to replace it atomically; if another thread replaced or removed it first, TryUpdate
        // fails and the loop fetches whatever the dictionary holds now.
        while (true)
        {
            accumulator = _pendingDerivedMinuteBars.GetOrAdd(
                newKey,
                cacheKey => new DerivedMinuteAccumulator(
                    cacheKey.Key,
                    cacheKey.StartUtc,
                    cacheKey.EndUtc));

            lock (accumulator.Sync)
            {
                if (!accumulator.Closed)
                {
                    accumulator.Add(price, volume, bidVolume, askVolume);
                    return;
                }
            }

            var replacement = new DerivedMinuteAccumulator(
                derivedKey,
                startUtc,
                endUtc);
            // Succeeds only while the entry still holds the closed accumulator. After
            // FlushDerivedMinuteBars has removed it, the next pass of GetOrAdd creates a new one
            // instead.
            if (_pendingDerivedMinuteBars.TryUpdate(newKey, replacement, accumulator))
            {
                lock (replacement.Sync)
                    replacement.Add(price, volume, bidVolume, askVolume);
                return;
            }
        }
    }

    /// <summary>
    /// Combines rows that share a dedup key. If any row carries the live-bar source tag, the one
    /// with the latest end is returned unchanged. Otherwise open is the first non-null open and
    /// close the last non-null close in start/end order, high and low span all price fields, and
    /// volumes and counts are summed (null when all are null). The bar is closed if any part was
    /// closed or its end has passed, and sources are joined with plus signs, with duplicates
    /// dropped regardless of case.
    /// </summary>
    private static MarketBarRow MergeBarGroup(IEnumerable<MarketBarRow> group)
    {
        var rows = group
            .Where(row => row != null)
            .OrderBy(row => row.StartUtc)
            .ThenBy(row => row.EndUtc)
            .ToList();

        // Reached only when every row in the group was null; the result is an empty row.
        if (rows.Count == 0)
            return new MarketBarRow();

        var liveRow = rows
            .Where(row => string.Equals(
                row.Source,
                "RithmicLiveBar",
                StringComparison.OrdinalIgnoreCase))
            .OrderBy(row => row.EndUtc)
            .LastOrDefault();
        if (liveRow is not null)
            return liveRow;

        // High and low draw on all four price fields of every part, so a part carrying only a
        // close still widens the range. Example: a part with high 10 and low 8 plus a part with
        // close 11 gives high 11 and low 8.
        var prices = rows
            .SelectMany(row => new[] { row.Open, row.High, row.Low, row.Close })
            .Where(value => value.HasValue)
            .Select(value => value.Value)
            .ToList();

        var open = rows.Select(row => row.Open).FirstOrDefault(value => value.HasValue);
        var close = rows.Select(row => row.Close).LastOrDefault(value => value.HasValue);
        var last = rows[^1];

        return new MarketBarRow
        {
            StartUtc = rows[0].StartUtc,
            EndUtc = rows.Max(row => row.EndUtc),
            Exchange = last.Exchange,
            Symbol = last.Symbol,
            BarType = last.BarType,
            BarValue = last.BarValue,
            Open = open,
            High = prices.Count > 0 ? prices.Max() : null,
            Low = prices.Count > 0 ? prices.Min() : null,
            Close = close,
            Volume = SumNullable(rows.Select(row => row.Volume)),
            BidVolume = SumNullableInt(rows.Select(row => row.BidVolume)),
            AskVolume = SumNullableInt(rows.Select(row => row.AskVolume)),
            TradeCount = SumNullableInt(rows.Select(row => row.TradeCount)),
            IsClosed = rows.Any(row => row.IsClosed) || rows.Max(row => row.EndUtc) <= DateTime.UtcNow,
            Source = string.Join(
                "+",
                rows.Select(row => row.Source).Where(source => !string.IsNullOrWhiteSpace(source)).Distinct(StringComparer.OrdinalIgnoreCase))
        };
    }

    private IEnumerable<IHistoricalCandle> BuildCandlesFromMinuteBars(
        MarketDataCacheKey key,
        DateTime startUtc,
        DateTime endUtc)
    {
        if (key.DataSeriesType != DataSeriesType.Minute || key.DataSeriesValue <= 1)
            return Array.Empty<IHistoricalCandle>();

        var sourceKey = key with
        {
            DataSeriesType = DataSeriesType.Minute,
            DataSeriesValue = 1,
            BarType = GalteVan.Core.Enums.BarType.Time,
            CustomBarTypeName = string.Empty
        };

        var minuteRows = ReadBarsCore(sourceKey, startUtc, endUtc, flushPending: false);
        if (minuteRows.Count == 0)
            return Array.Empty<IHistoricalCandle>();

        return minuteRows
            .Where(row => row.Open.HasValue && row.High.HasValue && row.Low.HasValue && row.Close.HasValue)
            .GroupBy(row => GetBucketStartUtc(row.StartUtc, key))
            .OrderBy(group => group.Key)
            .Select(group => BuildCandleFromBarGroup(key, group.Key, GetBucketEndUtc(group.Key, key), group))
            .Where(candle => candle is not null)
            .ToList();
    }

    private static IHistoricalCandle BuildCandleFromBarGroup(
        MarketDataCacheKey key,
        DateTime startUtc,
        DateTime endUtc,
        IEnumerable<MarketBarRow> rows)
    {
        var ordered = rows
            .Where(row => row.Open.HasValue && row.High.HasValue && row.Low.HasValue && row.Close.HasValue)
            .OrderBy(row => row.StartUtc)
            .ThenBy(row => row.EndUtc)
            .ToList();

        if (ordered.Count == 0)
            return null;

        return new Candle
        {
            Symbol = key.Symbol,
            Time = startUtc,
            EventTime = endUtc,
            CloseTime = endUtc,
            Open = ordered[0].Open,
            High = ordered.Max(row => row.High),
            Low = ordered.Min(row => row.Low),
            Close = ordered[^1].Close,
            Volume = SumNullable(ordered.Select(row => row.Volume)),
            BidVolume = SumNullableInt(ordered.Select(row => row.BidVolume)),
            AskVolume = SumNullableInt(ordered.Select(row => row.AskVolume)),
            Count = SumNullableInt(ordered.Select(row => row.TradeCount)),
            IsClosed = ordered.All(row => row.IsClosed) || endUtc <= DateTime.UtcNow
        };
    }

    private static IEnumerable<IHistoricalCandle> BuildCandlesFromTicks(
        MarketDataCacheKey key,
        IReadOnlyList<MarketTickRow> rows)
    {
        var ordered = rows
            .Where(row => row.LastPrice.HasValue)
            .OrderBy(row => row.TimestampUtc)
            .ToList();

        if (ordered.Count == 0)
            return Array.Empty<IHistoricalCandle>();

        if (key.DataSeriesType == DataSeriesType.Tick)
            return BuildTickCandles(key, ordered);

        return ordered
            .GroupBy(row => GetBucketStartUtc(row.TimestampUtc, key))
            .OrderBy(group => group.Key)
            .Select(group => BuildCandleFromTickGroup(key, group.Key, GetBucketEndUtc(group.Key, key), group))
            .Where(candle => candle is not null)
            .ToList();
    }

    /// <summary>
    /// Cuts the time-sorted ticks into consecutive chunks of DataSeriesValue ticks (at least 1),
    /// and each chunk becomes a candle timed from its first tick to its last. Example: 2,500 ticks
    /// at 1,000 per candle give 3 candles, the last covering 500 ticks.
    /// </summary>
    private static IReadOnlyList<IHistoricalCandle> BuildTickCandles(
        MarketDataCacheKey key,
        IReadOnlyList<MarketTickRow> ticks)
    {
        if (ticks == null || ticks.Count == 0)
            return Array.Empty<IHistoricalCandle>();

        var ticksPerCandle = Math.Max(1, key.DataSeriesValue);
        // Capacity is the rounded-up quotient: (2500 - 1) / 1000 + 1 = 3.
        var candles = new List<IHistoricalCandle>(((ticks.Count - 1) / ticksPerCandle) + 1);

        for (var start = 0; start < ticks.Count; start += ticksPerCandle)
        {
            // count is the exclusive end index of the chunk, not its length.
            var count = Math.Min(ticks.Count, start + ticksPerCandle);
            var first = ticks[start];
            if (first?.LastPrice is not double firstPrice)
                continue;

            var high = firstPrice;
            var low = firstPrice;
            var last = firstPrice;
            var volume = 0d;
            var bidVolume = 0d;
            var askVolume = 0d;
            var actualCount = 0;

            for (var index = start; index < count; index++)
            {
                var row = ticks[index];
                var rowPrice = row?.LastPrice;
                if (!rowPrice.HasValue)
                    continue;

                var price = rowPrice.Value;
                high = Math.Max(high, price);
                low = Math.Min(low, price);
                last = price;
                actualCount++;

                var size = row.LastSize ?? 0;
                volume += size;
                if (size <= 0)
                    continue;

                if (row.BidPrice.HasValue && price <= row.BidPrice.Value)
                    bidVolume += size;
                else if (row.AskPrice.HasValue && price >= row.AskPrice.Value)
                    askVolume += size;
            }

            // Marked closed once the chunk's last tick time is not after now, which holds for any
            // stored past data.
            var closed = ticks[count - 1];
            candles.Add(new Candle
            {
                Symbol = key.Symbol,
                Time = first.TimestampUtc,
                EventTime = closed.TimestampUtc,
                CloseTime = closed.TimestampUtc,
                Open = firstPrice,
                High = high,
                Low = low,
                Close = last,
                Volume = volume,
                BidVolume = ToNullableInt(bidVolume),
                AskVolume = ToNullableInt(askVolume),
                Count = actualCount,
                IsClosed = closed.TimestampUtc <= DateTime.UtcNow
            });
        }

        return candles;
    }

    private static IHistoricalCandle BuildCandleFromTickGroup(
        MarketDataCacheKey key,
        DateTime startUtc,
        DateTime endUtc,
        IEnumerable<MarketTickRow> rows)
    {
        var ordered = rows.Where(row => row.LastPrice.HasValue).OrderBy(row => row.TimestampUtc).ToList();
        if (ordered.Count == 0)
            return null;

        var prices = ordered.Select(row => row.LastPrice.Value).ToList();
        var volume = ordered.Sum(row => row.LastSize ?? 0);
        var bidVolume = 0d;
        var askVolume = 0d;

        foreach (var row in ordered)
        {
            var size = row.LastSize ?? 0;
            if (size <= 0)
                continue;

            if (row.BidPrice.HasValue && row.LastPrice.Value <= row.BidPrice.Value)
                bidVolume += size;
            else if (row.AskPrice.HasValue && row.LastPrice.Value >= row.AskPrice.Value)
                askVolume += size;
        }

        return new Candle
        {
            Symbol = key.Symbol,
            Time = startUtc,
            EventTime = endUtc,
            CloseTime = endUtc,
            Open = prices[0],
            High = prices.Max(),
            Low = prices.Min(),
            Close = prices[^1],
            Volume = volume,
            BidVolume = ToNullableInt(bidVolume),
            AskVolume = ToNullableInt(askVolume),
            Count = ordered.Count,
            IsClosed = endUtc <= DateTime.UtcNow
        };
    }

    /// <summary>
    /// Maps a bar row to a candle field by field. The candle counts as closed if the row is flagged
    /// closed or its end time has passed.
    /// </summary>
    private static IHistoricalCandle ToCandle(
        MarketDataCacheKey key,
        MarketBarRow row)
    {
        return new Candle
        {
            Symbol = row.Symbol,
            Time = row.StartUtc,
            EventTime = row.EndUtc,
            CloseTime = row.EndUtc,
            Open = row.Open,
            High = row.High,
            Low = row.Low,
            Close = row.Close,
            Volume = row.Volume,
            BidVolume = row.BidVolume,
            AskVolume = row.AskVolume,
            Count = row.TradeCount,
            IsClosed = row.IsClosed || row.EndUtc <= DateTime.UtcNow
        };
    }

    /// <summary>
    /// One tick file per symbol root and UTC day, named by the day in yyyyMMdd form.
    /// </summary>
    private string BuildTickPath(
        MarketDataCacheKey key,
        DateTime dayUtc)
    {
        return Path.Combine(
            BuildSymbolRootPath(key),
            "ticks",
            $"{dayUtc:yyyyMMdd}.parquet");
    }

    /// <summary>
    /// Adds a series folder made of series type, value (at least 1), bar type and custom name
    /// joined by underscores, with blank parts left out, so each bar series keeps its own set of
    /// day files.
    /// </summary>
    private string BuildBarPath(
        MarketDataCacheKey key,
        DateTime dayUtc)
    {
        var seriesPart = Sanitize(string.Join(
            "_",
            new[]
            {
                key.DataSeriesType.ToString(),
                Math.Max(1, key.DataSeriesValue).ToString(),
                key.BarType.ToString(),
                key.CustomBarTypeName
            }.Where(part => !string.IsNullOrWhiteSpace(part))));

        return Path.Combine(
            BuildSymbolRootPath(key),
            "bars",
            seriesPart,
            $"{dayUtc:yyyyMMdd}.parquet");
    }

    /// <summary>
    /// The live or test tree, then provider, exchange, symbol, session template and time zone, each
    /// sanitised. Two keys that differ in any of these never share files.
    /// </summary>
    private string BuildSymbolRootPath(MarketDataCacheKey key)
    {
        return Path.Combine(
            _basePath,
            key.IsTestMode ? "test" : "live",
            Sanitize(key.Provider),
            Sanitize(key.Exchange),
            Sanitize(key.Symbol),
            Sanitize(key.SessionTemplate),
            Sanitize(key.TimeZoneId));
    }

    private void PruneTicksOnce()
    {
        if (Interlocked.Exchange(ref _retentionPruned, 1) != 0)
            return;

        PruneExpiredTicks(TimeSpan.FromDays(30));
    }

    /// <summary>
    /// Start of the time bucket that holds the timestamp, converted to UTC first; DataSeriesValue
    /// below 1 counts as 1.
    /// </summary>
    private static DateTime GetBucketStartUtc(
        DateTime timestampUtc,
        MarketDataCacheKey key)
    {
        timestampUtc = EnsureUtc(timestampUtc);
        var value = Math.Max(1, key.DataSeriesValue);
        // Examples with value 5: Minute floors 10:07:30 to 10:05:00, and Week ignores the value
        // and starts on the Sunday on or before the date. Month with value 3 groups months into
        // quarters: May gives ((5 - 1) / 3) * 3 + 1 = 4, so April 1. Types not listed fall back to
        // one-minute floors.
        return key.DataSeriesType switch
        {
            DataSeriesType.Second => FloorToInterval(timestampUtc, TimeSpan.FromSeconds(value)),
            DataSeriesType.Minute => FloorToInterval(timestampUtc, TimeSpan.FromMinutes(value)),
            DataSeriesType.Hour => FloorToInterval(timestampUtc, TimeSpan.FromHours(value)),
            DataSeriesType.Day => timestampUtc.Date,
            DataSeriesType.Week => timestampUtc.Date.AddDays(-(int)timestampUtc.DayOfWeek),
            DataSeriesType.Month => new DateTime(timestampUtc.Year, ((timestampUtc.Month - 1) / value) * value + 1, 1, 0, 0, 0, DateTimeKind.Utc),
            _ => FloorToInterval(timestampUtc, TimeSpan.FromMinutes(1))
        };
    }

    /// <summary>
    /// Exclusive end of the bucket that begins at startUtc. For types not listed, the end equals
    /// the start.
    /// </summary>
    private static DateTime GetBucketEndUtc(
        DateTime startUtc,
        MarketDataCacheKey key)
    {
        var value = Math.Max(1, key.DataSeriesValue);
        return key.DataSeriesType switch
        {
            DataSeriesType.Second => startUtc.AddSeconds(value),
            DataSeriesType.Minute => startUtc.AddMinutes(value),
            DataSeriesType.Hour => startUtc.AddHours(value),
            DataSeriesType.Day => startUtc.AddDays(value),
            DataSeriesType.Week => startUtc.AddDays(value * 7),
            DataSeriesType.Month => startUtc.AddMonths(value),
            _ => startUtc
        };
    }

    /// <summary>
    /// Floors by ticks counted from DateTime.MinValue, so any interval that divides a day lines up
    /// with midnight; 90-minute buckets start at 00:00, 01:30 and 03:00. The result is always
    /// UTC-kind, and a non-positive interval returns the input unchanged.
    /// </summary>
    private static DateTime FloorToInterval(DateTime timestampUtc, TimeSpan interval)
    {
        if (interval <= TimeSpan.Zero)
            return timestampUtc;

        return new DateTime(
            timestampUtc.Ticks - (timestampUtc.Ticks % interval.Ticks),
            DateTimeKind.Utc);
    }

    /// <summary>
    /// Yields every date from the first to the last inclusive; an end before the start yields
    /// nothing.
    /// </summary>
    private static IEnumerable<DateTime> EnumerateDates(
        DateTime startDateUtc,
        DateTime endDateUtc)
    {
        for (var day = startDateUtc.Date; day <= endDateUtc.Date; day = day.AddDays(1))
            yield return day;
    }

    /// <summary>
    /// Joins start and end ticks, exchange, symbol, bar type and bar value with pipes. Source and
    /// prices are excluded, so bars from different sources for the same interval merge into one.
    /// </summary>
    private static string BuildBarDedupKey(MarketBarRow row)
    {
        return string.Join(
            "|",
            row.StartUtc.Ticks,
            row.EndUtc.Ticks,
            row.Exchange,
            row.Symbol,
            row.BarType,
            row.BarValue);
    }

    /// <summary>
    /// Blank input becomes Default, and characters invalid in file names become underscores.
    /// Results longer than 96 characters are cut to 80 and followed by an underscore and the first
    /// 16 hex digits of the SHA-256 of the full cleaned string, 97 characters in all, which keeps
    /// long names distinct.
    /// </summary>
    private static string Sanitize(string value)
    {
        var cleaned = string.IsNullOrWhiteSpace(value) ? "Default" : value.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(cleaned.Length);

        foreach (var ch in cleaned)
            builder.Append(invalid.Contains(ch) ? '_' : ch);

        var candidate = builder.ToString();
        if (candidate.Length <= 96)
            return candidate;

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(candidate)))[..16];
        return candidate[..80] + "_" + hash;
    }

    /// <summary>
    /// A blank value gives the trimmed fallback's raw value, or an empty string when the fallback
    /// is null; any other value is trimmed.
    /// </summary>
    private static string Clean(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback ?? string.Empty : value.Trim();
    }

    /// <summary>
    /// Default stays default. Local times are converted to UTC, and unspecified times are
    /// relabelled as UTC without changing the clock value.
    /// </summary>
    private static DateTime EnsureUtc(DateTime value)
    {
        return value == default
            ? default
            : value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
            };
    }

    /// <summary>
    /// Keeps only finite numbers; null, NaN and both infinities become null.
    /// </summary>
    private static double? FiniteOrNull(double? value)
    {
        return value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value)
            ? value.Value
            : null;
    }

    /// <summary>
    /// Non-positive or non-finite values give null, values round half away from zero so 2.5 becomes
    /// 3, and anything above int.MaxValue is clamped to it.
    /// </summary>
    private static int? ToNullableInt(double value)
    {
        if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value))
            return null;

        return value > int.MaxValue
            ? int.MaxValue
            : (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Null only when no value is present at all; a set of zeros gives 0, not null.
    /// </summary>
    private static double? SumNullable(IEnumerable<double?> values)
    {
        double total = 0;
        var found = false;
        foreach (var value in values)
        {
            if (!value.HasValue)
                continue;

            total += value.Value;
            found = true;
        }

        return found ? total : null;
    }

    private static int? SumNullableInt(IEnumerable<int?> values)
    {
        int total = 0;
        var found = false;
        foreach (var value in values)
        {
            if (!value.HasValue)
                continue;

            total += value.Value;
            found = true;
        }

        return found ? total : null;
    }

    /// <summary>
    /// A null current value means nothing has been seen yet, so the first value always wins.
    /// </summary>
    private static DateTime? Min(DateTime? current, DateTime value)
    {
        return current is null || current.Value > value ? value : current;
    }

    private static DateTime? Max(DateTime? current, DateTime value)
    {
        return current is null || current.Value < value ? value : current;
    }

    /// <summary>
    /// Runs the async Parquet call on the thread pool and blocks until it finishes, so the
    /// continuation does not depend on the caller's synchronisation context. GetResult rethrows the
    /// original exception rather than an AggregateException.
    /// </summary>
    private static T RunSerializer<T>(Func<Task<T>> action)
    {
        return Task.Run(action).GetAwaiter().GetResult();
    }

    private static void RunSerializer(Func<Task> action)
    {
        Task.Run(action).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Waits without a time limit for the named mutex, runs the action, and releases the mutex only
    /// if the wait returned ownership. Every process in the session that uses the same path shares
    /// the mutex.
    /// </summary>
    private static T WithMutex<T>(string mutexName, Func<T> action)
    {
        using var mutex = new Mutex(initiallyOwned: false, name: mutexName);
        var hasHandle = false;

        try
        {
            try
            {
                hasHandle = mutex.WaitOne(Timeout.Infinite, exitContext: false);
            }
            catch (AbandonedMutexException)
            {
                // The wait still acquired the mutex; writes replace the file atomically.
                hasHandle = true;
            }

            return action();
        }
        finally
        {
            if (hasHandle)
                mutex.ReleaseMutex();
        }
    }

    private static void WithMutex(string mutexName, Action action)
    {
        WithMutex(mutexName, () =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// Hashing the full path gives a valid name of fixed length for any path. The Local prefix
    /// scopes the mutex to the current session, and paths that differ only in letter case hash to
    /// different names.
    /// </summary>
    private static string CreateSafeMutexName(string value)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty));
        return $@"Local\GalteVan.MarketDataCache.{Convert.ToHexString(hash)}";
    }

    /// <summary>
    /// Works for tick series only. For each UTC day it loads prepared candles from the replay cache
    /// or builds and stores them from that day's tick file, keeps candles that start within the
    /// range, and reports progress after each day. It returns the candles sorted by time together
    /// with counts of hits and builds, and checks cancellation per day and inside each day's step.
    /// </summary>
    internal PreparedBacktestReplayReadResult ReadPreparedBacktestReplayCandles(
        MarketDataCacheKey sourceKey,
        string sessionTemplate,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken cancellationToken,
        Action<PreparedBacktestReplayProgress> progress = null)
    {
        if (sourceKey is null
            || sourceKey.DataSeriesType != DataSeriesType.Tick)
        {
            return PreparedBacktestReplayReadResult.Empty;
        }

        var start = EnsureUtc(startUtc);
        var end = EnsureUtc(endUtc);
        // Unlike the tick and bar reads, a default start or end is rejected here.
        if (start == default || end == default || end < start)
            return PreparedBacktestReplayReadResult.Empty;

        // Flushing first puts queued ticks into the source file before its length and write time
        // are compared with the manifest.
        Flush();
        PrunePreparedBacktestReplayCacheOnce();

        // The prepared cache is keyed by the given session template, while source ticks are still
        // read with sourceKey, so one tick file can feed several prepared trees.
        var preparedKey = sourceKey with
        {
            SessionTemplate = string.IsNullOrWhiteSpace(sessionTemplate)
                ? "Default"
                : sessionTemplate.Trim()
        };

        var days = EnumerateDates(start.Date, end.Date).ToList();
        var rows = new List<IHistoricalCandle>();
        var cacheHits = 0;
        var cacheBuilds = 0;

        for (var index = 0; index < days.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var day = days[index];
            var result = ReadOrBuildPreparedReplayDay(
                sourceKey,
                preparedKey,
                day,
                cancellationToken);

            if (result.CacheHit)
                cacheHits++;
            if (result.CacheBuilt)
                cacheBuilds++;

            foreach (var row in result.Rows)
            {
                // A candle is kept based on its start only, so one that starts just before end may
                // close after it.
                if (row.StartUtc < start || row.StartUtc > end)
                    continue;

                var candle = ToCandle(preparedKey, row);
                if (candle is not null)
                    rows.Add(candle);
            }

            progress?.Invoke(new PreparedBacktestReplayProgress(
                index + 1,
                days.Count,
                day,
                result.CacheHit,
                result.CacheBuilt,
                result.Rows.Count));
        }

        rows.Sort((left, right) => left.Time.CompareTo(right.Time));
        // New builds can push the total past the quota, so the prune runs after them; cache hits
        // only update manifests.
        if (cacheBuilds > 0)
            PrunePreparedBacktestReplayCache(
                TimeSpan.FromDays(PreparedReplayRetentionDays),
                PreparedReplayQuotaBytes);

        return new PreparedBacktestReplayReadResult(rows, cacheHits, cacheBuilds);
    }

    /// <summary>
    /// Runs three passes. It deletes prepared files whose day is before the retention cutoff. Then,
    /// if quotaBytes is positive, it deletes least recently used files, oldest day first on ties,
    /// until the total fits. Finally it deletes manifests that cannot be read, are past the cutoff,
    /// or whose Parquet file is gone, unless they record zero rows. Errors stop the prune and are
    /// logged.
    /// </summary>
    internal void PrunePreparedBacktestReplayCache(TimeSpan retention, long quotaBytes)
    {
        var root = Path.Combine(_basePath, PreparedReplayRoot);
        if (!Directory.Exists(root))
            return;

        try
        {
            var now = DateTime.UtcNow;
            // A non-positive retention sets the cutoff to the earliest date, so no day counts as
            // expired.
            var cutoff = retention > TimeSpan.Zero
                ? now.Subtract(retention).Date
                : DateTime.MinValue;
            var files = Directory
                .GetFiles(root, "*.parquet", SearchOption.AllDirectories)
                .Select(CreatePreparedReplayFileInfo)
                .Where(item => item != null)
                .ToList();

            foreach (var expired in files
                         .Where(item => item.DayUtc < cutoff)
                         .ToList())
            {
                DeletePreparedReplayFile(expired.Path);
                files.Remove(expired);
            }

            if (quotaBytes > 0)
            {
                var totalBytes = files.Sum(item => item.Length);
                // Example: with a 10 GB quota and files totalling 12 GB, the least recently used
                // files are deleted one by one until the remaining sum is at most 10 GB.
                foreach (var candidate in files
                             .OrderBy(item => item.LastUsedUtc)
                             .ThenBy(item => item.DayUtc))
                {
                    if (totalBytes <= quotaBytes)
                        break;

                    DeletePreparedReplayFile(candidate.Path);
                    totalBytes -= candidate.Length;
                }
            }

            foreach (var orphanedManifest in Directory
                         .GetFiles(root, "*.manifest.json", SearchOption.AllDirectories))
            {
                // Recovers the Parquet path that sits beside the manifest by swapping the manifest
                // suffix for the Parquet extension.
                var preparedPath = orphanedManifest[..^".manifest.json".Length] + ".parquet";
                var manifest = TryReadPreparedReplayManifest(orphanedManifest);
                if (manifest is not null
                    && manifest.DayUtc.Date >= cutoff
                    && (File.Exists(preparedPath) || manifest.RecordCount == 0))
                {
                    continue;
                }

                File.Delete(orphanedManifest);
            }
        }
        catch (Exception ex)
        {
            LogController.PrintDebug($"[BACKTEST-REPLAY-CACHE] Retention prune skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Works under the prepared file's mutex. A valid manifest serves the cached rows, or none if
    /// it records zero, and a failed read falls through to a rebuild. Without a source file nothing
    /// is built; otherwise the day's priced ticks are sorted, cut into tick candles, and written
    /// with a new manifest.
    /// </summary>
    private PreparedReplayDayResult ReadOrBuildPreparedReplayDay(
        MarketDataCacheKey sourceKey,
        MarketDataCacheKey preparedKey,
        DateTime dayUtc,
        CancellationToken cancellationToken)
    {
        var sourcePath = BuildTickPath(sourceKey, dayUtc);
        var preparedPath = BuildPreparedReplayPath(preparedKey, dayUtc);
        var manifestPath = BuildPreparedReplayManifestPath(preparedPath);

        return WithMutex(CreateSafeMutexName(preparedPath), () =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sourceInfo = File.Exists(sourcePath)
                ? new FileInfo(sourcePath)
                : null;
            var manifest = TryReadPreparedReplayManifest(manifestPath);

            if (IsPreparedReplayDayValid(
                    preparedPath,
                    sourceInfo,
                    dayUtc,
                    manifest))
            {
                try
                {
                    // A zero row count means the day was built empty and no Parquet file exists,
                    // so nothing is read.
                    var cachedRows = manifest!.RecordCount == 0
                        ? new List<MarketBarRow>()
                        : ReadRowsWithoutMutex<MarketBarRow>(preparedPath).ToList();
                    TouchPreparedReplayManifest(manifestPath, manifest);
                    return new PreparedReplayDayResult(cachedRows, CacheHit: true, CacheBuilt: false);
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug(
                        $"[BACKTEST-REPLAY-CACHE] Prepared day read failed for {preparedKey.Symbol} {dayUtc:yyyy-MM-dd}; rebuilding: {ex.Message}");
                }
            }

            if (sourceInfo is null)
                return PreparedReplayDayResult.Empty;

            cancellationToken.ThrowIfCancellationRequested();

            var sourceTicks = ReadRowsWithoutMutex<MarketTickRow>(sourcePath);
            // Only ticks from midnight up to, but not including, the next midnight UTC count.
            // Candles therefore never span a UTC day boundary, and the tick count starts again
            // each day.
            var dayStart = DateTime.SpecifyKind(dayUtc.Date, DateTimeKind.Utc);
            var dayEnd = dayStart.AddDays(1);
            var dayTicks = new List<MarketTickRow>();
            foreach (var tick in sourceTicks)
            {
                if (tick is null
                    || !tick.LastPrice.HasValue
                    || tick.TimestampUtc < dayStart
                    || tick.TimestampUtc >= dayEnd)
                {
                    continue;
                }

                dayTicks.Add(tick);
            }

            dayTicks.Sort((left, right) => left.TimestampUtc.CompareTo(right.TimestampUtc));
            var builtRows = BuildPreparedTickRows(preparedKey, dayTicks);

            cancellationToken.ThrowIfCancellationRequested();
            WritePreparedReplayDay(
                preparedPath,
                manifestPath,
                builtRows,
                sourceInfo,
                dayUtc);

            return new PreparedReplayDayResult(builtRows, CacheHit: false, CacheBuilt: true);
        });
    }

    /// <summary>
    /// Uses the same chunking as BuildTickCandles but produces storable bar rows. TradeCount is the
    /// number of ticks in the chunk, and the caller passes only ticks that have a price.
    /// </summary>
    private static List<MarketBarRow> BuildPreparedTickRows(
        MarketDataCacheKey key,
        IReadOnlyList<MarketTickRow> ticks)
    {
        if (ticks == null || ticks.Count == 0)
            return new List<MarketBarRow>();

        var ticksPerCandle = Math.Max(1, key.DataSeriesValue);
        var rows = new List<MarketBarRow>(((ticks.Count - 1) / ticksPerCandle) + 1);

        for (var start = 0; start < ticks.Count; start += ticksPerCandle)
        {
            var count = Math.Min(ticks.Count, start + ticksPerCandle);
            var firstPrice = ticks[start].LastPrice ?? 0;
            var high = firstPrice;
            var low = firstPrice;
            var last = firstPrice;
            var volume = 0d;
            var bidVolume = 0d;
            var askVolume = 0d;

            for (var index = start; index < count; index++)
            {
                var row = ticks[index];
                var price = row?.LastPrice;
                if (!price.HasValue)
                    continue;

                var value = price.Value;
                high = Math.Max(high, value);
                low = Math.Min(low, value);
                last = value;

                var size = row.LastSize ?? 0;
                volume += size;
                if (size <= 0)
                    continue;

                if (row.BidPrice.HasValue && value <= row.BidPrice.Value)
                    bidVolume += size;
                else if (row.AskPrice.HasValue && value >= row.AskPrice.Value)
                    askVolume += size;
            }

            var first = ticks[start];
            var closed = ticks[count - 1];
            rows.Add(new MarketBarRow
            {
                StartUtc = first.TimestampUtc,
                EndUtc = closed.TimestampUtc,
                Exchange = key.Exchange,
                Symbol = key.Symbol,
                BarType = DataSeriesType.Tick.ToString(),
                BarValue = ticksPerCandle,
                Open = firstPrice,
                High = high,
                Low = low,
                Close = last,
                Volume = volume,
                BidVolume = ToNullableInt(bidVolume),
                AskVolume = ToNullableInt(askVolume),
                TradeCount = count - start,
                IsClosed = closed.TimestampUtc <= DateTime.UtcNow,
                Source = "RithmicPreparedBacktestReplay"
            });
        }

        return rows;
    }

    /// <summary>
    /// Writes the rows through a temporary file, or deletes an old Parquet file when there are no
    /// rows. It then writes a manifest recording the source file's length and last write time, the
    /// row count, and whether the day is sealed, meaning it is before today's UTC date. The
    /// manifest is written last, so it never describes a Parquet file that has not been written
    /// yet.
    /// </summary>
    private void WritePreparedReplayDay(
        string preparedPath,
        string manifestPath,
        IReadOnlyList<MarketBarRow> rows,
        FileInfo sourceInfo,
        DateTime dayUtc)
    {
        var directory = Path.GetDirectoryName(preparedPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var preparedTempPath = $"{preparedPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            if (rows.Count > 0)
            {
                var metadata = new Dictionary<string, string>
                {
                    ["galtevan.schema"] = PreparedReplaySchema,
                    ["galtevan.created_utc"] = DateTime.UtcNow.ToString("O"),
                    ["galtevan.source_length"] = sourceInfo.Length.ToString(CultureInfo.InvariantCulture),
                    ["galtevan.source_write_utc"] = sourceInfo.LastWriteTimeUtc.Ticks
                        .ToString(CultureInfo.InvariantCulture)
                };

                RunSerializer(() => ParquetSerializer.SerializeAsync(
                    rows,
                    preparedTempPath,
                    WriteOptions,
                    metadata,
                    CancellationToken.None));
                File.Move(preparedTempPath, preparedPath, overwrite: true);
            }
            else if (File.Exists(preparedPath))
            {
                File.Delete(preparedPath);
            }

            var now = DateTime.UtcNow;
            var manifest = new PreparedBacktestReplayManifest
            {
                Schema = PreparedReplaySchema,
                DayUtc = DateTime.SpecifyKind(dayUtc.Date, DateTimeKind.Utc),
                SourceLength = sourceInfo.Length,
                SourceLastWriteUtcTicks = sourceInfo.LastWriteTimeUtc.Ticks,
                RecordCount = rows.Count,
                IsSealed = dayUtc.Date < now.Date,
                CreatedUtc = now,
                LastUsedUtc = now
            };
            WritePreparedReplayManifest(manifestPath, manifest);
        }
        finally
        {
            if (File.Exists(preparedTempPath))
                File.Delete(preparedTempPath);
        }
    }

    /// <summary>
    /// Valid only when the schema tag and day match and the Parquet file exists whenever rows are
    /// recorded. With a source file present, its length and last write time must equal the recorded
    /// ones, so any change to the tick file forces a rebuild. Without a source file, only a sealed
    /// manifest for a past day is trusted.
    /// </summary>
    private static bool IsPreparedReplayDayValid(
        string preparedPath,
        FileInfo sourceInfo,
        DateTime dayUtc,
        PreparedBacktestReplayManifest manifest)
    {
        if (manifest is null
            || !string.Equals(manifest.Schema, PreparedReplaySchema, StringComparison.Ordinal)
            || manifest.DayUtc.Date != dayUtc.Date
            || (manifest.RecordCount > 0 && !File.Exists(preparedPath)))
        {
            return false;
        }

        if (sourceInfo is null)
            return manifest.IsSealed && dayUtc.Date < DateTime.UtcNow.Date;

        return manifest.SourceLength == sourceInfo.Length
            && manifest.SourceLastWriteUtcTicks == sourceInfo.LastWriteTimeUtc.Ticks;
    }

    /// <summary>
    /// A missing, unreadable or malformed manifest gives null, which makes validation fail and the
    /// day rebuild.
    /// </summary>
    private static PreparedBacktestReplayManifest TryReadPreparedReplayManifest(
        string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            return JsonSerializer.Deserialize<PreparedBacktestReplayManifest>(
                File.ReadAllText(path, Encoding.UTF8),
                PreparedReplayJsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Refreshes LastUsedUtc only when the stored value is at least six hours old, so pruning order
    /// follows use without rewriting the manifest on every read.
    /// </summary>
    private static void TouchPreparedReplayManifest(
        string path,
        PreparedBacktestReplayManifest manifest)
    {
        var now = DateTime.UtcNow;
        if (manifest is null || now - manifest.LastUsedUtc < PreparedReplayUsageWriteInterval)
            return;

        manifest.LastUsedUtc = now;
        WritePreparedReplayManifest(path, manifest);
    }

    /// <summary>
    /// Writes to a temporary file and moves it over the manifest, so a reader never sees a
    /// half-written manifest.
    /// </summary>
    private static void WritePreparedReplayManifest(
        string path,
        PreparedBacktestReplayManifest manifest)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(
                tempPath,
                JsonSerializer.Serialize(manifest, PreparedReplayJsonOptions),
                Encoding.UTF8);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// Prunes the replay cache only on the first prepared replay read of this instance, using the
    /// standard retention and quota.
    /// </summary>
    private void PrunePreparedBacktestReplayCacheOnce()
    {
        if (Interlocked.Exchange(ref _preparedReplayPruned, 1) != 0)
            return;

        PrunePreparedBacktestReplayCache(
            TimeSpan.FromDays(PreparedReplayRetentionDays),
            PreparedReplayQuotaBytes);
    }

    /// <summary>
    /// Mirrors the symbol folder layout under the replay root and a v1 folder. The series folder
    /// always joins all four parts, so a blank custom name leaves a trailing underscore.
    /// </summary>
    private string BuildPreparedReplayPath(MarketDataCacheKey key, DateTime dayUtc)
    {
        var seriesPart = Sanitize($"{key.DataSeriesType}_{Math.Max(1, key.DataSeriesValue)}_{key.BarType}_{key.CustomBarTypeName}");
        return Path.Combine(
            _basePath,
            PreparedReplayRoot,
            "v1",
            key.IsTestMode ? "test" : "live",
            Sanitize(key.Provider),
            Sanitize(key.Exchange),
            Sanitize(key.Symbol),
            Sanitize(key.SessionTemplate),
            Sanitize(key.TimeZoneId),
            seriesPart,
            $"{dayUtc:yyyyMMdd}.parquet");
    }

    /// <summary>
    /// Turns the Parquet file name into a manifest file with the same day name and a .manifest.json
    /// suffix in the same folder.
    /// </summary>
    private static string BuildPreparedReplayManifestPath(string preparedPath)
    {
        return Path.ChangeExtension(preparedPath, null) + ".manifest.json";
    }

    /// <summary>
    /// Describes a prepared file for pruning. Files not named in yyyyMMdd form, or whose details
    /// cannot be read, give null and are skipped. Last use comes from the manifest, or from the
    /// file's write time when the manifest cannot be read.
    /// </summary>
    private static PreparedReplayFileInfo CreatePreparedReplayFileInfo(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!DateTime.TryParseExact(
                    Path.GetFileNameWithoutExtension(path),
                    "yyyyMMdd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var day))
            {
                return null;
            }

            var manifest = TryReadPreparedReplayManifest(
                BuildPreparedReplayManifestPath(path));
            return new PreparedReplayFileInfo(
                path,
                info.Length,
                DateTime.SpecifyKind(day.Date, DateTimeKind.Utc),
                manifest?.LastUsedUtc ?? info.LastWriteTimeUtc);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes a prepared day's Parquet file and its manifest together, so neither is left behind
    /// by the retention and quota passes.
    /// </summary>
    private static void DeletePreparedReplayFile(string preparedPath)
    {
        if (File.Exists(preparedPath))
            File.Delete(preparedPath);

        var manifestPath = BuildPreparedReplayManifestPath(preparedPath);
        if (File.Exists(manifestPath))
            File.Delete(manifestPath);
    }

    /// <summary>
    /// Value identity over every stored tick field, used to collapse ticks within a batch that
    /// match exactly.
    /// </summary>
    private readonly record struct TickIdentity(
        DateTime TimestampUtc,
        string Exchange,
        string Symbol,
        string EventType,
        double? LastPrice,
        double? LastSize,
        double? BidPrice,
        double? AskPrice,
        double? BidSize,
        double? AskSize)
    {
        public static TickIdentity From(MarketTickRow row)
        {
            return new TickIdentity(
                row.TimestampUtc,
                row.Exchange,
                row.Symbol,
                row.EventType,
                row.LastPrice,
                row.LastSize,
                row.BidPrice,
                row.AskPrice,
                row.BidSize,
                row.AskSize);
        }
    }

    /// <summary>
    /// Dictionary key for one minute bucket: the derived key together with the bucket bounds.
    /// </summary>
    private readonly record struct DerivedMinuteKey(
        MarketDataCacheKey Key,
        DateTime StartUtc,
        DateTime EndUtc);

    /// <summary>
    /// Holds open, high, low, close and volume state for one bucket. Callers hold Sync around every
    /// use of Add, Closed and ToRow.
    /// </summary>
    private sealed class DerivedMinuteAccumulator
    {
        private readonly MarketDataCacheKey _key;
        private readonly DateTime _startUtc;
        private readonly DateTime _endUtc;
        private double _open;
        private double _high;
        private double _low;
        private double _close;
        private double _volume;
        private double _bidVolume;
        private double _askVolume;
        private int _tradeCount;
        private bool _hasVolume;

        public DerivedMinuteAccumulator(
            MarketDataCacheKey key,
            DateTime startUtc,
            DateTime endUtc)
        {
            _key = key;
            _startUtc = startUtc;
            _endUtc = endUtc;
        }

        public object Sync { get; } = new();

        /// <summary>
        /// Set once by a flush and never cleared; a closed accumulator takes no more trades and
        /// gets replaced.
        /// </summary>
        public bool Closed { get; set; }

        /// <summary>
        /// The first trade sets open, high and low, and later trades widen high and low. Volume
        /// adds only positive sizes, and _hasVolume lets ToRow tell no volume apart from zero
        /// volume.
        /// </summary>
        public void Add(
            double price,
            double volume,
            double bidVolume,
            double askVolume)
        {
            if (_tradeCount == 0)
            {
                _open = price;
                _high = price;
                _low = price;
            }
            else
            {
                _high = Math.Max(_high, price);
                _low = Math.Min(_low, price);
            }

            _close = price;
            if (volume > 0)
            {
                _volume += volume;
                _hasVolume = true;
            }

            _bidVolume += bidVolume;
            _askVolume += askVolume;
            _tradeCount++;
        }

        /// <summary>
        /// Builds the one-minute bar row tagged as derived from ticks. It counts as closed only
        /// when the bucket's end has passed, so a row taken mid-minute stays open until a later
        /// merge.
        /// </summary>
        public MarketBarRow ToRow()
        {
            return new MarketBarRow
            {
                StartUtc = _startUtc,
                EndUtc = _endUtc,
                Exchange = _key.Exchange,
                Symbol = _key.Symbol,
                BarType = DataSeriesType.Minute.ToString(),
                BarValue = 1,
                Open = _open,
                High = _high,
                Low = _low,
                Close = _close,
                Volume = _hasVolume ? _volume : null,
                BidVolume = ToNullableInt(_bidVolume),
                AskVolume = ToNullableInt(_askVolume),
                TradeCount = _tradeCount,
                IsClosed = _endUtc <= DateTime.UtcNow,
                Source = "DerivedFromTicks"
            };
        }
    }

    /// <summary>
    /// Rows for one day plus whether they came from the cache or were rebuilt; Empty means neither
    /// happened.
    /// </summary>
    private sealed record PreparedReplayDayResult(
        IReadOnlyList<MarketBarRow> Rows,
        bool CacheHit,
        bool CacheBuilt)
    {
        public static PreparedReplayDayResult Empty { get; } =
            new(Array.Empty<MarketBarRow>(), CacheHit: false, CacheBuilt: false);
    }

    /// <summary>
    /// Length, file-name day and last-use time of one prepared file, which are the inputs to the
    /// retention and quota passes.
    /// </summary>
    private sealed record PreparedReplayFileInfo(
        string Path,
        long Length,
        DateTime DayUtc,
        DateTime LastUsedUtc);
}
