/*
 * Turns Rithmic API callbacks into the client's order, position, account and market-depth events.
 * Order-book callbacks rebuild a per-symbol depth state under its own lock and publish a snapshot
 * after leaving it. Live order and PnL callbacks share _stateLock with the replay handlers: each
 * live update is queued until the matching replay completes, and the completion methods then flush
 * the queue. Cancel rejections drive a counted retry loop that runs in the background and ends in
 * cancelled, still working, or another retry. Bracket callbacks record parent order numbers and
 * ask for a throttled open-order replay.
 */
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.MarketDepth;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Order = GalteVan.Core.Market.Order;

namespace GalteVan.Core.DataProviders.Rithmic
{
    public partial class RithmicClient : IDataProviderClient,
        IMarketDepthProvider,
        IStreamingMarketDepthProvider
    {
        /// <summary>
        /// Handles a whole-book callback, so both ladders are replaced rather than merged. The
        /// state is changed and the snapshot built inside state.Sync, and
        /// PublishMarketDepthSnapshot runs after the lock is released. A null callback is ignored
        /// before anything is noted or created.
        /// </summary>
        public void OnLimitOrderBook(com.omnesys.rapi.OrderBookInfo oInfo)
        {
            if (oInfo == null)
            {
                return;
            }
            NoteMarketDataCallback("order-book", oInfo.Exchange, oInfo.Symbol);
            RithmicDepthState state = EnsureDepthState(oInfo.Exchange, oInfo.Symbol);
            GalteVan.Core.DataProviders.MarketDepth.MarketDepthSnapshot snapshot = null;
            // A non-zero RpCode is taken to mean full depth is unavailable. The ladders are
            // emptied and the flags set so the forced snapshot stands for top of book only. The
            // waiting FullDepthSnapshot is completed only when that snapshot reports
            // IsTopOfBookOnly.
            if (oInfo.RpCode != 0)
            {
                lock (state.Sync)
                {
                    state.Bids.Clear();
                    state.Asks.Clear();
                    state.HasSnapshot = false;
                    state.FullDepthReady = false;
                    state.FullDepthUnavailable = true;
                    snapshot = UpdateSnapshotLocked(state, forcePublish: true);
                    if (snapshot?.IsTopOfBookOnly == true)
                    {
                        state.FullDepthSnapshot.TrySetResult(snapshot);
                    }
                }
                LogController.PrintDebug(
                    "[RITHMIC-DEPTH] Full depth unavailable for " +
                    state.Exchange + ":" + state.Symbol +
                    "; using top of book (Level I); RpCode=" + (oInfo.RpCode));
                // Even on the fallback path, listeners hear nothing unless the snapshot actually
                // carries depth.
                if (snapshot?.HasDepth == true)
                {
                    PublishMarketDepthSnapshot(state, snapshot);
                }
                return;
            }
            lock (state.Sync)
            {
                state.Bids.Clear();
                state.Asks.Clear();
                if (oInfo.Bids != null)
                {
                    foreach (com.omnesys.rapi.BidInfo bid in oInfo.Bids)
                    {
                        // A null level entry is not skipped: it is passed on as a NaN price with
                        // zero size and order count, and ApplyLevelUpdateLocked decides what to do
                        // with it.
                        ApplyLevelUpdateLocked(state.Bids, bid?.Price ?? double.NaN, bid?.Size ?? 0, bid?.NumOrders ?? 0);
                    }
                }
                if (oInfo.Asks != null)
                {
                    foreach (com.omnesys.rapi.AskInfo ask in oInfo.Asks)
                    {
                        ApplyLevelUpdateLocked(state.Asks, ask?.Price ?? double.NaN, ask?.Size ?? 0, ask?.NumOrders ?? 0);
                    }
                }
                state.HasSnapshot = true;
                state.FullDepthReady = true;
                state.FullDepthUnavailable = false;
                snapshot = UpdateSnapshotLocked(state, forcePublish: true);
                // Unlike the fallback path, any non-null snapshot completes the waiting full-depth
                // request here.
                if (snapshot != null)
                {
                    state.FullDepthSnapshot.TrySetResult(snapshot);
                }
            }
            if (snapshot?.HasDepth == true)
            {
                LogController.PrintDebug("[RITHMIC-DEPTH] Initial order book snapshot received for " + state.Exchange + ":" + state.Symbol);
                PublishMarketDepthSnapshot(state, snapshot);
            }
        }

        /// <summary>
        /// Live order-line updates treat a missing status as working. Until the open-order replay
        /// finishes, they are queued instead of published.
        /// </summary>
        public void OnLineUpdate(com.omnesys.rapi.LineInfo oInfo)
        {
            Order order = CreateOrUpdateOrderFromLineInfo(oInfo, assumeWorkingWhenStateMissing: true);
            PublishOrQueueOrder(order);
        }

        /// <summary>
        /// openOnly tells the open-orders replay apart from the all-orders replay. A non-zero
        /// RpCode is only logged, and any orders in the reply are still processed. Replay results
        /// go straight to PublishOrder, bypassing the queue that holds live updates.
        /// </summary>
        public void OnOrderReplay(com.omnesys.rapi.OrderReplayInfo oInfo, bool openOnly)
        {
            // For a null oInfo the lifted comparison null != 0 is true, so the log shows RpCode
            // -1.
            if (oInfo?.RpCode != 0)
            {
                LogController.PrintDebug($"[RITHMIC] {(openOnly ? "replayOpenOrders" : "replayAllOrders")} returned RpCode {oInfo?.RpCode ?? -1}.");
            }
            if (oInfo?.Orders == null)
            {
                // An empty open-orders replay must still mark replay complete. Otherwise every
                // queued live order update would stay held.
                if (openOnly)
                {
                    CompleteOrderReplay();
                }
                return;
            }
            foreach (com.omnesys.rapi.LineInfo lineInfo in oInfo.Orders)
            {
                Order order = CreateOrUpdateOrderFromLineInfo(lineInfo, assumeWorkingWhenStateMissing: openOnly);
                // The all-orders replay contributes only orders that are not in a working state.
                // Working ones are skipped, and in that mode a missing status is not assumed to be
                // working.
                if (!openOnly && IsWorkingOrderState(order?.OrderState ?? OrderState.Unknown))
                {
                    continue;
                }
                PublishOrder(order);
            }
            if (openOnly)
            {
                CompleteOrderReplay();
            }
        }

        /// <summary>
        /// Rebuilds an order from each replayed fill report and publishes it at once. Execution
        /// replay sets no completion flag and does not release any queue.
        /// </summary>
        public void OnExecutionReplay(com.omnesys.rapi.ExecutionReplayInfo oInfo)
        {
            if (oInfo?.RpCode != 0)
            {
                LogController.PrintDebug($"[RITHMIC] replayExecutions returned RpCode {oInfo?.RpCode ?? -1}.");
            }
            if (oInfo?.Executions == null)
            {
                return;
            }
            foreach (com.omnesys.rapi.OrderFillReport fillReport in oInfo.Executions)
            {
                Order order = CreateOrUpdateOrderFromFillReport(fillReport);
                PublishOrder(order);
            }
        }

        /// <summary>
        /// Applies every replayed PnL record and then completes the PnL replay, which flushes live
        /// updates queued meanwhile. It completes even when the list is missing, so live updates
        /// are never held indefinitely.
        /// </summary>
        public void OnPnlReplay(com.omnesys.rapi.PnlReplayInfo oInfo)
        {
            if (oInfo?.RpCode != 0)
            {
                LogController.PrintDebug($"[RITHMIC] replayPnl returned RpCode {oInfo?.RpCode ?? -1}.");
            }
            if (oInfo?.PnlInfoList == null)
            {
                CompletePnlReplay();
                return;
            }
            foreach (com.omnesys.rapi.PnlInfo pnlInfo in oInfo.PnlInfoList)
            {
                ApplyPnlInfo(pnlInfo);
            }
            CompletePnlReplay();
        }

        /// <summary>
        /// The check is made under _stateLock, matching CompletePnlReplay. A live update either
        /// lands in the queue before the flag flips or is applied directly after it, so replayed
        /// baseline values are applied before any queued live ones.
        /// </summary>
        public void OnPnlUpdate(com.omnesys.rapi.PnlInfo oInfo)
        {
            if (oInfo == null)
            {
                return;
            }
            lock (_stateLock)
            {
                if (!_pnlReplayCompleted)
                {
                    _pendingPnlUpdates.Add(oInfo);
                    return;
                }
            }
            ApplyPnlInfo(oInfo);
        }

        /// <summary>
        /// An open-order refresh is requested only when the replay added at least one parent order
        /// number not recorded before. Duplicates and blank numbers alone trigger nothing.
        /// </summary>
        public void OnBracketReplay(com.omnesys.rapi.BracketReplayInfo oInfo)
        {
            if (oInfo?.RpCode != 0)
            {
                LogController.PrintDebug($"[RITHMIC] replayBrackets returned RpCode {oInfo?.RpCode ?? -1}.");
            }
            if (RememberBracketInfos(oInfo?.Brackets) > 0)
            {
                RequestBracketDrivenOpenOrderReplay("bracket-replay-sync");
            }
        }

        /// <summary>
        /// Unlike the replay path, every non-null bracket update asks for a refresh, even when its
        /// parent is already known. The throttle may still drop the request.
        /// </summary>
        public void OnBracketUpdate(com.omnesys.rapi.BracketInfo oInfo)
        {
            if (oInfo == null)
            {
                return;
            }
            RememberBracketInfo(oInfo);
            RequestBracketDrivenOpenOrderReplay("bracket-update-sync");
            LogController.PrintDebug("[RITHMIC] Bracket update received; requested open-order refresh.");
        }

        /// <summary>
        /// Counts only newly recorded parents. For example, brackets with parent numbers "A", "A"
        /// and a blank one return 1: the second "A" is a duplicate and the blank is rejected.
        /// </summary>
        private int RememberBracketInfos(IEnumerable<com.omnesys.rapi.BracketInfo> brackets)
        {
            if (brackets == null)
            {
                return 0;
            }
            int added = 0;
            foreach (com.omnesys.rapi.BracketInfo bracket in brackets)
            {
                if (RememberBracketInfo(bracket))
                {
                    added++;
                }
            }
            return added;
        }

        /// <summary>
        /// Numbers are trimmed first, so " 123 " and "123" count as the same parent. Add returns
        /// false for a number already recorded, which is what keeps duplicates out of the count.
        /// </summary>
        private bool RememberBracketInfo(com.omnesys.rapi.BracketInfo bracket)
        {
            string parentOrderNum = bracket?.OrderNum?.Trim();
            if (string.IsNullOrWhiteSpace(parentOrderNum))
            {
                return false;
            }
            lock (_stateLock)
            {
                return _knownBracketParentOrderNums.Add(parentOrderNum);
            }
        }

        /// <summary>
        /// The timestamp is checked and stamped inside one lock, so of several callers within
        /// BracketOpenOrderRefreshThrottle only the first gets through. Later ones are dropped, not
        /// deferred. The replay request itself is made after the lock is released.
        /// </summary>
        private void RequestBracketDrivenOpenOrderReplay(string reason)
        {
            lock (_stateLock)
            {
                DateTime now = DateTime.UtcNow;
                if (now - _lastBracketOpenOrderRefreshUtc < BracketOpenOrderRefreshThrottle)
                {
                    return;
                }
                _lastBracketOpenOrderRefreshUtc = now;
            }
            RequestOpenOrdersReplay(reason, includeBrackets: false);
        }

        /// <summary>
        /// A fill ends any cancel-retry counting for the order before it is published or queued.
        /// </summary>
        public void OnFillReport(com.omnesys.rapi.OrderFillReport oReport)
        {
            Order order = CreateOrUpdateOrderFromFillReport(oReport);
            ClearCancelRetryState(order);
            PublishOrQueueOrder(order);
        }

        public void OnCancelReport(com.omnesys.rapi.OrderCancelReport oReport)
        {
            Order order = CreateOrUpdateOrderFromOrderReport(oReport, OrderState.Cancelled);
            ClearCancelRetryState(order);
            PublishOrQueueOrder(order);
        }

        /// <summary>
        /// A cancel rejection has three outcomes. Text saying the order was not found marks it
        /// cancelled locally. Attempts 1 and 2 schedule a retry. Any later attempt gives up and
        /// marks the order working again. Every path that is not "not found" first requests an
        /// open-orders replay that includes brackets.
        /// </summary>
        public void OnNotCancelledReport(com.omnesys.rapi.OrderNotCancelledReport oReport, string dump = null)
        {
            if (oReport == null)
            {
                return;
            }
            // string.Join treats a null dump as an empty string, so the text is then the report
            // type followed by a single space.
            string failureText = string.Join(" ", new[] { oReport.ReportType, dump });
            if (IsRithmicOrderNotFoundCancelFailure(failureText))
            {
                Order missingOrder = CreateOrUpdateOrderFromOrderReport(oReport, OrderState.Cancelled);
                missingOrder.Comment = "Rithmic reported the order was not found during cancel; reconciled locally.";
                ClearCancelRetryState(missingOrder);
                PublishOrQueueOrder(missingOrder);
                LogController.Print($"[RITHMIC-CANCEL] Broker order not found during cancel. Marked local order cancelled. Guid={missingOrder.Guid}, RealGuid={missingOrder.RealGuid}, Sid={missingOrder.Sid}", true);
                return;
            }
            // CancelSubmitted is what listeners see while a retry is pending.
            Order order = CreateOrUpdateOrderFromOrderReport(oReport, OrderState.CancelSubmitted);
            int retryAttempt = RegisterCancelRetryAttempt(order);
            RequestOpenOrdersReplay($"cancel-not-cancelled-{retryAttempt}", includeBrackets: true);
            // Trace: the first rejection gets attempt 1 and a retry after 350 ms, the second gets
            // attempt 2 and a retry after 1 s, and the third gets attempt 3 and falls through to
            // give up. An order with no lookup key gets 3 at once and never retries.
            if (retryAttempt <= 2)
            {
                order.Comment = $"Rithmic did not cancel the order yet; retry {retryAttempt}/2 queued.";
                PublishOrQueueOrder(order);
                ScheduleCancelRetry(oReport.Account, order, retryAttempt);
                return;
            }
            // The counter is cleared before the order is reverted to Working, so a later cancel of
            // the same order starts again from attempt 1.
            ClearCancelRetryState(order);
            order.OrderState = OrderState.Working;
            order.Comment = "Rithmic rejected the cancel after retries; order is still working.";
            PublishOrQueueOrder(order);
            LogController.Print($"[RITHMIC-CANCEL] Cancel was not accepted after 2 retry attempt(s). Order remains working. Guid={order.Guid}, RealGuid={order.RealGuid}, Sid={order.Sid}", true);
        }

        public void OnRejectReport(com.omnesys.rapi.OrderRejectReport oReport)
        {
            Order order = CreateOrUpdateOrderFromOrderReport(oReport, OrderState.Rejected);
            ClearCancelRetryState(order);
            PublishOrQueueOrder(order);
        }

        /// <summary>
        /// The state is mapped from the report type alone, with zero fill counts and no extra text.
        /// Retry counting is cleared only when the mapped state is final.
        /// </summary>
        public void OnStatusReport(com.omnesys.rapi.OrderStatusReport oReport)
        {
            Order order = CreateOrUpdateOrderFromOrderReport(
                oReport,
                MapOrderState(oReport?.ReportType, 0, 0, null, true));
            if (IsFinalOrderState(order.OrderState))
            {
                ClearCancelRetryState(order);
            }
            PublishOrQueueOrder(order);
        }

        /// <summary>
        /// Every modify report leaves the order in the Working state.
        /// </summary>
        public void OnModifyReport(com.omnesys.rapi.OrderModifyReport oReport)
        {
            Order order = CreateOrUpdateOrderFromOrderReport(oReport, OrderState.Working);
            PublishOrQueueOrder(order);
        }

        /// <summary>
        /// Follows the same rules as status reports: the state comes from the report type, and the
        /// retry counter is cleared only on a final state.
        /// </summary>
        public void OnFailureReport(com.omnesys.rapi.OrderFailureReport oReport)
        {
            Order order = CreateOrUpdateOrderFromOrderReport(
                oReport,
                MapOrderState(oReport?.ReportType, 0, 0, null, true));
            if (IsFinalOrderState(order.OrderState))
            {
                ClearCancelRetryState(order);
            }
            PublishOrQueueOrder(order);
        }

        /// <summary>
        /// The counter is keyed by the order's first lookup key and incremented under _stateLock,
        /// starting from 0 when absent. Returning 3 for a keyless order puts it straight past the
        /// two-retry limit.
        /// </summary>
        private int RegisterCancelRetryAttempt(Order order)
        {
            string key = BuildCancelRetryKey(order);
            if (string.IsNullOrWhiteSpace(key))
            {
                return 3;
            }
            lock (_stateLock)
            {
                _cancelRetryAttemptsByOrderKey.TryGetValue(key, out int current);
                int next = current + 1;
                _cancelRetryAttemptsByOrderKey[key] = next;
                return next;
            }
        }

        /// <summary>
        /// Removes the counters under every lookup key the order currently has, not just the first.
        /// This way a counter registered under whichever key came first at that time is still
        /// found. RealId and Id count as keys only when positive.
        /// </summary>
        private void ClearCancelRetryState(Order order)
        {
            if (order == null)
            {
                return;
            }
            lock (_stateLock)
            {
                IEnumerable<string> keys = EnumerateOrderLookupKeys(
                    order.Sid,
                    order.RealGuid,
                    order.Guid,
                    order.RealId > 0 ? order.RealId.ToString(CultureInfo.InvariantCulture) : null,
                    order.Id > 0 ? order.Id.ToString(CultureInfo.InvariantCulture) : null)
                    .ToList();
                foreach (string key in keys)
                {
                    _cancelRetryAttemptsByOrderKey.Remove(key);
                }
            }
        }

        /// <summary>
        /// Passes candidates in the order Sid, RealGuid, Guid, RealId, Id and keeps the first one
        /// EnumerateOrderLookupKeys yields, or null if it yields none. Positive numeric ids are
        /// rendered with the invariant culture.
        /// </summary>
        private static string BuildCancelRetryKey(Order order)
        {
            return EnumerateOrderLookupKeys(
                    order?.Sid,
                    order?.RealGuid,
                    order?.Guid,
                    order?.RealId > 0 ? order.RealId.ToString(CultureInfo.InvariantCulture) : null,
                    order?.Id > 0 ? order.Id.ToString(CultureInfo.InvariantCulture) : null)
                .FirstOrDefault();
        }

        /// <summary>
        /// Runs the retry as a fire-and-forget task on a clone of the order, capturing the order
        /// number and account id before the delay. Attempt 1 waits 350 ms and later attempts wait 1
        /// s.
        /// </summary>
        private void ScheduleCancelRetry(com.omnesys.rapi.AccountInfo reportAccount, Order order, int retryAttempt)
        {
            if (order == null)
            {
                return;
            }
            Order retryOrder = (Order)order.Clone();
            string orderNum = ResolveOrderNumber(retryOrder);
            string externalAccountId = retryOrder.ExternalAccountId;
            TimeSpan retryDelay = retryAttempt <= 1
                ? TimeSpan.FromMilliseconds(350)
                : TimeSpan.FromSeconds(1);
            _ = Task.Run(async () =>
            {
                await Task.Delay(retryDelay).ConfigureAwait(false);
                try
                {
                    // Connection, engine and order number are re-checked after the delay, because
                    // the session may have changed while waiting.
                    if (!_isConnected || _engine == null || string.IsNullOrWhiteSpace(orderNum))
                    {
                        return;
                    }
                    // Account fallback order: the account on the rejection report, then a lookup
                    // by the order's external account id, then the primary account.
                    com.omnesys.rapi.AccountInfo account = reportAccount ?? FindAccountInfo(externalAccountId) ?? _primaryAccount;
                    if (account == null)
                    {
                        LogController.PrintDebug("[RITHMIC-CANCEL] Cancel retry skipped because account information is unavailable.");
                        return;
                    }
                    _engine.cancelOrder(
                        account,
                        orderNum,
                        com.omnesys.rapi.Constants.ORDER_ENTRY_TYPE_MANUAL,
                        string.Empty,
                        retryOrder.Name ?? "GalteVan cancel retry",
                        retryOrder);
                    RequestOpenOrdersReplay($"cancel-retry-{retryAttempt}-sent", includeBrackets: true);
                }
                catch (Exception retryEx) when (IsRithmicOrderNotFoundCancelFailure(retryEx.Message))
                {
                    ReconcileMissingBrokerOrder(retryOrder, retryEx.Message);
                }
                catch (Exception retryEx)
                {
                    LogController.PrintDebug("[RITHMIC-CANCEL] Cancel retry skipped: " + retryEx.Message);
                    RequestOpenOrdersReplay($"cancel-retry-{retryAttempt}-failed", includeBrackets: true);
                }
            });
        }

        /// <summary>
        /// The flag flip and the queue snapshot happen under the same lock that PublishOrQueueOrder
        /// checks. Each update is therefore either queued and flushed here in arrival order, or
        /// published directly afterwards. Publishing itself runs outside the lock.
        /// </summary>
        private void CompleteOrderReplay()
        {
            List<Order> pendingOrders;
            lock (_stateLock)
            {
                _orderReplayCompleted = true;
                pendingOrders = _pendingOrderUpdates.ToList();
                _pendingOrderUpdates.Clear();
            }
            foreach (Order order in pendingOrders)
            {
                PublishOrder(order);
            }
        }

        /// <summary>
        /// Mirrors CompleteOrderReplay for PnL. Queued reports are applied in arrival order after
        /// the lock is released.
        /// </summary>
        private void CompletePnlReplay()
        {
            List<com.omnesys.rapi.PnlInfo> pendingPnlReports;
            lock (_stateLock)
            {
                _pnlReplayCompleted = true;
                pendingPnlReports = _pendingPnlUpdates.ToList();
                _pendingPnlUpdates.Clear();
            }
            foreach (com.omnesys.rapi.PnlInfo pnlInfo in pendingPnlReports)
            {
                ApplyPnlInfo(pnlInfo);
            }
        }

        /// <summary>
        /// A clone is queued rather than the instance the caller still holds, and the queue is only
        /// used before the open-order replay completes.
        /// </summary>
        private void PublishOrQueueOrder(Order order)
        {
            if (order == null)
            {
                return;
            }
            lock (_stateLock)
            {
                if (!_orderReplayCompleted)
                {
                    _pendingOrderUpdates.Add((Order)order.Clone());
                    return;
                }
            }
            PublishOrder(order);
        }

        /// <summary>
        /// Records the order before raising OrderStatusChanged, so listeners see it already
        /// remembered. It expects a non-null order, because it reads ExternalAccountId.
        /// </summary>
        private void PublishOrder(Order order)
        {
            RememberOrder(order);
            OrderStatusChanged?.Invoke(this, new Common.Response.OrderStatusChangedResponse
            {
                Order = order,
                ExternalAccountId = order.ExternalAccountId
            });
        }

        /// <summary>
        /// Called from the cancel-retry task when cancelOrder throws a not-found error. The
        /// exception message becomes the comment, and the order is published directly rather than
        /// through the replay queue.
        /// </summary>
        private void ReconcileMissingBrokerOrder(Order order, string reason)
        {
            if (order == null)
            {
                return;
            }
            order.OrderState = OrderState.Cancelled;
            order.Comment = string.IsNullOrWhiteSpace(reason)
                ? "Rithmic reported the order was not found during cancel; reconciled locally."
                : reason;
            PublishOrder(order);
            LogController.Print($"[RITHMIC-CANCEL] Broker order not found during cancel. Marked local order cancelled. Guid={order.Guid}, RealGuid={order.RealGuid}, Sid={order.Sid}", true);
        }

        /// <summary>
        /// Matches either phrase anywhere in the text, ignoring case. Null or whitespace input is
        /// never a match.
        /// </summary>
        private static bool IsRithmicOrderNotFoundCancelFailure(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            return text.Contains("order not found", StringComparison.OrdinalIgnoreCase)
                || text.Contains("not found from rithmic", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Messages without symbol and exchange are account-wide. Their fields are merged into a
        /// per-account state kept across calls, so a partial update keeps the values earlier
        /// messages set. Messages with a symbol or exchange are position-level: their PnL values
        /// are only logged, and the position row is updated.
        /// </summary>
        private void ApplyPnlInfo(com.omnesys.rapi.PnlInfo pnlInfo)
        {
            if (pnlInfo == null)
            {
                return;
            }
            bool accountChanged = false;
            string externalAccountId = ResolveAccountId(pnlInfo.Account);
            string accountContext = BuildAccountContext(pnlInfo.Account);
            bool isPositionUpdate = !string.IsNullOrWhiteSpace(pnlInfo.Symbol) || !string.IsNullOrWhiteSpace(pnlInfo.Exchange);
            RithmicValueUpdate<double> closedPnlUpdate = ReadIgnorableDoubleUpdate(pnlInfo.ClosedPnl);
            RithmicValueUpdate<double> openPnlUpdate = ReadIgnorableDoubleUpdate(pnlInfo.OpenPnl);
            RithmicValueUpdate<double> accountBalanceUpdate = ReadIgnorableDoubleUpdate(pnlInfo.AccountBalance);
            RithmicValueUpdate<double> availableBuyingPowerUpdate = ReadIgnorableDoubleUpdate(pnlInfo.AvailableBuyingPower);
            double? realized = null;
            double? unrealized = null;
            double? accountBalance = null;
            double? availableBalance = null;
            double? startingCapital = null;

            // Account-wide values are merged into stored state so that an update carrying only one
            // field does not blank the others.
            if (!isPositionUpdate)
            {
                // Updates without symbol/exchange carry account-wide values; the others update the position row only.
                lock (_stateLock)
                {
                    if (!_accountPnlStatesByAccount.TryGetValue(accountContext, out RithmicAccountPnlState accountState))
                    {
                        accountState = new RithmicAccountPnlState();
                        _accountPnlStatesByAccount[accountContext] = accountState;
                    }
                    ApplyRithmicDoubleUpdate(closedPnlUpdate, value => accountState.Realized = value);
                    ApplyRithmicDoubleUpdate(openPnlUpdate, value => accountState.Unrealized = value);
                    ApplyRithmicDoubleUpdate(accountBalanceUpdate, value => accountState.AccountBalance = value);
                    ApplyRithmicDoubleUpdate(availableBuyingPowerUpdate, value => accountState.AvailableBalance = value);
                    // Starting capital is derived as balance minus realized PnL. For example, a
                    // balance of 50,250 and realized 250 give 50,000, which is remembered per
                    // account. Later messages lacking either value reuse that figure. A cleared
                    // balance removes it.
                    if (accountBalanceUpdate.Clear)
                    {
                        accountState.StartingCapital = null;
                        _startingCapitalByAccount.Remove(accountContext);
                    }
                    else if (accountState.AccountBalance.HasValue && accountState.Realized.HasValue)
                    {
                        accountState.StartingCapital = accountState.AccountBalance.Value - accountState.Realized.Value;
                        _startingCapitalByAccount[accountContext] = accountState.StartingCapital.Value;
                    }
                    else if (_startingCapitalByAccount.TryGetValue(accountContext, out double rememberedStartingCapital))
                    {
                        accountState.StartingCapital = rememberedStartingCapital;
                    }
                    realized = accountState.Realized;
                    unrealized = accountState.Unrealized;
                    accountBalance = accountState.AccountBalance;
                    availableBalance = accountState.AvailableBalance;
                    startingCapital = accountState.StartingCapital;
                }
            }
            else
            {
                // Position-level values come only from this message and are not stored. They feed
                // the probe log and nothing else.
                realized = closedPnlUpdate.Use ? closedPnlUpdate.Value : null;
                unrealized = openPnlUpdate.Use ? openPnlUpdate.Value : null;
            }
            LogPnlSyncProbe(externalAccountId, pnlInfo.Exchange, pnlInfo.Symbol, isPositionUpdate, realized, unrealized, accountBalance, startingCapital);
            if (!isPositionUpdate)
            {
                // An account event is raised only when at least one of realized, unrealized,
                // starting capital or available balance is known. A balance alone does not
                // qualify.
                if (realized.HasValue || unrealized.HasValue || startingCapital.HasValue || availableBalance.HasValue)
                {
                    AccountChanged?.Invoke(this, new Common.Response.AccountChangedResponse
                    {
                        Realized = realized,
                        Unrealized = unrealized,
                        StartingCapital = startingCapital,
                        AvailableBalance = availableBalance,
                        ExternalAccountId = externalAccountId,
                        ExternalAccountCurrency = ResolveAccountCurrency()
                    });
                    accountChanged = true;
                }
            }
            // A message with an exchange but a blank symbol counts as a position update, yet
            // produces neither a position event nor an account event.
            if (isPositionUpdate && !string.IsNullOrWhiteSpace(pnlInfo.Symbol))
            {
                Position position = CreateOrUpdatePositionFromPnlInfo(pnlInfo);
                if (position != null)
                {
                    PositionChanged?.Invoke(this, new Common.Response.PositionChangedResponse
                    {
                        Position = position,
                        ExternalAccountId = externalAccountId
                    });
                }
            }
            // An account-wide message with no usable values still raises a bare AccountChanged
            // carrying only the account id and currency.
            if (!accountChanged && !isPositionUpdate)
            {
                AccountChanged?.Invoke(this, new Common.Response.AccountChangedResponse
                {
                    ExternalAccountId = externalAccountId,
                    ExternalAccountCurrency = ResolveAccountCurrency()
                });
            }
        }

        /// <summary>
        /// Raises an account event only when the threshold value can be read. The threshold time is
        /// converted only when its field is positive, with zero passed as the second argument to
        /// ConvertTimestamp.
        /// </summary>
        private void ApplyAutoLiquidateInfo(com.omnesys.rapi.AutoLiquidateInfo autoLiquidateInfo)
        {
            if (autoLiquidateInfo == null)
            {
                return;
            }
            double? liquidationThreshold = ReadIgnorableDouble(autoLiquidateInfo.AutoLiquidateThresholdCurrentValue);
            if (!liquidationThreshold.HasValue)
            {
                return;
            }
            DateTime? liquidationThresholdTime = null;
            int? thresholdSsboe = ReadIgnorableInt(autoLiquidateInfo.AutoLiquidateThresholdCurrentValueSsboe);
            if (thresholdSsboe.HasValue && thresholdSsboe.Value > 0)
            {
                liquidationThresholdTime = ConvertTimestamp(thresholdSsboe.Value, 0);
            }
            AccountChanged?.Invoke(this, new Common.Response.AccountChangedResponse
            {
                AutoLiquidateThreshold = liquidationThreshold,
                AutoLiquidateThresholdTime = liquidationThresholdTime,
                ExternalAccountId = ResolveAccountId(autoLiquidateInfo.Account),
                ExternalAccountCurrency = ResolveAccountCurrency()
            });
        }

        /// <summary>
        /// Every account is reported in the same fixed currency.
        /// </summary>
        private string ResolveAccountCurrency()
        {
            return "USD";
        }

        /// <summary>
        /// Positions are keyed by account, exchange and symbol. A new row is created only when the
        /// message sets or clears a quantity; otherwise null is returned and no event follows. An
        /// existing row is mutated under _stateLock and the same shared instance is returned.
        /// </summary>
        private Position CreateOrUpdatePositionFromPnlInfo(com.omnesys.rapi.PnlInfo pnlInfo)
        {
            string key = BuildPositionKey(ResolveAccountId(pnlInfo.Account), pnlInfo.Exchange, pnlInfo.Symbol);
            lock (_stateLock)
            {
                RithmicValueUpdate<long> positionUpdate = ReadIgnorableLongUpdate(pnlInfo.Position);
                RithmicValueUpdate<double> avgOpenFillPriceUpdate = ReadIgnorableDoubleUpdate(pnlInfo.AvgOpenFillPrice);
                RithmicValueUpdate<double> positionUnrealizedUpdate = ReadIgnorableDoubleUpdate(pnlInfo.OpenPnl);
                if (!_positionsByKey.TryGetValue(key, out Position position))
                {
                    if (!positionUpdate.Use && !positionUpdate.Clear)
                    {
                        return null;
                    }
                    position = new Position();
                    _positionsByKey[key] = position;
                }
                position.Instrument = ResolveInstrument(pnlInfo.Exchange, pnlInfo.Symbol);
                // The signed quantity splits into magnitude and side. For example, -3 becomes
                // Quantity 3 and Short, and 0 becomes Flat.
                if (positionUpdate.Use)
                {
                    long signedQuantity = positionUpdate.Value;
                    position.Quantity = Math.Abs(signedQuantity);
                    position.MarketPosition = signedQuantity > 0
                        ? MarketPosition.Long
                        : signedQuantity < 0
                            ? MarketPosition.Short
                            : MarketPosition.Flat;
                }
                else if (positionUpdate.Clear)
                {
                    position.Quantity = 0;
                    position.MarketPosition = MarketPosition.Flat;
                }
                // The average open fill price is written to both AverageEntryPrice and Price.
                // Clearing it zeroes both.
                if (avgOpenFillPriceUpdate.Use)
                {
                    position.AverageEntryPrice = avgOpenFillPriceUpdate.Value;
                    position.Price = avgOpenFillPriceUpdate.Value;
                }
                else if (avgOpenFillPriceUpdate.Clear)
                {
                    position.AverageEntryPrice = 0;
                    position.Price = 0;
                }
                if (positionUnrealizedUpdate.Use)
                {
                    position.Unrealized = positionUnrealizedUpdate.Value;
                }
                else if (positionUnrealizedUpdate.Clear)
                {
                    position.Unrealized = null;
                }
                return position;
            }
        }

        /// <summary>
        /// When OriginalOrderNum is set, neither the tag nor the Context order is passed for lookup
        /// or identity, and the last argument to GetOrCreateOrder is false. A null lineInfo yields
        /// zero prices, quantities and timestamps.
        /// </summary>
        private Order CreateOrUpdateOrderFromLineInfo(com.omnesys.rapi.LineInfo lineInfo, bool assumeWorkingWhenStateMissing = true)
        {
            string tag = string.IsNullOrWhiteSpace(lineInfo?.OriginalOrderNum) ? lineInfo?.Tag : null;
            Order order = GetOrCreateOrder(
                lineInfo?.OrderNum,
                tag,
                string.IsNullOrWhiteSpace(lineInfo?.OriginalOrderNum) ? lineInfo?.Context as Order : null,
                string.IsNullOrWhiteSpace(lineInfo?.OriginalOrderNum));
            // If the account cannot be resolved, the order keeps its previous ExternalAccountId.
            order.ExternalAccountId = ResolveAccountId(lineInfo?.Account) ?? order.ExternalAccountId;
            ApplyOrderIdentity(
                order,
                lineInfo?.Exchange,
                lineInfo?.Symbol,
                lineInfo?.OrderNum,
                tag,
                lineInfo?.CurrentSequenceNumber,
                lineInfo?.InitialSequenceNumber,
                lineInfo?.ExchOrdId);
            ApplyOrderCommon(
                order,
                lineInfo?.BuySellType,
                lineInfo?.OrderType,
                lineInfo?.PriceToFill ?? 0,
                lineInfo?.TriggerPrice ?? 0,
                lineInfo?.AvgFillPrice ?? 0,
                lineInfo?.Filled ?? 0,
                lineInfo?.QuantityToFill ?? 0,
                lineInfo?.Status,
                lineInfo?.CompletionReason,
                lineInfo?.Ssboe ?? 0,
                lineInfo?.Usecs ?? 0,
                assumeWorkingWhenStateMissing);
            ApplyOrderLinkage(order, lineInfo?.OriginalOrderNum, lineInfo?.LinkedOrderNums);
            // A non-blank completion reason overwrites any comment already on the order.
            if (!string.IsNullOrWhiteSpace(lineInfo?.CompletionReason))
            {
                order.Comment = lineInfo.CompletionReason;
            }
            return order;
        }
    }
}
