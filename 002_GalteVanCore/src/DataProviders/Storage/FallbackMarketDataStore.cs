/*
 * Combines two stores. Writes go to the primary and reach the fallback only when the primary
 * throws. Reads prefer the primary's file and turn to the fallback when that file is missing or
 * its read throws. Each failure is logged with its exception before switching, and exceptions from
 * the fallback itself are not caught.
 */
using System;
using System.Collections.Generic;
using GalteVan.Core.Controllers;
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Storage;

public sealed class FallbackMarketDataStore : IMarketDataStore
{
    private readonly IMarketDataStore _fallback;
    private readonly IMarketDataStore _primary;

    public FallbackMarketDataStore(IMarketDataStore primary, IMarketDataStore fallback)
    {
        _primary = primary;
        _fallback = fallback;
    }

    /// <summary>
    /// For example, "Parquet+CSV" for a Parquet primary with a CSV fallback.
    /// </summary>
    public string Name => _primary.Name + "+" + _fallback.Name;
    public string Extension => _primary.Extension;

    public bool Exists(string fileBasePath)
    {
        return _primary.Exists(fileBasePath) || _fallback.Exists(fileBasePath);
    }

    public IReadOnlyList<IHistoricalCandle> Read(string fileBasePath, string mutexName)
    {
        // The primary wins whenever its file exists, no matter which store was written last.
        if (!_primary.Exists(fileBasePath))
        {
            return _fallback.Read(fileBasePath, mutexName);
        }

        try
        {
            return _primary.Read(fileBasePath, mutexName);
        }
        catch (Exception exc)
        {
            LogController.PrintDebug($"Market data read failed for {_primary.Name}; using {_fallback.Name}. {exc}");
            // Checked first, so a failed primary read with no fallback file yields an empty list.
            return _fallback.Exists(fileBasePath)
                ? _fallback.Read(fileBasePath, mutexName)
                : Array.Empty<IHistoricalCandle>();
        }
    }

    public void Write(string fileBasePath, IEnumerable<IHistoricalCandle> candles, string mutexName)
    {
        try
        {
            _primary.Write(fileBasePath, candles, mutexName);
        }
        catch (Exception exc)
        {
            LogController.PrintDebug($"Market data write failed for {_primary.Name}; using {_fallback.Name}. {exc}");
            _fallback.Write(fileBasePath, candles, mutexName);
        }
    }
}
