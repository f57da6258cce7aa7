/*
 * Reconciles the client's locally tracked KuCoin orders against the exchange's own view,
 * separately for spot and futures. For one market type it lists active orders, either from the
 * gateway transport or from signed paged REST sources. It matches each row to tracked orders by
 * provider id or client oid, importing untracked rows where the replacement tracker allows. In
 * gateway mode it also checks routing identity before applying the row's status. Tracked non-final
 * orders that no accepted row covered are then looked up one by one through order detail. Problems
 * become keyed entries in _reconciliationSafetyHolds or debug logs, and _orderReconciliationGate
 * serialises each per-market pass.
 */
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Market;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Kucoin
{
    // ==================== KUCOIN CLIENT ====================
    public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider {

        /// <summary>
        /// Runs spot before futures, awaiting each in turn. Each call takes the reconciliation gate
        /// on its own, so the two passes never overlap, but another caller may acquire the gate
        /// between them.
        /// </summary>
        private async Task ReconcileTrackedOpenOrders()
        {
            if (_loadSpot)
                await ReconcileTrackedOpenOrders(KucoinMarketType.Spot).ConfigureAwait(false);
            if (_loadFutures)
                await ReconcileTrackedOpenOrders(KucoinMarketType.Futures).ConfigureAwait(false);
        }

        private async Task ReconcileTrackedOpenOrders(KucoinMarketType marketType) {
            // Skips the pass before taking the gate when private access isn't configured, leaving
            // every tracked order unchanged.
            if (!HasPrivateAccessConfiguration()) return;
            // The gate is released in the finally block, so an exception from listing or detail
            // lookup cannot leave later passes blocked.
            await _orderReconciliationGate.WaitAsync().ConfigureAwait(false);
            try {
                // An order can sit in several indexes at once (by client oid, by order id, and in
                // the linked lists), so Distinct collapses repeats. Final-state orders and orders
                // of the other market type are excluded before any exchange call.
                var trackedOrders = _liveOrdersByClientOid.Values.Concat(_liveOrdersByOrderId.Values)
                    .Concat(_linkedLiveOrdersByClientOid.Values.SelectMany(orders => orders))
                    .Concat(_linkedLiveOrdersByOrderId.Values.SelectMany(orders => orders))
                    .Where(order => order != null && !IsFinalOrderState(order.OrderState) && GetOrderMarketType(order) == marketType)
                    .Distinct()
                    .ToList();

                // Collects every tracked order that a listed row updated. Whatever in
                // trackedOrders is missing from it afterwards gets an individual detail lookup.
                var seen = new HashSet<Order>();
                var snapshots = IsGatewayAuthMode
                    ? await GetGatewayActiveOrderSnapshots(marketType).ConfigureAwait(false)
                    : await GetActiveOrderSnapshots(marketType).ConfigureAwait(false);

                foreach (var snapshot in snapshots)
                {
                    // Gateway rows carry both id and orderId, so id wins and orderId is the
                    // fallback. Either value, and clientOid, may still be null.
                    var orderId = snapshot["id"]?.ToString() ?? snapshot["orderId"]?.ToString();
                    var clientOid = snapshot["clientOid"]?.ToString();
                    // Only a row carrying both a provider id and a client oid clears the
                    // ambiguous-submission hold for that client oid. Rows with just one of them
                    // leave the hold in place.
                    if (!string.IsNullOrWhiteSpace(orderId) && !string.IsNullOrWhiteSpace(clientOid))
                        ClearAmbiguousSubmissionHold(marketType, clientOid);
                    var tracked = ResolveLiveOrders(orderId, clientOid);
                    if (tracked.Count == 0)
                    {
                        // When no tracked order matches either id, the replacement tracker decides
                        // whether the row may be imported. The import lambda runs only if
                        // TryApplySnapshot invokes it, and a false return skips the row
                        // altogether.
                        IReadOnlyList<Order> importedOrders = Array.Empty<Order>();
                        if (!_spotOrderReplacements.TryApplySnapshot(
                            orderId,
                            () => importedOrders = ImportActiveOrders(snapshot, marketType)))
                            continue;
                        tracked = importedOrders;
                    }
                    // Also covers an import that produced no orders.
                    if (tracked.Count == 0) continue;
                    // ResolveLiveOrders receives no market type, so resolved orders belonging to
                    // the other market are filtered out here.
                    foreach (var order in tracked.Where(order => order != null && GetOrderMarketType(order) == marketType))
                    {
                        // The replacement tracker can refuse this row's ids for the order. The
                        // order is then not marked seen and, if it was tracked, falls through to
                        // detail reconciliation. committedIdentity reports that the ids were
                        // actually adopted.
                        if (!_spotOrderReplacements.TryAdoptSnapshotIdentity(
                            order,
                            orderId,
                            clientOid,
                            out bool committedIdentity))
                            continue;
                        if (committedIdentity)
                            ClearSpotAlterHold(clientOid, null);
                        // In gateway mode the row must also match the order's symbol, stop flag
                        // and futures scope. A mismatch raises a safety hold keyed by provider id,
                        // or by client oid when there is none. It also leaves the order unseen, so
                        // it gets a detail lookup later in this pass.
                        if (IsGatewayAuthMode
                            && !TryApplyGatewayOrderRoutingSnapshot(order, snapshot, marketType, out string gatewayScopeFailure))
                        {
                            SetPrivateStateSafetyHold($"order:{marketType}:{orderId ?? clientOid}", gatewayScopeFailure);
                            continue;
                        }
                        seen.Add(order);
                        // Only rows that passed every check reach the status update.
                        ApplyOrderStatusSnapshot(order, orderId, snapshot);
                    }
                }

                // Tracked orders that no accepted row covered are settled from per-order detail,
                // one at a time, while the gate is still held.
                foreach (var order in trackedOrders.Where(order => !seen.Contains(order)))
                {
                    if (IsGatewayAuthMode)
                        await ReconcileGatewayTrackedOrderDetail(order, marketType).ConfigureAwait(false);
                    else
                        await ReconcileTrackedOrderDetail(order, marketType).ConfigureAwait(false);
                }
            }
            finally
            {
                _orderReconciliationGate.Release();
            }
        }

        private async Task<IReadOnlyList<JObject>> GetGatewayActiveOrderSnapshots(KucoinMarketType marketType)
        {
            var orders = await GetGatewayTransport()
                .GetOpenOrdersAsync(marketType)
                .ConfigureAwait(false);
            // A null list or null entries from the transport are treated as absent rather than
            // failing. An empty result therefore leaves every tracked order to detail lookup.
            return (orders ?? Array.Empty<KucoinGatewayOpenOrder>())
                .Where(order => order != null)
                .Select(ToGatewayOrderSnapshot)
                .ToList();
        }

        /// <summary>
        /// Checks that a gateway row belongs to the tracked order and copies its routing fields
        /// onto it, returning false with a reason for the caller's safety hold. Routing fields are
        /// written before the stop-price check, so a false return for a stop order can still leave
        /// scope, account and margin fields updated.
        /// </summary>
        private bool TryApplyGatewayOrderRoutingSnapshot(
            Order order,
            JToken snapshot,
            KucoinMarketType marketType,
            out string failureReason)
        {
            failureReason = null;
            if (order == null || snapshot == null)
            {
                failureReason = "KuCoin gateway order snapshot was empty.";
                return false;
            }
            var returnedSymbol = snapshot["symbol"]?.ToString();
            var trackedSymbol = ResolveProviderSymbol(order.Instrument, marketType);
            // The symbol check applies only when the order's instrument resolves to a provider
            // symbol. A missing returned symbol then fails, and case is ignored, so ABC-USDT
            // matches abc-usdt.
            if (!string.IsNullOrWhiteSpace(trackedSymbol)
                && !string.Equals(returnedSymbol, trackedSymbol, StringComparison.OrdinalIgnoreCase))
            {
                failureReason = "KuCoin gateway order symbol did not match the tracked order.";
                return false;
            }
            // The row's isStop flag must agree with the tracked order in both directions: a stop
            // row for a plain order fails, and so does a plain row for a stop order.
            var returnedStop = ToBool(snapshot["isStop"]);
            var trackedStop = IsStopOrder(order);
            if (trackedStop != returnedStop)
            {
                failureReason = "KuCoin gateway order stop identity did not match the tracked order.";
                return false;
            }
            if (marketType == KucoinMarketType.Futures)
            {
                var routing = TryResolveFuturesRoutingIdentity(
                    returnedSymbol,
                    order.Instrument,
                    snapshot["settlementCurrency"]?.ToString(),
                    snapshot["accountId"]?.ToString(),
                    out var scopedRouting,
                    out failureReason);
                // Fails when the settlement and account pair doesn't resolve, or when the order
                // already has a scope key that is incompatible with the resolved settlement
                // currency. An order with no scope key yet accepts whatever resolves.
                if (!routing || (!string.IsNullOrWhiteSpace(order.ProviderScopeKey)
                    && !KucoinProviderScopes.IsCompatibleFuturesScope(order.ProviderScopeKey, scopedRouting?.SettlementCurrency)))
                {
                    // ??= keeps the resolver's own reason when it gave one, and supplies a generic
                    // one only for the scope mismatch.
                    failureReason ??= "KuCoin gateway Futures order did not match its scoped settlement account.";
                    return false;
                }
                var returnedMarginMode = NormalizeMarginMode(snapshot["marginMode"]?.ToString());
                // A futures row must carry a margin mode that normalises to a non-blank value,
                // otherwise the whole row is refused.
                if (string.IsNullOrWhiteSpace(returnedMarginMode))
                {
                    failureReason = "KuCoin gateway Futures order did not preserve CROSS/ISOLATED margin mode.";
                    return false;
                }
                // With all checks passed, the order adopts the resolved scope, account and
                // settlement together with the row's margin mode. The position key is rebuilt from
                // the returned symbol and the normalised position side.
                order.ProviderScopeKey = scopedRouting.ProviderScopeKey;
                order.ExternalAccountId = scopedRouting.ExternalAccountId;
                order.SettlementCurrency = scopedRouting.SettlementCurrency;
                order.MarginMode = returnedMarginMode;
                order.ProviderPositionSide = NormalizeProviderPositionSide(snapshot["positionSide"]?.ToString());
                order.ProviderPositionKey = BuildProviderPositionKey(returnedSymbol, order.ProviderPositionSide);
            }
            else
            {
                // Spot orders share one fixed scope key. The account id is copied only when the
                // row has one; otherwise the previous ExternalAccountId is kept.
                order.ProviderScopeKey = "kucoin:spot";
                var accountId = snapshot["accountId"]?.ToString();
                if (!string.IsNullOrWhiteSpace(accountId))
                    order.ExternalAccountId = accountId.Trim();
            }
            if (trackedStop)
            {
                var stopPrice = ToDouble(snapshot["stopPrice"], 0d);
                if (stopPrice <= 0d)
                {
                    failureReason = "KuCoin gateway stop order did not preserve a positive stop price.";
                    return false;
                }
                order.StopPrice = stopPrice;
            }
            return true;
        }

        /// <summary>
        /// Turns a typed gateway order into a JObject row, so gateway data goes through the same
        /// snapshot handling as REST rows. Several fields are emitted under two names (id/orderId,
        /// filledSize/dealSize, remainingSize/leaveSize, isActive/isLive) so a reader of either
        /// name sees the same value.
        /// </summary>
        private static JObject ToGatewayOrderSnapshot(KucoinGatewayOpenOrder order)
        {
            // Clamped at zero, so a fill reported above the size gives 0 rather than a negative
            // remainder.
            var remainingSize = Math.Max(0m, order.Size - order.FilledSize);
            // done is set only for an inactive order with size still open whose status mentions
            // done or cancel. Example: size 10, filled 4, inactive, status "cancelled" gives
            // remainingSize 6 and done true. With filled 10, remainingSize is 0 and done stays
            // false whatever the status.
            var done = !order.IsActive && remainingSize > 0m && (
                (order.Status?.Contains("done", StringComparison.OrdinalIgnoreCase) ?? false)
                || (order.Status?.Contains("cancel", StringComparison.OrdinalIgnoreCase) ?? false));
            // JObject.FromObject takes the anonymous type's property names as the JSON keys;
            // CreatedAtUtc is written as Unix milliseconds.
            return JObject.FromObject(new
            {
                id = order.OrderId,
                orderId = order.OrderId,
                clientOid = order.ClientOid,
                symbol = order.Symbol,
                side = order.Side,
                type = order.Type,
                isStop = order.IsStop,
                stopDirection = order.StopDirection,
                stopPriceType = order.StopPriceType,
                stopPrice = order.StopPrice,
                price = order.Price,
                size = order.Size,
                filledSize = order.FilledSize,
                dealSize = order.FilledSize,
                remainingSize,
                leaveSize = remainingSize,
                done,
                status = order.Status,
                marginMode = order.MarginMode,
                leverage = order.Leverage,
                positionSide = order.PositionSide,
                reduceOnly = order.ReduceOnly,
                timeInForce = order.TimeInForce,
                accountId = order.AccountId,
                settlementCurrency = order.SettlementCurrency,
                createdAt = order.CreatedAtUtc.ToUnixTimeMilliseconds(),
                isActive = order.IsActive,
                isLive = order.IsActive
            });
        }

        /// <summary>
        /// Settles one tracked order from the gateway's per-order detail. Any identity doubt leaves
        /// the order untouched with a debug log. Scope, margin and stop-price problems raise a
        /// safety hold keyed order:{market}:{id}, and a fully applied detail removes that same
        /// hold.
        /// </summary>
        private async Task ReconcileGatewayTrackedOrderDetail(Order order, KucoinMarketType marketType)
        {
            var orderId = GetKucoinOrderId(order);
            // Orders with no provider id can't be fetched from the gateway and are left for a
            // later pass.
            if (order == null || string.IsNullOrWhiteSpace(orderId))
                return;

            try
            {
                // A spot order with a replacement in flight first resolves the replace command,
                // and nothing else happens while that stays unresolved. After an abort or
                // promotion the id is read again, because promotion moves the order to the new
                // provider id.
                if (marketType == KucoinMarketType.Spot
                    && _spotOrderReplacements.IsPending(orderId, order.Guid))
                {
                    if (!await TryReconcileGatewaySpotReplaceCommand(order, orderId).ConfigureAwait(false))
                        return;
                    orderId = GetKucoinOrderId(order);
                    if (string.IsNullOrWhiteSpace(orderId))
                        return;
                }
                var symbol = ResolveProviderSymbol(order.Instrument, marketType);
                var isStop = IsStopOrder(order);
                var detail = await GetGatewayTransport()
                    .GetOrderAsync(marketType, orderId, symbol, isStop)
                    .ConfigureAwait(false);
                // Every identity field must match: the same provider id, the market reported as
                // futures or spot, the same stop flag, and the same client oid whenever the order
                // has one.
                if (detail == null
                    || !string.Equals(detail.OrderId?.Trim(), orderId.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(detail.Market?.Trim(), marketType == KucoinMarketType.Futures ? "futures" : "spot", StringComparison.OrdinalIgnoreCase)
                    || detail.IsStop != isStop
                    || (!string.IsNullOrWhiteSpace(order.Guid)
                        && !string.Equals(detail.ClientOid?.Trim(), order.Guid.Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    LogController.PrintDebug($"[KUCOIN-GATEWAY] Order detail retained {orderId}: exact market/order/client/stop identity proof was missing.");
                    return;
                }
                if (!string.IsNullOrWhiteSpace(symbol)
                    && !string.Equals(detail.Symbol?.Trim(), symbol.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    LogController.PrintDebug($"[KUCOIN-GATEWAY] Order detail retained {orderId}: provider symbol identity did not match.");
                    return;
                }
                if (marketType == KucoinMarketType.Futures)
                {
                    if (!TryResolveFuturesRoutingIdentity(
                        detail.Symbol,
                        order.Instrument,
                        detail.SettlementCurrency,
                        detail.AccountId,
                        out var scopedRouting,
                        out var scopeFailure)
                        || (!string.IsNullOrWhiteSpace(order.ProviderScopeKey)
                            && !KucoinProviderScopes.IsCompatibleFuturesScope(order.ProviderScopeKey, scopedRouting?.SettlementCurrency)))
                    {
                        // scopeFailure is null when only the scope-key compatibility failed, hence
                        // the fallback reason.
                        SetPrivateStateSafetyHold($"order:{marketType}:{orderId}", scopeFailure ?? "Futures order detail settlement did not match its scoped account.");
                        return;
                    }

                    var returnedMarginMode = NormalizeMarginMode(detail.MarginMode);
                    if (string.IsNullOrWhiteSpace(returnedMarginMode))
                    {
                        SetPrivateStateSafetyHold($"order:{marketType}:{orderId}", "Futures order detail did not preserve CROSS/ISOLATED margin mode.");
                        return;
                    }
                    order.ProviderScopeKey = scopedRouting.ProviderScopeKey;
                    order.ExternalAccountId = scopedRouting.ExternalAccountId;
                    order.SettlementCurrency = scopedRouting.SettlementCurrency;
                    order.MarginMode = returnedMarginMode;
                    order.ProviderPositionSide = NormalizeProviderPositionSide(detail.PositionSide);
                    order.ProviderPositionKey = BuildProviderPositionKey(
                        detail.Symbol,
                        order.ProviderPositionSide);
                }
                else
                {
                    order.ProviderScopeKey = "kucoin:spot";
                    if (!string.IsNullOrWhiteSpace(detail.AccountId))
                        order.ExternalAccountId = detail.AccountId.Trim();
                }
                // Decides by the detail's own stop flag, which was already checked equal to the
                // tracked one.
                if (detail.IsStop)
                {
                    // A null stop price counts as missing, the same as zero or negative.
                    if (detail.StopPrice is null or <= 0m)
                    {
                        SetPrivateStateSafetyHold($"order:{marketType}:{orderId}", "Stop order detail did not preserve a positive stop price.");
                        return;
                    }
                    order.StopPrice = DecimalToDouble(detail.StopPrice.Value);
                }

                // The detail reuses the listing-row conversion, so done and remainingSize follow
                // the same rules. A row whose state ResolveOrderState can't classify is not
                // applied.
                var snapshot = ToGatewayOrderSnapshot(detail);
                if (ResolveOrderState(snapshot) is null)
                {
                    LogController.PrintDebug($"[KUCOIN-GATEWAY] Order detail retained {orderId}: authoritative state was unrecognized.");
                    return;
                }
                // Fill enrichment runs before the status is applied, so the applied snapshot
                // carries it.
                await EnrichGatewayOrderSnapshotFromExactFills(snapshot, detail, marketType).ConfigureAwait(false);
                ApplyOrderStatusSnapshotForIdentity(order, orderId, snapshot);
                // The hold is removed only after the status applied without error; an exception
                // above skips this and keeps any hold.
                _reconciliationSafetyHolds.TryRemove($"order:{marketType}:{orderId}", out _);
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed so one failed lookup doesn't stop the caller's loop
                // over other orders. The order keeps its current state until a later pass.
                LogController.PrintDebug($"[KUCOIN-GATEWAY] Authoritative order detail remains pending for {orderId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up the gateway command for this pending spot replacement. True means it was
        /// settled, either rejected and aborted or accepted and promoted to a new provider id.
        /// False means still unknown, invalid local values or a lookup error, and the caller then
        /// leaves the order alone.
        /// </summary>
        private async Task<bool> TryReconcileGatewaySpotReplaceCommand(
            Order order,
            string oldOrderId)
        {
            if (order == null || string.IsNullOrWhiteSpace(order.Guid) || string.IsNullOrWhiteSpace(oldOrderId))
                return false;

            try
            {
                var request = CreateKucoinModifyOrderRequest(order);
                // Size and price are parsed with invariant culture because they feed the stable
                // identity. A non-positive size gives up, and so does a price that is present but
                // unparsable or non-positive.
                if (!decimal.TryParse(request.NewSize, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity)
                    || quantity <= 0m)
                {
                    return false;
                }
                decimal? price = null;
                if (!string.IsNullOrWhiteSpace(request.NewPrice))
                {
                    if (!decimal.TryParse(request.NewPrice, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedPrice)
                        || parsedPrice <= 0m)
                    {
                        return false;
                    }
                    price = parsedPrice;
                }

                var stableIdentity = BuildGatewaySpotReplaceStableIdentity(
                    oldOrderId,
                    order.Guid,
                    request.Symbol,
                    price,
                    quantity);
                // The command id comes from the connection id, a fixed replace-spot kind and the
                // old id, client oid, symbol, price and size. A different size or price therefore
                // looks up a different command.
                var commandId = KucoinGatewayCommandId.Create(
                    _options.GatewayConnectionId,
                    "replace-spot",
                    stableIdentity);
                var command = await GetGatewayTransport()
                    .GetCommandAsync(commandId)
                    .ConfigureAwait(false);
                // Command ids compare case-sensitively and client oids case-insensitively, both
                // after trimming the returned values.
                var sameCommand = string.Equals(command?.CommandId?.Trim(), commandId, StringComparison.Ordinal);
                var sameClient = string.Equals(command?.ClientOid?.Trim(), order.Guid.Trim(), StringComparison.OrdinalIgnoreCase);
                // A rejected replacement aborts the pending state and keeps the old provider id.
                // Returning true lets the caller fetch detail for that old id.
                if (command?.Status == KucoinGatewayMutationStatus.Rejected && sameCommand && sameClient)
                {
                    _spotOrderReplacements.Abort(order, oldOrderId, order.Guid);
                    ClearSpotAlterHold(order.Guid, oldOrderId);
                    return true;
                }
                // Acceptance counts only with a non-blank provider id that differs from the old
                // one. Accepted with the same id, or with none, stays pending.
                if (command?.Status == KucoinGatewayMutationStatus.Accepted
                    && sameCommand
                    && sameClient
                    && !string.IsNullOrWhiteSpace(command.ProviderOrderId)
                    && !string.Equals(command.ProviderOrderId.Trim(), oldOrderId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    _spotOrderReplacements.Promote(order, oldOrderId, command.ProviderOrderId.Trim());
                    ClearSpotAlterHold(order.Guid, oldOrderId);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[KUCOIN-GATEWAY] Spot replacement command reconciliation pending for {order.Guid}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Classic REST counterpart of the gateway detail lookup. It makes one signed request, by
        /// client oid or by provider id, and passes the returned row through the replacement
        /// tracker before applying its status. Errors are only logged.
        /// </summary>
        private async Task ReconcileTrackedOrderDetail(Order order, KucoinMarketType marketType)
        {
            try
            {
                var orderId = GetKucoinOrderId(order);
                var pendingSpotAlter = marketType == KucoinMarketType.Spot
                    && _spotOrderReplacements.IsPending(orderId, order.Guid);
                string url;
                // During a pending spot replacement the client oid is queried first, since the
                // provider id may already have changed. Otherwise the provider id is preferred and
                // the client oid is the fallback.
                if (pendingSpotAlter && !string.IsNullOrWhiteSpace(order.Guid))
                    url = GetOrderByClientOidUrl(CreateKucoinOrderRequest(order));
                else if (!string.IsNullOrWhiteSpace(orderId))
                    url = GetOrderDetailUrl(marketType, order, orderId);
                else if (!string.IsNullOrWhiteSpace(order.Guid))
                    url = GetOrderByClientOidUrl(CreateKucoinOrderRequest(order));
                else
                {
                    LogController.PrintDebug("[KUCOIN-ORDER] Reconciliation retained an order with no provider or client id.");
                    return;
                }

                var response = await GetSignedJson(url, marketType).ConfigureAwait(false);
                // Unwraps the data envelope, or takes the body as is when there is none.
                var data = response["data"] ?? response;
                // A list response is narrowed to the row whose clientOid equals the order's Guid;
                // with no such row nothing is applied.
                if (data is JArray rows)
                    data = rows.FirstOrDefault(row => string.Equals(row?["clientOid"]?.ToString(), order.Guid, StringComparison.OrdinalIgnoreCase));
                if (data == null)
                    return;
                // For a pending replacement a single-object response must still carry the order's
                // client oid, so a row for another order is never applied.
                if (pendingSpotAlter
                    && !string.Equals(
                        data["clientOid"]?.ToString(),
                        order.Guid,
                        StringComparison.OrdinalIgnoreCase))
                    return;
                // The row's own ids win; the tracked id is used only when the row has neither.
                var identity = data["id"]?.ToString()
                    ?? data["orderId"]?.ToString()
                    ?? orderId;
                // As in the listing pass, a refusal from the replacement tracker leaves the order
                // unchanged, and a committed identity clears the spot alter hold.
                if (!_spotOrderReplacements.TryAdoptSnapshotIdentity(
                    order,
                    identity,
                    data["clientOid"]?.ToString() ?? order.Guid,
                    out var committedIdentity))
                    return;
                if (committedIdentity)
                    ClearSpotAlterHold(order.Guid, null);
                ApplyOrderStatusSnapshotForIdentity(order, identity, data);
            }
            catch (Exception ex)
            {
                LogController.PrintDebug($"[KUCOIN-ORDER] Authoritative reconciliation pending for {GetKucoinOrderId(order) ?? order?.Guid}: {ex.Message}");
            }
        }

        /// <summary>
        /// Combines every active-order source for a market into one deduplicated list. For spot,
        /// rows from the dedicated spot query are added first.
        /// </summary>
        private async Task<IReadOnlyList<JObject>> GetActiveOrderSnapshots(KucoinMarketType marketType)
        {
            var snapshots = new List<JObject>();
            if (marketType == KucoinMarketType.Spot)
                snapshots.AddRange(await GetSpotActiveOrderSnapshots(
                    50,
                    MaxFuturesFeeLookupSelection).ConfigureAwait(false));

            // One failed source must not hide or release orders from another.
            foreach (var source in GetPagedActiveOrderSources(marketType))
                snapshots.AddRange(await GetPagedActiveOrderSnapshots(
                    marketType,
                    source,
                    MaxSpotFeeLookupSelection,
                    MaxFuturesFeeLookupSelection).ConfigureAwait(false));
            // Deduplicates because the same order can appear in more than one source.
            return DeduplicateActiveOrderRows(snapshots);
        }

        /// <summary>
        /// Pages through one active-order source, all or nothing. Any failure, including running
        /// past maxPages, returns an empty list and sets a source hold, while a complete read
        /// clears that hold.
        /// </summary>
        private async Task<IReadOnlyList<JObject>> GetPagedActiveOrderSnapshots(
            KucoinMarketType marketType,
            (string Source, string MarginMode) source,
            int pageSize,
            int maxPages)
        {
            var snapshots = new List<JObject>();
            var holdKey = $"source:{marketType}:{source.Source}";
            try
            {
                var sourceComplete = false;
                // Example: with totalPages 3 and maxPages 5, pages 1 to 3 are read and the loop
                // breaks on page 3. With totalPages 7 it stops after page 5 with sourceComplete
                // still false.
                for (var page = 1; page <= maxPages; page++)
                {
                    var url = marketType == KucoinMarketType.Futures
                        ? _futuresBaseUrl
                        : _spotBaseUrl;
                    var path = BuildActiveOrderRequestPath(source, page, pageSize);
                    var response = await GetSignedJson(url + path, marketType).ConfigureAwait(false);
                    var paginated = ValidateActiveOrderPage(response, page);
                    snapshots.AddRange(ExtractActiveOrderRows(response));
                    var totalPages = ExtractActiveOrderTotalPages(paginated);
                    // A total of 0 means an empty source and ends the loop at once.
                    if (totalPages == 0 || page >= totalPages)
                    {
                        sourceComplete = true;
                        break;
                    }
                }

                if (!sourceComplete)
                    throw new InvalidOperationException(
                        $"KuCoin active-order source {source.Source} exceeded the {maxPages}-page safety limit.");

                snapshots = DeduplicateActiveOrderRows(snapshots).ToList();
                _reconciliationSafetyHolds.TryRemove(holdKey, out _);
            }
            catch (Exception ex)
            {
                // Rows from pages already read are dropped, so orders are not judged from a
                // partial listing; tracked orders then fall to per-order detail. The hold keyed
                // source:{market}:{source} records the outage.
                snapshots.Clear();
                _reconciliationSafetyHolds[holdKey] =
                    $"The Classic active-order source {source.Source} is unavailable.";
                LogController.PrintDebug(
                    $"[KUCOIN-ORDER] Active-order source {source.Source} is temporarily unavailable: {ex.Message}");
            }

            return snapshots;
        }

    }
}
