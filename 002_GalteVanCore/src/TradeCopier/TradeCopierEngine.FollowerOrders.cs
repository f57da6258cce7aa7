/*
 * Prepares follower copies of master orders, submits them, and mirrors later master order changes
 * onto those copies. For KuCoin connections a copy first passes a metadata check covering
 * instrument rules, account scope, futures settlement and margin mode, and then a preflight whose
 * normalized quantity and prices come back through out parameters; other connections pass through
 * unchanged. Submission adds the prepared order to the follower account before routing and takes
 * it out again after a failure whose outcome is known. Protective child copies get OCO group ids
 * built from the source group and the follower account, so the same inputs always give the same
 * id. Master updates and removals become mutations, merged per queue key and later applied to
 * every accepted follower order at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using Instrument = GalteVan.Model.Model.Instrument;

namespace GalteVan.Core.TradeCopier
{
     public partial class TradeCopierEngine : IDisposable
     {
          /// <summary>
          /// Looks for the one master position that matches the order's instrument symbol. It
          /// narrows first by provider position key and then by provider side, and a narrowing only
          /// wins when exactly one position is left. For example, with a LONG and a SHORT position
          /// on one symbol, an order whose side is LONG returns the LONG position. Otherwise the
          /// lone symbol match is returned, or null when no position or several positions match.
          /// </summary>
          private Position ResolveSourcePosition(Order order)
          {
               if (order?.Instrument == null || _masterAccount == null)
                    return null;

               var positions = _masterAccount.GetPositionsSnapshot()
                    .Where(position => position != null && IsInstrumentSymbolMatch(position.Instrument, ResolveInstrumentSymbol(order.Instrument)))
                    .ToList();

               if (!string.IsNullOrWhiteSpace(order.ProviderPositionKey))
               {
                    var keyedPositions = positions
                         .Where(position => string.Equals(position.ProviderPositionKey, order.ProviderPositionKey, StringComparison.OrdinalIgnoreCase))
                         .ToList();
                    // A key that matches no position or several positions is not a failure; the
                    // side check and the plain symbol match still get a chance.
                    if (keyedPositions.Count == 1)
                         return keyedPositions[0];
               }

               if (!string.IsNullOrWhiteSpace(order.ProviderPositionSide))
               {
                    var sidedPositions = positions
                         .Where(position => string.Equals(position.ProviderPositionSide, order.ProviderPositionSide, StringComparison.OrdinalIgnoreCase))
                         .ToList();
                    if (sidedPositions.Count == 1)
                         return sidedPositions[0];
               }

               return positions.Count == 1 ? positions[0] : null;
          }

          /// <summary>
          /// Trims and upper-cases the mode and accepts only CROSS or ISOLATED: " isolated " gives
          /// "ISOLATED", while "portfolio", an empty string or null give null. Callers treat null
          /// as an unknown margin mode.
          /// </summary>
          internal static string NormalizeFuturesMarginMode(string marginMode)
          {
               var normalized = marginMode?.Trim().ToUpperInvariant();
               return normalized is "CROSS" or "ISOLATED" ? normalized : null;
          }

          /// <summary>
          /// ValidateFollowerOrderMetadata compares the source and target results of this call and
          /// treats null as an unknown settlement.
          /// </summary>
          internal static string NormalizeSettlementCurrency(string settlementCurrency)
          {
               return KucoinProviderScopes.NormalizeFuturesSettlement(settlementCurrency);
          }

          /// <summary>
          /// Refuses the order before routing when the client reports routing capabilities whose
          /// support for this prepared order lacks the Submit flag; a client without that interface
          /// skips the check. KuCoin connections also need a broker or server-paper account and a
          /// live client. Every refusal is thrown as a definitive failure, before anything is sent.
          /// </summary>
          private static async Task<Order> SubmitCopyOrderToFollowerAsync(Account followerAccount, Instrument instrument, CopyOrder copyOrder, OrderAction followerAction, double followerQuantity, double? immediateMarketPrice, Order preparedOrder)
          {
               // The flags are masked, so any support value that includes Submit passes, even when
               // other flags are set with it.
               if (followerAccount?.Connection?.Client is IOrderRoutingCapabilities capabilities &&
                   (capabilities.GetOrderOperationSupport(preparedOrder) & OrderOperationSupport.Submit) == OrderOperationSupport.None)
                    throw new OrderRoutingException(followerAccount.Connection.Name + " does not support this order submission.",
                         OrderRoutingFailureDisposition.DefinitiveFailure, null, null, null, null);

               if (IsKucoinConnection(followerAccount?.Connection))
               {
                    if (followerAccount.AccountType != AccountType.Broker &&
                        followerAccount.AccountType != AccountType.ServerPaper)
                         throw new OrderRoutingException("KuCoin routing requires an active broker or server-paper account.",
                              OrderRoutingFailureDisposition.DefinitiveFailure, null, null, null, null);
                    if (followerAccount.Connection?.Client == null)
                         throw new OrderRoutingException("KuCoin routing client is unavailable.",
                              OrderRoutingFailureDisposition.DefinitiveFailure, null, null, null, null);
               }

               return await SubmitTrackedPreparedOrderAsync(followerAccount, preparedOrder, instrument, immediateMarketPrice).ConfigureAwait(false);
          }

          /// <summary>
          /// Adds the prepared order to the follower account before submitting it, unless an order
          /// with the same Guid (case-insensitive) is already there. The account therefore holds
          /// the order while submission is in flight, and the local flag records whether this call
          /// is the one that added it.
          /// </summary>
          private static async Task<Order> SubmitTrackedPreparedOrderAsync(Account followerAccount, Order preparedOrder, Instrument instrument, double? immediateMarketPrice = null)
          {
               var addedForOwnershipTracking = followerAccount.GetOrdersSnapshot()
                    .All(order => !string.Equals(order?.Guid, preparedOrder.Guid, StringComparison.OrdinalIgnoreCase));
               if (addedForOwnershipTracking)
                    followerAccount.AddOrder(preparedOrder);

               try
               {
                    return await followerAccount.SubmitPreparedOrderAsync(preparedOrder, instrument, immediateMarketPrice).ConfigureAwait(false);
               }
               catch (OrderRoutingException exception) when (exception.IsOutcomeUnknown)
               {
                    throw;
               }
               catch
               {
                    // Only an order this call added is removed, so an order the account already
                    // held survives a failed submission.
                    if (addedForOwnershipTracking)
                         followerAccount.RemoveOrder(preparedOrder.Guid);
                    throw;
               }
          }

          /// <summary>
          /// Returns null to accept the order, or a readable reason that blocks it. The outputs
          /// start as the raw quantity and prices, so non-KuCoin connections and blocked orders
          /// keep their inputs. Checks run in a fixed order: instrument loaded for this connection,
          /// exchange rules with positive increments and multiplier, a matching scope, futures
          /// settlement and margin mode, leverage of 1 for spot, values that convert to decimal,
          /// and the preflight. Only a valid preflight replaces the outputs with normalized values.
          /// </summary>
          private static string ValidateFollowerOrderMetadata(
               ConnectionBase connection,
               Instrument instrument,
               double quantity,
               int leverage,
               CopyOrder copyOrder,
               OrderAction followerAction,
               double? referencePrice,
               string providerScopeKey,
               out double normalizedQuantity,
               out double? normalizedLimitPrice,
               out double? normalizedStopPrice)
          {
               normalizedQuantity = quantity;
               normalizedLimitPrice = copyOrder?.LimitPrice;
               normalizedStopPrice = copyOrder?.StopPrice;
               if (!IsKucoinConnection(connection))
                    return null;

               var protectiveBlockReason = GetKucoinProtectiveOrderBlockReason(copyOrder);
               if (!string.IsNullOrWhiteSpace(protectiveBlockReason))
                    return protectiveBlockReason;
               // The instrument must belong to this very connection; an instrument with the same
               // symbol loaded for another connection is refused.
               if (instrument == null || instrument.ConnectionId != connection.Id)
                    return "the target KuCoin instrument is not loaded for this connection";
               if (!KucoinInstrumentCatalog.TryCreateRules(instrument, out var rules))
                    return "the target KuCoin instrument has no valid authoritative exchange rules";
               if (rules.PriceIncrement <= 0m)
                    return rules.Symbol + " has no valid price increment";
               if (rules.QuantityIncrement <= 0m)
                    return rules.Symbol + " has no valid quantity increment";
               if (rules.Multiplier <= 0m)
                    return rules.Symbol + " has no valid contract multiplier";
               if (string.IsNullOrWhiteSpace(providerScopeKey))
                    return "the target KuCoin account has no Spot/Futures provider scope";

               // The scope match is a substring test: a futures instrument needs "futures"
               // somewhere in the scope key and a spot instrument needs "spot", ignoring case.
               var expectedScopeSegment = rules.MarketType == KucoinMarketType.Spot ? "spot" : "futures";
               if (!providerScopeKey.Contains(expectedScopeSegment, StringComparison.OrdinalIgnoreCase))
                    return $"account scope {providerScopeKey} does not match {rules.MarketType} instrument {rules.Symbol}";
               if (rules.MarketType == KucoinMarketType.Futures)
               {
                    // The target settlement comes from the rules' quote asset, and both sides go
                    // through the same normalization before they are compared.
                    var sourceSettlement = NormalizeSettlementCurrency(copyOrder?.SourceSettlementCurrency);
                    var targetSettlement = NormalizeSettlementCurrency(rules.QuoteAsset);
                    if (sourceSettlement == null)
                         return "source futures settlement is unknown for " + (copyOrder?.Symbol ?? rules.Symbol);
                    if (targetSettlement == null)
                         return "target KuCoin futures settlement is unknown for " + rules.Symbol;
                    if (!string.Equals(sourceSettlement, targetSettlement, StringComparison.OrdinalIgnoreCase))
                         return $"source {sourceSettlement} settlement does not match target {targetSettlement} " +
                                $"instrument {rules.Symbol}";
                    if (!KucoinProviderScopes.IsCompatibleFuturesScope(providerScopeKey, targetSettlement))
                         return $"account scope {providerScopeKey} does not match {targetSettlement}-settled " +
                                $"instrument {rules.Symbol}";
                    // The margin mode is only checked for being CROSS or ISOLATED here; it does
                    // not change the outputs.
                    if (NormalizeFuturesMarginMode(copyOrder?.SourceMarginMode) == null)
                         return "source futures margin mode is unknown for " +
                                (copyOrder?.Symbol ?? rules.Symbol) + "; CROSS or ISOLATED is required";
               }
               // A leverage of zero or less counts as 1, so a spot order passes with leverage 0 or
               // 1, while leverage 3 is blocked with the reason "3x".
               if (rules.MarketType == KucoinMarketType.Spot && Math.Max(1, leverage) != 1)
                    return $"Spot instrument {rules.Symbol} does not support {Math.Max(1, leverage)}x leverage";
               // A quantity of zero, a negative quantity or a non-finite quantity is blocked here,
               // before the preflight.
               if (!TryConvertToDecimal(quantity, out var normalizedNativeQuantity))
                    return $"quantity {quantity:0.########} cannot be represented safely for KuCoin";

               // A null copy order, or any order type besides these four, maps to null and blocks
               // the order.
               var orderType = copyOrder?.OrderType switch
               {
                    OrderType.Limit => KucoinOrderType.Limit,
                    OrderType.Market => KucoinOrderType.Market,
                    OrderType.StopLimit => KucoinOrderType.StopLimit,
                    OrderType.StopMarket => KucoinOrderType.StopMarket,
                    _ => (KucoinOrderType?)null
               };
               if (!orderType.HasValue)
                    return $"order type {copyOrder?.OrderType} is not supported by KuCoin Classic";
               // Missing prices pass through as null; a price that is present must be finite and
               // positive, so a limit price of 0 blocks the order.
               if (!TryConvertNullableToDecimal(copyOrder?.LimitPrice, out var nativeLimitPrice) ||
                    !TryConvertNullableToDecimal(copyOrder?.StopPrice, out var nativeStopPrice) ||
                    !TryConvertNullableToDecimal(referencePrice, out var nativeReferencePrice))
                    return "order prices cannot be represented safely for KuCoin";

               // Buy and BuyToCover become a buy; Sell, SellShort and any other action become a
               // sell. The leverage goes through the same floor of 1 used above.
               var preflight = KucoinOrderPreflight.Evaluate(new KucoinOrderPreflightRequest
               {
                    Rules = rules,
                    OrderType = orderType.Value,
                    Side = followerAction is OrderAction.Buy or OrderAction.BuyToCover
                         ? KucoinOrderSide.Buy
                         : KucoinOrderSide.Sell,
                    Quantity = normalizedNativeQuantity,
                    Price = nativeLimitPrice,
                    StopPrice = nativeStopPrice,
                    ReferencePrice = nativeReferencePrice,
                    Leverage = Math.Max(1, leverage)
               });
               if (!preflight.IsValid)
                    return preflight.Message;

               // Preflight results are decimals and are converted back to double only here, after
               // the preflight is valid.
               normalizedQuantity = Convert.ToDouble(preflight.NormalizedQuantity);
               normalizedLimitPrice = preflight.NormalizedPrice.HasValue
                    ? Convert.ToDouble(preflight.NormalizedPrice.Value)
                    : null;
               normalizedStopPrice = preflight.NormalizedStopPrice.HasValue
                    ? Convert.ToDouble(preflight.NormalizedStopPrice.Value)
                    : null;
               return null;
          }

          internal static string GetKucoinProtectiveOrderBlockReason(CopyOrder copyOrder)
          {
               return null;
          }

          /// <summary>
          /// A missing value counts as success and gives a null result; only a value that is
          /// present and cannot be converted fails.
          /// </summary>
          private static bool TryConvertNullableToDecimal(double? value, out decimal? converted)
          {
               converted = null;
               if (!value.HasValue)
                    return true;
               if (!TryConvertToDecimal(value.Value, out var decimalValue))
                    return false;
               converted = decimalValue;
               return true;
          }

          /// <summary>
          /// Rejects NaN, infinities, zero and negatives. Convert.ToDecimal throws
          /// OverflowException above the decimal range, for example at 1e30, and a very small value
          /// such as 1e-30 rounds to 0m and fails the final check, so every true result is strictly
          /// positive.
          /// </summary>
          private static bool TryConvertToDecimal(double value, out decimal converted)
          {
               converted = 0m;
               if (!double.IsFinite(value) || value <= 0.0)
                    return false;
               try
               {
                    converted = Convert.ToDecimal(value);
                    return converted > 0m;
               }
               catch (OverflowException)
               {
                    return false;
               }
          }

          /// <summary>
          /// Identifies KuCoin by a case-insensitive "Kucoin" substring in the connection's
          /// DataProvider or, when that is null, in the runtime type name of the connection.
          /// </summary>
          private static bool IsKucoinConnection(ConnectionBase connection)
          {
               if (connection == null)
                    return false;

               var dataProvider = connection.DataProvider ?? connection.GetType().Name ?? string.Empty;
               return dataProvider.Contains("Kucoin", StringComparison.OrdinalIgnoreCase)
                      || dataProvider.Contains("KuCoin", StringComparison.OrdinalIgnoreCase);
          }

          /// <summary>
          /// Limit, StopMarket and StopLimit copies get names by order type, where only Buy and
          /// BuyToCover count as buying. Market and other types, or a null copy order, fall back to
          /// names by action, where any action other than BuyToCover, SellShort or Sell gives "Buy
          /// Manual".
          /// </summary>
          private static string ResolveFollowerOrderSignalName(CopyOrder copyOrder, OrderAction followerAction)
          {
               if (copyOrder != null)
               {
                    var isBuy = followerAction == OrderAction.Buy || followerAction == OrderAction.BuyToCover;
                    return copyOrder.OrderType switch
                    {
                         OrderType.Limit => isBuy ? "BuyLimit Manual" : "SellLimit Manual",
                         OrderType.StopMarket => isBuy ? "BuyStopMarket Manual" : "SellStopMarket Manual",
                         OrderType.StopLimit => isBuy ? "BuyStopLimit Manual" : "SellStopLimit Manual",
                         _ => followerAction switch
                         {
                              OrderAction.BuyToCover => "BuyCover Manual",
                              OrderAction.SellShort => "SellShort Manual",
                              OrderAction.Sell => "Sell Manual",
                              _ => "Buy Manual"
                         }
                    };
               }

               return followerAction switch
               {
                    OrderAction.BuyToCover => "BuyCover Manual",
                    OrderAction.SellShort => "SellShort Manual",
                    OrderAction.Sell => "Sell Manual",
                    _ => "Buy Manual"
               };
          }

          /// <summary>
          /// Copies that are not protective keep the source OCO as it is. Protective copies use the
          /// source OCO as the group, else the parent id taken from the comment or OCO, else the
          /// source order id; with no id at all the source OCO, possibly null, is kept.
          /// </summary>
          private static string ResolveFollowerOco(CopyOrder copyOrder, Account followerAccount)
          {
               if (!IsProtectiveChildCopy(copyOrder))
                    return copyOrder?.Oco;

               var sourceGroupId = !string.IsNullOrWhiteSpace(copyOrder?.Oco)
                    ? copyOrder.Oco
                    : ResolveParentOrderId(copyOrder) ?? copyOrder?.SourceOrderId;
               if (string.IsNullOrWhiteSpace(sourceGroupId))
                    return copyOrder?.Oco;

               // Stable, hash-scoped protective groups keep entry/stop/target pairing
               // without letting human-readable account names in different follower
               // lanes collide after NinjaTrader identifier sanitization.
               var accountHash = StableHash8(FormatAccountSelectionName(followerAccount));
               // The result is always 20 characters: "TC-", eight hex digits for the source group,
               // "-", then eight for the follower account.
               return "TC-" + StableHash8(sourceGroupId) + "-" + accountHash;
          }

          /// <summary>
          /// Starts from a fixed seed, then for each UTF-16 char xors in the char and multiplies by
          /// a fixed prime in uint arithmetic. It always returns eight upper-case hex digits, and
          /// null and empty strings both give the hex of the seed.
          /// </summary>
          private static string StableHash8(string value)
          {
               uint hash = 2166136261;
               var text = value ?? string.Empty;
               for (var i = 0; i < text.Length; i++)
               {
                    hash ^= text[i];
                    hash *= 16777619;
               }

               return hash.ToString("X8");
          }

          /// <summary>
          /// Copies only non-null tiers whose quantity and ticks are both positive into new
          /// objects, so a change to a copy leaves the source tiers as they were. Null input gives
          /// an empty list, never null.
          /// </summary>
          private static List<BracketExitTier> CloneBracketTiers(IEnumerable<BracketExitTier> tiers)
          {
               return tiers?
                    .Where(tier => tier != null && tier.Quantity > 0 && tier.Ticks > 0)
                    .Select(tier => new BracketExitTier
                    {
                         Quantity = tier.Quantity,
                         Ticks = tier.Ticks
                    })
                    .ToList() ?? new List<BracketExitTier>();
          }

          /// <summary>
          /// Any one sign marks a protective child: an OCO signal name, the flag, a group id, a
          /// parent-bracket or native-protective comment, or an OCO on a non-market order. A market
          /// order with only an OCO does not count.
          /// </summary>
          private static bool IsProtectiveChildCopy(CopyOrder copyOrder)
          {
               if (copyOrder == null)
                    return false;

               return IsOcoOrderName(copyOrder.SignalName)
                      || copyOrder.IsProtectiveChild
                      || !string.IsNullOrWhiteSpace(copyOrder.ProtectiveOrderGroupId)
                      || IsParentBracketComment(copyOrder.Comment)
                      || IsNativeProtectiveOrder(copyOrder.Comment)
                      || (!string.IsNullOrWhiteSpace(copyOrder.Oco)
                          && copyOrder.OrderType != OrderType.Market);
          }

          /// <summary>
          /// Reads the parent id from one of two formats, and the comment is tried first. "Parent
          /// 123:abc" gives "123", cut at the first space, tab or colon. An OCO of "HX-OCO-77-2"
          /// gives "77", cut at the last dash, and "HX-OCO-77" gives "77". Anything else gives
          /// null.
          /// </summary>
          private static string ResolveParentOrderId(CopyOrder copyOrder)
          {
               var comment = copyOrder?.Comment ?? string.Empty;
               if (comment.StartsWith("Parent ", StringComparison.OrdinalIgnoreCase))
               {
                    var parentId = comment.Substring("Parent ".Length).Trim();
                    var separatorIndex = parentId.IndexOfAny(new[] { ' ', '\t', ':' });
                    return separatorIndex > 0 ? parentId.Substring(0, separatorIndex) : parentId;
               }

               var oco = copyOrder?.Oco ?? string.Empty;
               if (oco.StartsWith("HX-OCO-", StringComparison.OrdinalIgnoreCase))
               {
                    var stopId = oco.Substring("HX-OCO-".Length);
                    var suffixIndex = stopId.LastIndexOf('-');
                    return suffixIndex > 0 ? stopId.Substring(0, suffixIndex) : stopId;
               }

               return null;
          }

          /// <summary>
          /// A master order with no mapped follower copies may be copied as a new order, when it is
          /// a protective working order and the change is not a removal. A mapped order instead
          /// turns into a cancel or change mutation.
          /// </summary>
          private void MirrorWorkingOrderChange(Order masterOrder, OrderChangeAction changeAction)
          {
               if (masterOrder == null)
                    return;

               var masterOrderId = ResolveSourceOrderId(masterOrder);
               var relationship = _orderMap.FindBySourceOrderId(masterOrderId);
               if (relationship == null)
               {
                    if (changeAction != OrderChangeAction.Remove && ShouldMirrorProtectiveWorkingOrder(masterOrder))
                         ProcessOrder(masterOrder, false, false);
                    return;
               }

               // A removal or a final state other than a fill on the master cancels the followers'
               // copies, and this takes precedence over any update; a filled master order leaves
               // the followers' copies to fill at their own prices.
               if (changeAction == OrderChangeAction.Remove
                   || (IsFinalOrderState(masterOrder.OrderState) && masterOrder.OrderState != OrderState.Filled))
               {
                    EnqueueWorkingOrderMutation(TradeCopierWorkingOrderMutation.CreateCancel(relationship, masterOrder));
                    return;
               }

               // A protective child stays capped to the follower's position when it changes.
               if (changeAction == OrderChangeAction.Update && CanMirrorWorkingOrderChange(masterOrder))
                    EnqueueWorkingOrderMutation(TradeCopierWorkingOrderMutation.CreateChange(relationship, masterOrder, null,
                         IsProtectiveChildOrder(masterOrder)));
          }

          /// <summary>
          /// Merges mutations by queue key. When one is already pending, the merged result replaces
          /// it only if the entry is still the one that was read; otherwise the loop reads again.
          /// The key is queued only when a new entry is added, so each pending key appears in the
          /// queue once, and later merges ride on that entry. A mutation with an empty key is
          /// dropped.
          /// </summary>
          private void EnqueueWorkingOrderMutation(TradeCopierWorkingOrderMutation mutation)
          {
               if (mutation == null || string.IsNullOrWhiteSpace(mutation.QueueKey))
                    return;

               while (true)
               {
                    if (_pendingWorkingOrderMutations.TryGetValue(mutation.QueueKey, out var existing))
                    {
                         if (_pendingWorkingOrderMutations.TryUpdate(mutation.QueueKey, existing.Merge(mutation), existing))
                              return;
                         // Another thread replaced or removed the entry between the read and the
                         // update, so the merge is redone against the current value.
                         continue;
                    }

                    // A failed add means another thread added the key first; the loop then merges
                    // into that entry instead.
                    if (_pendingWorkingOrderMutations.TryAdd(mutation.QueueKey, mutation))
                         break;
               }

               _workingOrderMutationQueue.Enqueue(mutation.QueueKey);
          }

          /// <summary>
          /// Applies the mutation to each follower record that succeeded and has a follower order
          /// id, running all of them at the same time. Task.WhenAll waits for every one of them
          /// before any exception comes back. With no such record, the mutation is reported as
          /// failed and nothing is sent.
          /// </summary>
          private async Task ProcessWorkingOrderMutationAsync(TradeCopierWorkingOrderMutation mutation, CancellationToken cancellationToken)
          {
               var operations = mutation.Relationship.GetFollowerSnapshot()
                    .Where(record => record.Success && !string.IsNullOrWhiteSpace(record.FollowerOrderId))
                    .Select(record => ProcessFollowerWorkingOrderMutationAsync(mutation, record, cancellationToken))
                    .ToArray();

               if (operations.Length == 0)
               {
                    OnWorkingOrderMutationFailed(mutation, "No accepted follower working order is available for this mutation.");
                    return;
               }

               await Task.WhenAll(operations).ConfigureAwait(false);
          }
     }
}
