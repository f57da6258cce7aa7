namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// State of the KuCoin Futures broker authentication flow.
/// </summary>
public enum KucoinBrokerAuthStatus
{
    /// <summary>
    /// NotConnected is 0, the state of a freshly defaulted field.
    /// </summary>
    NotConnected,
    Starting,
    WaitingForBrowser,
    Processing,
    ConnectedReadOnly,
    TradingEnabled,
    Unlinking,
    UnlinkFailed,
    Expired,
    Failed
}
