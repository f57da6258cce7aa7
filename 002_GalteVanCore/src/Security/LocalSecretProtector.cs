/*
 * Encrypts strings with Windows DPAPI under the current user's scope and marks the Base64 result
 * with a fixed prefix, so protected and plain values can be told apart. Protect skips values that
 * already carry the prefix. UnprotectIfProtected returns unmarked values unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GalteVan.Core.Security
{
    public static class LocalSecretProtector
    {
        private const string Prefix = "dpapi:v1:";

        public static bool IsProtected(string? value)
        {
            return value?.StartsWith(Prefix, StringComparison.Ordinal) == true;
        }

        public static string Protect(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // This check prevents double encryption, so calling Protect twice gives the same
            // string.
            if (IsProtected(value))
            {
                return value;
            }

            var plainBytes = Encoding.UTF8.GetBytes(value);
            var protectedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
            return Prefix + Convert.ToBase64String(protectedBytes);
        }

        public static string UnprotectIfProtected(string? value)
        {
            if (string.IsNullOrEmpty(value) || !IsProtected(value))
            {
                return value ?? string.Empty;
            }

            try
            {
                var encoded = value.Substring(Prefix.Length);
                var protectedBytes = Convert.FromBase64String(encoded);
                var plainBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plainBytes);
            }
            catch
            {
                // Bad Base64, data protected for another user, or any other failure gives an empty
                // string instead of an exception. Callers therefore cannot tell a failed decode
                // from an empty secret.
                return string.Empty;
            }
        }
    }
}
