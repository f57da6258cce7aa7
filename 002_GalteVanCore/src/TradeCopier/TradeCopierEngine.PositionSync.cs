/*
 * Reconciles each follower account's positions with the master account's positions and turns the
 * differences into market-order intents. SyncAllPositionsAsync and the throttled repair path take
 * keyed position snapshots from GetPositions. They match every master position to at most one
 * follower position by target symbol and provider side, then hand matched and unmatched pairs to
 * SyncInstrumentPositionAsync. MonitorFollowerSyncState makes the same comparison without trading,
 * records per-follower sync state and may queue a repair. SubmitPositionIntentAsync builds and
 * routes the actual orders. The remaining helpers convert quantities between instruments and
 * decide whether a master order opens or closes a position.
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
using System.Threading.Tasks;

namespace GalteVan.Core.TradeCopier
{
    /// <summary>
    /// Trade Copier Engine - Master-Follower trading synchronization
    /// </summary>
    public partial class TradeCopierEngine : IDisposable
    {
        /// <summary>
        /// 同步所有仓位 - 确保Follower与Master一致
        /// </summary>
        public async Task SyncAllPositionsAsync()
        {
            // Before initialization nothing is compared or logged; the call just returns.
            if (!_isInitialized)
                return;

            try
            {
                Log("Syncing positions...", LogLevel.Info);

                // One master snapshot is shared by every follower in this pass, so all followers
                // are compared against the same state even while earlier followers are being
                // awaited.
                var masterPositions = GetPositions(_masterAccount);

                foreach (var followerAccount in _followerAccounts)
                {
                    // A follower counts as paused when either its formatted selection name or its
                    // connection name is paused; either one skips it.
                    var followerName = FormatAccountSelectionName(followerAccount);
                    if (IsFollowerPaused(followerName))
                        continue;
                    if (!IsFollowerPaused(followerAccount?.Connection?.Name))
                        await SyncFollowerPositionsAsync(followerAccount, masterPositions);
                }

                Log("Position sync complete", LogLevel.Info);
            }
            catch (Exception ex)
            {
                // Exceptions are logged here and not rethrown, so a failure ends the remaining
                // followers of this pass without reaching the caller.
                Log($"Position sync failed: {ex.Message}", LogLevel.Error);
                LogController.Print(ex.ToString(), true);
            }
        }

        private async Task SyncFollowerPositionsAsync(Account followerAccount, Dictionary<string, Position> masterPositions)
        {
            // A follower with no account or no connection is skipped without logging.
            if (followerAccount?.Connection == null)
                return;

            var followerName = FormatAccountSelectionName(followerAccount);
            if (IsFollowerPaused(followerName))
                return;
            if (IsFollowerPaused(followerAccount.Connection.Name))
                return;

            var followerPositions = GetPositions(followerAccount);
            // Holds the follower keys claimed by a master position, in the same
            // BuildPositionSyncKey format as the follower dictionary keys, so the second loop can
            // skip them by key.
            var matchedFollowerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var entry in masterPositions)
            {
                var masterPosition = entry.Value;
                // The master symbol is mapped onto the follower connection's instrument, and the
                // follower position is then searched under that target symbol. sourceSymbol is
                // still what SyncInstrumentPositionAsync receives.
                var sourceSymbol = ResolveInstrumentSymbol(masterPosition?.Instrument);
                var targetInstrument = ResolveInstrumentForConnection(followerAccount.Connection, masterPosition?.Instrument, sourceSymbol);
                var instrument = ResolveInstrumentSymbol(targetInstrument);
                // A null result means no follower position, or an ambiguous one, for this master
                // position; null is passed on as is.
                var followerPosition = FindPositionForSync(followerPositions.Values, instrument, masterPosition?.ProviderPositionSide);

                if (followerPosition != null)
                    matchedFollowerKeys.Add(BuildPositionSyncKey(followerPosition));

                // Instruments are synced one after another; each intent is awaited before the next
                // master position is looked at.
                await SyncInstrumentPositionAsync(followerAccount, sourceSymbol, masterPosition, followerPosition);
            }

            // Second pass: follower positions that no master position claimed are synced with a
            // null master position.
            foreach (var followerPosition in followerPositions)
            {
                if (matchedFollowerKeys.Contains(followerPosition.Key))
                    continue;

                // The follower dictionary key stands in as the symbol here, so a sided position
                // arrives as "SYMBOL|SIDE".
                await SyncInstrumentPositionAsync(followerAccount, followerPosition.Key, null, followerPosition.Value);
            }
        }

        /// <summary>
        /// Timer-style callback whose state argument is not read. It runs only while the engine is
        /// initialized, running and the follower guard is enabled. For each follower it counts
        /// mismatched positions and records the result through UpdateFollowerState.
        /// </summary>
        private void MonitorFollowerSyncState(object state)
        {
            if (!_isInitialized || !_isRunning || !_config.EnableFollowerGuard)
                return;

            try
            {
                var masterPositions = GetPositions(_masterAccount);
                // Enumerates a copy of the follower list, so changes to the list during the check
                // do not disturb the loop.
                foreach (var followerAccount in _followerAccounts.ToArray())
                {
                    var connection = followerAccount?.Connection;
                    var connected = connection?.IsConnected == true;
                    var hasAccount = followerAccount != null;
                    var followerName = FormatAccountSelectionName(followerAccount);
                    var paused = IsFollowerPaused(followerName) || IsFollowerPaused(connection?.Name);
                    var mismatches = 0;
                    var hasOppositeDirection = false;
                    string reason = null;

                    // The reason follows a fixed precedence: paused first, then offline, then no
                    // account. In all three cases positions are not compared and mismatches stays
                    // 0.
                    if (paused)
                    {
                        reason = "Paused";
                    }
                    else if (!connected)
                    {
                        reason = "Connection is offline";
                    }
                    else if (!hasAccount)
                    {
                        reason = "No active account";
                    }
                    else
                    {
                        var followerPositions = GetPositions(followerAccount);
                        var matchedFollowerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var masterEntry in masterPositions)
                        {
                            var masterPosition = masterEntry.Value;
                            var sourceSymbol = ResolveInstrumentSymbol(masterPosition?.Instrument);
                            var targetInstrument = ResolveInstrumentForConnection(connection, masterPosition?.Instrument, sourceSymbol);
                            var instrument = ResolveInstrumentSymbol(targetInstrument);
                            var followerPosition = FindPositionForSync(followerPositions.Values, instrument, masterPosition?.ProviderPositionSide);
                            if (followerPosition != null)
                                matchedFollowerKeys.Add(BuildPositionSyncKey(followerPosition));
                            // The expected quantity is the master position scaled onto the
                            // follower instrument, with the sign carrying the direction.
                            var expectedQuantity = CalculateTargetSignedQuantity(masterPosition, targetInstrument);
                            var actualQuantity = GetSignedQuantity(followerPosition);

                            // Any difference of at least QuantityTolerance counts as one mismatch
                            // for this master position, whichever direction it points.
                            if (Math.Abs(expectedQuantity - actualQuantity) >= QuantityTolerance)
                                mismatches++;
                            // Opposite direction needs both sides to be non-negligible with
                            // different signs. Expected +2 against actual -1 sets it; expected +2
                            // against actual 0 is only a mismatch.
                            if (Math.Abs(expectedQuantity) >= QuantityTolerance && Math.Abs(actualQuantity) >= QuantityTolerance && Math.Sign(expectedQuantity) != Math.Sign(actualQuantity))
                                hasOppositeDirection = true;
                        }
                        // Follower positions with no master counterpart add a mismatch only when
                        // their size is at least QuantityTolerance; flat leftovers are ignored.
                        foreach (var followerEntry in followerPositions)
                        {
                            if (matchedFollowerKeys.Contains(followerEntry.Key))
                                continue;

                            if (Math.Abs(GetSignedQuantity(followerEntry.Value)) >= QuantityTolerance)
                                mismatches++;
                        }
                    }

                    // The in-sync flag is simply mismatches == 0, so paused or offline followers
                    // are reported with their reason and zero mismatches.
                    UpdateFollowerState(followerName, connected, hasAccount, mismatches == 0, mismatches, reason, paused, hasOppositeDirection, false);
                    if (mismatches > 0 && _config.EnableDetailedLogging)
                        Log($"Sync protection: {followerName} has {mismatches} position mismatch(es)", LogLevel.Warning);

                    // Repair runs only with auto-repair enabled and when the follower is
                    // connected, has an account and is not paused; detection alone never trades.
                    if (_config.AutoRepairFollowerPositions && mismatches > 0 && connected && hasAccount && !paused)
                    {
                        QueueFollowerSyncRepair(followerAccount, masterPositions, followerName, mismatches);
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"Sync protection check failed: {ex.Message}", LogLevel.Error);
                LogController.Print(ex.ToString(), true);
            }
        }

        /// <summary>
        /// Throttles automatic repairs to one per follower name every 15 seconds. The first
        /// GetOrAdd stores DateTime.MinValue, so a follower's first repair always passes. Example:
        /// a repair at t=0 s blocks a tick at t=10 s, and a tick at t=16 s runs again.
        /// </summary>
        private void QueueFollowerSyncRepair(Account followerAccount, Dictionary<string, Position> masterPositions, string followerName, int mismatches)
        {
            if (followerAccount == null || masterPositions == null || string.IsNullOrWhiteSpace(followerName))
                return;

            var now = DateTime.UtcNow;
            var lastRepair = _lastFollowerSyncRepairUtc.GetOrAdd(followerName, DateTime.MinValue);
            if ((now - lastRepair) < TimeSpan.FromSeconds(15))
                return;

            // The timestamp is written before the repair starts, so a slow or failing repair still
            // blocks repeats for the whole window.
            _lastFollowerSyncRepairUtc[followerName] = now;
            Log($"Sync protection: repairing {mismatches} mismatch(es) for {followerName}", LogLevel.Warning);
            // Started without awaiting, so the monitor callback does not wait on trading. The
            // repair uses the master snapshot this monitor pass took.
            SyncFollowerPositionsAsync(followerAccount, masterPositions).FireAndForget();
        }

        /// <summary>
        /// Returns false when the follower has no connection or is paused (unless
        /// allowWhilePaused), or when the submit outcome is unknown. Returns true once the order
        /// has been handed to SubmitTrackedPreparedOrderAsync. Bad quantities and failed KuCoin
        /// checks throw instead of returning false.
        /// </summary>
        private async Task<bool> SubmitPositionIntentAsync(
            Account followerAccount,
            string intentKind,
            OrderAction action,
            double quantity,
            Instrument instrument,
            int leverage,
            string providerPositionKey,
            string providerPositionSide,
            string marginMode,
            string settlementCurrency,
            double currentSignedQuantity,
            double targetSignedQuantity,
            Position existingFollowerPosition = null,
            string intentEpoch = null,
            string strategyOwnerId = null,
            string enabledStrategyGui = null,
            bool allowWhilePaused = false)
        {
            var followerName = FormatAccountSelectionName(followerAccount);
            // allowWhilePaused lifts only the pause checks; a missing connection still returns
            // false.
            if (followerAccount?.Connection == null ||
                (!allowWhilePaused && (IsFollowerPaused(followerName) || IsFollowerPaused(followerAccount.Connection.Name))))
                return false;

            // Zero, negative, NaN and infinite quantities throw, so callers see them as errors
            // rather than silent skips.
            if (quantity <= 0 || !double.IsFinite(quantity))
                throw new InvalidOperationException("Position intent quantity is not tradable.");

            // KuCoin followers need loaded futures rules from the catalog. Any existing position
            // must have a resolvable margin mode and settlement, and the full risk context must
            // validate; every failure throws before an order is built.
            if (IsKucoinConnection(followerAccount.Connection))
            {
                if (!KucoinInstrumentCatalog.TryCreateRules(instrument, out var rules) ||
                    rules.MarketType != KucoinMarketType.Futures)
                {
                    throw new InvalidOperationException(
                        "Authoritative KuCoin futures rules are not loaded for " +
                        ResolveInstrumentSymbol(instrument) + ".");
                }

                if (existingFollowerPosition != null && NormalizeFuturesMarginMode(existingFollowerPosition.MarginMode) == null)
                    throw new InvalidOperationException("Existing target futures margin mode is unknown; position repair is blocked.");
                if (existingFollowerPosition != null && ResolvePositionSettlementCurrency(existingFollowerPosition) == null)
                    throw new InvalidOperationException("Existing target futures settlement is unknown; position repair is blocked.");
                // The futures rules' quote asset is used as the target instrument's settlement
                // currency.
                var riskValidationError = ValidateKucoinFuturesRiskContext(
                    marginMode,
                    settlementCurrency,
                    followerAccount.ProviderScopeKey,
                    rules.QuoteAsset,
                    existingFollowerPosition?.MarginMode,
                    ResolvePositionSettlementCurrency(existingFollowerPosition));
                if (riskValidationError != null)
                    throw new InvalidOperationException(riskValidationError);
            }

            // For non-KuCoin connections these values are not validated, so they may be null when
            // unrecognised, as ValidateKucoinFuturesRiskContext treats a null result as unknown.
            var normalizedMarginMode = NormalizeFuturesMarginMode(marginMode);
            var normalizedSettlementCurrency = NormalizeSettlementCurrency(settlementCurrency);
            // The owner defaults to DefaultFollowerOrderOwnerId, and the GUI owner defaults to the
            // resolved owner.
            strategyOwnerId = string.IsNullOrWhiteSpace(strategyOwnerId) ? DefaultFollowerOrderOwnerId : strategyOwnerId;
            enabledStrategyGui = string.IsNullOrWhiteSpace(enabledStrategyGui) ? strategyOwnerId : enabledStrategyGui;

            // The order is always a GTC market order, and leverage below 1 is raised to 1.
            // Disposition compares magnitudes: current 5 to target 2 is closing, while current 2
            // to target -3 is opening because |-3| > |2|. The client order id comes from
            // CreateClientOrderId over the config id, intent, account, instrument, position key
            // and side, both quantities, the normalized margin and settlement, and the epoch.
            var preparedOrder = new Order
            {
                Name = $"TradeCopier {intentKind}",
                TimeInForce = "GTC",
                Leverage = Math.Max(1, leverage),
                Quantity = quantity,
                OrderType = OrderType.Market,
                OrderAction = action,
                OrderState = OrderState.Initialized,
                Instrument = instrument,
                ExternalAccountId = followerAccount.ExternalAccountId,
                ProviderScopeKey = followerAccount.ProviderScopeKey,
                ProviderPositionKey = providerPositionKey,
                ProviderPositionSide = providerPositionSide,
                MarginMode = normalizedMarginMode,
                SettlementCurrency = normalizedSettlementCurrency,
                StrategyOwnerId = strategyOwnerId,
                EnabledStrategyGui = enabledStrategyGui,
                PositionDisposition = Math.Abs(targetSignedQuantity) < Math.Abs(currentSignedQuantity) ? "closing" : "opening",
                OrderInitDate = DateTime.Now,
                OrderEnvironment = OrderEnvironment.Realtime,
                Guid = TradeCopierPositionIntent.CreateClientOrderId(
                    _config.Id, intentKind, followerAccount, instrument, providerPositionKey,
                    providerPositionSide, currentSignedQuantity, targetSignedQuantity,
                    normalizedMarginMode, normalizedSettlementCurrency, intentEpoch)
            };

            try
            {
                // Clients that expose routing capabilities but lack the Submit bit for this order
                // fail with a definitive routing error before anything is sent; clients without
                // that interface go straight to submission.
                if (followerAccount.Connection.Client is IOrderRoutingCapabilities routingCapabilities &&
                    (routingCapabilities.GetOrderOperationSupport(preparedOrder) & OrderOperationSupport.Submit) == 0)
                {
                    throw new OrderRoutingException(
                        $"{followerAccount.Connection.Name} does not support this position order.",
                        OrderRoutingFailureDisposition.DefinitiveFailure);
                }

                await SubmitTrackedPreparedOrderAsync(followerAccount, preparedOrder, instrument).ConfigureAwait(false);
                return true;
            }
            catch (OrderRoutingException ex) when (ex.IsOutcomeUnknown)
            {
                // When the outcome is unknown there is no retry. A reconciliation hold keyed by
                // the client order id is placed, the follower is marked paused and out of sync,
                // and the failed copy is recorded. Routing exceptions that do not match this
                // filter propagate to the caller.
                var message =
                    $"{followerName}: {intentKind.ToLowerInvariant()} outcome is unknown; follower " +
                    $"paused without retry. Client order ID {preparedOrder.Guid}. {ex.Message}";
                PlaceFollowerReconciliationHold(followerAccount, preparedOrder, followerName, message, "SUBMIT");
                UpdateFollowerState(followerName, followerAccount.Connection.IsConnected, true, false, 0, message, true, false, true);
                _statistics.RecordFailedCopy(followerName, ResolveInstrumentSymbol(instrument), message, 0);
                Log(message, LogLevel.Error);
                return false;
            }
        }
        /// <summary>
        /// Returns null when the context is acceptable, otherwise the message of the first failing
        /// check. The order is source margin mode, source settlement, target settlement, a
        /// settlement match, account scope, then the existing position's margin mode and
        /// settlement. Example: a USDT source against a USDC-quoted target returns "Source USDT
        /// settlement does not match target USDC settlement."
        /// </summary>
        internal static string ValidateKucoinFuturesRiskContext(
            string sourceMarginMode,
            string sourceSettlementCurrency,
            string targetProviderScopeKey,
            string targetInstrumentSettlementCurrency,
            string existingTargetMarginMode = null,
            string existingTargetSettlementCurrency = null)
        {
            var normalizedMarginMode = NormalizeFuturesMarginMode(sourceMarginMode);
            if (normalizedMarginMode == null)
                return "Source futures margin mode is unknown; CROSS or ISOLATED is required.";

            var sourceSettlement = NormalizeSettlementCurrency(sourceSettlementCurrency);
            if (sourceSettlement == null)
                return "Source futures settlement currency is unknown; USDT or USDC is required.";

            var targetSettlement = NormalizeSettlementCurrency(targetInstrumentSettlementCurrency);
            if (targetSettlement == null)
                return "Target KuCoin futures settlement currency is unknown.";
            if (!string.Equals(sourceSettlement, targetSettlement, StringComparison.OrdinalIgnoreCase))
                return $"Source {sourceSettlement} settlement does not match target {targetSettlement} settlement.";
            if (!KucoinProviderScopes.IsCompatibleFuturesScope(targetProviderScopeKey, targetSettlement))
                return $"Target account scope does not match {targetSettlement}-settled futures.";

            // A blank existing margin mode means there is no existing-position constraint;
            // SubmitPositionIntentAsync already blocks a position whose mode cannot be normalized.
            if (!string.IsNullOrWhiteSpace(existingTargetMarginMode))
            {
                var targetMarginMode = NormalizeFuturesMarginMode(existingTargetMarginMode);
                if (targetMarginMode == null)
                    return "Existing target futures margin mode is unknown.";
                if (!string.Equals(normalizedMarginMode, targetMarginMode, StringComparison.OrdinalIgnoreCase))
                    return $"Source {normalizedMarginMode} margin mode does not match existing target {targetMarginMode} position.";
            }

            if (!string.IsNullOrWhiteSpace(existingTargetSettlementCurrency))
            {
                var targetPositionSettlement = NormalizeSettlementCurrency(existingTargetSettlementCurrency);
                // An existing settlement that cannot be normalized is reported the same way as one
                // that differs from the target scope.
                if (targetPositionSettlement == null || !string.Equals(targetPositionSettlement, targetSettlement, StringComparison.OrdinalIgnoreCase))
                    return "Existing target position settlement does not match the target futures scope.";
            }

            return null;
        }

        /// <summary>
        /// The first source that resolves wins, in this order: the position's explicit settlement,
        /// the futures settlement implied by its scope key, the quote asset of KuCoin futures
        /// rules, and finally the instrument's currency.
        /// </summary>
        private static string ResolvePositionSettlementCurrency(Position position)
        {
            var explicitSettlement = NormalizeSettlementCurrency(position?.SettlementCurrency);
            if (explicitSettlement != null)
                return explicitSettlement;
            if (KucoinProviderScopes.TryGetFuturesSettlement(position?.ProviderScopeKey, out var scopedSettlement))
                return scopedSettlement;
            if (KucoinInstrumentCatalog.TryCreateRules(position?.Instrument, out var rules) &&
                rules.MarketType == KucoinMarketType.Futures)
            {
                var marketSettlement = NormalizeSettlementCurrency(rules.QuoteAsset);
                if (marketSettlement != null)
                    return marketSettlement;
            }
            return NormalizeSettlementCurrency(position?.Instrument?.Currency);
        }

        /// <summary>
        /// Builds an invariant-culture epoch string that changes when a position is reopened with a
        /// different entry time, number, key or average price. Example: default entry date, number
        /// 3, no provider key and price 1.5 give "0:3:-:1.5". A null position gets a fixed marker.
        /// </summary>
        private static string ResolvePositionIntentEpoch(Position position)
        {
            if (position == null)
                return "unknown-position-epoch";

            var entryTicks = position.EntryDate != default
                ? position.EntryDate.ToUniversalTime().Ticks
                : 0L;
            return FormattableString.Invariant(
                $"{entryTicks}:{position.PositionNumber}:{position.ProviderPositionKey ?? "-"}:{position.AverageEntryPrice:0.########}");
        }

        /// <summary>
        /// Reads positions of the connection's active account.
        /// </summary>
        private Dictionary<string, Position> GetPositions(ConnectionBase connection)
            => GetPositions(GetActiveAccount(connection));

        /// <summary>
        /// Keys follower or master positions by BuildPositionSyncKey. Positions without a usable
        /// symbol are left out, and a later position with the same key replaces an earlier one. A
        /// missing account or position list gives an empty dictionary.
        /// </summary>
        private Dictionary<string, Position> GetPositions(Account account)
        {
            var positions = new Dictionary<string, Position>();
            if (account?.Positions == null)
                return positions;

            foreach (var position in account.GetPositionsSnapshot())
            {
                // Only a null moves on to the next field, so an empty Symbol yields a blank symbol
                // and the position is left out.
                var symbol = position?.Instrument?.Symbol
                             ?? position?.Instrument?.LocalSymbol
                             ?? position?.Instrument?.DpId;

                if (!string.IsNullOrWhiteSpace(symbol))
                    positions[BuildPositionSyncKey(position)] = position;
            }

            return positions;
        }

        /// <summary>
        /// Example: symbol "BTCUSDT" with side " long" gives "BTCUSDT|LONG"; with no side the key
        /// is just "BTCUSDT". A missing instrument leaves an empty symbol part.
        /// </summary>
        private static string BuildPositionSyncKey(Position position)
        {
            var symbol = position?.Instrument?.Symbol
                         ?? position?.Instrument?.LocalSymbol
                         ?? position?.Instrument?.DpId
                         ?? string.Empty;
            var side = position?.ProviderPositionSide;
            return string.IsNullOrWhiteSpace(side)
                ? symbol
                : symbol + "|" + side.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Candidates are the non-null positions whose instrument matches the symbol. With a master
        /// side, exactly one same-side match wins; if there is none, a lone unsided position is
        /// used. Otherwise the result is null. Example: follower LONG and SHORT with master LONG
        /// returns LONG, and only SHORT returns null.
        /// </summary>
        private static Position FindPositionForSync(IEnumerable<Position> positions,
            string symbol,
            string providerPositionSide)
        {
            var visible = (positions ?? Enumerable.Empty<Position>())
                .Where(position => position != null && IsInstrumentSymbolMatchStatic(position.Instrument, symbol))
                .ToList();
            if (!string.IsNullOrWhiteSpace(providerPositionSide))
            {
                var exact = visible
                    .Where(position => string.Equals(position.ProviderPositionSide, providerPositionSide, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Two or more positions with the same side fall through to null, because none can
                // be chosen.
                if (exact.Count == 1)
                    return exact[0];
                // A side-specific KuCoin intent must not consume another side
                // or the legacy one-way projection/snapshot.
                return exact.Count == 0 && visible.Count == 1 &&
                    string.IsNullOrWhiteSpace(visible[0].ProviderPositionSide)
                    ? visible[0] : null;
            }
            // Master position itself has no provider side, so a follower with multiple
            // visible sides is ambiguous and must not be guessed.
            if (visible.Count != 1)
                return null;
            return visible[0];
        }

        /// <summary>
        /// A blank symbol or missing instrument never matches; otherwise Symbol, LocalSymbol or
        /// DpId must equal the symbol, ignoring case.
        /// </summary>
        private static bool IsInstrumentSymbolMatchStatic(Instrument instrument, string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol) || instrument == null)
                return false;

            return string.Equals(instrument.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(instrument.LocalSymbol, symbol, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(instrument.DpId, symbol, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-positive input gives 0. With the multiplier enabled, 4 units at multiplier 0.5 give
        /// 2; without it the input is returned unchanged.
        /// </summary>
        private double CalculateQuantity(double sourceQuantity)
        {
            if (sourceQuantity <= 0)
                return 0d;

            if (!_config.UseQuantityMultiplier)
                return sourceQuantity;

            return sourceQuantity * _config.QuantityMultiplier;
        }
        /// <summary>
        /// Returns 0 for non-positive input. Same-instrument futures copy the contract count;
        /// everything else converts through notional value or the multiplier ratio. The result is
        /// then normalized to the follower instrument and passed through the configured per-order
        /// limits.
        /// </summary>
        private double CalculateFollowerQuantity(double sourceQuantity,
            Instrument sourceInstrument,
            Instrument followerInstrument,
            double? sourceReferencePrice = null,
            double? followerReferencePrice = null,
            double? explicitSourceNotional = null)
        {
            if (sourceQuantity <= 0)
                return 0d;

            // Futures instruments are contracts. Copying contract count directly avoids
            // silently trading 100x or 1000x notional on products such as XAUT-USDT.
            if (ShouldCopyFuturesContractsExactly(sourceInstrument, followerInstrument))
            {
                // Even an exact contract copy is normalized to the follower instrument and clamped
                // by the per-order limits, so it can differ from the source count.
                var exactContractQuantity = ApplyFollowerQuantityLimits(
                    InstrumentMarketMetadataResolver.NormalizeQuantity(sourceQuantity, followerInstrument));
                if (_config.EnableDetailedLogging && Math.Abs(exactContractQuantity - sourceQuantity) > QuantityTolerance)
                {
                    Log($"Futures contract quantity normalized for follower: {sourceQuantity}x {ResolveInstrumentSymbol(sourceInstrument)} -> {exactContractQuantity}x {ResolveInstrumentSymbol(followerInstrument)}", LogLevel.Info);
                }
                return exactContractQuantity;
            }

            var sourceMultiplier = NormalizeInstrumentMultiplier(sourceInstrument);
            var followerMultiplier = NormalizeInstrumentMultiplier(followerInstrument);
            var sourcePrice = sourceReferencePrice.GetValueOrDefault();
            var followerPrice = followerReferencePrice.GetValueOrDefault();
            // Notional prefers an explicit positive value, then quantity × multiplier × source
            // price, otherwise 0. Example: 2 units at multiplier 1 and price 100 give 200; at
            // follower price 50 and multiplier 1 that becomes 4.
            var notional = explicitSourceNotional is > 0
                ? explicitSourceNotional.Value
                : sourcePrice > 0
                    ? sourceQuantity * sourceMultiplier * sourcePrice
                    : 0d;

            // Without a usable notional or follower price, or for the same instrument (a shared
            // symbol), the conversion falls back to the multiplier ratio alone. Example: 3 units
            // at multiplier 10 into an instrument with multiplier 100 gives 0.3, before
            // normalization.
            var followerQuantity = notional > 0 && followerPrice > 0 && !IsSameInstrument(sourceInstrument, followerInstrument)
                ? notional / followerPrice / followerMultiplier
                : sourceQuantity * sourceMultiplier / followerMultiplier;

            // Normalization comes before the limits, so a configured maximum is never raised again
            // by normalization.
            followerQuantity = InstrumentMarketMetadataResolver.NormalizeQuantity(followerQuantity, followerInstrument);
            followerQuantity = ApplyFollowerQuantityLimits(followerQuantity);

            if (_config.EnableDetailedLogging)
            {
                // Logged only when the multipliers differ or the quantity actually changed.
                if (Math.Abs(sourceMultiplier - followerMultiplier) > double.Epsilon || Math.Abs(followerQuantity - sourceQuantity) > QuantityTolerance)
                {
                    var notionalSuffix = notional > 0 ? $", notional {notional:F2}" : string.Empty;
                    Log($"Quantity converted for follower: {sourceQuantity}x {ResolveInstrumentSymbol(sourceInstrument)} (mult {sourceMultiplier}{notionalSuffix}) -> {followerQuantity}x {ResolveInstrumentSymbol(followerInstrument)} (mult {followerMultiplier})", LogLevel.Info);
                }
            }

            return followerQuantity;
        }

        /// <summary>
        /// Non-positive input gives 0. The minimum applies only to quantities of at least 1, and
        /// the maximum is applied last so it wins. Example: min 2 and max 10 turn 1.5 into 2, leave
        /// 0.5 as it is, and turn 12 into 10.
        /// </summary>
        private double ApplyFollowerQuantityLimits(double quantity)
        {
            if (quantity <= 0)
                return 0d;

            if (quantity >= 1d && _config.MinQuantityPerOrder > 0)
                quantity = Math.Max(_config.MinQuantityPerOrder, quantity);

            if (_config.MaxQuantityPerOrder > 0)
                quantity = Math.Min(_config.MaxQuantityPerOrder, quantity);

            return quantity;
        }

        /// <summary>
        /// Exact contract copying needs both instruments to be futures and to share an identifier.
        /// </summary>
        private static bool ShouldCopyFuturesContractsExactly(Instrument sourceInstrument, Instrument followerInstrument)
        {
            if (!IsFuturesInstrument(sourceInstrument) || !IsFuturesInstrument(followerInstrument))
                return false;

            return IsSameInstrument(sourceInstrument, followerInstrument);
        }

        /// <summary>
        /// The two instruments share a symbol, local symbol or provider id.
        /// </summary>
        private static bool IsSameInstrument(Instrument sourceInstrument, Instrument followerInstrument)
        {
            // An instrument with no keys never counts as the same, even against another keyless
            // instrument.
            var sourceKeys = ResolveInstrumentKeys(sourceInstrument).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return sourceKeys.Count > 0 && ResolveInstrumentKeys(followerInstrument).Any(sourceKeys.Contains);
        }

        /// <summary>
        /// Price preference is the fill price, then the limit price, then the stop price, each only
        /// when positive. Otherwise the current master position price for the order's symbol is
        /// used.
        /// </summary>
        private double? ResolveImmediateMarketPrice(CopyOrder copyOrder)
        {
            if (copyOrder == null)
                return null;

            if (copyOrder.FilledPrice is > 0)
                return copyOrder.FilledPrice.Value;
            if (copyOrder.LimitPrice is > 0)
                return copyOrder.LimitPrice.Value;
            if (copyOrder.StopPrice is > 0)
                return copyOrder.StopPrice.Value;

            return ResolveMasterPositionPrice(copyOrder.Symbol);
        }

        /// <summary>
        /// An open follower position on the target symbol supplies its average entry price first;
        /// the first matching snapshot entry is used, and a non-positive price falls through to the
        /// order's price.
        /// </summary>
        private double? ResolveFollowerReferencePrice(Account followerAccount, Instrument followerInstrument, CopyOrder copyOrder)
        {
            if (followerAccount != null && followerInstrument != null)
            {
                var targetSymbol = ResolveInstrumentSymbol(followerInstrument);
                var existingPosition = followerAccount.GetPositionsSnapshot().FirstOrDefault(candidate => candidate != null && candidate.Quantity > 0 && candidate.MarketPosition != MarketPosition.Flat && IsInstrumentSymbolMatch(candidate.Instrument, targetSymbol));
                if (existingPosition != null && existingPosition.AverageEntryPrice > 0)
                    return existingPosition.AverageEntryPrice;
            }

            return ResolveImmediateMarketPrice(copyOrder);
        }

        /// <summary>
        /// Sell looks for a master long and BuyToCover for a master short; any other action returns
        /// false. A true result means the master still holds the side being exited.
        /// </summary>
        private bool HasOpenMasterPositionForExit(string symbol, OrderAction exitAction)
        {
            if (string.IsNullOrWhiteSpace(symbol) || _masterAccount == null)
                return false;

            var expectedPosition = exitAction == OrderAction.Sell
                ? MarketPosition.Long
                : exitAction == OrderAction.BuyToCover ? MarketPosition.Short : MarketPosition.Flat;
            if (expectedPosition == MarketPosition.Flat)
                return false;

            return _masterAccount.GetPositionsSnapshot().Any(position => position != null && position.Quantity > QuantityTolerance && position.MarketPosition == expectedPosition && IsInstrumentSymbolMatch(position.Instrument, symbol));
        }

        /// <summary>
        /// True when the master holds a non-negligible position on the symbol in the given
        /// direction; Flat always returns false.
        /// </summary>
        private bool HasCurrentMasterPosition(string symbol, MarketPosition marketPosition)
        {
            if (string.IsNullOrWhiteSpace(symbol) || _masterAccount == null || marketPosition == MarketPosition.Flat)
                return false;
            return _masterAccount.GetPositionsSnapshot().Any(position => position != null
                && position.Quantity > QuantityTolerance
                && position.MarketPosition == marketPosition
                && IsInstrumentSymbolMatch(position.Instrument, symbol));
        }

        private static bool IsClosingAction(OrderAction action)
            => action is OrderAction.Sell or OrderAction.BuyToCover;

        /// <summary>
        /// Resolution order: a null order gives Buy, and protective child orders close against the
        /// last master position. Non-fill events keep their own action. For fills, an explicit
        /// opening or closing disposition decides next, then the master's previous position, then a
        /// manual-close marker; anything else keeps the raw action.
        /// </summary>
        private OrderAction ResolveSourceOrderAction(Order order, bool fillOnly, string symbol)
        {
            if (order == null)
                return OrderAction.Buy;
            if (IsProtectiveChildOrder(order))
                return ResolveProtectiveCloseAction(order, symbol);

            if (!fillOnly)
                return order.OrderAction;

            if (IsOpeningPositionDisposition(order))
                return NormalizeOpeningAction(order.OrderAction);
            if (IsClosingPositionDisposition(order))
                return NormalizeCloseAction(order.OrderAction);

            var closeActionFromPosition = ResolveCloseActionFromMasterPosition(order.OrderAction, symbol);
            if (closeActionFromPosition.HasValue)
                return closeActionFromPosition.Value;

            if (!IsManualCloseOrder(order))
                return order.OrderAction;

            return NormalizeCloseAction(order.OrderAction);
        }

        /// <summary>
        /// Example: the master was last -3 (short) and a Buy arrives; if the master is not now long
        /// this returns BuyToCover, and if it already flipped long it returns null. The long case
        /// mirrors this with Sell.
        /// </summary>
        private OrderAction? ResolveCloseActionFromMasterPosition(OrderAction action, string symbol)
        {
            if (!TryGetLastMasterSignedPosition(symbol, out var previousPosition))
                return null;

            if ((action == OrderAction.Buy || action == OrderAction.BuyToCover)
                && previousPosition < -QuantityTolerance
                && !HasCurrentMasterPosition(symbol, MarketPosition.Long))
            {
                return OrderAction.BuyToCover;
            }

            if ((action == OrderAction.Sell || action == OrderAction.SellShort)
                && previousPosition > QuantityTolerance
                && !HasCurrentMasterPosition(symbol, MarketPosition.Short))
            {
                return OrderAction.Sell;
            }

            return null;
        }

        /// <summary>
        /// The last master position decides first: +2 gives Sell and -2 gives BuyToCover. Near-zero
        /// or unknown positions fall back to normalizing the order's own action, with Sell used
        /// when there is no order.
        /// </summary>
        private OrderAction ResolveProtectiveCloseAction(Order order, string symbol)
        {
            if (TryGetLastMasterSignedPosition(symbol, out var previousPosition))
            {
                if (previousPosition > QuantityTolerance)
                    return OrderAction.Sell;
                if (previousPosition < -QuantityTolerance)
                    return OrderAction.BuyToCover;
            }

            return NormalizeCloseAction(order?.OrderAction ?? OrderAction.Sell);
        }

        /// <summary>
        /// Maps each action to its closing form: Buy becomes BuyToCover and SellShort becomes Sell.
        /// Actions outside these four are returned unchanged.
        /// </summary>
        private static OrderAction NormalizeCloseAction(OrderAction action)
        {
            return action switch
            {
                OrderAction.Buy => OrderAction.BuyToCover,
                OrderAction.Sell => OrderAction.Sell,
                OrderAction.BuyToCover => OrderAction.BuyToCover,
                OrderAction.SellShort => OrderAction.Sell,
                _ => action
            };
        }
    }
}
