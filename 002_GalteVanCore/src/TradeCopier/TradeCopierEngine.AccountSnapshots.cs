using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;

namespace GalteVan.Core.TradeCopier
{
    /// <summary>
    /// Core engine for copying trades from master to follower accounts
    /// </summary>
    public partial class TradeCopierEngine : IDisposable
    {
        /// <summary>
        /// Resolves the follower-side instrument in a fixed order. A null connection, or a source
        /// already on this connection, returns the source unchanged. Otherwise it applies the
        /// configured symbol mapping, then searches the session instruments for this connection,
        /// then the provider instrument lists, caching any hit from those lists. If a mapping
        /// existed but nothing matched, it returns null rather than falling back. Only unmapped
        /// symbols with a source instrument fall back to a retargeted clone, and not for
        /// connections where IsKucoinConnection is true.
        /// </summary>
        private Instrument ResolveInstrumentForConnection(ConnectionBase connection, Instrument sourceInstrument, string symbol)
        {
            if (connection == null)
            {
                return sourceInstrument;
            }

            if (sourceInstrument != null && sourceInstrument.ConnectionId == connection.Id)
            {
                return sourceInstrument;
            }

            // The mapping is looked up by source connection name and target connection name. A
            // blank result means there is no mapping, and the original symbol is used below.
            var mapped = _config.ResolveFollowerSymbol(
                sourceInstrument?.Connection?.Name,
                connection.Name,
                connection.Name,
                symbol);
            var targetSymbol = !string.IsNullOrWhiteSpace(mapped) ? mapped : symbol;

            // This is a linear scan of every session instrument. A match needs the same connection
            // id and equality on Symbol, LocalSymbol or DpId, ignoring case.
            var candidate = Session.Instance.Instruments.Values.FirstOrDefault(x =>
                x != null
                && x.ConnectionId == connection.Id
                && IsInstrumentSymbolMatch(x, targetSymbol));

            if (candidate != null)
            {
                return candidate;
            }

            // The provider-list result is already a clone carrying this connection's id. Caching
            // it means the next call finds it in the session scan above.
            candidate = ResolveInstrumentFromProviderLists(connection, targetSymbol);
            if (candidate != null)
            {
                CacheResolvedInstrument(connection, candidate);
                return candidate;
            }

            // An explicit mapping that cannot be found blocks the copy instead of reusing the
            // master instrument. This stops a mapped symbol from silently resolving to the
            // master's contract.
            if (!string.IsNullOrWhiteSpace(mapped))
            {
                Log($"Mapped symbol '{symbol}' -> '{mapped}' for {connection.Name} is not loaded; order copy blocked.", LogLevel.Warning);
                return null;
            }

            if (sourceInstrument == null)
            {
                return null;
            }
            if (IsKucoinConnection(connection))
            {
                return null;
            }
            // The source is cloned so its own ConnectionId stays untouched. This fallback instance
            // is not cached, so every call builds a new clone.
            var fallback = (Instrument)sourceInstrument.Clone();
            fallback.ConnectionId = connection.Id;
            return fallback;
        }

        /// <summary>
        /// Takes the first global list whose Name equals the connection name, ignoring case, and
        /// the first instrument in it that matches the symbol. It returns a clone retargeted to the
        /// connection, so the list's own model is never changed.
        /// </summary>
        private Instrument ResolveInstrumentFromProviderLists(ConnectionBase connection, string symbol)
        {
            if (connection == null || string.IsNullOrWhiteSpace(symbol))
            {
                return null;
            }

            var listViewModel = Session.Instance.GlobalInstrumentLists?
                .FirstOrDefault(list => string.Equals(list?.Name, connection.Name, StringComparison.OrdinalIgnoreCase));
            var instrumentViewModel = listViewModel?.Instruments?.FirstOrDefault(vm =>
                vm?.DataModel != null && IsInstrumentSymbolMatch(vm.DataModel, symbol));
            if (instrumentViewModel?.DataModel == null)
            {
                return null;
            }

            var clone = (Instrument)instrumentViewModel.DataModel.Clone();
            clone.ConnectionId = connection.Id;
            return clone;
        }

