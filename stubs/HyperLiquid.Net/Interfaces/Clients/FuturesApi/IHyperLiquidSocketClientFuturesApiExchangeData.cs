// Stand-in for HyperLiquid.Net (not served here): public market-data streams on {socket address}/ws.
// Each call sends {"method": "subscribe", "subscription": {...}} and succeeds once the server answers
// with its "subscriptionResponse"; the handler then gets each message of the stream. Written from the
// GalteVan callers.

using System;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Interfaces.Clients.FuturesApi
{
    public interface IHyperLiquidSocketClientFuturesApiExchangeData
    {
        /// <summary>
        /// {"type": "candle", "coin": symbol, "interval": "1m"...}.
        /// </summary>
        Task<CallResult<UpdateSubscription>> SubscribeToKlineUpdatesAsync(string symbol, KlineInterval interval, Action<DataEvent<HyperLiquidKline>> onMessage, CancellationToken ct = default);

        /// <summary>
        /// {"type": "trades", "coin": symbol}.
        /// </summary>
        Task<CallResult<UpdateSubscription>> SubscribeToTradeUpdatesAsync(string symbol, Action<DataEvent<HyperLiquidTrade[]>> onMessage, CancellationToken ct = default);

        /// <summary>
        /// {"type": "l2Book", "coin": symbol}: every message is the whole aggregated book.
        /// </summary>
        Task<CallResult<UpdateSubscription>> SubscribeToOrderBookUpdatesAsync(string symbol, Action<DataEvent<HyperLiquidOrderBook>> onMessage, CancellationToken ct = default);
    }
}
