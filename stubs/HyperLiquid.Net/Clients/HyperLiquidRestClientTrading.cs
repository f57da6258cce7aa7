// Stand-in for HyperLiquid.Net (not served here): orders and leverage as signed actions on
// POST /exchange, open orders over POST /info. Action bodies as Hyperliquid's public API documents
// them:
//   order:          {"type": "order", "orders": [{"a", "b", "p", "s", "r", "t", "c"?}], "grouping": "na", "builder"?}
//   modify:         {"type": "modify", "oid": oid | cloid, "order": {...}}
//   cancel:         {"type": "cancel", "cancels": [{"a", "o"}]}
//   cancelByCloid:  {"type": "cancelByCloid", "cancels": [{"asset", "cloid"}]}
//   updateLeverage: {"type": "updateLeverage", "asset", "isCross", "leverage"}
// where "t" is {"limit": {"tif": "Gtc" | "Ioc" | "FrontendMarket"}} or
// {"trigger": {"isMarket", "triggerPx", "tpsl": "sl"}}.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Converters.SystemTextJson;
using CryptoExchange.Net.Objects;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Interfaces.Clients.BaseApi;
using HyperLiquid.Net.Internal;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Clients
{
    internal sealed class HyperLiquidRestClientTrading : IHyperLiquidRestClientTrading
    {
        private readonly HyperLiquidRestConnection _connection;

        public HyperLiquidRestClientTrading(HyperLiquidRestConnection connection)
        {
            _connection = connection;
        }

        public async Task<WebCallResult<HyperLiquidOrderResult>> PlaceOrderAsync(
            string symbol,
            OrderSide side,
            OrderType orderType,
            decimal quantity,
            decimal price,
            TimeInForce? timeInForce = null,
            bool reduceOnly = false,
            string clientOrderId = null,
            decimal? triggerPrice = null,
            TpSlType? tpSlType = null,
            CancellationToken ct = default)
        {
            var (asset, _, assetError) = await _connection.ResolveAssetAsync(symbol, ct).ConfigureAwait(false);
            if (assetError != null)
            {
                return new WebCallResult<HyperLiquidOrderResult>(null, assetError);
            }

            var action = new JsonObject
            {
                ["type"] = "order",
                ["orders"] = new JsonArray(CreateOrder(asset, side, orderType, quantity, price, timeInForce, reduceOnly, clientOrderId, triggerPrice, tpSlType, null)),
                ["grouping"] = "na"
            };
            var builder = _connection.CreateBuilder();
            if (builder != null)
            {
                action["builder"] = builder;
            }

            var (response, error) = await _connection.PostExchangeAsync(action, null, null, ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidOrderResult>(null, error);
            }

            var status = (response?["data"]?["statuses"] as JsonArray)?.FirstOrDefault();
            return MapOrderStatus(status);
        }

        public async Task<WebCallResult> EditOrderAsync(
            string symbol,
            long? orderId,
            string clientOrderId,
            OrderSide side,
            OrderType orderType,
            decimal quantity,
            decimal price,
            TimeInForce? timeInForce = null,
            bool reduceOnly = false,
            string newClientOrderId = null,
            decimal? triggerPrice = null,
            TpSlType? tpSlType = null,
            bool? triggerIsMarket = null,
            string vaultAddress = null,
            DateTime? expireAfter = null,
            CancellationToken ct = default)
        {
            if (!orderId.HasValue && string.IsNullOrWhiteSpace(clientOrderId))
            {
                return new WebCallResult(new Error("An order id or client order id is required to edit an order."));
            }

            var (asset, _, assetError) = await _connection.ResolveAssetAsync(symbol, ct).ConfigureAwait(false);
            if (assetError != null)
            {
                return new WebCallResult(assetError);
            }

            var action = new JsonObject
            {
                ["type"] = "modify",
                ["oid"] = orderId.HasValue ? JsonValue.Create(orderId.Value) : JsonValue.Create(clientOrderId.Trim()),
                ["order"] = CreateOrder(asset, side, orderType, quantity, price, timeInForce, reduceOnly, newClientOrderId, triggerPrice, tpSlType, triggerIsMarket)
            };

            var (response, error) = await _connection.PostExchangeAsync(action, vaultAddress, expireAfter, ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult(error);
            }

            var statusError = (response?["data"]?["statuses"] as JsonArray)?
                .Select(ReadStatusError)
                .FirstOrDefault(x => x != null);
            return new WebCallResult(statusError);
        }

        public async Task<WebCallResult<CallResult[]>> CancelOrdersAsync(
            IEnumerable<HyperLiquidCancelRequest> requests,
            string vaultAddress = null,
            DateTime? expireAfter = null,
            CancellationToken ct = default)
        {
            var cancels = new JsonArray();
            foreach (var request in requests ?? Enumerable.Empty<HyperLiquidCancelRequest>())
            {
                var (asset, _, assetError) = await _connection.ResolveAssetAsync(request.Symbol, ct).ConfigureAwait(false);
                if (assetError != null)
                {
                    return new WebCallResult<CallResult[]>(null, assetError);
                }

                cancels.Add(new JsonObject
                {
                    ["a"] = asset,
                    ["o"] = request.OrderId
                });
            }

            return await SendCancelAsync(new JsonObject { ["type"] = "cancel", ["cancels"] = cancels }, vaultAddress, expireAfter, ct).ConfigureAwait(false);
        }

        public async Task<WebCallResult<CallResult[]>> CancelOrdersByClientOrderIdAsync(
            IEnumerable<HyperLiquidCancelByClientOrderIdRequest> requests,
            string vaultAddress = null,
            DateTime? expireAfter = null,
            CancellationToken ct = default)
        {
            var cancels = new JsonArray();
            foreach (var request in requests ?? Enumerable.Empty<HyperLiquidCancelByClientOrderIdRequest>())
            {
                var (asset, _, assetError) = await _connection.ResolveAssetAsync(request.Symbol, ct).ConfigureAwait(false);
                if (assetError != null)
                {
                    return new WebCallResult<CallResult[]>(null, assetError);
                }

                cancels.Add(new JsonObject
                {
                    ["asset"] = asset,
                    ["cloid"] = request.ClientOrderId?.Trim()
                });
            }

            return await SendCancelAsync(new JsonObject { ["type"] = "cancelByCloid", ["cancels"] = cancels }, vaultAddress, expireAfter, ct).ConfigureAwait(false);
        }

        public async Task<WebCallResult> SetLeverageAsync(string symbol, int leverage, MarginType marginType, CancellationToken ct = default)
        {
            var (asset, _, assetError) = await _connection.ResolveAssetAsync(symbol, ct).ConfigureAwait(false);
            if (assetError != null)
            {
                return new WebCallResult(assetError);
            }

            var action = new JsonObject
            {
                ["type"] = "updateLeverage",
                ["asset"] = asset,
                ["isCross"] = marginType == MarginType.Cross,
                ["leverage"] = leverage
            };

            var (_, error) = await _connection.PostExchangeAsync(action, null, null, ct).ConfigureAwait(false);
            return new WebCallResult(error);
        }

        public async Task<WebCallResult<HyperLiquidOpenOrder[]>> GetOpenOrdersExtendedAsync(string address, CancellationToken ct = default)
        {
            var (data, error) = await _connection.PostInfoAsync(HyperLiquidRestClientAccount.UserRequest("frontendOpenOrders", address), ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidOpenOrder[]>(null, error);
            }

            if (data is not JsonArray orders)
            {
                return new WebCallResult<HyperLiquidOpenOrder[]>(null, new Error("Hyperliquid frontendOpenOrders answer was not an array."));
            }

            return new WebCallResult<HyperLiquidOpenOrder[]>(
                orders.Select(HyperLiquidMapper.MapOpenOrder).Where(x => x != null).ToArray(),
                null);
        }

        private async Task<WebCallResult<CallResult[]>> SendCancelAsync(JsonObject action, string vaultAddress, DateTime? expireAfter, CancellationToken ct)
        {
            var (response, error) = await _connection.PostExchangeAsync(action, vaultAddress, expireAfter, ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<CallResult[]>(null, error);
            }

            // Each status is "success" or {"error": message}.
            var results = (response?["data"]?["statuses"] as JsonArray ?? new JsonArray())
                .Select(status => new CallResult(ReadStatusError(status)))
                .ToArray();
            return new WebCallResult<CallResult[]>(results, results.Select(x => x.Error).FirstOrDefault(x => x != null));
        }

        private static JsonObject CreateOrder(
            int asset,
            OrderSide side,
            OrderType orderType,
            decimal quantity,
            decimal price,
            TimeInForce? timeInForce,
            bool reduceOnly,
            string clientOrderId,
            decimal? triggerPrice,
            TpSlType? tpSlType,
            bool? triggerIsMarket)
        {
            JsonObject type;
            if (orderType == OrderType.StopMarket || orderType == OrderType.StopLimit)
            {
                // The tpSlType argument is ignored here, so every trigger order goes out with
                // "tpsl" set to "sl", whereas HyperLiquid.Net sends the take-profit or stop-loss
                // type the caller passes.
                type = new JsonObject
                {
                    ["trigger"] = new JsonObject
                    {
                        ["isMarket"] = triggerIsMarket ?? orderType == OrderType.StopMarket,
                        ["triggerPx"] = HyperLiquidWire.ToNumberText(triggerPrice ?? price),
                        // StopLoss is the only kind; a stop without one is sent as a stop loss too.
                        ["tpsl"] = "sl"
                    }
                };
            }
            else
            {
                var tif = timeInForce ?? (orderType == OrderType.Market ? TimeInForce.ImmediateOrCancel : TimeInForce.GoodTillCanceled);
                type = new JsonObject
                {
                    ["limit"] = new JsonObject { ["tif"] = HyperLiquidWire.ToTimeInForceText(tif) }
                };
            }

            var order = new JsonObject
            {
                ["a"] = asset,
                ["b"] = side == OrderSide.Buy,
                ["p"] = HyperLiquidWire.ToNumberText(price),
                ["s"] = HyperLiquidWire.ToNumberText(quantity),
                ["r"] = reduceOnly,
                ["t"] = type
            };
            if (!string.IsNullOrWhiteSpace(clientOrderId))
            {
                order["c"] = clientOrderId.Trim();
            }

            return order;
        }

        /// <summary>
        /// {"resting": {"oid"}} is Open, {"filled": {"totalSz", "avgPx", "oid"}} Filled, the strings
        /// "waitingForFill" / "waitingForTrigger" the waiting statuses, {"error": message} a failure.
        /// </summary>
        private static WebCallResult<HyperLiquidOrderResult> MapOrderStatus(JsonNode status)
        {
            var error = ReadStatusError(status);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidOrderResult>(null, error);
            }

            if (status is JsonObject obj)
            {
                if (obj["filled"] is JsonObject filled)
                {
                    return new WebCallResult<HyperLiquidOrderResult>(new HyperLiquidOrderResult
                    {
                        OrderId = JsonNodeReader.ReadLong(filled["oid"]) ?? 0,
                        Status = OrderStatus.Filled,
                        FilledQuantity = JsonNodeReader.ReadDecimal(filled["totalSz"]),
                        AveragePrice = JsonNodeReader.ReadDecimal(filled["avgPx"])
                    }, null);
                }

                var resting = obj["resting"] as JsonObject;
                return new WebCallResult<HyperLiquidOrderResult>(new HyperLiquidOrderResult
                {
                    OrderId = JsonNodeReader.ReadLong(resting?["oid"]) ?? 0,
                    Status = obj["triggered"] != null ? OrderStatus.Triggered : OrderStatus.Open
                }, null);
            }

            var text = JsonNodeReader.ReadString(status);
            var waitingStatus = text switch
            {
                "waitingForFill" => OrderStatus.WaitingFill,
                "waitingForTrigger" => OrderStatus.WaitingTrigger,
                "triggered" => OrderStatus.Triggered,
                _ => OrderStatus.Open
            };
            return new WebCallResult<HyperLiquidOrderResult>(new HyperLiquidOrderResult { Status = waitingStatus }, null);
        }

        private static Error ReadStatusError(JsonNode status)
        {
            var message = status is JsonObject obj ? JsonNodeReader.ReadString(obj["error"]) : null;
            return message == null ? null : new Error(message);
        }
    }
}
