// Stand-in for HyperLiquid.Net (not served here): the REST client GalteVan builds with a configure
// callback. Talks to {options.Environment.RestClientAddress}/info and /exchange.

using System;
using HyperLiquid.Net.Interfaces.Clients.FuturesApi;
using HyperLiquid.Net.Interfaces.Clients.SpotApi;
using HyperLiquid.Net.Internal;
using HyperLiquid.Net.Objects.Options;

namespace HyperLiquid.Net.Clients
{
    /// <summary>
    /// Unlike the library's client, it implements no client interface and offers only the
    /// FuturesApi and SpotApi groups.
    /// </summary>
    public class HyperLiquidRestClient : IDisposable
    {
        private readonly HyperLiquidRestConnection _connection;

        public HyperLiquidRestClient(Action<HyperLiquidRestOptions> optionsDelegate)
        {
            var options = new HyperLiquidRestOptions();
            optionsDelegate?.Invoke(options);
            _connection = new HyperLiquidRestConnection(options);

            var account = new HyperLiquidRestClientAccount(_connection);
            var trading = new HyperLiquidRestClientTrading(_connection);
            FuturesApi = new HyperLiquidRestClientFuturesApi(new HyperLiquidRestClientFuturesApiExchangeData(_connection), account, trading);
            SpotApi = new HyperLiquidRestClientSpotApi(new HyperLiquidRestClientSpotApiExchangeData(_connection));
        }

        public IHyperLiquidRestClientFuturesApi FuturesApi { get; }

        public IHyperLiquidRestClientSpotApi SpotApi { get; }

        public void Dispose()
        {
            _connection.Dispose();
        }
    }
}
