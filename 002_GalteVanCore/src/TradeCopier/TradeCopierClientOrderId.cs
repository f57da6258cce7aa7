/*
 * Turns a source operation and a follower target into a deterministic client order id shaped as a
 * version-5 UUID, so the same copier, source key, connection, account scope and operation kind
 * always yield the same string.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalteVan.Core.TradeCopier;

internal static class TradeCopierClientOrderId
{
    internal static string Create(
        Guid copierId,
        string sourceOperationKey,
        int followerConnectionId,
        string followerAccountScope,
        string operationKind)
    {
        // Whitespace-only values throw as well, since they would otherwise collapse to empty
        // fields in the hashed key.
        if (string.IsNullOrWhiteSpace(sourceOperationKey))
            throw new ArgumentException("A source operation key is required.", nameof(sourceOperationKey));
        if (string.IsNullOrWhiteSpace(followerAccountScope))
            throw new ArgumentException("A follower account scope is required.", nameof(followerAccountScope));
        if (string.IsNullOrWhiteSpace(operationKind))
            throw new ArgumentException("An operation kind is required.", nameof(operationKind));

        // Deterministic name-based UUID. SHA-1 is used only as a stable fingerprint, never for integrity.
        string canonical = string.Join(
            '\u001f',
            copierId.ToString("N"),
            sourceOperationKey.Trim(),
            followerConnectionId.ToString(CultureInfo.InvariantCulture),
            followerAccountScope.Trim(),
            operationKind.Trim().ToUpperInvariant());
        // The SHA-1 digest gives 40 hex characters; only the first 32 are placed into the UUID
        // groups.
        char[] hex = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(canonical)))
            .ToLowerInvariant()
            .ToCharArray();
        hex[12] = '5';
        // The low two bits of that nibble pick one of 8, 9, a or b; for example 'f' gives 15 & 3 =
        // 3, so 'b'.
        int variant = Convert.ToInt32(hex[16].ToString(), 16) & 0x3;
        hex[16] = "89ab"[variant];
        return $"{new string(hex, 0, 8)}-{new string(hex, 8, 4)}-{new string(hex, 12, 4)}-{new string(hex, 16, 4)}-{new string(hex, 20, 12)}";
    }
}
