// Stand-in for HyperLiquid.Net (not served here): the spot side of the REST client. Written from the
// GalteVan callers.

namespace HyperLiquid.Net.Interfaces.Clients.SpotApi
{
    public interface IHyperLiquidRestClientSpotApi
    {
        IHyperLiquidRestClientSpotApiExchangeData ExchangeData { get; }
    }
}
