/*
 * Copies leader orders to follower accounts and decides how each leader order update is handled.
 * ProcessFastMarketOrderUpdate sorts each update into one of these paths: an immediate copy of a
 * working market order, a synchronous copy on fill, mirroring of a protective child order, or a
 * warning. _fastMarketCopiedOrders is the state shared between updates, and it stops a fast-copied
 * order from being copied again when it fills. ProcessOrderQueueAsync drains pending working-order
 * mutations ahead of queued copy orders. ProcessCopyOrderAsync sends each copy order to all active
 * followers in parallel through CopyToFollowerAsync, which checks, sizes, caps, normalizes, builds
 * through PrepareFollowerOrder and submits with retries. The source margin-mode and
 * settlement-currency resolvers are kept alongside.
 */
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.DataProviders.Kucoin.Enums;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.TradeCopier
{
    public partial class TradeCopierEngine
    {
        /// <summary>
        /// Each call takes the first matching branch and stops: fast copy, fill, protective working
        /// order, protective final state, then the warning for a fast copy whose leader ended
        /// unfilled.
        /// </summary>
        private void ProcessFastMarketOrderUpdate(Order order, OrderChangeAction changeAction)
        {
            if (order == null)
            {
                return;
            }

            // The source id is resolved once and is the key into _fastMarketCopiedOrders, so the
            // fast path, the Filled check and the final-state warning all look up the same entry.
            var sourceOrderId = ResolveSourceOrderId(order);
            if (ShouldFastCopyMarketOrder(order, changeAction))
            {
                // An order is marked as fast-copied only when ProcessOrder reports success. An
                // unmarked order is copied again synchronously when its Filled event arrives.
                // TryAdd keeps the first timestamp if the same order is added twice.
                if (ProcessOrder(order, isClosed: false, asyncEnqueue: true))
                {
                    _fastMarketCopiedOrders.TryAdd(sourceOrderId, DateTime.Now);
                }

                return;
            }

            // This point is reached by limit and stop orders, protective children, non-working
            // states and other change actions.
            var isFilledEvent = order.OrderState == OrderState.Filled;

            if (isFilledEvent)
            {
                // A market order already copied on its first working update must not submit
                // a second follower order on Filled. If that update was missed, fall back to
                // the synchronous path below.
                if (_fastMarketCopiedOrders.ContainsKey(sourceOrderId))
                {
                    return;
                }

                // isClosed: true with synchronous processing. This is the fallback for any fill
                // whose working update was not fast-copied.
                ProcessOrder(order, isClosed: true, asyncEnqueue: false);
                return;
            }

            // This covers only working protective children of type Market, StopMarket or
            // StopLimit. A filled protective child was already handled above.
            if (ShouldMirrorProtectiveWorkingOrder(order))
            {
                // An Add creates a new follower copy. Any other action changes the follower order
                // that is already mirrored.
                if (changeAction == OrderChangeAction.Add)
                {
                    ProcessOrder(order, isClosed: false, asyncEnqueue: false);
                    return;
                }

                MirrorWorkingOrderChange(order, changeAction);
                return;
            }

            // A protective child that ended unfilled (cancelled, rejected, expired) cancels its
            // mirrored follower order.
            if (IsProtectiveChildOrder(order) && IsFinalOrderState(order.OrderState))
            {
                // Filled was returned earlier, so only unfilled final states of protective
                // children reach this point.
                MirrorWorkingOrderChange(order, changeAction);
                return;
            }

            // TryRemove both clears the entry and makes the warning fire once per order. For
            // example, a market order copied while Working and then Rejected logs once, because
            // its follower copy was already submitted.
            if (IsFinalOrderState(order.OrderState)
                && order.OrderState != OrderState.Filled
                && _fastMarketCopiedOrders.TryRemove(sourceOrderId, out _))
            {
                Log(
                    $"Fast market copy needs review: leader {order.OrderState} for {ResolveInstrumentSymbol(order.Instrument)}. Check follower position sync before continuing.",
                    LogLevel.Warning
                );
            }
        }

        /// <summary>
        /// Returns true only for a non-protective market order in a working state on Add or Update.
        /// Every other case returns false.
        /// </summary>
        private static bool ShouldFastCopyMarketOrder(Order order, OrderChangeAction changeAction)
        {
            if (order == null)
            {
                return false;
            }

            if (order.OrderType != OrderType.Market || IsProtectiveChildOrder(order))
            {
                return false;
            }

            // Remove and any other change action are excluded, even when the order is still
            // working.
            if (changeAction != OrderChangeAction.Add && changeAction != OrderChangeAction.Update)
            {
                return false;
            }

            return IsWorkingOrderState(order.OrderState);
        }

        /// <summary>
        /// Returns true only for a protective child in a working state of type Market, StopMarket
        /// or StopLimit. A protective limit order returns false here.
        /// </summary>
        private static bool ShouldMirrorProtectiveWorkingOrder(Order order)
        {
            if (order == null)
            {
                return false;
            }

            if (!IsWorkingOrderState(order.OrderState))
            {
                return false;
            }

            if (order.OrderType != OrderType.Market
                && order.OrderType != OrderType.StopMarket
                && order.OrderType != OrderType.StopLimit)
            {
                return false;
            }

            return IsProtectiveChildOrder(order);
        }

        /// <summary>
        /// Returns true when the order map holds a relationship for the source id and at least one
        /// follower record succeeded with a follower order id. A missing relationship or an empty
        /// snapshot gives false.
        /// </summary>
        private bool HasMirroredFollowerOrder(string sourceOrderId)
        {
            TradeCopyRelationship relationship = _orderMap.FindBySourceOrderId(sourceOrderId);
            if (relationship == null)
            {
                return false;
            }

            return relationship.GetFollowerSnapshot().Any(record => record.Success && !string.IsNullOrWhiteSpace(record.FollowerOrderId));
        }

        /// <summary>
        /// 处理订单队列
        /// </summary>
        private async Task ProcessOrderQueueAsync(CancellationToken cancellationToken)
        {
            Log("Order processing task started", LogLevel.Info);

            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Mutations take priority over copy orders. The queue holds ids and the
                    // dictionary holds the mutation itself. If an id's mutation is already gone
                    // from the dictionary, the id is dropped and the same pass falls through to
                    // the copy queue.
                    if (_workingOrderMutationQueue.TryDequeue(out string mutationId)
                        && _pendingWorkingOrderMutations.TryRemove(mutationId, out TradeCopierWorkingOrderMutation mutation))
                    {
                        await ProcessWorkingOrderMutationAsync(mutation, cancellationToken).ConfigureAwait(false);
                    }
                    else if (_orderQueue.TryDequeue(out CopyOrder copyOrder))
                    {
                        // Copy orders are handled one at a time, so the next one waits until every
                        // follower of this one has finished.
                        await ProcessCopyOrderAsync(copyOrder).ConfigureAwait(false);
                    }
                    else
                    {
                        // A 10 ms idle poll. A cancellation during the wait throws
                        // OperationCanceledException, which ends the loop below.
                        await Task.Delay(10, cancellationToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation thrown from inside mutation or copy processing also ends the
                    // loop.
                    break;
                }
                catch (Exception ex)
                {
                    Log($"Error in order processing loop: {ex.Message}", LogLevel.Error);
                    LogController.Print(ex.ToString(), true);
                    // A 100 ms pause after an unexpected error keeps a repeating failure from
                    // spinning the loop.
                    await Task.Delay(100, cancellationToken);
                }
            }

            Log("Order processing task stopped", LogLevel.Info);
        }

        /// <summary>
        /// Filters followers, skips the copy when the leader already ended unfilled, sends to all
        /// followers at once, then aggregates the results into the copy order, the order map and
        /// the statistics.
        /// </summary>
        private async Task ProcessCopyOrderAsync(CopyOrder copyOrder)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // The order is marked as processing before any skip, complete or fail mark, so every
            // exit leaves it in a final status.
            copyOrder.MarkProcessing();
            // A follower counts as active when it has a connection and neither its selection name
            // nor its connection name is paused. Disconnected followers stay in the list and fail
            // inside CopyToFollowerAsync.
            var activeFollowers = _followerAccounts
                .Where(account => account?.Connection != null && !IsFollowerPaused(FormatAccountSelectionName(account)) && !IsFollowerPaused(account.Connection.Name))
                .ToList();

            // No active followers counts as a skip, not a failure, so OnOrderFailed is not raised.
            if (activeFollowers.Count == 0)
            {
                copyOrder.MarkSkipped("All followers are paused or unavailable");
                _statistics.RecordSkippedCopy(copyOrder.ErrorMessage);

                if (_config.EnableDetailedLogging)
                {
                    Log($"Skipped: {copyOrder.Symbol} because all followers are paused or unavailable", LogLevel.Info);
                }

                return;
            }

            // A leader order that ended unfilled (rejected, cancelled, expired) before its copy is
            // made had no copy for MirrorWorkingOrderChange to cancel, so none is made.
            var sourceOrder = _masterAccount?.GetOrdersSnapshot().FirstOrDefault(order => ResolveSourceOrderId(order) == copyOrder.SourceOrderId);
            // If there is no master account or the order is not in its snapshot, copying goes
            // ahead. A Filled leader is always copied.
            if (sourceOrder != null && IsFinalOrderState(sourceOrder.OrderState) && sourceOrder.OrderState != OrderState.Filled)
            {
                copyOrder.MarkSkipped($"Leader order {sourceOrder.OrderState} before it was copied");
                _statistics.RecordSkippedCopy(copyOrder.ErrorMessage);
                return;
            }

            // The relationship is created before sending, so every follower result is recorded
            // against one entry for the source order.
            TradeCopyRelationship relationship = _orderMap.GetOrCreate(copyOrder);
            var tasks = new List<Task<TradeCopyFollowerRecord>>();
            foreach (var follower in activeFollowers)
            {
                // All follower tasks start before any is awaited, so they run at the same time.
                tasks.Add(CopyToFollowerAsync(follower, copyOrder));
            }

            // Task.WhenAll returns results in task order, which matches activeFollowers. The
            // indexed loop below relies on this. CopyToFollowerAsync reports failures in its
            // record rather than throwing.
            TradeCopyFollowerRecord[] results = await Task.WhenAll(tasks);

            foreach (TradeCopyFollowerRecord result in results)
            {
                relationship.RecordFollower(result);
            }

            // For example, with three followers of which two succeed, SuccessfulCopies is 2 and
            // FailedCopies is 1, and the order is marked completed.
            copyOrder.SuccessfulCopies = results.Count(r => r.Success);
            copyOrder.FailedCopies = results.Count(r => !r.Success);

            stopwatch.Stop();
            // The latency covers the whole fan-out, including each follower's retries and waits.
            copyOrder.LatencyMs = stopwatch.Elapsed.TotalMilliseconds;

            // Any single success completes the order. The failed followers were already recorded
            // one by one inside CopyToFollowerAsync.
            if (copyOrder.SuccessfulCopies > 0)
            {
                copyOrder.MarkCompleted();

                for (int followerIndex = 0; followerIndex < activeFollowers.Count; followerIndex++)
                {
                    TradeCopyFollowerRecord result = results[followerIndex];
                    if (result.Success)
                    {
                        // The statistics get the leader's quantity, not the converted follower
                        // quantity, together with each follower's own latency.
                        _statistics.RecordSuccessfulCopy(
                            result.FollowerAccountName,
                            copyOrder.InstrumentName,
                            copyOrder.Quantity,
                            result.LatencyMs
                        );
                    }
                }

                if (_config.LogSuccessfulOrders)
                {
                    Log(
                        $"Copied: {copyOrder.Action} {FormatOrderSize(copyOrder.Quantity, copyOrder.Instrument, ResolveImmediateMarketPrice(copyOrder), copyOrder.SourceNotional, copyOrder.SourceSettlementCurrency)} {copyOrder.Symbol} " +
                        $"to {copyOrder.SuccessfulCopies}/{activeFollowers.Count} accounts ({copyOrder.LatencyMs:F1}ms)",
                        LogLevel.Info
                    );
                }

                OnOrderCopied(copyOrder);
            }
            else
            {
                // Preserve only unique per-follower diagnostics.
                string failureReasons = string.Join(
                    "; ",
                    results.Where(result => !result.Success && !string.IsNullOrWhiteSpace(result.ErrorMessage))
                        .Select(result => result.ErrorMessage)
                        .Distinct(StringComparer.OrdinalIgnoreCase));

                // When every failure message was blank, only the plain text is used.
                copyOrder.MarkFailed(string.IsNullOrWhiteSpace(failureReasons)
                    ? "All followers failed"
                    : "All followers failed: " + failureReasons);

                if (_config.LogFailedOrders)
                {
                    Log(
                        $"Failed: {copyOrder.Action} {copyOrder.Quantity}x {copyOrder.Symbol} - {copyOrder.ErrorMessage}",
                        LogLevel.Error
                    );
                }

                // Raised only when no follower succeeded.
                OnOrderFailed(copyOrder);
            }
        }

        /// <summary>
        /// 复制订单到单个跟随者账户
        /// </summary>
        private async Task<TradeCopyFollowerRecord> CopyToFollowerAsync(Account followerAccount, CopyOrder copyOrder)
        {
            ConnectionBase followerConnection = followerAccount?.Connection;
            string followerAccountName = FormatAccountSelectionName(followerAccount);
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The record name falls back from the account selection name to the connection name,
            // then to "Unknown".
            var result = new TradeCopyFollowerRecord
            {
                FollowerAccountName = !string.IsNullOrWhiteSpace(followerAccountName)
                    ? followerAccountName
                    : followerConnection?.Name ?? "Unknown",
                Success = false
            };

            try
            {
                // An account with no connection also fails here, before any sizing work is done.
                if (followerConnection == null || !followerConnection.IsConnected)
                {
                    string connectionError = result.FollowerAccountName + ": Not connected";
                    result.ErrorMessage = connectionError;
                    _statistics.RecordFailedCopy(result.FollowerAccountName, copyOrder.InstrumentName, connectionError, 0);
                    UpdateFollowerState(result.FollowerAccountName, false, false, false, 0, connectionError);
                    if (_config.EnableDetailedLogging)
                    {
                        Log(connectionError, LogLevel.Warning);
                    }

                    return result;
                }

                if (followerAccount == null)
                {
                    string accountError = GetNoActiveFollowerAccountError(followerConnection);
                    result.ErrorMessage = accountError;
                    _statistics.RecordFailedCopy(followerConnection.Name, copyOrder.InstrumentName, accountError, 0);
                    UpdateFollowerState(followerConnection.Name, followerConnection.IsConnected, false, false, 0, accountError);
                    if (_config.EnableDetailedLogging)
                    {
                        Log(accountError, LogLevel.Warning);
                    }

                    return result;
                }

                // The daily loss check runs only when LimitDailyLoss is enabled in the config.
                if (_config.LimitDailyLoss && HasExceededDailyLoss(followerConnection))
                {
                    string lossLimitError = followerConnection.Name + ": Daily loss limit exceeded";
                    result.ErrorMessage = lossLimitError;
                    _statistics.RecordFailedCopy(followerConnection.Name, copyOrder.InstrumentName, lossLimitError, 0);
                    UpdateFollowerState(followerConnection.Name, followerConnection.IsConnected, true, false, 0, lossLimitError);
                    Log(
                        lossLimitError,
                        LogLevel.Warning
                    );

                    return result;
                }

                // Maps the leader's instrument and symbol onto the follower's connection. A null
                // result means the follower cannot trade that symbol.
                Instrument followerInstrument = ResolveInstrumentForConnection(
                    followerConnection,
                    copyOrder.Instrument,
                    copyOrder.Symbol
                );
                if (followerInstrument == null)
                {
                    string instrumentError = followerConnection.Name + ": Instrument " + copyOrder.Symbol + " not available";
                    result.ErrorMessage = instrumentError;
                    _statistics.RecordFailedCopy(followerConnection.Name, copyOrder.InstrumentName, instrumentError, 0);
                    UpdateFollowerState(followerConnection.Name, followerConnection.IsConnected, true, false, 0, instrumentError);
                    Log(
                        instrumentError,
                        LogLevel.Warning
                    );

                    return result;
                }

                // The follower's reference price is used for sizing and, further down, as the
                // first choice of price for metadata validation.
                double? followerReferencePrice = ResolveFollowerReferencePrice(
                    followerAccount,
                    followerInstrument,
                    copyOrder
                );
                // The leader price comes from the filled price, then the limit price, then the
                // stop price. It is null when none of them is set.
                double followerQuantity = CalculateFollowerQuantity(
                    copyOrder.Quantity,
                    copyOrder.Instrument,
                    followerInstrument,
                    copyOrder.FilledPrice ?? copyOrder.LimitPrice ?? copyOrder.StopPrice,
                    followerReferencePrice,
                    copyOrder.SourceNotional);
                // A null or non-positive ceiling turns this check off. QuantityTolerance allows
                // for rounding. The exception goes to the outer catch, which records it as a
                // follower failure.
                if (copyOrder.TargetMaximumQuantity is > 0
                    && followerQuantity > copyOrder.TargetMaximumQuantity.Value + QuantityTolerance)
                {
                    throw new InvalidOperationException(
                        $"Provider quantity normalization produced {followerQuantity:0.########}, "
                        + $"above the external order ceiling {copyOrder.TargetMaximumQuantity.Value:0.########}.");
                }
                bool isProtectiveChildCopy = IsProtectiveChildCopy(copyOrder);
                OrderAction followerAction = ResolveFollowerOrderAction(
                    followerAccount,
                    followerInstrument,
                    copyOrder.Action,
                    copyOrder.ProviderPositionSide
                );
                // Any of these triggers limits the order to the follower's matching open position:
                // a protective child copy, an explicit close, or an action that closes the
                // follower's current position.
                if (isProtectiveChildCopy
                    || copyOrder.CloseFollowerPosition
                    || IsFollowerCloseActionForCurrentPosition(followerAccount, followerInstrument, followerAction, copyOrder.ProviderPositionSide))
                {
                    double followerOpenQuantity = ResolveFollowerCloseQuantity(followerAccount, followerInstrument, followerAction, copyOrder.ProviderPositionSide);
                    // Only protective child copies wait for the follower's position to show up,
                    // for example a stop sent before the follower's entry fill has been reported.
                    if (followerOpenQuantity <= 0 && isProtectiveChildCopy)
                    {
                        followerOpenQuantity = await WaitForFollowerCloseQuantityAsync(
                            followerAccount,
                            followerInstrument,
                            followerAction,
                            copyOrder.ProviderPositionSide);
                    }

                    // With nothing to close, no order is sent. The follower is counted as
                    // successful so the relationship does not show a failure.
                    if (followerOpenQuantity <= 0)
                    {
                        result.Success = true;
                        result.ErrorMessage = null;
                        stopwatch.Stop();
                        result.LatencyMs = stopwatch.Elapsed.TotalMilliseconds;
                        UpdateFollowerState(result.FollowerAccountName, followerConnection.IsConnected, true, true, 0, null);
                        Log(
                            $"Skipped close-only copy for {result.FollowerAccountName}: no matching open {copyOrder.Symbol} position",
                            LogLevel.Info
                        );
                        return result;
                    }

                    if (followerOpenQuantity > 0)
                    {
                        if (_config.EnableDetailedLogging)
                        {
                            Log(
                                $"Using follower close quantity for {result.FollowerAccountName}: {followerQuantity:0.########} -> {followerOpenQuantity:0.########}",
                                LogLevel.Info
                            );
                        }

                        // For example, a converted 2.5 against an open 1.0 gives 1.0. A converted
                        // quantity at or below tolerance uses the full open quantity.
                        followerQuantity = followerQuantity > QuantityTolerance
                            ? Math.Min(followerQuantity, followerOpenQuantity)
                            : followerOpenQuantity;
                    }
                }

                // Reached when conversion gives zero or less on an order that is not capped by a
                // close.
                if (followerQuantity <= 0)
                {
                    string quantityError = followerConnection.Name + ": Converted quantity for " +
                        (followerInstrument.Symbol ?? followerInstrument.LocalSymbol) + " is not tradable";
                    result.ErrorMessage = quantityError;
                    _statistics.RecordFailedCopy(followerConnection.Name, copyOrder.InstrumentName, quantityError, 0);
                    UpdateFollowerState(followerConnection.Name, followerConnection.IsConnected, true, false, 0, quantityError);
                    Log(
                        quantityError,
                        LogLevel.Warning
                    );

                    return result;
                }

                double? immediateMarketPrice = ResolveImmediateMarketPrice(copyOrder);
                // A non-empty return means the order is rejected. On success, the out values hold
                // the quantity and prices adjusted to the follower's rules. The normalized prices
                // can be null.
                string metadataError = ValidateFollowerOrderMetadata(
                    followerConnection,
                    followerInstrument,
                    followerQuantity,
                    copyOrder.SourceLeverage,
                    copyOrder,
                    followerAction,
                    followerReferencePrice ?? immediateMarketPrice,
                    followerAccount.ProviderScopeKey,
                    out double normalizedQuantity,
                    out double? normalizedLimitPrice,
                    out double? normalizedStopPrice);
                if (!string.IsNullOrWhiteSpace(metadataError))
                {
                    result.ErrorMessage = followerConnection.Name + ": " + metadataError;
                    _statistics.RecordFailedCopy(followerConnection.Name, copyOrder.InstrumentName, result.ErrorMessage, 0);
                    UpdateFollowerState(result.FollowerAccountName, followerConnection.IsConnected, true, false, 0, result.ErrorMessage);
                    Log(result.ErrorMessage, LogLevel.Warning);
                    return result;
                }

                // The normalized quantity replaces the converted one. It is used both to build the
                // order and in the success log.
                followerQuantity = normalizedQuantity;
                Order followerOrder = PrepareFollowerOrder(
                    followerAccount,
                    followerInstrument,
                    copyOrder,
                    followerAction,
                    followerQuantity,
                    normalizedLimitPrice,
                    normalizedStopPrice,
                    ResolveFollowerOco(copyOrder, followerAccount));

                // The client order id is set before submission, so a failure record still carries
                // the id the follower order was built with.
                result.ClientOrderId = followerOrder.Guid;

                // For example, MaxRetries 2 gives 3 attempts. A negative MaxRetries still gives 1
                // attempt.
                int maxAttempts = Math.Max(1, _config.MaxRetries + 1);
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    result.Attempts = attempt;

                    try
                    {
                        // The same prepared order, and so the same client order id, is reused on
                        // every attempt.
                        Order submittedOrder = await SubmitCopyOrderToFollowerAsync(
                            followerAccount,
                            followerInstrument,
                            copyOrder,
                            followerAction,
                            followerQuantity,
                            immediateMarketPrice,
                            followerOrder);

                        stopwatch.Stop();
                        result.Success = true;
                        result.FollowerOrderId = submittedOrder?.Guid;
                        result.ClientOrderId = submittedOrder?.Guid ?? result.ClientOrderId;
                        // The exchange id is the numeric RealId when it is positive, otherwise
                        // RealGuid.
                        result.FollowerRealOrderId = submittedOrder?.RealId > 0
                            ? submittedOrder.RealId.ToString()
                            : submittedOrder?.RealGuid;
                        result.LatencyMs = stopwatch.Elapsed.TotalMilliseconds;
                        result.ErrorMessage = null;
                        UpdateFollowerState(result.FollowerAccountName, followerConnection.IsConnected, true, true, 0, null);

                        // The price is looked up again after submission, but only for the log
                        // line.
                        double? submittedReferencePrice = ResolveFollowerReferencePrice(
                            followerAccount,
                            followerInstrument,
                            copyOrder);
                        double? sizingPrice = submittedReferencePrice ?? immediateMarketPrice;
                        Log(
                            $"  -> {result.FollowerAccountName} ({followerAccount.AccountType}): " +
                            $"submitted {followerAction} {FormatOrderSize(followerQuantity, followerInstrument, sizingPrice, copyOrder.SourceNotional, copyOrder.SourceSettlementCurrency)} " +
                            $"from {FormatOrderSize(copyOrder.Quantity, copyOrder.Instrument, immediateMarketPrice, copyOrder.SourceNotional, copyOrder.SourceSettlementCurrency)} {copyOrder.Symbol}; " +
                            $"leverage={copyOrder.SourceLeverage}x oco={(string.IsNullOrWhiteSpace(copyOrder.Oco) ? "-" : copyOrder.Oco)} " +
                            $"localId={result.FollowerOrderId ?? "-"} exchangeId={result.FollowerRealOrderId ?? "-"}",
                            LogLevel.Info
                        );

                        return result;
                    }
                    catch (OrderRoutingException routingException) when (routingException.IsOutcomeUnknown)
                    {
                        // This filter comes before the retry filter, so an unknown outcome is
                        // never retried even when it is also flagged safe to retry. Instead, a
                        // reconciliation hold is placed on the follower.
                        stopwatch.Stop();
                        var message = $"{result.FollowerAccountName}: Order outcome is unknown; follower paused until reconciliation. " +
                            $"Client order ID {followerOrder.Guid}. {routingException.Message}";
                        result.ErrorMessage = message;
                        result.OutcomeUnknown = true;
                        result.RequiresReconciliation = true;
                        result.LatencyMs = stopwatch.Elapsed.TotalMilliseconds;
                        PlaceFollowerReconciliationHold(followerAccount, followerOrder, result.FollowerAccountName, message, "SUBMIT", null);
                        UpdateFollowerState(result.FollowerAccountName, followerConnection.IsConnected, true, false, 0, message, true, false, true);
                        _statistics.RecordFailedCopy(result.FollowerAccountName, copyOrder.InstrumentName, message, 0);
                        Log(message, LogLevel.Error);
                        return result;
                    }
                    catch (OrderRoutingException routingException) when (routingException.IsSafeToRetry && attempt < maxAttempts)
                    {
                        // A retry happens only when the exception is flagged safe and attempts
                        // remain. The counter shows retries, so 3 attempts log "Retry 1/2" and
                        // "Retry 2/2".
                        result.ErrorMessage = routingException.Message;
                        Log(
                            $"  Retry {attempt}/{maxAttempts - 1} for {followerConnection.Name}: {routingException.Message}",
                            LogLevel.Warning
                        );
                        // The wait grows with the attempt number, as set by GetRetryDelay.
                        await Task.Delay(GetRetryDelay(attempt));
                    }
                    catch (Exception attemptException)
                    {
                        // Any other exception ends the loop, including a safe-to-retry routing
                        // error on the last attempt.
                        result.ErrorMessage = attemptException.Message;
                        break;
                    }
                }

                // A default message is used only when the loop left no message.
                result.ErrorMessage ??= followerConnection.Name + ": copy failed";
                _statistics.RecordFailedCopy(followerConnection.Name, copyOrder.InstrumentName, result.ErrorMessage, 0);
                UpdateFollowerState(followerConnection.Name, followerConnection.IsConnected, true, false, 0, result.ErrorMessage);

                return result;
            }
            catch (Exception ex)
            {
                // This catches failures in resolution, sizing, the ceiling check, validation,
                // preparation or the early guards. It never rethrows, so the fan-out keeps a
                // record for this follower.
                string followerName = followerConnection?.Name ?? result.FollowerAccountName ?? "Unknown";
                string error = $"{followerName}: {ex.Message}";
                result.ErrorMessage = error;
                _statistics.RecordFailedCopy(followerName, copyOrder.InstrumentName, error, 0);
                // A missing connection is reported as disconnected.
                UpdateFollowerState(followerName, followerConnection?.IsConnected == true, true, false, 0, error);

                if (_config.LogFailedOrders)
                {
                    Log($"  Failed: {error}", LogLevel.Error);
                }

                return result;
            }
        }

        /// <summary>
        /// Builds an unsent follower order. Its Guid is a client order id made from the leader's
        /// identity, the follower account scope and an action descriptor.
        /// </summary>
        private Order PrepareFollowerOrder(
            Account followerAccount,
            Instrument instrument,
            CopyOrder copyOrder,
            OrderAction followerAction,
            double followerQuantity,
            double? normalizedLimitPrice,
            double? normalizedStopPrice,
            string followerOco)
        {
            // Takes the first non-blank value from the operation key, execution id and source
            // order id, falling back to the copy order's own Id.
            string idempotencySource = new[] { copyOrder.SourceOperationKey, copyOrder.SourceExecutionId, copyOrder.SourceOrderId, copyOrder.Id.ToString("N") }
                .First(value => !string.IsNullOrWhiteSpace(value));
            // The scope is the first non-blank of: external id joined with the scope key (for
            // example "A1|-" when the scope key is null), local id, selection name, connection
            // name, then a "connection-" literal. The literal is never blank, so First always
            // finds a value.
            string accountScope = new[]
            {
                string.IsNullOrWhiteSpace(followerAccount.ExternalAccountId)
                    ? null
                    : followerAccount.ExternalAccountId + "|" + (followerAccount.ProviderScopeKey ?? "-"),
                followerAccount.LocalId,
                FormatAccountSelectionName(followerAccount),
                followerAccount.Connection?.Name,
                $"connection-{followerAccount.Connection?.Id ?? 0}"
            }.First(value => !string.IsNullOrWhiteSpace(value));
            // The shape is action:type:OPEN|CLOSE:ORDINARY|PROTECTIVE:side-or-UNSPECIFIED. Opening
            // and closing copies of the same source get different descriptors.
            string action = $"{followerAction}:{copyOrder.OrderType}:{(copyOrder.CloseFollowerPosition ? "CLOSE" : "OPEN")}:{(copyOrder.IsProtectiveChild ? "PROTECTIVE" : "ORDINARY")}:{copyOrder.ProviderPositionSide ?? "UNSPECIFIED"}";
            string clientOrderId = TradeCopierClientOrderId.Create(
                _config.Id,
                idempotencySource,
                followerAccount.Connection?.Id ?? 0,
                accountScope,
                action);

            var followerOrder = new Order
            {
                Name = ResolveFollowerOrderSignalName(copyOrder, followerAction),
                Comment = copyOrder.Comment,
                Oco = followerOco,
                TimeInForce = NormalizeFollowerTimeInForce(copyOrder.TimeInForce),
                Leverage = Math.Max(1, copyOrder.SourceLeverage),
                Quantity = followerQuantity,
                OrderType = copyOrder.OrderType,
                OrderAction = followerAction,
                OrderState = OrderState.Initialized,
                Instrument = instrument,
                ExternalAccountId = followerAccount.ExternalAccountId,
                ProviderScopeKey = followerAccount.ProviderScopeKey,
                ProviderPositionKey = copyOrder.Instrument?.ConnectionId == followerAccount.Connection?.Id
                    ? copyOrder.ProviderPositionKey
                    : null,
                ProviderPositionSide = copyOrder.ProviderPositionSide,
                MarginMode = NormalizeFuturesMarginMode(copyOrder.SourceMarginMode),
                SettlementCurrency = NormalizeSettlementCurrency(copyOrder.SourceSettlementCurrency),
                ProtectiveOrderGroupId = copyOrder.ProtectiveOrderGroupId,
                PositionDisposition = copyOrder.CloseFollowerPosition ? "closing" : "opening",
                OrderInitDate = DateTime.Now,
                OrderEnvironment = OrderEnvironment.Realtime,
                Guid = clientOrderId,
                LimitPrice = normalizedLimitPrice.GetValueOrDefault(),
                StopPrice = normalizedStopPrice.GetValueOrDefault(),
                NativeBracketTargetTiers = CloneBracketTiers(copyOrder.NativeBracketTargetTiers),
                NativeBracketStopTiers = CloneBracketTiers(copyOrder.NativeBracketStopTiers),
                StrategyOwnerId = string.IsNullOrWhiteSpace(copyOrder.TargetStrategyOwnerId)
                    ? DefaultFollowerOrderOwnerId
                    : copyOrder.TargetStrategyOwnerId,
                EnabledStrategyGui = string.IsNullOrWhiteSpace(copyOrder.TargetEnabledStrategyGui)
                    ? DefaultFollowerOrderOwnerId
                    : copyOrder.TargetEnabledStrategyGui
            };

            return followerOrder;
        }

        /// <summary>
        /// A blank value becomes "GTC", DAY in any case becomes "DAY", and anything else is
        /// upper-cased, so "ioc" becomes "IOC".
        /// </summary>
        private static string NormalizeFollowerTimeInForce(string timeInForce)
        {
            if (string.IsNullOrWhiteSpace(timeInForce))
            {
                return "GTC";
            }

            return timeInForce.Equals("DAY", StringComparison.OrdinalIgnoreCase)
                || timeInForce.Equals("Day", StringComparison.OrdinalIgnoreCase)
                    ? "DAY"
                    : timeInForce.ToUpperInvariant();
        }

        /// <summary>
        /// Uses the order's own margin mode first, then the source position's. The result is null
        /// when neither normalizes.
        /// </summary>
        private string ResolveSourceMarginMode(Order order)
            => NormalizeFuturesMarginMode(order?.MarginMode)
               ?? NormalizeFuturesMarginMode(ResolveSourcePosition(order)?.MarginMode);

        /// <summary>
        /// The order of precedence is: the order's explicit currency, the position's currency, the
        /// KuCoin futures provider scope, the quote asset of a KuCoin futures instrument, then the
        /// instrument's currency.
        /// </summary>
        private string ResolveSourceSettlementCurrency(Order order)
        {
            if (NormalizeSettlementCurrency(order?.SettlementCurrency) is { } explicitCurrency)
            {
                return explicitCurrency;
            }

            if (NormalizeSettlementCurrency(ResolveSourcePosition(order)?.SettlementCurrency) is { } positionCurrency)
            {
                return positionCurrency;
            }

            if (KucoinProviderScopes.TryGetFuturesSettlement(order?.ProviderScopeKey, out string scopedCurrency))
            {
                return scopedCurrency;
            }

            // Only KuCoin futures instruments use their quote asset. Spot instruments go on to the
            // instrument currency.
            if (KucoinInstrumentCatalog.TryCreateRules(order?.Instrument, out KucoinInstrumentRules kucoinRules)
                && kucoinRules.MarketType == KucoinMarketType.Futures)
            {
                string derivedCurrency = NormalizeSettlementCurrency(kucoinRules.QuoteAsset);
                if (derivedCurrency is not null)
                {
                    return derivedCurrency;
                }
            }

            if (NormalizeSettlementCurrency(order?.Instrument?.Currency) is { } instrumentCurrency)
            {
                return instrumentCurrency;
            }

            // Returns null when no source gives a currency that normalizes.
            return null;
        }
    }
}
