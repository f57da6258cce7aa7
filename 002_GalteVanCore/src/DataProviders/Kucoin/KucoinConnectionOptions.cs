/*
 * Holds the KuCoin connection settings: API credentials, which markets to load, an optional host,
 * and the broker OAuth state. Each setting is tagged with a display name, group and order, and
 * internal fields are hidden through Browsable(false) and ReadOnly. Gateway permissions are stored
 * as one comma-separated string. SetGatewayPermissions writes that string in a canonical form.
 * GetGatewayPrivateCapabilities parses it back to derive per-market read and trade flags, further
 * limited by LoadSpot, LoadFutures and the OAuth status.
 */
using GalteVan.Core.Attributes;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Enums;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed class KucoinConnectionOptions : ConnectionOptionsBase
    {
        /// <summary>
        /// Initial value of ApiKeyVersion.
        /// </summary>
        public const int DefaultApiKeyVersion = 3;

        /// <summary>
        /// Credentials default to empty strings rather than null.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "API Key", GroupName = "Credential", Order = 0)]
        public string APIKey { get; set; } = string.Empty;

        [CustomConnectionOption]
        [Display(Name = "API Secret", GroupName = "Credential", Order = 1)]
        public string APISecret { get; set; } = string.Empty;

        [CustomConnectionOption]
        [Display(Name = "API Passphrase", GroupName = "Credential", Order = 2)]
        public string APIPassphrase { get; set; } = string.Empty;

        /// <summary>
        /// Both market switches default on. Turning one off also clears that market's read and
        /// trade flags in GetGatewayPrivateCapabilities.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Load Spot", GroupName = "Connection", Order = 0)]
        public bool LoadSpot { get; set; } = true;

        [CustomConnectionOption]
        [Display(Name = "Load Futures", GroupName = "Connection", Order = 1)]
        public bool LoadFutures { get; set; } = true;

        /// <summary>
        /// Hidden from property browsing but still carries the connection-option attribute.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Use Sandbox", GroupName = "Connection", Order = 2)]
        [Browsable(false)]
        public bool UseSandbox { get; set; }

        [CustomConnectionOption]
        [Display(Name = "Connection type", GroupName = "Connection", Order = 3)]
        [Browsable(false)]
        public ConnectionType ConnectionType { get; set; }

        /// <summary>
        /// One host for the spot and futures REST calls and the WebSocket token requests, such as
        /// a local stand-in; empty uses KuCoin's own hosts.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Server", GroupName = "Connection", Order = 4)]
        public string ServerName { get; set; } = string.Empty;

        /// <summary>
        /// Only BrokerOAuth lets KucoinGatewayTransportRuntime.Create build a gateway transport;
        /// any other mode makes it return null.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Auth Mode", GroupName = "KuCoin OAuth", Order = 0)]
        [Browsable(false)]
        public KucoinAuthMode AuthMode { get; set; }

        /// <summary>
        /// Hidden and read-only in the editor, starting at DefaultApiKeyVersion.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "API Key Version", GroupName = "Credential", Order = 3)]
        [Browsable(false)]
        [ReadOnly(true)]
        public int ApiKeyVersion { get; set; } = DefaultApiKeyVersion;

        [CustomConnectionOption]
        [Display(Name = "Gateway Connection Id", GroupName = "KuCoin OAuth", Order = 2)]
        [Browsable(false)]
        [ReadOnly(true)]
        public string GatewayConnectionId { get; set; } = string.Empty;

        /// <summary>
        /// Holds a comma-separated, uppercase, sorted permission list that SetGatewayPermissions
        /// writes and GetGatewayPermissionSet parses.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Gateway Capabilities", GroupName = "KuCoin OAuth", Order = 3)]
        [Browsable(false)]
        [ReadOnly(true)]
        public string GatewayCapabilities { get; set; } = string.Empty;

        [CustomConnectionOption]
        [Display(Name = "Pending OAuth Session", GroupName = "KuCoin OAuth", Order = 4)]
        [Browsable(false)]
        [ReadOnly(true)]
        public string PendingOAuthSessionId { get; set; } = string.Empty;

        /// <summary>
        /// Stored as text, like the other OAuth timestamps, rather than as a DateTime.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "Pending OAuth Expiration UTC", GroupName = "KuCoin OAuth", Order = 5)]
        [Browsable(false)]
        [ReadOnly(true)]
        public string PendingOAuthExpiresAtUtc { get; set; } = string.Empty;

        /// <summary>
        /// Only TradingEnabled unlocks the trade flags in GetGatewayPrivateCapabilities; any other
        /// status leaves at most read access.
        /// </summary>
        [CustomConnectionOption]
        [Display(Name = "OAuth Status", GroupName = "KuCoin OAuth", Order = 1)]
        [Browsable(false)]
        [ReadOnly(true)]
        public KucoinBrokerAuthStatus BrokerAuthStatus { get; set; }

        [CustomConnectionOption]
        [Display(Name = "Linked Account", GroupName = "KuCoin OAuth", Order = 6)]
        [Browsable(false)]
        [ReadOnly(true)]
        public string BrokerAccountLabel { get; set; } = string.Empty;

        [CustomConnectionOption]
        [Display(Name = "Broker User Id", GroupName = "KuCoin OAuth", Order = 7)]
        [Browsable(false)]
        [ReadOnly(true)]
        public string BrokerUserId { get; set; } = string.Empty;

        [CustomConnectionOption]
        [Display(Name = "Linked At UTC", GroupName = "KuCoin OAuth", Order = 8)]
        [Browsable(false)]
        [ReadOnly(true)]
        public string BrokerLinkedAtUtc { get; set; } = string.Empty;

        [CustomConnectionOption]
        [Display(Name = "OAuth Message", GroupName = "KuCoin OAuth", Order = 9)]
        [Browsable(false)]
        [ReadOnly(true)]
        public string BrokerAuthMessage { get; set; } = string.Empty;

        /// <summary>
        /// Effective capabilities reported by the gateway for the OAuth connection.
        /// The plugin may narrow these permissions but never authorizes capabilities absent here.
        /// </summary>
        public KucoinPrivateCapabilities GetGatewayPrivateCapabilities()
        {
            var permissions = GetGatewayPermissionSet();
            // Read access needs API_COMMON plus the market's Load switch. Trading instead needs
            // TradingEnabled, the Load switch and API_SPOT or API_FUTURES, without checking
            // API_COMMON. Example: API_COMMON,API_SPOT with TradingEnabled and LoadFutures off
            // gives spot read and trade only.
            var gatewayPrivate = permissions.Contains("API_COMMON");
            var tradingEnabled = BrokerAuthStatus == KucoinBrokerAuthStatus.TradingEnabled;
            return new KucoinPrivateCapabilities
            {
                CanReadSpotAccount = LoadSpot && gatewayPrivate,
                CanTradeSpot = tradingEnabled && LoadSpot && permissions.Contains("API_SPOT"),
                CanReadFuturesAccount = LoadFutures && gatewayPrivate,
                CanTradeFutures = tradingEnabled && LoadFutures && permissions.Contains("API_FUTURES")
            };
        }

        public void SetGatewayPermissions(IEnumerable<string> permissions)
        {
            // Null input yields an empty string. Entries are trimmed, uppercased, de-duplicated
            // and sorted, so the same set always stores the same text: " api_spot ", "API_SPOT",
            // "" and "api_common" become API_COMMON,API_SPOT.
            GatewayCapabilities = string.Join(",", (permissions ?? Enumerable.Empty<string>())
                .Where(permission => !string.IsNullOrWhiteSpace(permission))
                .Select(permission => permission.Trim().ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(permission => permission, StringComparer.OrdinalIgnoreCase));
        }

        private HashSet<string> GetGatewayPermissionSet()
        {
            // Lookups ignore case and surrounding spaces. A null or empty string gives an empty
            // set, so every capability flag comes out false.
            return new HashSet<string>(
                (GatewayCapabilities ?? string.Empty)
                    .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);
        }
    }
}
