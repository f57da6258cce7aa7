// Stand-in for HyperLiquid.Net (not served here): the perpetuals side of the socket client. Written
// from the GalteVan callers.

namespace HyperLiquid.Net.Interfaces.Clients.FuturesApi
{
    public interface IHyperLiquidSocketClientFuturesApi
    {
        IHyperLiquidSocketClientFuturesApiExchangeData ExchangeData { get; }
    }
}
