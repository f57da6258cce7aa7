/*
 * Declares market depth access as an async snapshot query for an instrument at a given depth. The
 * streaming extension adds update events, subscription ensure and release calls, and a synchronous
 * snapshot lookup.
 */
using GalteVan.Model.Model;

namespace GalteVan.Core.DataProviders.MarketDepth;

public interface IMarketDepthProvider
{
    Task<MarketDepthSnapshot> GetMarketDepthAsync(Instrument instrument, int depth, CancellationToken cancellationToken = default);
}

public interface IStreamingMarketDepthProvider : IMarketDepthProvider
{
    event EventHandler<MarketDepthUpdatedEventArgs> MarketDepthUpdated;
    Task EnsureMarketDepthSubscriptionAsync(Instrument instrument, int depth, CancellationToken cancellationToken = default);
    void ReleaseMarketDepthSubscription(Instrument instrument, int depth = 1);
    /// <summary>
    /// The bool result reports whether a snapshot was found, so callers can read one without
    /// awaiting.
    /// </summary>
    bool TryGetMarketDepthSnapshot(Instrument instrument, out MarketDepthSnapshot snapshot);
}
