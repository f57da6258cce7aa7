/*
 * Checks and normalizes a KuCoin order request before it is sent. Instrument rules come from the
 * loaded catalog or, failing that, from the order's instrument. Futures orders must match the
 * instrument's supported settlement. That settlement, its scope key and the margin mode are then
 * stamped onto every local order. A preflight validates quantity, prices and leverage, and its
 * normalized values are written back into the same request object.
 */
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Extensions;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
    {
        private async Task PrepareOrderRequestAsync(IRequest request, CreateOrderRequest orderRequest)
        {
            // Prefers the submitted order's instrument, then the first local order that has one.
            // It may stay null, in which case only the catalog can supply rules.
            var instrument = (request as SubmitOrderRequest)?.Order?.Instrument ?? orderRequest.LocalOrders?.FirstOrDefault(order => order?.Instrument != null)?.Instrument;
            // Catalog rules win; building rules from the instrument is only the fallback. When
            // both fail, the error is marked definitive, so the order is rejected outright.
            if (!_instrumentCatalog.TryGet(orderRequest.Type, orderRequest.Symbol, out var rules) &&
                !KucoinInstrumentCatalog.TryCreateRules(instrument, out rules))
                throw new OrderRoutingException($"Authoritative KuCoin instrument rules are not loaded for {orderRequest.Symbol}. Reload instruments before trading.", OrderRoutingFailureDisposition.DefinitiveFailure, "MISSING_INSTRUMENT_RULES");
            // Spot requests get a null settlement, which the check below ignores. For futures, a
            // null result means the rules' quote asset is not a supported settlement.
            var scopedSettlement = orderRequest.Type == KucoinMarketType.Futures
                ? KucoinProviderScopes.NormalizeFuturesSettlement(rules.QuoteAsset)
                : null;
            if (orderRequest.Type == KucoinMarketType.Futures && scopedSettlement is null)
                throw new OrderRoutingException($"KuCoin Futures settlement '{rules.QuoteAsset ?? "unknown"}' is unsupported. GalteVan supports Classic USDT and USDC settlement only.", OrderRoutingFailureDisposition.DefinitiveFailure, "UNSUPPORTED_FUTURES_SETTLEMENT");

            if (orderRequest.Type == KucoinMarketType.Futures)
            {
                // Joins the submitted order with the local orders, dropping nulls and repeats, and
                // materializes the list before the loop mutates the orders.
                foreach (var local in new[] { (request as SubmitOrderRequest)?.Order }.Concat(orderRequest.LocalOrders ?? Enumerable.Empty<Order>()).Where(order => order != null).Distinct().ToList())
                {
                    // An order with no settlement passes and inherits the instrument's. One naming
                    // a different settlement, e.g. USDT against a USDC contract, aborts the whole
                    // request.
                    if (!string.IsNullOrWhiteSpace(local.SettlementCurrency) &&
                        !string.Equals(KucoinProviderScopes.NormalizeFuturesSettlement(local.SettlementCurrency), scopedSettlement, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new OrderRoutingException($"KuCoin order settlement '{local.SettlementCurrency}' does not match instrument settlement '{scopedSettlement}'.", OrderRoutingFailureDisposition.DefinitiveFailure, "ACCOUNT_SCOPE_MISMATCH");
                    }
                    local.SettlementCurrency = scopedSettlement;
                    local.ProviderScopeKey = KucoinProviderScopes.ForFuturesSettlement(scopedSettlement!);
                    local.MarginMode = orderRequest.MarginMode;
                }
            }

            // Size takes precedence over Qty. With neither, the quantity is 0 and the preflight
            // decides whether that is valid.
            var requestedSize = orderRequest.Size ?? orderRequest.Qty ?? 0d;
            var quantity = ToDecimal(requestedSize);
            // A positive limit price doubles as the reference price; otherwise the market
            // reference is fetched. A reference of 0 or less reaches the preflight as null.
            var referencePrice = orderRequest.Price is > 0 ? orderRequest.Price.Value : await GetOrderReferencePrice(orderRequest.Type, orderRequest.Symbol).ConfigureAwait(false);
            // Leverage is floored at 1, so a null, 0 or negative leverage is checked as 1.
            var preflight = KucoinOrderPreflight.Evaluate(new KucoinOrderPreflightRequest
            {
                Rules = rules,
                OrderType = orderRequest.OrderType,
                Side = orderRequest.Side,
                Quantity = quantity,
                Price = ToNullableDecimal(orderRequest.Price),
                StopPrice = ToNullableDecimal(orderRequest.StopPrice),
                ReferencePrice = referencePrice > 0 ? ToDecimal(referencePrice) : null,
                Leverage = Math.Max(1, orderRequest.Leverage ?? 1)
            });
            // The name of the preflight's error enum value becomes the failure code.
            if (!preflight.IsValid)
                throw new OrderRoutingException(preflight.Message, OrderRoutingFailureDisposition.DefinitiveFailure, preflight.Error.ToString());

            // Only the field that carried a positive value is overwritten. With Size null and Qty
            // positive, only Qty receives the normalized quantity.
            if (orderRequest.Size is > 0) orderRequest.Size = (double)preflight.NormalizedQuantity;
            else if (orderRequest.Qty is > 0) orderRequest.Qty = (double)preflight.NormalizedQuantity;
            // A null normalized price or stop price leaves the request's original value in place.
            if (preflight.NormalizedPrice is not null) orderRequest.Price = (double)preflight.NormalizedPrice.Value;
            if (preflight.NormalizedStopPrice is not null) orderRequest.StopPrice = (double)preflight.NormalizedStopPrice.Value;
            // Runs after the main price fields are rewritten, so the extra up and down triggers
            // are normalized against a request that already holds the normalized price, using the
            // same rules and reference price.
            orderRequest.TriggerStopUpPrice = NormalizeAdditionalTriggerPrice(orderRequest, rules, orderRequest.TriggerStopUpPrice, referencePrice);
            orderRequest.TriggerStopDownPrice = NormalizeAdditionalTriggerPrice(orderRequest, rules, orderRequest.TriggerStopDownPrice, referencePrice);
        }
    }
}
