/*
 * Declares the states of a marketplace follower runtime, with Stopped as the zero default.
 */
using System.Collections.Concurrent;

namespace GalteVan.Core.Marketplace
{
    public enum MarketplaceFollowerRuntimeState
    {
        Stopped,
        Starting,
        WaitingForPublisherFlat,
        Running,
        EntryBlocked,
        FillDrift,
        SafetyStopped,
        Faulted
    }
}
