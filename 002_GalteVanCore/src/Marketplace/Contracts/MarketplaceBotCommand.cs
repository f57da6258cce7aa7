using System;
using System.Linq;
using System.Security.Cryptography;

namespace GalteVan.Core.Marketplace.Contracts
{
    /// <summary>
    /// Represents a command from the remote marketplace synchronization service.
    /// </summary>
    public sealed record MarketplaceBotCommand
    {
        /// <summary>
        /// Gets the public identifier of the command.
        /// </summary>
        public required Guid CommandPublicId { get; init; }

        /// <summary>
        /// Gets the sequence number of the command.
        /// </summary>
        public required long Sequence { get; init; }

        /// <summary>
        /// Gets the public identifier of the entitlement.
        /// </summary>
        public required Guid EntitlementPublicId { get; init; }

        /// <summary>
        /// Gets the command.
        /// </summary>
        public required string Command { get; init; }

        /// <summary>
        /// Gets the UTC timestamp of when the remote server created the command.
        /// </summary>
        public required DateTimeOffset CreatedAtUtc { get; init; }
    }
}
