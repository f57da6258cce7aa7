using System;

namespace GalteVan.Core.Marketplace.Contracts;

/// <summary>
/// Current publisher entry-runtime status.
/// </summary>
public sealed record MarketplacePublisherStatus
{
    /// <summary>Listing public ID.</summary>
    public required Guid ListingPublicId { get; init; }

    /// <summary>Listing version.</summary>
    public required string ListingVersion { get; init; }

    /// <summary>Source generation.</summary>
    public Guid SourceGenerationPublicId { get; init; }

    /// <summary>Publisher session public ID.</summary>
    public required Guid PublisherSessionPublicId { get; init; }

    /// <summary>Current entry-runtime state.</summary>
    public required MarketplacePublisherRunState State { get; init; }

    /// <summary>Whether a configured entry can be evaluated.</summary>
    public bool CanAcceptEntries { get; init; }

    /// <summary>Optional non-secret reason.</summary>
    public string? Detail { get; init; }

    /// <summary>Observation time in UTC.</summary>
    public required DateTimeOffset ObservedAtUtc { get; init; }
}
