// Stand-in for HyperLiquid.Net (not served here): the REST and socket base addresses of one
// Hyperliquid network. The clients post to {RestClientAddress}/info and /exchange and open
// {SocketClientAddress}/ws.

namespace HyperLiquid.Net.Objects
{
    public class HyperLiquidApiAddresses
    {
        public static HyperLiquidApiAddresses Default { get; } = new HyperLiquidApiAddresses(
            "https://api.hyperliquid.xyz",
            "wss://api.hyperliquid.xyz");

        public static HyperLiquidApiAddresses Testnet { get; } = new HyperLiquidApiAddresses(
            "https://api.hyperliquid-testnet.xyz",
            "wss://api.hyperliquid-testnet.xyz");

        public HyperLiquidApiAddresses(string restClientAddress, string socketClientAddress)
        {
            RestClientAddress = restClientAddress;
            SocketClientAddress = socketClientAddress;
        }

        public string RestClientAddress { get; }

        public string SocketClientAddress { get; }
    }
}
