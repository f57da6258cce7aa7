// Stand-in for HyperLiquid.Net (not served here): the socket client's perpetuals streams. Each
// subscription names its stream as Hyperliquid's public API documents it and maps the stream's
// messages onto the models before handing them to the handler.

using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Interfaces.Clients.FuturesApi;
using HyperLiquid.Net.Internal;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Clients
{
    internal sealed class HyperLiquidSocketClientFuturesApi : IHyperLiquidSocketClientFuturesApi
    {
        public HyperLiquidSocketClientFuturesApi(IHyperLiquidSocketClientFuturesApiExchangeData exchangeData)
        {
            ExchangeData = exchangeData;
        }

        public IHyperLiquidSocketClientFuturesApiExchangeData ExchangeData { get; }
    }

    internal sealed class HyperLiquidSocketClientFuturesApiExchangeData : IHyperLiquidSocketClientFuturesApiExchangeData
    {
        private readonly HyperLiquidSocketConnection _connection;
        private readonly HyperLiquidRestConnection _names;

        public HyperLiquidSocketClientFuturesApiExchangeData(HyperLiquidSocketConnection connection, HyperLiquidRestConnection names)
        {
            _connection = connection;
            _names = names;
        }

        public async Task<CallResult<UpdateSubscription>> SubscribeToKlineUpdatesAsync(string symbol, KlineInterval interval, Action<DataEvent<HyperLiquidKline>> onMessage, CancellationToken ct = default)
        {
            var subscription = new JsonObject
            {
                ["type"] = "candle",
                ["coin"] = await _names.ResolveCoinAsync(symbol, ct).ConfigureAwait(false),
                ["interval"] = HyperLiquidWire.ToIntervalText(interval)
            };

            return await _connection.SubscribeAsync(subscription, (_, data) =>
            {
                var kline = HyperLiquidMapper.MapKline(data);
                if (kline != null)
                {
                    onMessage?.Invoke(new DataEvent<HyperLiquidKline>(kline));
                }
            }, ct).ConfigureAwait(false);
        }

        public async Task<CallResult<UpdateSubscription>> SubscribeToTradeUpdatesAsync(string symbol, Action<DataEvent<HyperLiquidTrade[]>> onMessage, CancellationToken ct = default)
        {
            var subscription = new JsonObject
            {
                ["type"] = "trades",
                ["coin"] = await _names.ResolveCoinAsync(symbol, ct).ConfigureAwait(false)
            };

            return await _connection.SubscribeAsync(subscription, (_, data) =>
            {
                var trades = (data as JsonArray)?
                    .Select(HyperLiquidMapper.MapTrade)
                    .Where(x => x != null)
                    .ToArray();
                if (trades?.Length > 0)
                {
                    onMessage?.Invoke(new DataEvent<HyperLiquidTrade[]>(trades));
                }
            }, ct).ConfigureAwait(false);
        }

        public async Task<CallResult<UpdateSubscription>> SubscribeToOrderBookUpdatesAsync(string symbol, Action<DataEvent<HyperLiquidOrderBook>> onMessage, CancellationToken ct = default)
        {
            var subscription = new JsonObject
            {
                ["type"] = "l2Book",
                ["coin"] = await _names.ResolveCoinAsync(symbol, ct).ConfigureAwait(false)
            };

            return await _connection.SubscribeAsync(subscription, (_, data) =>
            {
                var book = HyperLiquidMapper.MapOrderBook(data);
                if (book != null)
                {
                    onMessage?.Invoke(new DataEvent<HyperLiquidOrderBook>(book));
                }
            }, ct).ConfigureAwait(false);
        }
    }
}
