/*
 * Groups mutable input settings (symbol, series type and value, UTC period, provider id, test
 * flag) with an immutable result carrying candle, snapshot and file counts plus an optional
 * period.
 */
using System;

namespace GalteVan.Core.DataProviders.Hyperliquid.Archive
{
    using Core.Enums;

    public sealed class HyperliquidArchiveBuildRequest
    {
        public string Symbol { get; set; }
        public DataSeriesType DataSeriesType { get; set; }
        public int DataSeriesValue { get; set; }
        public DateTime PeriodStartUtc { get; set; }
        public DateTime PeriodEndUtc { get; set; }
        public int DataProviderId { get; set; }
        public bool IsTestMode { get; set; }
    }

    /// <summary>
    /// As a positional record, its values are set only at construction, and two results holding
    /// equal values compare as equal.
    /// </summary>
    public sealed record HyperliquidArchiveBuildResult(
        int CandleCount,
        int SnapshotCount,
        int FilesFound,
        int FilesMissing,
        DateTime? PeriodStartUtc,
        DateTime? PeriodEndUtc);
}
