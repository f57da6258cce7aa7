/*
 * Refreshes the KuCoin Futures position snapshot and submits orders, sharing per-connection state
 * with the rest of the client. The position refresh reads the exchange's position rows, resolves
 * each to a loaded instrument, a settlement-scoped routing identity and a margin mode, and raises
 * PositionChanged for each accepted row. Any slot tracked earlier but missing from the new
 * snapshot is then reported as a flat position. Problems found along the way are recorded as
 * reconciliation safety holds, and order routing stays held until a later refresh clears them.
 * Order submission fixes a client order id, prepares the request, and sends it through the gateway
 * or REST. It then resolves unclear outcomes, links local orders to the exchange order id in the
 * live-order maps, and turns failures into OrderRoutingException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.DataProviders.Kucoin.Models.Request;
using GalteVan.Core.DataProviders.Kucoin.Models.Response;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin;

public sealed partial class KucoinClient : IDataProviderClient, IStreamingMarketDepthProvider, IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, IDisposable
{
    /// <summary>
    /// Holds and slot tracking are only rewritten after a valid snapshot arrives, so a failed or
    /// malformed fetch leaves the previous holds, tracked slots and cached routing untouched.
    /// </summary>
    private async Task RefreshFuturesPositions()
    {
        // With Futures disabled nothing is fetched, no events are raised and existing holds are
        // left as they are.
        if (!_loadFutures)
            return;

        try
        {
            // Gateway mode hands the whole refresh to the gateway path; the REST snapshot and the
            // flat-slot sweep below do not run.
            if (IsGatewayAuthMode)
            {
                await RefreshGatewayFuturesPositions().ConfigureAwait(false);
                return;
            }

            // A thrown error from the signed request lands in the outer catch, which places the
            // source hold.
            var json = await GetSignedJson(_futuresBaseUrl + "/api/v1/positions", KucoinMarketType.Futures)
                .ConfigureAwait(false);

            // A missing or non-array data field is not read as an empty account: returning here
            // keeps every tracked slot, so nothing is reported flat from a bad response.
            if (!(json["data"] is JArray data))
            {
                SetPrivateStateSafetyHold(
                    "position:Futures:source",
                    "The KuCoin Futures position source did not return an authoritative snapshot.");
                return;
            }

            // Every Futures position hold is cleared before the rows are walked, so each valid
            // snapshot rebuilds the holds from scratch and a symbol whose problem has gone is
            // released. The matching keys are copied with ToList before removal.
            _reconciliationSafetyHolds.TryRemove("position:Futures:source", out _);
            foreach (var key in _reconciliationSafetyHolds.Keys
                         .Where(key => key.StartsWith("position:Futures:", StringComparison.OrdinalIgnoreCase))
                         .ToList())
            {
                _reconciliationSafetyHolds.TryRemove(key, out _);
            }

            // Collects the provider position keys reported in this snapshot, case-insensitively;
            // the sweep after the loop uses it to find slots that disappeared.
            var seenPositionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in data.OfType<JObject>())
            {
                // Rows without a symbol are skipped and add nothing to seenPositionKeys.
                var symbol = row["symbol"]?.ToString();

                if (string.IsNullOrWhiteSpace(symbol))
                    continue;

                var settlement = KucoinProviderScopes.NormalizeFuturesSettlement(
                    row["settleCurrency"]?.ToString());
                var holdKey = BuildFuturesScopedHoldKey("position", settlement, symbol);
                // The hold key is built before the instrument lookup so that even a row with no
                // instrument can place a hold.
                var instrument = ResolvePositionInstrument(symbol);

                // This row is not marked as seen, so a slot tracked earlier for it is dropped in
                // the sweep; there the instrument is still missing, so no flat event is raised.
                if (instrument == null)
                {
                    var reason =
                        $"Position update blocked for {symbol}: the authoritative Futures instrument is not loaded.";
                    _reconciliationSafetyHolds[holdKey] = reason;
                    LogController.Print(
                        $"[KUCOIN] {reason} Order routing is held until reconciliation succeeds.",
                        true);
                    continue;
                }

                // The side is normalized to LONG, SHORT or BOTH before the key is built. For
                // example, symbol "abcusdtm" with no positionSide gives the key
                // "kucoin:futures:ABCUSDTM:BOTH".
                var providerPositionSide = NormalizeProviderPositionSide(row["positionSide"]?.ToString());
                var positionKey = BuildProviderPositionKey(symbol, providerPositionSide);

                // The raw settleCurrency is passed so an unsupported value can be rejected. The
                // account id is null, so the identity falls back to "Futures-" plus the
                // settlement.
                if (!TryResolveFuturesRoutingIdentity(
                        symbol,
                        instrument,
                        row["settleCurrency"]?.ToString(),
                        null,
                        out var routingIdentity,
                        out var routingReason))
                {
                    // The key is marked seen, so the earlier slot keeps its tracking and routing
                    // while held, instead of being reported flat.
                    _reconciliationSafetyHolds[holdKey] = routingReason;
                    seenPositionKeys.Add(positionKey);
                    LogController.Print(
                        $"[KUCOIN] {routingReason}",
                        true);
                    continue;
                }

                // When no usable marginMode is present, the crossMode flag decides: true gives
                // CROSS and false gives ISOLATED.
                var marginMode = NormalizeMarginMode(row["marginMode"]?.ToString());

                if (string.IsNullOrWhiteSpace(marginMode) && row["crossMode"] != null)
                    marginMode = ToBool(row["crossMode"]) ? "CROSS" : "ISOLATED";

                if (string.IsNullOrWhiteSpace(marginMode))
                {
                    var reason =
                        $"Position update blocked for {symbol}: KuCoin did not return CROSS or ISOLATED margin mode.";
                    _reconciliationSafetyHolds[holdKey] = reason;
                    seenPositionKeys.Add(positionKey);
                    LogController.Print(
                        $"[KUCOIN] {reason}",
                        true);
                    continue;
                }

                // The margin mode is cached per symbol rather than per position key; the sweep
                // reuses it when it reports a slot flat.
                _futuresMarginModes[symbol] = marginMode;

                // A row blocked by routing or margin mode is counted as seen above, so its earlier
                // slot stays tracked and is not reported flat after the loop.
                seenPositionKeys.Add(positionKey);
                // The dictionary serves as a set of tracked keys, and its values are unused. The
                // stored routing lets a later flat event reach the same scope and account.
                _activeFuturesPositionSymbols[positionKey] = default;
                _futuresPositionRouting[positionKey] = routingIdentity;
                // An event is raised for every accepted row on every refresh, whether or not the
                // position changed since the last snapshot.
                PositionChanged?.Invoke(this, new PositionChangedResponse
                {
                    Position = CreatePosition(
                        row,
                        symbol,
                        instrument,
                        positionKey,
                        providerPositionSide,
                        routingIdentity,
                        marginMode),
                    ExternalAccountId = routingIdentity.ExternalAccountId,
                    ProviderScopeKey = routingIdentity.ProviderScopeKey
                });
            }

            // KuCoin Classic normally omits flat/empty slots. A missing
            // provider key means KuCoin no longer reports that scoped slot.
            foreach (var key in _activeFuturesPositionSymbols.Keys
                         .Where(key => !seenPositionKeys.Contains(key))
                         .ToList())
            {
                // Tracking and routing are removed before the instrument check, so a slot whose
                // instrument is gone stops being tracked without any event.
                _activeFuturesPositionSymbols.TryRemove(key, out _);
                _futuresPositionRouting.TryRemove(key, out var clearedRouting);
                ParseProviderPositionKey(key, out var symbol, out var providerPositionSide);
                var instrument = ResolvePositionInstrument(symbol);

                if (instrument == null)
                    continue;

                // When no stored routing exists, the identity is rebuilt from the instrument's
                // settlement alone. If that fails, the slot is dropped silently.
                if (clearedRouting == null &&
                    !TryResolveFuturesRoutingIdentity(
                        symbol,
                        instrument,
                        null,
                        null,
                        out clearedRouting,
                        out _))
                {
                    continue;
                }

                // The synthetic flat position carries zero quantity and prices, leverage 1, and
                // the last cached margin mode for the symbol, or null.
                PositionChanged?.Invoke(this, new PositionChangedResponse
                {
                    Position = new Position
                    {
                        Instrument = instrument,
                        ProviderScopeKey = clearedRouting.ProviderScopeKey,
                        ProviderPositionKey = key,
                        ProviderPositionSide = providerPositionSide,
                        SettlementCurrency = clearedRouting.SettlementCurrency,
                        Quantity = 0,
                        MarketPosition = MarketPosition.Flat,
                        AverageEntryPrice = 0,
                        Price = 0,
                        Leverage = 1,
                        MarginMode = _futuresMarginModes.TryGetValue(symbol, out var marginMode)
                            ? marginMode
                            : null,
                        Unrealized = 0
                    },
                    ExternalAccountId = clearedRouting.ExternalAccountId,
                    ProviderScopeKey = clearedRouting.ProviderScopeKey
                });
            }
        }
        catch (Exception ex)
        {
            // Any failure, parsing errors included, sets the source hold but leaves position-level
            // holds and tracked slots as they were. The cause is only logged at debug level.
            SetPrivateStateSafetyHold(
                "position:Futures:source",
                "The KuCoin Futures position source is unavailable; Futures order routing is held.");
            LogController.PrintDebug("[KUCOIN] Futures position refresh unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Several alternative field names are tried for each value, taking the first present one in
    /// the order written.
    /// </summary>
    private Position CreatePosition(
        JObject row,
        string symbol,
        Instrument instrument,
        string providerPositionKey,
        string providerPositionSide,
        KucoinFuturesRoutingIdentity routingIdentity,
        string authoritativeMarginMode)
    {
        // The sign of the quantity gives the direction only for one-way (BOTH) slots. In a LONG or
        // SHORT slot the side wins whenever the absolute quantity is non-zero. Examples: BOTH with
        // -3 gives quantity 3, Short; SHORT with 2 gives Short; LONG with 0 gives Flat.
        var currentQty = ToDouble(row["currentQty"] ?? row["qty"] ?? row["posQty"] ?? row["size"]);
        var quantity = Math.Abs(currentQty);
        var position = providerPositionSide switch
        {
            "LONG" when quantity > 0 => MarketPosition.Long,
            "SHORT" when quantity > 0 => MarketPosition.Short,
            _ when currentQty > 0 => MarketPosition.Long,
            _ when currentQty < 0 => MarketPosition.Short,
            _ => MarketPosition.Flat
        };
        var averageEntry = ToDouble(row["avgEntryPrice"] ?? row["avgEntryPriceByValue"] ?? row["openPrice"]);
        var markPrice = ToDouble(
            row["markPrice"] ?? row["currentMarkPrice"], averageEntry);
        var leverage = ToDouble(row["realLeverage"] ?? row["leverage"], 1);
        var initialMargin = ToDouble(
            row["posInit"] ?? row["initMargin"] ?? row["initMarginReq"]);
        var exchangeMarginRequirement = ToDouble(
            row["posMargin"] ?? row["positionMargin"] ?? row["maintMargin"]);
        var maintenanceMargin = ToDouble(
            row["posMaint"] ?? row["maintMargin"] ?? row["maintMarginReq"]);
        var liquidationPrice = ToDouble(
            row["liquidationPrice"] ?? row["liqPrice"] ?? row["bankruptPrice"]);

        // A missing liquidation price on an open position is only logged; the value read is still
        // passed on unchanged.
        if (position != MarketPosition.Flat && liquidationPrice <= 0)
        {
            LogController.PrintDebug(
                "[KUCOIN] Futures position " + symbol +
                " did not include a liquidation price in the Classic API response.");
        }

        // Leverage is rounded half away from zero and floored at 1: 2.5 gives 3, and 0.4 gives 0,
        // then 1.
        return new Position
        {
            Instrument = instrument,
            ProviderScopeKey = routingIdentity.ProviderScopeKey,
            ProviderPositionKey = providerPositionKey,
            ProviderPositionSide = providerPositionSide,
            SettlementCurrency = routingIdentity.SettlementCurrency,
            Quantity = quantity,
            MarketPosition = position,
            AverageEntryPrice = averageEntry,
            Price = markPrice,
            Leverage = Math.Max(1, (int)Math.Round(leverage, MidpointRounding.AwayFromZero)),
            MarginMode = authoritativeMarginMode,
            InitialMargin = initialMargin,
            ExchangeMarginRequirement = exchangeMarginRequirement,
            MaintenanceMargin = maintenanceMargin,
            LiquidationPrice = liquidationPrice,
            Unrealized = ToDouble(row["unrealisedPnl"] ?? row["unrealisedPNL"] ?? row["unrealizedPnl"])
        };
    }

    /// <summary>
    /// Returns the first instrument on this connection whose Symbol, LocalSymbol or DpId matches
    /// case-insensitively, or null. When several match, the enumeration order of the session's
    /// instruments decides which one wins.
    /// </summary>
    private Instrument ResolvePositionInstrument(string symbol)
    {
        var byIdentity = Session.Instance.Instruments.Values.FirstOrDefault(x =>
            x.ConnectionId == ConnectionId &&
            (string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(x.LocalSymbol, symbol, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(x.DpId, symbol, StringComparison.OrdinalIgnoreCase)));

        if (byIdentity != null)
            return byIdentity;

        return null;
    }

    /// <summary>
    /// The settlement comes from the reported currency when present, else from the instrument
    /// rules' quote asset. A non-blank currency that fails to normalize fails, as do two known
    /// values that differ and the case where neither is known. On failure routingIdentity is null
    /// and failureReason says why.
    /// </summary>
    private bool TryResolveFuturesRoutingIdentity(
        string symbol,
        Instrument instrument,
        string reportedSettlementCurrency,
        string reportedAccountId,
        out KucoinFuturesRoutingIdentity routingIdentity,
        out string failureReason)
    {
        routingIdentity = null;
        failureReason = null;

        var providerSettlement =
            KucoinProviderScopes.NormalizeFuturesSettlement(reportedSettlementCurrency);

        if (!string.IsNullOrWhiteSpace(reportedSettlementCurrency) && providerSettlement == null)
        {
            failureReason =
                $"Futures routing identity blocked for {symbol}: provider settlement '{reportedSettlementCurrency}' is unsupported.";
            return false;
        }

        // Catalog rules are preferred; otherwise rules are built from the instrument itself. If
        // both fail, rules may be null, and the null-conditional below then yields no instrument
        // settlement.
        if (!_instrumentCatalog.TryGet(KucoinMarketType.Futures, symbol, out var rules))
            KucoinInstrumentCatalog.TryCreateRules(instrument, out rules);

        var instrumentSettlement =
            KucoinProviderScopes.NormalizeFuturesSettlement(rules?.QuoteAsset);

        if (providerSettlement != null &&
            instrumentSettlement != null &&
            !string.Equals(providerSettlement, instrumentSettlement, StringComparison.OrdinalIgnoreCase))
        {
            failureReason =
                $"Futures routing identity blocked for {symbol}: provider settlement {providerSettlement} does not match instrument settlement {instrumentSettlement}.";
            return false;
        }

        // Here the two values agree or at most one is known, so the reported one is preferred only
        // when present.
        var settlement = providerSettlement ?? instrumentSettlement;

        if (settlement == null ||
            !KucoinProviderScopes.TryForFuturesSettlement(settlement, out var providerScopeKey))
        {
            failureReason =
                $"Futures routing identity blocked for {symbol}: settlement currency is unknown.";
            return false;
        }

        // KuCoin's Futures account REST surface is currency scoped and does
        // not expose a stable account id. Keep the id deterministic for routing
        // and diagnostics while a private stream can still report the provider
        // id explicitly when available.
        var accountId = string.IsNullOrWhiteSpace(reportedAccountId)
            ? "Futures-" + settlement
            : reportedAccountId.Trim();

        routingIdentity = new KucoinFuturesRoutingIdentity(
            settlement,
            providerScopeKey,
            accountId);

        return true;
    }

    /// <summary>
    /// Trims and upper-cases the input. Only LONG and SHORT survive; anything else, including null
    /// or an empty string, becomes BOTH. For example " long " gives LONG and "net" gives BOTH.
    /// </summary>
    private static string NormalizeProviderPositionSide(string side)
    {
        var normalized = side?.Trim().ToUpperInvariant();
        return normalized is "LONG" or "SHORT" ? normalized : "BOTH";
    }

    /// <summary>
    /// The key has the form kucoin:futures:SYMBOL:SIDE, with the symbol trimmed and upper-cased. A
    /// null symbol yields "kucoin:futures::BOTH".
    /// </summary>
    private static string BuildProviderPositionKey(string symbol, string providerPositionSide) =>
        "kucoin:futures:" + symbol?.Trim().ToUpperInvariant() + ":" +
        NormalizeProviderPositionSide(providerPositionSide);

    /// <summary>
    /// Reads from the end of the key: the last segment is the side and the one before it is the
    /// symbol. With fewer than four segments, or a null key, it returns an empty symbol and BOTH.
    /// </summary>
    private static void ParseProviderPositionKey(
        string key,
        out string symbol,
        out string side)
    {
        var parts = key?.Split(':');
        symbol = parts != null && parts.Length >= 4 ? parts[parts.Length - 2] : string.Empty;
        side = parts != null && parts.Length >= 4
            ? NormalizeProviderPositionSide(parts[parts.Length - 1])
            : "BOTH";
    }

    /// <summary>
    /// Accepts a ready CreateOrderRequest, or a SubmitOrderRequest with an order, which is
    /// converted. Anything else throws ArgumentException before the try block, so it escapes
    /// without being wrapped as a routing failure.
    /// </summary>
    public async Task SubmitOrder(IRequest request)
    {
        CreateOrderRequest orderRequest = request switch
        {
            CreateOrderRequest directRequest => directRequest,
            Common.Request.SubmitOrderRequest { Order: not null } submitRequest => CreateKucoinOrderRequest(submitRequest.Order),
            _ => null
        };

        if (orderRequest == null)
            throw new ArgumentException("Invalid KuCoin order request type.", nameof(request));

        try
        {
            // Gateway mode rejects a missing client order id because the gateway command id is
            // derived from it in SubmitGatewayOrder. REST mode generates a 32-character hex GUID
            // instead.
            if (string.IsNullOrWhiteSpace(orderRequest.ClientOid))
            {
                if (IsGatewayAuthMode)
                {
                    throw new OrderRoutingException(
                        "KuCoin gateway submissions require a stable client order id.",
                        OrderRoutingFailureDisposition.DefinitiveFailure,
                        "GATEWAY_CLIENT_OID_REQUIRED");
                }

                orderRequest.ClientOid = Guid.NewGuid().ToString("N");
            }

            // Futures units are normalized before scope validation and preparation, so both of
            // those see the final size fields.
            if (orderRequest.Type == KucoinMarketType.Futures)
                NormalizeFuturesOrderUnits(orderRequest);

            ValidateOrderScopeAndPermission(request, orderRequest.Type);
            await PrepareOrderRequestAsync(request, orderRequest).ConfigureAwait(false);

            // Futures settings are prepared through the gateway or REST path. The resulting margin
            // mode and position side are then copied onto the local orders.
            if (orderRequest.Type == KucoinMarketType.Futures)
            {
                if (IsGatewayAuthMode)
                {
                    await PrepareGatewayFuturesOrderAsync(orderRequest).ConfigureAwait(false);
                }
                else
                {
                    await ApplyFuturesOrderSettings(orderRequest).ConfigureAwait(false);
                }
                ApplyPreparedFuturesOrderMetadata(request, orderRequest);
            }

            LogController.PrintDebug(
                $"[KUCOIN-ORDER] Submit {orderRequest.Type} {orderRequest.OrderType} {orderRequest.Side} {orderRequest.Symbol} size={orderRequest.Size?.ToString(CultureInfo.InvariantCulture) ?? "-"} qty={orderRequest.Qty?.ToString(CultureInfo.InvariantCulture) ?? "-"} reduceOnly={orderRequest.ReduceOnly} marginMode={orderRequest.MarginMode} positionSide={orderRequest.PositionSide}");

            // Stays null when the exchange returns an order id directly; it is set only when an
            // unclear outcome had to be resolved.
            ClientOrderReconciliationResult reconciledSubmission = null;
            OrderResponse response;
            if (IsGatewayAuthMode)
            {
                response = await SubmitGatewayOrder(orderRequest).ConfigureAwait(false);
            }
            else
            {
                var url = GetSubmitOrderUrl(orderRequest);

                try
                {
                    var json = await PostJson(url, orderRequest, orderRequest.Type).ConfigureAwait(false);
                    response = json.ToObject<OrderResponse>();

                    // An accepted write with no order id is treated as ambiguous rather than
                    // failed, and it goes to the same resolution path as ambiguous exceptions.
                    if (response == null || string.IsNullOrWhiteSpace(response.OrderId))
                    {
                        var ambiguousResponse = new KucoinAmbiguousResponseException(
                            "KuCoin accepted the write but returned no order id for clientOid " +
                            orderRequest.ClientOid + ".",
                            HttpStatusCode.OK);
                        var resolution = await ResolveAmbiguousSubmissionOutcome(
                            orderRequest,
                            ambiguousResponse).ConfigureAwait(false);
                        response = resolution.Response;
                        reconciledSubmission = resolution.Reconciliation;
                    }
                }
                catch (Exception ex) when (KucoinOrderOutcomeClassifier.IsAmbiguousWriteFailure(ex))
                {
                    // Only exceptions the classifier marks as ambiguous write failures are
                    // resolved here; others go to the outer handlers.
                    var resolution = await ResolveAmbiguousSubmissionOutcome(orderRequest, ex)
                        .ConfigureAwait(false);
                    response = resolution.Response;
                    reconciledSubmission = resolution.Reconciliation;
                }
            }

            // Reaching this point means the operation has a stable KuCoin order
            // reference. That is definitive enough to release the local write
            // hold; clientOid recovery is reserved for ambiguous silence.
            ClearAmbiguousSubmissionHold(orderRequest.Type, orderRequest.ClientOid);

            // The status message says whether the order id came straight from the exchange or from
            // a reconciled outcome.
            Message = reconciledSubmission == null
                ? "Order placed successfully. OrderId: " + response?.OrderId
                : $"Order submission reconciled as {reconciledSubmission.Status}. OrderId: {response?.OrderId}";

            if (orderRequest.LocalOrders?.Count > 0)
            {
                var localOrders = orderRequest.LocalOrders
                    .Where(order => order != null)
                    .ToList();
                // All linked local orders share one protective group id: the first non-blank
                // ProtectiveOrderGroupId, else the first non-blank Oco value, else
                // "kucoin-native:" plus the client order id. ??= keeps any id an order already
                // has.
                var protectiveOrderGroupId =
                    localOrders.Select(order => order.ProtectiveOrderGroupId)
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? localOrders.Select(order => order.Oco)
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                    ?? "kucoin-native:" + orderRequest.ClientOid;

                foreach (var localOrder in localOrders)
                {
                    localOrder.Sid = response?.OrderId;
                    localOrder.RealGuid = response?.OrderId;
                    localOrder.ProtectiveOrderGroupId ??= protectiveOrderGroupId;
                    StampOrderRoutingIdentity(
                        localOrder,
                        orderRequest.Type,
                        orderRequest.Symbol,
                        orderRequest.PositionSide);
                    ApplyReconciledSubmissionResult(localOrder, reconciledSubmission);
                    // Each order that is still live is also indexed under its own Guid, so updates
                    // keyed by that id can find it.
                    if (!IsFinalOrderState(localOrder.OrderState) &&
                        !string.IsNullOrWhiteSpace(localOrder.Guid))
                    {
                        _liveOrdersByClientOid[localOrder.Guid] = localOrder;
                    }
                    PublishOrderStatus(localOrder);
                }

                // The first live order is the primary entry for the client order id and the
                // exchange order id. The full list goes to the linked maps, and only the primary
                // gets a status fallback.
                var liveOrders = localOrders
                    .Where(order => !IsFinalOrderState(order.OrderState))
                    .ToList();
                if (liveOrders.Count > 0)
                {
                    _liveOrdersByClientOid[orderRequest.ClientOid] = liveOrders[0];
                    _linkedLiveOrdersByClientOid[orderRequest.ClientOid] = liveOrders;
                    if (!string.IsNullOrWhiteSpace(response?.OrderId))
                    {
                        _liveOrdersByOrderId[response.OrderId] = liveOrders[0];
                        _linkedLiveOrdersByOrderId[response.OrderId] = liveOrders;
                    }
                    ScheduleOrderStatusFallback(liveOrders[0]);
                }
            }
            else if (request is Common.Request.SubmitOrderRequest submitOrderRequest)
            {
                // A single order is indexed under both its own Guid and the request's client order
                // id, and under the exchange order id when one is known.
                var order = submitOrderRequest.Order;
                order.Sid = response?.OrderId;
                order.RealGuid = response?.OrderId;
                StampOrderRoutingIdentity(
                    order,
                    orderRequest.Type,
                    orderRequest.Symbol,
                    orderRequest.PositionSide);
                ApplyReconciledSubmissionResult(order, reconciledSubmission);
                if (!IsFinalOrderState(order.OrderState))
                {
                    if (!string.IsNullOrWhiteSpace(order.Guid))
                        _liveOrdersByClientOid[order.Guid] = order;
                    _liveOrdersByClientOid[orderRequest.ClientOid] = order;
                    if (!string.IsNullOrWhiteSpace(response?.OrderId))
                        _liveOrdersByOrderId[response.OrderId] = order;
                }

                PublishOrderStatus(order);

                // Only a non-final order gets the status fallback.
                if (!IsFinalOrderState(order.OrderState))
                    ScheduleOrderStatusFallback(order);
            }
            else
            {
                // A direct CreateOrderRequest without local orders has nothing to update, so the
                // raw response is raised instead.
                OrderStatusChanged?.Invoke(this, response);
            }

            // An account refresh is queued on every successful submit path.
            QueueAccountRefresh();
        }
        catch (OrderRoutingException ex)
        {
            // Routing exceptions are rethrown unchanged so their disposition and code reach the
            // caller intact.
            Message = "Order submission failed: " + ex.Message;
            LogController.Print("[KUCOIN-ORDER] Submit failed: " + ex.Message, true);
            throw;
        }
        catch (KucoinApiException ex)
        {
            // An API rejection is wrapped as a definitive failure and keeps the provider's error
            // code.
            Message = "Order submission rejected: " + ex.Message;
            LogController.Print("[KUCOIN-ORDER] Submit rejected: " + ex.Message, true);
            throw new OrderRoutingException(
                ex.Message,
                OrderRoutingFailureDisposition.DefinitiveFailure,
                ex.ProviderCode,
                ex);
        }
        catch (Exception ex)
        {
            // Any other error is also reported as definitive, with no provider code, and keeps the
            // original as the inner exception.
            Message = "Order submission failed before confirmation: " + ex.Message;
            LogController.Print("[KUCOIN-ORDER] Submit failed: " + ex.Message, true);
            throw new OrderRoutingException(
                ex.Message,
                OrderRoutingFailureDisposition.DefinitiveFailure,
                null,
                ex);
        }
    }

    /// <summary>
    /// Copies the prepared margin mode onto the submitted order and every local order, with
    /// Distinct dropping repeats. The position side is the request's if set, else the order's own,
    /// normalized so that neither set gives BOTH.
    /// </summary>
    private static void ApplyPreparedFuturesOrderMetadata(IRequest request, CreateOrderRequest orderRequest)
    {
        var prepared = new[] { (request as Common.Request.SubmitOrderRequest)?.Order };
        var localOrders = orderRequest?.LocalOrders;
        foreach (var localOrder in prepared
            .Concat(localOrders ?? Enumerable.Empty<Order>())
            .Where(order => order != null)
            .Distinct()
            .ToList())
        {
            localOrder.MarginMode = orderRequest.MarginMode;
            localOrder.ProviderPositionSide = NormalizeProviderPositionSide(
                orderRequest.PositionSide ?? localOrder.ProviderPositionSide);
        }
    }

    private async Task<OrderResponse> SubmitGatewayOrder(CreateOrderRequest orderRequest)
    {
        var operation = orderRequest.Type == KucoinMarketType.Futures
            ? "submit-futures"
            : "submit-spot";
        // The command id is built from the gateway connection id, the operation name and the
        // client order id, so ClientOid must be set before this call.
        var commandId = KucoinGatewayCommandId.Create(
            _options.GatewayConnectionId,
            operation,
            orderRequest.ClientOid);
        var result = orderRequest.Type == KucoinMarketType.Futures
            ? await GetGatewayTransport().SubmitFuturesOrderAsync(
                commandId,
                CreateGatewayFuturesOrderRequest(orderRequest)).ConfigureAwait(false)
            : await GetGatewayTransport().SubmitSpotOrderAsync(
                commandId,
                CreateGatewaySpotOrderRequest(orderRequest)).ConfigureAwait(false);

        return HandleGatewayMutationResult(
            result,
            orderRequest.Type,
            orderRequest.ClientOid,
            commandId);
    }

    /// <summary>
    /// Maps the request to the gateway Futures shape. The side is the lower-cased enum name, the
    /// size is Size or else Qty or else 0 turned into an exact contract count, leverage is at least
    /// 1, and a missing reduceOnly becomes false.
    /// </summary>
    internal static KucoinGatewayFuturesOrderRequest CreateGatewayFuturesOrderRequest(
        CreateOrderRequest orderRequest)
    {
        if (orderRequest == null)
            throw new ArgumentNullException(nameof(orderRequest));

        return new KucoinGatewayFuturesOrderRequest
        {
            ClientOid = orderRequest.ClientOid,
            Symbol = orderRequest.Symbol,
            Side = orderRequest.Side.ToString().ToLowerInvariant(),
            Type = GetGatewayOrderType(orderRequest.OrderType),
            Size = ToExactFuturesContractCount(
                orderRequest.Size ?? orderRequest.Qty ?? 0),
            Price = ToNullableDecimal(orderRequest.Price),
            Leverage = Math.Max(1, orderRequest.Leverage ?? 1),
            MarginMode = orderRequest.MarginMode,
            PositionSide = orderRequest.PositionSide,
            ReduceOnly = orderRequest.ReduceOnly ?? false,
            TimeInForce = GetGatewayTimeInForce(
                KucoinMarketType.Futures,
                orderRequest.OrderType,
                orderRequest.TimeInForce),
            Stop = orderRequest.Stop,
            StopPriceType = orderRequest.StopPriceType,
            StopPrice = ToNullableDecimal(orderRequest.StopPrice)
        };
    }
}
