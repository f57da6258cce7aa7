/*
 * Changes a KuCoin order and keeps local order objects in step with exchange status snapshots.
 * ChangeOrder normalizes the request and rejects Futures and stop orders. It also blocks a change
 * while an earlier replacement is still reconciling, then either hands off to the gateway path or
 * posts the modify itself after reserving an entry in _spotOrderReplacements. When the write's
 * outcome is ambiguous, it polls the client-oid detail endpoint and the active-order list for the
 * replacement id; if nothing turns up, it sets a safety hold and keeps the reservation. On success
 * it promotes the reservation, clears the hold, publishes status and schedules a delayed REST
 * check, while the snapshot helpers apply state, fills and fees, skip superseded exchange ids and
 * pick the triggered leg of a linked TP/SL pair.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using WS = System.Net.WebSockets.ClientWebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider,
        IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
    {
        /// <inheritdoc />
        public async Task ChangeOrder(IRequest request)
        {
            // A ModifyOrderRequest is used as is, and a ChangeOrderRequest is converted from its
            // Order. A ChangeOrderRequest with a null Order, or any other request type, yields
            // null and is rejected below.
            ModifyOrderRequest? modifyRequest = request switch
            {
                ModifyOrderRequest producer => producer,
                ChangeOrderRequest { Order: not null } envelope
                    => CreateKucoinModifyOrderRequest(envelope.Order),
                _ => null
            };
            if (modifyRequest == null)
                throw new ArgumentException("Invalid KuCoin modify order request type.", nameof(request));
            // Only a ChangeOrderRequest carries a local Order. For a raw ModifyOrderRequest,
            // localOrder is null, so the market defaults to Spot and the stop check, the
            // replacement registry and local status publishing are all skipped.
            var localOrder = (request as ChangeOrderRequest)?.Order;
            KucoinMarketType marketType = localOrder == null ? KucoinMarketType.Spot : GetOrderMarketType(localOrder);
            // Futures are rejected before any permission check or network call, so
            // DefinitiveFailure tells the caller nothing was sent.
            if (marketType == KucoinMarketType.Futures)
            {
                throw new OrderRoutingException(
                    IsGatewayAuthMode
                        ? "The KuCoin OAuth gateway does not modify Futures orders. Cancel, reconcile final state, then submit one replacement."
                        : "KuCoin Classic Futures does not expose a supported modify-order endpoint. Cancel the order, wait for final confirmation, and submit a replacement.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    IsGatewayAuthMode
                        ? "GATEWAY_FUTURES_MODIFY_UNSUPPORTED"
                        : "CLASSIC_FUTURES_MODIFY_UNSUPPORTED");
            }
            // Stop orders are refused on both auth modes; the error code tells the gateway case
            // apart from the Classic case.
            if (localOrder != null && IsStopOrder(localOrder))
            {
                throw new OrderRoutingException(
                    IsGatewayAuthMode
                        ? "The KuCoin OAuth gateway does not replace Spot stop orders. Cancel, reconcile final state, then recreate the protective order."
                        : "KuCoin Classic stop orders cannot be modified in place. Cancel and recreate the protective order.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    IsGatewayAuthMode
                        ? "GATEWAY_SPOT_STOP_MODIFY_UNSUPPORTED"
                        : "CLASSIC_STOP_MODIFY_UNSUPPORTED");
            }
            // Both ids key the replacement registry and the safety hold. The client id comes from
            // the local order's Guid, so it is null for a raw ModifyOrderRequest.
            string? oldOrderId = modifyRequest.OrderId;
            string? clientOid = localOrder?.Guid;
            // An earlier change with an unresolved outcome blocks this one with OutcomeUnknown,
            // because the exchange may already hold a replacement for the same order.
            if (localOrder != null && _spotOrderReplacements.IsPending(oldOrderId, clientOid))
            {
                throw new OrderRoutingException(
                    $"KuCoin Spot alter outcome for {clientOid ?? oldOrderId} is still being reconciled. " +
                    "Another change is blocked.",
                    OrderRoutingFailureDisposition.OutcomeUnknown,
                    IsGatewayAuthMode
                        ? "GATEWAY_SPOT_REPLACE_RECONCILIATION_PENDING"
                        : "CLASSIC_SPOT_MODIFY_RECONCILIATION_PENDING");
            }
            // Scope and permission are validated only after the cheap routing rejections, and
            // before either write path runs.
            ValidateOrderScopeAndPermission(request, marketType);
            // The gateway call sits outside the try below, so the catch blocks here never abort a
            // reservation for gateway replacements.
            if (IsGatewayAuthMode)
            {
                await GatewayReplaceSpotOrderAsync(localOrder, oldOrderId, clientOid, modifyRequest)
                    .ConfigureAwait(false);
                return;
            }
            // transitionStarted marks that this call owns a registry reservation. The catch blocks
            // abort only while it is true.
            bool transitionStarted = false;
            try
            {
                // The URL is resolved before reserving. If it throws, transitionStarted is still
                // false and nothing is rolled back.
                string url = GetModifyOrderUrl(marketType);
                if (localOrder != null)
                {
                    // TryBegin returning false means another transition already holds this order,
                    // so the change fails as pending instead of writing twice.
                    transitionStarted = _spotOrderReplacements.TryBegin(
                        localOrder,
                        oldOrderId,
                        clientOid);
                    if (!transitionStarted)
                    {
                        throw new OrderRoutingException(
                            $"KuCoin Spot alter outcome for {clientOid ?? oldOrderId} is already pending reconciliation.",
                            OrderRoutingFailureDisposition.OutcomeUnknown,
                            "CLASSIC_SPOT_MODIFY_RECONCILIATION_PENDING");
                    }
                }

                // ambiguousFailure being non-null means the exchange may or may not have applied
                // the change. The next two variables carry a definite result.
                string? replacementOrderId = null;
                Exception? ambiguousFailure = null;
                OrderResponse? response = null;
                try
                {
                    // PostJson sends the modify body to the Spot endpoint chosen above.
                    JObject json = await PostJson(url, modifyRequest, marketType).ConfigureAwait(false);
                    response = json.ToObject<OrderResponse>();
                    replacementOrderId = response?.NewOrderId;
                    // A reply without NewOrderId counts as ambiguous rather than as success, since
                    // the old order may already have been replaced.
                    if (string.IsNullOrWhiteSpace(replacementOrderId))
                    {
                        ambiguousFailure = new KucoinAmbiguousResponseException(
                            "KuCoin accepted the Spot alter write but returned no replacement order id for " +
                            $"{oldOrderId}.",
                            HttpStatusCode.OK,
                            null);
                    }
                }
                catch (Exception ex) when (KucoinOrderOutcomeClassifier.IsAmbiguousWriteFailure(ex))
                {
                    // Only failures the classifier marks as ambiguous are captured here. Other
                    // exceptions propagate to the outer catch blocks, which release the
                    // reservation.
                    ambiguousFailure = ex;
                }

                if (ambiguousFailure != null)
                {
                    // Reconciliation needs the local order. Without one, the id stays null and the
                    // outcome is reported as unknown.
                    replacementOrderId = localOrder == null
                        ? null
                        : await TryReconcileSpotAlterReplacement(
                            localOrder,
                            oldOrderId,
                            clientOid,
                            modifyRequest.Symbol).ConfigureAwait(false);
                    // If no replacement could be found, the order is put under a safety hold and
                    // an OutcomeUnknown error is thrown. Because of that disposition, the
                    // reservation stays in place.
                    if (string.IsNullOrWhiteSpace(replacementOrderId))
                    {
                        // The hold key prefers clientOid over oldOrderId, matching the key
                        // ClearSpotAlterHold removes.
                        SetPrivateStateSafetyHold(
                            BuildSpotAlterHoldKey(clientOid, oldOrderId),
                            $"Spot alter outcome for {clientOid ?? oldOrderId} is unresolved. Further Spot writes are blocked.");
                        Message = $"KuCoin Spot alter outcome for {clientOid ?? oldOrderId} is unresolved. " +
                                  "No replacement was submitted again.";
                        throw new OrderRoutingException(
                            Message,
                            OrderRoutingFailureDisposition.OutcomeUnknown,
                            "CLASSIC_SPOT_MODIFY_OUTCOME_UNKNOWN",
                            ambiguousFailure);
                    }
                    // When the write threw, response is still null, so a fresh OrderResponse is
                    // created to carry the reconciled id and clientOid.
                    response ??= new OrderResponse();
                    response.NewOrderId = replacementOrderId;
                    response.ClientOid = clientOid;
                }
                // This point is reached only with a non-blank replacementOrderId, either returned
                // directly or found by reconciliation.
                Message = "Order modified successfully. New OrderId: " + replacementOrderId;
                if (localOrder != null)
                {
                    // Promote moves the registry entry from the old exchange id to the
                    // replacement. The null-forgiving operator holds because a blank id would
                    // already have thrown above.
                    _spotOrderReplacements.Promote(
                        localOrder,
                        oldOrderId,
                        replacementOrderId!);
                    // Resetting the flag stops a later exception, for example from an event
                    // handler, from aborting a replacement that is already promoted.
                    transitionStarted = false;
                    // This clears any hold left by an earlier unresolved attempt under the same
                    // key.
                    ClearSpotAlterHold(clientOid, oldOrderId);
                    PublishOrderStatus(localOrder);
                    // The fallback re-reads the order over REST about three seconds later, in case
                    // no streaming update arrives.
                    ScheduleOrderStatusFallback(localOrder);
                }
                else
                {
                    // Without a local order, subscribers receive the raw exchange response instead
                    // of an OrderStatusChangedResponse.
                    OrderStatusChanged?.Invoke(this, response);
                }
                // The account refresh is queued after every successful modify, with or without a
                // local order.
                QueueAccountRefresh();

            }
            catch (OrderRoutingException failure)
            {
                // An unknown outcome keeps the reservation: rolling back would
                // reopen the same exchange order under a different local identity.
                if (transitionStarted && !failure.IsOutcomeUnknown)
                    _spotOrderReplacements.Abort(localOrder, oldOrderId, clientOid);
                // A bare throw keeps the original stack and the disposition for the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, including a write failure not classed as ambiguous,
                // releases the reservation.
                if (transitionStarted)
                    _spotOrderReplacements.Abort(localOrder, oldOrderId, clientOid);
                // Only this path sets the failure Message and logs. OrderRoutingExceptions are
                // rethrown without logging here.
                Message = "Order modification failed: " + ex.Message;
                LogController.Print("[KUCOIN-ORDER] Modify failed: " + ex.Message, true);
                throw;
            }
        }

        /// <summary>
        /// Joins the trimmed old id, the trimmed clientOid, the upper-cased symbol, the invariant
        /// price (empty when null) and the size with "|". Null ids become empty segments. For
        /// example, " 123 ", "abc", "btc-usdt", 30000.5 and 0.01 give
        /// "123|abc|BTC-USDT|30000.5|0.01". The invariant culture keeps the string identical across
        /// machines.
        /// </summary>
        private static string? BuildGatewaySpotReplaceStableIdentity(
            string? oldOrderId,
            string? clientOid,
            string symbol,
            decimal? newPrice,
            decimal newSize)
        {
            return string.Join(
                "|",
                oldOrderId?.Trim(),
                clientOid?.Trim(),
                symbol?.Trim().ToUpperInvariant(),
                newPrice?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                newSize.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns null at once unless the order, both ids and the symbol are present. It then
        /// makes four attempts; each one tries the by-clientOid detail lookup first and then the
        /// active-order list, returning the first id that differs from oldOrderId.
        /// </summary>
        private async Task<string?> TryReconcileSpotAlterReplacement(
            Order order,
            string? oldOrderId,
            string? clientOid,
            string symbol)
        {
            if (order == null
                || string.IsNullOrWhiteSpace(oldOrderId)
                || string.IsNullOrWhiteSpace(clientOid)
                || string.IsNullOrWhiteSpace(symbol))
                return null;

            // This lookup request exists only to build the by-clientOid URL. Spot and Limit are
            // fixed because only Spot alters reach here.
            var lookup = new CreateOrderRequest
            {
                ClientOid = clientOid,
                Symbol = symbol,
                Type = KucoinMarketType.Spot,
                OrderType = KucoinOrderType.Limit,
            };
            // These are waits before each attempt, not timestamps. The total pause is 0 + 0.3 +
            // 0.9 + 2 = 3.2 seconds, plus request time.
            TimeSpan[] delays =
            {
                TimeSpan.Zero,
                TimeSpan.FromMilliseconds(300),
                TimeSpan.FromMilliseconds(900),
                TimeSpan.FromSeconds(2),
            };
            foreach (TimeSpan delay in delays)
            {
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay).ConfigureAwait(false);
                // Errors are logged at debug level and swallowed, so the active-order check and
                // later attempts still run.
                try
                {
                    var detail = await GetSignedJson(
                        GetOrderByClientOidUrl(lookup),
                        KucoinMarketType.Spot).ConfigureAwait(false);
                    // Passing oldOrderId excludes the superseded order, which shares the same
                    // clientOid.
                    var replacementOrderId = FindExactClientOrderId(
                        detail,
                        clientOid,
                        oldOrderId);
                    if (!string.IsNullOrWhiteSpace(replacementOrderId))
                        return replacementOrderId;
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug(
                        "[KUCOIN-ORDER] Spot alter detail reconciliation pending for " +
                        clientOid + ": " + ex.Message);
                }
                try
                {
                    var active = await GetActiveOrderSnapshots(KucoinMarketType.Spot)
                        .ConfigureAwait(false);
                    // Matching is case-insensitive on clientOid and skips the snapshot whose id,
                    // or orderId as a fallback, equals the old order.
                    var match = active.FirstOrDefault(snapshot =>
                        string.Equals(
                            snapshot["clientOid"]?.ToString(),
                            clientOid,
                            StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(
                            (snapshot["id"] ?? snapshot["orderId"])?.ToString(),
                            oldOrderId,
                            StringComparison.OrdinalIgnoreCase));
                    var replacementOrderId = match?["id"]?.ToString()
                              ?? match?["orderId"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(replacementOrderId))
                        return replacementOrderId;
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug(
                        "[KUCOIN-ORDER] Spot alter active-order reconciliation pending for " +
                        clientOid + ": " + ex.Message);
                }
            }
            // After four empty attempts the caller treats the outcome as unknown and sets a hold.
            return null;
        }

        /// <summary>
        /// An object under "data" is accepted only if its clientOid matches. For an array, the
        /// first matching object is used, and the id falls back to orderId. The method returns null
        /// when nothing matches, the id is blank, or the id equals excludedOrderId. For example,
        /// with [{clientOid:"a",id:"1"},{clientOid:"a",id:"2"}] and "1" excluded, only the first
        /// entry is checked, so the result is null.
        /// </summary>
        internal static string? FindExactClientOrderId(
            JObject? response,
            string? expectedClientOid,
            string? excludedOrderId = null)
        {
            if (response == null || string.IsNullOrWhiteSpace(expectedClientOid))
                return null;
            JObject? detail = response["data"] is JObject objectData
                && string.Equals(
                    objectData["clientOid"]?.ToString(),
                    expectedClientOid,
                    StringComparison.OrdinalIgnoreCase)
                ? objectData
                : response["data"] is JArray array
                    ? array.OfType<JObject>().FirstOrDefault(item => string.Equals(
                        item["clientOid"]?.ToString(),
                        expectedClientOid,
                        StringComparison.OrdinalIgnoreCase))
                    : null;
            string? orderId = detail?["id"]?.ToString() ?? detail?["orderId"]?.ToString();
            return string.IsNullOrWhiteSpace(orderId)
                || string.Equals(orderId, excludedOrderId, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : orderId;
        }

        /// <summary>
        /// " abc " gives "alter:Spot:abc". A blank clientOid with oldOrderId "123" gives
        /// "alter:Spot:123". Both null give "alter:Spot:".
        /// </summary>
        private static string BuildSpotAlterHoldKey(string? clientOid, string? oldOrderId)
        {
            return "alter:Spot:" + ((string.IsNullOrWhiteSpace(clientOid)
                ? oldOrderId
                : clientOid)?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Removes the key built the same way as in ChangeOrder from _reconciliationSafetyHolds. A
        /// missing key is simply ignored.
        /// </summary>
        private void ClearSpotAlterHold(string? clientOid, string? oldOrderId = null)
        {
            _reconciliationSafetyHolds.TryRemove(
                BuildSpotAlterHoldKey(clientOid, oldOrderId),
                out _);
        }

        /// <summary>
        /// Nothing is scheduled without API credentials or a KuCoin order id.
        /// </summary>
        private void ScheduleOrderStatusFallback(Order? order)
        {
            if (order == null || !HasApiCredentials())
                return;
            string? orderId = GetKucoinOrderId(order);
            if (string.IsNullOrWhiteSpace(orderId))
                return;

            // The task is discarded on purpose; RefreshOrderStatusFallback catches and logs its
            // own exceptions.
            _ = RefreshOrderStatusFallback(order, orderId);
        }

        private async Task RefreshOrderStatusFallback(Order order, string orderId)
        {
            try
            {
                // After the three-second wait, an order that reached a final state in the
                // meantime, for example through streaming, is left alone.
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                if (order == null
                    || IsFinalOrderState(order.OrderState))
                    return;

                KucoinMarketType marketType = GetOrderMarketType(order);
                JObject detail = await GetSignedJson(
                    GetOrderDetailUrl(marketType, order, orderId),
                    marketType).ConfigureAwait(false);
                // The payload's "data" node is used when present, otherwise the whole response.
                JToken? data = detail["data"] ?? detail;
                ApplyOrderStatusSnapshotForIdentity(order, orderId, data);
            }
            catch (Exception ex)
            {
                LogController.PrintDebug("[KUCOIN-ORDER] REST status fallback failed for " +
                    orderId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Every change runs inside TryApplySnapshot, so the registry can refuse a snapshot for a
        /// superseded exchange id while the reused local object belongs to the replacement.
        /// </summary>
        private void ApplyOrderStatusSnapshot(Order? order, string orderId, JToken? data)
        {
            if (order == null || data == null)
                return;

            // The replacement lease distinguishes an old-order detail fetch from a
            // new replacement whose local object is intentionally reused. Only the
            // exact superseded exchange id is fenced.
            _spotOrderReplacements.TryApplySnapshot(orderId, () =>
            {
                // The state is overwritten only when the snapshot resolves to a known state.
                OrderState? state = ResolveOrderState(data!);
                if (state != null)
                    order.OrderState = state.Value;

                // The first present of four price fields is used. A missing or non-positive price
                // leaves FillPrice and the fill date untouched.
                double fillPrice = ToDouble(
                    data!["avgDealPrice"] ?? data["dealPrice"] ?? data["matchPrice"] ?? data["filledPrice"],
                    0);
                if (fillPrice > 0)
                {
                    order.FillPrice = fillPrice;
                    // The fill date is set only once, at the first positive price, in local time.
                    order.OrderFillDate ??= DateTime.Now;
                }

                ApplyOrderExecutionSnapshot(order, data);
                PublishOrderStatus(order);
                // Final orders are dropped from the live set using the snapshot's clientOid, which
                // may be null.
                if (IsFinalOrderState(order.OrderState))
                    RemoveLiveOrder(
                        order,
                        orderId,
                        data?["clientOid"]?.ToString());
            });
        }

        /// <summary>
        /// Returns the orders the snapshot was applied to, or an empty list when the id is
        /// superseded.
        /// </summary>
        private IReadOnlyList<Order> ApplyOrderStatusSnapshotForIdentity(
            Order? fallbackOrder,
            string orderId,
            JToken? data)
        {
            // Final protection belongs only to the exchange id/client id pair
            // explicitly superseded by a replacement. Keep the check inside the
            // registry before any local object is selected or mutated.
            if (_spotOrderReplacements.IsSuperseded(orderId))
                return Array.Empty<Order>();
            // WebSocket snapshots can arrive one by one. Apply every recovered
            // leg when a detail/WS group clientOid snapshot exposes the
            // aggregate identity, not only a locally registered child orderId.
            string? clientOid = data?["clientOid"]?.ToString();
            // Live orders are found by exchange id or clientOid. If none are found, the caller's
            // order is used so the snapshot is not lost.
            IReadOnlyList<Order> orders = ResolveLiveOrders(orderId, clientOid);
            if (orders.Count == 0 && fallbackOrder != null)
                orders = new[] { fallbackOrder };
            // The linked path applies only when two or more orders all carry the same non-blank
            // ProtectiveOrderGroupId, compared case-insensitively. Otherwise each order gets the
            // snapshot on its own.
            if (orders.Count > 1
                && orders.All(order => !string.IsNullOrWhiteSpace(order?.ProtectiveOrderGroupId))
                && orders
                    .Select(order => order.ProtectiveOrderGroupId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() == 1)
            {
                ApplyLinkedProtectiveOrderSnapshot(orders, orderId, clientOid, data);
                return orders;
            }
            foreach (Order order in orders)
                ApplyOrderStatusSnapshot(order, orderId, data);
            return orders;
        }

        private void ApplyLinkedProtectiveOrderSnapshot(
            IReadOnlyList<Order> orders,
            string orderId,
            string? clientOid,
            JToken? data)
        {
            OrderState? state = ResolveOrderState(data!);
            // Only Filled or PartFilled mean a leg fired. Any other state is applied to each order
            // as usual.
            bool protectiveLegTriggered = state is OrderState.Filled
                or OrderState.PartFilled;
            if (!protectiveLegTriggered)
            {
                foreach (Order order in orders)
                    ApplyOrderStatusSnapshot(order, orderId, data);
                return;
            }

            Order? triggeredOrder = ResolveTriggeredProtectiveOrder(orders, data);
            if (triggeredOrder == null)
            {
                // Do not invent TP or SL. Account/position refresh remains the
                // source of truth when KuCoin completes the family without
                // identifying the triggered leg.
                foreach (Order order in orders)
                {
                    // Unknown marks the legs as unresolved instead of guessing which one filled.
                    order.OrderState = OrderState.Unknown;
                    PublishOrderStatus(order);
                }
                Message = $"KuCoin native TP/SL order {orderId ?? clientOid} completed, but the " +
                          "triggered protective leg could not be identified. Account and position " +
                          "state remain authoritative.";
                LogController.Print("[KUCOIN-ORDER] " + Message, true);
                // The group leaves the live set only on a full fill; a partial fill keeps it
                // tracked.
                if (state == OrderState.Filled)
                    RemoveLiveOrderGroup(orders, orderId, clientOid);
                return;
            }

            // The triggered leg goes through the fenced apply path, while its siblings are set to
            // Cancelled directly below.
            ApplyOrderStatusSnapshot(triggeredOrder, orderId, data);
            foreach (Order order in orders.Where(order => !ReferenceEquals(order, triggeredOrder)))
            {
                // The sibling leg is terminal. Never synthesize a fill.
                order.OrderState = OrderState.Cancelled;
                order.FilledQuantity = 0;
                order.RemainingQuantity = 0;
                PublishOrderStatus(order);
            }
            // Here too, a partial fill leaves the group live.
            if (state == OrderState.Filled)
                RemoveLiveOrderGroup(orders, orderId, clientOid);
        }

        /// <summary>
        /// With any snapshot price, the leg whose trigger price is closest wins; for example, legs
        /// at 95 and 110 with stopPrice 96 give distances 1 and 14, so the 95 leg is chosen.
        /// Without a price, "up" picks the highest trigger and "down" the lowest. Legs with no
        /// positive trigger price are ignored, and the method returns null when nothing decides.
        /// </summary>
        internal static Order? ResolveTriggeredProtectiveOrder(
            IReadOnlyList<Order> orders,
            JToken? data)
        {
            if (orders == null || orders.Count == 0)
                return null;
            JToken? priceToken = data?["stopPrice"] ?? data?["triggerPrice"]
                ?? data?["matchPrice"] ?? data?["avgDealPrice"] ?? data?["filledPrice"];
            double triggerPrice = ToDouble(priceToken, 0);
            if (triggerPrice > 0)
            {
                return orders.Where(order => ResolveProtectiveTriggerPrice(order) > 0)
                    .OrderBy(order => Math.Abs(ResolveProtectiveTriggerPrice(order) - triggerPrice))
                    .FirstOrDefault();
            }
            // KuCoin's reduce-only TP/SL contract: up-triggers are take-profit
            // exits and down-triggers are protective-stop exits.
            string? direction = data?["stop"]?.ToString();
            if (string.Equals(direction, "up", StringComparison.OrdinalIgnoreCase))
                return orders.Where(order => ResolveProtectiveTriggerPrice(order) > 0)
                    .OrderByDescending(ResolveProtectiveTriggerPrice)
                    .FirstOrDefault();
            if (string.Equals(direction, "down", StringComparison.OrdinalIgnoreCase))
                return orders.Where(order => ResolveProtectiveTriggerPrice(order) > 0)
                    .OrderBy(ResolveProtectiveTriggerPrice)
                    .FirstOrDefault();
            return null;
        }

        private static double ResolveProtectiveTriggerPrice(Order? order)
        {
            if (order == null)
                return 0;
            // StopPrice is preferred over LimitPrice. A result of 0 excludes the order from
            // trigger matching.
            return order.StopPrice > 0 ? order.StopPrice : order.LimitPrice;
        }

        /// <summary>
        /// Sets one state on every live order found by exchange id or the fallback order's Guid.
        /// The whole update runs inside the registry's snapshot fence.
        /// </summary>
        private void SetOrderGroupState(Order? fallbackOrder, string orderId, OrderState state)
        {
            _spotOrderReplacements.TryApplySnapshot(orderId, () =>
            {
                IReadOnlyList<Order> orders = ResolveLiveOrders(orderId, fallbackOrder?.Guid);
                if (orders.Count == 0 && fallbackOrder != null)
                    orders = new[] { fallbackOrder };

                foreach (Order order in orders)
                {
                    order.OrderState = state;
                    PublishOrderStatus(order);
                }
            });
        }

        /// <summary>
        /// Each field is written only when the snapshot carries it, and negative values are clamped
        /// to 0.
        /// </summary>
        private static void ApplyOrderExecutionSnapshot(Order order, JToken? data)
        {
            if (order == null || data == null)
                return;

            JToken? filledToken = data["filledSize"] ?? data["dealSize"] ?? data["filledQuantity"];
            if (filledToken != null)
                order.FilledQuantity = Math.Max(0, ToDouble(filledToken, 0));

            // Without a remaining field, it is derived from the quantities; quantity 10 and filled
            // 4 give remaining 6.
            JToken? remainingToken = data["remainSize"] ?? data["remainingSize"] ?? data["remainingQuantity"];
            if (remainingToken != null)
                order.RemainingQuantity = Math.Max(0, ToDouble(remainingToken, 0));
            else if (order.Quantity > 0 && order.FilledQuantity > 0)
                order.RemainingQuantity = Math.Max(0, order.Quantity - order.FilledQuantity);

            // A Filled order with nothing recorded as filled is treated as fully filled, so
            // quantity 10 gives filled 10 and remaining 0.
            if (order.OrderState == OrderState.Filled && order.Quantity > 0)
            {
                if (order.FilledQuantity <= 0)
                    order.FilledQuantity = order.Quantity;
                order.RemainingQuantity = 0;
            }

            JToken? feeToken = data["fee"] ?? data["filledFee"];
            if (feeToken != null)
                order.Fee = Math.Max(0, ToDouble(feeToken, 0));

            // A blank fee currency keeps the previous value.
            string? feeCurrency = data["feeCurrency"]?.ToString();
            if (!string.IsNullOrWhiteSpace(feeCurrency))
                order.FeeCurrency = feeCurrency;
        }

        /// <summary>
        /// Spot orders get a fixed scope key, plus "Spot-Trade" when no account is set. Futures
        /// orders must resolve a routing identity; if they cannot, a hold keyed by the symbol is
        /// set and the earlier fields are kept.
        /// </summary>
        private void StampOrderRoutingIdentity(
            Order order,
            KucoinMarketType marketType,
            string providerSymbol,
            string? providerPositionSide)
        {
            if (order == null)
                return;
            if (marketType == KucoinMarketType.Spot)
            {
                order.ProviderScopeKey = "kucoin:spot";
                order.ExternalAccountId = string.IsNullOrWhiteSpace(order.ExternalAccountId)
                    ? "Spot-Trade"
                    : order.ExternalAccountId;
            }
            // This applies to all markets; quantity 5, filled 2 and remaining 0 give remaining 3.
            if (order.RemainingQuantity <= 0 && order.Quantity > order.FilledQuantity)
                order.RemainingQuantity = Math.Max(0, order.Quantity - order.FilledQuantity);
            if (marketType != KucoinMarketType.Futures)
                return;
            if (!TryResolveFuturesRoutingIdentity(
                    providerSymbol,
                    order.Instrument,
                    order.SettlementCurrency,
                    order.ExternalAccountId,
                    out KucoinFuturesRoutingIdentity identity,
                    out string holdReason))
            {
                SetPrivateStateSafetyHold("order:Futures:" + providerSymbol, holdReason);
                LogController.Print($"[KUCOIN-ORDER] {holdReason}", true);
                return;
            }
            order.ProviderScopeKey = identity.ProviderScopeKey;
            order.ExternalAccountId = identity.ExternalAccountId;
            order.SettlementCurrency = identity.SettlementCurrency;
            // An explicit side argument wins over the one already on the order, and the position
            // key is rebuilt from it.
            string side = NormalizeProviderPositionSide(
                providerPositionSide ?? order.ProviderPositionSide);
            order.ProviderPositionSide = side;
            order.ProviderPositionKey = BuildProviderPositionKey(providerSymbol, side);
        }

        /// <summary>
        /// Wraps the order with its account and scope key. Nothing is sent for a null order or when
        /// there are no subscribers.
        /// </summary>
        private void PublishOrderStatus(Order? order)
        {
            if (order == null)
                return;

            OrderStatusChanged?.Invoke(this, new OrderStatusChangedResponse
            {
                Order = order,
                ExternalAccountId = order.ExternalAccountId,
                ProviderScopeKey = order.ProviderScopeKey
            });
        }
    }
}
