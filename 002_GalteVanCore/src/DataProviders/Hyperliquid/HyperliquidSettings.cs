/*
 * Holds the fixed WalletConnect, signing-chain and builder-fee values for Hyperliquid. Two of them
 * can be overridden through environment variables when the application runs.
 */
using System;

namespace GalteVan.Core.DataProviders.Hyperliquid;

public static class HyperliquidSettings
{
    public const string ReownProjectId = "YOUR_REOWN_PROJECT_ID";
    public const string MainnetWalletConnectChainId = "eip155:42161";
    public const string TestnetWalletConnectChainId = "eip155:421614";
    public const string MainnetSignatureChainId = "0xa4b1";
    public const string TestnetSignatureChainId = "0x66eee";
    public const string MainnetBridge2Address = "0x2df1c51e09aecf9cacb7bc98cb1742757f163df7";

    public const string BuilderAddress = "0x1111111111111111111111111111111111111111";
    public const int BuilderFeeBps = 10;

    /// <summary>
    /// This is true only for a non-blank value that starts with "0x" (either case) and is exactly
    /// 42 characters long. The hex digits themselves are not checked.
    /// </summary>
    public static bool IsBuilderConfigured => !string.IsNullOrWhiteSpace(BuilderAddress) && BuilderAddress.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && BuilderAddress.Length == 42;
    /// <summary>
    /// Converts basis points to a percentage: 10 bps / 100 = 0.1 percent.
    /// </summary>
    public static decimal BuilderFeePercentage => BuilderFeeBps / 100m;

    /// <summary>
    /// The environment variable wins whenever it is set, even to an empty string, because ?? only
    /// replaces null.
    /// </summary>
    public static string EffectiveReownProjectId =>
        Environment.GetEnvironmentVariable("GALTEVAN_REOWN_PROJECT_ID") ?? ReownProjectId;

    public const string WalletConnectRelayUrl = "https://relay.walletconnect.org";

    /// <summary>
    /// The WalletConnect relay the wallet flow pairs through: GALTEVAN_WALLETCONNECT_RELAY when it
    /// is set, else Reown's relay.
    /// </summary>
    public static string EffectiveWalletConnectRelayUrl =>
        Environment.GetEnvironmentVariable("GALTEVAN_WALLETCONNECT_RELAY") ?? WalletConnectRelayUrl;
}
