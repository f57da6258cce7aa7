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
    }
}
