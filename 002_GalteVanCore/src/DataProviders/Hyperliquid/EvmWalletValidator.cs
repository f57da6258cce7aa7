/*
 * Checks and canonicalizes EVM wallet strings with two regexes: an address is 0x followed by 40
 * hex digits, and a private key is 64 hex digits with an optional 0x. The boolean checks trim the
 * input and treat null as empty, so bad input returns false instead of throwing. The normalizers
 * validate first and throw ArgumentException on failure, then lowercase the value; the key
 * normalizer also adds a 0x prefix if it is missing. Address derivation normalizes the key, gets
 * the address from Nethereum's EthECKey, and normalizes that result as well. The two display
 * helpers return an empty string for an invalid address.
 */
using System;
using Nethereum.Signer;
using System.Text.RegularExpressions;

namespace GalteVan.Core.DataProviders.Hyperliquid
{
    public static class EvmWalletValidator
    {
        private static readonly Regex AddressPattern = new Regex("^0x[0-9a-fA-F]{40}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex PrivateKeyPattern = new Regex("^(0x)?[0-9a-fA-F]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static bool IsValidAddress(string address)
        {
            return AddressPattern.IsMatch(address?.Trim() ?? string.Empty);
        }

        public static bool IsValidPrivateKey(string privateKey)
        {
            return PrivateKeyPattern.IsMatch(privateKey?.Trim() ?? string.Empty);
        }

        public static bool HasValidApiWalletCredentials(string mainWalletAddress, string apiWalletPrivateKey)
        {
            return IsValidAddress(mainWalletAddress) && IsValidPrivateKey(apiWalletPrivateKey);
        }

        public static string NormalizeAddress(string address)
        {
            if (!IsValidAddress(address))
            {
                throw new ArgumentException("Wallet address must be a 42-character EVM hex address.", nameof(address));
            }

            return address.Trim().ToLowerInvariant();
        }

        public static string NormalizePrivateKey(string privateKey)
        {
            string normalized = privateKey?.Trim() ?? string.Empty;

            if (!PrivateKeyPattern.IsMatch(normalized))
            {
                throw new ArgumentException("Private key must be a 64-character EVM hex private key.", nameof(privateKey));
            }

            // Example: 64 uppercase digits without a prefix become 0x followed by the same digits
            // in lowercase; a key that already starts with 0x keeps the prefix and only its digits
            // are lowercased.
            return normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? "0x" + normalized.Substring(2).ToLowerInvariant()
                : "0x" + normalized.ToLowerInvariant();
        }

        public static string DeriveAddressFromPrivateKey(string privateKey)
        {
            EthECKey key = new EthECKey(NormalizePrivateKey(privateKey));
            return NormalizeAddress(key.GetPublicAddress());
        }

        public static string ShortAddress(string address)
        {
            if (!IsValidAddress(address))
            {
                return string.Empty;
            }

            string normalized = NormalizeAddress(address);
            // Keeps 0x plus four digits and then the last four, so a valid 42-character address
            // becomes 13 characters, for example 0xabcd...7890.
            return normalized.Substring(0, 6) + "..." + normalized.Substring(normalized.Length - 4);
        }

        public static string DisplayAddress(string address)
        {
            if (!IsValidAddress(address))
            {
                return string.Empty;
            }

            string normalized = NormalizeAddress(address);
            // This has the same shape with one more digit on each side, giving 15 characters.
            return normalized.Substring(0, 7) + "..." + normalized.Substring(normalized.Length - 5);
        }
    }
}
