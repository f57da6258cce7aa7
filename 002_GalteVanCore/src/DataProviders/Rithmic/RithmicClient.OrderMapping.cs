/*
 * Converts order and fill reports from the com.omnesys.rapi library into the platform's Order
 * objects, and holds the small converters the rest of RithmicClient uses. A report is first
 * matched to a known order by its order number. Only when the report has no original order number
 * is its tag also tried. Otherwise a new or cloned order is built, and only RememberOrder adds it
 * to the shared index under _stateLock. Identity, the common price, quantity and state fields, and
 * then bracket linkage are applied in that order, so a comment written by linkage replaces the one
 * set by identity. The other helpers map side, type, state and timestamps, read optional library
 * values, build keys, and set process environment variables for the engine.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient
        , IMarketDepthProvider
        , IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Builds or refreshes an order from a fill report. The returned order is not indexed here,
        /// so callers that need later reports to find it must pass it to RememberOrder.
        /// </summary>
        private Order CreateOrUpdateOrderFromFillReport(com.omnesys.rapi.OrderFillReport report)
        {
            // The tag is used only when the report has no original order number. With one, both
            // the tag and the report's Context are ignored, so the order is matched by its own
            // order number alone or built new.
            string tagFallback = string.IsNullOrWhiteSpace(report?.OriginalOrderNum) ? report?.Tag : null;
            var order = GetOrCreateOrder(report?.OrderNum, tagFallback, string.IsNullOrWhiteSpace(report?.OriginalOrderNum) ? report?.Context as Order : null, string.IsNullOrWhiteSpace(report?.OriginalOrderNum));
            // A null account or account id keeps the account id already on the order.
            order.ExternalAccountId = ResolveAccountId(report?.Account) ?? order.ExternalAccountId;
            ApplyOrderIdentity(order, report?.Exchange, report?.Symbol, report?.OrderNum, tagFallback, report?.CurrentSequenceNumber, report?.InitialSequenceNumber, report?.ExchOrdId);
            // Status is the literal "FILLED", so the mapped state comes from the quantities, and
            // it is replaced a few lines below anyway. The requested quantity is filled plus
            // unfilled: 2 filled and 3 unfilled gives 5.
            ApplyOrderCommon(
                order,
                report?.BuySellType,
                report?.OrderType,
                report?.PriceToFill ?? 0,
                report?.TriggerPrice ?? 0,
                report?.AvgFillPrice ?? 0,
                report?.TotalFilled ?? 0,
                (report?.TotalFilled ?? 0) + (report?.TotalUnfilled ?? 0),
                "FILLED",
                null,
                report?.Ssboe ?? 0,
                report?.Usecs ?? 0);
            // Linkage runs after identity, so a bracket comment it writes replaces the exchange
            // order id comment.
            ApplyOrderLinkage(order, report?.OriginalOrderNum, report?.LinkedOrderNums);
            order.PositionDisposition = report?.PositionDisposition ?? order.PositionDisposition;
            // ApplyOrderCommon only takes the average fill price, so when the report has none, the
            // per-fill price is used instead.
            if ((report?.AvgFillPrice ?? 0) <= 0 && (report?.FillPrice ?? 0) > 0)
                order.FillPrice = report.FillPrice;
            // Unlike ApplyOrderCommon, this stamps the fill date even when TotalFilled is zero; a
            // zero Ssboe yields the current time.
            order.OrderFillDate = ConvertTimestamp(report?.Ssboe ?? 0, report?.Usecs ?? 0);
            // FILL reports may be partial fills on a resting protective order.
            order.OrderState = ((report?.TotalUnfilled ?? 0) > 0)
                ? OrderState.PartFilled
                : OrderState.Filled;
            // Logging comes last and drops the submit snapshot for this tag once nothing remains
            // unfilled.
            LogOrderFillDiagnostics(report);
            return order;
        }

        /// <summary>
        /// Follows the same pipeline as the fill path, but the state comes from the report's
        /// ReportType unless explicitState is given. Fill price and fill date are only what
        /// ApplyOrderCommon sets.
        /// </summary>
        private Order CreateOrUpdateOrderFromOrderReport(com.omnesys.rapi.OrderReport report, OrderState? explicitState = null)
        {
            string tagFallback = string.IsNullOrWhiteSpace(report?.OriginalOrderNum) ? report?.Tag : null;
            var order = GetOrCreateOrder(report?.OrderNum, tagFallback, string.IsNullOrWhiteSpace(report?.OriginalOrderNum) ? report?.Context as Order : null, string.IsNullOrWhiteSpace(report?.OriginalOrderNum));
            order.ExternalAccountId = ResolveAccountId(report?.Account) ?? order.ExternalAccountId;
            ApplyOrderIdentity(order, report?.Exchange, report?.Symbol, report?.OrderNum, tagFallback, report?.CurrentSequenceNumber, report?.InitialSequenceNumber, report?.ExchOrdId);
            ApplyOrderCommon(
                order,
                report?.BuySellType,
                report?.OrderType,
                report?.PriceToFill ?? 0,
                report?.TriggerPrice ?? 0,
                report?.AvgFillPrice ?? 0,
                report?.TotalFilled ?? 0,
                (report?.TotalFilled ?? 0) + (report?.TotalUnfilled ?? 0),
                report?.ReportType,
                null,
                report?.Ssboe ?? 0,
                report?.Usecs ?? 0);
            ApplyOrderLinkage(order, report?.OriginalOrderNum, report?.LinkedOrderNums);
            order.PositionDisposition = report?.PositionDisposition ?? order.PositionDisposition;
            // An explicit state from the caller wins over whatever MapOrderState derived from
            // ReportType.
            if (explicitState.HasValue)
                order.OrderState = explicitState.Value;
            return order;
        }

        /// <summary>
        /// Looks up an existing order under _stateLock, trying the order number before the tag. A
        /// hit returns the stored instance itself, which callers then mutate; a miss returns a new
        /// order that is not indexed.
        /// </summary>
        private Order GetOrCreateOrder(string orderNum, string tag, Order seedOrder, bool allowTagLookup)
        {
            lock (_stateLock)
            {
                // Without tag lookup only the order number is tried. Blank keys are skipped and
                // the others trimmed.
                foreach (var orderKey in allowTagLookup
                    ? EnumerateOrderLookupKeys(orderNum, tag)
                    : EnumerateOrderLookupKeys(orderNum))
                {
                    if (_ordersByOrderNum.TryGetValue(orderKey, out var matchedOrder))
                        return matchedOrder;
                }

                // Starts from a clone of the report's Context order when one was allowed through,
                // otherwise from an empty Order.
                var order = seedOrder != null ? (Order)seedOrder.Clone() : new Order();
                // An existing Guid is kept; otherwise the tag is used, or a new 32-character hex
                // GUID ("N" format).
                if (string.IsNullOrWhiteSpace(order.Guid))
                    order.Guid = !string.IsNullOrWhiteSpace(tag) ? tag : Guid.NewGuid().ToString("N");
                return order;
            }
        }

        /// <summary>
        /// Skips null, empty and whitespace-only keys and trims the rest. Argument order is kept,
        /// which sets lookup priority: (" 123 ", null) yields only "123".
        /// </summary>
        private static IEnumerable<string> EnumerateOrderLookupKeys(params string[] keys)
        {
            foreach (var key in keys)
            {
                if (!string.IsNullOrWhiteSpace(key))
                    yield return key.Trim();
            }
        }

        /// <summary>
        /// Indexes the order under each identifier it carries so reports keyed by any of them find
        /// it. An existing entry under the same key is replaced, and a null order adds nothing.
        /// </summary>
        private void RememberOrder(Order order)
        {
            lock (_stateLock)
            {
                foreach (var key in EnumerateOrderLookupKeys(order?.Sid, order?.RealGuid, order?.Guid))
                    _ordersByOrderNum[key] = order;

                // RealId is also indexed as its decimal string, so 42 becomes "42". Zero or
                // negative ids are skipped.
                if (order?.RealId > 0)
                    _ordersByOrderNum[order.RealId.ToString()] = order;
            }
        }

        /// <summary>
        /// Overwrites the instrument, Sid and RealGuid on every report, but keeps an existing Guid
        /// and Name.
        /// </summary>
        private void ApplyOrderIdentity(Order order, string exchange, string symbol, string orderNum, string tag, string currentSequenceNumber, string initialSequenceNumber, string exchOrdId)
        {
            order.Instrument = ResolveInstrument(exchange, symbol);
            order.Sid = orderNum;
            order.RealGuid = orderNum;
            // The Guid is set once: the existing value, else the tag, else the order number, else
            // a new GUID.
            order.Guid = !string.IsNullOrWhiteSpace(order.Guid) ? order.Guid : (tag ?? orderNum ?? Guid.NewGuid().ToString("N"));
            order.Name = string.IsNullOrWhiteSpace(order.Name) ? "Rithmic Order" : order.Name;
            // The exchange order id goes into Comment unless the comment starts with "Parent ", so
            // such a bracket comment survives later reports.
            if (!IsHyperionParentBracketComment(order.Comment) && !string.IsNullOrWhiteSpace(exchOrdId))
                order.Comment = exchOrdId;

            // The current sequence number wins. The initial one is used only if the current does
            // not parse, and RealId is left unchanged when neither parses.
            if (long.TryParse(currentSequenceNumber, out var currentId))
                order.RealId = currentId;
            else if (!string.IsNullOrWhiteSpace(initialSequenceNumber) && long.TryParse(initialSequenceNumber, out currentId))
                order.RealId = currentId;
        }

        /// <summary>
        /// True only for a non-blank comment that begins with "Parent " in any letter case,
        /// trailing space included.
        /// </summary>
        private static bool IsHyperionParentBracketComment(string comment)
        {
            return !string.IsNullOrWhiteSpace(comment) &&
                comment.StartsWith("Parent ", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sets the group id that ties an order to its linked orders. For children of a parent
        /// recorded in _knownBracketParentOrderNums, it also sets a bracket comment.
        /// </summary>
        private void ApplyOrderLinkage(Order order, string originalOrderNumber, string linkedOrderNumbers)
        {
            if (order == null)
                return;

            var normalizedOriginalOrderNumber = originalOrderNumber?.Trim();
            var knownBracketParent = false;
            if (!string.IsNullOrWhiteSpace(normalizedOriginalOrderNumber))
            {
                // The parent set is shared state, so the membership check takes _stateLock.
                lock (_stateLock)
                    knownBracketParent = _knownBracketParentOrderNums.Contains(normalizedOriginalOrderNumber);
            }

            var linkageId = RithmicOrderLinkage.BuildGroupId(
                order.Sid,
                normalizedOriginalOrderNumber,
                linkedOrderNumbers,
                knownBracketParent);
            // An empty group id leaves any earlier Oco and ProtectiveOrderGroupId in place rather
            // than clearing them.
            if (!string.IsNullOrWhiteSpace(linkageId))
            {
                order.Oco = linkageId;
                order.ProtectiveOrderGroupId = linkageId;
            }

            if (!knownBracketParent)
                return;

            // Runs only for known bracket parents; an empty result keeps the current comment.
            var comment = RithmicOrderLinkage.BuildNativeBracketComment(normalizedOriginalOrderNumber);
            if (!string.IsNullOrWhiteSpace(comment))
                order.Comment = comment;
        }

        /// <summary>
        /// Copies the fields shared by order and fill reports. Zero or missing prices, quantities
        /// and dates mostly keep what the order already had, so a sparse report does not erase
        /// earlier data.
        /// </summary>
        private void ApplyOrderCommon(
            Order order,
            string buySellType,
            string orderType,
            double priceToFill,
            double triggerPrice,
            double avgFillPrice,
            double totalFilled,
            double requestedQuantity,
            string status,
            string completionReason,
            int ssboe,
            int usecs,
            bool assumeWorkingWhenStateMissing = true)
        {
            order.OrderAction = ToNativeOrderAction(buySellType);
            var nativeOrderType = ToNativeOrderType(orderType, priceToFill, triggerPrice);
            // A report with no type information keeps a known type. The price-based fallback in
            // ToNativeOrderType can still supply one.
            if (nativeOrderType != OrderType.Unknown || order.OrderType == OrderType.Unknown)
                order.OrderType = nativeOrderType;
            // Market orders take the prices even when zero, so a limit or stop price left from an
            // earlier type is reset.
            if (priceToFill > 0 || order.OrderType == OrderType.Market)
                order.LimitPrice = priceToFill;
            if (triggerPrice > 0 || order.OrderType == OrderType.Market)
                order.StopPrice = triggerPrice;
            // The average fill price replaces the stored one only when positive.
            order.FillPrice = avgFillPrice > 0 ? avgFillPrice : order.FillPrice;
            order.Quantity = Math.Abs(requestedQuantity) > 0 ? Math.Abs(requestedQuantity) : order.Quantity;
            // Filled quantity never goes down, so an older report arriving late cannot shrink it.
            order.FilledQuantity = Math.Max(order.FilledQuantity, Math.Max(0, totalFilled));
            // Requested 5 and filled 2 gives 3. With no requested quantity, the stored Quantity is
            // used instead.
            order.RemainingQuantity = requestedQuantity > 0 ? Math.Max(0, Math.Abs(requestedQuantity) - order.FilledQuantity) : Math.Max(0, order.Quantity - order.FilledQuantity);
            // The init date is set only the first time.
            order.OrderInitDate = order.OrderInitDate == default ? ConvertTimestamp(ssboe, usecs) : order.OrderInitDate;
            if (totalFilled > 0)
                order.OrderFillDate = ConvertTimestamp(ssboe, usecs);
            // State is always remapped here; callers that know better override it afterwards.
            order.OrderState = MapOrderState(status, totalFilled, requestedQuantity, completionReason, assumeWorkingWhenStateMissing);
            order.OrderEnvironment = OrderEnvironment.Realtime;
        }

        /// <summary>
        /// Writes a debug log comparing a fill with the market snapshot taken at submit time,
        /// matched by tag. Nothing is logged without a tag or a snapshot.
        /// </summary>
        private void LogOrderFillDiagnostics(com.omnesys.rapi.OrderFillReport report)
        {
            if (report == null || string.IsNullOrWhiteSpace(report.Tag))
                return;

            if (!_orderSubmitSnapshotsByTag.TryGetValue(report.Tag, out var snapshot))
                return;

            // The average fill price is preferred; the per-fill price covers reports without one.
            var fillPrice = report.AvgFillPrice > 0 ? report.AvgFillPrice : report.FillPrice;
            // Buys compare to the ask and every other side to the bid. A buy submitted with the
            // ask at 100.25 and filled at 100.50 gives deltaFromSubmitTop 0.25.
            var submitTop = IsBuySide(snapshot.Side) ? snapshot.BestAsk : snapshot.BestBid;
            // If either price is missing, the delta is 0.
            var slippageFromSubmitTop = fillPrice > 0 && submitTop > 0 ? fillPrice - submitTop : 0d;
            var elapsedMs = Math.Max(0, (DateTime.UtcNow - snapshot.SubmittedUtc).TotalMilliseconds);

            LogController.PrintDebug(
                $"[RITHMIC-ORDER] Fill {snapshot.OrderType} {snapshot.Side} {snapshot.Exchange}:{snapshot.Symbol}; " +
                $"avgFill={FormatDiagnosticPrice(report.AvgFillPrice)} reportFill={FormatDiagnosticPrice(report.FillPrice)} " +
                $"submitLast={FormatDiagnosticPrice(snapshot.LastTrade)} submitBid={FormatDiagnosticPrice(snapshot.BestBid)} " +
                $"submitAsk={FormatDiagnosticPrice(snapshot.BestAsk)} deltaFromSubmitTop={FormatDiagnosticNumber(slippageFromSubmitTop)} " +
                $"elapsedMs={elapsedMs:0} tag={report.Tag} orderNum={report.OrderNum}.");

            // Once nothing is unfilled the snapshot is removed, so later reports for the tag log
            // nothing.
            if (report.TotalUnfilled <= 0)
                _orderSubmitSnapshotsByTag.TryRemove(report.Tag, out _);
        }

        /// <summary>
        /// Finds a loaded session instrument for this connection whose DpId, LocalSymbol or Symbol
        /// equals the symbol, ignoring case. When an exchange is given, it must match too.
        /// </summary>
        private GalteVan.Model.Model.Instrument ResolveInstrument(string exchange, string symbol)
        {
            try
            {
                var loadedInstrument = Session.Instance?.Instruments?.Values.FirstOrDefault(x =>
                    x.ConnectionId == _configuration.ConnectionId &&
                    (string.Equals(x.DpId, symbol, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(x.LocalSymbol, symbol, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(x.Symbol, symbol, StringComparison.OrdinalIgnoreCase)) &&
                    (string.IsNullOrWhiteSpace(exchange) || string.Equals(x.Exchanges, exchange, StringComparison.OrdinalIgnoreCase)));
                if (loadedInstrument != null)
                    return loadedInstrument;
            }
            catch
            {
            }

            // Any failure during the search is swallowed and falls through here. The result is a
            // new instrument built from the raw symbol with multiplier 1, not added to the session
            // here.
            return new GalteVan.Model.Model.Instrument
            {
                Symbol = symbol,
                LocalSymbol = symbol,
                DpId = symbol,
                Description = symbol,
                Exchanges = exchange,
                ConnectionId = _configuration.ConnectionId,
                Currency = "USD",
                Type = "Future",
                Multiplier = 1
            };
        }

        /// <summary>
        /// Unknown or null side strings map to Buy.
        /// </summary>
        private static OrderAction ToNativeOrderAction(string buySellType)
        {
            if (string.Equals(buySellType, com.omnesys.rapi.Constants.BUY_SELL_TYPE_BUY, StringComparison.OrdinalIgnoreCase))
                return OrderAction.Buy;
            if (string.Equals(buySellType, com.omnesys.rapi.Constants.BUY_SELL_TYPE_SELL, StringComparison.OrdinalIgnoreCase))
                return OrderAction.Sell;
            if (string.Equals(buySellType, com.omnesys.rapi.Constants.BUY_SELL_TYPE_SELL_SHORT, StringComparison.OrdinalIgnoreCase))
                return OrderAction.SellShort;
            return OrderAction.Buy;
        }

        /// <summary>
        /// Only the buy code returns true; short-sell, unknown and null sides return false.
        /// </summary>
        private static bool IsBuySide(string buySellType)
        {
            return string.Equals(buySellType, com.omnesys.rapi.Constants.BUY_SELL_TYPE_BUY, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-positive, NaN and infinite prices print as "--". Others print with up to eight
        /// decimals in invariant culture, so 0.25 prints "0.25".
        /// </summary>
        private static string FormatDiagnosticPrice(double value)
        {
            return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value)
                ? value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)
                : "--";
        }

        /// <summary>
        /// Unlike prices, zero and negative values print as numbers, which the signed delta needs.
        /// </summary>
        private static string FormatDiagnosticNumber(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value)
                ? "--"
                : value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The reverse of ToNativeOrderAction, used for submission. BuyToCover, unknown actions and
        /// a null order all go out as buy.
        /// </summary>
        private static string ToRithmicBuySellType(Order order)
        {
            switch (order?.OrderAction ?? OrderAction.Buy)
            {
                case OrderAction.SellShort:
                    // A short sell becomes a plain sell when FuturesContractSpecs can resolve the
                    // instrument; the short-sell code is sent only otherwise.
                    return FuturesContractSpecs.TryResolve(order?.Instrument, out _)
                        ? com.omnesys.rapi.Constants.BUY_SELL_TYPE_SELL
                        : com.omnesys.rapi.Constants.BUY_SELL_TYPE_SELL_SHORT;
                case OrderAction.Buy:
                case OrderAction.BuyToCover:
                    return com.omnesys.rapi.Constants.BUY_SELL_TYPE_BUY;
                case OrderAction.Sell:
                    return com.omnesys.rapi.Constants.BUY_SELL_TYPE_SELL;
                default:
                    return com.omnesys.rapi.Constants.BUY_SELL_TYPE_BUY;
            }
        }

        /// <summary>
        /// Name-only mapping: with zero prices, the price fallback below returns Unknown for
        /// unrecognised types.
        /// </summary>
        private static OrderType ToNativeOrderType(string orderType)
        {
            return ToNativeOrderType(orderType, 0, 0);
        }

        private static OrderType ToNativeOrderType(string orderType, double priceToFill, double triggerPrice)
        {
            if (string.Equals(orderType, com.omnesys.rapi.Constants.ORDER_TYPE_MARKET, StringComparison.OrdinalIgnoreCase))
                return OrderType.Market;
            if (string.Equals(orderType, com.omnesys.rapi.Constants.ORDER_TYPE_LIMIT, StringComparison.OrdinalIgnoreCase))
                return OrderType.Limit;
            if (string.Equals(orderType, com.omnesys.rapi.Constants.ORDER_TYPE_STOP_LIMIT, StringComparison.OrdinalIgnoreCase))
                return OrderType.StopLimit;
            if (string.Equals(orderType, com.omnesys.rapi.Constants.ORDER_TYPE_STOP_MARKET, StringComparison.OrdinalIgnoreCase))
                return OrderType.StopMarket;
            // Both touched variants collapse to MIT.
            if (string.Equals(orderType, com.omnesys.rapi.Constants.ORDER_TYPE_MKT_IF_TOUCHED, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(orderType, com.omnesys.rapi.Constants.ORDER_TYPE_LMT_IF_TOUCHED, StringComparison.OrdinalIgnoreCase))
                return OrderType.MIT;
            // For unrecognised type strings the prices decide. Trigger 10 with price 9 gives
            // StopLimit, a trigger alone gives StopMarket, and a price alone gives Limit.
            if (triggerPrice > 0 && priceToFill > 0)
                return OrderType.StopLimit;
            if (triggerPrice > 0)
                return OrderType.StopMarket;
            if (priceToFill > 0)
                return OrderType.Limit;
            return OrderType.Unknown;
        }

        /// <summary>
        /// A completion reason, when present, decides first, then the status text, then the
        /// quantities. Matching is by substring on upper-cased text, so the order of the checks
        /// matters.
        /// </summary>
        private static OrderState MapOrderState(string status, double filled = 0, double requestedQuantity = 0, string completionReason = null, bool assumeWorkingWhenStateMissing = true)
        {
            if (!string.IsNullOrWhiteSpace(completionReason))
            {
                var reason = completionReason.Trim().ToUpperInvariant();
                if (reason.Contains("REJECT"))
                    return OrderState.Rejected;
                if (reason.Contains("EXPIRE"))
                    return OrderState.Expired;
                if (reason.Contains("CANCEL") || reason.Contains("CXL"))
                    return OrderState.Cancelled;
                // A reason naming no known outcome counts as Filled if anything filled, else
                // Cancelled.
                if (reason.Contains("FILL") || filled > 0)
                    return OrderState.Filled;
                return OrderState.Cancelled;
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                var normalized = status.Trim().ToUpperInvariant();
                // Cancel is tested before fill and pend, so "PENDING CANCEL", or a status
                // mentioning both cancel and fill, maps to Cancelled.
                if (normalized.Contains("CANCEL"))
                    return OrderState.Cancelled;
                if (normalized.Contains("REJECT"))
                    return OrderState.Rejected;
                if (normalized.Contains("EXPIRE"))
                    return OrderState.Expired;
                if (normalized.Contains("FILL"))
                {
                    // FILL with a known partial quantity, such as 2 of 5, is PartFilled. Otherwise
                    // it is Filled, including when the quantities are zero.
                    if (!(requestedQuantity > 0 && filled > 0 && filled < requestedQuantity))
                        return OrderState.Filled;
                    return OrderState.PartFilled;
                }
                // NEW and ACK count as Working and PEND as Accepted. PEND is tested later, so text
                // holding both lands on Working.
                if (normalized.Contains("WORK") || normalized.Contains("OPEN") || normalized.Contains("ACK") || normalized.Contains("NEW"))
                    return OrderState.Working;
                if (normalized.Contains("PEND"))
                    return OrderState.Accepted;
            }

            // Statuses that match nothing, or are blank, fall to the quantity rules: 2 of 5 is
            // PartFilled and 5 of 5 is Filled.
            if (requestedQuantity > 0 && filled > 0 && filled < requestedQuantity)
                return OrderState.PartFilled;

            if (requestedQuantity > 0 && filled >= requestedQuantity)
                return OrderState.Filled;

            // With no evidence at all, the flag decides between Working and Unknown.
            return assumeWorkingWhenStateMissing ? OrderState.Working : OrderState.Unknown;
        }

        /// <summary>
        /// PartFilled counts as working here, and none of these states is final under
        /// IsFinalOrderState.
        /// </summary>
        private static bool IsWorkingOrderState(OrderState state)
        {
            return state is OrderState.Accepted
                or OrderState.AcceptedByRisk
                or OrderState.Initialized
                or OrderState.PartFilled
                or OrderState.Submitted
                or OrderState.TriggerPending
                or OrderState.Working;
        }

        /// <summary>
        /// Any other state, Unknown included, is treated as not final.
        /// </summary>
        private static bool IsFinalOrderState(OrderState state)
        {
            return state == OrderState.Cancelled ||
                   state == OrderState.Filled ||
                   state == OrderState.Rejected ||
                   state == OrderState.Expired;
        }

        /// <summary>
        /// Ssboe is whole seconds since the Unix epoch and usecs the microseconds added to them, so
        /// 100 and 250000 give 100.25 s after the epoch. A non-positive ssboe yields the current
        /// time.
        /// </summary>
        private static DateTime ConvertTimestamp(int ssboe, int usecs)
        {
            if (ssboe <= 0)
                return ConvertUtcToChartTime(DateTime.UtcNow);

            var dt = DateTime.UnixEpoch.AddSeconds(ssboe).AddMilliseconds(usecs / 1000.0);
            return ConvertUtcToChartTime(dt);
        }

        /// <summary>
        /// A non-UTC input is relabelled as UTC without shifting, so callers must pass a true UTC
        /// value. The target is the zone in SystemOptions, else the machine's local zone.
        /// </summary>
        private static DateTime ConvertUtcToChartTime(DateTime utcTime)
        {
            var normalizedUtc = utcTime.Kind == DateTimeKind.Utc
                ? utcTime
                : DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);
            var targetTimeZone = SystemOptions.Instance?.TimeZone ?? TimeZoneInfo.Local;
            return TimeZoneInfo.ConvertTimeFromUtc(normalizedUtc, targetTimeZone);
        }

        /// <summary>
        /// Cleared and ignored values both come back as null; use the Update variant when the
        /// difference matters.
        /// </summary>
        private static double? ReadIgnorableDouble(com.omnesys.rapi.Ignorable<double> value)
        {
            var update = ReadIgnorableDoubleUpdate(value);
            return update.Use ? update.Value : null;
        }

        private static long? ReadIgnorableLong(com.omnesys.rapi.Ignorable<long> value)
        {
            var update = ReadIgnorableLongUpdate(value);
            return update.Use ? update.Value : null;
        }

        private static int? ReadIgnorableInt(com.omnesys.rapi.Ignorable<int> value)
        {
            var update = ReadIgnorableIntUpdate(value);
            return update.Use ? update.Value : null;
        }

        /// <summary>
        /// Clear is checked before Use and Ignore, so a value flagged both cleared and ignored
        /// reads as cleared.
        /// </summary>
        private static RithmicValueUpdate<double> ReadIgnorableDoubleUpdate(com.omnesys.rapi.Ignorable<double> value)
        {
            if (value.Clear)
                return RithmicValueUpdate<double>.Cleared();
            if (!value.Use || value.Ignore)
                return RithmicValueUpdate<double>.Ignored();
            return RithmicValueUpdate<double>.Used(value.Value);
        }

        private static RithmicValueUpdate<long> ReadIgnorableLongUpdate(com.omnesys.rapi.Ignorable<long> value)
        {
            if (value.Clear)
                return RithmicValueUpdate<long>.Cleared();
            if (!value.Use || value.Ignore)
                return RithmicValueUpdate<long>.Ignored();
            return RithmicValueUpdate<long>.Used(value.Value);
        }

        private static RithmicValueUpdate<int> ReadIgnorableIntUpdate(com.omnesys.rapi.Ignorable<int> value)
        {
            if (value.Clear)
                return RithmicValueUpdate<int>.Cleared();
            if (!value.Use || value.Ignore)
                return RithmicValueUpdate<int>.Ignored();
            return RithmicValueUpdate<int>.Used(value.Value);
        }

        /// <summary>
        /// An ignored update skips the callback, a cleared one passes null, and a used one passes
        /// its value.
        /// </summary>
        private static void ApplyRithmicDoubleUpdate(RithmicValueUpdate<double> update, Action<double?> apply)
        {
            if (apply == null || update.Ignore)
                return;

            apply(update.Clear ? null : update.Value);
        }

        /// <summary>
        /// Returns null for a null account or id. A whitespace-only id becomes an empty string
        /// rather than null.
        /// </summary>
        private static string ResolveAccountId(com.omnesys.rapi.AccountInfo account)
        {
            return account?.AccountId?.Trim();
        }

        /// <summary>
        /// Joins FcmId, IbId and AccountId with "|", leaving blanks for missing parts, as in
        /// "F||A". A null account gives "unknown".
        /// </summary>
        private static string BuildAccountContext(com.omnesys.rapi.AccountInfo account)
        {
            if (account == null)
                return "unknown";

            return string.Join("|",
                account.FcmId?.Trim() ?? string.Empty,
                account.IbId?.Trim() ?? string.Empty,
                account.AccountId?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// A plain colon join with no escaping, as in "acct:ex:sym"; null parts become empty.
        /// </summary>
        private static string BuildPositionKey(string accountId, string exchange, string symbol)
        {
            return $"{accountId}:{exchange}:{symbol}";
        }

        /// <summary>
        /// Returns the callbacks' own list when present, or a new empty list when the callbacks or
        /// the list are null.
        /// </summary>
        public List<com.omnesys.rapi.RefDataInfo> GetInstrumentRefData()
        {
            return _callbacks?.InstrumentRefData ?? new List<com.omnesys.rapi.RefDataInfo>();
        }

        /// <summary>
        /// Writes process-scoped environment variables from the engine parameters and
        /// configuration, then logs the effective values. Setting a variable to null removes it
        /// from this process, which is how the build-tool and bitness variables are cleared.
        /// </summary>
        private void PrepareEngineEnvironment(com.omnesys.rapi.REngineParams engineParams, bool plugInMode)
        {
            SetProcessEnvironmentVariable("MML_DMN_SRVR_ADDR", engineParams.DmnSrvrAddr);
            SetProcessEnvironmentVariable("MML_DOMAIN_NAME", engineParams.DomainName);
            SetProcessEnvironmentVariable("MML_LIC_SRVR_ADDR", engineParams.LicSrvrAddr);
            SetProcessEnvironmentVariable("MML_LOC_BROK_ADDR", engineParams.LocBrokAddr);
            SetProcessEnvironmentVariable("MML_LOGGER_ADDR", engineParams.LoggerAddr);
            SetProcessEnvironmentVariable("MML_LOG_TYPE", "log_net");
            SetProcessEnvironmentVariable("USER", _configuration.UserName);
            // The encoding variables follow plugInMode: set in plug-in mode, removed otherwise.
            ConfigureProcessRapiEncodingEnvironment(plugInMode);
            SetProcessEnvironmentVariable("__DOTNET_PREFERRED_BITNESS", null);
            SetProcessEnvironmentVariable("__DOTNET_ADD_32BIT", null);
            SetProcessEnvironmentVariable("VSCMD_ARG_TGT_ARCH", null);
            SetProcessEnvironmentVariable("VSCMD_ARG_HOST_ARCH", null);
            SetProcessEnvironmentVariable("LIB", null);
            SetProcessEnvironmentVariable("LIBPATH", null);
            SetProcessEnvironmentVariable("INCLUDE", null);

            // The SSL auth file variable is written only when a path is found; otherwise any
            // existing value stays.
            var sslAuthFilePath = ResolveRithmicSslAuthFilePath(out var sslAuthFileSource);
            if (!string.IsNullOrWhiteSpace(sslAuthFilePath))
                SetProcessEnvironmentVariable("MML_SSL_CLNT_AUTH_FILE", sslAuthFilePath);

            LogController.PrintDebug(
                $"[RITHMIC] Effective bootstrap env prepared for user '{_configuration.UserName}'. " +
                $"Domain={engineParams.DomainName}; " +
                $"DmnSrvrAddr={engineParams.DmnSrvrAddr}; " +
                $"LicSrvrAddr={engineParams.LicSrvrAddr}; " +
                $"LocBrokAddr={engineParams.LocBrokAddr}; " +
                $"LoggerAddr={engineParams.LoggerAddr}; " +
                $"SslAuthFileSource={sslAuthFileSource}; " +
                $"SslAuthFile={(string.IsNullOrWhiteSpace(sslAuthFilePath) ? "<not found>" : sslAuthFilePath)}");
        }

        /// <summary>
        /// Process target only: changes affect this process and the children it starts later, not
        /// user or machine settings.
        /// </summary>
        private static void SetProcessEnvironmentVariable(string name, string value)
        {
            Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.Process);
        }

        /// <summary>
        /// Plug-in mode sets both variables to the same "4" value; otherwise null removes them.
        /// </summary>
        private static void ConfigureProcessRapiEncodingEnvironment(bool plugInMode)
        {
            var encodingValue = plugInMode ? "4" : null;
            SetProcessEnvironmentVariable("RAPI_MD_ENCODING", encodingValue);
            SetProcessEnvironmentVariable("RAPI_IH_ENCODING", encodingValue);
        }

        /// <summary>
        /// Mirrors ConfigureProcessRapiEncodingEnvironment on the engine's default environment; a
        /// null engine does nothing.
        /// </summary>
        private static void ApplyRapiEncodingEnvironment(com.omnesys.rapi.REngine engine, bool plugInMode)
        {
            if (engine == null)
                return;

            foreach (var name in new[] { "RAPI_MD_ENCODING", "RAPI_IH_ENCODING" })
            {
                // Each variable is tried on its own, so one failure does not skip the other.
                // Failures are logged only in plug-in mode and are otherwise silent.
                try
                {
                    if (plugInMode)
                        engine.setEnvironmentVariable(com.omnesys.rapi.Constants.DEFAULT_ENVIRONMENT_KEY, name, "4");
                    else
                        engine.unsetEnvironmentVariable(com.omnesys.rapi.Constants.DEFAULT_ENVIRONMENT_KEY, name);
                }
                catch (Exception ex)
                {
                    if (plugInMode)
                        LogController.PrintDebug($"[RITHMIC] RAPI {name} plug-in override skipped: {ex.Message}");
                }
            }
        }
    }
}
