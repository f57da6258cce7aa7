using System;
using System.Linq;
using System.Security.Cryptography;

namespace GalteVan.Core.Marketplace.Contracts
{
    /// <summary>
    /// Buyer counterpart of the publisher descriptor. Every member is required, so an object
    /// initializer that omits one fails to compile. Stream and backfill each have their own URL,
    /// and both use the single AccessToken, which is valid until AccessTokenExpiresAtUtc. Being a
    /// record, two descriptors compare equal when all members match, token included.
    /// </summary>
    public sealed record MarketplaceBuyerAccessDescriptor
    {
        /// <summary>
        /// Gets the public identifier of the marketplace listing.
        /// </summary>
        public required Guid ListingPublicId { get; init; }

        /// <summary>
        /// Gets the snapshot version of the marketplace listing.
        /// </summary>
        public required string ListingVersion { get; init; }

        /// <summary>
        /// Gets the URL for the buyer to connect to the remote marketplace synchronization service for streaming orders.
        /// </summary>
        public required Uri AgentOrderStreamUrl { get; init; }

        /// <summary>
        /// Gets the URL for the buyer to backfill order data from the remote marketplace synchronization service.
        /// </summary>
        public required Uri AgentOrderBackfillUrl { get; init; }

        /// <summary>
        /// Gets the access token for the buyer to authenticate with the remote marketplace synchronization service.
        /// </summary>
        public required string AccessToken { get; init; }

        /// <summary>
        /// Gets the expiration time of the access token.
        /// </summary>
        public required DateTimeOffset AccessTokenExpiresAtUtc { get; init; }

        /// <summary>
        /// Gets the public identifier of the entitlement.
        /// </summary>
        public required Guid EntitlementPublicId { get; init; }

        /// <summary>
        /// Gets the public identifier of the device.
        /// </summary>
        public required Guid DevicePublicId { get; init; }
    }
}
