/*
 * Persists historical candles as Parquet files, one per base path, using the Parquet serializer
 * with HistoricalCandleParquetRow as the row shape. Write maps candles to rows with ToRow,
 * serializes them to a temp file with schema metadata and moves that file over the target. Read
 * deserializes rows and rebuilds Candle objects with ToCandle. Both run under a named mutex
 * derived from the caller's name exactly as in the CSV store, so both stores share one lock per
 * name. The async serializer calls are run to completion through RunSerializer.
 */
using System.IO.Compression;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;
using GalteVan.Core.Interfaces;
using Parquet;
using Parquet.Serialization;

namespace GalteVan.Core.DataProviders.Storage;

/// <summary>
/// Parquet storage for market-data candles. Writes are compressed, atomic and mutex-protected.
/// </summary>
public sealed class ParquetMarketDataStore : IMarketDataStore
{
    /// <summary>
    /// Uses Zstd at its smallest-size level, with row groups of up to 500,000 rows: 1,200,000
    /// candles would be written as three groups.
    /// </summary>
    private static readonly ParquetOptions WriteOptions = new()
    {
        CompressionMethod = CompressionMethod.Zstd,
        CompressionLevel = CompressionLevel.SmallestSize,
        RowGroupSize = 500_000
    };

    /// <summary>
    /// Column names are matched to row properties regardless of case.
    /// </summary>
    private static readonly ParquetOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    public string Name => "Parquet";
    public string Extension => ".parquet";

    public bool Exists(string fileBasePath) => File.Exists(GetPath(fileBasePath));

    public IReadOnlyList<IHistoricalCandle> Read(string fileBasePath, string mutexName)
    {
        var path = GetPath(fileBasePath);

        // A missing file returns an empty list without taking the mutex.
        if (!File.Exists(path))
        {
            return Array.Empty<IHistoricalCandle>();
        }

        // Rows are deserialized and mapped to candles before the mutex is released.
        return WithMutex(
            mutexName,
            () => RunSerializer(() => ParquetSerializer.DeserializeAsync<HistoricalCandleParquetRow>(
                path,
                ReadOptions))
                .Data
                .Select(ToCandle)
                .Cast<IHistoricalCandle>()
                .ToList());
    }

    public void Write(string fileBasePath, IEnumerable<IHistoricalCandle> candles, string mutexName)
    {
        var path = GetPath(fileBasePath);
        var dir = Path.GetDirectoryName(path);

        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        WithMutex(mutexName, () =>
        {
            // Null candles are skipped, and a null sequence gives zero rows.
            var rows = (candles ?? Enumerable.Empty<IHistoricalCandle>())
                .Where(x => x != null)
                .Select(ToRow)
                .ToList();

            var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                // Stored as file key-value metadata: a schema tag and the UTC write time in
                // round-trip "O" format.
                var metadata = new Dictionary<string, string>
                {
                    ["galtevan.schema"] = "historical-candle-v2",
                    ["galtevan.created_utc"] = DateTime.UtcNow.ToString("O")
                };

                RunSerializer(() => ParquetSerializer.SerializeAsync(
                    rows,
                    tempPath,
                    WriteOptions,
                    metadata));

                // The move overwrites any earlier file. After it the temp path is gone, so the
                // finally block only deletes a temp left by a failed serialize or move.
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        });
    }

    private static HistoricalCandleParquetRow ToRow(IHistoricalCandle candle)
    {
        // Without provenance, Origin and QualityFlags are stored as 0.
        var provenance = candle as IHistoricalCandleProvenance;
        return new HistoricalCandleParquetRow
        {
            Time = candle.Time,
            Sequence = candle.Sequence,
            Count = candle.Count,
            Open = candle.Open,
            High = candle.High,
            Low = candle.Low,
            Close = candle.Close,
            Volume = candle.Volume,
            VWAP = candle.VWAP,
            BidVolume = candle.BidVolume,
            AskVolume = candle.AskVolume,
            ImpVolatility = candle.ImpVolatility,
            OpenInterest = candle.OpenInterest,
            IsClosed = candle.IsClosed,
            Origin = provenance != null ? (int)provenance.Origin : 0,
            QualityFlags = provenance != null ? (int)provenance.QualityFlags : 0
        };
    }

