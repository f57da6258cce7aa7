/*
 * Loads Spot active orders from KuCoin by first fetching the symbols that have open orders, then
 * paging each symbol's orders with strict page-number checks, and finally dropping rows whose
 * order id repeats. Any failure empties the result and records a reconciliation safety hold for
 * that source, and a later success removes it. ImportActiveOrders turns one snapshot row into
 * local Order objects, or sets an order-keyed hold and returns nothing when the instrument,
 * futures routing identity or margin mode can't be resolved. CreateKucoinOrderRequest maps a local
 * order the other way, into a create-order request.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Interfaces;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public sealed partial class KucoinClient : IDataProviderClient, GalteVan.Core.DataProviders.MarketDepth.IStreamingMarketDepthProvider, GalteVan.Core.DataProviders.MarketDepth.IMarketDepthProvider, IOrderRoutingCapabilities, IClientOrderReconciliationProvider, System.IDisposable
    {
        internal const string SpotActiveOrderSymbolsPath = "/api/v1/hf/orders/active/symbols";
        internal const string SpotActiveOrdersByPagePath = "/api/v1/hf/orders/active/page";
        private readonly string _spotBaseUrl;
        /// <summary>
        /// Imported orders are stored here under their own Guid and also under the row's clientOid,
        /// or under its order id when clientOid is missing; that base key points at the first order
        /// built from the row.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, GalteVan.Core.Market.Order> _liveOrdersByClientOid;
        /// <summary>
        /// Maps the exchange order id to the first order built from that row.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, GalteVan.Core.Market.Order> _liveOrdersByOrderId;
        /// <summary>
        /// Filled only when one row produced more than one order, such as a take-profit and
        /// stop-loss pair; the value is the full list.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.IReadOnlyList<GalteVan.Core.Market.Order>> _linkedLiveOrdersByClientOid;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Generic.IReadOnlyList<GalteVan.Core.Market.Order>> _linkedLiveOrdersByOrderId;
        /// <summary>
        /// Keys are either "source:Spot:&lt;page path&gt;" for a failed fetch or
        /// "order:&lt;market&gt;:&lt;id&gt;" for a blocked import, and each value is the reason
        /// shown to the user.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _reconciliationSafetyHolds;

        /// <summary>
        /// Returns either every deduplicated active row for all symbols or an empty list; partial
        /// results are never returned, because any exception clears what was collected.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Newtonsoft.Json.Linq.JObject>> GetSpotActiveOrderSnapshots(int pageSize, int maxPages)
        {
            var snapshots = new List<Newtonsoft.Json.Linq.JObject>();
            var holdKey = $"source:{GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Spot}:{SpotActiveOrdersByPagePath}";
            try
            {
                // Symbols are fetched first because the paged endpoint takes one symbol per
                // request.
                var symbols = ExtractActiveOrderSymbols(await GetSignedJson(_spotBaseUrl + SpotActiveOrderSymbolsPath, GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Spot).ConfigureAwait(false));
                foreach (var symbol in symbols)
                {
                    var symbolComplete = false;
                    // The loop breaks as soon as the reported total is reached. A totalPage of 0
                    // on page 1 also ends the loop, since 1 >= 0. If maxPages is zero or less, the
                    // loop never runs, so any symbol throws below.
                    for (var page = 1; page <= maxPages; page++)
                    {
                        var pagedPath = BuildSpotActiveOrderPageRequestPath(symbol, page, pageSize);
                        var response = await GetSignedJson(_spotBaseUrl + pagedPath, GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Spot).ConfigureAwait(false);
                        // Validation runs before the rows are read, so a page whose number or
                        // totals don't match stops the whole fetch instead of adding rows.
                        var pageData = ValidateActiveOrderPage(response, page);
                        var rows = ExtractActiveOrderRows(response);
                        snapshots.AddRange(rows);
                        var totalPages = ExtractActiveOrderTotalPages(pageData);
                        if (page >= totalPages)
                        {
                            symbolComplete = true;
                            break;
                        }
                    }
                    // This throw is caught below, so a symbol that needs more than maxPages pages
                    // turns into a safety hold rather than a partial snapshot.
                    if (!symbolComplete) throw new System.InvalidOperationException($"KuCoin active-order pagination for {symbol} exceeded the {maxPages}-page safety limit.");
                }
                // Rows are deduplicated only after every symbol is done; a row with no id throws
                // here and also ends in the catch.
                snapshots = DeduplicateActiveOrderRows(snapshots).ToList();
                // A successful fetch lifts any earlier hold for this source.
                _reconciliationSafetyHolds.TryRemove(holdKey, out _);
            }
            catch (System.Exception ex)
            {
                // Clearing the list means a failed fetch returns an empty result; the caller can
                // tell it apart from "no open orders" only through the hold set on the next line.
                snapshots.Clear();
                _reconciliationSafetyHolds[holdKey] = $"The Classic active-order source {SpotActiveOrdersByPagePath} is unavailable.";
                GalteVan.Core.Controllers.LogController.PrintDebug($"[KUCOIN-ORDER] Active-order source {SpotActiveOrdersByPagePath} is temporarily unavailable: {ex.Message}");
            }
            return snapshots;
        }

        /// <summary>
        /// Futures gets two sources, regular and stop orders, both filtered to active status. Every
        /// other market type gets the single stop-order path. All of them page with currentPage.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<System.ValueTuple<string, string>> GetPagedActiveOrderSources(GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType marketType) =>
            marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures
                ? new (string Path, string PageQueryName)[]
                {
                    ("/api/v1/orders?status=active", "currentPage"),
                    ("/api/v1/stopOrders?status=active", "currentPage")
                }
                : new (string Path, string PageQueryName)[]
                {
                    ("/api/v1/stop-order", "currentPage")
                };

        internal static string BuildActiveOrderRequestPath((string Path, string PageQueryName) source, int page, int pageSize)
        {
            // A separator is chosen so paths that already have a query get "&". For example,
            // "/api/v1/orders?status=active" with page 2 and size 50 becomes
            // "/api/v1/orders?status=active&currentPage=2&pageSize=50".
            var separator = source.Path.Contains('?') ? '&' : '?';
            return $"{source.Path}{separator}{source.PageQueryName}={page}&pageSize={pageSize}";
        }

        /// <summary>
        /// Throws when data.symbols is not an array or when any entry is blank or not a string.
        /// Otherwise it returns the symbols trimmed, in the order received, keeping only the first
        /// spelling of a symbol that repeats case-insensitively.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<string> ExtractActiveOrderSymbols(Newtonsoft.Json.Linq.JObject response)
        {
            if (response?["data"]?["symbols"] is not Newtonsoft.Json.Linq.JArray symbols)
                throw new System.InvalidOperationException("KuCoin returned an invalid active-order symbol discovery response.");
            var result = new System.Collections.Generic.List<string>(symbols.Count);
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var token in symbols)
            {
                var symbol = token.Type == Newtonsoft.Json.Linq.JTokenType.String ? token.ToString().Trim() : string.Empty;
                if (string.IsNullOrWhiteSpace(symbol)) throw new System.InvalidOperationException("KuCoin returned a blank active-order symbol.");
                if (seen.Add(symbol)) result.Add(symbol);
            }
            return result;
        }

        /// <summary>
        /// Unlike the generic builder, this endpoint pages with pageNum. The symbol is trimmed and
        /// URI-escaped. For example, ("BTC-USDT", 2, 50) gives
        /// "/api/v1/hf/orders/active/page?symbol=BTC-USDT&amp;pageNum=2&amp;pageSize=50".
        /// </summary>
        internal static string BuildSpotActiveOrderPageRequestPath(string symbol, int page, int pageSize)
        {
            if (string.IsNullOrWhiteSpace(symbol)) throw new System.ArgumentException("A KuCoin Spot symbol is required.", nameof(symbol));
            if (page <= 0) throw new System.ArgumentOutOfRangeException(nameof(page));
            if (pageSize <= 0) throw new System.ArgumentOutOfRangeException(nameof(pageSize));
            // A pageSize above 50 throws before any request is built.
            if (pageSize > 50) throw new System.ArgumentOutOfRangeException(nameof(pageSize), $"KuCoin Spot active-order pages support at most {50} rows.");
            return $"{SpotActiveOrdersByPagePath}?symbol={System.Uri.EscapeDataString(symbol.Trim())}&pageNum={page}&pageSize={pageSize}";
        }

        /// <summary>
        /// A missing, non-integer or negative totalPage throws. Zero is allowed and means there are
        /// no pages.
        /// </summary>
        internal static int ExtractActiveOrderTotalPages(Newtonsoft.Json.Linq.JObject pageData)
        {
            if (!int.TryParse(pageData?["totalPage"]?.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var totalPages) || totalPages < 0)
                throw new System.InvalidOperationException("KuCoin returned invalid active-order pagination metadata.");
            return totalPages;
        }

        /// <summary>
        /// Returns the data object only when it has an items array and its currentPage equals the
        /// page requested. For example, asking for page 3 and getting currentPage 2 throws. A page
        /// whose number is above a positive totalPage also throws, as does totalPage 0 with a
        /// non-empty items array.
        /// </summary>
        internal static Newtonsoft.Json.Linq.JObject ValidateActiveOrderPage(Newtonsoft.Json.Linq.JObject response, int requestedPage)
        {
            if (requestedPage <= 0) throw new System.ArgumentOutOfRangeException(nameof(requestedPage));
            if (response?["data"] is not Newtonsoft.Json.Linq.JObject pageData || pageData["items"] is not Newtonsoft.Json.Linq.JArray items)
                throw new System.InvalidOperationException("KuCoin returned an invalid active-order page.");
            var currentPageToken = pageData["currentPage"]?.ToString();
            if (!int.TryParse(currentPageToken, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var currentPage) || currentPage != requestedPage)
                throw new System.InvalidOperationException($"KuCoin returned active-order page {currentPageToken ?? "missing"} when page {requestedPage} was requested.");
            var totalPages = ExtractActiveOrderTotalPages(pageData);
            if ((totalPages == 0 && items.Count != 0) || (totalPages > 0 && currentPage > totalPages))
                throw new System.InvalidOperationException("KuCoin returned inconsistent active-order pagination metadata.");
            return pageData;
        }

        internal static System.Collections.Generic.IReadOnlyList<Newtonsoft.Json.Linq.JObject> DeduplicateActiveOrderRows(System.Collections.Generic.IEnumerable<Newtonsoft.Json.Linq.JObject> rows)
        {
            var result = new System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject>();
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows ?? System.Linq.Enumerable.Empty<Newtonsoft.Json.Linq.JObject>())
            {
                // The identity is taken from "id" first and from "orderId" only when "id" is
                // absent. A null row, or a row with neither key, throws instead of being skipped.
                var identity = row?["id"]?.ToString() ?? row?["orderId"]?.ToString();
                if (string.IsNullOrWhiteSpace(identity)) throw new System.InvalidOperationException("KuCoin returned an active order without an order id.");
                // The first row with a given identity is kept and later ones are dropped; ids are
                // compared case-insensitively.
                if (seen.Add(identity)) result.Add(row);
            }
            return result;
        }

        /// <summary>
        /// Accepts data either as a bare array or as an object holding an items array. Elements
        /// that are not objects are skipped, and a missing shape yields an empty list rather than
        /// null.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<Newtonsoft.Json.Linq.JObject> ExtractActiveOrderRows(Newtonsoft.Json.Linq.JObject response)
        {
            var data = response?["data"];
            var array = data as Newtonsoft.Json.Linq.JArray
                        ?? (data as Newtonsoft.Json.Linq.JObject)?["items"] as Newtonsoft.Json.Linq.JArray;
            System.Collections.Generic.IReadOnlyList<Newtonsoft.Json.Linq.JObject> rows = array?.OfType<Newtonsoft.Json.Linq.JObject>().ToList();
            return rows ?? System.Array.Empty<Newtonsoft.Json.Linq.JObject>();
        }

        /// <summary>
        /// Returns the orders built from one snapshot row. It returns empty when the row is null,
        /// blocked, or has neither an order id nor a clientOid.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<GalteVan.Core.Market.Order> ImportActiveOrders(
            Newtonsoft.Json.Linq.JObject snapshot,
            GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType marketType)
        {
            if (snapshot == null) return System.Array.Empty<GalteVan.Core.Market.Order>();

            var symbol = snapshot["symbol"]?.ToString();
            var instrument = ResolvePositionInstrument(symbol);
            // This id only builds the hold key, so it falls back through id, orderId, clientOid,
            // the symbol, and finally "unknown", which keeps every blocked row keyed.
            var providerOrderId = snapshot["id"]?.ToString() ?? snapshot["orderId"]?.ToString() ?? snapshot["clientOid"]?.ToString() ?? symbol ?? "unknown";
            var holdKey = $"order:{marketType}:{providerOrderId}";
            // The three blocking checks each store a hold under the same key and return before any
            // order is created or indexed.
            if (instrument == null)
            {
                Message = $"Active KuCoin {marketType} order reconciliation is blocked for {symbol}: load the authoritative instrument before routing more orders.";
                _reconciliationSafetyHolds[holdKey] = Message;
                GalteVan.Core.Controllers.LogController.Print($"[KUCOIN-ORDER] {Message}", true);
                return System.Array.Empty<GalteVan.Core.Market.Order>();
            }
            GalteVan.Core.DataProviders.Kucoin.KucoinClient.KucoinFuturesRoutingIdentity futuresRoutingIdentity = null;
            if (marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures
                && !TryResolveFuturesRoutingIdentity(symbol, instrument, snapshot["settlementCurrency"]?.ToString() ?? snapshot["settleCurrency"]?.ToString(), snapshot["accountId"]?.ToString(), out futuresRoutingIdentity, out var futuresIdentityMessage))
            {
                // This branch records the message returned by TryResolveFuturesRoutingIdentity and
                // does not update Message.
                _reconciliationSafetyHolds[holdKey] = futuresIdentityMessage;
                GalteVan.Core.Controllers.LogController.Print($"[KUCOIN-ORDER] {futuresIdentityMessage}", true);
                return System.Array.Empty<GalteVan.Core.Market.Order>();
            }
            if (marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures
                && string.IsNullOrWhiteSpace(NormalizeMarginMode(snapshot["marginMode"]?.ToString())))
            {
                Message = $"Active KuCoin Futures order reconciliation is blocked for {symbol}: CROSS/ISOLATED margin mode is missing.";
                _reconciliationSafetyHolds[holdKey] = Message;
                GalteVan.Core.Controllers.LogController.Print($"[KUCOIN-ORDER] {Message}", true);
                return System.Array.Empty<GalteVan.Core.Market.Order>();
            }
            // The hold is cleared once all checks pass, including for the row that is then dropped
            // on the next check for lacking both ids.
            _reconciliationSafetyHolds.TryRemove(holdKey, out _);

            var orderId = snapshot["id"]?.ToString() ?? snapshot["orderId"]?.ToString();
            var clientOid = snapshot["clientOid"]?.ToString();
            if (string.IsNullOrWhiteSpace(orderId) && string.IsNullOrWhiteSpace(clientOid)) return System.Array.Empty<GalteVan.Core.Market.Order>();
            var positionSide = marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures
                ? NormalizeProviderPositionSide(snapshot["positionSide"]?.ToString())
                : null;
            // Missing prices become 0, and 0 is read later as "no price" for both the stop and
            // limit fields.
            var stopPrice = ToDouble(snapshot["stopPrice"] ?? snapshot["triggerPrice"], 0d);
            var limitPrice = ToDouble(snapshot["price"] ?? snapshot["limitPrice"], 0d);
            var action = ResolveImportedOrderAction(snapshot, marketType, positionSide);
            // The group id prefers the exchange order id; the linked group id adds a
            // "kucoin-native:" prefix so imported pairs share one OCO value.
            var groupId = orderId ?? clientOid;
            var linkedOrderGroupId = "kucoin-native:" + groupId;
            var takeProfitPrice = ToDouble(snapshot["triggerStopUpPrice"], 0d);
            var stopLossPrice = ToDouble(snapshot["triggerStopDownPrice"], 0d);
            var orders = new System.Collections.Generic.List<GalteVan.Core.Market.Order>();
            // Only Futures rows with a positive triggerStopUpPrice or triggerStopDownPrice are
            // split into linked child orders.
            if (marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures
                && (takeProfitPrice > 0d || stopLossPrice > 0d))
            {
                // For buy-side actions, the up and down trigger prices swap roles. For example, a
                // Buy with up 110 and down 90 gives a take-profit limit at 90 and a stop-loss stop
                // at 110. A Sell keeps take-profit 110 and stop-loss 90.
                var closeAction = action == GalteVan.Core.Enums.OrderAction.Buy || action == GalteVan.Core.Enums.OrderAction.BuyToCover;
                var linkedTakeProfitPrice = closeAction ? stopLossPrice : takeProfitPrice;
                var linkedStopLossPrice = closeAction ? takeProfitPrice : stopLossPrice;
                // Each child gets the base key plus ":tp" or ":sl" as its Guid, so both can be
                // indexed separately. The take-profit is a limit order and the stop-loss is a
                // stop-market order.
                if (linkedTakeProfitPrice > 0d) orders.Add(CreateImportedOrder(snapshot, instrument, marketType, futuresRoutingIdentity, symbol, orderId, (clientOid ?? orderId) + ":tp", positionSide, action, GalteVan.Core.Enums.OrderType.Limit, linkedTakeProfitPrice, 0d, linkedOrderGroupId, "KuCoin TP", "Reconciled native KuCoin take-profit order."));
                if (linkedStopLossPrice > 0d) orders.Add(CreateImportedOrder(snapshot, instrument, marketType, futuresRoutingIdentity, symbol, orderId, (clientOid ?? orderId) + ":sl", positionSide, action, GalteVan.Core.Enums.OrderType.StopMarket, 0d, linkedStopLossPrice, linkedOrderGroupId, "KuCoin SL", "Reconciled native KuCoin stop-loss order."));
            }
            // Spot rows, and Futures rows whose trigger prices are not positive, fall through to
            // one plain order without a protective group.
            if (orders.Count == 0)
            {
                orders.Add(CreateImportedOrder(snapshot, instrument, marketType, futuresRoutingIdentity, symbol, orderId, clientOid ?? orderId, positionSide, action, ResolveImportedOrderType(snapshot, stopPrice), limitPrice, stopPrice, null, "KuCoin imported order", "Reconciled from KuCoin Classic active orders."));
            }
            foreach (var order in orders)
            {
                // Each order is indexed under its own Guid and published before the base keys
                // below are written.
                if (!string.IsNullOrWhiteSpace(order.Guid)) _liveOrdersByClientOid[order.Guid] = order;
                PublishOrderStatus(order);
            }
            // For a linked pair, the base key and the order id both resolve to the first child:
            // the take-profit when present, otherwise the stop-loss.
            _liveOrdersByClientOid[clientOid ?? orderId] = orders[0];
            if (!string.IsNullOrWhiteSpace(orderId)) _liveOrdersByOrderId[orderId] = orders[0];
            // The list is stored only for true pairs; a single linked child is reachable only
            // through the single-order maps.
            if (orders.Count > 1)
            {
                _linkedLiveOrdersByClientOid[clientOid ?? orderId] = orders;
                if (!string.IsNullOrWhiteSpace(orderId)) _linkedLiveOrdersByOrderId[orderId] = orders;
            }
            GalteVan.Core.Controllers.LogController.Print($"[KUCOIN-ORDER] Reconciled active {marketType} order {groupId} for {symbol} into the scoped account.", true);
            return orders;
        }

        /// <summary>
        /// Builds one local order from a snapshot. Sid and RealGuid both carry the exchange order
        /// id, while Guid is the local key passed in.
        /// </summary>
        private static GalteVan.Core.Market.Order CreateImportedOrder(
            Newtonsoft.Json.Linq.JToken snapshot,
            GalteVan.Model.Model.Instrument instrument,
            GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType marketType,
            GalteVan.Core.DataProviders.Kucoin.KucoinClient.KucoinFuturesRoutingIdentity futuresRoutingIdentity,
            string symbol,
            string orderId,
            string localGuid,
            string positionSide,
            GalteVan.Core.Enums.OrderAction orderAction,
            GalteVan.Core.Enums.OrderType orderType,
            double limitPrice,
            double stopPrice,
            string protectiveGroupId,
            string name,
            string comment)
        {
            var order = new GalteVan.Core.Market.Order { Instrument = instrument, Guid = localGuid, Sid = orderId, RealGuid = orderId };
            // Spot orders use the row's accountId or, failing that, "Spot-Trade". Futures orders
            // take the account and scope from the routing identity.
            order.ExternalAccountId = marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures ? futuresRoutingIdentity.ExternalAccountId : (snapshot?["accountId"]?.ToString() ?? "Spot-Trade");
            order.ProviderScopeKey = marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures ? futuresRoutingIdentity.ProviderScopeKey : "kucoin:spot";
            order.ProviderPositionSide = positionSide;
            order.ProviderPositionKey = marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures
                ? BuildProviderPositionKey(symbol, positionSide)
                : null;
            order.ProtectiveOrderGroupId = protectiveGroupId;
            order.Oco = protectiveGroupId;
            order.OrderAction = orderAction;
            order.OrderType = orderType;
            // The quantity is read from "size", then from "quantity", and clamped so it is never
            // negative.
            order.Quantity = System.Math.Max(0d, ToDouble(snapshot?["size"] ?? snapshot?["quantity"], 0d));
            order.LimitPrice = limitPrice;
            order.StopPrice = stopPrice;
            // The leverage value is truncated to an int and raised to at least 1. For example, a
            // missing value gives 1 and 2.7 gives 2.
            order.Leverage = System.Math.Max(1, (int)ToDouble(snapshot?["leverage"], 0d));
            order.MarginMode = marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures ? NormalizeMarginMode(snapshot?["marginMode"]?.ToString()) : null;
            order.SettlementCurrency = futuresRoutingIdentity?.SettlementCurrency;
            order.TimeInForce = snapshot?["timeInForce"]?.ToString();
            order.Name = name;
            order.Comment = comment;
            order.OrderEnvironment = GalteVan.Core.Enums.OrderEnvironment.Realtime;
            // Working is the default whenever ResolveOrderState yields null.
            order.OrderState = ResolveOrderState(snapshot) ?? GalteVan.Core.Enums.OrderState.Working;
            order.OrderInitDate = ResolveProviderOrderTime(snapshot);
            ApplyOrderExecutionSnapshot(order, snapshot);
            // Runs after ApplyOrderExecutionSnapshot. If RemainingQuantity is still zero or less
            // while some size is unfilled, it is derived. For example, size 5 with 2 filled gives
            // 3.
            if (order.RemainingQuantity <= 0d && order.Quantity > order.FilledQuantity) order.RemainingQuantity = order.Quantity - order.FilledQuantity;
            return order;
        }

        /// <summary>
        /// For Spot, only the side counts. For Futures, LONG maps to Buy/Sell and SHORT maps to
        /// BuyToCover/SellShort. With no position side, reduceOnly chooses. Any side other than
        /// "buy" counts as a sell.
        /// </summary>
        private static GalteVan.Core.Enums.OrderAction ResolveImportedOrderAction(
            Newtonsoft.Json.Linq.JToken snapshot,
            GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType marketType,
            string positionSide)
        {
            bool buy = string.Equals(snapshot?["side"]?.ToString(), "buy", System.StringComparison.OrdinalIgnoreCase);
            if (marketType == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Spot)
                return buy ? GalteVan.Core.Enums.OrderAction.Buy : GalteVan.Core.Enums.OrderAction.Sell;
            if (string.Equals(positionSide, "LONG", System.StringComparison.OrdinalIgnoreCase))
                return buy ? GalteVan.Core.Enums.OrderAction.Buy : GalteVan.Core.Enums.OrderAction.Sell;
            if (string.Equals(positionSide, "SHORT", System.StringComparison.OrdinalIgnoreCase))
                return buy ? GalteVan.Core.Enums.OrderAction.BuyToCover : GalteVan.Core.Enums.OrderAction.SellShort;
            var reduceOnly = ToBool(snapshot?["reduceOnly"]);
            // In that case, a reduce-only sell closes a long (Sell), while a plain sell opens a
            // short (SellShort).
            if (!buy) return reduceOnly ? GalteVan.Core.Enums.OrderAction.Sell : GalteVan.Core.Enums.OrderAction.SellShort;
            return reduceOnly ? GalteVan.Core.Enums.OrderAction.BuyToCover : GalteVan.Core.Enums.OrderAction.Buy;
        }

        /// <summary>
        /// A row counts as a stop when any one of three signals is present: a positive stop price,
        /// a true isStop, or a non-blank stop field. The limit flag then picks the variant. For
        /// example, a "limit" row with stop price 95 gives StopLimit, and a "market" row with no
        /// stop gives Market.
        /// </summary>
        private static GalteVan.Core.Enums.OrderType ResolveImportedOrderType(Newtonsoft.Json.Linq.JToken snapshot, double stopPrice)
        {
            var limitOrder = string.Equals(snapshot?["type"]?.ToString(), "limit", System.StringComparison.OrdinalIgnoreCase);
            var stopOrder = stopPrice > 0d
                || ToBool(snapshot?["isStop"])
                || !string.IsNullOrWhiteSpace(snapshot?["stop"]?.ToString());
            if (stopOrder) return limitOrder ? GalteVan.Core.Enums.OrderType.StopLimit : GalteVan.Core.Enums.OrderType.StopMarket;
            return limitOrder ? GalteVan.Core.Enums.OrderType.Limit : GalteVan.Core.Enums.OrderType.Market;
        }

        /// <summary>
        /// Uses createdAt, falling back to orderTime, and converts it to local time; a missing,
        /// zero, negative or out-of-range value gives the current time.
        /// </summary>
        private static System.DateTime ResolveProviderOrderTime(Newtonsoft.Json.Linq.JToken snapshot)
        {
            var timestamp = ToLong(snapshot?["createdAt"] ?? snapshot?["orderTime"]);
            // Values above 10^13 are taken as nanoseconds and cut to milliseconds. For example,
            // 1_700_000_000_000_000_000 becomes 1_700_000_000_000.
            if (timestamp > 10_000_000_000_000L) timestamp /= 1_000_000L;
            if (timestamp > 0)
            {
                try { return System.DateTimeOffset.FromUnixTimeMilliseconds(timestamp).LocalDateTime; }
                catch (System.ArgumentOutOfRangeException) { }
            }
            return System.DateTime.Now;
        }

        /// <summary>
        /// Maps a local order to a create request, using the order's Guid as the clientOid.
        /// </summary>
        private static GalteVan.Core.DataProviders.Kucoin.Models.Request.CreateOrderRequest CreateKucoinOrderRequest(GalteVan.Core.Market.Order order)
        {
            var symbol = ResolveProviderSymbol(order.Instrument, GetOrderMarketType(order));
            var request = new GalteVan.Core.DataProviders.Kucoin.Models.Request.CreateOrderRequest
            {
                ClientOid = order.Guid,
                Symbol = symbol,
                Type = GetOrderMarketType(order),
                Side = order.OrderAction == GalteVan.Core.Enums.OrderAction.Buy || order.OrderAction == GalteVan.Core.Enums.OrderAction.BuyToCover ? GalteVan.Core.DataProviders.Kucoin.Enums.KucoinOrderSide.Buy : GalteVan.Core.DataProviders.Kucoin.Enums.KucoinOrderSide.Sell,
                OrderType = ToKucoinOrderType(order.OrderType),
                Size = order.Quantity,
                QuantityIncrement = ResolveKucoinQuantityIncrement(order.Instrument),
                Remark = SanitizeRemark(order.Name)
            };

            // Futures-only fields. reduceOnly comes from the action, and positionSide is sent only
            // when it normalizes to exactly LONG or SHORT.
            if (request.Type == GalteVan.Core.DataProviders.Kucoin.Enums.KucoinMarketType.Futures)
            {
                request.Leverage = System.Math.Max(1, order.Leverage);
                request.MarginMode = NormalizeMarginMode(order.MarginMode);
                request.ReduceOnly = IsReduceOnlyAction(order.OrderAction);
                var providerPositionSide = NormalizeProviderPositionSide(order.ProviderPositionSide);
                if (providerPositionSide == "LONG" || providerPositionSide == "SHORT") request.PositionSide = providerPositionSide;
            }

            // Price and time-in-force are set only for limit types, so market and stop-market
            // requests leave them unset.
            if (order.OrderType == GalteVan.Core.Enums.OrderType.Limit || order.OrderType == GalteVan.Core.Enums.OrderType.StopLimit)
            {
                request.Price = order.LimitPrice;
                request.TimeInForce = NativeTimeInForceToKucoin(order.TimeInForce);
            }
            // ConfigureStopOrder runs last, so it receives the request with every field above
            // already filled.
            ConfigureStopOrder(request, order);
            return request;
        }
    }
}
