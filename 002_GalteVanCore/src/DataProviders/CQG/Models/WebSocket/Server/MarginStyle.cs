namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

/// <summary>
/// Style of calculating margin requirements and maintenance level.
/// </summary>
public enum MarginStyle
{
    /// <summary>
    /// FUTURE is 1 and PREMIUM is 2; zero matches neither style.
    /// </summary>
    MARGIN_STYLE_FUTURE = 1,
    MARGIN_STYLE_PREMIUM
}
