// Stand-in for HyperLiquid.Net (not served here): which Hyperliquid network the clients talk to.
// GalteVan sets Testnet on the options when the connection uses testnet (Live otherwise, the
// options' default); CreateCustom points both clients at other addresses, e.g. a local stand-in
// server on 127.0.0.1.

using HyperLiquid.Net.Objects;

namespace HyperLiquid.Net
{
    public class HyperLiquidEnvironment
    {
        private HyperLiquidEnvironment(string name, HyperLiquidApiAddresses addresses, bool isMainnet)
        {
            Name = name;
            RestClientAddress = addresses.RestClientAddress.TrimEnd('/');
            SocketClientAddress = addresses.SocketClientAddress.TrimEnd('/');
            IsMainnet = isMainnet;
        }

        public static HyperLiquidEnvironment Live { get; } = new HyperLiquidEnvironment("live", HyperLiquidApiAddresses.Default, true);

        public static HyperLiquidEnvironment Testnet { get; } = new HyperLiquidEnvironment("testnet", HyperLiquidApiAddresses.Testnet, false);

        public string Name { get; }

        /// <summary>
        /// Base of the REST endpoints, without a trailing slash: requests go to /info and /exchange.
        /// </summary>
        public string RestClientAddress { get; }

        /// <summary>
        /// Base of the socket endpoint, without a trailing slash: the socket opens /ws.
        /// </summary>
        public string SocketClientAddress { get; }

        /// <summary>
        /// Signed actions name their network: "a" on mainnet, "b" elsewhere (see HyperLiquidSigner).
        /// </summary>
        internal bool IsMainnet { get; }

        /// <summary>
        /// An environment on other addresses, e.g. http://127.0.0.1:PORT and ws://127.0.0.1:PORT.
        /// Its actions are signed as on mainnet.
        /// </summary>
        public static HyperLiquidEnvironment CreateCustom(string name, string restAddress, string socketAddress)
        {
            return new HyperLiquidEnvironment(name, new HyperLiquidApiAddresses(restAddress, socketAddress), true);
        }
    }
}
