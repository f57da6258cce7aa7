using System;
using System.Security.Cryptography;

namespace GalteVan.Core.Marketplace.Contracts
{
    /// <summary>
    /// Represents access information for a seller to connect to the remote marketplace synchronization service
    /// and share orders with buyers.
    /// </summary>
    /// <param name="ListingPublicId">
    /// The public identifier of the marketplace listing.
    /// </param>
    /// <param name="ListingVersion">
    /// The snapshot version of the marketplace listing.
    /// </param>
    /// <param name="RelayIngestUrl">
    /// The URL for the seller to connect to the remote marketplace synchronization service for posting orders.
    /// </param>
    /// <param name="AccessToken">
    /// The access token for the seller to authenticate with the remote marketplace synchronization service.
    /// </param>
    /// <param name="ExpiresAtUtc">
    /// The expiration time of the access token in UTC.
    /// </param>
    public sealed record MarketplacePublisherAccessDescriptor(
        Guid ListingPublicId,
        string ListingVersion,
        Uri RelayIngestUrl,
        string AccessToken,
        DateTimeOffset ExpiresAtUtc);
}
