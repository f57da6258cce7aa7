// Stand-in for HyperLiquid.Net (not served here): socket client settings, set in the client's
// configure callback (the environment by property name). The public streams the socket client opens
// need no credentials, so they are only kept; GalteVan's builder settings, which it also tries to set
// by name, have nothing to do on a socket and are not here.

using CryptoExchange.Net.Authentication;

namespace HyperLiquid.Net.Objects.Options
{
    public class HyperLiquidSocketOptions
    {
        public HyperLiquidEnvironment Environment { get; set; } = HyperLiquidEnvironment.Live;

        public ApiCredentials ApiCredentials { get; set; }
    }
}
