namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// Authentication mode for KuCoin Futures trading.
/// ManualApiKeys is the default — user creates their own API keys.
/// BrokerOAuth is the optional broker-authenticated mode.
/// </summary>
public enum KucoinAuthMode
{
    /// <summary>
    /// ManualApiKeys is 0, so it is also the default value.
    /// </summary>
    ManualApiKeys,
    BrokerOAuth
}
