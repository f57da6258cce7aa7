using GalteVan.Core.Attributes;
using GalteVan.Core.DataProviders.Common;
using System.ComponentModel.DataAnnotations;

namespace GalteVan.Core.DataProviders.Binance
{
    /// <summary>
    /// Settings of a Binance connection: the API key pair, and which Binance it talks to (the
    /// live exchange, the testnet, or Binance.US).
    /// </summary>
    public sealed class BinanceConnectionOptions : ConnectionOptionsBase
    {
        [CustomConnectionOption]
        [Display(Name = "API Key", GroupName = "Credential", Order = 0)]
        public string APIKey { get; set; } = string.Empty;

        [CustomConnectionOption]
        [Display(Name = "API Secret", GroupName = "Credential", Order = 1)]
        public string APISecret { get; set; } = string.Empty;

        [CustomConnectionOption]
        [Display(Name = "Use Testnet", GroupName = "Connection", Order = 0)]
        public bool UseTestnet { get; set; }

        [CustomConnectionOption]
        [Display(Name = "Use Binance.US", GroupName = "Connection", Order = 1)]
        public bool UseBinanceUS { get; set; }

        /// <summary>
        /// One host for the REST calls of every Binance, such as a local stand-in
        /// (http://127.0.0.1:5050); its kline streams are the same address with ws (wss for https)
        /// and /ws. Empty uses Binance's own hosts.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Server", GroupName = "Connection", Order = 2)]
        public string ServerName { get; set; } = string.Empty;
    }
}
