// Stand-in for HyperLiquid.Net (not served here): public market data over POST /info, mapped onto
// the models (see the interfaces for the request bodies).

using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Objects;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Interfaces.Clients.FuturesApi;
using HyperLiquid.Net.Interfaces.Clients.SpotApi;
using HyperLiquid.Net.Internal;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Clients
{
    internal sealed class HyperLiquidRestClientFuturesApiExchangeData : IHyperLiquidRestClientFuturesApiExchangeData
    {
        private readonly HyperLiquidRestConnection _connection;

        public HyperLiquidRestClientFuturesApiExchangeData(HyperLiquidRestConnection connection)
        {
            _connection = connection;
        }

        public async Task<WebCallResult<HyperLiquidFuturesExchangeInfoAndTickers>> GetExchangeInfoAndTickersAsync(CancellationToken ct = default)
        {
            var (data, error) = await _connection.PostInfoAsync(new JsonObject { ["type"] = "metaAndAssetCtxs" }, ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidFuturesExchangeInfoAndTickers>(null, error);
            }

            if (data is not JsonArray)
            {
                return new WebCallResult<HyperLiquidFuturesExchangeInfoAndTickers>(null, new Error("Hyperliquid metaAndAssetCtxs answer was not a [meta, contexts] array."));
            }

            return new WebCallResult<HyperLiquidFuturesExchangeInfoAndTickers>(HyperLiquidMapper.MapFuturesExchangeInfo(data), null);
        }

        public async Task<WebCallResult<HyperLiquidKline[]>> GetKlinesAsync(string symbol, KlineInterval interval, DateTime startTime, DateTime endTime, CancellationToken ct = default)
        {
            var coin = await _connection.ResolveCoinAsync(symbol, ct).ConfigureAwait(false);
            var request = new JsonObject
            {
                ["type"] = "candleSnapshot",
                ["req"] = new JsonObject
                {
                    ["coin"] = coin,
                    ["interval"] = HyperLiquidWire.ToIntervalText(interval),
                    ["startTime"] = HyperLiquidWire.ToUnixMilliseconds(startTime),
                    ["endTime"] = HyperLiquidWire.ToUnixMilliseconds(endTime)
                }
            };

            var (data, error) = await _connection.PostInfoAsync(request, ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidKline[]>(null, error);
            }

            if (data is not JsonArray candles)
            {
                return new WebCallResult<HyperLiquidKline[]>(null, new Error("Hyperliquid candleSnapshot answer was not an array."));
            }

            return new WebCallResult<HyperLiquidKline[]>(
                candles.Select(HyperLiquidMapper.MapKline).Where(x => x != null).ToArray(),
                null);
        }

        public async Task<WebCallResult<HyperLiquidOrderBook>> GetOrderBookAsync(string symbol, CancellationToken cancellationToken = default)
        {
            var coin = await _connection.ResolveCoinAsync(symbol, cancellationToken).ConfigureAwait(false);
            var (data, error) = await _connection.PostInfoAsync(new JsonObject { ["type"] = "l2Book", ["coin"] = coin }, cancellationToken).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidOrderBook>(null, error);
            }

            // Hyperliquid answers null for a coin it does not know.
            if (data is not JsonObject)
            {
                return new WebCallResult<HyperLiquidOrderBook>(null, new Error($"Hyperliquid has no order book for '{symbol}'."));
            }

            return new WebCallResult<HyperLiquidOrderBook>(HyperLiquidMapper.MapOrderBook(data), null);
        }
    }

    internal sealed class HyperLiquidRestClientSpotApiExchangeData : IHyperLiquidRestClientSpotApiExchangeData
    {
        private readonly HyperLiquidRestConnection _connection;

        public HyperLiquidRestClientSpotApiExchangeData(HyperLiquidRestConnection connection)
        {
            _connection = connection;
        }

        public async Task<WebCallResult<HyperLiquidExchangeInfoAndTickers>> GetExchangeInfoAndTickersAsync(CancellationToken ct = default)
        {
            var (data, error) = await _connection.PostInfoAsync(new JsonObject { ["type"] = "spotMetaAndAssetCtxs" }, ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidExchangeInfoAndTickers>(null, error);
            }

            if (data is not JsonArray)
            {
                return new WebCallResult<HyperLiquidExchangeInfoAndTickers>(null, new Error("Hyperliquid spotMetaAndAssetCtxs answer was not a [meta, contexts] array."));
            }

            return new WebCallResult<HyperLiquidExchangeInfoAndTickers>(HyperLiquidMapper.MapSpotExchangeInfo(data), null);
        }
    }
}
