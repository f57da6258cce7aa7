// Stand-in for HyperLiquid.Net (not served here): maps the JSON of Hyperliquid's public API answers
// and stream messages onto the models the clients return.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using CryptoExchange.Net.Converters.SystemTextJson;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Internal
{
    internal static class HyperLiquidMapper
    {
        /// <summary>
        /// {t, T, s, i, o, c, h, l, v, n}.
        /// </summary>
        public static HyperLiquidKline MapKline(JsonNode node)
        {
            if (node is not JsonObject item)
            {
                return null;
            }

            var openTime = JsonNodeReader.ReadUnixMilliseconds(item["t"]) ?? default;
            return new HyperLiquidKline
            {
                Symbol = JsonNodeReader.ReadString(item["s"]),
                OpenTime = openTime,
                CloseTime = JsonNodeReader.ReadUnixMilliseconds(item["T"]) ?? openTime,
                OpenPrice = JsonNodeReader.ReadDecimal(item["o"]) ?? 0m,
                HighPrice = JsonNodeReader.ReadDecimal(item["h"]) ?? 0m,
                LowPrice = JsonNodeReader.ReadDecimal(item["l"]) ?? 0m,
                ClosePrice = JsonNodeReader.ReadDecimal(item["c"]) ?? 0m,
                Volume = JsonNodeReader.ReadDecimal(item["v"]) ?? 0m,
                TradeCount = (int)(JsonNodeReader.ReadLong(item["n"]) ?? 0)
            };
        }

        /// <summary>
        /// {coin, side, px, sz, time, hash, tid, users}.
        /// </summary>
        public static HyperLiquidTrade MapTrade(JsonNode node)
        {
            if (node is not JsonObject item)
            {
                return null;
            }

            return new HyperLiquidTrade
            {
                Symbol = JsonNodeReader.ReadString(item["coin"]),
                Side = HyperLiquidWire.ParseSide(JsonNodeReader.ReadString(item["side"])),
                Price = JsonNodeReader.ReadDecimal(item["px"]) ?? 0m,
                Quantity = JsonNodeReader.ReadDecimal(item["sz"]) ?? 0m,
                Timestamp = JsonNodeReader.ReadUnixMilliseconds(item["time"]) ?? default
            };
        }

        /// <summary>
        /// {coin, time, levels: [[{px, sz, n}...] bids, [...] asks]}.
        /// </summary>
        public static HyperLiquidOrderBook MapOrderBook(JsonNode node)
        {
            if (node is not JsonObject item)
            {
                return null;
            }

            var levels = item["levels"] as JsonArray;
            return new HyperLiquidOrderBook
            {
                Symbol = JsonNodeReader.ReadString(item["coin"]),
                Timestamp = JsonNodeReader.ReadUnixMilliseconds(item["time"]) ?? default,
                Levels = new HyperLiquidOrderBookLevels
                {
                    Bids = MapBookSide(levels?.Count > 0 ? levels[0] : null),
                    Asks = MapBookSide(levels?.Count > 1 ? levels[1] : null)
                }
            };
        }

        private static HyperLiquidOrderBookEntry[] MapBookSide(JsonNode node)
        {
            return (node as JsonArray)?
                .OfType<JsonObject>()
                .Select(level => new HyperLiquidOrderBookEntry
                {
                    Price = JsonNodeReader.ReadDecimal(level["px"]) ?? 0m,
                    Quantity = JsonNodeReader.ReadDecimal(level["sz"]) ?? 0m,
                    Orders = (int)(JsonNodeReader.ReadLong(level["n"]) ?? 0)
                })
                .ToArray() ?? Array.Empty<HyperLiquidOrderBookEntry>();
        }

        /// <summary>
        /// The "metaAndAssetCtxs" answer: [{universe: [{name, szDecimals, maxLeverage, onlyIsolated,
        /// isDelisted}]}, [{funding, openInterest, prevDayPx, dayNtlVlm, oraclePx, markPx, midPx}]],
        /// the contexts in universe order.
        /// </summary>
        public static HyperLiquidFuturesExchangeInfoAndTickers MapFuturesExchangeInfo(JsonNode node)
        {
            var answer = node as JsonArray;
            var symbols = MapFuturesSymbols(answer?.Count > 0 ? answer[0] : null);
            var contexts = (answer?.Count > 1 ? answer[1] : null) as JsonArray ?? new JsonArray();
            var tickers = new List<HyperLiquidFuturesTicker>();

            for (var i = 0; i < symbols.Length && i < contexts.Count; i++)
            {
                if (contexts[i] is not JsonObject context)
                {
                    continue;
                }

                tickers.Add(new HyperLiquidFuturesTicker
                {
                    Symbol = symbols[i].Name,
                    MarkPrice = JsonNodeReader.ReadDecimal(context["markPx"]),
                    MidPrice = JsonNodeReader.ReadDecimal(context["midPx"]),
                    Volume = JsonNodeReader.ReadDecimal(context["dayNtlVlm"]),
                    PreviousDayPrice = JsonNodeReader.ReadDecimal(context["prevDayPx"]),
                    OraclePrice = JsonNodeReader.ReadDecimal(context["oraclePx"]),
                    FundingRate = JsonNodeReader.ReadDecimal(context["funding"]),
                    OpenInterest = JsonNodeReader.ReadDecimal(context["openInterest"])
                });
            }

            return new HyperLiquidFuturesExchangeInfoAndTickers
            {
                ExchangeInfo = new HyperLiquidFuturesExchangeInfo { Symbols = symbols },
                Tickers = tickers.ToArray()
            };
        }

        /// <summary>
        /// The "meta" answer (or the first half of "metaAndAssetCtxs"): the universe in asset order.
        /// </summary>
        public static HyperLiquidFuturesSymbol[] MapFuturesSymbols(JsonNode node)
        {
            var universe = node?["universe"] as JsonArray ?? new JsonArray();
            return universe
                .Select((item, index) => new HyperLiquidFuturesSymbol
                {
                    Name = JsonNodeReader.ReadString(item?["name"]),
                    Index = index,
                    SizeDecimals = (int)(JsonNodeReader.ReadLong(item?["szDecimals"]) ?? 0),
                    MaxLeverage = (int)(JsonNodeReader.ReadLong(item?["maxLeverage"]) ?? 0),
                    OnlyIsolated = JsonNodeReader.ReadBool(item?["onlyIsolated"]) ?? false,
                    IsDelisted = JsonNodeReader.ReadBool(item?["isDelisted"]) ?? false
                })
                .ToArray();
        }

        /// <summary>
        /// The "spotMetaAndAssetCtxs" answer: [{universe: [{name, tokens: [base, quote], index}],
        /// tokens: [{name, szDecimals, index}]}, [{coin, markPx, midPx, dayNtlVlm, prevDayPx}]].
        /// </summary>
        public static HyperLiquidExchangeInfoAndTickers MapSpotExchangeInfo(JsonNode node)
        {
            var answer = node as JsonArray;
            var symbols = MapSpotSymbols(answer?.Count > 0 ? answer[0] : null);
            var contexts = (answer?.Count > 1 ? answer[1] : null) as JsonArray ?? new JsonArray();
            var tickers = contexts
                .Select((item, index) => item is JsonObject context
                    ? new HyperLiquidTicker
                    {
                        Symbol = JsonNodeReader.ReadString(context["coin"]) ?? (index < symbols.Length ? symbols[index].Name : null),
                        MarkPrice = JsonNodeReader.ReadDecimal(context["markPx"]),
                        MidPrice = JsonNodeReader.ReadDecimal(context["midPx"]),
                        Volume = JsonNodeReader.ReadDecimal(context["dayNtlVlm"]),
                        PreviousDayPrice = JsonNodeReader.ReadDecimal(context["prevDayPx"])
                    }
                    : null)
                .Where(x => x != null)
                .ToArray();

            return new HyperLiquidExchangeInfoAndTickers
            {
                ExchangeInfo = new HyperLiquidExchangeInfo { Symbols = symbols },
                Tickers = tickers
            };
        }

        /// <summary>
        /// The "spotMeta" answer (or the first half of "spotMetaAndAssetCtxs"); a market's size
        /// decimals are those of its base token.
        /// </summary>
        public static HyperLiquidSymbol[] MapSpotSymbols(JsonNode node)
        {
            var universe = node?["universe"] as JsonArray ?? new JsonArray();
            var tokenDecimals = new Dictionary<long, int>();
            foreach (var token in (node?["tokens"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var tokenIndex = JsonNodeReader.ReadLong(token["index"]);
                if (tokenIndex.HasValue)
                {
                    tokenDecimals[tokenIndex.Value] = (int)(JsonNodeReader.ReadLong(token["szDecimals"]) ?? 0);
                }
            }

            return universe
                .Select((item, position) =>
                {
                    var baseToken = (item?["tokens"] as JsonArray)?.FirstOrDefault();
                    var baseIndex = JsonNodeReader.ReadLong(baseToken);
                    return new HyperLiquidSymbol
                    {
                        Name = JsonNodeReader.ReadString(item?["name"]),
                        SpotIndex = (int)(JsonNodeReader.ReadLong(item?["index"]) ?? position),
                        SizeDecimals = baseIndex.HasValue && tokenDecimals.TryGetValue(baseIndex.Value, out var decimals) ? decimals : 0
                    };
                })
                .ToArray();
        }

        /// <summary>
        /// The "clearinghouseState" answer.
        /// </summary>
        public static HyperLiquidFuturesAccount MapAccount(JsonNode node)
        {
            if (node is not JsonObject state)
            {
                return null;
            }

            return new HyperLiquidFuturesAccount
            {
                Withdrawable = JsonNodeReader.ReadDecimal(state["withdrawable"]),
                MarginSummary = MapMarginSummary(state["marginSummary"]),
                CrossMarginSummary = MapMarginSummary(state["crossMarginSummary"]),
                Positions = (state["assetPositions"] as JsonArray ?? new JsonArray())
                    .Select(x => x?["position"] as JsonObject)
                    .Where(x => x != null)
                    .Select(position => new HyperLiquidPosition
                    {
                        Symbol = JsonNodeReader.ReadString(position["coin"]),
                        Quantity = JsonNodeReader.ReadDecimal(position["szi"]) ?? 0m,
                        EntryPrice = JsonNodeReader.ReadDecimal(position["entryPx"]),
                        Leverage = JsonNodeReader.ReadDecimal(position["leverage"]?["value"]),
                        LeverageType = JsonNodeReader.ReadString(position["leverage"]?["type"]),
                        LiquidationPrice = JsonNodeReader.ReadDecimal(position["liquidationPx"]),
                        MarginUsed = JsonNodeReader.ReadDecimal(position["marginUsed"]),
                        UnrealizedPnl = JsonNodeReader.ReadDecimal(position["unrealizedPnl"])
                    })
                    .ToArray(),
                Timestamp = JsonNodeReader.ReadUnixMilliseconds(state["time"]) ?? default
            };
        }

        private static HyperLiquidMarginSummary MapMarginSummary(JsonNode node)
        {
            if (node is not JsonObject summary)
            {
                return null;
            }

            return new HyperLiquidMarginSummary
            {
                AccountValue = JsonNodeReader.ReadDecimal(summary["accountValue"]),
                TotalMarginUsed = JsonNodeReader.ReadDecimal(summary["totalMarginUsed"])
            };
        }

        /// <summary>
        /// One entry of the "frontendOpenOrders" answer.
        /// </summary>
        public static HyperLiquidOpenOrder MapOpenOrder(JsonNode node)
        {
            if (node is not JsonObject order)
            {
                return null;
            }

            return new HyperLiquidOpenOrder
            {
                Symbol = JsonNodeReader.ReadString(order["coin"]),
                Side = HyperLiquidWire.ParseSide(JsonNodeReader.ReadString(order["side"])),
                Price = JsonNodeReader.ReadDecimal(order["limitPx"]) ?? 0m,
                Quantity = JsonNodeReader.ReadDecimal(order["sz"]) ?? 0m,
                OriginalQuantity = JsonNodeReader.ReadDecimal(order["origSz"]),
                OrderId = JsonNodeReader.ReadLong(order["oid"]) ?? 0,
                ClientOrderId = JsonNodeReader.ReadString(order["cloid"]),
                Timestamp = JsonNodeReader.ReadUnixMilliseconds(order["timestamp"]) ?? default,
                OrderType = JsonNodeReader.ReadString(order["orderType"]),
                IsTrigger = JsonNodeReader.ReadBool(order["isTrigger"]) ?? false,
                TriggerPrice = JsonNodeReader.ReadDecimal(order["triggerPx"]),
                TriggerCondition = JsonNodeReader.ReadString(order["triggerCondition"]),
                ReduceOnly = JsonNodeReader.ReadBool(order["reduceOnly"]) ?? false
            };
        }

        /// <summary>
        /// One entry of the "extraAgents" answer: {name, address, validUntil}.
        /// </summary>
        public static HyperLiquidExtraAgent MapExtraAgent(JsonNode node)
        {
            if (node is not JsonObject agent)
            {
                return null;
            }

            return new HyperLiquidExtraAgent
            {
                Name = JsonNodeReader.ReadString(agent["name"]),
                Address = JsonNodeReader.ReadString(agent["address"]),
                ValidUntil = JsonNodeReader.ReadUnixMilliseconds(agent["validUntil"])
            };
        }
    }
}
