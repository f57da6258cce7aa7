/*
 * Routes platform order requests to the Rithmic engine and builds historical bar requests. Submit,
 * bracket submit, cancel and modify each run on a thread-pool task. Each one checks trading
 * availability or account state, resolves the account, exchange and symbol, and converts
 * quantities and durations. It then calls the engine, sets an order state and publishes the order.
 * Bracket entries go through tier normalisation and validation before the engine sees them, and a
 * successful bracket send is followed by a staggered series of open-order and bracket replays.
 * Plain submits also record a market snapshot keyed by order tag for diagnostics.
 */
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common.Request;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.DataProviders.Rithmic.Models;
using GalteVan.Core.DataProviders.Rithmic.Models.Request;
using GalteVan.Core.Enums;
using GalteVan.Core.Helpers;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Managers;
using GalteVan.Core.Market;
using GalteVan.Chart.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using Xceed.Wpf.Toolkit;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient, IMarketDepthProvider, IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Public entry point that always asks for bracket replays as well as open orders. A null
        /// or blank reason is labelled "manual-refresh" further down.
        /// </summary>
        public void RequestOpenOrdersReplay(string reason = null)
        {
            RequestOpenOrdersReplay(reason, includeBrackets: true);
        }

        /// <summary>
        /// Fire-and-forget: returns at once and does nothing when disconnected or when the engine
        /// is absent. Otherwise it replays each account from GetAccountSnapshot on a thread-pool
        /// task. Failures inside the task are logged and never reach the caller.
        /// </summary>
        private void RequestOpenOrdersReplay(string reason, bool includeBrackets)
        {
            if (!_isConnected || _engine == null)
            {
                return;
            }

            _ = Task.Run(() =>
            {
                try
                {
                    List<com.omnesys.rapi.AccountInfo> accounts = GetAccountSnapshot();

                    // No accounts means nothing to replay, so the task ends quietly.
                    if (accounts.Count == 0)
                    {
                        return;
                    }

                    // Example: reason " fill-check " is trimmed to "fill-check", giving a context
                    // of "fill-check:open-orders:" followed by the account context string.
                    string replayReason = string.IsNullOrWhiteSpace(reason) ? "manual-refresh" : reason.Trim();

                    foreach (com.omnesys.rapi.AccountInfo account in accounts)
                    {
                        string accountContext = BuildAccountContext(account);

                        // For each account, open orders are replayed before brackets.
                        // ReplayAccountData receives a label and the engine call as a delegate.
                        ReplayAccountData(account, "open orders", () => _engine.replayOpenOrders(account, replayReason + ":open-orders:" + accountContext));

                        if (includeBrackets)
                        {
                            ReplayAccountData(account, "brackets", () => _engine.replayBrackets(account, replayReason + ":brackets:" + accountContext));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogController.PrintDebug($"[RITHMIC] Open-order replay refresh skipped: {ex.Message}\n{ex}");
                }
            });
        }

        /// <summary>
        /// Runs entirely on the thread pool, so argument errors, unsupported types and engine
        /// exceptions surface as a faulted Task rather than a synchronous throw. Bracket requests
        /// are diverted first to their own path. Every other request must be a SubmitOrderRequest
        /// with a non-null Order.
        /// </summary>
        public Task SubmitOrder(IRequest request)
        {
            return Task.Run(() =>
            {
                if (request is SubmitBracketOrderRequest bracketOrderRequest)
                {
                    SubmitNativeBracketOrder(bracketOrderRequest);
                    return;
                }

                if (request is not SubmitOrderRequest submitOrderRequest || submitOrderRequest.Order == null)
                {
                    throw new ArgumentException("Invalid Rithmic submit order request.", nameof(request));
                }

                Order order = submitOrderRequest.Order;

                // A true result ends the submit without anything being sent to the engine.
                if (TryRejectOrderWhenTradingUnavailable(order, submitOrderRequest.ExternalAccountId, "submit"))
                {
                    return;
                }

                // Exception filter: only an InvalidOperationException that
                // TryRejectOrderForKnownTradingFailure accepts is swallowed. Any other exception,
                // or one the helper returns false for, propagates and faults the Task.
                try
                {
                    EnsureTradingStateReadyForOrders(order, submitOrderRequest.ExternalAccountId);
                }
                catch (InvalidOperationException ex) when (TryRejectOrderForKnownTradingFailure(order, submitOrderRequest.ExternalAccountId, "submit", ex))
                {
                    return;
                }

                // ExternalAccountId is overwritten with the resolved account's id, so the order
                // carries the id of the account it is actually routed to.
                com.omnesys.rapi.AccountInfo account = ResolveAccountOrThrow(submitOrderRequest.ExternalAccountId);
                string tradeRoute = ResolveTradeRoute(submitOrderRequest.Order, account);
                order.ExternalAccountId = account.AccountId;
                string side = ToRithmicBuySellType(order);
                // Quantity rule: the sign is dropped (the side comes from ToRithmicBuySellType),
                // then the value is rounded half away from zero and floored at 1. Examples: 2.5
                // gives 3, -2 gives 2, and 0.4 rounds to 0 and becomes 1.
                int quantity = Math.Max(1, (int)Math.Round(Math.Abs(order.Quantity), MidpointRounding.AwayFromZero));
                string exchange = ResolveExchange(order.Instrument);
                string symbol = ResolveSymbol(order.Instrument);
                // The order's Guid serves as the engine tag when present; otherwise a fresh
                // 32-character "N"-format Guid is used. The tag keys the diagnostic snapshot, so
                // it must exist before the snapshot is captured.
                string tag = string.IsNullOrWhiteSpace(order.Guid) ? Guid.NewGuid().ToString("N") : order.Guid;
                string duration = ToRithmicDuration(order.TimeInForce);
                // Captured before sendOrder, so the logged bid, ask and last describe the market
                // at hand-off.
                CaptureOrderSubmitSnapshot(tag, order, side, exchange, symbol, quantity);
                // Submitted is set before the hand-off: the engine's callbacks may report the
                // order working or filled before sendOrder returns to this thread.
                order.OrderState = OrderState.Submitted;

                // Each supported type builds its own parameter class with the same common fields.
                // Only the price fields differ: Limit sets Price, StopMarket sets TriggerPrice,
                // and StopLimit sets both. Context passes the Order object itself to the engine.
                switch (order.OrderType)
                {
                    case OrderType.Market:
                        com.omnesys.rapi.MarketOrderParams marketOrder = new com.omnesys.rapi.MarketOrderParams
                        {
                            Account = account,
                            BuySellType = side,
                            Duration = duration,
                            EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                            Exchange = exchange,
                            Qty = quantity,
                            Symbol = symbol,
                            Tag = tag,
                            TradeRoute = tradeRoute,
                            UserMsg = order.Name,
                            Context = order
                        };

                        _engine.sendOrder(marketOrder);
                        break;

                    case OrderType.Limit:
                        com.omnesys.rapi.LimitOrderParams limitOrder = new com.omnesys.rapi.LimitOrderParams
                        {
                            Account = account,
                            BuySellType = side,
                            Duration = duration,
                            EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                            Exchange = exchange,
                            Price = order.LimitPrice,
                            Qty = quantity,
                            Symbol = symbol,
                            Tag = tag,
                            TradeRoute = tradeRoute,
                            UserMsg = order.Name,
                            Context = order
                        };

                        _engine.sendOrder(limitOrder);
                        break;

                    case OrderType.StopMarket:
                        com.omnesys.rapi.StopMarketOrderParams stopMarketOrder = new com.omnesys.rapi.StopMarketOrderParams
                        {
                            Account = account,
                            BuySellType = side,
                            Duration = duration,
                            EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                            Exchange = exchange,
                            TriggerPrice = order.StopPrice,
                            Qty = quantity,
                            Symbol = symbol,
                            Tag = tag,
                            TradeRoute = tradeRoute,
                            UserMsg = order.Name,
                            Context = order
                        };

                        _engine.sendOrder(stopMarketOrder);
                        break;

                    case OrderType.StopLimit:
                        com.omnesys.rapi.StopLimitOrderParams stopLimitOrder = new com.omnesys.rapi.StopLimitOrderParams
                        {
                            Account = account,
                            BuySellType = side,
                            Duration = duration,
                            EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                            Exchange = exchange,
                            TriggerPrice = order.StopPrice,
                            Price = order.LimitPrice,
                            Qty = quantity,
                            Symbol = symbol,
                            Tag = tag,
                            TradeRoute = tradeRoute,
                            UserMsg = order.Name,
                            Context = order
                        };

                        _engine.sendOrder(stopLimitOrder);
                        break;

                    // An unsupported type faults the Task with NotSupportedException, and
                    // PublishOrder below is not reached.
                    default:
                        throw new NotSupportedException($"Rithmic does not support order type '{order.OrderType}' in the current adapter.");
                }

                // Submitted means the request was handed to the engine, not that the broker
                // accepted it.
                PublishOrder(order);
            });
        }

        /// <summary>
        /// Stores a diagnostic record of side, type, route and current depth in
        /// _orderSubmitSnapshotsByTag and logs it. A blank tag or a null order records nothing. A
        /// later submit with the same tag replaces the earlier entry.
        /// </summary>
        private void CaptureOrderSubmitSnapshot(string tag, Order order, string side, string exchange, string symbol, int quantity)
        {
            if (string.IsNullOrWhiteSpace(tag) || order == null)
            {
                return;
            }

            // The Try result is ignored; when snapshot is null, the null-conditional fallbacks
            // below give zero prices and default timestamps.
            TryGetMarketDepthSnapshot(order.Instrument, out MarketDepthSnapshot snapshot);
            RithmicOrderSubmitSnapshot diagnosticSnapshot = new RithmicOrderSubmitSnapshot(
                DateTime.UtcNow,
                side,
                order.OrderType.ToString(),
                exchange,
                symbol,
                snapshot?.LastTradePrice ?? 0,
                snapshot?.BestBid ?? 0,
                snapshot?.BestAsk ?? 0,
                snapshot?.ReceivedAt ?? default,
                snapshot?.LastTradeTime ?? default);
            _orderSubmitSnapshotsByTag[tag] = diagnosticSnapshot;

            // Spread is computed only when both sides are positive, so a missing side logs 0
            // instead of a one-sided value. Example: bid 100.25 and ask 100.50 give 0.25, while
            // bid 0 gives 0.
            double displayedSpread = diagnosticSnapshot.BestBid > 0 && diagnosticSnapshot.BestAsk > 0
                ? diagnosticSnapshot.BestAsk - diagnosticSnapshot.BestBid
                : 0;
            // Age in whole milliseconds since the depth snapshot arrived, clamped at 0; "--" when
            // no receive time was recorded.
            string snapshotAge = diagnosticSnapshot.SnapshotReceivedUtc == default
                ? "--"
                : Math.Max(0, (DateTime.UtcNow - diagnosticSnapshot.SnapshotReceivedUtc).TotalMilliseconds).ToString("0", CultureInfo.InvariantCulture);

            LogController.PrintDebug(
                $"[RITHMIC-ORDER] Submit {diagnosticSnapshot.OrderType} {side} {exchange}:{symbol} qty={quantity}; " +
                $"last={FormatDiagnosticPrice(diagnosticSnapshot.LastTrade)} bid={FormatDiagnosticPrice(diagnosticSnapshot.BestBid)} " +
                $"ask={FormatDiagnosticPrice(diagnosticSnapshot.BestAsk)} spread={FormatDiagnosticPrice(displayedSpread)} snapshotAgeMs={snapshotAge} tag={tag}.");
        }

        /// <summary>
        /// Native bracket path, called from SubmitOrder's task. Only a missing request or entry
        /// order throws; validation problems instead publish the entry as Rejected with the reason
        /// in Comment. The order of steps is: availability checks, account resolution, tier
        /// normalisation and validation, parameter building, engine send, publish, then the
        /// staggered replay refresh.
        /// </summary>
        private void SubmitNativeBracketOrder(SubmitBracketOrderRequest bracketOrderRequest)
        {
            if (bracketOrderRequest?.EntryOrder == null)
            {
                throw new ArgumentException("Invalid Rithmic bracket order request.", nameof(bracketOrderRequest));
            }

            Order entryOrder = bracketOrderRequest.EntryOrder;

            if (TryRejectOrderWhenTradingUnavailable(entryOrder, bracketOrderRequest.ExternalAccountId, "submit bracket"))
            {
                return;
            }

            try
            {
                EnsureTradingStateReadyForOrders(entryOrder, bracketOrderRequest.ExternalAccountId);
            }
            catch (InvalidOperationException ex) when (TryRejectOrderForKnownTradingFailure(entryOrder, bracketOrderRequest.ExternalAccountId, "submit bracket", ex))
            {
                return;
            }

            com.omnesys.rapi.AccountInfo account = ResolveAccountOrThrow(bracketOrderRequest.ExternalAccountId);
            string tradeRoute = ResolveTradeRoute(entryOrder, account);
            entryOrder.ExternalAccountId = account.AccountId;
            // Same quantity rule as plain submits. This value is later compared against the summed
            // tier quantities in validation.
            int entryQuantity = Math.Max(1, (int)Math.Round(Math.Abs(entryOrder.Quantity), MidpointRounding.AwayFromZero));
            // Tiers are normalised before validation, so null lists, null tiers and tiers without
            // a positive quantity and tick count are gone before quantities are summed.
            List<BracketExitTier> targetTiers = NormalizeBracketTiers(bracketOrderRequest.TargetTiers);
            List<BracketExitTier> stopTiers = NormalizeBracketTiers(bracketOrderRequest.StopTiers);

            if (!TryValidateNativeBracket(entryOrder, entryQuantity, targetTiers, stopTiers, out string validationError))
            {
                RejectNativeBracketOrder(entryOrder, validationError);
                return;
            }

            // The entry tag is chosen inside BuildBracketEntryParams, and this path captures no
            // submit snapshot.
            com.omnesys.rapi.OrderParams entryParams = BuildBracketEntryParams(
                entryOrder,
                account,
                tradeRoute,
                ToRithmicBuySellType(entryOrder),
                entryQuantity,
                ResolveExchange(entryOrder.Instrument),
                ResolveSymbol(entryOrder.Instrument));

            com.omnesys.rapi.BracketParams bracketParams = BuildBracketParams(targetTiers, stopTiers);
            // Submitted is set before the hand-off, so a fill the engine reports first is not
            // overwritten by it.
            entryOrder.OrderState = OrderState.Submitted;
            // Entry and bracket parameters go to the engine in one call; if it throws, the Task
            // faults before PublishOrder and before any replay is scheduled.
            _engine.sendBracketOrder(entryParams, bracketParams);

            PublishOrder(entryOrder);
            // Asks for replays after the send; ScheduleOpenOrdersReplayRefresh sets the timing.
            ScheduleOpenOrdersReplayRefresh("native-bracket-submit");

            LogController.PrintDebug(
            $"[RITHMIC-OCO] Native bracket submitted for {entryParams.Exchange}:{entryParams.Symbol} " +
                $"with {targetTiers.Count} target tier(s) and {stopTiers.Count} stop tier(s).");
        }

        /// <summary>
        /// Requests a replay now, again after 350 ms, and again after a further 1.25 s (about 1.6 s
        /// after the first). The delayed calls suffix the reason with -1 and -2, e.g.
        /// "native-bracket-submit-1" and "native-bracket-submit-2". The delayed loop is
        /// fire-and-forget, and each call still returns early when disconnected.
        /// </summary>
        private void ScheduleOpenOrdersReplayRefresh(string reason)
        {
            RequestOpenOrdersReplay(reason);

            _ = Task.Run(async () =>
            {
                TimeSpan[] delays =
                [
                    TimeSpan.FromMilliseconds(350),
                    TimeSpan.FromSeconds(1.25)
                ];

                for (int index = 0; index < delays.Length; index++)
                {
                    // ConfigureAwait(false) lets the continuation run on any pool thread.
                    await Task.Delay(delays[index]).ConfigureAwait(false);
                    RequestOpenOrdersReplay($"{reason}-{index + 1}");
                }
            });
        }

        /// <summary>
        /// Returns a new list of copies and never null; a null source gives an empty list. Tiers
        /// that are null, or whose Quantity or Ticks is not above zero, are dropped. Surviving
        /// quantities are rounded half away from zero and floored at 1: 0.3 rounds to 0 and becomes
        /// 1, and 2.5 becomes 3.
        /// </summary>
        private static List<BracketExitTier> NormalizeBracketTiers(IEnumerable<BracketExitTier> tiers)
        {
            return tiers?
                .Where(tier => tier != null && tier.Quantity > 0 && tier.Ticks > 0)
                .Select(tier => new BracketExitTier
                {
                    Quantity = Math.Max(1, Math.Round(Math.Abs(tier.Quantity), MidpointRounding.AwayFromZero)),
                    Ticks = Math.Max(1, tier.Ticks)
                })
                .ToList() ?? [];
        }

        /// <summary>
        /// Checks in this order: entry present, positive quantity, at least one non-empty tier
        /// list, equal totals when both lists are present, and an entry type that
        /// ToRithmicOrderType maps. The first failure sets error and returns false.
        /// </summary>
        private static bool TryValidateNativeBracket(
            Order order,
            int entryQuantity,
            IReadOnlyCollection<BracketExitTier> targetTiers,
            IReadOnlyCollection<BracketExitTier> stopTiers,
            out string error)
        {
            error = null;

            if (order == null)
            {
                error = "Rithmic native bracket order is missing an entry order.";
                return false;
            }

            if (entryQuantity <= 0)
            {
                error = "Rithmic native bracket order has an invalid entry quantity.";
                return false;
            }

            if ((targetTiers == null || targetTiers.Count == 0)
                && (stopTiers == null || stopTiers.Count == 0))
            {
                error = "Rithmic native bracket order has no target or stop tiers.";
                return false;
            }

            // Totals are enforced only when targets and stops both exist, so a target-only or
            // stop-only bracket is not checked against the entry quantity. Example: entry 3 with
            // targets 2+1 and a single stop of 3 passes. Targets 2+1 with a stop of 2 fails,
            // reporting targets=3, stops=2.
            if (targetTiers != null
                && targetTiers.Count > 0
                && stopTiers != null
                && stopTiers.Count > 0)
            {
                int targetQuantity = targetTiers.Sum(tier => (int)Math.Round(tier.Quantity, MidpointRounding.AwayFromZero));
                int stopQuantity = stopTiers.Sum(tier => (int)Math.Round(tier.Quantity, MidpointRounding.AwayFromZero));
                if (targetQuantity != entryQuantity || stopQuantity != entryQuantity)
                {
                    error = $"Rithmic native target-and-stop brackets require target and stop tier quantities to each equal the entry quantity. Entry={entryQuantity}, targets={targetQuantity}, stops={stopQuantity}.";
                    return false;
                }
            }

            // A null mapping marks an unsupported entry type, so BuildBracketEntryParams is never
            // reached with a null OrderType.
            if (ToRithmicOrderType(order.OrderType) == null)
            {
                error = $"Rithmic native brackets do not support entry order type '{order.OrderType}'.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks the order Rejected locally, stores the reason in Comment and publishes it, so
        /// subscribers see the outcome even though nothing went to the engine.
        /// </summary>
        private void RejectNativeBracketOrder(Order order, string reason)
        {
            order.OrderState = OrderState.Rejected;
            order.Comment = reason;
            PublishOrder(order);
            LogController.Print($"[RITHMIC-OCO] Native bracket order rejected before submit: {reason}", true);
        }

        /// <summary>
        /// Builds the generic OrderParams for a bracket entry, carrying OrderType as a field
        /// instead of choosing a type-specific class. Price is set only for Limit and StopLimit,
        /// and TriggerPrice only for StopMarket and StopLimit, matching the plain-submit classes.
        /// </summary>
        private static com.omnesys.rapi.OrderParams BuildBracketEntryParams(
            Order order,
            com.omnesys.rapi.AccountInfo account,
            string tradeRoute,
            string side,
            int quantity,
            string exchange,
            string symbol)
        {
            // Same tag rule as plain submits: the order's Guid, or a new "N"-format Guid when it
            // is blank.
            string tag = string.IsNullOrWhiteSpace(order.Guid) ? Guid.NewGuid().ToString("N") : order.Guid;
            com.omnesys.rapi.OrderParams entryParams = new com.omnesys.rapi.OrderParams
            {
                Account = account,
                BuySellType = side,
                Context = order,
                Duration = ToRithmicDuration(order.TimeInForce),
                EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                Exchange = exchange,
                OrderType = ToRithmicOrderType(order.OrderType),
                Qty = quantity,
                Symbol = symbol,
                Tag = tag,
                TradeRoute = tradeRoute,
                UserMsg = order.Name
            };

            if (order.OrderType == OrderType.Limit || order.OrderType == OrderType.StopLimit)
            {
                entryParams.Price = order.LimitPrice;
            }

            if (order.OrderType == OrderType.StopMarket || order.OrderType == OrderType.StopLimit)
            {
                entryParams.TriggerPrice = order.StopPrice;
            }

            return entryParams;
        }

        /// <summary>
        /// Picks the bracket type from which lists are non-empty. Both lists give target-and-stop
        /// with the FCA operation type, targets alone give target-only, and any other case gives
        /// stop-only. OrderOperationType stays null for the one-sided types. Validation has already
        /// rejected the case where neither list has tiers.
        /// </summary>
        private static com.omnesys.rapi.BracketParams BuildBracketParams(
            IReadOnlyCollection<BracketExitTier> targetTiers,
            IReadOnlyCollection<BracketExitTier> stopTiers)
        {
            bool hasTargets = targetTiers != null && targetTiers.Count > 0;
            bool hasStops = stopTiers != null && stopTiers.Count > 0;

            com.omnesys.rapi.BracketParams bracketParams = new com.omnesys.rapi.BracketParams
            {
                BracketType = hasTargets && hasStops
                    ? com.omnesys.rapi.Constants.BRACKET_TYPE_TARGET_AND_STOP
                    : hasTargets
                        ? com.omnesys.rapi.Constants.BRACKET_TYPE_TARGET_ONLY
                        : com.omnesys.rapi.Constants.BRACKET_TYPE_STOP_ONLY,
                OrderOperationType = hasTargets && hasStops
                    ? com.omnesys.rapi.Constants.ORDER_OPERATION_TYPE_FCA
                    : null
            };

            AddNativeBracketTiers(bracketParams.Targets, targetTiers);
            AddNativeBracketTiers(bracketParams.Stops, stopTiers);
            return bracketParams;
        }

        /// <summary>
        /// Copies tiers into the engine's collection, converting quantity to long with the same
        /// rounding and floor of 1. A null destination or source adds nothing and raises no error.
        /// </summary>
        private static void AddNativeBracketTiers(ICollection<com.omnesys.rapi.BracketTier> destination, IEnumerable<BracketExitTier> source)
        {
            if (destination == null || source == null)
            {
                return;
            }

            foreach (BracketExitTier tier in source)
            {
                destination.Add(new com.omnesys.rapi.BracketTier
                {
                    Qty = Math.Max(1, (long)Math.Round(Math.Abs(tier.Quantity), MidpointRounding.AwayFromZero)),
                    Ticks = Math.Max(1, tier.Ticks)
                });
            }
        }

        /// <summary>
        /// Recomputes the cached callback array for one instrument key from every matching
        /// subscription in _liveBarCallbacks, leaving out keys listed in
        /// _nativeLiveBarSubscriptionKeys. Null callbacks are dropped, and a callback registered
        /// under several keys appears once.
        /// </summary>
        private void RebuildLivePrintCallbackSnapshotLocked(string exchange, string symbol)
        {
            string instrumentKey = BuildInstrumentKey(exchange, symbol);
            Action<string, IEnumerable<ICandle>>[] snapshot = _liveBarCallbacks
                .Where(pair => IsSubscriptionForInstrument(pair.Key, instrumentKey)
                    && !_nativeLiveBarSubscriptionKeys.Contains(pair.Key))
                .SelectMany(pair => pair.Value)
                .Where(callback => callback != null)
                .Distinct()
                .ToArray();

            // An empty result removes the cache entry instead of storing an empty array.
            if (snapshot.Length == 0)
            {
                _livePrintCallbackSnapshots.Remove(instrumentKey);
                return;
            }

            _livePrintCallbackSnapshots[instrumentKey] = snapshot;
        }

        /// <summary>
        /// Maps the four supported order types to engine constants. Any other type gives null,
        /// which TryValidateNativeBracket treats as unsupported.
        /// </summary>
        private static string ToRithmicOrderType(OrderType orderType)
        {
            return orderType switch
            {
                OrderType.Market => com.omnesys.rapi.Constants.ORDER_TYPE_MARKET,
                OrderType.Limit => com.omnesys.rapi.Constants.ORDER_TYPE_LIMIT,
                OrderType.StopMarket => com.omnesys.rapi.Constants.ORDER_TYPE_STOP_MARKET,
                OrderType.StopLimit => com.omnesys.rapi.Constants.ORDER_TYPE_STOP_LIMIT,
                _ => null
            };
        }

        /// <summary>
        /// Matching ignores case and surrounding whitespace, so " gtc " maps to GTC. Null, blank
        /// and unknown values fall back to DAY, the same as "DAY" itself.
        /// </summary>
        private static string ToRithmicDuration(string timeInForce)
        {
            return (timeInForce ?? string.Empty).Trim().ToUpperInvariant() switch
            {
                "GTC" => com.omnesys.rapi.Constants.ORDER_DURATION_GTC,
                "FOK" => com.omnesys.rapi.Constants.ORDER_DURATION_FOK,
                "IOC" => com.omnesys.rapi.Constants.ORDER_DURATION_IOC,
                "DAY" => com.omnesys.rapi.Constants.ORDER_DURATION_DAY,
                _ => com.omnesys.rapi.Constants.ORDER_DURATION_DAY
            };
        }

        /// <summary>
        /// Cancels on the thread pool and needs an engine-assigned order number, which it awaits
        /// from ResolveAuthoritativeOrderNumberForCancelAsync. Without one, the Task faults with an
        /// OrderRoutingException marked OutcomeUnknown and no cancel is sent.
        /// </summary>
        public Task CancelOrder(IRequest request)
        {
            return Task.Run(async () =>
            {
                if (request is not CancelOrderRequest cancelOrderRequest || cancelOrderRequest.Order == null)
                {
                    throw new ArgumentException("Invalid Rithmic cancel order request.", nameof(request));
                }

                Order order = cancelOrderRequest.Order;

                if (TryLogOrderOperationUnavailable(order, cancelOrderRequest.ExternalAccountId, "cancel"))
                {
                    return;
                }

                com.omnesys.rapi.AccountInfo account = ResolveAccountOrThrow(cancelOrderRequest.ExternalAccountId);
                string providerOrderId = await ResolveAuthoritativeOrderNumberForCancelAsync(order).ConfigureAwait(false);

                if (string.IsNullOrWhiteSpace(providerOrderId))
                {
                    throw new OrderRoutingException(
                        "Rithmic has not assigned an order number yet, so the cancellation was not sent. Open-order reconciliation was requested.",
                        OrderRoutingFailureDisposition.OutcomeUnknown,
                        "RITHMIC_CANCEL_PROVIDER_ID_PENDING");
                }

                try
                {
                    _engine.cancelOrder(
                        account,
                        providerOrderId,
                        com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                        string.Empty,
                        order.Name ?? "GalteVan cancel",
                        order);

                    // Unlike submit, the state is set only after cancelOrder returns.
                    // CancelSubmitted means the request went out, not that the order is cancelled.
                    order.OrderState = OrderState.CancelSubmitted;
                    PublishOrder(order);
                }
                catch (Exception ex) when (IsRithmicOrderNotFoundCancelFailure(ex.Message))
                {
                    ReconcileMissingBrokerOrder(order, ex.Message);
                    return;
                }
            });
        }

        /// <summary>
        /// Modifies a working order on the thread pool, using ResolveOrderNumber synchronously
        /// rather than the awaited lookup that cancel uses. Each order type gets its own modify
        /// class. Only the Market modify sets Duration (DAY) and QtyFlag; the others set Price,
        /// TriggerPrice or both, as in submit.
        /// </summary>
        public Task ChangeOrder(IRequest request)
        {
            return Task.Run(() =>
            {
                if (request is not ChangeOrderRequest changeOrderRequest || changeOrderRequest.Order == null)
                {
                    throw new ArgumentException("Invalid Rithmic modify order request.", nameof(request));
                }

                Order order = changeOrderRequest.Order;

                if (TryLogOrderOperationUnavailable(order, changeOrderRequest.ExternalAccountId, "modify"))
                {
                    return;
                }

                com.omnesys.rapi.AccountInfo account = ResolveAccountOrThrow(changeOrderRequest.ExternalAccountId);
                string exchange = ResolveExchange(order.Instrument);
                string symbol = ResolveSymbol(order.Instrument);
                // Same quantity rule as submit: absolute value, rounded half away from zero, at
                // least 1.
                int quantity = Math.Max(1, (int)Math.Round(Math.Abs(order.Quantity), MidpointRounding.AwayFromZero));
                string orderId = ResolveOrderNumber(order);

                switch (order.OrderType)
                {
                    case OrderType.Market:
                        com.omnesys.rapi.ModifyOrderParams marketModify = new com.omnesys.rapi.ModifyOrderParams
                        {
                            Account = account,
                            Duration = com.omnesys.rapi.Constants.ORDER_DURATION_DAY,
                            EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                            Exchange = exchange,
                            OrderNum = orderId,
                            OrderType = com.omnesys.rapi.Constants.ORDER_TYPE_MARKET,
                            QtyFlag = true,
                            Qty = quantity,
                            Symbol = symbol,
                            UserMsg = order.Name,
                            Context = order
                        };

                        _engine.modifyOrder(marketModify);
                        break;

                    case OrderType.Limit:
                        com.omnesys.rapi.ModifyLimitOrderParams limitModify = new com.omnesys.rapi.ModifyLimitOrderParams
                        {
                            Account = account,
                            EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                            Exchange = exchange,
                            OrderNum = orderId,
                            Price = order.LimitPrice,
                            Qty = quantity,
                            Symbol = symbol,
                            UserMsg = order.Name,
                            Context = order
                        };

                        _engine.modifyOrder(limitModify);
                        break;

                    case OrderType.StopMarket:
                        com.omnesys.rapi.ModifyStopMarketOrderParams stopMarketModify = new com.omnesys.rapi.ModifyStopMarketOrderParams
                        {
                            Account = account,
                            EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                            Exchange = exchange,
                            OrderNum = orderId,
                            TriggerPrice = order.StopPrice,
                            Qty = quantity,
                            Symbol = symbol,
                            UserMsg = order.Name,
                            Context = order
                        };

                        _engine.modifyOrder(stopMarketModify);
                        break;

                    case OrderType.StopLimit:
                        com.omnesys.rapi.ModifyStopLimitOrderParams stopLimitModify = new com.omnesys.rapi.ModifyStopLimitOrderParams
                        {
                            Account = account,
                            EntryType = com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                            Exchange = exchange,
                            OrderNum = orderId,
                            Price = order.LimitPrice,
                            TriggerPrice = order.StopPrice,
                            Qty = quantity,
                            Symbol = symbol,
                            UserMsg = order.Name,
                            Context = order
                        };

                        _engine.modifyOrder(stopLimitModify);
                        break;

                    default:
                        throw new NotSupportedException($"Rithmic does not support order type '{order.OrderType}' in the current modify adapter.");
                }

                // Set only after modifyOrder returns. An unsupported type throws before this point
                // and leaves the state unchanged.
                order.OrderState = OrderState.ChangeSubmitted;
                PublishOrder(order);
            });
        }

        /// <summary>
        /// Builds a historical bar request without sending it. Only Minute, Second, Tick, Daily and
        /// Weekly bar types are ever set; Hour, Month and other series types are expressed through
        /// them.
        /// </summary>
        public IRequest GetHistoricalDataRequest(DataSeriesParams dataSeriesParams, DateTime startDate, DateTime endDate)
        {
            string exchange = ResolveExchange(dataSeriesParams.Instrument);
            string symbol = ResolveSymbol(dataSeriesParams.Instrument);
            // Original exchange and symbol record the instrument as requested, with the resolved
            // symbol used when Instrument is null. IsContinuousContractAlias needs both an alias
            // symbol and a non-default continuous merge mode.
            Models.Request.HistoricalDataRequest request = new Models.Request.HistoricalDataRequest
            {
                Exchange = exchange,
                Symbol = symbol,
                OriginalExchange = exchange,
                OriginalSymbol = dataSeriesParams.Instrument?.Symbol ?? symbol,
                IsContinuousContractAlias = IsRithmicContinuousAliasSymbol(symbol)
                    && dataSeriesParams.ContinuousFuturesMergeMode != default,
                StartDate = startDate,
                EndDate = endDate
            };

            switch (dataSeriesParams.DataSeriesType)
            {
                case DataSeriesType.Minute:
                    request.BarType = "Minute";
                    request.BarValue = dataSeriesParams.DataSeriesValue;
                    break;

                // Hours become minute bars: a value of 4 requests 240-minute bars, and a value of
                // 0 or less is lifted to 1, giving 60.
                case DataSeriesType.Hour:
                    request.BarType = "Minute";
                    request.BarValue = Math.Max(1, dataSeriesParams.DataSeriesValue) * 60;
                    break;

                case DataSeriesType.Second:
                    request.BarType = "Second";
                    request.BarValue = dataSeriesParams.DataSeriesValue;
                    break;

                case DataSeriesType.Tick:
                    request.BarType = "Tick";
                    request.BarValue = dataSeriesParams.DataSeriesValue;
                    break;

                // Daily and weekly requests always use a bar value of 1 and ignore
                // DataSeriesValue.
                case DataSeriesType.Day:
                    request.BarType = "Daily";
                    request.BarValue = 1;
                    break;

                case DataSeriesType.Week:
                    request.BarType = "Weekly";
                    request.BarValue = 1;
                    break;

                // Months are requested as daily bars, and BarMonths travels with the request so
                // the daily bars can be grouped into months locally.
                case DataSeriesType.Month:
                    request.BarType = "Daily";
                    request.BarValue = 1;
                    request.BarMonths = HistoricalDataManager.BarMonths(dataSeriesParams);
                    LogController.PrintDebug("[RITHMIC] Monthly historical bars use daily Rithmic bars aggregated locally.");
                    break;

                // Any other series type falls back to 1-minute bars.
                default:
                    request.BarType = "Minute";
                    request.BarValue = 1;
                    break;
            }

            LogController.PrintDebug($"[RITHMIC] Created historical data request: {request.Exchange} {request.Symbol} {request.BarValue}-{request.BarType} from {startDate:yyyy-MM-dd HH:mm:ss} to {endDate:yyyy-MM-dd HH:mm:ss}");
            return request;
        }
    }
}
