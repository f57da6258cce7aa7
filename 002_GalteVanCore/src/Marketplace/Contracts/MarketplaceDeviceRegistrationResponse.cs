using System;
using System.Security.Cryptography;

namespace GalteVan.Core.Marketplace.Contracts
{
    /// <summary>
    /// Represents the data returned to the device when the device has been registered with the remote
    /// marketplace synchronization service.
    /// </summary>
    /// <param name="ListingPublicId">
    /// The public identifier of the marketplace listing.
    /// </param>
    /// <param name="AlreadyRegistered">
    /// Whether the device was already registered.
    /// </param>
    /// <param name="Label">
    /// The human-readable label associated with the device.
    /// </param>
    /// <param name="FirstSeenAtUtc">
    /// The UTC timestamp of when the device was first seen by the remote service.
    /// </param>
    /// <param name="LastSeenAtUtc">
    /// The UTC timestamp of when the device was last seen by the remote service.
    /// </param>
    public sealed record MarketplaceDeviceRegistrationResponse(
        Guid ListingPublicId,
        bool AlreadyRegistered,
        string Label,
        DateTimeOffset FirstSeenAtUtc,
        DateTimeOffset LastSeenAtUtc);
}
