namespace GalteVan.Core.DataProviders.Hyperliquid
{
    /// <summary>
    /// A connected wallet: the main address, the agent (API) wallet that signs for it, and whether
    /// the builder fee is approved.
    /// </summary>
    public sealed class WalletInfo
    {
        public string Address { get; set; }

        public string ApiWalletAddress { get; set; }

        public string ApiWalletPrivateKey { get; set; }

        public bool IsConnected { get; set; }

        public bool BuilderFeeApproved { get; set; }
    }
}
