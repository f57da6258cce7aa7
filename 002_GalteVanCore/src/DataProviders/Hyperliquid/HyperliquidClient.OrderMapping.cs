/*
 * Translates orders between the app's Order model and the Hyperliquid client library, and prepares
 * them for submission. Symbols resolve to Instrument objects through a per-client cache, then the
 * shared session, then a synthetic fallback. Client order ids, order Guids and exchange order ids
 * are cross-linked in `_clientIdByGuid`, `_guidByClientId` and `_clientIdByOrderId`, which
 * `ApplyOrderResult`, `GetClientOrderId`, `GetOrderId` and `ResolveGuid` read and fill. Before an
 * order is sent, its quantity is rounded to the instrument's size precision and checked against a
 * minimum value. Its price is taken from the book for market orders, given slippage room and
 * snapped to the tick grid. Audit helpers write debug lines for submit intent, acceptance and
 * position snapshots, and drop repeated identical position lines per symbol.
 */
using System.Globalization;

using CryptoExchange.Net.Authentication;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using HyperLiquid.Net;
using HyperLiquid.Net.Clients;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;
using OrderType = GalteVan.Core.Enums.OrderType;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.DataProviders.Hyperliquid;

/// <summary>
/// Hyperliquid perpetuals provider.
/// </summary>
public sealed partial class HyperliquidClient
    : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider, IDisposable
{
    /// <summary>
    /// Never returns null. The normalized symbol is looked up in the local cache, then matched
    /// against every session instrument by any of its aliases, and only then built as a synthetic
    /// instrument.
    /// </summary>
    private Instrument ResolveInstrument(string symbol)
    {
        symbol = NormalizeSymbol(symbol);

        if (_instrumentBySymbol.TryGetValue(symbol, out var cached))
        {
            return cached;
        }

        // Any exception raised while searching the session is swallowed, so a failed lookup falls
        // through to the synthetic instrument instead of failing the caller.
        try
        {
            // Instruments on this client's own connection win. Only when none match is the same
            // alias accepted from any other connection.
            var existing = Session.Instance.Instruments.Values.FirstOrDefault(x =>
                x.ConnectionId == ConnectionId &&
                EnumerateInstrumentAliases(x).Contains(symbol, StringComparer.OrdinalIgnoreCase));

            existing ??= Session.Instance.Instruments.Values.FirstOrDefault(x =>
                EnumerateInstrumentAliases(x).Contains(symbol, StringComparer.OrdinalIgnoreCase));

            if (existing != null)
            {
                RememberInstrument(existing);
                return existing;
            }
        }
        catch
        {
        }

        // The synthetic instrument is cached locally but not added to the session, so repeated
        // calls for the same symbol return the same object and Id. For "BTC" it gets Description
        // "BTC-PERP", Currency "USDC" and Type "FUTURE".
        var instrument = new Instrument
        {
            Id = CreateSyntheticInstrumentId(symbol),
            Symbol = symbol,
            Description = symbol + "-PERP",
            Currency = "USDC",
            ConnectionId = ConnectionId,
            Multiplier = 1,
            Type = "FUTURE"
        };

        _instrumentBySymbol[symbol] = instrument;
        return instrument;
    }

    /// <summary>
    /// Lazily yields every non-blank normalized alias: Symbol, LocalSymbol, DpId and the attached
    /// Hyperliquid symbol. A null instrument yields nothing, and duplicates are harmless because
    /// callers only test membership.
    /// </summary>
    private static IEnumerable<string> EnumerateInstrumentAliases(Instrument instrument)
    {
        if (instrument == null)
        {
            yield break;
        }

        foreach (var value in new[]
        {
            instrument.Symbol,
            instrument.LocalSymbol,
            instrument.DpId
        })
        {
            var normalized = NormalizeSymbol(value);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                yield return normalized;
            }
        }

        var hyperSymbol = NormalizeSymbol(ReadHyperliquidInstrument(instrument)?.Symbol);
        if (!string.IsNullOrWhiteSpace(hyperSymbol))
        {
            yield return hyperSymbol;
        }
    }

    /// <summary>
    /// A new Guid is assigned only when the source has none. Clones of tracked orders therefore
    /// keep the Guid that keys `_clientIdByGuid`, and the optional state overrides the cloned one.
    /// </summary>
    private static Order CloneOrder(Order source, OrderState? state = null)
    {
        var clone = (Order)source.Clone();

        if (string.IsNullOrWhiteSpace(clone.Guid))
        {
            clone.Guid = Guid.NewGuid().ToString();
        }

        if (state.HasValue)
        {
            clone.OrderState = state.Value;
        }

        return clone;
    }

    /// <summary>
    /// The client id is written into both Sid and RealGuid because `GetClientOrderId` checks those
    /// fields first. A null result still marks the order Working, after the ids are stamped.
    /// </summary>
    private void ApplyOrderResult(Order order, HyperLiquidOrderResult result, string clientOrderId)
    {
        order.Sid = clientOrderId;
        order.RealGuid = clientOrderId;

        if (result == null)
        {
            order.OrderState = OrderState.Working;
            return;
        }

        // Only positive exchange ids are recorded. This map is what lets `GetOrderId` and
        // `ResolveGuid` work back from an exchange id to the client id and Guid.
        if (result.OrderId > 0)
        {
            order.RealId = result.OrderId;
            _clientIdByOrderId[result.OrderId] = clientOrderId;
        }

        // The fill price is left untouched unless the exchange reports a positive average, so a
        // zero or unparsable value never erases a known price.
        var average = ToDouble(result.AveragePrice, 0);
        if (average > 0)
        {
            order.FillPrice = average;
        }

        var filled = ToDouble(result.FilledQuantity, 0);
        // On a full fill, Quantity is replaced by the exchange's filled size when that size is
        // positive, all of it is filled, and the fill date uses local time.
        if (result.Status == OrderStatus.Filled)
        {
            if (filled > 0)
            {
                order.Quantity = filled;
            }

            order.FilledQuantity = order.Quantity;
            order.RemainingQuantity = 0;
            order.OrderFillDate = DateTime.Now;
        }

        // The state is set last, after the fill fields, so it reflects the exchange status even
        // when the full-fill block did not run.
        order.OrderState = ToNativeOrderState(result.Status);
    }

    /// <summary>
    /// Requested notional prefers the order's own RequestedNotional, while protected notional is
    /// always submitted quantity times the protected price. For example, 0.5 at 60000 with no
    /// RequestedNotional and leverage 10 gives notional 30000 and a margin estimate of 3000.
    /// </summary>
    private void LogHyperliquidOrderSubmitAudit(
        Order order,
        string symbol,
        double orderPrice,
        decimal? triggerPrice,
        decimal normalizedQuantity,
        int appliedLeverage,
        HyperliquidInstrument hyperInstrument,
        bool reduceOnly,
        string clientOrderId)
    {
        if (order == null)
        {
            return;
        }

        var submittedQuantity = (double)normalizedQuantity;
        var requestedNotional = order.RequestedNotional > 0
            ? order.RequestedNotional
            : ResolveAuditNotional(submittedQuantity, orderPrice);
        var protectedNotional = ResolveAuditNotional(submittedQuantity, orderPrice);
        var marginEstimate = appliedLeverage > 0 && requestedNotional > 0
            ? requestedNotional / appliedLeverage
            : 0;

        // A null instrument makes the lifted comparison false, so the leverage cap prints as
        // "unknown" rather than throwing.
        var maxLeverage = hyperInstrument?.MaxLeverage > 0
            ? hyperInstrument.MaxLeverage.ToString(CultureInfo.InvariantCulture) + "x"
            : "unknown";

        LogController.PrintDebug(
            "[HYPERLIQUID-AUDIT] submit intent " +
            $"symbol={symbol} side={order.OrderAction} type={order.OrderType} reduceOnly={reduceOnly} " +
            $"uiQty={FormatAuditValue(order.Quantity)} submitQty={FormatAuditValue(submittedQuantity)} " +
            $"protectedPrice={FormatAuditValue(orderPrice)} trigger={FormatAuditValue(triggerPrice)} " +
            $"requestedNotional={FormatAuditValue(requestedNotional)} protectedNotional={FormatAuditValue(protectedNotional)} " +
            $"leverage={appliedLeverage.ToString(CultureInfo.InvariantCulture)}x maxLeverage={maxLeverage} " +
            $"marginEstimate={FormatAuditValue(marginEstimate)} cloid={ShortAuditId(clientOrderId)}");
    }

    /// <summary>
    /// Uses the exchange's filled quantity and average price when they are positive, and otherwise
    /// the submitted values. For example, 2 submitted at 100 but 1.5 filled at 101 gives an
    /// accepted notional of 151.5, and at leverage 5 a margin estimate of 30.3.
    /// </summary>
    private void LogHyperliquidOrderAcceptedAudit(
        Order order,
        string symbol,
        double orderPrice,
        decimal normalizedQuantity,
        int appliedLeverage,
        bool reduceOnly,
        string clientOrderId,
        HyperLiquidOrderResult result)
    {
        if (order == null)
        {
            return;
        }

        var filledQuantity = result != null ? ToDouble(result.FilledQuantity, 0) : 0;
        var averagePrice = result != null ? ToDouble(result.AveragePrice, 0) : 0;
        var acceptedQuantity = filledQuantity > 0 ? filledQuantity : (double)normalizedQuantity;
        var acceptedPrice = averagePrice > 0 ? averagePrice : orderPrice;
        var acceptedNotional = ResolveAuditNotional(acceptedQuantity, acceptedPrice);
        var marginEstimate = appliedLeverage > 0 && acceptedNotional > 0
            ? acceptedNotional / appliedLeverage
            : 0;

        LogController.PrintDebug(
            "[HYPERLIQUID-AUDIT] provider accepted " +
            $"symbol={symbol} status={result?.Status.ToString() ?? order.OrderState.ToString()} side={order.OrderAction} reduceOnly={reduceOnly} " +
            $"orderId={(result?.OrderId > 0 ? result.OrderId.ToString(CultureInfo.InvariantCulture) : "-")} " +
            $"cloid={ShortAuditId(clientOrderId)} submittedQty={FormatAuditValue((double)normalizedQuantity)} " +
            $"filledQty={FormatAuditValue(filledQuantity)} avgPx={FormatAuditValue(averagePrice)} " +
            $"acceptedNotional={FormatAuditValue(acceptedNotional)} leverage={appliedLeverage.ToString(CultureInfo.InvariantCulture)}x " +
            $"marginEstimate={FormatAuditValue(marginEstimate)}");
    }

    /// <summary>
    /// Positions with no instrument or a blank symbol are not logged. The message embeds every
    /// audited field, so any change, even in unrealized PnL, produces a new line.
    /// </summary>
    private void LogHyperliquidProviderPositionAudit(Position position)
    {
        if (position?.Instrument == null)
        {
            return;
        }

        var symbol = NormalizeSymbol(position.Instrument.Symbol);
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return;
        }

        var notionalUsed = ResolveAuditNotional(position.Quantity, position.AverageEntryPrice);
        var message =
            $"[HYPERLIQUID-AUDIT] provider position symbol={symbol} side={position.MarketPosition} qty={FormatAuditValue(position.Quantity)} " +
            $"entry={FormatAuditValue(position.AverageEntryPrice)} notional={FormatAuditValue(notionalUsed)} " +
            $"leverage={position.Leverage.ToString(CultureInfo.InvariantCulture)}x marginUsed={FormatAuditValue(position.ExchangeMarginRequirement)} " +
            $"liquidation={FormatAuditValue(position.LiquidationPrice)} unrealized={FormatAuditValue(position.Unrealized)}";

        LogHyperliquidProviderPositionAuditIfChanged(symbol, message);
    }

    /// <summary>
    /// Uses the same per-symbol key as full position lines, so a move to flat logs once and a later
    /// reopen logs again.
    /// </summary>
    private void LogHyperliquidProviderPositionFlatAudit(string symbol)
    {
        symbol = NormalizeSymbol(symbol);
        if (string.IsNullOrWhiteSpace(symbol))
        {
            return;
        }

        LogHyperliquidProviderPositionAuditIfChanged(
            symbol,
            "[HYPERLIQUID-AUDIT] provider position symbol=" + symbol + " side=Flat qty=0");
    }

    /// <summary>
    /// Keeps the last message per symbol and prints only when the new text differs ordinally. This
    /// is what stops repeated identical snapshots from flooding the debug log.
    /// </summary>
    private void LogHyperliquidProviderPositionAuditIfChanged(string symbol, string message)
    {
        if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        if (_lastProviderPositionAuditBySymbol.TryGetValue(symbol, out var previous) &&
            string.Equals(previous, message, StringComparison.Ordinal))
        {
            return;
        }

        _lastProviderPositionAuditBySymbol[symbol] = message;
        LogController.PrintDebug(message);
    }

    /// <summary>
    /// Returns 0 unless both inputs are positive and finite. For example, quantity 0.5 at price
    /// 60000 gives 30000.
    /// </summary>
    private static double ResolveAuditNotional(double quantity, double price)
    {
        return quantity > 0 && price > 0 && IsFinite(quantity) && IsFinite(price)
            ? Math.Abs(quantity * price)
            : 0;
    }

    /// <summary>
    /// Prints up to eight decimals with invariant culture and no trailing zeros, so 1.50 prints as
    /// "1.5". NaN and infinities print as "null".
    /// </summary>
    private static string FormatAuditValue(double value)
    {
        return !IsFinite(value)
            ? "null"
            : value.ToString("0.########", CultureInfo.InvariantCulture);
    }

    private static string FormatAuditValue(double? value)
    {
        return value.HasValue
            ? FormatAuditValue(value.Value)
            : "null";
    }

    private static string FormatAuditValue(decimal? value)
    {
        return value.HasValue
            ? value.Value.ToString("0.########", CultureInfo.InvariantCulture)
            : "null";
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Trimmed ids of up to 12 characters are kept whole. Longer ids keep their first 4 and last 6
    /// characters, so "0x0123456789abcdef0123456789abcdef" becomes "0x01...abcdef".
    /// </summary>
    private static string ShortAuditId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "-";
        }

        value = value.Trim();
        return value.Length <= 12
            ? value
            : value[..4] + "..." + value[^6..];
    }

    /// <summary>
    /// Copies only populated identifiers, so blank or zero values in the source never overwrite ids
    /// already on the destination.
    /// </summary>
    private static void CopyExchangeOrderIdentifiers(Order source, Order destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(source.Sid))
        {
            destination.Sid = source.Sid;
        }

        if (!string.IsNullOrWhiteSpace(source.RealGuid))
        {
            destination.RealGuid = source.RealGuid;
        }

        if (source.RealId > 0)
        {
            destination.RealId = source.RealId;
        }

        if (source.Id > 0)
        {
            destination.Id = source.Id;
        }
    }

    /// <summary>
    /// Expects a non-null order with a Guid, since the order is written to and its Guid becomes a
    /// dictionary key. A new id is derived from the Guid and stored in both directions so later
    /// lookups in either direction succeed.
    /// </summary>
    private string GetOrCreateClientOrderId(Order order)
    {
        var clientOrderId = GetClientOrderId(order);
        if (!string.IsNullOrWhiteSpace(clientOrderId))
        {
            return clientOrderId;
        }

        var generated = ToClientOrderId(order.Guid);
        order.Sid = generated;
        order.RealGuid = generated;
        _clientIdByGuid[order.Guid] = generated;
        _guidByClientId[generated] = order.Guid;
        return generated;
    }

    /// <summary>
    /// Checks RealGuid, then Sid, then the Guid map. As a last resort it regenerates the id from
    /// the Guid and accepts it only if an order is already tracked under that id, backfilling the
    /// maps and the order's fields. Returns null for a null order or when nothing matches.
    /// </summary>
    private string GetClientOrderId(Order order)
    {
        if (!string.IsNullOrWhiteSpace(order?.RealGuid))
        {
            return order.RealGuid;
        }

        if (!string.IsNullOrWhiteSpace(order?.Sid))
        {
            return order.Sid;
        }

        if (order?.Guid != null && _clientIdByGuid.TryGetValue(order.Guid, out var mapped))
        {
            return mapped;
        }

        if (order?.Guid != null)
        {
            var generated = ToClientOrderId(order.Guid);
            if (_ordersByClientId.ContainsKey(generated))
            {
                _clientIdByGuid[order.Guid] = generated;
                _guidByClientId[generated] = order.Guid;
                order.Sid = generated;
                order.RealGuid = generated;
                return generated;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers RealId, then Id. After that it scans `_clientIdByOrderId` by value, a linear search,
    /// for the order's client id. Returns null when none of these yields an id.
    /// </summary>
    private long? GetOrderId(Order order)
    {
        if (order?.RealId > 0)
        {
            return order.RealId;
        }

        if (order?.Id > 0)
        {
            return order.Id;
        }

        var clientOrderId = GetClientOrderId(order);

        return !string.IsNullOrWhiteSpace(clientOrderId) &&
               _clientIdByOrderId.Any(x => x.Value == clientOrderId)
            ? _clientIdByOrderId.First(x => x.Value == clientOrderId).Key
            : null;
    }

    /// <summary>
    /// Tries the client id directly. Otherwise it follows exchange id to client id to Guid, and
    /// returns null if either link is missing.
    /// </summary>
    private string ResolveGuid(string clientOrderId, long? exchangeOrderId)
    {
        if (!string.IsNullOrWhiteSpace(clientOrderId) && _guidByClientId.TryGetValue(clientOrderId, out var guid))
        {
            return guid;
        }

        if (exchangeOrderId.HasValue &&
            _clientIdByOrderId.TryGetValue(exchangeOrderId.Value, out var mappedClientOrderId) &&
            _guidByClientId.TryGetValue(mappedClientOrderId, out guid))
        {
            return guid;
        }

        return null;
    }

    /// <summary>
    /// Buy and BuyToCover map to buy; every other action, including SellShort, maps to sell.
    /// </summary>
    private static OrderSide ToHyperOrderSide(OrderAction action)
    {
        return action is OrderAction.Buy or OrderAction.BuyToCover
            ? OrderSide.Buy
            : OrderSide.Sell;
    }

    /// <summary>
    /// Sell and BuyToCover are the position-closing actions. Buy and SellShort open or add to a
    /// position and are never reduce-only.
    /// </summary>
    private static bool IsReduceOnlyAction(OrderAction action)
    {
        return action == OrderAction.Sell || action == OrderAction.BuyToCover;
    }

    /// <summary>
    /// Matches only when the text contains "reduce only" together with one of the three follow-up
    /// phrases, all case-insensitive. A null message matches nothing useful.
    /// </summary>
    private static bool IsReduceOnlyPositionMismatch(string providerMessage)
    {
        return ContainsIgnoreCase(providerMessage, "reduce only") &&
               (ContainsIgnoreCase(providerMessage, "increase position") ||
                ContainsIgnoreCase(providerMessage, "reduceOnlyRejected") ||
                ContainsIgnoreCase(providerMessage, "does not reduce"));
    }

    private static OrderAction ToNativeOrderAction(string side)
    {
        return ToNativeOrderAction(side, false, null);
    }

    /// <summary>
    /// The direction text wins when present. "Close Short" and "Close Long" are tested before plain
    /// "Short" and "Long" because they contain those words. Failing that, the side counts as buy
    /// for "B", "Buy", "Long" or any text containing "Long", and everything else, including null,
    /// counts as sell. For example, side "B" with reduceOnly true gives BuyToCover.
    /// </summary>
    private static OrderAction ToNativeOrderAction(string side, bool reduceOnly, string direction)
    {
        if (!string.IsNullOrWhiteSpace(direction))
        {
            if (direction.IndexOf("Close Short", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return OrderAction.BuyToCover;
            }

            if (direction.IndexOf("Close Long", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return OrderAction.Sell;
            }

            if (direction.IndexOf("Short", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return OrderAction.SellShort;
            }

            if (direction.IndexOf("Long", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return OrderAction.Buy;
            }
        }

        var isBuy = string.Equals(side, "B", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(side, OrderSide.Buy.ToString(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(side, "Buy", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(side, "Long", StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(side) && side.IndexOf("Long", StringComparison.OrdinalIgnoreCase) >= 0);

        if (reduceOnly)
        {
            return isBuy ? OrderAction.BuyToCover : OrderAction.Sell;
        }

        return isBuy ? OrderAction.Buy : OrderAction.SellShort;
    }

    /// <summary>
    /// Reads both camel- and Pascal-case keys. Any "Stop" or "Take" in the type, or a trigger flag,
    /// gives a stop type, so "Take Profit Limit" becomes StopLimit. Otherwise "Market" gives
    /// Market, and everything else, including a missing type, falls to Limit.
    /// </summary>
    private static OrderType ToNativeOrderType(JObject rawOrder)
    {
        var orderType = ReadString(rawOrder, "orderType") ?? ReadString(rawOrder, "OrderType") ?? string.Empty;
        var trigger = ReadBool(rawOrder, "isTrigger") ?? ReadBool(rawOrder, "IsTrigger") ?? false;

        if (orderType.IndexOf("Stop", StringComparison.OrdinalIgnoreCase) >= 0
            || orderType.IndexOf("Take", StringComparison.OrdinalIgnoreCase) >= 0
            || trigger)
        {
            return orderType.IndexOf("Limit", StringComparison.OrdinalIgnoreCase) < 0
                ? OrderType.StopMarket
                : OrderType.StopLimit;
        }

        if (orderType.IndexOf("Market", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OrderType.Market;
        }

        return orderType.IndexOf("Limit", StringComparison.OrdinalIgnoreCase) >= 0
            ? OrderType.Limit
            : OrderType.Limit;
    }

    /// <summary>
    /// Order types without an explicit case, including Limit, are sent as Limit.
    /// </summary>
    private static HyperLiquid.Net.Enums.OrderType ToHyperOrderType(Order order)
    {
        return order.OrderType switch
        {
            OrderType.Market => HyperLiquid.Net.Enums.OrderType.Market,
            OrderType.StopMarket => HyperLiquid.Net.Enums.OrderType.StopMarket,
            OrderType.StopLimit => HyperLiquid.Net.Enums.OrderType.StopLimit,
            _ => HyperLiquid.Net.Enums.OrderType.Limit
        };
    }

    /// <summary>
    /// Market orders always get FrontendMarket, whatever timeInForce says. Otherwise only a
    /// case-insensitive "IOC" gives ImmediateOrCancel, and null or any other text gives
    /// GoodTillCanceled.
    /// </summary>
    private static TimeInForce? ToTimeInForce(OrderType orderType, string timeInForce)
    {
        return orderType == OrderType.Market
            ? TimeInForce.FrontendMarket
            : string.Equals(timeInForce, "IOC", StringComparison.OrdinalIgnoreCase)
                ? TimeInForce.ImmediateOrCancel
                : TimeInForce.GoodTillCanceled;
    }

    /// <summary>
    /// Both stop types are tagged as stop-loss; any other type returns null and carries no TP/SL
    /// grouping.
    /// </summary>
    private static TpSlType? ToTpSlType(OrderType orderType)
    {
        return orderType == OrderType.StopMarket || orderType == OrderType.StopLimit
            ? TpSlType.StopLoss
            : null;
    }

    /// <summary>
    /// The name checks run before the switch, so any status whose name contains "Rejected" or
    /// "Cancel" maps to Rejected or Cancelled regardless of which enum member it is. Unmatched
    /// statuses default to Submitted.
    /// </summary>
    private static OrderState ToNativeOrderState(OrderStatus status)
    {
        var text = status.ToString();

        if (text.IndexOf("Rejected", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OrderState.Rejected;
        }

        if (text.IndexOf("Canceled", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("Cancel", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OrderState.Cancelled;
        }

        return status switch
        {
            OrderStatus.Filled => OrderState.Filled,
            OrderStatus.Open => OrderState.Working,
            OrderStatus.Triggered => OrderState.Accepted,
            OrderStatus.WaitingTrigger => OrderState.TriggerPending,
            OrderStatus.WaitingFill => OrderState.Submitted,
            _ => OrderState.Submitted
        };
    }

    /// <summary>
    /// The checks run in a fixed order, reject, cancel, fill, open, trigger, so a text matching two
    /// of them takes the first. For example, "marginCanceled" gives Cancelled and "triggered" gives
    /// Accepted. Blank text gives Submitted.
    /// </summary>
    private static OrderState ToNativeOrderState(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return OrderState.Submitted;
        }

        if (status.IndexOf("reject", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OrderState.Rejected;
        }

        if (status.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OrderState.Cancelled;
        }

        if (status.IndexOf("fill", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OrderState.Filled;
        }

        if (status.IndexOf("open", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OrderState.Working;
        }

        if (status.IndexOf("trigger", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return OrderState.Accepted;
        }

        return OrderState.Submitted;
    }

    /// <summary>
    /// Non-positive quantities become zero.
    /// </summary>
    private static decimal ToDecimalQuantity(double quantity)
    {
        return quantity > 0 ? (decimal)quantity : decimal.Zero;
    }

    /// <summary>
    /// Rounds away from zero to the instrument's size decimals, then rejects results that round to
    /// zero or, when a reference price is known, fall below 10 USDC in value. With 4 decimals,
    /// 0.123456 becomes 0.1235. At price 50 its value of 6.175 is rejected, while at price 100 its
    /// value of 12.35 passes and order.Quantity is rewritten to 0.1235. A rejected order keeps its
    /// original quantity.
    /// </summary>
    private static bool TryPrepareOrderQuantity(Order order, string symbol, double referencePrice, out decimal quantity, out string rejectionReason)
    {
        quantity = default;
        rejectionReason = string.Empty;

        if (order == null || order.Quantity <= 0)
        {
            rejectionReason = "Hyperliquid order quantity must be greater than zero.";
            return false;
        }

        var original = (decimal)order.Quantity;
        var decimals = ResolveQuantityDecimals(ReadHyperliquidInstrument(order.Instrument));
        quantity = decimal.Round(original, decimals, MidpointRounding.AwayFromZero);

        if (quantity <= decimal.Zero)
        {
            rejectionReason =
                $"Hyperliquid order quantity is too small for {symbol}. " +
                $"Minimum precision is {FormatDecimal(QuantityStep(decimals))}.";
            return false;
        }

        if (referencePrice > 0)
        {
            const decimal minRecommendedOrderValue = 10m;
            var orderValue = Math.Abs(quantity * (decimal)referencePrice);
            if (orderValue < minRecommendedOrderValue)
            {
                rejectionReason =
                    $"Hyperliquid order value must be at least {FormatDecimal(minRecommendedOrderValue)} USDC. " +
                    $"Current value is {FormatDecimal(orderValue)} USDC.";
                return false;
            }
        }

        if (quantity != original)
        {
            LogController.PrintDebug(
                $"Hyperliquid order quantity normalized for {symbol}: {FormatDecimal(original)} -> {FormatDecimal(quantity)}.");
            order.Quantity = (double)quantity;
        }

        return true;
    }

    /// <summary>
    /// Only 0 to 8 decimals are accepted from the instrument; a null instrument or an out-of-range
    /// value gives 6.
    /// </summary>
    private static int ResolveQuantityDecimals(HyperliquidInstrument instrument)
    {
        return instrument?.QuantityDecimals is >= 0 and <= 8
            ? instrument.QuantityDecimals
            : 6;
    }

    /// <summary>
    /// Computes 10^-decimals in decimal arithmetic so the step stays exact; for example, 3 gives
    /// 0.001.
    /// </summary>
    private static decimal QuantityStep(int decimals)
    {
        var multiplier = 1m;
        for (var i = 0; i < decimals; i++)
            multiplier *= 10m;
        return 1m / multiplier;
    }

    private static string FormatDecimal(decimal value)
    {
        return value.ToString("0.########", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Goes through eight-decimal invariant text so binary noise is dropped; for example,
    /// 0.30000000000000004 becomes 0.3. Non-positive prices become zero.
    /// </summary>
    private static decimal ToDecimalPrice(double price)
    {
        return price > 0 ? decimal.Parse(price.ToString("0.########", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) : decimal.Zero;
    }

    /// <summary>
    /// Non-market orders just have their own price snapped to the tick. Market orders take the best
    /// ask when buying or the best bid when selling from a one-level book, add slippage and snap.
    /// An empty book side or a failed lookup falls back to the order's price with slippage, or 0
    /// when the order has no usable price.
    /// </summary>
    private async Task<double> ResolveExecutionPriceAsync(Order order, string symbol)
    {
        var fallbackPrice = GetOrderPrice(order);
        var side = ToHyperOrderSide(order.OrderAction);
        var instrument = ReadHyperliquidInstrument(order.Instrument);

        if (order?.OrderType != OrderType.Market)
        {
            return NormalizeExecutionPrice(fallbackPrice, side, instrument);
        }

        try
        {
            var depth = await GetMarketDepthAsync(order.Instrument, 1).ConfigureAwait(false);
            var book = side == OrderSide.Buy
                ? depth?.BestAsk ?? 0
                : depth?.BestBid ?? 0;

            if (book > 0)
            {
                var protectedPrice = NormalizeExecutionPrice(
                    ApplyMarketSlippageProtection(book, side),
                    side,
                    instrument);

                LogController.PrintDebug(
                    $"Hyperliquid market order price protected for {symbol}: " +
                    $"book={FormatDecimal((decimal)book)} side={side} limit={FormatDecimal((decimal)protectedPrice)} maxSlippage={MaxMarketSlippagePercent.ToString("0.##", CultureInfo.InvariantCulture)}%.");

                return protectedPrice;
            }
        }
        catch (Exception ex)
        {
            LogController.PrintDebug($"Hyperliquid market depth lookup failed before order for {symbol}: {ex.Message}");
        }

        return fallbackPrice <= 0
            ? 0
            : NormalizeExecutionPrice(ApplyMarketSlippageProtection(fallbackPrice, side), side, instrument);
    }

    /// <summary>
    /// Moves the price against the trader by MaxMarketSlippagePercent; at 5%, 100 becomes 105 for a
    /// buy and 95 for a sell. The sell factor is floored at 1e-8 so the result stays positive even
    /// with 100% or more slippage.
    /// </summary>
    private static double ApplyMarketSlippageProtection(double price, OrderSide side)
    {
        if (price <= 0)
        {
            return 0;
        }

        var slippage = MaxMarketSlippagePercent / 100.0;
        return side == OrderSide.Buy
            ? price * (1.0 + slippage)
            : price * Math.Max(0.00000001, 1.0 - slippage);
    }

    /// <summary>
    /// Buys round up and sells round down to a whole number of ticks, never below one tick. The
    /// result is then rounded to the tick's decimal count to remove floating-point residue. With
    /// tick 0.01, 100.123 becomes 100.13 for a buy and 100.12 for a sell.
    /// </summary>
    private static double NormalizeExecutionPrice(double price, OrderSide side, HyperliquidInstrument instrument)
    {
        if (price <= 0)
        {
            return 0;
        }

        var tickSize = ResolvePriceTickSize(instrument, price);
        if (tickSize <= 0)
        {
            return price;
        }

        var ticks = price / tickSize;
        var normalized = side == OrderSide.Buy
            ? Math.Ceiling(ticks) * tickSize
            : Math.Floor(ticks) * tickSize;

        return Math.Round(
            Math.Max(tickSize, normalized),
            ResolvePriceDecimals(tickSize),
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A null instrument is treated as having zero size decimals. The exchange's decimal-place rule
    /// is tried first, and the instrument's tick or an estimate from the price is used only if that
    /// rule yields no positive tick.
    /// </summary>
    private static double ResolvePriceTickSize(HyperliquidInstrument instrument, double referencePrice)
    {
        var official = ResolveHyperliquidPriceTickSize(instrument?.QuantityDecimals ?? 0, referencePrice);
        if (official > 0)
        {
            return official;
        }

        if (instrument != null && instrument.TickSize > 0)
        {
            return Math.Max(instrument.TickSize, EstimateTickSize(referencePrice));
        }

        return EstimateTickSize(referencePrice);
    }

    /// <summary>
    /// The tick is 10 raised to minus the smaller of two limits: the size-decimals allowance and
    /// the significant-figure allowance for the price. A non-positive price applies only the
    /// size-decimals limit.
    /// </summary>
    private static double ResolveHyperliquidPriceTickSize(int quantityDecimals, double referencePrice)
    {
        quantityDecimals = Math.Clamp(quantityDecimals, 0, MaxPerpetualDecimals);

        // Hyperliquid perpetuals allow up to MAX_PERP_DECIMALS - szDecimals
        // decimal places and at most five significant figures in prices.
        var decimalPlaces = Math.Max(0, MaxPerpetualDecimals - quantityDecimals);
        if (referencePrice > 0)
        {
            decimalPlaces = Math.Min(decimalPlaces, ResolveSignificantFigureDecimalPlaces(referencePrice));
        }

        return Math.Pow(10, -decimalPlaces);
    }

    /// <summary>
    /// Uses the count of integer digits minus one: for 123.45, floor(log10) is 2, giving
    /// MaxPriceSignificantFigures − 3 places, clamped to the allowed range. Prices of 100000 or
    /// more get zero decimals, that is, a whole-number tick.
    /// </summary>
    private static int ResolveSignificantFigureDecimalPlaces(double referencePrice)
    {
        if (referencePrice <= 0)
            return MaxPerpetualDecimals;

        if (referencePrice >= 100000)
            return 0;

        var integerDigits = (int)Math.Floor(Math.Log10(referencePrice));
        return Math.Clamp(MaxPriceSignificantFigures - 1 - integerDigits, 0, MaxPerpetualDecimals);
    }

    /// <summary>
    /// Counts the digits after the point in the tick's eight-decimal invariant text, so 0.001 gives
    /// 3 and 1 gives 0. A non-positive tick gives 8.
    /// </summary>
    private static int ResolvePriceDecimals(double tickSize)
    {
        if (tickSize <= 0)
        {
            return 8;
        }

        var text = tickSize.ToString("0.########", CultureInfo.InvariantCulture);
        var idx = text.IndexOf('.');
        return idx < 0 ? 0 : text.Length - idx - 1;
    }

    /// <summary>
    /// Limit and StopLimit prefer LimitPrice and fall back to StopPrice, and StopMarket prefers
    /// StopPrice. Every other type takes any positive limit, then any positive stop, and finally
    /// the instrument's reference price.
    /// </summary>
    private static double GetOrderPrice(Order order)
    {
        if (order.OrderType == OrderType.Limit || order.OrderType == OrderType.StopLimit)
        {
            return order.LimitPrice > 0
                ? order.LimitPrice
                : order.StopPrice;
        }

        if (order.OrderType == OrderType.StopMarket)
        {
            return order.StopPrice > 0
                ? order.StopPrice
                : order.LimitPrice;
        }

        if (order.LimitPrice > 0)
        {
            return order.LimitPrice;
        }

        if (order.StopPrice > 0)
        {
            return order.StopPrice;
        }

        return GetInstrumentReferencePrice(order.Instrument);
    }
}
