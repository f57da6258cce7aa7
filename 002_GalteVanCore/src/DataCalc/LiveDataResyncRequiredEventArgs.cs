/*
 * Carries the details of a live-data backlog event: the context name, how many ticks and batches
 * were pending, how many ticks were rejected, and a reason.
 */
namespace GalteVan.Core.DataCalc;

public sealed class LiveDataResyncRequiredEventArgs : EventArgs
{
    public LiveDataResyncRequiredEventArgs(
        string contextName,
        int pendingTickCount,
        int pendingBatchCount,
        int rejectedTickCount,
        string reason)
    {
        ContextName = contextName ?? string.Empty;
        PendingTickCount = pendingTickCount;
        PendingBatchCount = pendingBatchCount;
        RejectedTickCount = rejectedTickCount;
        // Null inputs become an empty name or a default reason, so handlers can read both strings
        // without null checks.
        Reason = reason ?? "live data backlog exceeded";
    }

    public string ContextName { get; }

    public int PendingTickCount { get; }

    public int PendingBatchCount { get; }

    public int RejectedTickCount { get; }

    public string Reason { get; }
}
