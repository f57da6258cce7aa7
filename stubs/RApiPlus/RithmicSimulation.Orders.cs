// STAND-IN ONLY (not part of the real R|API+): order matching, native brackets, positions and PnL of
// the in-process Rithmic simulation. All methods here run with RithmicSimulation.Sync held.
//
// Order life cycle (reports go to the sending engine and to engines that subscribed orders for the
// account; each step is a report followed by a LineUpdate with the order's new state):
//   accepted   StatusReport "open" (limit, market) or "trigger pending" (stops)
//   filled     FillReport "fill", then LineUpdate "complete"/"Fill". Market orders fill at the last
//              trade price (or at the next trade when the instrument has none yet); a marketable
//              limit fills at the last trade price; resting limits fill at their price when a trade
//              reaches it; stops trigger when a trade reaches the trigger price (stop-market fills
//              at that trade's price, stop-limit becomes a limit). Fills are always complete.
//   IOC / FOK  not filled at once: cancelled.
//   modified   ModifyReport "modify"; a modify of a finished order gets a FailureReport
//              "modify failed: order already filled|cancelled|rejected".
//   cancelled  CancelReport "cancel"; a cancel of an unknown or finished order gets a
//              NotCancelledReport "not cancelled" with Text "order not found" / "order already complete".
//   rejected   RejectReport "reject" (unknown instrument).
// Each fill re-marks the position (PnlUpdate position row and account row to PnL subscribers) and,
// when the account has a threshold, sends an AutoLiquidate update.

using com.omnesys.omne.om;

namespace com.omnesys.rapi
{
    public static partial class RithmicSimulation
    {
        private static readonly Dictionary<string, SimOrder> Orders = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, SimBracket> Brackets = new(StringComparer.OrdinalIgnoreCase);
        private static long _nextOrderNum = 100001;

        internal static void SendOrder(REngine origin, OrderParams orderParams, BracketParams bracketParams)
        {
            if (orderParams == null)
            {
                throw new OMException("Order parameters are missing.");
            }

            SimAccount account = FindAccount(orderParams.Account) ?? throw new OMException("Unknown account.");
            int side = SideOf(orderParams.BuySellType);
            if (side == 0)
            {
                throw new OMException($"Unknown buy/sell type '{orderParams.BuySellType}'.");
            }

            string orderType = NormalizeOrderType(orderParams.OrderType)
                ?? throw new OMException($"Unsupported order type '{orderParams.OrderType}'.");
            if (orderParams.Qty <= 0)
            {
                throw new OMException("Order quantity must be positive.");
            }

            if (UsesLimitPrice(orderType) && !(orderParams.Price > 0))
            {
                throw new OMException("A limit price is required.");
            }

            if (UsesTriggerPrice(orderType) && !(orderParams.TriggerPrice > 0))
            {
                throw new OMException("A trigger price is required.");
            }

            if (bracketParams != null && bracketParams.Targets.Count == 0 && bracketParams.Stops.Count == 0)
            {
                throw new OMException("A bracket needs at least one target or stop tier.");
            }

            string orderNum = (_nextOrderNum++).ToString(System.Globalization.CultureInfo.InvariantCulture);
            SimInstrument instrument = FindInstrument(orderParams.Exchange, orderParams.Symbol);
            SimOrder order = new SimOrder
            {
                OrderNum = orderNum,
                Origin = origin,
                Account = account,
                Instrument = instrument,
                Exchange = orderParams.Exchange,
                Symbol = orderParams.Symbol,
                Side = side,
                BuySellType = orderParams.BuySellType,
                OrderType = orderType,
                Duration = string.IsNullOrWhiteSpace(orderParams.Duration) ? Constants.ORDER_DURATION_DAY : orderParams.Duration,
                Qty = orderParams.Qty,
                Price = UsesLimitPrice(orderType) ? orderParams.Price : 0,
                TriggerPrice = UsesTriggerPrice(orderType) ? orderParams.TriggerPrice : 0,
                Tag = orderParams.Tag,
                Context = orderParams.Context,
                CreatedUtc = DateTime.UtcNow
            };
            Orders[orderNum] = order;

            if (bracketParams != null)
            {
                SimBracket bracket = new SimBracket
                {
                    Parent = order,
                    Targets = bracketParams.Targets.Where(tier => tier != null).Select(tier => new BracketTier { Qty = tier.Qty, Ticks = tier.Ticks }).ToList(),
                    Stops = bracketParams.Stops.Where(tier => tier != null).Select(tier => new BracketTier { Qty = tier.Qty, Ticks = tier.Ticks }).ToList()
                };
                Brackets[orderNum] = bracket;
                order.Bracket = bracket;
            }

            if (instrument == null)
            {
                Reject(order, $"instrument {orderParams.Exchange}:{orderParams.Symbol} not found");
                return;
            }

            order.Status = UsesTriggerPrice(orderType) ? "trigger pending" : "open";
            SendOrderState<OrderStatusReport>(order, order.Status, null, (callbacks, report) => callbacks.StatusReport(report));
            if (order.Bracket != null)
            {
                SendBracketUpdate(order.Bracket);
            }

            TryFillAgainstLastTrade(order);
        }

