/*
 * Mirrors cancels and changes of leader working orders onto follower copies, and turns any routing
 * call whose outcome is unknown into a reconciliation hold that keeps the follower paused. Holds
 * live in two concurrent maps: one keyed by journal key, and one keyed by follower name that holds
 * the reason. They are also written to a durable journal and restored from it. Background
 * reconciliation passes, limited to one at a time, resolve holds through the connection's
 * reconciliation provider. The follower is released only when its last hold is gone. While a
 * follower is held, resuming it, syncing its positions and flattening it are all refused. The
 * flatten path first cancels the copier's working copies, then closes matching positions,
 * optionally limited to one strategy owner's exposure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using System.Windows;

namespace GalteVan.Core.TradeCopier
{
    public partial class TradeCopierEngine : IDisposable
    {
        /// <summary>
        /// Cancels are mirrored even while the follower is paused, so pending copies can still be
        /// removed, but changes are dropped while it is paused. Mutations on the same follower
        /// order run one at a time behind a per-order semaphore. An unknown routing outcome places
        /// a reconciliation hold and pauses the follower. Every other failure is only logged and
        /// reported through OnWorkingOrderMutationFailed.
        /// </summary>
        private async Task ProcessFollowerWorkingOrderMutationAsync(
            TradeCopierWorkingOrderMutation mutation,
            TradeCopyFollowerRecord followerRecord,
            CancellationToken cancellationToken)
        {
            // This check runs before the gate so that a change that would be dropped anyway never
            // waits behind other mutations.
            if (mutation.Kind != TradeCopierWorkingOrderMutationKind.Cancel
                && IsFollowerPaused(followerRecord.FollowerAccountName))
                return;

            var account = GetFollowerAccount(followerRecord.FollowerAccountName);
            if (account == null)
            {
                OnWorkingOrderMutationFailed(mutation, "The follower account is unavailable.");
                return;
            }

            // The account name is part of the key, so the same provider order id on two followers
            // gets two separate gates.
            var followerOrderIdentity = followerRecord.FollowerAccountName + "|" + followerRecord.FollowerOrderId;
            var gate = _followerOrderMutationGates.GetOrAdd(
                followerOrderIdentity,
                _ => new SemaphoreSlim(1, 1));
            // The wait comes before the try, so a cancelled wait throws without reaching the
            // finally and never releases a gate it did not acquire.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The pause is checked again because the follower may have been paused while this
                // call waited, for example by a hold that an earlier mutation on the same order
                // placed.
                if (mutation.Kind != TradeCopierWorkingOrderMutationKind.Cancel
                    && IsFollowerPaused(followerRecord.FollowerAccountName))
                {
                    return;
                }

                bool changed;
                if (mutation.Kind == TradeCopierWorkingOrderMutationKind.Cancel)
                {
                    // A false result means the follower order was not found or is already final,
                    // and it is reported below like a failed change.
                    changed = await account.CancelOrderAsync(followerRecord.FollowerOrderId)
                        .WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var source = mutation.SourceOrder;
                    // The limit price is used only for Limit and StopLimit orders, and the trigger
                    // only for StopMarket and StopLimit orders, each only when positive and
                    // finite. For example, a StopLimit with limit 101 and stop 100 gives price 101
                    // and trigger 100, while a StopMarket with stop 100 gives price null and
                    // trigger 100.
                    var price = source?.OrderType is OrderType.Limit or OrderType.StopLimit
                        && IsPositiveFinite(source.LimitPrice)
                        ? source.LimitPrice
                        : (double?)null;
                    var trigger = source?.OrderType is OrderType.StopMarket or OrderType.StopLimit
                        && IsPositiveFinite(source.StopPrice)
                        ? source.StopPrice
                        : (double?)null;
                    // The limit price takes precedence over the trigger as the reference price for
                    // cross-instrument sizing, so the StopLimit above is sized at 101.
                    var interpretedPrice = price ?? trigger;
                    // A missing source order yields a source quantity of 0 before scaling.
                    var targetQuantity = CalculateQuantity(source?.Quantity ?? 0d);
                    var commandedFollower = FindFollowerOrder(account, followerRecord.FollowerOrderId);
                    // Conversion between instruments happens only when both the leader and the
                    // follower instrument are known. Otherwise the scaled quantity is used as it
                    // is.
                    var normalizedQuantity = source?.Instrument == null || commandedFollower?.Instrument == null
                        ? targetQuantity
                        : CalculateFollowerQuantity(
                            targetQuantity,
                            source.Instrument,
                            commandedFollower.Instrument,
                            interpretedPrice,
                            interpretedPrice);
                    // Close-only copies must never exceed what the follower still holds, so their
                    // quantity is capped by the residual exposure. When the follower is already
                    // flat, the copy is cancelled instead of changed.
                    if (mutation.CloseFollowerPosition)
                    {
                        if (commandedFollower?.Instrument == null)
                        {
                            OnWorkingOrderMutationFailed(mutation, "The accepted close-only follower order is unavailable.");
                            return;
                        }
                        var residualExposure = ResolveFollowerCloseQuantity(
                            account,
                            commandedFollower.Instrument,
                            commandedFollower.OrderAction,
                            commandedFollower.ProviderPositionSide);
                        // For example, a normalized quantity of 3 with a residual exposure of 2
                        // becomes 2, while a residual exposure within QuantityTolerance of zero
                        // cancels the order.
                        if (residualExposure <= QuantityTolerance)
                        {
                            var cancelledByBoundary = await account.CancelOrderAsync(followerRecord.FollowerOrderId)
                                .WaitAsync(cancellationToken).ConfigureAwait(false);
                            if (!cancelledByBoundary)
                                OnWorkingOrderMutationFailed(mutation, "The flat follower's close-only order could not be cancelled.");
                            return;
                        }
                        normalizedQuantity = Math.Min(normalizedQuantity, residualExposure);
                    }
                    // This is checked only when a positive ceiling is set, and only an excess
                    // above QuantityTolerance counts. The exception is caught by the general
                    // handler below, so the mutation is reported as failed but the follower is not
                    // paused.
                    if (mutation.TargetMaximumQuantity is > 0d
                        && normalizedQuantity > mutation.TargetMaximumQuantity.Value + QuantityTolerance)
                    {
                        throw new InvalidOperationException(
                            $"Provider quantity normalization produced {normalizedQuantity:0.########}, above the external order " +
                            $"ceiling {mutation.TargetMaximumQuantity.Value:0.########}.");
                    }
                    // A quantity of zero or less is passed as null rather than 0. Price and
                    // trigger stay null for order types that do not use them.
                    changed = await account.ChangeOrderAsync(
                        followerRecord.FollowerOrderId,
                        normalizedQuantity > 0d ? normalizedQuantity : null,
                        price,
                        trigger).ConfigureAwait(false);
                }

                // Routing did not throw here, so the outcome is known and no hold is needed. The
                // failure is only logged and reported.
                if (!changed)
                {
                    var message = $"Mirrored {mutation.Kind.ToString().ToLowerInvariant()} was not applied for " +
                                  $"{followerRecord.FollowerAccountName}: follower order was not found or is final";
                    Log(message, LogLevel.Warning);
                    OnWorkingOrderMutationFailed(mutation, message);
                    return;
                }

                // A successful mirror is logged only when detailed logging is on.
                if (_config.EnableDetailedLogging)
                {
                    Log($"Mirrored {mutation.Kind.ToString().ToLowerInvariant()} to " +
                        $"{followerRecord.FollowerAccountName}: {mutation.Relationship.Symbol}", LogLevel.Info);
                }
            }
            catch (OrderRoutingException routingException) when (routingException.IsOutcomeUnknown)
            {
                // The hold needs an order carrying a client id. When the order is missing from the
                // snapshot, a minimal Order is built from the record's client order id (or the
                // follower order id if that is null), the leader's instrument and type, and the
                // account's provider scope.
                var ambiguousOrder = FindFollowerOrder(account, followerRecord.FollowerOrderId);
                ambiguousOrder ??= new Order
                {
                    Guid = followerRecord.ClientOrderId ?? followerRecord.FollowerOrderId,
                    Instrument = mutation.SourceOrder?.Instrument,
                    ProviderScopeKey = account.ProviderScopeKey,
                    OrderType = mutation.SourceOrder?.OrderType ?? OrderType.Limit
                };
                var message = $"{followerRecord.FollowerAccountName}: mirrored {mutation.Kind.ToString().ToLowerInvariant()} outcome is unknown; follower paused " +
                              $"without retry. Client order ID {ambiguousOrder.Guid}. {routingException.Message}";
                // The operation kind becomes "CANCEL" or "CHANGE". The exception's command id is
                // kept only when the exception reports the same operation kind, so an id that
                // belongs to a different kind of command is never attached to this hold.
                var operationKind = mutation.Kind.ToString().ToUpperInvariant();
                var commandId = string.Equals(routingException.ReconciliationOperationKind,
                    operationKind,
                    StringComparison.OrdinalIgnoreCase)
                    ? routingException.ReconciliationCommandId
                    : null;
                PlaceFollowerReconciliationHold(account, ambiguousOrder, followerRecord.FollowerAccountName, message, operationKind, commandId);
                // The argument pattern matches the refused resume in SetFollowerPaused. The
                // follower is shown as paused, with the unknown-outcome message as its status.
                UpdateFollowerState(followerRecord.FollowerAccountName, account.Connection?.IsConnected == true,
                    true, false, 0, message, true, false, true);
                Log(message, LogLevel.Error);
                OnWorkingOrderMutationFailed(mutation, message);
            }
            catch (Exception ex)
            {
                // This handler catches the ceiling violation above and any cancellation raised
                // inside the try. These are reported but place no hold.
                Log($"{mutation.Kind} mirror failed for {followerRecord.FollowerAccountName}: {ex.Message}", LogLevel.Error);
                OnWorkingOrderMutationFailed(mutation, ex.Message);
            }
            finally
            {
                // The gate is released on every exit from the try, including the early returns.
                gate.Release();
            }
        }

        /// <summary>
        /// Matches the identifier case-insensitively against the order's Guid, its RealGuid, or the
        /// text of a positive RealId, and returns the first match. It returns null when the account
        /// is null or the identifier is blank.
        /// </summary>
        private static Order FindFollowerOrder(Account account, string identifier)
        {
            if (account == null || string.IsNullOrWhiteSpace(identifier)) return null;
            return account.GetOrdersSnapshot().FirstOrDefault(order => order != null
                && (string.Equals(order.Guid, identifier, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(order.RealGuid, identifier, StringComparison.OrdinalIgnoreCase)
                    || (order.RealId > 0 && string.Equals(order.RealId.ToString(), identifier, StringComparison.OrdinalIgnoreCase))));
        }

        public void SyncAllPositions()
        {
            // Starts the sync without waiting for it, so callers get no completion and no
            // exceptions from it.
            SyncAllPositionsAsync().FireAndForget();
        }

        /// <summary>
        /// Pausing adds the follower name to the config list, and resuming removes it. Resuming is
        /// refused while a reconciliation hold exists, and the shown state then keeps the hold's
        /// reason instead of clearing it.
        /// </summary>
        public void SetFollowerPaused(string followerName, bool paused)
        {
            if (string.IsNullOrWhiteSpace(followerName))
                return;
            if (!paused && TryGetFollowerReconciliationHold(followerName, out var heldReason))
            {
                var account = GetFollowerAccount(followerName);
                UpdateFollowerState(followerName, account?.Connection?.IsConnected == true,
                    account != null, false, 0, heldReason, true, false, true);
                Log($"Cannot resume {followerName}: order reconciliation is still required", LogLevel.Warning);
                return;
            }
            // The list is created on first use, so a config without it behaves as if no follower
            // were paused.
            _config.PausedFollowerAccountNames ??= new List<string>();
            if (paused)
            {
                // The check ignores case, so "Acct" and "ACCT" never appear as two entries.
                if (!_config.PausedFollowerAccountNames.Contains(followerName, StringComparer.OrdinalIgnoreCase))
                    _config.PausedFollowerAccountNames.Add(followerName);
            }
            else
            {
                // Removal also ignores case, so every entry that differs only in case is removed.
                _config.PausedFollowerAccountNames.RemoveAll(x => string.Equals(x, followerName, StringComparison.OrdinalIgnoreCase));
            }

            var fAcc = GetFollowerAccount(followerName);
            UpdateFollowerState(followerName, fAcc?.Connection?.IsConnected == true, fAcc != null,
                false, 0, paused ? "Paused" : null, paused, false, false);
            Log($"{(paused ? "Paused" : "Resumed")} follower: {followerName}", LogLevel.Info);
        }

        /// <summary>
        /// Returns false in every case. A hold cannot be cleared by hand; this only logs the
        /// request and starts a background reconciliation pass for that follower, which releases
        /// the hold if the order's outcome is resolved.
        /// </summary>
        public bool ClearFollowerReconciliationHold(string followerName)
        {
            if (string.IsNullOrWhiteSpace(followerName)
                || !TryGetFollowerReconciliationHold(followerName, out _))
                return false;

            Log($"Reconciliation requested for {followerName}; manual hold clearing is disabled.", LogLevel.Warning);
            ReconcilePendingHoldsAsync(followerName).FireAndForget();
            return false;
        }

        /// <summary>
        /// Nothing is recorded when the follower name is blank or the order lacks a Guid, because
        /// the Guid becomes the client order id that reconciliation looks up.
        /// </summary>
        private void PlaceFollowerReconciliationHold(Account followerAccount, Order preparedOrder,
            string followerName, string reason, string operationKind = "SUBMIT", string commandId = null)
        {
            if (string.IsNullOrWhiteSpace(followerName) || preparedOrder == null
                || string.IsNullOrWhiteSpace(preparedOrder.Guid))
            {
                return;
            }

            // Symbol prefers LocalSymbol, then DpId, then Symbol. The operation kind defaults to
            // "SUBMIT" and is trimmed and upper-cased, so " cancel " is stored as "CANCEL". A
            // blank command id is stored as null.
            var hold = new TradeCopierReconciliationHold
            {
                CopierId = _config.Id,
                FollowerAccountName = followerName,
                ConnectionId = followerAccount?.Connection?.Id ?? 0,
                ClientOrderId = preparedOrder.Guid,
                Symbol = preparedOrder.Instrument?.LocalSymbol ?? preparedOrder.Instrument?.DpId
                    ?? preparedOrder.Instrument?.Symbol,
                ProviderScopeKey = preparedOrder.ProviderScopeKey ?? followerAccount?.ProviderScopeKey,
                IsStopOrder = preparedOrder.OrderType is OrderType.StopMarket
                    or OrderType.StopLimit,
                OperationKind = string.IsNullOrWhiteSpace(operationKind)
                    ? "SUBMIT" : operationKind.Trim().ToUpperInvariant(),
                CommandId = string.IsNullOrWhiteSpace(commandId) ? null : commandId.Trim(),
                CreatedAtUtc = DateTimeOffset.UtcNow,
                Reason = reason ?? "Order reconciliation is required."
            };

            // Both in-memory maps are written before the journal, so the follower is blocked even
            // if the journal write fails. A follower with several holds keeps only the latest
            // reason in the name map.
            _pendingReconciliationHolds[hold.JournalKey] = hold;
            _followerReconciliationHolds[followerName] = hold.Reason;
            try
            {
                _reconciliationJournal.Upsert(hold);
            }
            catch (Exception journalEx)
            {
                // On a journal failure the reason is extended with the journal error, and no
                // reconciliation pass is started. The hold then exists only in memory.
                var message = hold.Reason + " Durable reconciliation journal failed: " + journalEx.Message;
                hold.Reason = message;
                _followerReconciliationHolds[followerName] = message;
                Log(message, LogLevel.Error);
                return;
            }
            // Reconciliation starts only after the hold has been written to the journal.
            ReconcilePendingHoldsAsync(followerName).FireAndForget();
        }

        /// <summary>
        /// Both maps are cleared before loading, so only holds stored in the journal for this
        /// copier id remain. Each restored follower stays blocked until its holds are reconciled. A
        /// missing reason falls back to the default text.
        /// </summary>
        internal void RestoreFollowerReconciliationHolds()
        {
            _pendingReconciliationHolds.Clear();
            _followerReconciliationHolds.Clear();
            var holds = _reconciliationJournal.Load(_config.Id);
            foreach (var hold in holds)
            {
                _pendingReconciliationHolds[hold.JournalKey] = hold;
                _followerReconciliationHolds[hold.FollowerAccountName] = hold.Reason
                    ?? "Order reconciliation is required.";
            }
            if (holds.Count > 0)
            {
                Log($"Restored {holds.Count} unresolved order reconciliation hold(s); affected followers remain paused.",
                    LogLevel.Warning);
            }
        }

        /// <summary>
        /// Its signature matches a TimerCallback, and the state argument is ignored. A pass is
        /// started only once the engine is initialized and at least one hold is pending.
        /// </summary>
        private void QueuePendingReconciliation(object state)
        {
            if (!_isInitialized || _pendingReconciliationHolds.IsEmpty)
                return;
            ReconcilePendingHoldsAsync().FireAndForget();
        }

        /// <summary>
        /// Only one pass runs at a time. WaitAsync(0) returns false at once while another pass
        /// holds the gate, and the request is then dropped rather than queued. A follower asked for
        /// during a running pass is picked up only by a later call.
        /// </summary>
        private async Task ReconcilePendingHoldsAsync(string followerName = null)
        {
            if (!await _reconciliationRunGate.WaitAsync(0).ConfigureAwait(false))
                return;
            try
            {
                // The list is a copy taken up front, so holds added or removed during the awaits
                // below do not change this pass. Passing no follower name covers every follower.
                // Holds are tried oldest first.
                var candidates = _pendingReconciliationHolds.Values
                    .Where(hold => string.IsNullOrWhiteSpace(followerName)
                        || string.Equals(hold.FollowerAccountName, followerName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(hold => hold.CreatedAtUtc)
                    .ToList();

                foreach (var hold in candidates)
                {
                    var committedFollower = GetFollowerAccount(hold.FollowerAccountName);
                    var connection = committedFollower?.Connection;
                    // A hold is skipped and stays pending when its follower is unknown,
                    // disconnected, or has a client without reconciliation support.
                    if (connection?.IsConnected != true
                        || connection.Client is not IClientOrderReconciliationProvider reconciliation)
                    {
                        continue;
                    }
                    // A hold recorded with a connection id is resolved only on that same
                    // connection. A stored 0 matches any connection.
                    if (hold.ConnectionId > 0 && connection.Id != hold.ConnectionId)
                        continue;

                    TradeCopierReconciliationAttempt attempt;
                    try
                    {
                        // An exception here leaves the hold pending for a later pass, and the loop
                        // goes on with the next hold.
                        attempt = await _reconciliationCoordinator.TryResolveAsync(
                            hold, reconciliation).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Log($"Reconciliation remains pending for {hold.FollowerAccountName} client order " +
                            $"{hold.ClientOrderId}: {ex.Message}", LogLevel.Warning);
                        continue;
                    }
                    // Only a released attempt removes the hold. Other results keep it for a later
                    // pass.
                    if (attempt.Released)
                    {
                        _pendingReconciliationHolds.TryRemove(hold.JournalKey, out _);
                        ReleaseFollowerHoldIfFullyResolved(hold.FollowerAccountName, attempt.Result);
                    }
                }
            }
            finally
            {
                _reconciliationRunGate.Release();
            }
        }

        /// <summary>
        /// The follower is released only when no pending hold names it. For example, with two holds
        /// the first release returns early here, and the second removes the name entry and restores
        /// the follower's state.
        /// </summary>
        private void ReleaseFollowerHoldIfFullyResolved(string followerName,
            ClientOrderReconciliationResult result)
        {
            if (_pendingReconciliationHolds.Values.Any(hold => string.Equals(hold.FollowerAccountName,
                followerName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            _followerReconciliationHolds.TryRemove(followerName, out _);
            var followerAccount = GetFollowerAccount(followerName);
            // After the hold is gone, the follower shows as paused only if it is also in the
            // manual pause list, so an earlier manual pause survives the release.
            var isPaused = _config.PausedFollowerAccountNames?.Any(name =>
                string.Equals(name, followerName, StringComparison.OrdinalIgnoreCase)) == true;
            UpdateFollowerState(followerName, followerAccount?.Connection?.IsConnected == true,
                followerAccount != null, false, 0, isPaused ? "Paused" : null, isPaused, false, false);
            Log($"Reconciliation hold cleared for {followerName}: client order {result.ClientOrderId} is " +
                $"{result.Status} (exchange order {result.ProviderOrderId}).", LogLevel.Info);
        }

        /// <summary>
        /// Returns a copy of the pending holds, oldest first, so callers cannot change the live map
        /// through it.
        /// </summary>
        internal System.Collections.Generic.IReadOnlyList<TradeCopierReconciliationHold>
            GetPendingReconciliationHoldsForTests()
        {
            return _pendingReconciliationHolds.Values
                .OrderBy(hold => hold.CreatedAtUtc)
                .ToList();
        }

        /// <summary>
        /// Nothing happens when the engine is not initialized, the name is blank, the follower is
        /// held, or the follower has no account with a connection. Otherwise the follower is synced
        /// to the leader's current positions.
        /// </summary>
        public async Task SyncFollowerPositionsAsync(string followerName)
        {
            if (!_isInitialized || string.IsNullOrWhiteSpace(followerName))
                return;
            if (TryGetFollowerReconciliationHold(followerName, out var heldReason))
            {
                Log($"Position sync blocked for {followerName}: {heldReason}", LogLevel.Warning);
                return;
            }

            var followerAccount = GetFollowerAccount(followerName);
            if (followerAccount?.Connection == null)
            {
                Log($"Sync failed: follower {followerName} not found", LogLevel.Warning);
                return;
            }

            await SyncFollowerPositionsAsync(followerAccount, GetPositions(_masterAccount));
        }

        /// <summary>
        /// Without an allowlist every instrument is flattened, and without an owner id the
        /// working-copy cancel below matches DefaultFollowerOrderOwnerId.
        /// </summary>
        public async Task FlattenFollowerPositionsAsync(string followerName)
        {
            await FlattenFollowerPositionsAsync(followerName, null);
        }

        public async Task FlattenFollowerPositionsAsync(string followerName,
            IReadOnlyCollection<string> instrumentAllowlist)
        {
            await FlattenFollowerPositionsAsync(followerName, instrumentAllowlist, null, null)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// In this mode owned quantities only select positions; exposure that stays unresolved is
        /// not reported as a failure.
        /// </summary>
        public async Task FlattenFollowerPositionsAsync(string followerName,
            IReadOnlyCollection<string> instrumentAllowlist, string strategyOwnerId,
            IReadOnlyDictionary<string, decimal> ownedSignedQuantities = null)
        {
            await FlattenFollowerPositionsCoreAsync(followerName, instrumentAllowlist,
                strategyOwnerId, ownedSignedQuantities, false).ConfigureAwait(false);
        }

        /// <summary>
        /// This method is not async, so a missing owner id throws straight to the caller instead of
        /// inside the returned task. True means every owned quantity was matched by a submitted
        /// close.
        /// </summary>
        public Task<bool> FlattenOwnedFollowerPositionsAsync(string followerName,
            IReadOnlyCollection<string> instrumentAllowlist, string strategyOwnerId,
            IReadOnlyDictionary<string, decimal> ownedSignedQuantities,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(strategyOwnerId))
            {
                throw new ArgumentException(
                    "A strategy owner id is required for an owned-position flatten.",
                    nameof(strategyOwnerId));
            }

            return FlattenFollowerPositionsCoreAsync(followerName, instrumentAllowlist,
                strategyOwnerId, ownedSignedQuantities, true, cancellationToken);
        }

        /// <summary>
        /// The order of steps is: refuse held or unknown followers, cancel matching working copies,
        /// submit closing intents, then check owned exposure when required. It returns false at the
        /// first refusal or failed submission, and positions already submitted stay submitted.
        /// </summary>
        private async Task<bool> FlattenFollowerPositionsCoreAsync(string followerName,
            IReadOnlyCollection<string> instrumentAllowlist, string strategyOwnerId,
            IReadOnlyDictionary<string, decimal> ownedSignedQuantities,
            bool requireOwnedExposureResolution,
            CancellationToken cancellationToken = default)
        {
            // A token that is already cancelled throws before anything is sent to the follower.
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(followerName))
                return false;
            if (TryGetFollowerReconciliationHold(followerName, out var heldReason))
            {
                Log($"Flatten blocked for {followerName}: {heldReason}", LogLevel.Warning);
                return false;
            }

            var followerAccount = GetFollowerAccount(followerName);
            if (followerAccount == null)
            {
                Log($"Flatten failed: follower {followerName} has no active account", LogLevel.Warning);
                return false;
            }

            // The copier's working copies on the follower (those it mapped and those that carry its
            // mark, as a copier started before made them) are cancelled before the closes, so none
            // of them (a mirrored stop) reopens a position once the price reaches it.
            foreach (var copy in _orderMap.GetFollowerRecords()
                         .Select(record => FindFollowerOrder(followerAccount, record.FollowerOrderId))
                         .Union(followerAccount.GetOrdersSnapshot().Where(order => order?.StrategyOwnerId
                             == (string.IsNullOrWhiteSpace(strategyOwnerId) ? DefaultFollowerOrderOwnerId : strategyOwnerId)))
                         .Where(copy => copy?.Instrument != null && !IsFinalOrderState(copy.OrderState)
                             && (instrumentAllowlist == null || instrumentAllowlist.Contains(
                                 ResolveInstrumentSymbol(copy.Instrument), StringComparer.OrdinalIgnoreCase))))
                await followerAccount.CancelOrderAsync(copy.Guid).WaitAsync(cancellationToken).ConfigureAwait(false);

            var submitted = 0;
            var resolvedOwnedQuantities = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // A position is skipped when it has no instrument, a zero quantity, or a Flat market
            // position.
            var positions = followerAccount.GetPositionsSnapshot();
            foreach (var position in positions)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (position?.Instrument == null || Math.Abs(position.Quantity) <= 0 ||
                    position.MarketPosition == MarketPosition.Flat)
                    continue;

                var symbol = ResolveInstrumentSymbol(position.Instrument);
                if (instrumentAllowlist != null && !instrumentAllowlist.Contains(symbol, StringComparer.OrdinalIgnoreCase))
                    continue;
                // Positions are matched by owner first. Positions without owner metadata fall back
                // to the signed balance only when a single open position holds the symbol.
                if (!string.IsNullOrWhiteSpace(strategyOwnerId)
                    && !string.Equals(position.StrategyOwnerId, strategyOwnerId, StringComparison.Ordinal)
                    && !(string.IsNullOrWhiteSpace(position.StrategyOwnerId)
                        && ownedSignedQuantities != null
                        && ownedSignedQuantities.TryGetValue(symbol, out var ownedQuantity)
                        && positions.Count(candidate => candidate?.Instrument != null
                            && candidate.MarketPosition != MarketPosition.Flat
                            && Math.Abs(candidate.Quantity) > QuantityTolerance
                            && string.Equals(ResolveInstrumentSymbol(candidate.Instrument), symbol,
                                StringComparison.OrdinalIgnoreCase)) == 1
                        && Math.Abs(Convert.ToDecimal(GetSignedQuantity(position)) - ownedQuantity)
                            <= new decimal(1, 0, 0, false, 8)))
                {
                    // This skip happens when an owner id is given and the position belongs to
                    // another owner, or when it has no owner and the fallback fails. Example: the
                    // owned map holds -2 for a symbol, and the only open position in that symbol
                    // is unowned with signed quantity -2, so it is closed. If two positions held
                    // the symbol, or the quantities differed by more than 0.00000001, it would be
                    // skipped.
                    continue;
                }

                // Shorts are closed with BuyToCover and everything else with Sell. The full
                // absolute quantity is sent with a target signed quantity of 0.
                var orderAction = position.MarketPosition == MarketPosition.Short
                    ? OrderAction.BuyToCover : OrderAction.Sell;
                var currentSignedQuantity = GetSignedQuantity(position);

                // Stops at the first intent that is not accepted. Positions closed before it are
                // not undone.
                if (!await SubmitPositionIntentAsync(followerAccount, "FLATTEN",
                        orderAction, Math.Abs(position.Quantity), position.Instrument,
                        position.Leverage, position.ProviderPositionKey, position.ProviderPositionSide,
                        NormalizeFuturesMarginMode(position.MarginMode), ResolvePositionSettlementCurrency(position),
                        currentSignedQuantity, 0, position, ResolvePositionIntentEpoch(position),
                        strategyOwnerId, strategyOwnerId, true)
                    .WaitAsync(cancellationToken).ConfigureAwait(false))
                {
                    return false;
                }
                submitted++;
                // Signed quantities add up per symbol. For example, two owned long positions of 1
                // and 2 record 3, which is then compared with the owned quantity for that symbol.
                resolvedOwnedQuantities.TryGetValue(symbol, out var submittedOwnedQuantity);
                resolvedOwnedQuantities[symbol] = submittedOwnedQuantity + Convert.ToDecimal(currentSignedQuantity);
            }

            if (submitted > 0)
            {
                Log($"Flatten submitted for follower: {followerName}", LogLevel.Info);
            }
            // The exposure check runs only for owned flattens, after every matching position has
            // been submitted.
            if (requireOwnedExposureResolution && HasUnresolvedOwnedExposure(
                    ownedSignedQuantities, instrumentAllowlist, resolvedOwnedQuantities,
                    out var unresolvedSymbols))
            {
                Log($"Owned flatten could not isolate {string.Join(", ", unresolvedSymbols)} " +
                    $"for follower {followerName}; no unrelated position was changed.", LogLevel.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A symbol counts as unresolved when its key is not blank, its owned quantity is more than
        /// 0.00000001 away from zero, it passes the allowlist, and the submitted total is missing
        /// or differs by more than 0.00000001. Example: owned {AAA: 2, BBB: -1} and resolved {AAA:
        /// 2} leaves only BBB. Null maps count as empty, and the names are sorted ignoring case.
        /// </summary>
        internal static bool HasUnresolvedOwnedExposure(
            IReadOnlyDictionary<string, decimal> ownedSignedQuantities,
            IReadOnlyCollection<string> instrumentAllowlist,
            IReadOnlyDictionary<string, decimal> resolvedOwnedQuantities,
            out IReadOnlyList<string> unresolvedSymbols)
        {
            var resolved = resolvedOwnedQuantities
                ?? new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            unresolvedSymbols = (ownedSignedQuantities ?? new Dictionary<string, decimal>())
                .Where(item => !string.IsNullOrWhiteSpace(item.Key)
                    && Math.Abs(item.Value) > new decimal(1, 0, 0, false, 8)
                    && (instrumentAllowlist == null || instrumentAllowlist.Contains(item.Key, StringComparer.OrdinalIgnoreCase))
                    && (!resolved.TryGetValue(item.Key, out var submitted)
                        || Math.Abs(submitted - item.Value) > new decimal(1, 0, 0, false, 8)))
                .Select(item => item.Key)
                .OrderBy(item => item, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return unresolvedSymbols.Count > 0;
        }
    }
}
