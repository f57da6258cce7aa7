/*
 * Adapts the Rithmic RApi callback interface into state and events for the rest of the program.
 * Each override does one or both of two things: it updates public state on this instance, or it
 * forwards the event to the optional RithmicClient. The state includes per-connection login
 * status, agreement counts, accounts, trade routes, exchanges, instrument reference data and
 * search completion. Other code can poll the flags and lists, such as LoggedIntoMd,
 * ReceivedAccounts and SearchComplete, to learn when an asynchronous reply has arrived. Alert is
 * the only method that changes login status. DumpToString turns the known info types into text for
 * debug logs, and the separate admin callback class reuses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalteVan.Core.Controllers;
using com.omnesys.rapi;

namespace GalteVan.Core.DataProviders.Rithmic
{
    /// <summary>
    /// Implements Rithmic callback handlers for all event types
    /// Handles connection status, market data, account updates, and order events
    /// </summary>
    public class RithmicCallbacks : com.omnesys.rapi.RCallbacks
    {
        /// <summary>
        /// Login state for each connection, changed only by Alert in this class. It starts as
        /// NotLoggedIn, becomes LoggedIn on LoginComplete, and becomes LoginFailed on LoginFailed,
        /// on a forced logout, or on a broken connection that was logged in. Nothing in this class
        /// assigns LoginInProgress.
        /// </summary>
        public enum LoginStatus
        {
            NotLoggedIn,
            LoginInProgress,
            LoginFailed,
            LoggedIn
        }

        /// <summary>
        /// These five statuses have public setters, so code other than Alert can also change them.
        /// </summary>
        public LoginStatus RepositoryLoginStatus { get; set; }
        public LoginStatus MarketDataLoginStatus { get; set; }
        public LoginStatus TradingSystemLoginStatus { get; set; }
        public LoginStatus HistoryLoginStatus { get; set; }
        public LoginStatus PnlLoginStatus { get; set; }
        /// <summary>
        /// Holds only the most recent failure text. Each new failure overwrites it, and nothing
        /// here clears it on a later successful login.
        /// </summary>
        public string LastConnectionError { get; private set; }
        /// <summary>
        /// Set true by a forced logout and never reset within this class.
        /// </summary>
        public bool ForcedLogoutReceived { get; private set; }
        public bool ReceivedAgreementList { get; private set; }
        /// <summary>
        /// Recomputed from zero on each AgreementList, so it reflects only the latest list.
        /// </summary>
        public int UnacceptedMandatoryAgreementCount { get; private set; }
        /// <summary>
        /// Boolean mirrors of the MarketData and TradingSystem statuses. Each becomes true only on
        /// that connection's LoginComplete, and false on a forced logout or when that connection
        /// breaks while logged in.
        /// </summary>
        public bool LoggedIntoMd { get; private set; }
        public bool LoggedIntoTs { get; private set; }
        /// <summary>
        /// The public setters let a caller clear these flags before requesting the data again. The
        /// handlers below only ever set them to true.
        /// </summary>
        public bool ReceivedAccounts { get; set; }
        public bool ReceivedTradeRoutes { get; set; }
        public bool ReceivedExchangeList { get; set; } // Flag to track when exchange list is received
        /// <summary>
        /// Rebuilt from scratch on every AccountList, holding the de-duplicated rows rather than
        /// the raw ones.
        /// </summary>
        public List<AccountInfo> Accounts { get; }
        /// <summary>
        /// The first de-duplicated account, or null when the list is empty.
        /// </summary>
        public AccountInfo PrimaryAccount { get; private set; }
        public List<TradeRouteInfo> TradeRoutes { get; }
        /// <summary>
        /// Filled by both RefData and InstrumentSearch and never cleared here, so entries from
        /// successive responses accumulate without de-duplication.
        /// </summary>
        public List<RefDataInfo> InstrumentRefData { get; }
        /// <summary>
        /// Holds unique exchange names in the order they first arrived.
        /// </summary>
        public List<string> AvailableExchanges { get; }
        public bool SearchComplete { get; set; }
        /// <summary>
        /// Stores the last search's RpCode. Only zero is treated as success in the search log
        /// message.
        /// </summary>
        public int LastInstrumentSearchRpCode { get; set; }
        /// <summary>
        /// Every forward uses ?., so events that arrive before this is assigned still update local
        /// state but reach no client.
        /// </summary>
        public RithmicClient? Client { get; set; } // Reference to RithmicClient for data routing

        /// <summary>
        /// All lists are created here, so their getter-only properties are never null. Every status
        /// starts as NotLoggedIn.
        /// </summary>
        public RithmicCallbacks()
        {
            RepositoryLoginStatus = LoginStatus.NotLoggedIn;
            MarketDataLoginStatus = LoginStatus.NotLoggedIn;
            TradingSystemLoginStatus = LoginStatus.NotLoggedIn;
            ReceivedAgreementList = false;
            UnacceptedMandatoryAgreementCount = 0;
            LoggedIntoMd = false;
            LoggedIntoTs = false;
            PnlLoginStatus = LoginStatus.NotLoggedIn;
            InstrumentRefData = new List<RefDataInfo>();
            AvailableExchanges = new List<string>();
            Accounts = new List<AccountInfo>();
            TradeRoutes = new List<TradeRouteInfo>();
            SearchComplete = false;
            LastInstrumentSearchRpCode = 0;
            HistoryLoginStatus = LoginStatus.NotLoggedIn;
            ReceivedExchangeList = false;
        }

        /// <summary>
        /// Renders an info object through its Dump method, testing the types in the order listed
        /// and using the first match. A null or unrecognised object yields an empty string, which
        /// every caller treats as nothing to log. The method is internal static so
        /// RithmicAdmCallbacks can share it.
        /// </summary>
        internal static string DumpToString(object info)
        {
            if (info == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            if (info is AlertInfo alert)
            {
                alert.Dump(sb);
            }
            else if (info is AgreementListInfo agreements)
            {
                agreements.Dump(sb);
            }
            else if (info is AccountListInfo accounts)
            {
                accounts.Dump(sb);
            }
            else if (info is AutoLiquidateInfo liquidate)
            {
                liquidate.Dump(sb);
            }
            else if (info is OrderFillReport fill)
            {
                fill.Dump(sb);
            }
            else if (info is OrderCancelReport cancel)
            {
                cancel.Dump(sb);
            }
            else if (info is OrderNotCancelledReport notCancelled)
            {
                notCancelled.Dump(sb);
            }
            else if (info is OrderRejectReport reject)
            {
                reject.Dump(sb);
            }
            else if (info is OrderFailureReport failure)
            {
                failure.Dump(sb);
            }
            else if (info is OrderModifyReport modify)
            {
                modify.Dump(sb);
            }
            else if (info is OrderStatusReport status)
            {
                status.Dump(sb);
            }
            else if (info is RefDataInfo refData)
            {
                refData.Dump(sb);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Handle alert messages from Rithmic
        /// </summary>
        public override void Alert(AlertInfo oInfo)
        {
            // Logging happens before any branching, so every alert is recorded whatever its type.
            string dumpDetails = DumpToString(oInfo);
            if (!string.IsNullOrWhiteSpace(dumpDetails))
            {
                LogController.PrintDebug("[RITHMIC-ALERT] " + dumpDetails);
            }

            // A forced logout ends all five sessions at once. It marks every status failed and
            // returns early, so the per-connection handling below never runs for this alert.
            if (oInfo.AlertType == AlertType.ForcedLogout)
            {
                ForcedLogoutReceived = true;
                // Falls back to a fixed message when the alert text is empty or whitespace.
                LastConnectionError = string.IsNullOrWhiteSpace(oInfo.Message)
                    ? "Rithmic forced logout: session ended by Rithmic."
                    : $"Rithmic forced logout: {oInfo.Message}";
                RepositoryLoginStatus = LoginStatus.LoginFailed;
                MarketDataLoginStatus = LoginStatus.LoginFailed;
                TradingSystemLoginStatus = LoginStatus.LoginFailed;
                HistoryLoginStatus = LoginStatus.LoginFailed;
                PnlLoginStatus = LoginStatus.LoginFailed;
                LoggedIntoMd = false;
                LoggedIntoTs = false;
                LogController.PrintDebug("[RITHMIC] " + LastConnectionError);
                // The client is notified only after the state is updated, so it sees the failed
                // statuses and the new error text.
                Client?.OnForcedLogout(oInfo);
                return;
            }

            // A quiet heartbeat is forwarded with this instance and changes no status.
            if (oInfo.AlertType == AlertType.QuietHeartbeat)
            {
                Client?.OnQuietHeartbeat(oInfo, this);
                return;
            }

            // A broken connection downgrades only a status that was LoggedIn. For example, a
            // MarketData break while still NotLoggedIn leaves both the status and LoggedIntoMd
            // unchanged. There is no return here: control falls into the block below, which reacts
            // only to LoginComplete and LoginFailed and so does nothing more for this alert.
            if (oInfo.AlertType == AlertType.ConnectionBroken)
            {
                LastConnectionError = $"{oInfo.ConnectionId} connection broken: {oInfo.Message}";
                LogController.PrintDebug("[RITHMIC] " + LastConnectionError);

                // Update connection status based on which connection failed
                if (oInfo.ConnectionId == ConnectionId.Repository)
                {
                    if (RepositoryLoginStatus == LoginStatus.LoggedIn)
                    {
                        RepositoryLoginStatus = LoginStatus.LoginFailed;
                    }
                }
                else if (oInfo.ConnectionId == ConnectionId.MarketData)
                {
                    if (MarketDataLoginStatus == LoginStatus.LoggedIn)
                    {
                        MarketDataLoginStatus = LoginStatus.LoginFailed;
                        LoggedIntoMd = false;
                    }
                }
                else if (oInfo.ConnectionId == ConnectionId.TradingSystem)
                {
                    if (TradingSystemLoginStatus == LoginStatus.LoggedIn)
                    {
                        TradingSystemLoginStatus = LoginStatus.LoginFailed;
                        LoggedIntoTs = false;
                    }
                }
                else if (oInfo.ConnectionId == ConnectionId.History)
                {
                    if (HistoryLoginStatus == LoginStatus.LoggedIn)
                    {
                        HistoryLoginStatus = LoginStatus.LoginFailed;
                    }
                }
                else if (oInfo.ConnectionId == ConnectionId.PnL)
                {
                    if (PnlLoginStatus == LoginStatus.LoggedIn)
                    {
                        PnlLoginStatus = LoginStatus.LoginFailed;
                    }
                }

                // The client is told about every break, even one that changed no status.
                Client?.OnConnectionBroken(oInfo, this);
            }

            // Applies login outcomes for the named connection. Alert types other than
            // LoginComplete and LoginFailed change nothing here.
            if (oInfo.ConnectionId == ConnectionId.Repository)
            {
                if (oInfo.AlertType == AlertType.LoginComplete)
                {
                    RepositoryLoginStatus = LoginStatus.LoggedIn;
                    LogController.PrintDebug("[RITHMIC] Repository connection login complete");
                }
                else if (oInfo.AlertType == AlertType.LoginFailed)
                {
                    RepositoryLoginStatus = LoginStatus.LoginFailed;
                    LastConnectionError = "Repository login failed: " + oInfo.Message;
                    LogController.PrintDebug("[RITHMIC] " + LastConnectionError);
                }
            }
            else if (oInfo.ConnectionId == ConnectionId.MarketData)
            {
                if (oInfo.AlertType == AlertType.LoginComplete)
                {
                    MarketDataLoginStatus = LoginStatus.LoggedIn;
                    LoggedIntoMd = true;
                    LogController.PrintDebug("[RITHMIC] Market Data connection login complete");
                    // The MarketData, TradingSystem and PnL logins notify the client on success.
                    // The Repository and History logins only update status. No LoginFailed branch
                    // notifies the client.
                    Client?.OnMarketDataLoginComplete();
                }
                else if (oInfo.AlertType == AlertType.LoginFailed)
                {
                    MarketDataLoginStatus = LoginStatus.LoginFailed;
                    LastConnectionError = "Market data login failed: " + oInfo.Message;
                    LogController.PrintDebug("[RITHMIC] " + LastConnectionError);
                }
            }
            else if (oInfo.ConnectionId == ConnectionId.TradingSystem)
            {
                if (oInfo.AlertType == AlertType.LoginComplete)
                {
                    TradingSystemLoginStatus = LoginStatus.LoggedIn;
                    LoggedIntoTs = true;
                    LogController.PrintDebug("[RITHMIC] Trading System connection login complete");
                    Client?.OnTradingSystemLoginComplete();
                }
                else if (oInfo.AlertType == AlertType.LoginFailed)
                {
                    TradingSystemLoginStatus = LoginStatus.LoginFailed;
                    LastConnectionError = "Trading System login failed: " + oInfo.Message;
                    LogController.PrintDebug("[RITHMIC] " + LastConnectionError);
                }
            }
            else if (oInfo.ConnectionId == ConnectionId.History)
            {
                if (oInfo.AlertType == AlertType.LoginComplete)
                {
                    HistoryLoginStatus = LoginStatus.LoggedIn;
                    LogController.PrintDebug("[RITHMIC-HISTORY] History connection login complete");
                }
                else if (oInfo.AlertType == AlertType.LoginFailed)
                {
                    HistoryLoginStatus = LoginStatus.LoginFailed;
                    LastConnectionError = "History login failed: " + oInfo.Message;
                    LogController.PrintDebug("[RITHMIC] " + LastConnectionError);
                }
            }
            else if (oInfo.ConnectionId == ConnectionId.PnL)
            {
                if (oInfo.AlertType == AlertType.LoginComplete)
                {
                    PnlLoginStatus = LoginStatus.LoggedIn;
                    LogController.PrintDebug("[RITHMIC-PNL] PnL connection login complete");
                    Client?.OnPnlLoginComplete();
                }
                else if (oInfo.AlertType == AlertType.LoginFailed)
                {
                    PnlLoginStatus = LoginStatus.LoginFailed;
                    LastConnectionError = "PnL login failed: " + oInfo.Message;
                    LogController.PrintDebug("[RITHMIC] " + LastConnectionError);
                }
            }
        }

        /// <summary>
        /// Handle agreement list response
        /// </summary>
        public override void AgreementList(AgreementListInfo oInfo)
        {
            string details = DumpToString(oInfo);
            if (!string.IsNullOrWhiteSpace(details))
            {
                LogController.PrintDebug("[RITHMIC-AGREEMENTS] " + details);
            }

            // Counts agreements that are mandatory and whose Status is exactly "active", using an
            // ordinal, case-sensitive comparison. For example, a list with one mandatory active
            // agreement, one mandatory agreement with another status and one optional active
            // agreement gives a count of 1.
            UnacceptedMandatoryAgreementCount = 0;
            foreach (AgreementInfo agreement in oInfo.Agreements)
            {
                if (agreement.Mandatory && agreement.Status == "active")
                {
                    UnacceptedMandatoryAgreementCount++;
                }
            }

            // The flag is set after the count is final, so code polling it reads a complete count.
            ReceivedAgreementList = true;
            if (UnacceptedMandatoryAgreementCount > 0)
            {
                LogController.Print($"[RITHMIC] {UnacceptedMandatoryAgreementCount} mandatory data agreement(s) need to be signed. Please log in using R|Trader Pro and accept them.", true);
            }
            else
            {
                LogController.PrintDebug("[RITHMIC-AGREEMENTS] Agreement list received. Active mandatory agreements pending: 0");
            }
        }

        /// <summary>
        /// Handle best bid/ask quote update
        /// </summary>
        public override void BestBidAskQuote(BidInfo oBid, AskInfo oAsk)
        {
            Client?.OnBestBidAskQuote(oBid, oAsk);
        }

        /// <summary>
        /// Handle best bid quote update
        /// </summary>
        public override void BestBidQuote(BidInfo oInfo)
        {
            Client?.OnBestBidQuote(oInfo);
        }

        /// <summary>
        /// Handle best ask quote update
        /// </summary>
        public override void BestAskQuote(AskInfo oInfo)
        {
            Client?.OnBestAskQuote(oInfo);
        }

        /// <summary>
        /// Handle full bid quote update (all levels)
        /// </summary>
        public override void BidQuote(BidInfo oInfo)
        {
            Client?.OnBidQuote(oInfo);
        }

        /// <summary>
        /// Handle full ask quote update (all levels)
        /// </summary>
        public override void AskQuote(AskInfo oInfo)
        {
            Client?.OnAskQuote(oInfo);
        }

        /// <summary>
        /// Handle end of quote data (subscription terminated or end of snapshot)
        /// </summary>
        public override void EndQuote(EndQuoteInfo oInfo)
        {
            Client?.OnEndQuote(oInfo);
        }

        /// <summary>
        /// Handle limit order book update
        /// </summary>
        public override void LimitOrderBook(OrderBookInfo oInfo)
        {
            Client?.OnLimitOrderBook(oInfo);
        }

        /// <summary>
        /// Handle trade print update
        /// </summary>
        public override void TradePrint(TradeInfo oInfo)
        {
            Client?.OnTradePrint(oInfo);
        }

        /// <summary>
        /// Handle bar update - called for each bar period (historical or real-time)
        /// BarReplay() is called at the end of historical replay
        /// </summary>
        public override void Bar(BarInfo oInfo)
        {
            // A null bar is dropped without forwarding.
            if (oInfo == null)
                return;

            // Check if this is historical replay data by examining the Context
            if (oInfo.Context is ReplayBarParams)
            {
                Client?.OnHistoricalBar(oInfo);
            }
            else
            {
                Client?.OnLiveBarUpdate(oInfo);
            }
        }

        /// <summary>
        /// Handle account list response
        /// </summary>
        public override void AccountList(AccountListInfo oInfo)
        {
            string details = DumpToString(oInfo);
            if (!string.IsNullOrWhiteSpace(details))
            {
                LogController.PrintDebug("[RITHMIC-ACCOUNTS] " + details);
            }

            // The list is cleared first so a repeated response replaces the earlier accounts. If
            // Accounts is null, the list stays empty and PrimaryAccount becomes null.
            Accounts.Clear();
            if (oInfo.Accounts != null)
            {
                foreach (AccountInfo acc in DeduplicateAccounts(oInfo.Accounts))
                {
                    Accounts.Add(acc);
                }
            }

            // The null-forgiving operator only silences the nullable warning; PrimaryAccount
            // really is null when no accounts exist.
            PrimaryAccount = Accounts.Count > 0 ? Accounts[0] : null!;
            // The log reports when rows were merged. For example, 5 raw rows covering 3
            // FCM/IB/account keys logs "Collapsed 5 ... into 3".
            if (oInfo.Accounts != null && oInfo.Accounts.Count != Accounts.Count)
            {
                LogController.PrintDebug($"[RITHMIC] Collapsed {oInfo.Accounts.Count} raw account entries into {Accounts.Count} logical account(s).");
            }
            else
            {
                LogController.PrintDebug($"[RITHMIC] Received {Accounts.Count} account(s).");
            }

            // The flag is set after the lists are filled, so pollers see a complete list. The
            // client receives the raw oInfo, not the de-duplicated rows.
            ReceivedAccounts = true;
            Client?.OnAccountList(oInfo);
        }

        /// <summary>
        /// De-dupe raw account rows into one logical account per FCM/broker/account trio.
        /// The richest entry wins so broker-scoped metadata and RMS/autoliq payloads are retained.
        /// </summary>
        /// <param name="rawAccounts">Raw account list from Rithmic</param>
        /// <returns>Deduplicated account rows</returns>
        private static IEnumerable<AccountInfo> DeduplicateAccounts(IList<AccountInfo> rawAccounts)
        {
            // Null rows are dropped first. The rest are grouped by the case-insensitive key, and
            // the highest-scoring row in each group is kept. When scores tie, a row with an
            // AccountName wins. Because OrderByDescending is stable, any remaining tie keeps the
            // first row in input order. GroupBy returns groups in order of each key's first
            // appearance, so the result follows the input order.
            return rawAccounts
                .Where(account => account != null)
                .GroupBy(BuildAccountKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group
                    .OrderByDescending(GetAccountRichnessScore)
                    .ThenByDescending(account => !string.IsNullOrWhiteSpace(account?.AccountName))
                    .First())
                .ToList();
        }

        /// <summary>
        /// Builds the key from the trimmed FCM id, IB id and account id joined by "|", with nulls
        /// becoming empty. For example, " F1","ib","A" and "F1","IB","a" both reduce to a key that
        /// the case-insensitive grouping treats as equal.
        /// </summary>
        private static string BuildAccountKey(AccountInfo account)
        {
            return string.Join("|",
                account?.FcmId?.Trim() ?? string.Empty,
                account?.IbId?.Trim() ?? string.Empty,
                account?.AccountId?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Scores a row 8 for a non-blank name, plus 4 each for auto-liquidate and RMS data, up to
        /// a maximum of 16. A name-only row (8) ties with a row that has both payloads but no name
        /// (8). The tie-break on AccountName then picks the named row.
        /// </summary>
        private static int GetAccountRichnessScore(AccountInfo account)
        {
            if (account == null)
            {
                return 0;
            }

            int score = 0;
            if (!string.IsNullOrWhiteSpace(account.AccountName))
            {
                score += 8;
            }
            if (account.AutoLiquidateInfo != null)
            {
                score += 4;
            }
            if (account.RmsInfo != null)
            {
                score += 4;
            }

            return score;
        }

        /// <summary>
        /// Handle trade route list response
        /// </summary>
        public override void TradeRouteList(TradeRouteListInfo oInfo)
        {
            // Trade routes are replaced wholesale on each response, with no de-duplication. A null
            // TradeRoutes leaves the list empty, but the flag is still set.
            TradeRoutes.Clear();
            if (oInfo.TradeRoutes != null)
            {
                foreach (TradeRouteInfo tr in oInfo.TradeRoutes)
                {
                    TradeRoutes.Add(tr);
                }
            }
            ReceivedTradeRoutes = true;
            Client?.OnTradeRouteList(oInfo);
        }

        /// <summary>
        /// Handle line update (trade routing line)
        /// </summary>
        public override void LineUpdate(LineInfo oInfo)
        {
            Client?.OnLineUpdate(oInfo);
        }

        /// <summary>
        /// Handle order replay (all orders for a line)
        /// </summary>
        public override void OrderReplay(OrderReplayInfo oInfo)
        {
            // Order replay and open order replay share one client handler. The boolean tells it
            // whether the replay holds open orders only (true) or all orders (false).
            Client?.OnOrderReplay(oInfo, false);
        }

        /// <summary>
        /// Handle open order replay (open orders only)
        /// </summary>
        public override void OpenOrderReplay(OrderReplayInfo oInfo)
        {
            Client?.OnOrderReplay(oInfo, true);
        }

        /// <summary>
        /// Handle execution replay (all fills for a line)
        /// </summary>
        public override void ExecutionReplay(ExecutionReplayInfo oInfo)
        {
            Client?.OnExecutionReplay(oInfo);
        }

        /// <summary>
        /// Handle PnL replay (all position updates for a line)
        /// </summary>
        public override void PnlReplay(PnlReplayInfo oInfo)
        {
            Client?.OnPnlReplay(oInfo);
        }

        /// <summary>
        /// Handle PnL update
        /// </summary>
        public override void PnlUpdate(PnlInfo oInfo)
        {
            Client?.OnPnlUpdate(oInfo);
        }

        /// <summary>
        /// Handle bracket replay (all brackets for a line)
        /// </summary>
        public override void BracketReplay(BracketReplayInfo oInfo)
        {
            Client?.OnBracketReplay(oInfo);
        }

        /// <summary>
        /// Handle bracket update
        /// </summary>
        public override void BracketUpdate(BracketInfo oInfo)
        {
            Client?.OnBracketUpdate(oInfo);
        }

        /// <summary>
        /// Handle auto-liquidate event
        /// </summary>
        public override void AutoLiquidate(AutoLiquidateInfo oInfo)
        {
            // Auto-liquidate events are logged before being forwarded, so the log entry comes
            // first even if the client handler throws.
            string details = DumpToString(oInfo);
            if (!string.IsNullOrWhiteSpace(details))
            {
                LogController.PrintDebug("[RITHMIC-AUTO-LIQUIDATE] " + details);
            }

            Client?.OnAutoLiquidate(oInfo);
        }

        /// <summary>
        /// Handle fill report (order execution)
        /// </summary>
        public override void FillReport(OrderFillReport oReport)
        {
            // Fill, cancel and reject reports are logged in full and then forwarded unchanged.
            string details = DumpToString(oReport);
            if (!string.IsNullOrWhiteSpace(details))
            {
                LogController.PrintDebug("[RITHMIC-FILL] " + details);
            }

            Client?.OnFillReport(oReport);
        }

        /// <summary>
        /// Handle cancel report (order cancellation)
        /// </summary>
        public override void CancelReport(OrderCancelReport oReport)
        {
            string details = DumpToString(oReport);
            if (!string.IsNullOrWhiteSpace(details))
            {
                LogController.PrintDebug("[RITHMIC-CANCEL] " + details);
            }

            Client?.OnCancelReport(oReport);
        }

        /// <summary>
        /// Handle not cancelled report
        /// </summary>
        public override void NotCancelledReport(OrderNotCancelledReport oReport)
        {
            string details = DumpToString(oReport);
            if (!string.IsNullOrWhiteSpace(details))
            {
                LogController.PrintDebug("[RITHMIC-NOT-CANCELLED] " + details);
            }

            // Unlike the other reports, the dumped text is passed on as well. It may be an empty
            // string when nothing was rendered.
            Client?.OnNotCancelledReport(oReport, details);
        }

        /// <summary>
        /// Handle reject report (order rejection)
        /// </summary>
        public override void RejectReport(OrderRejectReport oReport)
        {
            string details = DumpToString(oReport);
            if (!string.IsNullOrWhiteSpace(details))
            {
                LogController.PrintDebug("[RITHMIC-REJECT] " + details);
            }

            Client?.OnRejectReport(oReport);
        }

        /// <summary>
        /// Handle status report (order status change)
        /// </summary>
        public override void StatusReport(OrderStatusReport oReport)
        {
            // Status, modify and failure reports are forwarded without logging here.
            Client?.OnStatusReport(oReport);
        }

        /// <summary>
        /// Handle modify report (order modification)
        /// </summary>
        public override void ModifyReport(OrderModifyReport oReport)
        {
            Client?.OnModifyReport(oReport);
        }

        /// <summary>
        /// Handle failure report
        /// </summary>
        public override void FailureReport(OrderFailureReport oReport)
        {
            Client?.OnFailureReport(oReport);
        }

        /// <summary>
        /// Handle instrument reference data
        /// </summary>
        public override void RefData(RefDataInfo oInfo)
        {
            // The entry is stored before the client is notified, so the client's handler can
            // already find it in InstrumentRefData. Logging comes last.
            InstrumentRefData.Add(oInfo);
            Client?.OnRefData(oInfo);

            string details = DumpToString(oInfo);
            if (!string.IsNullOrWhiteSpace(details))
            {
                LogController.PrintDebug("[RITHMIC-REFDATA] " + details);
            }
        }

        /// <summary>
        /// Handle exchange list response
        /// </summary>
        public override void ExchangeList(ExchangeListInfo oInfo)
        {
            // Duplicates are skipped with a linear, case-sensitive Contains check. The flag is set
            // even when Exchanges is null, so a poller stops waiting with nothing added.
            if (oInfo.Exchanges != null)
            {
                foreach (string exchange in oInfo.Exchanges)
                {
                    if (!AvailableExchanges.Contains(exchange))
                    {
                        AvailableExchanges.Add(exchange);
                        LogController.PrintDebug("[RITHMIC] Available exchange: " + exchange);
                    }
                }
            }
            ReceivedExchangeList = true;
        }

        /// <summary>
        /// Handle instrument search results
        /// </summary>
        public override void InstrumentSearch(InstrumentSearchInfo oInfo)
        {
            // A null result is ignored entirely, leaving SearchComplete and
            // LastInstrumentSearchRpCode unchanged.
            if (oInfo != null)
            {
                if (oInfo.Instruments != null && oInfo.Instruments.Count > 0)
                {
                    foreach (RefDataInfo info in oInfo.Instruments)
                    {
                        InstrumentRefData.Add(info);
                    }
                }

                // SearchComplete becomes true whatever the RpCode is. Callers must check
                // LastInstrumentSearchRpCode to tell success (0) from failure.
                LastInstrumentSearchRpCode = oInfo.RpCode;
                SearchComplete = true;
                if (oInfo.RpCode == 0)
                {
                    LogController.PrintDebug($"[RITHMIC] Symbol search complete. Found {oInfo.Instruments?.Count ?? 0} instruments");
                }
                else
                {
                    LogController.PrintDebug($"[RITHMIC] Instrument search completed with RpCode {oInfo.RpCode}.");
                }
            }
        }

        /// <summary>
        /// Handle bar replay (historical bar data completion)
        /// </summary>
        public override void BarReplay(BarReplayInfo oInfo)
        {
            // Marks the end of a historical replay whose bars were each routed through Bar to
            // OnHistoricalBar. The summary is dumped directly, because DumpToString does not
            // handle this type.
            if (oInfo != null)
            {
                StringBuilder sb = new StringBuilder();
                oInfo.Dump(sb);
                LogController.PrintDebug($"[RITHMIC-BAR-REPLAY] Historical bars complete: {sb.ToString()}");
                Client?.OnHistoricalBarReplay(oInfo);
            }
        }
    }

    /// <summary>
    /// Handles admin-connection alerts by logging their dump only. It keeps no state and notifies
    /// no client.
    /// </summary>
    public class RithmicAdmCallbacks : com.omnesys.rapi.AdmCallbacks
    {
        public override void Alert(AlertInfo oInfo)
        {
            string dumpDetails = RithmicCallbacks.DumpToString(oInfo);
            if (!string.IsNullOrWhiteSpace(dumpDetails))
            {
                LogController.PrintDebug("[RITHMIC-ADM-ALERT] " + dumpDetails);
            }
        }
    }
}
