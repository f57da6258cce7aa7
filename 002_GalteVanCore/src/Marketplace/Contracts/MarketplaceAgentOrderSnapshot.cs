using System;
using System.Collections.Generic;

namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Current working orders and net positions for an agent-tracked account.
///
/// Schema version 1 reports order and position state only. It does not imply fill, pending-order,
/// stop-loss, profit, duration, drawdown, or other performance-metric support.
/// </summary>
public sealed record MarketplaceAgentOrderSnapshot
{
    /// <summary>Wire-contract version.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Listing public ID.</summary>
    public required Guid ListingPublicId { get; init; }

    /// <summary>Listing version.</summary>
    public required string ListingVersion { get; init; }

    /// <summary>Bounded source generation.</summary>
    public Guid SourceGenerationPublicId { get; init; }

    /// <summary>Publisher session.</summary>
    public required Guid PublisherSessionPublicId { get; init; }

    /// <summary>Entry sequence this snapshot includes through.</summary>
    public required long ThroughSequence { get; init; }

    /// <summary>Observation time in UTC.</summary>
    public required DateTimeOffset ObservedAtUtc { get; init; }

    /// <summary>Current working orders (distinct from fills).</summary>
    public IReadOnlyList<MarketplaceAgentWorkingOrder> WorkingOrders { get; init; } =
        Array.Empty<MarketplaceAgentWorkingOrder>();

    /// <summary>Net open positions.</summary>
    public IReadOnlyList<MarketplaceAgentNetPosition> Positions { get; init; } =
        Array.Empty<MarketplaceAgentNetPosition>();

    /// <summary>Publisher session status.</summary>
    public MarketplacePublisherStatus? PublisherStatus { get; init; }
}
