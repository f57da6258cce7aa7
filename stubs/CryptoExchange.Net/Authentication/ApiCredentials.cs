// Stand-in for CryptoExchange.Net (not served here): the credentials an exchange client signs its
// private requests with. Written from the GalteVan callers; exchange-specific credential types derive
// from it.

namespace CryptoExchange.Net.Authentication
{
    /// <summary>
    /// A key and its secret. What each one means is up to the exchange: for Hyperliquid the key is
    /// the wallet address and the secret the private key that signs the actions.
    /// </summary>
    public class ApiCredentials
    {
        public ApiCredentials(string key, string secret)
        {
            Key = key;
            Secret = secret;
        }

        public string Key { get; }

        public string Secret { get; }
    }
}
