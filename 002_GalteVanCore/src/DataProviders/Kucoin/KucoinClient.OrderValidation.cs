/*
 * Validates and normalizes KuCoin orders before they are routed. It checks trading permission,
 * reconciliation holds and account scope for submit, cancel and change requests, and for Futures
 * it writes the resolved settlement scope back onto the local order. Holds live in a shared
 * dictionary whose string keys carry a market segment and an optional settlement segment; lookups
 * filter by market and, for Futures, by settlement pool. Futures order requests can be normalized
 * to lot sizes and given a margin mode and position side fetched from KuCoin and cached on the
 * client. Other helpers pick the spot HF, stop-order or Futures endpoint URLs and produce a
 * reference price for trigger preflight.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Core.Security;
using GalteVan.Model.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
    {
        /// <summary>
        /// Returns silently when the request may proceed and otherwise throws an
        /// OrderRoutingException marked DefinitiveFailure, with a code naming the failed check. On
        /// the Futures path it also mutates the local order, so callers see the updated scope
        /// fields afterwards.
        /// </summary>
        private void ValidateOrderScopeAndPermission(IRequest request, KucoinMarketType marketType)
        {
            // The permission check runs first and applies to cancels as well, so a key without
            // trading rights for this market rejects every request type.
            if (!PrivateCapabilities.CanTrade(marketType))
            {
                throw new OrderRoutingException(
                    $"The validated KuCoin API key does not have {marketType} trading permission.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "MISSING_TRADING_PERMISSION");
            }

            // A scope key set on the request wins over the order's own key. Request types other
            // than submit, cancel or change yield null here, which skips the Spot scope check
            // further down.
            var providerScopeKey = request switch
            {
                SubmitOrderRequest submit => submit.ProviderScopeKey ?? submit.Order?.ProviderScopeKey,
                CancelOrderRequest cancel => cancel.ProviderScopeKey ?? cancel.Order?.ProviderScopeKey,
                ChangeOrderRequest change => change.ProviderScopeKey ?? change.Order?.ProviderScopeKey,
                _ => null
            };
            var localOrder = request switch
            {
                SubmitOrderRequest submit => submit.Order,
                CancelOrderRequest cancel => cancel.Order,
                ChangeOrderRequest change => change.Order,
                _ => null
            };

            // Cancels skip the hold check, so open orders can still be withdrawn while a
            // reconciliation hold blocks new submits and changes.
            if (request is not CancelOrderRequest)
            {
                // The scope key lets a Futures hold on one settlement pool leave the other pool
                // tradable; see GetReconciliationHoldReason.
                var holdReason = GetReconciliationHoldReason(marketType, providerScopeKey);
                if (!string.IsNullOrWhiteSpace(holdReason))
                {
                    throw new OrderRoutingException(
                        $"KuCoin {marketType} order routing is on a reconciliation hold: {holdReason}",
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "RECONCILIATION_HOLD");
                }
            }

            if (marketType == KucoinMarketType.Futures)
            {
                // With neither a local order nor a scope key there is nothing to resolve a
                // settlement from, for example a bare cancel by id, so validation ends here.
                if (localOrder is null && string.IsNullOrWhiteSpace(providerScopeKey)) return;

                var orderSymbol = ResolveProviderSymbol(localOrder?.Instrument, KucoinMarketType.Futures);
                if (!TryResolveFuturesRoutingIdentity(
                    orderSymbol,
                    localOrder?.Instrument,
                    localOrder?.SettlementCurrency,
                    localOrder?.ExternalAccountId,
                    out var futuresIdentity,
                    out var futuresError))
                {
                    throw new OrderRoutingException(
                        futuresError,
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "UNSUPPORTED_FUTURES_SETTLEMENT");
                }

                // A scope key that names a different settlement than the instrument resolves to is
                // rejected rather than rewritten.
                if (!string.IsNullOrWhiteSpace(providerScopeKey) &&
                    !KucoinProviderScopes.IsCompatibleFuturesScope(
                        providerScopeKey, futuresIdentity.SettlementCurrency))
                {
                    throw new OrderRoutingException(
                        $"KuCoin order scope '{providerScopeKey}' does not match the Futures {futuresIdentity.SettlementCurrency} instrument scope '{futuresIdentity.ProviderScopeKey}'.",
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "ACCOUNT_SCOPE_MISMATCH");
                }

                // Every Futures route, including cancel/change-by-id, has an
                // explicit settlement pool. Upgrade older orders from their
                // instrument so reconciliation and cancellation stay isolated.
                if (localOrder != null)
                {
                    // Scope key and settlement are always overwritten with the resolved identity.
                    // The external account id is filled in only when blank, so an id already on
                    // the order is kept.
                    localOrder.ProviderScopeKey = futuresIdentity.ProviderScopeKey;
                    localOrder.SettlementCurrency = futuresIdentity.SettlementCurrency;
                    if (string.IsNullOrWhiteSpace(localOrder.ExternalAccountId))
                        localOrder.ExternalAccountId = futuresIdentity.ExternalAccountId;
                }
                return;
            }

            // Spot requests without any scope key are not scope-checked.
            if (string.IsNullOrWhiteSpace(providerScopeKey)) return;

            // The comparison trims and ignores case, so " KuCoin:Spot " passes while
            // "kucoin:margin" is rejected.
            const string expectedScope = "kucoin:spot";
            if (!string.Equals(providerScopeKey.Trim(), expectedScope, StringComparison.OrdinalIgnoreCase))
            {
                throw new OrderRoutingException(
                    $"KuCoin order scope '{providerScopeKey}' does not match the {marketType} instrument scope '{expectedScope}'.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "ACCOUNT_SCOPE_MISMATCH");
            }
        }

        /// <summary>
        /// Blank keys or reasons are ignored, and a repeated key replaces the earlier reason.
        /// Nothing in this method removes a hold.
        /// </summary>
        private void SetPrivateStateSafetyHold(string key, string? reason)
        {
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(reason)) return;
            _reconciliationSafetyHolds[key] = reason;
        }

        /// <summary>
        /// Returns the first non-blank reason among holds that apply to this market, or null when
        /// none do. When several holds match, which reason is returned follows the dictionary's
        /// enumeration order.
        /// </summary>
        private string? GetReconciliationHoldReason(
            KucoinMarketType marketType,
            string? providerScopeKey = null)
        {
            // The bool result is ignored; scopedSettlement simply stays empty when the scope key
            // names no settlement, which disables the settlement filter below.
            KucoinProviderScopes.TryGetFuturesSettlement(
                providerScopeKey, out var scopedSettlement);

            // For Futures with a known settlement, a hold is kept if it is not settlement-specific
            // or names the same settlement. Example: with scope settlement USDT,
            // "order:Futures:USDC:42" is skipped, while "order:Futures:USDT:42" and
            // "account:Futures" both block.
            return _reconciliationSafetyHolds
                .Where(pair => IsReconciliationHoldForMarket(pair.Key, marketType))
                .Where(pair => marketType != KucoinMarketType.Futures ||
                               string.IsNullOrWhiteSpace(scopedSettlement) ||
                               !TryGetSettlementSpecificHold(pair.Key, out var settlement) ||
                               string.Equals(settlement, scopedSettlement, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Value)
                .FirstOrDefault(reason => !string.IsNullOrWhiteSpace(reason));
        }

        /// <summary>
        /// Only USDT and USDC are recognized, matched case-insensitively either in the middle
        /// ("x:Futures:USDT:7") or at the end ("account:Futures:usdc"). Any other key counts as a
        /// hold that covers every Futures pool.
        /// </summary>
        private static bool TryGetSettlementSpecificHold(
            string? holdKey,
            out string? settlementCurrency)
        {
            settlementCurrency = null;
            if (string.IsNullOrWhiteSpace(holdKey)) return false;

            foreach (var settlement in new[] { "USDT", "USDC" })
            {
                if (holdKey.Contains(":Futures:" + settlement + ":", StringComparison.OrdinalIgnoreCase) ||
                    holdKey.EndsWith(":Futures:" + settlement, StringComparison.OrdinalIgnoreCase))
                {
                    settlementCurrency = settlement;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds keys in the shapes that TryGetSettlementSpecificHold and
        /// IsReconciliationHoldForMarket parse. If the settlement does not normalize, the result is
        /// "category:Futures:identity", which has no settlement segment and so blocks all Futures
        /// pools. A null identity leaves a trailing colon, e.g. "order:Futures:".
        /// </summary>
        private static string BuildFuturesScopedHoldKey(
            string category,
            string? settlementCurrency,
            string? identity)
        {
            var settlement = KucoinProviderScopes.NormalizeFuturesSettlement(settlementCurrency);
            if (settlement is null)
                return category + ":Futures:" + identity?.Trim();
            return $"{category}:Futures:{settlement}:{identity?.Trim()}";
        }

        /// <summary>
        /// A key matches when it starts with "account:" plus the market name, contains the market
        /// as a colon-delimited segment, or ends with it. All checks ignore case. Example:
        /// "order:Futures:USDT:1" matches Futures but not Spot.
        /// </summary>
        internal static bool IsReconciliationHoldForMarket(
            string? holdKey,
            KucoinMarketType marketType)
        {
            if (string.IsNullOrWhiteSpace(holdKey))
                return false;

            var market = marketType.ToString();
            return holdKey.StartsWith("account:" + market, StringComparison.OrdinalIgnoreCase) ||
                holdKey.Contains(":" + market + ":", StringComparison.OrdinalIgnoreCase) ||
                holdKey.EndsWith(":" + market, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or non-positive triggers are returned unchanged. Anything else runs through the
        /// same preflight as a primary stop price, and the preflight's normalized stop price
        /// replaces the input when one is returned.
        /// </summary>
        private static double? NormalizeAdditionalTriggerPrice(
            CreateOrderRequest orderRequest,
            KucoinInstrumentRules rules,
            double? triggerPrice,
            double referencePrice)
        {
            // Quantity comes from Size, then Qty, then 0. When no positive reference price is
            // given, the trigger itself is used as the reference. Leverage is raised to at least
            // 1.
            if (!triggerPrice.HasValue || triggerPrice.Value <= 0) return triggerPrice;

            // Reuse the same tick/min/max preflight as the primary stop leg.
            // No manual tick arithmetic: the preflight result is authoritative.
            var preflight = KucoinOrderPreflight.Evaluate(new KucoinOrderPreflightRequest
            {
                Rules = rules,
                OrderType = KucoinOrderType.Market,
                Side = orderRequest.Side,
                Quantity = ToDecimal(orderRequest.Size ?? orderRequest.Qty ?? 0),
                StopPrice = ToDecimal(triggerPrice.Value),
                ReferencePrice = referencePrice > 0 ? ToDecimal(referencePrice) : ToDecimal(triggerPrice.Value),
                Leverage = Math.Max(1, orderRequest.Leverage ?? 1)
            });

            // A failed preflight throws, using the preflight error enum name as the failure code.
            if (!preflight.IsValid)
            {
                throw new OrderRoutingException(
                    preflight.Message,
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    preflight.Error.ToString());
            }

            return preflight.NormalizedStopPrice is { } normalized
                ? (double)normalized
                : triggerPrice;
        }

        /// <summary>
        /// Prefers the cached streaming ticker's last price. Only when that is missing or
        /// non-positive does it make one REST call, to the Futures ticker or the Spot level-1 order
        /// book.
        /// </summary>
        private async Task<double> GetOrderReferencePrice(KucoinMarketType marketType, string symbol)
        {
            var contextKey = GetMarketDepthKey(marketType, symbol);
            var ticker = GetTickerQuote(contextKey);
            if ((ticker?.LastPrice ?? 0) > 0) return ticker!.LastPrice;

            // A transient market-data client gap must not deadlock order submission
            // when KuCoin already exposes an authoritative top-of-book quote.
            var endpoint = marketType == KucoinMarketType.Futures
                ? $"{_futuresBaseUrl}/api/v1/ticker?symbol={Uri.EscapeDataString(symbol)}"
                : $"{_spotBaseUrl}/api/v1/market/orderbook/level1?symbol={Uri.EscapeDataString(symbol)}";
            // Exceptions from GetJson are not caught here and propagate to the order path.
            var json = await GetJson(endpoint).ConfigureAwait(false);
            var data = json["data"];
            // The first present field among price, lastTradedPrice and last is used, with 0 passed
            // as the conversion fallback when none parses.
            var price = data?["price"] ?? data?["lastTradedPrice"] ?? data?["last"];
            return ToDouble(price, 0);
        }

        /// <summary>
        /// NaN, infinities and magnitudes outside decimal range all map to 0m instead of throwing,
        /// so preflight receives zero rather than an exception.
        /// </summary>
        private static decimal ToDecimal(double value)
        {
            if (!double.IsFinite(value)) return 0m;
            try
            {
                return Convert.ToDecimal(value);
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        private static decimal? ToNullableDecimal(double? value) =>
            value.HasValue ? ToDecimal(value.Value) : null;

        /// <summary>
        /// Sell and BuyToCover close an existing long or short, so they are the actions treated as
        /// reduce-only.
        /// </summary>
        private static bool IsReduceOnlyAction(OrderAction orderAction) =>
            orderAction is OrderAction.BuyToCover or OrderAction.Sell;

        /// <summary>
        /// Applies only to Futures requests. A positive lot size from the instrument catalog
        /// replaces the request's increment; otherwise the existing increment is kept, and a
        /// non-positive increment then makes the rounding below throw.
        /// </summary>
        private void NormalizeFuturesOrderUnits(CreateOrderRequest orderRequest)
        {
            if (orderRequest?.Type != KucoinMarketType.Futures) return;
            if (_instrumentCatalog.TryGet(KucoinMarketType.Futures, orderRequest.Symbol, out var futuresRules) &&
                futuresRules.QuantityIncrement > 0)
            {
                orderRequest.QuantityIncrement = (double)futuresRules.QuantityIncrement;
            }

            // Size in contracts takes precedence: after rounding, Qty and ValueQty are cleared so
            // only one sizing field is sent.
            if (orderRequest.Size is > 0)
            {
                // Round the contract size down to KuCoin's lot size; a size
                // below one lot is rejected.
                var rawSize = orderRequest.Size.Value;
                orderRequest.Size = ResolveFuturesContractSize(
                    rawSize, orderRequest.Symbol, orderRequest.QuantityIncrement);
                orderRequest.Qty = null;
                orderRequest.ValueQty = null;
                // Only a real change larger than 1e-8 is logged, so float noise produces no
                // message.
                if (Math.Abs(rawSize - orderRequest.Size.Value) > 1e-8)
                    LogController.PrintDebug($"[KUCOIN] Rounded futures contract size down from {rawSize.ToString(CultureInfo.InvariantCulture)} to {orderRequest.Size.Value.ToString(CultureInfo.InvariantCulture)} on {orderRequest.Symbol}.");
            }
            // Qty is rounded down only when Size did not already clear it. ValueQty is never
            // rounded.
            if (orderRequest.Qty is > 0)
            {
                // Align the quantity down to the instrument's increment.
                orderRequest.Qty = NormalizeQuantityIncrement(orderRequest.Qty.Value, orderRequest.QuantityIncrement);
            }

            // Throws when no sizing field is positive, which also covers an input whose only field
            // was zero or negative.
            if ((orderRequest.Size is null || orderRequest.Size <= 0) &&
                (orderRequest.Qty is null || orderRequest.Qty <= 0) &&
                (orderRequest.ValueQty is null || orderRequest.ValueQty <= 0))
            {
                throw new InvalidOperationException("KuCoin futures order quantity is missing. Provide size, qty, or valueQty.");
            }
        }

        /// <summary>
        /// Floors the size to a whole number of lots and throws if less than one lot remains.
        /// </summary>
        private static double ResolveFuturesContractSize(
            double size,
            string symbol,
            double quantityIncrement)
        {
            if (quantityIncrement <= 0)
            {
                throw new InvalidOperationException(
                    $"KuCoin futures lot-size metadata is missing for {symbol}. Reload instruments before trading.");
            }

            // The 1e-8 nudge keeps binary error from dropping a lot: 2.9999999999 / 1 floors to 3,
            // not 2. Rounding to the increment's decimal places then strips residue such as
            // 0.30000000000000004. Example: size 7.5 with lot 1 gives 7, while size 0.5 gives 0
            // and throws.
            var aligned = Math.Round(
                Math.Floor(size / quantityIncrement + 1e-8) * quantityIncrement,
                CountDecimalPlaces(quantityIncrement),
                MidpointRounding.AwayFromZero);
            if (aligned < quantityIncrement)
            {
                throw new InvalidOperationException(
                    $"KuCoin futures order size {size.ToString(CultureInfo.InvariantCulture)} is below the API lot size {quantityIncrement.ToString(CultureInfo.InvariantCulture)} contracts. Increase the dollar amount or switch to Qty mode.");
            }
            return aligned;
        }

        /// <summary>
        /// Uses the same floor-and-round scheme but rejects only a zero result. Example: 0.25 with
        /// increment 0.1 gives 0.2, while 0.05 with increment 0.1 gives 0 and throws.
        /// </summary>
        private static double NormalizeQuantityIncrement(double quantity, double increment)
        {
            if (increment <= 0)
            {
                throw new InvalidOperationException("KuCoin quantity-increment metadata is missing. Reload instruments before trading.");
            }

            var safeIncrement = increment;
            var aligned = Math.Round(
                Math.Floor(quantity / safeIncrement + 1e-8) * safeIncrement,
                CountDecimalPlaces(safeIncrement),   // preserve 0.1 DOT etc.
                MidpointRounding.AwayFromZero);
            if (aligned <= 0)
            {
                throw new InvalidOperationException(
                    $"KuCoin futures order quantity {quantity.ToString(CultureInfo.InvariantCulture)} is below the minimum increment {safeIncrement.ToString(CultureInfo.InvariantCulture)}.");
            }
            return aligned;
        }

        private static int CountDecimalPlaces(double value)
        {
            // Fixed-point formatting with up to 16 fractional digits avoids exponent notation, so
            // 0.001 gives "0.001" and 3 places, and 5 gives "5" and 0 places.
            var s = value.ToString("0.################", CultureInfo.InvariantCulture);
            var dot = s.IndexOf('.');
            return dot >= 0 ? s.Length - dot - 1 : 0;
        }

        /// <summary>
        /// Returns 0 when there is no instrument, no matching metadata key, or the value does not
        /// parse to a positive number, so 0 means no usable increment.
        /// </summary>
        private static double ResolveKucoinQuantityIncrement(Instrument? instrument)
        {
            if (instrument is null) return 0;

            var metadata = InstrumentMetadataReader.Read(null, instrument.ProviderData);
            var raw = InstrumentMetadataReader.GetFirst(metadata, "LotSize", "BaseIncrement", "baseIncrement", "lotSize");
            // NumberStyles.Any with the invariant culture parses "0.01" the same way on every
            // machine locale.
            return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var increment) && increment > 0
                ? increment
                : 0;
        }

        /// <summary>
        /// Only Futures requests with a symbol are touched. The method fails closed: an invalid
        /// explicit margin mode, an unresolvable account margin mode and an unknown position mode
        /// each end in a thrown OrderRoutingException, never a guessed default.
        /// </summary>
        private async Task ApplyFuturesOrderSettings(CreateOrderRequest orderRequest)
        {
            if (orderRequest?.Type != KucoinMarketType.Futures || string.IsNullOrWhiteSpace(orderRequest.Symbol)) return;

            // Explicit caller selections remain authoritative; otherwise the
            // account's canonical mode keeps a pre-existing Cross/Isolated
            // position increase/reduce-only/close within its own margin pool.
            var requestedMarginMode = orderRequest.MarginMode;
            var hasRequestedMarginMode = !string.IsNullOrWhiteSpace(requestedMarginMode);
            // Normalization upper-cases and trims the mode, e.g. "cross " becomes "CROSS". Any
            // value other than CROSS or ISOLATED becomes null, which the next check turns into
            // INVALID_MARGIN_MODE.
            orderRequest.MarginMode = NormalizeMarginMode(requestedMarginMode);
            if (hasRequestedMarginMode && string.IsNullOrWhiteSpace(orderRequest.MarginMode))
            {
                throw new OrderRoutingException(
                    $"KuCoin Futures margin mode '{requestedMarginMode}' is unsupported. Use CROSS or ISOLATED.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "INVALID_MARGIN_MODE");
            }
            if (!hasRequestedMarginMode)
            {
                var authoritativeMarginMode = await GetFuturesMarginMode(orderRequest.Symbol).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(authoritativeMarginMode))
                {
                    throw new OrderRoutingException(
                        $"KuCoin did not return an authoritative CROSS/ISOLATED margin mode for {orderRequest.Symbol}.",
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "MARGIN_MODE_UNRESOLVED");
                }
                orderRequest.MarginMode = authoritativeMarginMode;
            }

            // ResolveAuthoritativeFuturesPositionSide throws when this lookup returns null, so a
            // failed position-mode query blocks the order.
            var positionMode = await GetFuturesPositionMode().ConfigureAwait(false);
            orderRequest.PositionSide = ResolveAuthoritativeFuturesPositionSide(
                orderRequest, positionMode);
        }

        /// <summary>
        /// Caches per symbol and stores only a valid CROSS or ISOLATED result, so a failed or
        /// unrecognized lookup is retried on the next call. Exceptions are logged and turned into
        /// null.
        /// </summary>
        private async Task<string?> GetFuturesMarginMode(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return null;
            if (_futuresMarginModes.TryGetValue(symbol, out var cachedMode) && !string.IsNullOrWhiteSpace(cachedMode))
                return cachedMode;

            // The caller fails closed if the mode remains unresolved.
            try
            {
                var response = await GetSignedJson(
                    $"{_futuresBaseUrl}/api/v2/position/getMarginMode?symbol={Uri.EscapeDataString(symbol)}",
                    KucoinMarketType.Futures).ConfigureAwait(false);
                // When "data" is not a JSON object, the lookup yields null, which reads as
                // unresolved.
                var marginMode = NormalizeMarginMode((response["data"] as JObject)?["marginMode"]?.ToString());
                if (!string.IsNullOrWhiteSpace(marginMode))
                    _futuresMarginModes[symbol] = marginMode!;
                return marginMode;
            }
            catch (Exception ex)
            {
                LogController.PrintDebug("[KUCOIN] Margin mode lookup failed for " + symbol + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Trims and upper-cases the mode, e.g. " isolated" becomes "ISOLATED"; any other value,
        /// such as "portfolio", becomes null.
        /// </summary>
        private static string? NormalizeMarginMode(string? marginMode)
        {
            if (string.IsNullOrWhiteSpace(marginMode)) return null;
            var normalized = marginMode.Trim().ToUpperInvariant();
            return normalized is "ISOLATED" or "CROSS" ? normalized : null;
        }

        /// <summary>
        /// Once a valid mode of 0 or 1 is read, it is cached in a field for the client's lifetime.
        /// Failures and other values are not cached, so the next call queries KuCoin again.
        /// </summary>
        private async Task<int?> GetFuturesPositionMode()
        {
            if (_futuresPositionMode.HasValue) return _futuresPositionMode.Value;

            try
            {
                var response = await GetSignedJson($"{_futuresBaseUrl}/api/v2/position/getPositionMode", KucoinMarketType.Futures).ConfigureAwait(false);
                var modeValue = response["data"]?["positionMode"];
                if (modeValue != null && int.TryParse(modeValue.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var mode) && (mode is 0 or 1))
                {
                    _futuresPositionMode = mode;
                    return mode;
                }
            }
            catch (Exception ex)
            {
                LogController.PrintDebug("[KUCOIN] Position mode lookup failed: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Mode 0 is treated as one-way and mode 1 as hedge. Any other mode, including null,
        /// throws. An explicit side must be LONG, SHORT or BOTH after trimming and upper-casing;
        /// any other non-blank value throws.
        /// </summary>
        internal static string? ResolveAuthoritativeFuturesPositionSide(
            CreateOrderRequest? orderRequest,
            int? positionMode)
        {
            if (orderRequest is null) return null;
            if (positionMode is not (0 or 1))
            {
                throw new OrderRoutingException(
                    "KuCoin did not return an authoritative one-way or hedge Futures position mode.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "POSITION_MODE_UNRESOLVED");
            }

            var explicitPositionSide = orderRequest.PositionSide?.Trim().ToUpperInvariant();
            var requestedPositionSide = explicitPositionSide is "LONG" or "SHORT" or "BOTH"
                ? explicitPositionSide
                : null;
            if (!string.IsNullOrWhiteSpace(orderRequest.PositionSide) && requestedPositionSide is null)
            {
                throw new OrderRoutingException(
                    $"KuCoin Futures position side '{orderRequest.PositionSide}' is unsupported.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "INVALID_POSITION_SIDE");
            }

            // One-way mode always routes as BOTH. An explicit LONG or SHORT throws rather than
            // being silently dropped.
            if (positionMode == 0)
            {
                if (requestedPositionSide is "LONG" or "SHORT")
                {
                    throw new OrderRoutingException(
                        $"KuCoin reports one-way position mode, so explicit {requestedPositionSide} hedge-side routing cannot be honored.",
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "POSITION_SIDE_MODE_MISMATCH");
                }
                return "BOTH";
            }

            // In hedge mode an explicit LONG or SHORT is honored. An explicit BOTH is not
            // returned; it falls through to the derivation below.
            if (requestedPositionSide is "LONG" or "SHORT") return requestedPositionSide;

            // In hedge mode a reduce-only order targets the pool opposite to its side.
            var isBuy = orderRequest.Side == KucoinOrderSide.Buy;
            var reduceOnly = orderRequest.ReduceOnly == true;
            // buy, not reduce-only gives LONG; sell, reduce-only gives LONG (closing a long); buy,
            // reduce-only gives SHORT; sell, not reduce-only gives SHORT.
            return isBuy != reduceOnly ? "LONG" : "SHORT";
        }

        /// <summary>
        /// Futures orders use a single endpoint for every order type. Spot stop orders, as
        /// IsStopOrder defines them, go to the stop-order endpoint and all other Spot orders go to
        /// the HF endpoint.
        /// </summary>
        private string GetSubmitOrderUrl(CreateOrderRequest orderRequest)
        {
            if (orderRequest.Type == KucoinMarketType.Futures)
            {
                return $"{_futuresBaseUrl}/api/v1/orders";
            }

            // Stop orders use KuCoin's stop-order endpoint; all others the HF order endpoint.
            return IsStopOrder(orderRequest)
                ? $"{_spotBaseUrl}/api/v1/stop-order"
                : $"{_spotBaseUrl}/api/v1/hf/orders";
        }

        /// <summary>
        /// Spot stop orders are recognized only from the local order's type, so without a local
        /// order the HF cancel path is used. The symbol query is appended only when a symbol can be
        /// resolved.
        /// </summary>
        private string GetCancelOrderUrl(KucoinMarketType marketType, Order? localOrder, string orderId)
        {
            if (marketType == KucoinMarketType.Futures)
            {
                return $"{_futuresBaseUrl}/api/v1/orders/{orderId}";
            }

            if (localOrder is not null && IsStopOrder(localOrder))
            {
                return $"{_spotBaseUrl}/api/v1/stop-order/{orderId}";
            }

            // KuCoin's HF cancel path accepts an optional symbol; because this
            // adapter owns that metadata, resolve it rather than carrying it on
            // every caller.
            var symbol = ResolveProviderSymbol(localOrder?.Instrument, KucoinMarketType.Spot);
            return string.IsNullOrWhiteSpace(symbol) ? $"{_spotBaseUrl}/api/v1/hf/orders/{orderId}" : $"{_spotBaseUrl}/api/v1/hf/orders/{orderId}?symbol={Uri.EscapeDataString(symbol)}";
        }

        /// <summary>
        /// Chooses endpoints exactly as GetCancelOrderUrl does, so a detail lookup and a cancel for
        /// the same order hit the same path.
        /// </summary>
        private string GetOrderDetailUrl(KucoinMarketType marketType, Order? localOrder, string orderId)
        {
            if (marketType == KucoinMarketType.Futures)
            {
                return $"{_futuresBaseUrl}/api/v1/orders/{orderId}";
            }

            if (localOrder is not null && IsStopOrder(localOrder))
            {
                return $"{_spotBaseUrl}/api/v1/stop-order/{orderId}";
            }

            var symbol = ResolveProviderSymbol(localOrder?.Instrument, KucoinMarketType.Spot);
            return string.IsNullOrWhiteSpace(symbol) ? $"{_spotBaseUrl}/api/v1/hf/orders/{orderId}" : $"{_spotBaseUrl}/api/v1/hf/orders/{orderId}?symbol={Uri.EscapeDataString(symbol)}";
        }

        /// <summary>
        /// Futures modification throws NotSupportedException; every Spot change goes to the HF
        /// alter endpoint.
        /// </summary>
        private string GetModifyOrderUrl(KucoinMarketType marketType)
        {
            // KuCoin's edit endpoints are HF/SPOT only.
            if (marketType == KucoinMarketType.Futures)
                throw new NotSupportedException("KuCoin Classic Futures order modification is unsupported.");
            return $"{_spotBaseUrl}/api/v1/hf/orders/alter";
        }

        /// <summary>
        /// Any positive stop price makes a request a stop order, even if its order type is Limit or
        /// Market.
        /// </summary>
        private static bool IsStopOrder(CreateOrderRequest orderRequest) =>
            orderRequest.StopPrice is > 0 ||
            orderRequest.OrderType is KucoinOrderType.StopMarket or KucoinOrderType.StopLimit;

        /// <summary>
        /// A null order yields false through the null-conditional, so callers route it as a
        /// non-stop order.
        /// </summary>
        private static bool IsStopOrder(Order order) =>
            order?.OrderType is OrderType.StopMarket or OrderType.StopLimit;

        /// <summary>
        /// Buy and BuyToCover map to "up"; every other action maps to "down".
        /// </summary>
        private static string ResolveFuturesStopDirection(OrderAction orderAction)
        {
            return orderAction is OrderAction.Buy or OrderAction.BuyToCover ? "up" : "down";
        }
    }
}