    private static Candle ToCandle(HistoricalCandleParquetRow row)
    {
        // Both a null Origin and a number outside the enum end up as default(CandleOrigin), the
        // enum's zero value.
        var origin = Enum.IsDefined(typeof(CandleOrigin), row.Origin.GetValueOrDefault())
            ? (CandleOrigin)row.Origin.GetValueOrDefault()
            : default;

        // Only Time is stored, so EventTime and CloseTime are rebuilt from it; it reads as UTC, the
        // zone it is written in. A missing IsClosed reads as true.
        var time = DateTime.SpecifyKind(row.Time, DateTimeKind.Utc);
        // Symbol is not stored, so it is left unset on read. QualityFlags is cast without a check,
        // so combined flag bits come back as written.
        return new Candle
        {
            Time = time,
            EventTime = time,
            CloseTime = time,
            Sequence = row.Sequence,
            Count = row.Count,
            Open = row.Open,
            High = row.High,
            Low = row.Low,
            Close = row.Close,
            Volume = row.Volume,
            VWAP = row.VWAP,
            BidVolume = row.BidVolume,
            AskVolume = row.AskVolume,
            ImpVolatility = row.ImpVolatility,
            OpenInterest = row.OpenInterest,
            IsClosed = row.IsClosed ?? true,
            Origin = origin,
            QualityFlags = (CandleQualityFlags)(row.QualityFlags ?? 0)
        };
    }

    private static string GetPath(string fileBasePath)
        => fileBasePath.EndsWith(".parquet", StringComparison.OrdinalIgnoreCase)
            ? fileBasePath
            : fileBasePath + ".parquet";

    /// <summary>
    /// Task.Run starts the async call on a pool thread, so its continuations do not need the
    /// caller's synchronization context while the caller blocks. GetResult rethrows the original
    /// exception rather than an AggregateException, and the calling thread keeps the mutex
    /// throughout.
    /// </summary>
    private static T RunSerializer<T>(Func<Task<T>> action)
        => Task.Run(action).GetAwaiter().GetResult();

    private static void RunSerializer(Func<Task> action)
        => Task.Run(action).GetAwaiter().GetResult();

    /// <summary>
    /// Acquire, run and release all stay on the calling thread, as Mutex requires for ReleaseMutex.
    /// An exception from the action still reaches the finally block and releases the lock.
    /// </summary>
    private static T WithMutex<T>(string mutexName, Func<T> action)
    {
        using var mutex = new Mutex(false, CreateSafeMutexName(mutexName));
        var locked = false;

        try
        {
            try
            {
                locked = mutex.WaitOne(Timeout.Infinite, false);
            }
            catch (AbandonedMutexException)
            {
                // The wait still acquired the mutex; writes replace the file atomically.
                locked = true;
            }

            return action();
        }
        finally
        {
            if (locked)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    private static void WithMutex(string mutexName, Action action)
    {
        WithMutex<bool>(mutexName, () =>
        {
            action();
            return true;
        });
    }

    /// <summary>
    /// Any non-blank name maps to "Local\GalteVan.MarketData." plus 64 uppercase hex digits, in the
    /// current session's namespace.
    /// </summary>
    private static string CreateSafeMutexName(string mutexName)
    {
        if (string.IsNullOrWhiteSpace(mutexName))
        {
            return @"Local\GalteVan.MarketData.Empty";
        }

        var bytes = System.Text.Encoding.UTF8.GetBytes(mutexName);
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        return @"Local\GalteVan.MarketData." + Convert.ToHexString(hash);
    }
}
