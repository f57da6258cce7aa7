/*
 * Prepares and routes KuCoin order mutations. It resolves Futures leverage, margin mode and
 * position side, and it cancels orders either through the gateway transport or by a direct REST
 * delete. It also replaces Spot orders through the gateway. A gateway result counts only when it
 * echoes the command id built for that call. Otherwise the code sets a private-state safety hold
 * and throws an OutcomeUnknown OrderRoutingException without replaying the command. Spot
 * replacement reserves the order in _spotOrderReplacements with TryBegin, then either releases it
 * with Abort or moves it to the new id with Promote.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.Market;
using GalteVan.Core.DataProviders.Binance.Models.Response;
using GalteVan.Core.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.MarketDepth;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
    {
        /// <summary>
        /// Changes the request in place and does nothing for a null or non-Futures request. The
        /// margin mode comes from the first source that supplies it: the caller's value, the
        /// per-symbol cache, then the live position. The position side is then resolved from the
        /// account's reported Futures position mode.
        /// </summary>
        private async Task PrepareGatewayFuturesOrderAsync(CreateOrderRequest orderRequest)
        {
            if (orderRequest?.Type == KucoinMarketType.Futures)
            {
                // A null or sub-1 leverage becomes 1. For example, null gives 1, 0 gives 1 and 5
                // stays 5.
                orderRequest.Leverage = Math.Max(1, orderRequest.Leverage ?? 1);
                var requestedMarginMode = orderRequest.MarginMode;
                // Records whether the caller sent any text, because normalization may blank it.
                // The flag is used both to reject unrecognized values and to force the position
                // check below.
                var rawSpecifiedMarginMode = !string.IsNullOrWhiteSpace(requestedMarginMode);
                orderRequest.MarginMode = NormalizeMarginMode(requestedMarginMode);
                // Non-blank input that normalizes to blank is rejected as a definitive failure, so
                // nothing is sent.
                if (rawSpecifiedMarginMode && string.IsNullOrWhiteSpace(orderRequest.MarginMode))
                {
                    throw new OrderRoutingException(
                        $"KuCoin Futures margin mode '{requestedMarginMode}' is unsupported. Use CROSS or ISOLATED.",
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "INVALID_MARGIN_MODE");
                }

                if (string.IsNullOrWhiteSpace(orderRequest.MarginMode))
                {
                    // A null symbol is looked up as the empty string. The cached value is
                    // normalized again before use.
                    if (_futuresMarginModes.TryGetValue(orderRequest.Symbol ?? string.Empty, out var cachedMarginMode))
                        orderRequest.MarginMode = NormalizeMarginMode(cachedMarginMode);
                }

                // Positions are fetched when the caller named a mode, so it can be checked against
                // an open position, or when neither the request nor the cache gave one, so it can
                // be inherited. A cached mode with no caller input skips this network call.
                if (rawSpecifiedMarginMode || string.IsNullOrWhiteSpace(orderRequest.MarginMode))
                {
                    _instrumentCatalog.TryGet(
                        KucoinMarketType.Futures,
                        orderRequest.Symbol,
                        out var instrument);
                    var expectedSettlement = KucoinProviderScopes.NormalizeFuturesSettlement(
                        instrument?.QuoteAsset);
                    var positions = await GetGatewayTransport().GetPositionsAsync().ConfigureAwait(false);

                    // Takes the first position whose symbol matches, ignoring case and surrounding
                    // whitespace. A null list or no match leaves existingMarginMode from a null
                    // input.
                    var position = positions?.FirstOrDefault(p =>
                        string.Equals(p.Symbol?.Trim(), orderRequest.Symbol?.Trim(), StringComparison.OrdinalIgnoreCase));
                    var existingMarginMode = NormalizeMarginMode(position?.MarginMode);
                    // Only an explicit request can conflict. For example, requesting ISOLATED
                    // while an open position reports CROSS fails with MARGIN_MODE_MISMATCH. With
                    // no position, or a blank position mode, the request stands.
                    if (rawSpecifiedMarginMode
                        && !string.IsNullOrWhiteSpace(existingMarginMode)
                        && !string.Equals(existingMarginMode, orderRequest.MarginMode, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new OrderRoutingException(
                            $"KuCoin Futures {orderRequest.Symbol} has an active {existingMarginMode} position; requested {orderRequest.MarginMode} mode cannot be honored without an explicit margin-mode transition.",
                            OrderRoutingFailureDisposition.DefinitiveFailure,
                            "MARGIN_MODE_MISMATCH");
                    }
                    // Inherits the open position's mode when nothing else supplied one; the result
                    // may still be blank.
                    if (string.IsNullOrWhiteSpace(orderRequest.MarginMode))
                        orderRequest.MarginMode = existingMarginMode;
                }

                KucoinGatewayFuturesPositionMode mode;
                // Without the position mode the side cannot be resolved, so a lookup failure
                // becomes a definitive POSITION_MODE_UNRESOLVED failure that keeps the inner
                // exception.
                try
                {
                    mode = await GetGatewayTransport().GetFuturesPositionModeAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw new OrderRoutingException(
                        "KuCoin gateway could not prove the account's current Futures position mode.",
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "POSITION_MODE_UNRESOLVED",
                        ex);
                }

                // Only a null mode falls back to CROSS. An empty or whitespace value left by the
                // steps above is kept as it is.
                orderRequest.MarginMode ??= "CROSS";
                // A null mode object passes a null position mode to the resolver.
                orderRequest.PositionSide =
                    ResolveAuthoritativeFuturesPositionSide(orderRequest, mode?.PositionMode);
            }
        }

        public async Task CancelOrderAsync(IRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            try
            {
                var cancelRequest = request as CancelOrderRequest;
                var localOrder = cancelRequest?.Order;
                // Without a CancelOrderRequest carrying an order, the request's ToString text
                // serves as the order id and the market defaults to Spot.
                var orderId = localOrder != null
                    ? GetKucoinOrderId(localOrder)
                    : request.ToString();
                var marketType = localOrder != null ? GetOrderMarketType(localOrder) : KucoinMarketType.Spot;
                if (string.IsNullOrWhiteSpace(orderId))
                    throw new InvalidOperationException("KuCoin order id is missing.");

                // Scope and permission are checked before any local state change or network call.
                ValidateOrderScopeAndPermission(request, marketType);

                if (IsGatewayAuthMode)
                {
                    var isStop = localOrder != null && IsStopOrder(localOrder);
                    var symbol = localOrder != null
                        ? ResolveProviderSymbol(localOrder.Instrument, marketType)
                        : string.Empty;
                    // Only a non-stop Spot cancel needs the provider symbol; stop orders and
                    // Futures orders may go with an empty symbol.
                    if (marketType == KucoinMarketType.Spot && !isStop && string.IsNullOrWhiteSpace(symbol))
                    {
                        throw new OrderRoutingException(
                            "KuCoin Spot gateway cancellation requires the authoritative provider symbol before sending.",
                            OrderRoutingFailureDisposition.DefinitiveFailure,
                            "GATEWAY_SPOT_CANCEL_SYMBOL_REQUIRED");
                    }

                    // The order group shows CancelSubmitted while the command is in flight. On the
                    // outcome-unknown paths below it stays there alongside the safety hold.
                    if (localOrder != null)
                        SetOrderGroupState(localOrder, orderId, OrderState.CancelSubmitted);

                    // The local Guid is preferred, with the provider order id as fallback. The
                    // value feeds both the command id and the hold key
                    // "cancel:{market}:{clientOrderId}".
                    var clientOrderId = localOrder?.Guid;
                    if (string.IsNullOrWhiteSpace(clientOrderId))
                        clientOrderId = orderId;
                    var gatewayCommandId = KucoinGatewayCommandId.Create(
                        _options.GatewayConnectionId,
                        "cancel-order",
                        clientOrderId);
                    KucoinGatewayMutationResult result;
                    try
                    {
                        result = await GetGatewayTransport().CancelOrderAsync(gatewayCommandId, new KucoinGatewayCancelOrderRequest
                        {
                            OrderId = orderId,
                            MarketType = marketType,
                            Symbol = symbol,
                            IsStop = isStop
                        }).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A transport exception leaves it open whether the gateway acted, so a
                        // hold is set and the failure is reported as OutcomeUnknown rather than
                        // retried.
                        var reason =
                            "KuCoin gateway cancellation failed before an authoritative result was received.";
                        SetPrivateStateSafetyHold($"cancel:{marketType}:{clientOrderId}", reason);
                        throw new OrderRoutingException(
                            reason + " The command was not replayed.",
                            OrderRoutingFailureDisposition.OutcomeUnknown,
                            "GATEWAY_CANCEL_OUTCOME_UNKNOWN",
                            ex,
                            gatewayCommandId,
                            "CANCEL");
                    }

                    // A response counts only if its trimmed command id matches exactly (ordinal
                    // comparison). A Rejected status must also pass the authoritative-rejection
                    // check. A null result fails the first comparison and lands here.
                    if (!string.Equals(
                            result?.CommandId?.Trim(),
                            gatewayCommandId,
                            StringComparison.Ordinal)
                        || (result?.Status == KucoinGatewayMutationStatus.Rejected
                            && !HasAuthoritativeGatewayCancelRejection(result, gatewayCommandId)))
                    {
                        var reason =
                            "KuCoin gateway cancellation response did not contain exact command identity proof.";
                        SetPrivateStateSafetyHold($"cancel:{marketType}:{clientOrderId}", reason);
                        throw new OrderRoutingException(
                            reason + " The command was not replayed.",
                            OrderRoutingFailureDisposition.OutcomeUnknown,
                            "GATEWAY_CANCEL_OUTCOME_UNKNOWN",
                            gatewayCommandId: gatewayCommandId,
                            gatewayAction: "CANCEL");
                    }

                    // A Rejected status reaching this point is proven, so it is a definitive
                    // failure and no hold is set.
                    if (result?.Status == KucoinGatewayMutationStatus.Rejected)
                    {
                        throw new OrderRoutingException(
                            string.IsNullOrWhiteSpace(result.Message)
                                ? "KuCoin gateway rejected the cancellation."
                                : result.Message,
                            OrderRoutingFailureDisposition.DefinitiveFailure,
                            "GATEWAY_CANCEL_REJECTED");
                    }
                    // SafetyHold and Conflict are handled the same way, a local hold plus an
                    // OutcomeUnknown exception; only the error code differs.
                    if (result?.Status == KucoinGatewayMutationStatus.SafetyHold
                        || result?.Status == KucoinGatewayMutationStatus.Conflict)
                    {
                        var hold = result.Status == KucoinGatewayMutationStatus.SafetyHold;
                        var reason = string.IsNullOrWhiteSpace(result.Message)
                            ? (hold
                                ? "KuCoin gateway placed cancellation on a safety hold."
                                : "KuCoin gateway cancellation outcome is unknown.")
                            : result.Message;
                        SetPrivateStateSafetyHold($"cancel:{marketType}:{clientOrderId}", reason);
                        throw new OrderRoutingException(
                            reason + " The command was not replayed.",
                            OrderRoutingFailureDisposition.OutcomeUnknown,
                            hold
                                ? "GATEWAY_CANCEL_SAFETY_HOLD"
                                : "GATEWAY_CANCEL_OUTCOME_UNKNOWN",
                            gatewayCommandId: gatewayCommandId,
                            gatewayAction: "CANCEL");
                    }
                    // Any status other than Accepted that is not handled above is reported as
                    // unknown, without setting a local hold.
                    if (result == null
                        || result.Status != KucoinGatewayMutationStatus.Accepted)
                    {
                        throw new OrderRoutingException(
                            "KuCoin gateway returned no authoritative cancellation result.",
                            OrderRoutingFailureDisposition.OutcomeUnknown,
                            "GATEWAY_CANCEL_OUTCOME_UNKNOWN",
                            gatewayCommandId: gatewayCommandId,
                            gatewayAction: "CANCEL");
                    }

                    // The gateway success path stops at CancelPending and does not schedule
                    // cancellation reconciliation as the REST path does.
                    Message = "Cancellation accepted by the KuCoin gateway for OrderId: " + orderId;
                    if (localOrder != null)
                        SetOrderGroupState(localOrder, orderId, OrderState.CancelPending);
                    else
                        OrderStatusChanged?.Invoke(this, new EmptyResponse());
                    QueueAccountRefresh();
                    return;
                }
                else
                {
                    // Direct REST path, used when gateway auth mode is off.
                    var url = GetCancelOrderUrl(marketType, localOrder, orderId);

                    if (localOrder != null)
                        SetOrderGroupState(localOrder, orderId, OrderState.CancelSubmitted);

                    // The response body is discarded; a DeleteJson call that does not throw is
                    // treated as acceptance.
                    _ = await DeleteJson(url, marketType).ConfigureAwait(false);

                    Message = "Cancellation accepted by KuCoin. Awaiting final status for OrderId: " + orderId;
                    if (localOrder != null)
                    {
                        SetOrderGroupState(localOrder, orderId, OrderState.CancelPending);
                        // The final state (cancelled or otherwise) is left to reconciliation for
                        // this order id.
                        ScheduleCancellationReconciliation(localOrder, orderId);
                    }
                    else
                    {
                        OrderStatusChanged?.Invoke(this, new EmptyResponse());
                    }
                    QueueAccountRefresh();
                }
            }
            catch (Exception ex)
            {
                // Covers failures from both paths, including the OrderRoutingExceptions thrown
                // above. Errors classified as already-final are swallowed: the order moves to
                // CancelPending and reconciliation determines its real final state. The order id
                // is recomputed from the order here.
                if (IsKucoinCancelAlreadyFinalError(ex))
                {
                    var cancelRequest = request as CancelOrderRequest;
                    var localOrder = cancelRequest?.Order;
                    if (localOrder != null)
                    {
                        SetOrderGroupState(localOrder, GetKucoinOrderId(localOrder), OrderState.CancelPending);
                        ScheduleCancellationReconciliation(localOrder, GetKucoinOrderId(localOrder));
                    }

                    Message = "KuCoin could not accept the cancellation; reconciling the authoritative final order state.";
                    return;
                }

                // Any other failure is logged and rethrown with its original stack.
                Message = "Order cancellation failed: " + ex.Message;
                LogController.Print("[KUCOIN-ORDER] Cancel failed: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Validates identity, size and price before anything is sent. It then derives the command
        /// id from a stable identity built from the old order id, clientOid, symbol, price and
        /// size, and reserves the order so that only one replacement is outstanding at a time.
        /// </summary>
        private async Task GatewayReplaceSpotOrderAsync(Order localOrder, string oldOrderId, string clientOid, ModifyOrderRequest modifyRequest)
        {
            if (localOrder == null
                || string.IsNullOrWhiteSpace(oldOrderId)
                || string.IsNullOrWhiteSpace(clientOid)
                || string.IsNullOrWhiteSpace(modifyRequest?.Symbol))
            {
                throw new OrderRoutingException(
                    "KuCoin Spot gateway replacement requires the original order id, clientOid, and provider symbol.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_SPOT_REPLACE_IDENTITY_REQUIRED");
            }
            // Parsing uses the invariant culture and NumberStyles.Number, so "1,000.5" parses to
            // 1000.5. Zero, negative and unparseable sizes are rejected.
            if (!decimal.TryParse(
                    modifyRequest.NewSize,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var exactSize)
                || exactSize <= 0m)
            {
                throw new OrderRoutingException(
                    "KuCoin Spot gateway replacement requires a positive exact size.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_SPOT_REPLACE_SIZE_INVALID");
            }
            decimal? exactPrice = null;
            // A price is mandatory even though exactPrice is nullable. A blank price fails with
            // PRICE_REQUIRED; an unparseable or non-positive one fails with PRICE_INVALID.
            if (string.IsNullOrWhiteSpace(modifyRequest.NewPrice))
            {
                throw new OrderRoutingException(
                    "KuCoin Spot gateway replacement requires a positive exact limit price.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_SPOT_REPLACE_PRICE_REQUIRED");
            }
            if (!decimal.TryParse(
                    modifyRequest.NewPrice,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var explicitPrice)
                || explicitPrice <= 0m)
            {
                throw new OrderRoutingException(
                    "KuCoin Spot gateway replacement price must be positive when supplied.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_SPOT_REPLACE_PRICE_INVALID");
            }

            exactPrice = explicitPrice;
            var gatewayCommandId = KucoinGatewayCommandId.Create(
                _options.GatewayConnectionId,
                "replace-spot",
                BuildGatewaySpotReplaceStableIdentity(oldOrderId, clientOid, modifyRequest.Symbol, exactPrice, exactSize));
            // TryBegin returning false means a replacement for this order is already awaiting
            // reconciliation, so the call fails as OutcomeUnknown without sending. The flag tracks
            // whether this call still owns the reservation, which the catch blocks use to decide
            // on Abort.
            var hasDetachedReconciliation = _spotOrderReplacements.TryBegin(
                localOrder, oldOrderId, clientOid);
            if (!hasDetachedReconciliation)
            {
                throw new OrderRoutingException(
                    $"KuCoin Spot replace outcome for {clientOid} is already pending reconciliation.",
                    OrderRoutingFailureDisposition.OutcomeUnknown,
                    "GATEWAY_SPOT_REPLACE_RECONCILIATION_PENDING",
                    gatewayCommandId: gatewayCommandId,
                    gatewayAction: "CHANGE");
            }
            try
            {
                // Symbol and clientOid are trimmed. Decimals are formatted with the invariant
                // culture, which keeps their scale, so 0.50m is sent as "0.50".
                var result = await GetGatewayTransport().ReplaceSpotOrderAsync(gatewayCommandId, oldOrderId, new KucoinGatewaySpotReplaceRequest
                {
                    Symbol = modifyRequest.Symbol.Trim(),
                    ClientOid = clientOid.Trim(),
                    NewPrice = exactPrice?.ToString(CultureInfo.InvariantCulture),
                    NewSize = exactSize.ToString(CultureInfo.InvariantCulture)
                }).ConfigureAwait(false);

                // A proven rejection releases the reservation. The flag is cleared before the
                // throw so the catch block does not release it a second time.
                if (HasAuthoritativeGatewaySpotReplaceRejection(result, gatewayCommandId, clientOid))
                {
                    _spotOrderReplacements.Abort(localOrder, oldOrderId, clientOid);
                    hasDetachedReconciliation = false;
                    throw new OrderRoutingException(
                        string.IsNullOrWhiteSpace(result.Message)
                            ? "KuCoin gateway rejected the Spot replacement."
                            : result.Message,
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "GATEWAY_SPOT_REPLACE_REJECTED");
                }

                // Acceptance requires all of the following: Accepted status, a matching command id
                // (ordinal comparison), a matching clientOid (case-insensitive), and a non-blank
                // provider order id that differs from the old one. For example, an Accepted result
                // that echoes the old id still yields null.
                var acceptedReplacementOrderId = result != null
                    && result.Status == KucoinGatewayMutationStatus.Accepted
                    && string.Equals(result.CommandId?.Trim(), gatewayCommandId, StringComparison.Ordinal)
                    && string.Equals(result.ClientOid?.Trim(), clientOid.Trim(), StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(result.ProviderOrderId)
                    && !string.Equals(result.ProviderOrderId.Trim(), oldOrderId.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? result.ProviderOrderId.Trim()
                    : null;
                // For a non-authoritative result, a hold keyed by clientOid and old id is set. The
                // reservation is kept for reconciliation: the flag stays true, but the
                // OutcomeUnknown disposition stops the catch block from aborting.
                if (acceptedReplacementOrderId == null)
                {
                    var hold = string.IsNullOrWhiteSpace(result?.Message)
                        ? "KuCoin gateway Spot replacement outcome is not authoritative."
                        : result.Message;
                    SetPrivateStateSafetyHold(BuildSpotAlterHoldKey(clientOid, oldOrderId), hold);
                    throw new OrderRoutingException(
                        hold + " The replacement was not replayed.",
                        OrderRoutingFailureDisposition.OutcomeUnknown,
                        result?.Status == KucoinGatewayMutationStatus.SafetyHold
                            ? "GATEWAY_SPOT_REPLACE_SAFETY_HOLD"
                            : "GATEWAY_SPOT_REPLACE_OUTCOME_UNKNOWN",
                        gatewayCommandId: gatewayCommandId,
                        gatewayAction: "CHANGE");
                }

                var newOrderId = acceptedReplacementOrderId;
                // Promote moves tracking to the new provider id, after which this call no longer
                // owns a pending reservation and the earlier hold is cleared.
                _spotOrderReplacements.Promote(localOrder, oldOrderId, newOrderId);
                hasDetachedReconciliation = false;
                ClearSpotAlterHold(clientOid, oldOrderId);
                Message = "Order replaced successfully. New OrderId: " + newOrderId;
                PublishOrderStatus(localOrder);
                QueueAccountRefresh();
            }
            catch (OrderRoutingException ex)
            {
                // The reservation is released only if this call still owns it and the failure is
                // definitive; an unknown outcome keeps it for reconciliation.
                if (hasDetachedReconciliation && !ex.IsOutcomeUnknown)
                    _spotOrderReplacements.Abort(localOrder, oldOrderId, clientOid);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception leaves the gateway's action unknown. A hold is set, the
                // reservation is kept, and the error is rethrown as OutcomeUnknown without
                // replaying the replacement.
                var reason = "KuCoin Spot gateway replacement failed before an authoritative result: " + ex.Message;
                SetPrivateStateSafetyHold(BuildSpotAlterHoldKey(clientOid, oldOrderId), reason);
                throw new OrderRoutingException(
                    reason + " The replacement was not replayed.",
                    OrderRoutingFailureDisposition.OutcomeUnknown,
                    "GATEWAY_SPOT_REPLACE_OUTCOME_UNKNOWN",
                    ex,
                    gatewayCommandId: gatewayCommandId,
                    gatewayAction: "CHANGE");
            }
        }
    }
}
