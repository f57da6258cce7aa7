using GalteVan.Core.Controllers;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalteVan.Core.TradeCopier
{
    /// <summary>
    /// Follower state, logging and events, order-state rules and position sync of the copier.
    /// </summary>
    public partial class TradeCopierEngine
    {
        /// <summary>
        /// Owner id of the orders the copier places on followers, unless the copy names its own.
        /// </summary>
        private const string DefaultFollowerOrderOwnerId = "TradeCopier";

        /// <summary>
        /// How long the last non-flat master position is trusted to tell a close from an open. Open
        /// positions are remembered again every second, so this only has to bridge a fill that is
        /// reported after the position went flat.
        /// </summary>
        private static readonly TimeSpan MasterPositionMemoryWindow = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The master account's last snapshot; null until the copier is initialized.
        /// </summary>
        public TradeCopierFollowerState MasterState => _masterState;

        public TradeCopierStatistics Statistics => _statistics;

        /// <summary>
        /// The followers' status snapshots, ordered by account name.
        /// </summary>
        public IReadOnlyList<TradeCopierFollowerState> GetFollowerStates()
        {
            return _followerStates.Values
                .OrderBy(state => state.AccountName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Every message goes to LogMessage; the program log gets warnings and errors always, other
        /// levels only while the configuration has logging on.
        /// </summary>
        private void Log(string message, LogLevel level)
        {
            var text = $"[TradeCopier {_config.Name}] {message}";
            LogMessage?.Invoke(this, $"{level}: {message}");
            if (level >= LogLevel.Warning || _config.EnableLogging)
                LogController.Print(text, force: true);
        }

        private void OnStatusChanged(TradeCopierStatus status, string message)
        {
            StatusChanged?.Invoke(this, new TradeCopierStatusEventArgs(status, message));
        }

        private void OnOrderCopied(CopyOrder copyOrder)
        {
            OrderCopied?.Invoke(this, new CopyOrderEventArgs(copyOrder));
        }

        private void OnOrderFailed(CopyOrder copyOrder)
        {
            OrderFailed?.Invoke(this, new CopyOrderEventArgs(copyOrder));
        }

        private void OnWorkingOrderMutationFailed(TradeCopierWorkingOrderMutation mutation, string message)
        {
            WorkingOrderMutationFailed?.Invoke(this, new WorkingOrderMutationFailedEventArgs(
                mutation?.Relationship?.SourceOrderId,
                mutation?.Relationship?.Symbol,
                mutation?.Kind == TradeCopierWorkingOrderMutationKind.Cancel,
                message));
        }

        /// <summary>
        /// Records copy health without touching pause or hold: a follower counts as paused while
        /// its account or connection name is paused or held.
        /// </summary>
        private void UpdateFollowerState(string followerName, bool isConnected, bool isActive, bool isSynced,
            int positionMismatches, string error)
        {
            var account = GetFollowerAccount(followerName);
            var accountName = account != null ? FormatAccountSelectionName(account) : followerName;
            var isPaused = IsFollowerPaused(followerName)
                || IsFollowerPaused(accountName)
                || IsFollowerPaused(account?.Connection?.Name);
            var requiresReconciliation = TryGetFollowerReconciliationHold(accountName, out _);
            UpdateFollowerState(followerName, isConnected, isActive, isSynced, positionMismatches, error,
                isPaused, false, requiresReconciliation);
        }

        /// <summary>
        /// Callers name a follower by account or by connection; both land on the account's entry,
        /// so one follower has one status snapshot.
        /// </summary>
        private void UpdateFollowerState(string followerName, bool isConnected, bool isActive, bool isSynced,
            int positionMismatches, string error, bool isPaused, bool hasOppositePosition, bool requiresReconciliation)
        {
            if (string.IsNullOrWhiteSpace(followerName))
                return;

            var account = GetFollowerAccount(followerName);
            var accountName = account != null ? FormatAccountSelectionName(account) : followerName;
            var now = DateTime.Now;
            var healthy = isConnected && isActive && isSynced && !isPaused && !requiresReconciliation;
            _followerStates.AddOrUpdate(
                accountName,
                _ => Apply(new TradeCopierFollowerState { AccountName = accountName }),
                (_, existing) => Apply(existing));

            TradeCopierFollowerState Apply(TradeCopierFollowerState state)
            {
                state.IsConnected = isConnected;
                state.IsActive = isActive;
                state.IsSynced = isSynced;
                state.PositionMismatches = positionMismatches;
                state.LastError = error;
                state.IsPaused = isPaused;
                state.HasOppositePosition = hasOppositePosition;
                state.RequiresReconciliation = requiresReconciliation;
                state.LastCheckedAt = now;
                if (healthy)
                    state.LastHealthyAt = now;
                return state;
            }
        }

        /// <summary>
        /// Paused by the user (PausedFollowerAccountNames) or held for order reconciliation.
        /// </summary>
        private bool IsFollowerPaused(string followerName)
        {
            if (string.IsNullOrWhiteSpace(followerName))
                return false;

            return _config.PausedFollowerAccountNames?.Any(name =>
                       string.Equals(name, followerName, StringComparison.OrdinalIgnoreCase)) == true
                   || _followerReconciliationHolds.ContainsKey(followerName);
        }

        /// <summary>
        /// The resolved follower account named by its selection name, display name or connection
        /// name; null when it is not one of this copier's followers.
        /// </summary>
        private Account GetFollowerAccount(string followerName)
        {
            if (string.IsNullOrWhiteSpace(followerName))
                return null;

            var followers = _followerAccounts?.ToArray() ?? Array.Empty<Account>();
            return followers.FirstOrDefault(account => account != null
                       && string.Equals(FormatAccountSelectionName(account), followerName, StringComparison.OrdinalIgnoreCase))
                   ?? followers.FirstOrDefault(account => account != null
                       && (string.Equals(account.TradingDisplayName, followerName, StringComparison.OrdinalIgnoreCase)
                           || string.Equals(account.Connection?.Name, followerName, StringComparison.OrdinalIgnoreCase)));
        }

        private bool TryGetFollowerReconciliationHold(string followerName, out string reason)
        {
            reason = null;
            return !string.IsNullOrWhiteSpace(followerName)
                   && _followerReconciliationHolds.TryGetValue(followerName, out reason);
        }

        /// <summary>
        /// A working resting order whose quantity or a price moved since it was last copied or
        /// mirrored; an update that only moved its state has nothing to mirror.
        /// </summary>
        private bool CanMirrorWorkingOrderChange(Order masterOrder)
        {
            if (!IsRestingWorkingOrder(masterOrder) || !IsPositiveFinite(masterOrder.Quantity))
                return false;

            // The relationship holds the copied (scaled) quantity, so the source is scaled the same way.
            var relationship = _orderMap.FindBySourceOrderId(ResolveSourceOrderId(masterOrder));
            return relationship == null || relationship.TryUpdateSourceTerms(
                CalculateQuantity(masterOrder.Quantity),
                IsPositiveFinite(masterOrder.LimitPrice) ? masterOrder.LimitPrice : null,
                IsPositiveFinite(masterOrder.StopPrice) ? masterOrder.StopPrice : null);
        }

        private static bool IsFinalOrderState(OrderState state)
        {
            return state is OrderState.Filled or OrderState.Cancelled or OrderState.Rejected or OrderState.Expired;
        }

        /// <summary>
        /// The states in which an order is live at the venue or on its way there, the same ones the
        /// origin registry counts as open exposure.
        /// </summary>
        private static bool IsWorkingOrderState(OrderState state)
        {
            return state is OrderState.Initialized or OrderState.Submitted or OrderState.Accepted
                or OrderState.AcceptedByRisk or OrderState.Working or OrderState.PartFilled
                or OrderState.TriggerPending or OrderState.ChangePending or OrderState.ChangeSubmitted;
        }

        /// <summary>
        /// A working order that rests at a price: any type but market.
        /// </summary>
        private static bool IsRestingWorkingOrder(Order order)
        {
            return order != null && order.OrderType != OrderType.Market && IsWorkingOrderState(order.OrderState);
        }

        private static bool IsPositiveFinite(double value)
        {
            return double.IsFinite(value) && value > 0;
        }

        /// <summary>
        /// The fast-market form: isClosed copies the order as a fill; asyncEnqueue marks the early
        /// copy of a market order that is still working, the one copy allowed to close the
        /// follower before the leader's fill. The type parameter only tells this form apart from
        /// the other, whose parameters have the same types.
        /// </summary>
        private bool ProcessOrder<TOrder>(TOrder order, bool isClosed, bool asyncEnqueue) where TOrder : Order
        {
            return ProcessOrder(order, fillOnly: isClosed, allowPreFillCloseIntent: asyncEnqueue);
        }

        /// <summary>
        /// Brings one follower position to what the master position asks for (flat when there is
        /// no master position): an opposite side is closed first, then the difference is opened or
        /// reduced with position orders. Instruments the copier does not copy are left alone; a
        /// failed order is logged and the sync of other instruments goes on.
        /// </summary>
        private async Task SyncInstrumentPositionAsync(Account followerAccount, string sourceSymbol,
            Position masterPosition, Position followerPosition)
        {
            if (followerAccount?.Connection == null || string.IsNullOrWhiteSpace(sourceSymbol))
                return;

            var followerName = FormatAccountSelectionName(followerAccount);
            if (!_config.IsInstrumentAllowed(ResolveInstrumentSymbol(masterPosition?.Instrument ?? followerPosition?.Instrument)))
                return;

            try
            {
                var followerInstrument = followerPosition?.Instrument
                    ?? ResolveInstrumentForConnection(followerAccount.Connection, masterPosition?.Instrument, sourceSymbol);
                if (followerInstrument == null)
                {
                    Log($"Position sync skipped for {followerName}: instrument {sourceSymbol} is not available", LogLevel.Warning);
                    return;
                }

                var target = masterPosition == null ? 0d : CalculateTargetSignedQuantity(masterPosition, followerInstrument);
                var current = GetSignedQuantity(followerPosition);
                if (Math.Abs(target - current) < QuantityTolerance)
                    return;

                var leverage = masterPosition?.Leverage ?? followerPosition.Leverage;
                var marginMode = NormalizeFuturesMarginMode(masterPosition?.MarginMode ?? followerPosition?.MarginMode);
                var settlementCurrency = ResolvePositionSettlementCurrency(masterPosition ?? followerPosition);
                var providerPositionSide = masterPosition?.ProviderPositionSide ?? followerPosition?.ProviderPositionSide;

                if (Math.Abs(current) >= QuantityTolerance && Math.Sign(target) != Math.Sign(current))
                {
                    // Going flat or to the other side: the whole follower position is closed first.
                    if (!await SubmitPositionIntentAsync(followerAccount, "SYNC-CLOSE",
                            current > 0 ? OrderAction.Sell : OrderAction.BuyToCover, Math.Abs(current),
                            followerInstrument, leverage, followerPosition.ProviderPositionKey,
                            followerPosition.ProviderPositionSide, marginMode, settlementCurrency,
                            current, 0, followerPosition, ResolvePositionIntentEpoch(followerPosition))
                        .ConfigureAwait(false))
                    {
                        return;
                    }

                    Log($"Sync: closed {Math.Abs(current):0.########}x {sourceSymbol} on {followerName}", LogLevel.Info);
                    current = 0;
                    if (Math.Abs(target) < QuantityTolerance)
                        return;
                }

                var reducing = Math.Abs(current) >= QuantityTolerance && Math.Abs(target) < Math.Abs(current);
                var action = reducing
                    ? current > 0 ? OrderAction.Sell : OrderAction.BuyToCover
                    : target > current ? OrderAction.Buy : OrderAction.SellShort;
                var existingPosition = Math.Abs(current) >= QuantityTolerance ? followerPosition : null;
                if (await SubmitPositionIntentAsync(followerAccount, reducing ? "SYNC-REDUCE" : "SYNC-OPEN",
                        action, Math.Abs(target - current), followerInstrument, leverage,
                        existingPosition?.ProviderPositionKey, providerPositionSide, marginMode, settlementCurrency,
                        current, target, existingPosition, ResolvePositionIntentEpoch(masterPosition ?? followerPosition))
                    .ConfigureAwait(false))
                {
                    Log($"Sync: {action} {Math.Abs(target - current):0.########}x {sourceSymbol} on {followerName}", LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                Log($"Position sync failed for {followerName} {sourceSymbol}: {ex.Message}", LogLevel.Warning);
            }
        }

        /// <summary>
        /// Timer callback: forgets processed source keys and fast-market copies older than the
        /// retention window.
        /// </summary>
        private void CleanupOldExecutions(object state)
        {
            try
            {
                var cutoff = DateTime.Now.AddMinutes(-EXECUTION_RETENTION_MINUTES);
                foreach (var entry in _processedExecutions?.ToArray() ?? Array.Empty<KeyValuePair<string, DateTime>>())
                {
                    if (entry.Value < cutoff)
                        _processedExecutions.TryRemove(entry.Key, out _);
                }

                foreach (var entry in _fastMarketCopiedOrders?.ToArray() ?? Array.Empty<KeyValuePair<string, DateTime>>())
                {
                    if (entry.Value < cutoff)
                        _fastMarketCopiedOrders.TryRemove(entry.Key, out _);
                }
            }
            catch (Exception ex)
            {
                Log("Execution cleanup failed: " + ex.Message, LogLevel.Warning);
            }
        }
    }
}