        internal static void ModifyOrder(ModifyOrderParams modifyParams)
        {
            if (modifyParams == null)
            {
                throw new OMException("Modify parameters are missing.");
            }

            SimAccount account = FindAccount(modifyParams.Account) ?? throw new OMException("Unknown account.");
            if (!Orders.TryGetValue(modifyParams.OrderNum?.Trim() ?? string.Empty, out SimOrder order) || order.Account != account)
            {
                throw new OMException($"Order {modifyParams.OrderNum} not found.");
            }

            if (!order.IsWorking)
            {
                string outcome = order.CompletionReason switch
                {
                    "Fill" => "filled",
                    "Cancel" => "cancelled",
                    _ => "rejected"
                };
                SendOrderReport<OrderFailureReport>(order, "modify failed: order already " + outcome, "order is not working",
                    (callbacks, report) => callbacks.FailureReport(report));
                return;
            }

            string newType = NormalizeOrderType(modifyParams.OrderType) ?? order.OrderType;
            double newPrice = UsesLimitPrice(newType) ? (modifyParams.Price > 0 ? modifyParams.Price : order.Price) : 0;
            double newTrigger = UsesTriggerPrice(newType) ? (modifyParams.TriggerPrice > 0 ? modifyParams.TriggerPrice : order.TriggerPrice) : 0;
            if (UsesLimitPrice(newType) && !(newPrice > 0))
            {
                throw new OMException("A limit price is required.");
            }

            if (UsesTriggerPrice(newType) && !(newTrigger > 0))
            {
                throw new OMException("A trigger price is required.");
            }

            if (modifyParams.QtyFlag && modifyParams.Qty > 0)
            {
                order.Qty = modifyParams.Qty;
            }

            if (!string.Equals(newType, order.OrderType, StringComparison.Ordinal))
            {
                order.Triggered = false;
            }

            order.OrderType = newType;
            order.Price = newPrice;
            order.TriggerPrice = newTrigger;
            if (!string.IsNullOrWhiteSpace(modifyParams.Duration))
            {
                order.Duration = modifyParams.Duration;
            }

            order.Status = UsesTriggerPrice(newType) && !order.Triggered ? "trigger pending" : "open";
            SendOrderState<OrderModifyReport>(order, "modify", null, (callbacks, report) => callbacks.ModifyReport(report));
            TryFillAgainstLastTrade(order);
        }

