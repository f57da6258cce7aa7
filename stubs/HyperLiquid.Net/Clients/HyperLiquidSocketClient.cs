// Stand-in for HyperLiquid.Net (not served here): the socket client GalteVan builds with a configure
// callback. Its streams share one WebSocket to {options.Environment.SocketClientAddress}/ws.

using System;
using HyperLiquid.Net.Interfaces.Clients.FuturesApi;
using HyperLiquid.Net.Internal;
using HyperLiquid.Net.Objects.Options;

namespace HyperLiquid.Net.Clients
{
    public class HyperLiquidSocketClient : IDisposable
    {
        private readonly HyperLiquidSocketConnection _connection;
        private readonly HyperLiquidRestConnection _names;

        public HyperLiquidSocketClient(Action<HyperLiquidSocketOptions> optionsDelegate)
        {
            var options = new HyperLiquidSocketOptions();
            optionsDelegate?.Invoke(options);
            _connection = new HyperLiquidSocketConnection(options.Environment);
            // Streams name a market as the exchange writes it ("kPEPE"); the names come from the same
            // environment's /info.
            _names = new HyperLiquidRestConnection(new HyperLiquidRestOptions { Environment = options.Environment });
            FuturesApi = new HyperLiquidSocketClientFuturesApi(new HyperLiquidSocketClientFuturesApiExchangeData(_connection, _names));
        }

        public IHyperLiquidSocketClientFuturesApi FuturesApi { get; }

        public void Dispose()
        {
            _connection.Dispose();
            _names.Dispose();
        }
    }
}
