/*
 * Turns generic order requests into KuCoin gateway payloads, interprets gateway mutation results,
 * and reconciles submissions and cancellations whose outcome is uncertain by polling the exchange.
 * When a submission's outcome can't be confirmed, a safety hold is set under a key built from the
 * market type and clientOid; ClearAmbiguousSubmissionHold removes that key once a clientOid lookup
 * is conclusive. RefreshGatewayFuturesPositions pulls futures positions from the gateway and
 * raises PositionChanged for each one. It updates the shared margin-mode, active-key and routing
 * dictionaries, and publishes a flat update for keys that drop out of a later poll. CancelOrder
 * sends the cancel through the gateway when an Order is available and through a signed fallback
 * otherwise, then polls order details in the background until the state is final.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
    {
        /// <summary>
        /// Side is the enum name in lower case. Size comes from Size, or from Qty when Size is
        /// absent, so a request with only Qty still carries a size. A null request throws
        /// ArgumentNullException, and the helper calls throw OrderRoutingException for order types
        /// or time-in-force values the gateway does not accept.
        /// </summary>
        internal static KucoinGatewaySpotOrderRequest CreateGatewaySpotOrderRequest(CreateOrderRequest orderRequest)
        {
            if (orderRequest == null)
            {
                throw new ArgumentNullException(nameof(orderRequest));
            }

            return new KucoinGatewaySpotOrderRequest
            {
                ClientOid = orderRequest.ClientOid,
                Symbol = orderRequest.Symbol,
                Side = orderRequest.Side.ToString().ToLowerInvariant(),
                Type = GetGatewayOrderType(orderRequest.OrderType),
                Size = orderRequest.Size.HasValue
                    ? ToDecimal(orderRequest.Size.Value)
                    : orderRequest.Qty.HasValue ? ToDecimal(orderRequest.Qty.Value) : null,
                Funds = orderRequest.Funds.HasValue ? ToDecimal(orderRequest.Funds.Value) : null,
                Price = ToNullableDecimal(orderRequest.Price),
                TimeInForce = GetGatewayTimeInForce(
                    KucoinMarketType.Spot,
                    orderRequest.OrderType,
                    orderRequest.TimeInForce),
                Stop = orderRequest.Stop,
                StopPrice = ToNullableDecimal(orderRequest.StopPrice)
            };
        }

        /// <summary>
        /// Rejects NaN, infinity, values below 1 and fractional values as a definitive routing
        /// failure, so 3.0 becomes 3 while 2.5, 0 and -1 throw.
        /// </summary>
        private static long ToExactFuturesContractCount(double value)
        {
            if (!double.IsFinite(value)
                || value < 1d
                || value > Convert.ToDouble(long.MaxValue)
                || Math.Truncate(value) != value)
            {
                throw new OrderRoutingException(
                    "KuCoin Futures gateway size must be an exact whole contract count.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_INVALID_CONTRACT_SIZE");
            }

            // long.MaxValue converted to double rounds up to 2^63, so that exact value passes the
            // range test above; in that case the checked cast throws OverflowException instead of
            // wrapping.
            return checked((long)value);
        }

        /// <summary>
        /// Stop variants map to the same base type as their plain form, so stop-ness has to travel
        /// in a separate field, such as Stop on the spot payload.
        /// </summary>
        private static string GetGatewayOrderType(KucoinOrderType orderType)
        {
            return orderType switch
            {
                KucoinOrderType.Limit or KucoinOrderType.StopLimit => "Limit",
                KucoinOrderType.Market or KucoinOrderType.StopMarket => "Market",
                _ => throw new OrderRoutingException(
                    $"KuCoin gateway order type {orderType} is unsupported.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_ORDER_TYPE_UNSUPPORTED")
            };
        }

        /// <summary>
        /// The futures FOK check runs before the market-order check, so a futures market order with
        /// FOK still throws instead of returning null. Examples: Spot, Limit and null give "Gtc";
        /// Spot, Limit and FOK give "Fok"; Futures, Market and IOC give null.
        /// </summary>
        internal static string GetGatewayTimeInForce(
            KucoinMarketType marketType,
            KucoinOrderType orderType,
            KucoinTimeInForce? timeInForce)
        {
            if (marketType == KucoinMarketType.Futures && timeInForce == KucoinTimeInForce.FOK)
            {
                throw new OrderRoutingException(
                    "KuCoin Futures gateway time-in-force FOK is unsupported.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_TIME_IN_FORCE_UNSUPPORTED");
            }

            if (orderType == KucoinOrderType.Market || orderType == KucoinOrderType.StopMarket)
            {
                return null;
            }

            // FOK on futures has already thrown above, so the guard here only lets spot FOK
            // through; any other time-in-force value throws.
            return timeInForce switch
            {
                null or KucoinTimeInForce.GTC => "Gtc",
                KucoinTimeInForce.IOC => "Ioc",
                KucoinTimeInForce.FOK when marketType == KucoinMarketType.Spot => "Fok",
                _ => throw new OrderRoutingException(
                    $"KuCoin gateway time-in-force {timeInForce} is unsupported.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_TIME_IN_FORCE_UNSUPPORTED")
            };
        }

        /// <summary>
        /// Only an Accepted result whose command id and clientOid match, and that carries a
        /// provider order id, becomes a response. A matching Rejected result is a definitive
        /// failure. Every other case leads to a safety hold and an OutcomeUnknown exception: a null
        /// result, mismatched ids, SafetyHold, or Accepted without an order id.
        /// </summary>
        private OrderResponse HandleGatewayMutationResult(
            KucoinGatewayMutationResult result,
            KucoinMarketType marketType,
            string clientOid,
            string commandId)
        {
            // Both sides are trimmed. A null on both sides compares equal, so a missing command id
            // on the result and on the caller counts as a match.
            var sameCommand = string.Equals(result?.CommandId?.Trim(), commandId?.Trim(), StringComparison.Ordinal);
            var sameClientOid = string.Equals(result?.ClientOid?.Trim(), clientOid?.Trim(), StringComparison.OrdinalIgnoreCase);
            if (result?.Status == KucoinGatewayMutationStatus.Accepted && sameCommand && sameClientOid
                && !string.IsNullOrWhiteSpace(result.ProviderOrderId))
            {
                return new OrderResponse
                {
                    OrderId = result.ProviderOrderId,
                    ClientOid = string.IsNullOrWhiteSpace(result.ClientOid) ? clientOid : result.ClientOid
                };
            }

            if (result?.Status == KucoinGatewayMutationStatus.Rejected && sameCommand && sameClientOid)
            {
                throw new OrderRoutingException(
                    string.IsNullOrWhiteSpace(result.Message) ? "KuCoin gateway rejected the order." : result.Message,
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "GATEWAY_REJECTED");
            }

            var safetyHold = result?.Status == KucoinGatewayMutationStatus.SafetyHold;
            var message = string.IsNullOrWhiteSpace(result?.Message)
                ? (safetyHold
                    ? "KuCoin gateway placed order routing on a safety hold."
                    : "KuCoin gateway order outcome is unknown.")
                : result.Message;
            // The hold is set before throwing so that automatic resubmission of this clientOid
            // stays blocked until reconciliation clears it.
            SetPrivateStateSafetyHold(BuildAmbiguousSubmissionHoldKey(marketType, clientOid), message);
            throw new OrderRoutingException(
                message + " The command was not replayed.",
                OrderRoutingFailureDisposition.OutcomeUnknown,
                safetyHold ? "GATEWAY_SAFETY_HOLD" : "GATEWAY_OUTCOME_UNKNOWN");
        }

        /// <summary>
        /// A cancel rejection counts as authoritative only when all three hold: the status is
        /// Rejected, the gateway did not ask for reconciliation, and the trimmed command id matches
        /// exactly. CancelOrder uses this as a catch filter.
        /// </summary>
        internal static bool HasAuthoritativeGatewayCancelRejection(
            KucoinGatewayMutationResult result,
            string expectedCommandId)
        {
            return result?.Status == KucoinGatewayMutationStatus.Rejected && !result.ReconciliationRequired
                && string.Equals(result.CommandId?.Trim(), expectedCommandId?.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds a case-insensitive, trimmed clientOid match on top of the cancel test, so a
        /// rejection of a different replacement order is not taken as final.
        /// </summary>
        internal static bool HasAuthoritativeGatewaySpotReplaceRejection(
            KucoinGatewayMutationResult result,
            string expectedCommandId,
            string expectedClientOid)
        {
            return HasAuthoritativeGatewayCancelRejection(result, expectedCommandId)
                && string.Equals(result.ClientOid?.Trim(), expectedClientOid?.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private async Task RefreshGatewayFuturesPositions()
        {
            var positions = await GetGatewayTransport().GetPositionsAsync().ConfigureAwait(false);
            // A successful fetch clears the source-level hold. If GetPositionsAsync throws, the
            // method exits before this point and the hold stays in place.
            _reconciliationSafetyHolds.TryRemove("position:Futures:source", out _);
            // Holds every provider position key reported in this poll, including keys blocked by
            // routing or margin errors. This stops the sweep below from flattening positions that
            // still exist but could not be published.
            var seenPositionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in positions ?? Array.Empty<KucoinGatewayPosition>())
            {
                if (string.IsNullOrWhiteSpace(item?.Symbol)) continue;
                var settlement = KucoinProviderScopes.NormalizeFuturesSettlement(item.SettlementCurrency);
                var holdKey = BuildFuturesScopedHoldKey("position", settlement, item.Symbol);
                // The instrument is resolved from the symbol. When it is missing, the per-position
                // hold records why the update was skipped.
                var instrument = ResolvePositionInstrument(item.Symbol);
                // An unresolved instrument leaves the key out of seenPositionKeys. If the key was
                // tracked before, the sweep below drops it from tracking without a flat update, as
                // the instrument still does not resolve there, while this hold is set.
                if (instrument == null)
                {
                    var pending = $"Position update blocked for {item.Symbol}: the authoritative Futures instrument is not loaded.";
                    _reconciliationSafetyHolds[holdKey] = pending;
                    continue;
                }
                var providerSide = NormalizeProviderPositionSide(item.PositionSide);
                // Positions are keyed by symbol and normalized side, so the sweep can later
                // recover both from the key alone.
                var providerPositionKey = BuildProviderPositionKey(item.Symbol, providerSide);
                // A routing failure sets the hold and marks the key as seen. The last published
                // position is left as it was, rather than reset to flat while its identity is
                // unknown.
                if (!TryResolveFuturesRoutingIdentity(item.Symbol, instrument, item.SettlementCurrency, item.AccountId, out var routing, out var error))
                {
                    _reconciliationSafetyHolds[holdKey] = error;
                    seenPositionKeys.Add(providerPositionKey);
                    LogController.Print("[KUCOIN-GATEWAY] " + error, true);
                    continue;
                }
                // An explicit LONG or SHORT side with a nonzero quantity decides the direction;
                // otherwise the sign of the provider quantity does. For example, side LONG with
                // quantity -2 gives Long with quantity 2, no side with -3 gives Short with 3, and
                // 0 gives Flat.
                var providerQuantity = DecimalToDouble(item.Quantity);
                var quantity = Math.Abs(providerQuantity);
                var side = providerSide switch
                {
                    "LONG" when quantity > 0d => MarketPosition.Long,
                    "SHORT" when quantity > 0d => MarketPosition.Short,
                    _ when providerQuantity > 0d => MarketPosition.Long,
                    _ when providerQuantity < 0d => MarketPosition.Short,
                    _ => MarketPosition.Flat,
                };
                // Without CROSS or ISOLATED margin mode the position is not published, but its key
                // is still marked as seen so it is not flattened.
                var marginMode = NormalizeMarginMode(item.MarginMode);
                if (string.IsNullOrWhiteSpace(marginMode))
                {
                    var marginError = $"Position update blocked for {item.Symbol}: the gateway did not return CROSS or ISOLATED margin mode.";
                    _reconciliationSafetyHolds[holdKey] = marginError;
                    seenPositionKeys.Add(providerPositionKey);
                    LogController.Print("[KUCOIN-GATEWAY] " + marginError, true);
                    continue;
                }
                // On success the per-position hold is cleared, and the margin mode is cached by
                // symbol; the flat updates in the sweep read that cache.
                _reconciliationSafetyHolds.TryRemove(holdKey, out _);
                _futuresMarginModes[item.Symbol] = marginMode;
                seenPositionKeys.Add(providerPositionKey);
                // Only the keys of this dictionary are read here, so the stored value does not
                // matter.
                _activeFuturesPositionSymbols[providerPositionKey] = 0;
                _futuresPositionRouting[providerPositionKey] = routing;
                // Leverage is rounded away from zero and floored at 1, so 2.5 becomes 3 and 0
                // becomes 1.
                PositionChanged?.Invoke(this, new PositionChangedResponse
                {
                    Position = new Position
                    {
                        Instrument = instrument,
                        ProviderScopeKey = routing.ProviderScopeKey,
                        ProviderPositionKey = providerPositionKey,
                        ProviderPositionSide = providerSide,
                        SettlementCurrency = routing.SettlementCurrency,
                        Quantity = quantity,
                        MarketPosition = side,
                        AverageEntryPrice = DecimalToDouble(item.EntryPrice),
                        Price = DecimalToDouble(item.MarkPrice),
                        Leverage = Math.Max(1, (int)Math.Round(DecimalToDouble(item.Leverage), MidpointRounding.AwayFromZero)),
                        MarginMode = marginMode,
                        Unrealized = DecimalToDouble(item.UnrealizedPnl)
                    },
                    ExternalAccountId = routing.ExternalAccountId,
                    ProviderScopeKey = routing.ProviderScopeKey
                });
            }
            // Keys tracked from earlier polls but absent now are dropped and published as flat.
            // ToList snapshots the keys before entries are removed from the concurrent dictionary.
            foreach (var providerPositionKey in _activeFuturesPositionSymbols.Keys
                         .Where(key => !seenPositionKeys.Contains(key))
                         .ToList())
            {
                _activeFuturesPositionSymbols.TryRemove(providerPositionKey, out _);
                _futuresPositionRouting.TryRemove(providerPositionKey, out var removedRouting);
                // Symbol and side are recovered from the key, because the provider no longer
                // reports this position.
                ParseProviderPositionKey(providerPositionKey, out var symbol, out var providerSide);
                var instrument = ResolvePositionInstrument(symbol);
                // If the instrument no longer resolves, the key stays untracked and no flat update
                // is sent.
                if (instrument == null) continue;
                // Routing stored by an earlier poll is preferred. Otherwise routing is resolved
                // from the symbol alone, with no settlement or account, and if that fails the flat
                // update is skipped.
                if (removedRouting == null
                    && !TryResolveFuturesRoutingIdentity(symbol, instrument, null, null, out removedRouting, out _))
                {
                    continue;
                }
                PositionChanged?.Invoke(this, new PositionChangedResponse
                {
                    Position = new Position
                    {
                        Instrument = instrument,
                        ProviderScopeKey = removedRouting.ProviderScopeKey,
                        ProviderPositionKey = providerPositionKey,
                        ProviderPositionSide = providerSide,
                        SettlementCurrency = removedRouting.SettlementCurrency,
                        Quantity = 0,
                        MarketPosition = MarketPosition.Flat,
                        Leverage = 1,
                        MarginMode = _futuresMarginModes.TryGetValue(symbol, out var marginMode)
                            ? marginMode
                            : null
                    },
                    ExternalAccountId = removedRouting.ExternalAccountId,
                    ProviderScopeKey = removedRouting.ProviderScopeKey
                });
            }
        }

        /// <summary>
        /// Called after a submission failure whose outcome is unknown. A conclusive clientOid
        /// lookup either throws a definitive failure (Rejected or Expired) or returns the order id
        /// the exchange reported. An inconclusive lookup sets the hold and throws OutcomeUnknown,
        /// with the original failure as the inner exception.
        /// </summary>
        private async Task<ResolvedSubmissionOutcome> ResolveAmbiguousSubmissionOutcome(
            CreateOrderRequest orderRequest,
            Exception ambiguousFailure)
        {
            var reconciliation = await TryReconcileSubmittedOrderByClientOid(orderRequest).ConfigureAwait(false);
            if (reconciliation?.IsConclusive == true)
            {
                // The hold is cleared before the definitive-failure check, because a rejected or
                // expired answer is also conclusive and the clientOid no longer needs blocking.
                ClearAmbiguousSubmissionHold(orderRequest.Type, orderRequest.ClientOid);
                var definitiveFailure = GetDefinitiveSubmissionReconciliationFailure(reconciliation);
                if (definitiveFailure != null)
                {
                    throw definitiveFailure;
                }

                return new ResolvedSubmissionOutcome(
                    new OrderResponse
                    {
                        OrderId = reconciliation.ProviderOrderId,
                        ClientOid = reconciliation.ClientOrderId
                    },
                    reconciliation);
            }

            var holdKey = BuildAmbiguousSubmissionHoldKey(orderRequest.Type, orderRequest.ClientOid);
            SetPrivateStateSafetyHold(
                holdKey,
                $"Submission outcome for clientOid {orderRequest.ClientOid} is unresolved. Automatic resubmission is blocked.");

            throw new OrderRoutingException(
                $"KuCoin did not confirm submission outcome for clientOid {orderRequest.ClientOid}. Automatic resubmission is blocked until exact clientOid reconciliation succeeds.",
                OrderRoutingFailureDisposition.OutcomeUnknown,
                "CLASSIC_SUBMISSION_OUTCOME_UNKNOWN",
                ambiguousFailure);
        }

        /// <summary>
        /// Only Rejected and Expired map to an exception. A null result or any other status returns
        /// null, which the caller reads as no failure.
        /// </summary>
        internal static OrderRoutingException GetDefinitiveSubmissionReconciliationFailure(
            ClientOrderReconciliationResult reconciliation)
        {
            if (reconciliation == null)
            {
                return null;
            }

            return reconciliation.Status switch
            {
                ClientOrderReconciliationStatus.Rejected => new OrderRoutingException(
                    $"KuCoin definitively rejected reconciled submission {reconciliation.ClientOrderId}.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "CLASSIC_SUBMISSION_RECONCILED_REJECTED"),
                ClientOrderReconciliationStatus.Expired => new OrderRoutingException(
                    $"KuCoin reports reconciled submission {reconciliation.ClientOrderId} expired without a live order.",
                    OrderRoutingFailureDisposition.DefinitiveFailure,
                    "CLASSIC_SUBMISSION_RECONCILED_EXPIRED"),
                _ => null
            };
        }

        /// <summary>
        /// A null order is ignored. A null reconciliation marks the order Working, because the
        /// submission was not shown to have failed.
        /// </summary>
        internal static void ApplyReconciledSubmissionResult(
            Order order,
            ClientOrderReconciliationResult reconciliation)
        {
            if (order == null)
            {
                return;
            }

            if (reconciliation == null)
            {
                order.OrderState = OrderState.Working;
                return;
            }

            order.OrderState = reconciliation.Status switch
            {
                ClientOrderReconciliationStatus.Accepted => OrderState.Accepted,
                ClientOrderReconciliationStatus.Active => OrderState.Working,
                ClientOrderReconciliationStatus.PartiallyFilled => OrderState.PartFilled,
                ClientOrderReconciliationStatus.Filled => OrderState.Filled,
                ClientOrderReconciliationStatus.Cancelled => OrderState.Cancelled,
                ClientOrderReconciliationStatus.Rejected => OrderState.Rejected,
                ClientOrderReconciliationStatus.Expired => OrderState.Expired,
                _ => OrderState.Unknown,
            };
            // Negative fill quantities are clamped to 0. A Filled status with no reported fill
            // assumes the whole quantity, so Quantity 5 with Filled and 0 filled becomes 5 filled.
            order.FilledQuantity = Math.Max(0, reconciliation.FilledQuantity);
            if (order.OrderState == OrderState.Filled
                && order.FilledQuantity <= 0
                && order.Quantity > 0)
            {
                order.FilledQuantity = order.Quantity;
            }

            // Terminal states leave nothing remaining; otherwise the remainder is Quantity minus
            // filled, floored at 0. For example, Quantity 5 with 2 filled leaves 3.
            order.RemainingQuantity = order.OrderState is OrderState.Filled or OrderState.Cancelled
                                          or OrderState.Rejected or OrderState.Expired
                ? 0
                : Math.Max(0, order.Quantity - order.FilledQuantity);
            // A non-positive average price keeps whatever fill price the order already had.
            if (reconciliation.AverageFillPrice > 0)
            {
                order.FillPrice = reconciliation.AverageFillPrice;
            }

            if (order.FilledQuantity > 0)
            {
                // The provider timestamp is converted to local time, and the current time is used
                // when it is absent.
                order.OrderFillDate = reconciliation.ProviderUpdatedAt?.LocalDateTime ?? DateTime.Now;
            }
        }

        /// <summary>
        /// Queries by clientOid up to four times: immediately, then after 300 ms, 900 ms and 2 s,
        /// about 3.2 s of waiting in total. It returns the first conclusive result. Request or
        /// parse errors are logged at debug level and retried. It returns null when the clientOid
        /// or URL is missing or when no attempt is conclusive.
        /// </summary>
        private async Task<ClientOrderReconciliationResult> TryReconcileSubmittedOrderByClientOid(CreateOrderRequest orderRequest)
        {
            if (orderRequest == null || string.IsNullOrWhiteSpace(orderRequest.ClientOid))
            {
                return null;
            }

            var url = GetOrderByClientOidUrl(orderRequest);
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            var delays = new[]
            {
                TimeSpan.Zero,
                TimeSpan.FromMilliseconds(300),
                TimeSpan.FromMilliseconds(900),
                TimeSpan.FromSeconds(2),
            };
            foreach (var delay in delays)
            {
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }

                try
                {
                    var response = await GetSignedJson(url, orderRequest.Type).ConfigureAwait(false);
                    var result = ParseClientOrderReconciliation(orderRequest.ClientOid, response);
                    if (result.IsConclusive)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug($"[KUCOIN-ORDER] clientOid reconciliation pending for {orderRequest.ClientOid}: {ex.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// The key is built from the enum name and the trimmed clientOid; Spot with " abc " gives
        /// "submission:Spot:abc". The caller that sets a hold and the caller that clears it have to
        /// build the same key.
        /// </summary>
        private static string BuildAmbiguousSubmissionHoldKey(KucoinMarketType marketType, string clientOid)
        {
            return $"submission:{marketType}:{clientOid?.Trim()}";
        }

        private void ClearAmbiguousSubmissionHold(KucoinMarketType marketType, string clientOid)
        {
            // A blank clientOid removes nothing.
            if (string.IsNullOrWhiteSpace(clientOid))
            {
                return;
            }

            _reconciliationSafetyHolds.TryRemove(
                BuildAmbiguousSubmissionHoldKey(marketType, clientOid),
                out _);
        }

        /// <summary>
        /// Futures orders are looked up by clientOid alone. Spot stop orders use the stop-order
        /// query and add the symbol only when one is set. Other spot orders use the client-order
        /// path, with an empty symbol when none is set. Callers must pass a non-blank ClientOid,
        /// because EscapeDataString throws on null.
        /// </summary>
        private string GetOrderByClientOidUrl(CreateOrderRequest orderRequest)
        {
            var clientOid = Uri.EscapeDataString(orderRequest.ClientOid);
            var symbol = Uri.EscapeDataString(orderRequest.Symbol ?? string.Empty);
            if (orderRequest.Type == KucoinMarketType.Futures)
            {
                return _futuresBaseUrl + $"/api/v1/orders/byClientOid?clientOid={clientOid}";
            }

            if (IsStopOrder(orderRequest))
            {
                return _spotBaseUrl + $"/api/v1/stop-order/queryOrderByClientOid?clientOid={clientOid}" +
                       (string.IsNullOrWhiteSpace(orderRequest.Symbol) ? string.Empty : $"&symbol={symbol}");
            }

            return _spotBaseUrl + $"/api/v1/hf/orders/client-order/{clientOid}?symbol={symbol}";
        }

        public async Task CancelOrder(IRequest request)
        {
            var req = request as CancelOrderRequest;
            if (req == null || string.IsNullOrWhiteSpace(req.OrderId))
            {
                LogController.Print("[KUCOIN-ORDER] CancelOrder skipped: missing provider order id or order argument.", true);
                return;
            }

            // Without an Order on the request, an Order is rebuilt from the remembered reference
            // token when it has at least two parts.
            var order = req.RequestArg?.RequestArg as Order;
            if (order == null)
            {
                var rememberedReference = ParseRememberedOrderReferenceToken(req.OrderId);
                if (rememberedReference != null && rememberedReference.Length > 1)
                {
                    order = CreateFallbackOrder(
                        rememberedReference[0],
                        rememberedReference[1],
                        rememberedReference.Length > 2 ? rememberedReference[2] : null);
                }
            }

            // The order's ExternalOrderId serves as the command id only when it starts with
            // "CMD-"; otherwise the provider order id is used. Authoritative cancel rejections are
            // matched against this value.
            var commandId = order?.ExternalOrderId;
            if (string.IsNullOrWhiteSpace(commandId)
                || !commandId.Trim().StartsWith("CMD-", StringComparison.OrdinalIgnoreCase))
            {
                commandId = req.OrderId;
            }
            if (order != null)
            {
                // When the order's scope is not ready, the cancel is not sent. The order is marked
                // CancelPending and the hold message is exposed through Message.
                var (scopeKey, scopeHoldMessage) = ResolveOrderScopeReadiness(order);
                if (!string.IsNullOrWhiteSpace(scopeHoldMessage))
                {
                    order.OrderState = OrderState.CancelPending;
                    LogController.Print("[KUCOIN-ORDER] " + scopeHoldMessage, true);
                    Message = scopeHoldMessage;
                    return;
                }
                try
                {
                    var result = await GetGatewayTransport()
                        .CancelOrderAsync(commandId, new KucoinGatewayCancelOrderRequest { OrderId = req.OrderId, MarketType = GetOrderMarketType(order), Symbol = ResolveProviderSymbol(order.Instrument, GetOrderMarketType(order)), IsStop = IsStopOrder(order) })
                        .ConfigureAwait(false);
                    // Rejected and Conflict results are turned into an exception so that the catch
                    // filters below can sort them. Any other result, including null, is treated as
                    // accepted: the group goes to CancelPending and background reconciliation
                    // starts.
                    if (result?.Status is KucoinGatewayMutationStatus.Rejected or KucoinGatewayMutationStatus.Conflict)
                        throw new KucoinGatewayMutationConflictException(result);
                    SetOrderGroupState(order, req.OrderId, OrderState.CancelPending);
                    ScheduleCancellationReconciliation(order, req.OrderId);
                }
                catch (KucoinGatewayMutationConflictException conflict)
                    when (HasAuthoritativeGatewayCancelRejection(conflict.Result, commandId))
                {
                    var message = $"KuCoin cancellation was definitively rejected for OrderId: {req.OrderId}";
                    // The catch filters run in order, so a matching authoritative rejection marks
                    // the group Rejected before the already-final text check is tried.
                    SetOrderGroupState(order, req.OrderId, OrderState.Rejected);
                    LogController.Print("[KUCOIN-ORDER] " + message + ": " + conflict.Result.Message, true);
                    Message = conflict.Result.Message;
                }
                catch (KucoinGatewayMutationConflictException conflict) when (IsKucoinCancelAlreadyFinalError(conflict))
                {
                    // When the order has already reached a final state, only a message is set. The
                    // order state is not changed and no reconciliation is scheduled.
                    LogController.Print(
                        "[KUCOIN-ORDER] CancelOrder reached an authoritative final state for OrderId " +
                        req.OrderId + ": " + conflict.Result.Message,
                        false);
                    Message = $"KuCoin cancellation reached an authoritative final state for OrderId: {req.OrderId}";
                }
                catch (Exception ex) when (IsKucoinCancelAlreadyFinalError(ex))
                {
                    LogController.Print(
                        "[KUCOIN-ORDER] CancelOrder reached an authoritative final state for OrderId " +
                        req.OrderId + ": " + ex.Message,
                        false);
                    Message = $"KuCoin cancellation reached an authoritative final state for OrderId: {req.OrderId}";
                }
                catch (Exception ex)
                {
                    // Other failures only log and set Message. The order state is left as it was
                    // and nothing is scheduled, so the caller decides whether to retry.
                    LogController.Print("[KUCOIN-ORDER] CancelOrder Error " + ex.Message, true);
                    Message = ex.Message;
                }
                return;
            }

            // Without an Order, the cancel goes through the signed fallback. On success, polling
            // uses a rebuilt spot order for this id.
            if (await TryCancelOrderViaSignedFallback(req.OrderId))
            {
                SetOrderGroupState(null, req.OrderId, OrderState.CancelPending);
                var cancellationFallback = CreateFallbackOrder("SPOT", null, req.OrderId);
                _ = ReconcileCancellationUntilFinal(cancellationFallback, req.OrderId);
                Message = $"KuCoin cancellation accepted for OrderId: {req.OrderId}";
                return;
            }

            var rejectionMessage = "KuCoin cancellation rejected by signed fallback.";
            SetOrderGroupState(null, req.OrderId, OrderState.Rejected);
            LogController.Print("[KUCOIN-ORDER] " + rejectionMessage, true);
            // An existing Message is kept, and the generic rejection text is used only when none
            // is set.
            if (string.IsNullOrWhiteSpace(Message))
            {
                Message = rejectionMessage;
            }
        }

        /// <summary>
        /// Classifies by message text: either the exact API error string or "cannot be canceled",
        /// ignoring case. A null exception gives false.
        /// </summary>
        private static bool IsKucoinCancelAlreadyFinalError(Exception ex)
        {
            var message = ex?.Message ?? string.Empty;
            return message.Contains("KuCoin API error 100004", StringComparison.OrdinalIgnoreCase)
                || message.Contains("cannot be canceled", StringComparison.OrdinalIgnoreCase);
        }

        private void ScheduleCancellationReconciliation(Order order, string orderId)
        {
            if (order == null || string.IsNullOrWhiteSpace(orderId))
            {
                return;
            }
            // The task is not awaited. Reconciliation runs in the background and CancelOrder
            // returns right away.
            _ = ReconcileCancellationUntilFinal(order, orderId);
        }

        /// <summary>
        /// Polls order details after 250 ms, 750 ms, 2 s and 5 s, about 8 s in total. It stops once
        /// at least one update comes back and every update is final; otherwise it reasserts
        /// CancelPending. Errors are logged at debug level and the loop continues. After the last
        /// attempt it reports the cancel as unconfirmed.
        /// </summary>
        private async Task ReconcileCancellationUntilFinal(Order order, string orderId)
        {
            var delays = new[]
            {
                TimeSpan.FromMilliseconds(250),
                TimeSpan.FromMilliseconds(750),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5)
            };
            foreach (var delay in delays)
            {
                try
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                    // The market type is read again from the order on each pass, because the order
                    // object is shared and may change in between.
                    var marketType = GetOrderMarketType(order);
                    var json = await GetSignedJson(GetOrderDetailUrl(marketType, order, orderId), marketType).ConfigureAwait(false);
                    // The "data" envelope is used when present, and the root object otherwise.
                    var data = json["data"] ?? json;
                    var updates = ApplyOrderStatusSnapshotForIdentity(order, orderId, data);
                    if (updates.Count > 0 && updates.All(item => IsFinalOrderState(item.OrderState)))
                    {
                        return;
                    }
                    SetOrderGroupState(order, orderId, OrderState.CancelPending);
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug($"[KUCOIN-ORDER] Cancellation reconciliation pending for {orderId}: {ex.Message}");
                }
            }

            Message = $"KuCoin cancellation remains unconfirmed for OrderId: {orderId}. The order mapping was retained.";
            LogController.Print("[KUCOIN-ORDER] " + Message, true);
        }
    }
}
