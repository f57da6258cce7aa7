namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

/// <summary>
/// Specifies do we need to round price for contracts, which is a part of a spread.
/// </summary>
public enum RoundLegMode
{
    /// <summary>
    /// DOWN 1, UP 2, MATH 3; zero names no mode.
    /// </summary>
    ROUND_LEG_MODE_DOWN = 1, 
    ROUND_LEG_MODE_UP, 
    ROUND_LEG_MODE_MATH
}
