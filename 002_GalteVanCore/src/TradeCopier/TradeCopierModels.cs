/*
 * Declares the trade copier's copy mode, status and log-level enums, plus an internal kind for
 * working-order changes that is visible only within its assembly.
 */
namespace GalteVan.Core.TradeCopier
{
    public enum CopyMode
    {
        Execution,
        FastMarket,
        Order,
        Position
    }

    public enum CopyOrderStatus
    {
        Pending,
        Processing,
        Completed,
        Failed,
        Skipped,
        PartiallyFilled
    }

    public enum TradeCopierStatus
    {
        Initializing,
        Running,
        Stopped,
        Error
    }

    internal enum TradeCopierWorkingOrderMutationKind
    {
        Change,
        Cancel
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
