/*
 * Declares a Binance WebSocket event that also carries the symbol it concerns.
 */
namespace GalteVan.Core.DataProviders.Binance.Models.WebSocket.Interfaces
{
    public interface ISymbolWebSocketResponse : IWebSocketResponse
    {
        string Symbol { get; set; }
    }
}
