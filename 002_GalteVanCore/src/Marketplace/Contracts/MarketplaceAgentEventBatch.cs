/*
 * Carries one batch of agent order events for a listing from a publisher session, with an optional
 * order snapshot and publisher status; every member is init-only.
 */
using System.Collections.Generic;

namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Représente un lot ordonné d'événements avec lequel la plateforme reconstruit la timeline.
/// </summary>
public sealed record MarketplaceAgentEventBatch
{
    public int SchemaVersion { get; init; } = 1;
    public required Guid BatchPublicId { get; init; }
    public required Guid ListingPublicId { get; init; }
    public required string ListingVersion { get; init; }
    public Guid SourceGenerationPublicId { get; init; }
    public required Guid PublisherSessionPublicId { get; init; }
    public required DateTimeOffset SentAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a batch built without setting events does not hold a null
    /// list.
    /// </summary>
    public IReadOnlyList<MarketplaceAgentOrderEvent> Events { get; init; } = [];
    public MarketplaceAgentOrderSnapshot? Snapshot { get; init; }
    public MarketplacePublisherStatus? PublisherStatus { get; init; }
}
