namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

/// <summary>
/// Specifies how the fraction part of a price should be interpreted
///</summary>
public enum PriceDisplayMode
{
    /// <summary>
    /// NUMERATOR is 0, so an unset value reads as NUMERATOR.
    /// </summary>
    PRICE_DISPLAY_MODE_NUMERATOR = 0,
    PRICE_DISPLAY_MODE_ROUNDED,
    PRICE_DISPLAY_MODE_TRUNCATED
}