        internal static void CancelOrder(REngine origin, AccountInfo accountInfo, string orderNum, string userMsg, object context)
        {
            SimAccount account = FindAccount(accountInfo) ?? throw new OMException("Unknown account.");
            if (!Orders.TryGetValue(orderNum?.Trim() ?? string.Empty, out SimOrder order) || order.Account != account)
            {
                OrderNotCancelledReport missing = new OrderNotCancelledReport
                {
                    ReportType = "not cancelled",
                    Text = "order not found",
                    OrderNum = orderNum,
                    Account = account.ToAccountInfo(),
                    Context = context,
                    Ssboe = ToSsboe(DateTime.UtcNow),
                    Usecs = ToUsecs(DateTime.UtcNow)
                };
                DeliverToAccount(account, origin, AccountFeed.Orders, callbacks => callbacks.NotCancelledReport(missing));
                return;
            }

            if (!order.IsWorking)
            {
                SendOrderReport<OrderNotCancelledReport>(order, "not cancelled", $"order already complete ({order.CompletionReason})",
                    (callbacks, report) => callbacks.NotCancelledReport(report));
                return;
            }

            Cancel(order, string.IsNullOrWhiteSpace(userMsg) ? "cancelled by user" : userMsg);
        }

        /// <summary>
        /// Fills or triggers the working orders of an instrument that a new trade reaches, and
        /// returns the positions whose PnL the fills already sent.
        /// </summary>
        private static HashSet<SimPosition> MatchWorkingOrders(SimInstrument instrument, SimTrade trade)
        {
            HashSet<SimPosition> filledPositions = new HashSet<SimPosition>();
            List<SimOrder> working = Orders.Values
                .Where(order => order.IsWorking && order.Instrument == instrument)
                .OrderBy(order => order.OrderNum, StringComparer.Ordinal)
                .ToList();

            foreach (SimOrder order in working)
            {
                // A fill earlier in this loop may have cancelled this order (bracket sibling).
                if (!order.IsWorking)
                {
                    continue;
                }

                switch (order.OrderType)
                {
                    case Constants.ORDER_TYPE_MARKET:
                        filledPositions.Add(Fill(order, trade.Price));
                        break;

                    case Constants.ORDER_TYPE_LIMIT:
                        if (LimitReached(order, trade.Price))
                        {
                            filledPositions.Add(Fill(order, order.Price));
                        }
                        break;

                    case Constants.ORDER_TYPE_STOP_MARKET:
                        if (StopReached(order, trade.Price))
                        {
                            filledPositions.Add(Fill(order, trade.Price));
                        }
                        break;

                    case Constants.ORDER_TYPE_STOP_LIMIT:
                        if (!order.Triggered)
                        {
                            if (!StopReached(order, trade.Price))
                            {
                                break;
                            }

                            order.Triggered = true;
                            order.Status = "open";
                            SendOrderState<OrderStatusReport>(order, "open", "triggered", (callbacks, report) => callbacks.StatusReport(report));
                            if (LimitReached(order, trade.Price))
                            {
                                filledPositions.Add(Fill(order, trade.Price));
                            }
                        }
                        else if (LimitReached(order, trade.Price))
                        {
                            filledPositions.Add(Fill(order, order.Price));
                        }
                        break;
                }
            }

            return filledPositions;
        }

