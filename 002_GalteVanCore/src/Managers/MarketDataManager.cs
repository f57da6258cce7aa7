/*
 * Reports the result of repairing missing candles as a status plus counts of discovered,
 * authoritative, failed and unqueried ranges. AllCandidateRangesAuthoritativelyQueried also
 * requires zero failed and zero unqueried ranges on top of Complete. NotRequested is one shared
 * all-zero instance.
 */
using System.Collections.Concurrent;
using GalteVan.Chart;
using GalteVan.Model.Model;

namespace GalteVan.Core.Managers;

public enum MissingCandleRepairStatus
{
    NotRequested = 0,
    Complete,
    Skipped,
    Incomplete,
    Failed
}

public sealed record MissingCandleRepairOutcome(
    MissingCandleRepairStatus Status,
    int DiscoveredRangeCount,
    int AuthoritativeRangeCount,
    int FailedRangeCount,
    int UnqueriedRangeCount)
{
    public static MissingCandleRepairOutcome NotRequested { get; } =
        new(MissingCandleRepairStatus.NotRequested, 0, 0, 0, 0);

    public bool IsComplete => Status == MissingCandleRepairStatus.Complete;
    public bool AllCandidateRangesAuthoritativelyQueried =>
        IsComplete && FailedRangeCount == 0 && UnqueriedRangeCount == 0;
}
