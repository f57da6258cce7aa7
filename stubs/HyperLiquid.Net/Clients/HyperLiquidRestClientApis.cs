// Stand-in for HyperLiquid.Net (not served here): the API groups the REST client hands out.

using HyperLiquid.Net.Interfaces.Clients.BaseApi;
using HyperLiquid.Net.Interfaces.Clients.FuturesApi;
using HyperLiquid.Net.Interfaces.Clients.SpotApi;

namespace HyperLiquid.Net.Clients
{
    internal sealed class HyperLiquidRestClientFuturesApi : IHyperLiquidRestClientFuturesApi
    {
        public HyperLiquidRestClientFuturesApi(
            IHyperLiquidRestClientFuturesApiExchangeData exchangeData,
            IHyperLiquidRestClientAccount account,
            IHyperLiquidRestClientTrading trading)
        {
            ExchangeData = exchangeData;
            Account = account;
            Trading = trading;
        }

        public IHyperLiquidRestClientFuturesApiExchangeData ExchangeData { get; }

        public IHyperLiquidRestClientAccount Account { get; }

        public IHyperLiquidRestClientTrading Trading { get; }
    }

    /// <summary>
    /// Holds only the exchange-data group; the library's spot API also has account and trading
    /// groups.
    /// </summary>
    internal sealed class HyperLiquidRestClientSpotApi : IHyperLiquidRestClientSpotApi
    {
        public HyperLiquidRestClientSpotApi(IHyperLiquidRestClientSpotApiExchangeData exchangeData)
        {
            ExchangeData = exchangeData;
        }

        public IHyperLiquidRestClientSpotApiExchangeData ExchangeData { get; }
    }
}
