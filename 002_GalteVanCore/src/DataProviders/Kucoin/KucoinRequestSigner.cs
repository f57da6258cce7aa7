/*
 * Produces base64 HMAC-SHA256 signatures from an API secret. A request is signed over its
 * timestamp, upper-cased method, request target and body, joined with no separators; the
 * passphrase is signed separately with the same secret. Null arguments are treated as empty
 * strings.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GalteVan.Core.DataProviders.Kucoin
{
    internal static class KucoinRequestSigner
    {
        internal static string CreateApiSignature(
            string timestamp,
            string method,
            string requestTarget,
            string body,
            string apiSecret)
        {
            return HmacSha256Base64(
                (timestamp ?? string.Empty) +
                (method ?? string.Empty).ToUpperInvariant() +
                (requestTarget ?? string.Empty) +
                (body ?? string.Empty),
                apiSecret);
        }

        internal static string CreatePassphraseSignature(string passphrase, string apiSecret)
        {
            return HmacSha256Base64(passphrase ?? string.Empty, apiSecret);
        }

        internal static string HmacSha256Base64(string data, string secret)
        {
            // The secret and the data are both encoded as UTF-8 before hashing.
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty)));
        }
    }
}
