// Stand-in for HyperLiquid.Net (not served here): the wallet address and the private key of the API
// (agent) wallet that signs exchange actions. Written from the GalteVan callers.

using CryptoExchange.Net.Authentication;

namespace HyperLiquid.Net
{
    public class HyperLiquidCredentials : ApiCredentials
    {
        public HyperLiquidCredentials(string address, string privateKey)
            : base(address, privateKey)
        {
        }
    }
}
