using GalteVan.Core.Interfaces;

namespace GalteVan.Core.DataProviders.Hyperliquid;

/// <summary>
/// Declares a Hyperliquid instrument as a symbol paired with a connection id.
/// </summary>
public interface IHyperliquidInstrument
{
    string Symbol { get; set; }

    int ConnectionId { get; set; }
}
