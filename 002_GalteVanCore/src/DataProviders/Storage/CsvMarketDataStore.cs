/*
 * Stores historical candles as one comma-separated file per base path, reading and writing Candle
 * rows through CsvDataReader and CsvDataWriter. Read and Write both run under a named system mutex
 * built from the caller's mutex name, so callers passing the same name in this or another process
 * of the session take turns. A write goes to a unique temporary file that then replaces the
 * target. ToCandle copies each incoming candle into a Candle before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GalteVan.Core.DataProviders.DataReaders.Csv;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.MapHeaders;
using GalteVan.Core.DataProviders.DataWriters.Csv.Map.DxFeed.MapHeaders;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Storage;

public sealed class CsvMarketDataStore : IMarketDataStore
{
    public string Name => "CSV";
    public string Extension => ".csv";

    public bool Exists(string fileBasePath)
    {
        return File.Exists(GetPath(fileBasePath));
    }

    public IReadOnlyList<IHistoricalCandle> Read(string fileBasePath, string mutexName)
    {
        string path = GetPath(fileBasePath);
        // This check runs before the mutex is taken, so a missing file returns an empty list at
        // once, without waiting.
        if (!File.Exists(path))
        {
            return Array.Empty<IHistoricalCandle>();
        }

        // The list is built inside the lock, so the whole file is parsed before the mutex is
        // released.
        return WithMutex(mutexName, () => CsvDataReader<Candle, HistoricalCandleReadMapHeader>
            .Read(path, true, ",")
            .Cast<IHistoricalCandle>()
            .ToList());
    }

    public void Write(string fileBasePath, IEnumerable<IHistoricalCandle> candles, string mutexName)
    {
        string path = GetPath(fileBasePath);
        string directory = Path.GetDirectoryName(path);
        // A bare name such as "ES" has an empty directory part and skips this step. The directory
        // is created outside the lock.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        WithMutex(mutexName, () =>
        {
            // Candles are enumerated under the lock. A null sequence gives zero rows, and null
            // items are dropped.
            var rows = (candles ?? Enumerable.Empty<IHistoricalCandle>())
                .Where(candle => candle != null)
                .Select(ToCandle)
                .ToList();
            // The temp file sits beside the target, e.g. data/ES.csv.<32 hex digits>.tmp, so the
            // move is a rename within one folder.
            string tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                CsvDataWriter<Candle, HistoricalCandleWriteMapHeader>.Write(tempPath, rows, true, ",");
                File.Move(tempPath, path, true);
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only removes
                // what a failed write or move left behind.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        });
    }

    private static Candle ToCandle(IHistoricalCandle candle)
    {
        // Candles that do not implement the provenance interface get Unknown origin and no quality
        // flags.
        var provenance = candle as IHistoricalCandleProvenance;
        return new Candle
        {
            Symbol = candle.Symbol,
            EventTime = candle.EventTime,
            Time = candle.Time,
            CloseTime = candle.CloseTime,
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
            Origin = provenance?.Origin ?? GalteVan.Chart.Interfaces.CandleOrigin.Unknown,
            QualityFlags = provenance?.QualityFlags ?? GalteVan.Chart.Interfaces.CandleQualityFlags.None
        };
    }

    /// <summary>
    /// Appends .csv unless the path already ends with it in any case: "ES" becomes "ES.csv" and
    /// "ES.CSV" stays as is. A null path throws here.
    /// </summary>
    private static string GetPath(string fileBasePath)
    {
        return fileBasePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
            ? fileBasePath
            : fileBasePath + ".csv";
    }

    /// <summary>
    /// Waits with no timeout; ReleaseMutex is called only if WaitOne returned or reported the
    /// mutex abandoned, so an exception before acquiring does not release a mutex that is not held.
    /// </summary>
    private static T WithMutex<T>(string mutexName, Func<T> action)
    {
        using Mutex mutex = new Mutex(false, CreateSafeMutexName(mutexName));
        bool lockTaken = false;
        try
        {
            try
            {
                lockTaken = mutex.WaitOne(Timeout.Infinite, false);
            }
            catch (AbandonedMutexException)
            {
                // The wait still acquired the mutex; writes replace the file atomically.
                lockTaken = true;
            }

            // The action runs on the calling thread, which owns the mutex and must be the one to
            // release it.
            return action.Invoke();
        }
        finally
        {
            if (lockTaken)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    private static void WithMutex(string mutexName, Action action)
    {
        WithMutex(mutexName, () =>
        {
            action.Invoke();
            return true;
        });
    }

    /// <summary>
    /// Hashing gives a fixed 64-digit hex suffix whatever characters the caller used, so a
    /// backslash or a long name cannot break mutex creation. The Parquet store builds names the
    /// same way, so one mutex name locks both stores. Null or blank names all share the one Empty
    /// mutex.
    /// </summary>
    private static string CreateSafeMutexName(string mutexName)
    {
        if (string.IsNullOrWhiteSpace(mutexName))
        {
            return @"Local\GalteVan.MarketData.Empty";
        }

        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(mutexName));
        return @"Local\GalteVan.MarketData." + Convert.ToHexString(bytes);
    }
}