        /// <summary>
        /// At submit or modify: a market order, or a limit (or triggered stop-limit) that the last
        /// trade already reaches, fills at the last trade price. An IOC/FOK order still working
        /// afterwards is cancelled.
        /// </summary>
        private static void TryFillAgainstLastTrade(SimOrder order)
        {
            SimTrade last = order.Instrument?.LastTrade;
            if (order.IsWorking && last != null)
            {
                bool actsAsLimit = order.OrderType == Constants.ORDER_TYPE_LIMIT
                    || (order.OrderType == Constants.ORDER_TYPE_STOP_LIMIT && order.Triggered);
                if (order.OrderType == Constants.ORDER_TYPE_MARKET || (actsAsLimit && LimitReached(order, last.Price)))
                {
                    Fill(order, last.Price);
                }
            }

            if (order.IsWorking
                && (string.Equals(order.Duration, Constants.ORDER_DURATION_IOC, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(order.Duration, Constants.ORDER_DURATION_FOK, StringComparison.OrdinalIgnoreCase)))
            {
                Cancel(order, order.Duration + " order could not be filled immediately");
            }
        }

        private static bool LimitReached(SimOrder order, double tradePrice)
        {
            return order.Side > 0 ? tradePrice <= order.Price : tradePrice >= order.Price;
        }

        private static bool StopReached(SimOrder order, double tradePrice)
        {
            return order.Side > 0 ? tradePrice >= order.TriggerPrice : tradePrice <= order.TriggerPrice;
        }

        private static SimPosition Fill(SimOrder order, double price)
        {
            SimInstrument instrument = order.Instrument;
            double fillPrice = RoundPrice(price, instrument.TickSize);
            int quantity = order.Qty - order.Filled;
            if (!order.Account.Positions.TryGetValue(instrument.Exchange + ":" + instrument.Symbol, out SimPosition position))
            {
                position = new SimPosition { Instrument = instrument };
                order.Account.Positions[instrument.Exchange + ":" + instrument.Symbol] = position;
            }

            string disposition = ApplyFill(position, order.Side, quantity, fillPrice);
            order.Filled += quantity;
            order.AvgFillPrice = fillPrice;
            order.Status = "complete";
            order.CompletionReason = "Fill";

            OrderFillReport fill = BuildReport<OrderFillReport>(order, "fill", null);
            fill.FillPrice = fillPrice;
            fill.FillSize = quantity;
            fill.PositionDisposition = disposition;
            order.Fills.Add(fill);
            LineInfo line = BuildLine(order);
            DeliverToAccount(order.Account, order.Origin, AccountFeed.Orders, callbacks => callbacks.FillReport(fill));
            DeliverToAccount(order.Account, order.Origin, AccountFeed.Orders, callbacks => callbacks.LineUpdate(line));

            SendPnl(order.Account, position);
            SendAutoLiquidate(order.Account);

            if (order.Bracket != null)
            {
                CreateBracketLegs(order.Bracket, fillPrice);
            }
            else if (!string.IsNullOrWhiteSpace(order.OriginalOrderNum) && Brackets.TryGetValue(order.OriginalOrderNum, out SimBracket bracket))
            {
                CancelOppositeLegs(bracket, order, quantity);
            }

            return position;
        }

        private static void Cancel(SimOrder order, string text)
        {
            order.Status = "complete";
            order.CompletionReason = "Cancel";
            SendOrderState<OrderCancelReport>(order, "cancel", text, (callbacks, report) => callbacks.CancelReport(report));
        }

        private static void Reject(SimOrder order, string text)
        {
            order.Status = "complete";
            order.CompletionReason = "Reject";
            SendOrderState<OrderRejectReport>(order, "reject", text, (callbacks, report) => callbacks.RejectReport(report));
        }

        /// <summary>
        /// Entry filled: one limit leg per target tier (Ticks ticks in profit) and one stop-market
        /// leg per stop tier (Ticks ticks in loss), all linked to the entry by OriginalOrderNum.
        /// </summary>
        private static void CreateBracketLegs(SimBracket bracket, double fillPrice)
        {
            SimOrder parent = bracket.Parent;
            double tick = parent.Instrument.TickSize;
            int exitSide = -parent.Side;
            string exitBuySell = exitSide > 0 ? Constants.BUY_SELL_TYPE_BUY : Constants.BUY_SELL_TYPE_SELL;

            foreach (BracketTier tier in bracket.Targets)
            {
                bracket.TargetLegs.Add(CreateLeg(parent, exitSide, exitBuySell, Constants.ORDER_TYPE_LIMIT,
                    RoundPrice(fillPrice + parent.Side * tier.Ticks * tick, tick), 0, tier.Qty));
            }

            foreach (BracketTier tier in bracket.Stops)
            {
                bracket.StopLegs.Add(CreateLeg(parent, exitSide, exitBuySell, Constants.ORDER_TYPE_STOP_MARKET,
                    0, RoundPrice(fillPrice - parent.Side * tier.Ticks * tick, tick), tier.Qty));
            }

            List<SimOrder> legs = bracket.TargetLegs.Concat(bracket.StopLegs).ToList();
            foreach (SimOrder leg in legs)
            {
                leg.LinkedOrderNums = string.Join(",", legs.Where(other => other != leg).Select(other => other.OrderNum));
            }

            foreach (SimOrder leg in legs)
            {
                SendOrderState<OrderStatusReport>(leg, leg.Status, null, (callbacks, report) => callbacks.StatusReport(report));
            }

            SendBracketUpdate(bracket);
        }

        private static SimOrder CreateLeg(SimOrder parent, int side, string buySell, string orderType, double price, double trigger, long quantity)
        {
            SimOrder leg = new SimOrder
            {
                OrderNum = (_nextOrderNum++).ToString(System.Globalization.CultureInfo.InvariantCulture),
                OriginalOrderNum = parent.OrderNum,
                Origin = parent.Origin,
                Account = parent.Account,
                Instrument = parent.Instrument,
                Exchange = parent.Exchange,
                Symbol = parent.Symbol,
                Side = side,
                BuySellType = buySell,
                OrderType = orderType,
                Duration = Constants.ORDER_DURATION_DAY,
                Qty = (int)Math.Max(1, Math.Min(int.MaxValue, quantity)),
                Price = price,
                TriggerPrice = trigger,
                CreatedUtc = DateTime.UtcNow,
                Status = UsesTriggerPrice(orderType) ? "trigger pending" : "open"
            };
            Orders[leg.OrderNum] = leg;
            return leg;
        }

        /// <summary>
        /// A filled target reduces the stop legs by the filled quantity and a filled stop the
        /// target legs: whole legs are cancelled, a larger leg is reduced.
        /// </summary>
        private static void CancelOppositeLegs(SimBracket bracket, SimOrder filledLeg, int filledQuantity)
        {
            List<SimOrder> opposite = bracket.TargetLegs.Contains(filledLeg) ? bracket.StopLegs : bracket.TargetLegs;
            int remaining = filledQuantity;
            foreach (SimOrder leg in opposite.Where(leg => leg.IsWorking).ToList())
            {
                if (remaining <= 0)
                {
                    break;
                }

                int open = leg.Qty - leg.Filled;
                if (open <= remaining)
                {
                    Cancel(leg, "bracket leg " + filledLeg.OrderNum + " filled");
                    remaining -= open;
                }
                else
                {
                    leg.Qty -= remaining;
                    remaining = 0;
                    SendOrderState<OrderModifyReport>(leg, "modify", "bracket leg " + filledLeg.OrderNum + " filled",
                        (callbacks, report) => callbacks.ModifyReport(report));
                }
            }

            SendBracketUpdate(bracket);
        }

        private static void SendBracketUpdate(SimBracket bracket)
        {
            BracketInfo info = new BracketInfo
            {
                Account = bracket.Parent.Account.ToAccountInfo(),
                OrderNum = bracket.Parent.OrderNum
            };
            DeliverToAccount(bracket.Parent.Account, bracket.Parent.Origin, AccountFeed.Brackets, callbacks => callbacks.BracketUpdate(info));
        }

        // ----- replays -----

        internal static List<LineInfo> ListOrders(SimAccount account, bool openOnly, int startSsboe, int endSsboe)
        {
            return Orders.Values
                .Where(order => order.Account == account)
                .Where(order => !openOnly || order.IsWorking)
                .Where(order => (startSsboe <= 0 && endSsboe <= 0)
                    || (ToSsboe(order.CreatedUtc) >= startSsboe && (endSsboe <= 0 || ToSsboe(order.CreatedUtc) <= endSsboe)))
                .OrderBy(order => order.OrderNum, StringComparer.Ordinal)
                .Select(BuildLine)
                .ToList();
        }

        internal static List<OrderFillReport> ListExecutions(SimAccount account, int startSsboe, int endSsboe)
        {
            return Orders.Values
                .Where(order => order.Account == account)
                .OrderBy(order => order.OrderNum, StringComparer.Ordinal)
                .SelectMany(order => order.Fills)
                .Where(fill => (startSsboe <= 0 && endSsboe <= 0)
                    || (fill.Ssboe >= startSsboe && (endSsboe <= 0 || fill.Ssboe <= endSsboe)))
                .ToList();
        }

        internal static List<BracketInfo> ListBrackets(SimAccount account)
        {
            return Brackets.Values
                .Where(bracket => bracket.Parent.Account == account)
                .Where(bracket => bracket.Parent.IsWorking || bracket.TargetLegs.Concat(bracket.StopLegs).Any(leg => leg.IsWorking))
                .Select(bracket => new BracketInfo { Account = account.ToAccountInfo(), OrderNum = bracket.Parent.OrderNum })
                .ToList();
        }

        internal static List<PnlInfo> ListPnl(SimAccount account)
        {
            List<PnlInfo> rows = new List<PnlInfo> { BuildAccountPnl(account) };
            rows.AddRange(account.Positions.Values.Select(position => BuildPositionPnl(account, position)));
            return rows;
        }

        // ----- positions and PnL -----

        private static string ApplyFill(SimPosition position, int side, int quantity, double price)
        {
            long signedQuantity = (long)side * quantity;
            if (position.Quantity == 0 || Math.Sign(position.Quantity) == side)
            {
                long held = Math.Abs(position.Quantity);
                position.AveragePrice = (position.AveragePrice * held + price * quantity) / (held + quantity);
                position.Quantity += signedQuantity;
                return "opening";
            }

            long closing = Math.Min(quantity, Math.Abs(position.Quantity));
            position.Realized += (price - position.AveragePrice) * closing * Math.Sign(position.Quantity) * position.Instrument.PointValue;
            position.Quantity += signedQuantity;
            if (position.Quantity == 0)
            {
                position.AveragePrice = 0;
            }
            else if (Math.Sign(position.Quantity) == side)
            {
                // The fill reversed the position; the new side opened at this price.
                position.AveragePrice = price;
            }

            return "closing";
        }

        private static double OpenPnl(SimPosition position)
        {
            if (position.Quantity == 0)
            {
                return 0;
            }

            double mark = position.Instrument.LastTrade?.Price ?? position.AveragePrice;
            return (mark - position.AveragePrice) * position.Quantity * position.Instrument.PointValue;
        }

        /// <summary>
        /// Sends fresh PnL for every open position in the instrument, except those a fill on this
        /// trade has just reported.
        /// </summary>
        private static void RemarkPositions(SimInstrument instrument, HashSet<SimPosition> alreadySent)
        {
            foreach (SimAccount account in Accounts)
            {
                foreach (SimPosition position in account.Positions.Values
                    .Where(position => position.Instrument == instrument && position.Quantity != 0 && !alreadySent.Contains(position))
                    .ToList())
                {
                    SendPnl(account, position);
                }
            }
        }

        private static void SendPnl(SimAccount account, SimPosition position)
        {
            PnlInfo positionRow = BuildPositionPnl(account, position);
            PnlInfo accountRow = BuildAccountPnl(account);
            DeliverToAccount(account, null, AccountFeed.Pnl, callbacks => callbacks.PnlUpdate(positionRow));
            DeliverToAccount(account, null, AccountFeed.Pnl, callbacks => callbacks.PnlUpdate(accountRow));
        }

        private static PnlInfo BuildPositionPnl(SimAccount account, SimPosition position)
        {
            return new PnlInfo
            {
                Account = account.ToAccountInfo(),
                Exchange = position.Instrument.Exchange,
                Symbol = position.Instrument.Symbol,
                Position = Ignorable<long>.Set(position.Quantity),
                AvgOpenFillPrice = position.Quantity != 0 ? Ignorable<double>.Set(position.AveragePrice) : Ignorable<double>.Cleared(),
                OpenPnl = Ignorable<double>.Set(OpenPnl(position)),
                ClosedPnl = Ignorable<double>.Set(position.Realized)
            };
        }

        /// <summary>
        /// Balance is the starting balance plus realized PnL; buying power adds the open PnL.
        /// </summary>
        private static PnlInfo BuildAccountPnl(SimAccount account)
        {
            double realized = account.Positions.Values.Sum(position => position.Realized);
            double open = account.Positions.Values.Sum(OpenPnl);
            double balance = account.StartingBalance + realized;
            return new PnlInfo
            {
                Account = account.ToAccountInfo(),
                ClosedPnl = Ignorable<double>.Set(realized),
                OpenPnl = Ignorable<double>.Set(open),
                AccountBalance = Ignorable<double>.Set(balance),
                AvailableBuyingPower = Ignorable<double>.Set(balance + open)
            };
        }

        internal static AutoLiquidateInfo BuildAutoLiquidateInfo(SimAccount account, AccountInfo accountInfo)
        {
            if (!account.AutoLiquidateThreshold.HasValue)
            {
                return null;
            }

            return new AutoLiquidateInfo
            {
                Account = accountInfo,
                AutoLiquidateThresholdCurrentValue = Ignorable<double>.Set(account.AutoLiquidateThreshold.Value),
                AutoLiquidateThresholdCurrentValueSsboe = Ignorable<int>.Set(ToSsboe(DateTime.UtcNow))
            };
        }

        internal static void SendAutoLiquidate(SimAccount account)
        {
            AutoLiquidateInfo info = BuildAutoLiquidateInfo(account, account.ToAccountInfo());
            if (info != null)
            {
                DeliverToAccount(account, null, AccountFeed.AutoLiquidate, callbacks => callbacks.AutoLiquidate(info));
            }
        }

        // ----- reports -----

        private static void SendOrderState<TReport>(SimOrder order, string reportType, string text, Action<RCallbacks, TReport> raise)
            where TReport : OrderReport, new()
        {
            SendOrderReport(order, reportType, text, raise);
            LineInfo line = BuildLine(order);
            DeliverToAccount(order.Account, order.Origin, AccountFeed.Orders, callbacks => callbacks.LineUpdate(line));
        }

        private static void SendOrderReport<TReport>(SimOrder order, string reportType, string text, Action<RCallbacks, TReport> raise)
            where TReport : OrderReport, new()
        {
            TReport report = BuildReport<TReport>(order, reportType, text);
            DeliverToAccount(order.Account, order.Origin, AccountFeed.Orders, callbacks => raise(callbacks, report));
        }

        private static TReport BuildReport<TReport>(SimOrder order, string reportType, string text)
            where TReport : OrderReport, new()
        {
            DateTime now = DateTime.UtcNow;
            return new TReport
            {
                Context = order.Context,
                ReportType = reportType,
                Text = text,
                Account = order.Account.ToAccountInfo(),
                Exchange = order.Exchange,
                Symbol = order.Symbol,
                OrderNum = order.OrderNum,
                OriginalOrderNum = order.OriginalOrderNum,
                LinkedOrderNums = order.LinkedOrderNums,
                Tag = order.Tag,
                CurrentSequenceNumber = order.OrderNum,
                InitialSequenceNumber = order.OrderNum,
                ExchOrdId = "SIM" + order.OrderNum,
                BuySellType = order.BuySellType,
                OrderType = order.OrderType,
                PriceToFill = order.Price,
                TriggerPrice = order.TriggerPrice,
                AvgFillPrice = order.AvgFillPrice,
                TotalFilled = order.Filled,
                TotalUnfilled = order.IsWorking ? order.Qty - order.Filled : 0,
                Ssboe = ToSsboe(now),
                Usecs = ToUsecs(now)
            };
        }

        private static LineInfo BuildLine(SimOrder order)
        {
            DateTime now = DateTime.UtcNow;
            return new LineInfo
            {
                Context = order.Context,
                Account = order.Account.ToAccountInfo(),
                Exchange = order.Exchange,
                Symbol = order.Symbol,
                OrderNum = order.OrderNum,
                OriginalOrderNum = order.OriginalOrderNum,
                LinkedOrderNums = order.LinkedOrderNums,
                Tag = order.Tag,
                CurrentSequenceNumber = order.OrderNum,
                InitialSequenceNumber = order.OrderNum,
                ExchOrdId = "SIM" + order.OrderNum,
                BuySellType = order.BuySellType,
                OrderType = order.OrderType,
                PriceToFill = order.Price,
                TriggerPrice = order.TriggerPrice,
                AvgFillPrice = order.AvgFillPrice,
                Filled = order.Filled,
                QuantityToFill = order.Qty,
                Status = order.Status,
                CompletionReason = order.CompletionReason,
                Ssboe = ToSsboe(now),
                Usecs = ToUsecs(now)
            };
        }

        private static void DeliverToAccount(SimAccount account, REngine origin, AccountFeed feed, Action<RCallbacks> raise)
        {
            foreach (REngine engine in Engines)
            {
                if (engine.Receives(feed, account, engine == origin))
                {
                    engine.Post(raise);
                }
            }
        }

        private static int SideOf(string buySellType)
        {
            if (string.Equals(buySellType, Constants.BUY_SELL_TYPE_BUY, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(buySellType, Constants.BUY_SELL_TYPE_SELL, StringComparison.OrdinalIgnoreCase)
                || string.Equals(buySellType, Constants.BUY_SELL_TYPE_SELL_SHORT, StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            return 0;
        }

        private static string NormalizeOrderType(string orderType)
        {
            foreach (string known in new[] { Constants.ORDER_TYPE_MARKET, Constants.ORDER_TYPE_LIMIT, Constants.ORDER_TYPE_STOP_MARKET, Constants.ORDER_TYPE_STOP_LIMIT })
            {
                if (string.Equals(orderType?.Trim(), known, StringComparison.OrdinalIgnoreCase))
                {
                    return known;
                }
            }

            return null;
        }

        private static bool UsesLimitPrice(string orderType)
        {
            return orderType == Constants.ORDER_TYPE_LIMIT || orderType == Constants.ORDER_TYPE_STOP_LIMIT;
        }

        private static bool UsesTriggerPrice(string orderType)
        {
            return orderType == Constants.ORDER_TYPE_STOP_MARKET || orderType == Constants.ORDER_TYPE_STOP_LIMIT;
        }
    }

    internal enum AccountFeed
    {
        Orders,
        Brackets,
        Pnl,
        AutoLiquidate
    }

    internal sealed class SimOrder
    {
        public string OrderNum { get; init; }
        public string OriginalOrderNum { get; init; }
        public string LinkedOrderNums { get; set; }
        public REngine Origin { get; init; }
        public SimAccount Account { get; init; }
        public SimInstrument Instrument { get; init; }
        public string Exchange { get; init; }
        public string Symbol { get; init; }
        public int Side { get; init; }
        public string BuySellType { get; init; }
        public string OrderType { get; set; }
        public string Duration { get; set; }
        public int Qty { get; set; }
        public double Price { get; set; }
        public double TriggerPrice { get; set; }
        public bool Triggered { get; set; }
        public string Tag { get; init; }
        public object Context { get; init; }
        public DateTime CreatedUtc { get; init; }
        public int Filled { get; set; }
        public double AvgFillPrice { get; set; }
        public string Status { get; set; } = "open";
        public string CompletionReason { get; set; }
        public SimBracket Bracket { get; set; }
        public List<OrderFillReport> Fills { get; } = new();

        public bool IsWorking => Status != "complete";
    }

    internal sealed class SimBracket
    {
        public SimOrder Parent { get; init; }
        public List<BracketTier> Targets { get; init; } = new();
        public List<BracketTier> Stops { get; init; } = new();
        public List<SimOrder> TargetLegs { get; } = new();
        public List<SimOrder> StopLegs { get; } = new();
    }
}
