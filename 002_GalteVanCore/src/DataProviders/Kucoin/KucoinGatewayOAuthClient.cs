using System;
using System.Text;

namespace GalteVan.Core.DataProviders.Kucoin
{
    /// <summary>
    /// Stable command identity for replaying a broker mutation after a crash,
    /// timeout, or ambiguous transport failure. The connection identity keeps the
    /// same user request retry-safe while preventing command-id collisions across
    /// independently configured accounts.
    /// </summary>
    public static class KucoinGatewayCommandId
    {
        /// <summary>
        /// The same inputs always give the same id, for example "hx-" followed by 64 lowercase hex
        /// characters.
        /// </summary>
        public static string Create(string connectionId, string operation, string stableMutationIdentity)
        {
            if (string.IsNullOrWhiteSpace(connectionId)) throw new ArgumentException("A gateway connection id is required.", nameof(connectionId));
            if (string.IsNullOrWhiteSpace(operation)) throw new ArgumentException("A mutation operation is required.", nameof(operation));
            if (string.IsNullOrWhiteSpace(stableMutationIdentity)) throw new ArgumentException("A stable mutation identity is required.", nameof(stableMutationIdentity));

            // Only the operation is lower-cased, so "Cancel" and "cancel" match, but connection
            // ids and identities remain case-sensitive. A newline separates the parts.
            var canonical = string.Join('\n', connectionId.Trim(), operation.Trim().ToLowerInvariant(), stableMutationIdentity.Trim());
            var hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
            return "hx-" + Convert.ToHexString(hash).ToLowerInvariant();
        }
    }

    /// <summary>
    /// The transport factory is process-wide and set through Configure. Without it, Create returns
    /// null.
    /// </summary>
    public static class KucoinGatewayTransportRuntime
    {
        private static Func<KucoinConnectionOptions, IKucoinPrivateTransport>? _factory;
        public static void Configure(Func<KucoinConnectionOptions, IKucoinPrivateTransport> factory) => _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        public static IKucoinPrivateTransport? Create(KucoinConnectionOptions options)
            => options?.AuthMode != KucoinAuthMode.BrokerOAuth ? null : _factory?.Invoke(options);
    }
}