        /// <summary>
        /// Stores the instrument under the key "{connectionId}:{symbol}"; for example, id 7 and
        /// Symbol "ABC" give "7:ABC". TryAdd leaves an existing entry in place on a duplicate key.
        /// </summary>
        private static void CacheResolvedInstrument(ConnectionBase connection, Instrument instrument)
        {
            if (connection == null || instrument == null)
            {
                return;
            }

            instrument.ConnectionId = connection.Id;
            // The ?? operator only passes over null, so a blank but non-null Symbol is chosen here
            // and the instrument then stays uncached.
            var symbol = instrument.Symbol ?? instrument.LocalSymbol ?? instrument.DpId;
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                Session.Instance.Instruments.TryAdd($"{connection.Id}:{symbol}", instrument);
            }
        }

        /// <summary>
        /// Returns true when any of the three identifiers equals the symbol, ignoring case. A blank
        /// symbol or a null instrument never matches.
        /// </summary>
        private bool IsInstrumentSymbolMatch(Instrument instrument, string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol) || instrument == null)
            {
                return false;
            }

            return string.Equals(instrument.Symbol, symbol, StringComparison.OrdinalIgnoreCase)
                || string.Equals(instrument.LocalSymbol, symbol, StringComparison.OrdinalIgnoreCase)
                || string.Equals(instrument.DpId, symbol, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Quantity is taken as a magnitude and only MarketPosition gives the sign. A Short of 3
        /// yields -3; a Long or Flat of 3 yields 3. Null yields 0.
        /// </summary>
        private double GetSignedQuantity(Position position)
        {
            if (position == null)
            {
                return 0;
            }

            var quantity = position.Quantity;
            return position.MarketPosition == MarketPosition.Short ? -quantity : quantity;
        }

        /// <summary>
        /// Only the magnitude goes through CalculateQuantity and CalculateFollowerQuantity. The
        /// master entry price is passed only when it is positive, otherwise null.
        /// </summary>
        private double CalculateTargetSignedQuantity(Position masterPosition, Instrument followerInstrument)
        {
            var signedQuantity = GetSignedQuantity(masterPosition);
            var quantity = CalculateQuantity(Math.Abs(signedQuantity));
            quantity = CalculateFollowerQuantity(
                quantity,
                masterPosition?.Instrument,
                followerInstrument,
                masterPosition?.AverageEntryPrice > 0 ? masterPosition.AverageEntryPrice : null);
            // The master's sign is reapplied after sizing, then flipped again when ReverseOrders
            // is set. For example, a master short of 2 that sizing turns into 4 gives -4, or +4
            // when reversed.
            if (signedQuantity < 0)
            {
                quantity *= -1;
            }

            if (_config.ReverseOrders)
            {
                quantity *= -1;
            }

            return quantity;
        }

        /// <summary>
        /// Records each non-flat master position, signed, under every alias key with one shared
        /// timestamp. Positions within QuantityTolerance are skipped rather than written as zero. A
        /// key therefore keeps its last non-flat value until the memory window makes it stale.
        /// </summary>
        private void RememberMasterPositions()
        {
            var positions = _masterAccount?.GetPositionsSnapshot();
            if (positions == null)
            {
                return;
            }

            var timestampUtc = DateTime.UtcNow;
            foreach (var position in positions)
            {
                var signedQuantity = GetSignedQuantity(position);
                if (Math.Abs(signedQuantity) <= QuantityTolerance)
                {
                    continue;
                }

                // A null instrument produces no keys, so such a position is not remembered at all.
                foreach (var key in ResolveInstrumentKeys(position?.Instrument))
                {
                    _lastMasterSignedPositions[key] = signedQuantity;
                    _lastMasterSignedPositionUtc[key] = timestampUtc;
                }
            }
        }

        /// <summary>
        /// Succeeds only when a value exists, its timestamp exists and is no older than
        /// MasterPositionMemoryWindow, and its magnitude exceeds QuantityTolerance. Stale entries
        /// reset the out value to 0. A value within tolerance returns false but leaves the stored
        /// value in the out parameter.
        /// </summary>
        private bool TryGetLastMasterSignedPosition(string symbol, out double signedPosition)
        {
            signedPosition = 0;
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return false;
            }

            if (!_lastMasterSignedPositions.TryGetValue(symbol, out signedPosition))
            {
                return false;
            }

            if (!_lastMasterSignedPositionUtc.TryGetValue(symbol, out var timestampUtc)
                || DateTime.UtcNow - timestampUtc > MasterPositionMemoryWindow)
            {
                signedPosition = 0;
                return false;
            }

            return Math.Abs(signedPosition) > QuantityTolerance;
        }

        /// <summary>
        /// Instruments are not guaranteed to carry every alias.  Symbol, local symbol and DpId are
        /// all valid keys because copied positions use an instrument clone rather than the same
        /// instance that later appears in market data.
        /// </summary>
        private static IEnumerable<string> ResolveInstrumentKeys(Instrument instrument)
        {
            // Null and blank aliases are dropped, and duplicates are collapsed ignoring case. For
            // example, Symbol "ABC" with LocalSymbol "abc" gives a single key.
            return new[] { instrument?.Symbol, instrument?.LocalSymbol, instrument?.DpId }
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing until the engine is initialized. The state argument is not read.
        /// </summary>
        private void RefreshAccountSnapshots(object state)
        {
            if (!_isInitialized)
            {
                return;
            }

            try
            {
                // Master positions are remembered before any snapshot is built. The master state
                // is replaced outright and is never merged, so its sync flag reflects only
                // connectivity.
                RememberMasterPositions();
                _masterState = BuildAccountSnapshot(_masterAccount, isPaused: false, error: null);

                // Iterates over an array copy of the follower collection. Followers without a
                // connection are skipped, and their previous state is left as it was.
                foreach (var account in _followerAccounts.ToArray())
                {
                    if (account?.Connection == null)
                    {
                        continue;
                    }

                    var accountSelectionName = FormatAccountSelectionName(account);
                    // A follower counts as paused if either its formatted selection name or its
                    // connection name is marked paused.
                    var isPaused = IsFollowerPaused(accountSelectionName)
                        || IsFollowerPaused(account.Connection.Name);
                    var snapshot = BuildAccountSnapshot(account,
                        isPaused,
                        isPaused ? "Paused" : null);

                    // The first snapshot for a name is inserted as is. Later snapshots go through
                    // MergeFollowerSnapshot, so sync and mismatch data set elsewhere survive each
                    // refresh.
                    _followerStates.AddOrUpdate(
                        accountSelectionName,
                        snapshot,
                        (_, existing) => MergeFollowerSnapshot(existing, snapshot));
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole round, including followers not yet processed. It is
                // reported only when detailed logging is on.
                if (_config.EnableDetailedLogging)
                {
                    Log("Account snapshot refresh failed: " + ex.Message, LogLevel.Warning);
                }
            }
        }


        /// <summary>
        /// Builds a display state from live account snapshots. A null account yields empty lists,
        /// zero counts, zero PnL and inactive status. IsSynced and LastHealthyAt are set only when
        /// the follower is unpaused, connected and present. Mismatch fields start at zero, and for
        /// followers MergeFollowerSnapshot overwrites them with earlier values.
        /// </summary>
        private TradeCopierFollowerState BuildAccountSnapshot(Account account, bool isPaused, string error)
        {
            var connection = account?.Connection;
            var accountSelectionName = FormatAccountSelectionName(account);
            // An active reconciliation hold replaces the passed error in LastError, so a paused
            // follower under a hold shows the hold message.
            var requiresReconciliation = TryGetFollowerReconciliationHold(accountSelectionName, out var reconciliationError);
            var isConnected = connection?.IsConnected == true;
            var isActive = account != null;
            var positions = account?.GetPositionsSnapshot() ?? new List<Position>();
            var orders = account?.GetOrdersSnapshot() ?? new List<Order>();
            // These are summed unit quantities, not counts of positions, and Math.Round rounds
            // half to even. For example, longs of 0.4 and 0.4 give 0.8, which becomes 1. The null
            // check in Where guards the later Quantity access.
            var longPositionCount = (int)Math.Round(positions
                .Where(position => position?.MarketPosition == MarketPosition.Long)
                .Sum(position => Math.Abs(position.Quantity)));
            var shortPositionCount = (int)Math.Round(positions
                .Where(position => position?.MarketPosition == MarketPosition.Short)
                .Sum(position => Math.Abs(position.Quantity)));
            var workingOrderCount = orders.Count(IsRestingWorkingOrder);

            var activePositions = GetActivePositions(positions);
            var displayRealized = ResolveDisplayRealizedPnl(account, orders);
            // Unrealized PnL is estimated as a market exit net of costs; a reference price of 0 is passed,
            // which PositionPnlEstimator receives as is.
            var displayUnrealized = activePositions.Count == 0
                ? 0
                : activePositions.Sum(position =>
                    PositionPnlEstimator.CalculateNetOpenPnl(position, connection, referencePrice: 0, exitOrderType: OrderType.Market));
            // Equity is starting capital plus realized and estimated unrealized PnL. For example,
            // 10000 + 150 - 50 gives 10100, while AccountBalance stays at 10000.
            var displayTotal = displayRealized + displayUnrealized;
            var displayEquity = account != null ? account.StartingCapital + displayTotal : 0;

            return new TradeCopierFollowerState
            {
                AccountName = accountSelectionName,
                IsConnected = isConnected,
                IsActive = isActive,
                IsPaused = isPaused,
                RequiresReconciliation = requiresReconciliation,
                IsSynced = !isPaused && isConnected && isActive,
                PositionMismatches = 0,
                HasOppositePosition = false,
                LastError = requiresReconciliation ? reconciliationError : error,
                LastCheckedAt = DateTime.Now,
                LastHealthyAt = !isPaused && isConnected && isActive ? DateTime.Now : null,
                AccountBalance = account?.StartingCapital ?? 0,
                Equity = displayEquity,
                RealizedPnL = displayRealized,
                UnrealizedPnL = displayUnrealized,
                TotalPnL = displayTotal,
                WorkingOrderCount = workingOrderCount,
                LongPositionCount = longPositionCount,
                ShortPositionCount = shortPositionCount,
                NetPositionCount = longPositionCount - shortPositionCount,
                PositionDisplay = FormatPositionDisplay(positions),
                PositionInstrumentDisplay = FormatAccountInstruments(positions, orders),
                PositionQuantityDisplay = FormatPositionQuantity(positions),
                FillPriceDisplay = FormatFillPrice(positions),
                TradeCostDisplay = FormatTradeCost(positions),
                LeverageDisplay = FormatPositionLeverage(positions, account)
            };
        }

        /// <summary>
        /// A null Realized counts as 0. Only connections whose type is
        /// DataProviders.Rithmic.Rithmic get an estimated commission subtracted; other types return
        /// the gross value.
        /// </summary>
        private static double ResolveDisplayRealizedPnl(Account account, IEnumerable<Order> orders)
        {
            if (account == null)
            {
                return 0;
            }

            var grossRealized = account.Realized ?? 0.0;
            if (!(account.Connection is DataProviders.Rithmic.Rithmic))
            {
                return grossRealized;
            }

            // Rithmic account.Realized is gross of commissions and exchange/NFA fees.
            var commission = EstimateFilledOrderCommissions(account, orders);
            return grossRealized - commission;
        }

        /// <summary>
        /// Sums a cost for each order in the given snapshot whose state is Filled: the fixed
        /// per-order commission, plus the per-unit commission times the absolute quantity, plus the
        /// exchange fee. Negative settings are clamped to 0. For example, 1.5 per order, 0.5 per
        /// unit, 3 units and a fee of 2 give 5.
        /// </summary>
        private static double EstimateFilledOrderCommissions(Account account, IEnumerable<Order> orders)
        {
            if (account == null)
            {
                return 0;
            }

            return (orders ?? Enumerable.Empty<Order>())
                .Where(order => order != null && order.OrderState == OrderState.Filled)
                .Sum(order =>
                {
                    var fixedCommission = Math.Max(0, account.SimulationCommissionPerOrder);
                    var unitCommission = Math.Max(0, account.SimulationCommissionPerUnit) * Math.Abs(order.Quantity);
                    var exchangeFee = ExchangeFeeSchedule.EstimateOrderFee(
                        order.Instrument,
                        account.Connection,
                        order.OrderType,
                        order.Quantity,
                        order.FillPrice,
                        ResolveOrderMultiplier(order));
                    return fixedCommission + unitCommission + exchangeFee;
                });
        }

        /// <summary>
        /// Without an instrument the multiplier is 1. Otherwise the point value comes from
        /// FuturesContractSpecs, with the instrument's Multiplier (or 1) supplied as the default.
        /// </summary>
        private static double ResolveOrderMultiplier(Order order)
        {
            if (order?.Instrument == null)
            {
                return 1;
            }

            return FuturesContractSpecs.ResolvePointValue(order.Instrument, order.Instrument.Multiplier ?? 1);
        }
        /// <summary>
        /// Lists each active position as notional in USDT when NotionalValue is positive, otherwise
        /// as quantity. For example, a long with notional 1234.567 reads "1234.57 USDT Long"
        /// followed by its symbol. No culture is given, so the current culture formats these
        /// numbers.
        /// </summary>
        private static string FormatPositionDisplay(IEnumerable<Position> positions)
        {
            var activePositions = (positions ?? Enumerable.Empty<Position>())
                .Where(position => position != null && position.Quantity > 0 && position.MarketPosition != MarketPosition.Flat)
                .ToList();
            if (activePositions.Count == 0)
            {
                return "--";
            }

            var labels = activePositions.Select(position =>
            {
                // The label "Instrument" is used only when the instrument is null or all three
                // identifiers are null.
                var symbol = position.Instrument?.Symbol
                    ?? position.Instrument?.LocalSymbol
                    ?? position.Instrument?.DpId
                    ?? "Instrument";
                var side = position.MarketPosition == MarketPosition.Short ? "Short" : "Long";
                var notional = position.NotionalValue;
                return notional > 0
                    ? $"{notional:0.##} USDT {side} {symbol}"
                    : $"{Math.Abs(position.Quantity):0.########} {side} {symbol}";
            });
            return string.Join(", ", labels);
        }

        /// <summary>
        /// Both branches yield the absolute quantity, and several positions are summed even across
        /// different instruments. Invariant culture keeps a dot as the decimal separator.
        /// </summary>
        private static string FormatPositionQuantity(IEnumerable<Position> positions)
        {
            var activePositions = GetActivePositions(positions);
            if (activePositions.Count == 0)
            {
                return "--";
            }

            if (activePositions.Count == 1)
            {
                return Math.Abs(activePositions[0].Quantity).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
            }

            var totalQuantity = activePositions.Sum(position => Math.Abs(position.Quantity));
            return totalQuantity.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Several positions give a quantity-weighted average entry price. For example, 2 at 100
        /// and 1 at 130 give (200 + 130) / 3 = 110. The tolerance check avoids dividing by a
        /// near-zero total.
        /// </summary>
        private static string FormatFillPrice(IEnumerable<Position> positions)
        {
            var activePositions = GetActivePositions(positions);
            if (activePositions.Count == 0)
            {
                return "--";
            }

            if (activePositions.Count == 1)
            {
                return FormatPrice(activePositions[0].AverageEntryPrice);
            }

            var totalQuantity = activePositions.Sum(position => Math.Abs(position.Quantity));
            if (totalQuantity <= QuantityTolerance)
            {
                return "--";
            }

            var weightedPrice = activePositions.Sum(position => Math.Abs(position.Quantity) * position.AverageEntryPrice) / totalQuantity;
            return FormatPrice(weightedPrice);
        }

        /// <summary>
        /// Each position's cost is its margin requirement when positive. Otherwise it is the
        /// notional divided by leverage, or the full notional when leverage is not positive. For
        /// example, a notional of 1000 at 5x costs 200.
        /// </summary>
        private static string FormatTradeCost(IEnumerable<Position> positions)
        {
            var activePositions = GetActivePositions(positions);
            if (activePositions.Count == 0)
            {
                return "$0.00";
            }

            var total = activePositions.Sum(position =>
            {
                var margin = position.MarginRequirement;
                if (margin > 0)
                {
                    return margin;
                }
                var notional = position.NotionalValue;
                return position.Leverage > 0 ? notional / position.Leverage : notional;
            });
            return FormatCurrency(total);
        }

        /// <summary>
        /// With no active positions, futures connections show "--" and others show the account's
        /// selected leverage if positive. Any futures instrument among the positions also gives
        /// "--". Otherwise the distinct leverages, floored at 1, are listed in ascending order. For
        /// example, 10, 5 and 0 give "1x, 5x, 10x".
        /// </summary>
        private static string FormatPositionLeverage(IEnumerable<Position> positions, Account account)
        {
            var activePositions = GetActivePositions(positions);
            if (activePositions.Count == 0)
            {
                if (IsFuturesConnection(account?.Connection))
                {
                    return "--";
                }
                return account?.SelectedLeverage > 0 ? $"{account.SelectedLeverage}x" : "--";
            }

            if (activePositions.Any(position => IsFuturesInstrument(position.Instrument)))
            {
                return "--";
            }

            var distinctLeverages = activePositions
                .Select(position => Math.Max(1, position.Leverage))
                .Distinct()
                .OrderBy(value => value)
                .ToList();
            if (distinctLeverages.Count != 1)
            {
                return string.Join(", ", distinctLeverages.Select(value => $"{value}x"));
            }

            return $"{distinctLeverages[0]}x";
        }

        /// <summary>
        /// A position is active only when it is non-null, has a positive Quantity and is not Flat.
        /// Negative quantities are therefore excluded as well.
        /// </summary>
        private static List<Position> GetActivePositions(IEnumerable<Position> positions)
        {
            return (positions ?? Enumerable.Empty<Position>())
                .Where(position => position != null && position.Quantity > 0 && position.MarketPosition != MarketPosition.Flat)
                .ToList();
        }

        /// <summary>
        /// Zero and negative prices display as "--".
        /// </summary>
        private static string FormatPrice(double value)
        {
            return value > 0
                ? value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)
                : "--";
        }

        /// <summary>
        /// Zero displays as "$0.00". Other values use invariant N2 with grouping, so 1234.5 gives
        /// "$1,234.50" and -1234.5 gives "$-1,234.50".
        /// </summary>
        private static string FormatCurrency(double value)
        {
            return value == 0
                ? "$0.00"
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "${0:N2}", value);
        }

        /// <summary>
        /// Returns the distinct symbols of active positions, ignoring case, in ascending order, or
        /// "--" when there are none.
        /// </summary>
        private static string FormatPositionInstruments(IEnumerable<Position> positions)
        {
            var instruments = (positions ?? Enumerable.Empty<Position>())
                .Where(position => position != null && position.Quantity > 0 && position.MarketPosition != MarketPosition.Flat)
                .Select(position => position.Instrument?.Symbol
                    ?? position.Instrument?.LocalSymbol
                    ?? position.Instrument?.DpId)
                .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(symbol => symbol)
                .ToList();

            return instruments.Count == 0 ? "--" : string.Join(", ", instruments);
        }

        /// <summary>
        /// Active positions take precedence. Only when none exist are the instruments of orders in
        /// a working state shown, and "--" appears when neither yields a symbol.
        /// </summary>
        private static string FormatAccountInstruments(IEnumerable<Position> positions, IEnumerable<Order> orders)
        {
            var activeInstruments = ResolveInstrumentSymbols(GetActivePositions(positions)
                .Select(position => position.Instrument))
                .ToList();
            if (activeInstruments.Count > 0)
            {
                return string.Join(", ", activeInstruments);
            }

            var workingInstruments = ResolveInstrumentSymbols((orders ?? Enumerable.Empty<Order>())
                .Where(order => order != null && IsWorkingOrderState(order.OrderState))
                .Select(order => order.Instrument))
                .ToList();
            return workingInstruments.Count == 0 ? "--" : string.Join(", ", workingInstruments);
        }

        /// <summary>
        /// Each instrument is labelled by its first non-null identifier among Symbol, LocalSymbol
        /// and DpId. Blanks are dropped, and a case-insensitive Distinct keeps the first spelling
        /// seen before sorting.
        /// </summary>
        private static IEnumerable<string> ResolveInstrumentSymbols(IEnumerable<Instrument> instruments)
        {
            return (instruments ?? Enumerable.Empty<Instrument>())
                .Select(instrument => instrument?.Symbol
                    ?? instrument?.LocalSymbol
                    ?? instrument?.DpId)
                .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(symbol => symbol);
        }

        /// <summary>
        /// Classifies the connection by whether its runtime type name contains the text "Rithmic",
        /// ignoring case.
        /// </summary>
        private static bool IsFuturesConnection(ConnectionBase connection)
        {
            if (connection == null)
            {
                return false;
            }
            var typeName = connection.GetType().Name ?? connection.Name ?? string.Empty;
            return typeName.Contains("Rithmic", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Contract specs are tried first. Failing that, the instrument's descriptive fields are
        /// joined and searched for "future" (which also matches "futures") or "CME", ignoring case;
        /// null fields add nothing to the search text.
        /// </summary>
        private static bool IsFuturesInstrument(Instrument instrument)
        {
            if (instrument == null)
            {
                return false;
            }
            if (Market.FuturesContractSpecs.TryResolve(instrument, out _))
            {
                return true;
            }

            var markers = $"{instrument.Type} {instrument.Exchanges} {instrument.Product} {instrument.Symbol} {instrument.LocalSymbol} {instrument.DpId}";
            return markers.Contains("future", StringComparison.OrdinalIgnoreCase)
                || markers.Contains("CME", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps runtime execution/sync state while replacing only account display data.
        /// </summary>
        private TradeCopierFollowerState MergeFollowerSnapshot(TradeCopierFollowerState existing, TradeCopierFollowerState snapshot)
        {
            if (existing == null)
            {
                return snapshot;
            }

            // Sync status and mismatch data come from the earlier state, while every display field
            // comes from the new snapshot, which is changed in place and returned.
            snapshot.IsSynced = existing.IsSynced;
            snapshot.PositionMismatches = existing.PositionMismatches;
            snapshot.HasOppositePosition = existing.HasOppositePosition;
            // A healthy refresh sets a new time; an unhealthy one keeps the last healthy time
            // rather than clearing it.
            snapshot.LastHealthyAt = snapshot.LastHealthyAt ?? existing.LastHealthyAt;
            return snapshot;
        }
    }
}
