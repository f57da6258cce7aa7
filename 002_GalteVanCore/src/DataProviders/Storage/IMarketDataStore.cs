/*
 * Describes a named candle file format. A base path plus Extension locates a file, and reads and
 * writes also take a mutex name.
 */
using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Storage;

public interface IMarketDataStore
{
    string Name { get; }
    string Extension { get; }
    bool Exists(string fileBasePath);
    IReadOnlyList<IHistoricalCandle> Read(string fileBasePath, string mutexName);
    void Write(string fileBasePath, IEnumerable<IHistoricalCandle> candles, string mutexName);
}
