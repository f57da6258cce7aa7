// Stand-in for HyperLiquid.Net (not served here): the perpetuals side of the REST client. Written
// from the GalteVan callers.

using HyperLiquid.Net.Interfaces.Clients.BaseApi;

namespace HyperLiquid.Net.Interfaces.Clients.FuturesApi
{
    public interface IHyperLiquidRestClientFuturesApi
    {
        IHyperLiquidRestClientFuturesApiExchangeData ExchangeData { get; }

        IHyperLiquidRestClientAccount Account { get; }

        IHyperLiquidRestClientTrading Trading { get; }
    }
}
