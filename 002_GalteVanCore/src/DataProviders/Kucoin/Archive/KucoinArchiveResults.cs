/*
 * Describes a KuCoin archive build. The mutable request names the symbol, market, data kind,
 * series and a UTC period, and the immutable result record reports candle and file counts for the
 * build.
 */
using GalteVan.Core.Enums;

using System;

namespace GalteVan.Core.DataProviders.Kucoin.Archive;

public sealed class KucoinArchiveBuildRequest
{
    public string Symbol { get; set; }
    public KucoinArchiveMarket Market { get; set; }
    public KucoinArchiveDataKind DataKind { get; set; }
    public DataSeriesType DataSeriesType { get; set; }
    public int DataSeriesValue { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
    public int DataProviderId { get; set; }
    public bool IsTestMode { get; set; }
}

/// <summary>
/// Unlike in the request, the period bounds here are nullable, and the symbol is reported twice:
/// once as a cache symbol and once as an archive symbol.
/// </summary>
public sealed record KucoinArchiveBuildResult(
    int CandleCount,
    int FilesFound,
    int FilesMissing,
    int FilesDownloaded,
    DateTime? PeriodStartUtc,
    DateTime? PeriodEndUtc,
    string CacheSymbol,
    string ArchiveSymbol);
