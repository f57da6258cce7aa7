/*
 * Classifies master orders for the trade copier and resolves the follower-side details needed to
 * copy them. Name, comment and link fields decide whether an order is a protective child, a manual
 * close or a closing disposition. Follower positions are looked up to pick the close quantity and
 * action. The file also builds copy keys and source ids so repeated reports of an order can be
 * recognised, prices orders for size text and loss limits, and picks which session account stands
 * for a configured name or connection. Most helpers return 0, null, an empty string or false on
 * missing input instead of throwing.
 */
using GalteVan.Core.Classes;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Rithmic;
using GalteVan.Core.Enums;
using GalteVan.Core.Market;
using GalteVan.Model.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalteVan.Core.TradeCopier
{
    public partial class TradeCopierEngine : IDisposable
    {
        /// <summary>
        /// Folds the four actions into the two opening forms, Buy or SellShort, so a master Sell or
        /// BuyToCover is treated as opening in that direction; any other action passes through
        /// unchanged.
        /// </summary>
        private static OrderAction NormalizeOpeningAction(OrderAction action) => action switch
        {
            OrderAction.Buy => OrderAction.Buy,
            OrderAction.Sell => OrderAction.SellShort,
            OrderAction.BuyToCover => OrderAction.Buy,
            OrderAction.SellShort => OrderAction.SellShort,
            _ => action
        };

        private static bool IsOpeningPositionDisposition(Order order)
        {
            // A null order or a null disposition compares unequal to both words, so the result is
            // false rather than an exception.
            var disposition = order?.PositionDisposition;
            return string.Equals(disposition, "opening", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(disposition, "open", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsClosingPositionDisposition(Order order)
        {
            // Same null handling as IsOpeningPositionDisposition; "closing" and "close" are
            // matched without regard to case.
            var disposition = order?.PositionDisposition;
            return string.Equals(disposition, "closing", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(disposition, "close", StringComparison.OrdinalIgnoreCase);
        }

        private bool ShouldCloseFollowerPosition(Order order, string symbol, OrderAction sourceAction)
        {
            // Checks run in order: a non-closing action never closes. For closing actions, a
            // protective child or a manual close closes at once. Otherwise the result is the
            // negation of HasOpenMasterPositionForExit for this symbol and action.
            if (order == null)
                return false;
            if (!IsClosingAction(sourceAction))
                return false;
            if (IsProtectiveChildOrder(order))
                return true;
            if (IsManualCloseOrder(order))
                return true;
            return !HasOpenMasterPositionForExit(symbol, sourceAction);
        }

        private static bool IsManualCloseOrder(Order order)
        {
            // A null order or name becomes an empty string, which matches none of the tests below.
            var name = order?.Name ?? string.Empty;
            if (name.Equals("Sell Manual", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("BuyCover Manual", StringComparison.OrdinalIgnoreCase))
                return true;

            // Substring match, so names such as "Close All" or "Flatten Long" count as manual
            // closes as well as the two exact names above.
            return name.Contains("Close", StringComparison.OrdinalIgnoreCase) ||
                   name.Contains("Flatten", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProtectiveChildOrder(Order order)
        {
            if (order == null)
                return false;
            // Any one of five signals marks the order as protective. A non-empty Oco value counts
            // only for non-market orders, so a market order that carries an Oco value is not
            // treated as protective through that field.
            return IsOcoOrderName(order.Name) ||
                   !string.IsNullOrWhiteSpace(order.ProtectiveOrderGroupId) ||
                   IsParentBracketComment(order.Comment) ||
                   IsNativeProtectiveOrder(order.Comment) ||
                   (!string.IsNullOrWhiteSpace(order.Oco) && order.OrderType != OrderType.Market);
        }

        private static bool IsParentBracketComment(string comment)
        {
            // Requires the "Parent " prefix with its trailing space, compared without regard to
            // case.
            return !string.IsNullOrWhiteSpace(comment) &&
                   comment.StartsWith("Parent ", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsOcoOrderName(string name)
        {
            // Requires the "OCO " prefix with its trailing space, compared without regard to case.
            return !string.IsNullOrWhiteSpace(name) &&
                   name.StartsWith("OCO ", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNativeProtectiveOrder(string comment)
        {
            // Matches either of the two native take-profit or stop-loss comment prefixes, compared
            // without regard to case.
            return !string.IsNullOrWhiteSpace(comment) &&
                   (comment.StartsWith("Native KuCoin TP", StringComparison.OrdinalIgnoreCase) ||
                    comment.StartsWith("Native KuCoin SL", StringComparison.OrdinalIgnoreCase));
        }

        private static string ResolveSourceOrderId(Order order)
        {
            if (order == null)
                return string.Empty;
            // Uses the first identifier that is set: Guid, then RealGuid, then Sid, then RealId,
            // then Id. The numeric ids count only when above zero.
            if (!string.IsNullOrWhiteSpace(order.Guid))
                return order.Guid;
            if (!string.IsNullOrWhiteSpace(order.RealGuid))
                return order.RealGuid;
            if (!string.IsNullOrWhiteSpace(order.Sid))
                return order.Sid;
            if (order.RealId > 0)
                return order.RealId.ToString();
            if (order.Id > 0)
                return order.Id.ToString();

            // When no identifier is set, a composite of name, round-trip init date, action, type,
            // quantity and prices is built with invariant culture. Two reports of the same order
            // then yield the same text on any machine locale.
            return FormattableString.Invariant($"{order.Name}:{order.OrderInitDate:O}:{order.OrderAction}:{order.OrderType}:{order.Quantity:0.########}:{order.LimitPrice:0.########}:{order.StopPrice:0.########}");
        }

        private static string BuildSourceCopyKey(Order order, bool fillOnly, string sourceIdentity)
        {
            if (order == null)
                return string.Empty;
            // A key for an order that is not a fill only tells market from other orders. For
            // example, identity "abc" gives "abc:market" or "abc:order".
            if (!fillOnly)
                return sourceIdentity + ":" + (order.OrderType == OrderType.Market ? "market" : "order");

            // Only a filled order is copied as a fill, so the fill is keyed by its order and
            // quantity, not by its date or price, which the reports of one fill need not share
            // (Hyperliquid reports it up to three times). The quantity is rounded to 8 places so
            // float noise does not make two reports of the same fill look like different fills.
            var quantity = Math.Round(order.Quantity, 8, MidpointRounding.AwayFromZero);
            // For example, identity "abc" with quantity 0.300000000004 rounds to 0.3 and gives
            // "abc:fill:0.3".
            return FormattableString.Invariant($"{sourceIdentity}:fill:{quantity:0.########}");
        }

        private double ResolveFollowerCloseQuantity(Account followerAccount, Instrument followerInstrument, OrderAction action, string providerPositionSide)
        {
            if (followerAccount == null || followerInstrument == null)
                return 0;

            // Only Sell and BuyToCover are closing actions here; Sell closes a long and BuyToCover
            // closes a short. Buy and SellShort map to Flat and return 0.
            MarketPosition expectedPosition = action switch
            {
                OrderAction.Sell => MarketPosition.Long,
                OrderAction.BuyToCover => MarketPosition.Short,
                _ => MarketPosition.Flat
            };

            if (expectedPosition == MarketPosition.Flat)
                return 0;

            var position = FindFollowerPosition(followerAccount, followerInstrument, providerPositionSide, expectedPosition);
            // The close quantity is the whole size of the single matching follower position, or 0
            // when none or several match.
            return position?.Quantity ?? 0;
        }

        private async Task<double> WaitForFollowerCloseQuantityAsync(Account followerAccount, Instrument followerInstrument, OrderAction action, string providerPositionSide)
        {
            // Polls up to five times with a 120 ms pause before each check, so it gives up after
            // about 600 ms. The first check already waits, which gives a just-placed position time
            // to appear.
            const int maxAttempts = 5;

            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                await Task.Delay(120);
                var quantity = ResolveFollowerCloseQuantity(followerAccount, followerInstrument, action, providerPositionSide);
                if (quantity > QuantityTolerance)
                    return quantity;
            }

            return 0;
        }

        private OrderAction ResolveFollowerOrderAction(Account followerAccount, Instrument followerInstrument, OrderAction sourceAction, string providerPositionSide)
        {
            // Looks up the follower position on either side, without an expected direction, and
            // turns an opposing source action into a close of that position.
            var position = FindFollowerPosition(followerAccount, followerInstrument, providerPositionSide);
            if (position == null)
                return sourceAction;

            // For example, a follower that is short receiving a master Buy gets BuyToCover, so it
            // closes the short instead of opening a long.
            if (position.MarketPosition == MarketPosition.Short && sourceAction is OrderAction.Buy or OrderAction.BuyToCover)
                return OrderAction.BuyToCover;

            if (position.MarketPosition == MarketPosition.Long && sourceAction is OrderAction.Sell or OrderAction.SellShort)
                return OrderAction.Sell;

            return sourceAction;
        }

        private bool IsFollowerCloseActionForCurrentPosition(Account followerAccount, Instrument followerInstrument, OrderAction action, string providerPositionSide)
        {
            // True only when the action closes the side the single matching follower position is
            // on. No position, or an ambiguous match, gives false.
            var position = FindFollowerPosition(followerAccount, followerInstrument, providerPositionSide);
            if (position == null)
                return false;

            return (position.MarketPosition == MarketPosition.Short && action == OrderAction.BuyToCover) ||
                   (position.MarketPosition == MarketPosition.Long && action == OrderAction.Sell);
        }

        private Position FindFollowerPosition(Account followerAccount, Instrument followerInstrument, string providerPositionSide, MarketPosition? expectedPosition = null)
        {
            if (followerAccount == null || followerInstrument == null)
                return null;

            var symbol = ResolveInstrumentSymbol(followerInstrument);

            // Candidates must hold more than QuantityTolerance, not be flat, match the expected
            // direction when one is given, and match the instrument by symbol.
            var matchingPositions = followerAccount.GetPositionsSnapshot()
                .Where(candidate =>
                    candidate != null &&
                    candidate.Quantity > QuantityTolerance &&
                    candidate.MarketPosition != MarketPosition.Flat &&
                    (!expectedPosition.HasValue || candidate.MarketPosition == expectedPosition.Value) &&
                    IsInstrumentSymbolMatch(candidate.Instrument, symbol))
                .ToList();

            // With a provider side given, exactly one position on that side is required. Two
            // positions on the same side count as ambiguous and give null.
            if (!string.IsNullOrWhiteSpace(providerPositionSide))
            {
                var sidePositions = matchingPositions
                    .Where(candidate => string.Equals(candidate.ProviderPositionSide, providerPositionSide, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                if (sidePositions.Count == 1)
                    return sidePositions[0];

                // Falls back to the only matching position when it carries no provider side at
                // all. A lone position tagged with a different side still gives null.
                if (sidePositions.Count == 0 && matchingPositions.Count == 1 && string.IsNullOrWhiteSpace(matchingPositions[0].ProviderPositionSide))
                    return matchingPositions[0];

                return null;
            }

            // Without a provider side, more than one match is ambiguous, so null is returned
            // rather than guessing.
            if (matchingPositions.Count != 1)
                return null;

            return matchingPositions[0];
        }

        private double ResolveOrderReferencePrice(Order order, string symbol)
        {
            if (order == null)
                return 0;

            // Price priority is fill, then limit, then stop, then the master position's average
            // entry price, and 0 when none is positive.
            if (order.FillPrice > 0)
                return order.FillPrice;

            if (order.LimitPrice > 0)
                return order.LimitPrice;

            if (order.StopPrice > 0)
                return order.StopPrice;

            return ResolveMasterPositionPrice(symbol) ?? 0;
        }

        private double? ResolveMasterPositionPrice(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol) || _masterAccount == null)
                return null;

            // Takes the first open master position for the symbol. This test uses Quantity > 0,
            // not QuantityTolerance as in FindFollowerPosition.
            var position = _masterAccount.GetPositionsSnapshot()
                .FirstOrDefault(candidate =>
                    candidate != null &&
                    candidate.Quantity > 0 &&
                    candidate.MarketPosition != MarketPosition.Flat &&
                    IsInstrumentSymbolMatch(candidate.Instrument, symbol));

            // Gives null when no position is found or its average entry price is not positive, so
            // callers can fall back to 0.
            return position?.AverageEntryPrice > 0 ? position.AverageEntryPrice : null;
        }

        private static double CalculateNotional(double quantity, Instrument instrument, double referencePrice)
        {
            // A zero or negative quantity or price gives 0. For example, 2 contracts with
            // multiplier 50 at price 4000 give 2 × 50 × 4000 = 400000.
            if (quantity <= 0 || referencePrice <= 0)
                return 0;
            return Math.Abs(quantity) * NormalizeInstrumentMultiplier(instrument) * referencePrice;
        }

        private static string FormatOrderSize(double quantity, Instrument instrument, double? referencePrice, double? explicitNotional = null, string settlementCurrency = null)
        {
            var symbol = ResolveInstrumentSymbol(instrument);
            // An explicit notional above zero wins. Otherwise it is computed from the reference
            // price when one is positive.
            var notional = explicitNotional.GetValueOrDefault();
            if (notional <= 0 && referencePrice.HasValue && referencePrice.Value > 0)
                notional = CalculateNotional(quantity, instrument, referencePrice.Value);

            var quantityText = $"{Math.Abs(quantity):0.########}x {symbol}";
            // The currency comes from the normalized settlement currency, then the instrument
            // currency trimmed and upper-cased, then the word "quote".
            var currency = NormalizeSettlementCurrency(settlementCurrency) ??
                           instrument?.Currency?.Trim().ToUpperInvariant() ??
                           "quote";
            // For example, 2x ES with notional 400000 and currency USD gives "400000 USD (2x ES)".
            // With no notional, only "2x ES" is shown.
            return notional > 0
                ? $"{notional:0.##} {currency} ({quantityText})"
                : quantityText;
        }

        private static double NormalizeInstrumentMultiplier(Instrument instrument)
        {
            var metadata = InstrumentMarketMetadataResolver.Resolve(instrument, null);
            // A missing or non-positive contract multiplier is treated as 1, so notional falls
            // back to quantity times price.
            return metadata.ContractMultiplier > 0 ? metadata.ContractMultiplier : 1;
        }

        private static string ResolveInstrumentSymbol(Instrument instrument)
        {
            // Returns "-" when the instrument is null or has no symbol, local symbol or DpId, so
            // log text never carries a null.
            return instrument?.Symbol ?? instrument?.LocalSymbol ?? instrument?.DpId ?? "-";
        }

        private bool IsOrderTypeAllowed(OrderType orderType)
        {
            // Order types not listed here are never copied, whatever the configuration.
            return orderType switch
            {
                OrderType.Market => _config.CopyMarketOrders,
                OrderType.Limit => _config.CopyLimitOrders,
                OrderType.StopMarket => _config.CopyStopOrders,
                OrderType.StopLimit => _config.CopyStopLimitOrders,
                _ => false
            };
        }

        private OrderAction ReverseAction(OrderAction action)
        {
            // Mirrors each action, keeping the pairs Buy/Sell and SellShort/BuyToCover together;
            // other values pass through unchanged.
            return action switch
            {
                OrderAction.Buy => OrderAction.Sell,
                OrderAction.Sell => OrderAction.Buy,
                OrderAction.SellShort => OrderAction.BuyToCover,
                OrderAction.BuyToCover => OrderAction.SellShort,
                _ => action
            };
        }

        private OrderAction ResolveCopyOrderAction(OrderAction sourceAction, bool closeFollowerPosition)
        {
            if (!_config.ReverseOrders)
                return sourceAction;

            // When reversing a close, Sell becomes BuyToCover and BuyToCover becomes Sell. The
            // reversed order then still closes the follower's opposite position instead of opening
            // a new one, as the plain reversal to Buy or SellShort would.
            return closeFollowerPosition
                ? sourceAction switch
                {
                    OrderAction.Sell => OrderAction.BuyToCover,
                    OrderAction.BuyToCover => OrderAction.Sell,
                    _ => ReverseAction(sourceAction)
                }
                : ReverseAction(sourceAction);
        }

        private bool HasExceededDailyLoss(ConnectionBase connection)
        {
            var account = GetActiveAccount(connection);
            if (account == null)
                return false;

            // Realized PnL is used first, then total PnL, then 0. An account with neither set
            // never trips either limit.
            var pnl = account.Realized ?? account.TotalPnL ?? 0;
            // The amount limit is applied as a negative threshold whatever its sign. For example,
            // a limit of 500 or -500 trips at a PnL of -500 or lower.
            if (_config.MaxDailyLossAmount != 0 && pnl <= -Math.Abs(_config.MaxDailyLossAmount))
                return true;

            if (_config.MaxDailyLossPercent > 0 && account.StartingCapital > 0)
            {
                // For example, a 2 percent limit on 50000 starting capital gives a threshold of
                // 1000, so a PnL of -1000 or lower trips it.
                var lossThreshold = account.StartingCapital * (_config.MaxDailyLossPercent / 100.0);
                if (pnl <= -lossThreshold)
                    return true;
            }

            return false;
        }

        private TimeSpan GetRetryDelay(int attempt)
        {
            // Exponential backoff from 250 ms, doubling per attempt and capped at 3000 ms.
            // Attempts 0 and 1 give 250, 2 gives 500, 4 gives 2000, and 5 would give 4000, capped
            // to 3000.
            var milliseconds = Math.Min(3000, 250 * Math.Pow(2, Math.Max(0, attempt - 1)));
            return TimeSpan.FromMilliseconds(milliseconds);
        }

        private Account GetActiveAccount(ConnectionBase connection)
        {
            if (connection == null)
                return null;

            var activeAccounts = Session.Instance.Accounts
                .Where(x => ReferenceEquals(x.Connection, connection) && x.IsActive)
                .ToList();

            // Prefers Broker, then ServerPaper, then LocalPaper, then any active account on the
            // connection; null if none is active.
            return activeAccounts.FirstOrDefault(x => x.AccountType == AccountType.Broker)
                   ?? activeAccounts.FirstOrDefault(x => x.AccountType == AccountType.ServerPaper)
                   ?? activeAccounts.FirstOrDefault(x => x.AccountType == AccountType.LocalPaper)
                   ?? activeAccounts.FirstOrDefault();
        }

        private Account ResolveConfiguredAccount(string configuredName, bool follower = false)
        {
            if (string.IsNullOrWhiteSpace(configuredName))
                return null;

            // A name in the Rithmic selection format is tried first, and may create an account.
            // Then active accounts are matched by selection name, display name or ToString. Last,
            // a connection of that name falls back to its default account.
            var rithmicAccount = ResolveRithmicConfiguredAccount(configuredName);
            if (rithmicAccount != null)
                return rithmicAccount;

            var activeAccount = Session.Instance.Accounts
                .Where(account => account.IsActive)
                .ToList()
                .FirstOrDefault(candidate =>
                    string.Equals(FormatAccountSelectionName(candidate), configuredName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.TradingDisplayName, configuredName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.ToString(), configuredName, StringComparison.OrdinalIgnoreCase));

            if (activeAccount != null)
                return activeAccount;

            var connection = Session.Instance.ConfiguredConnections.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, configuredName, StringComparison.OrdinalIgnoreCase));
            if (connection == null)
                return null;

            // Followers use GetActiveFollowerOrderAccount, which may refuse the LocalPaper
            // fallback that GetActiveAccount allows.
            return follower ? GetActiveFollowerOrderAccount(connection) : GetActiveAccount(connection);
        }

        private static string FormatAccountSelectionName(Account account)
        {
            if (account == null)
                return string.Empty;
            // Broker accounts on a Rithmic connection with an external id use the combined
            // connection and account selection name. This keeps it in step with what
            // ResolveRithmicConfiguredAccount parses.
            if (account.Connection is Rithmic &&
                account.AccountType == AccountType.Broker &&
                !string.IsNullOrWhiteSpace(account.ExternalAccountId))
                return RithmicTradingAccountDescriptor.FormatSelectionName(account.Connection.Name, account.ExternalAccountId);
            return account.TradingDisplayName;
        }

        private static Account ResolveRithmicConfiguredAccount(string configuredName)
        {
            if (!RithmicTradingAccountDescriptor.TryParseSelectionName(configuredName, out var connectionName, out var accountId))
                return null;

            var connection = Session.Instance.ConfiguredConnections.OfType<Rithmic>()
                .FirstOrDefault(candidate => string.Equals(candidate.Name, connectionName, StringComparison.OrdinalIgnoreCase));
            if (connection == null)
                return null;

            // The parsed id may be an account id or an account name. A matching descriptor turns
            // it into the account id; otherwise the parsed text is used as it stands.
            var descriptor = connection.GetTradingAccountDescriptors()
                .FirstOrDefault(account =>
                    string.Equals(account.AccountId, accountId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(account.AccountName, accountId, StringComparison.OrdinalIgnoreCase));
            var resolvedAccountId = descriptor?.AccountId ?? accountId;

            // Reuses an existing active broker account for that connection and external id. A new
            // one is created only when none exists.
            return Session.Instance.Accounts.FirstOrDefault(account =>
                       ReferenceEquals(account.Connection, connection) &&
                       account.IsActive &&
                       account.AccountType == AccountType.Broker &&
                       string.Equals(account.ExternalAccountId, resolvedAccountId, StringComparison.OrdinalIgnoreCase))
                   ?? CreateRithmicBrokerAccount(connection, resolvedAccountId);
        }

        private static Account CreateRithmicBrokerAccount(Rithmic connection, string externalAccountId)
        {
            if (connection == null || string.IsNullOrWhiteSpace(externalAccountId))
                return null;

            // Settings are copied from any active broker account already on the connection.
            // Without one, the new account starts with 100000 capital and no PnL or liquidation
            // values.
            var template = Session.Instance.Accounts.FirstOrDefault(account =>
                ReferenceEquals(account.Connection, connection) &&
                account.IsActive &&
                account.AccountType == AccountType.Broker);
            // For example, connection id 7 and external id "ABC123" give the local id
            // "rithmic:7:ABC123".
            var localId = $"rithmic:{connection.Id}:{externalAccountId.Trim()}";
            var account = new Account
            {
                AccountType = AccountType.Broker,
                ExternalAccountId = externalAccountId.Trim(),
                ExternalAccountCurrency = template?.ExternalAccountCurrency,
                LocalId = localId,
                StartingCapital = template?.StartingCapital ?? 100000,
                Realized = template?.Realized,
                Unrealized = template?.Unrealized,
                AutoLiquidateThreshold = template?.AutoLiquidateThreshold,
                AutoLiquidateThresholdTime = template?.AutoLiquidateThresholdTime
            };
            // The account is added to the session before InitConnection and activation. Later
            // calls to ResolveRithmicConfiguredAccount then find it through
            // Session.Instance.Accounts instead of creating another.
            Session.Instance.Accounts.Add(account);
            account.InitConnection(connection);
            account.IsActive = true;
            return account;
        }

        private Account GetActiveFollowerOrderAccount(ConnectionBase connection)
        {
            if (connection == null)
                return null;

            var activeAccounts = Session.Instance.Accounts
                .Where(x => ReferenceEquals(x.Connection, connection) && x.IsActive)
                .ToList();

            var brokerAccount = activeAccounts.FirstOrDefault(x => x.AccountType == AccountType.Broker);
            if (brokerAccount != null)
                return brokerAccount;

            var serverPaperAccount = activeAccounts.FirstOrDefault(x => x.AccountType == AccountType.ServerPaper);
            if (serverPaperAccount != null)
                return serverPaperAccount;

            // Live providers must not fall back to LocalPaper for copier orders.
            if (RequiresNonPaperFollowerAccount(connection))
                return null;

            // Only reached for connections that permit paper fallback; the order is LocalPaper,
            // then any active account.
            return activeAccounts.FirstOrDefault(x => x.AccountType == AccountType.LocalPaper)
                   ?? activeAccounts.FirstOrDefault();
        }

        private static bool RequiresNonPaperFollowerAccount(ConnectionBase connection)
        {
            if (connection == null)
                return false;

            // Uses the DataProvider name when set, otherwise the connection's runtime type name.
            // It is matched without regard to case against the listed exchange names.
            var providerName = connection.DataProvider ?? connection.GetType().Name ?? string.Empty;
            return providerName.Contains("Kucoin", StringComparison.OrdinalIgnoreCase) ||
                   providerName.Contains("KuCoin", StringComparison.OrdinalIgnoreCase) ||
                   providerName.Contains("Binance", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetNoActiveFollowerAccountError(ConnectionBase connection)
        {
            if (connection == null)
                return "Unknown follower: No active account";

            // The wording follows GetActiveFollowerOrderAccount's choice, so the message says
            // whether a LocalPaper fallback was refused or simply no active account exists.
            if (RequiresNonPaperFollowerAccount(connection))
                return connection.Name + ": No active broker/server-paper account. Live/private trading is unavailable, so the copier did not fall back to LocalPaper.";

            return connection.Name + ": No active account";
        }
    }
}
