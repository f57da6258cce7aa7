// Stand-in for Rithmic R|API+ (com.omnesys.rapi): the callback classes an application subclasses to
// receive engine events. Written from the methods the GalteVan Rithmic client overrides; every
// method is virtual and does nothing by default. The engine calls them on a thread-pool task, one
// at a time and in order, for each engine.

namespace com.omnesys.rapi
{
    public abstract class RCallbacks
    {
        // Connection and repository.
        public virtual void Alert(AlertInfo oInfo) { }
        public virtual void AgreementList(AgreementListInfo oInfo) { }

        // Market data.
        public virtual void BestBidAskQuote(BidInfo oBid, AskInfo oAsk) { }
        public virtual void BestBidQuote(BidInfo oInfo) { }
        public virtual void BestAskQuote(AskInfo oInfo) { }
        public virtual void BidQuote(BidInfo oInfo) { }
        public virtual void AskQuote(AskInfo oInfo) { }
        public virtual void EndQuote(EndQuoteInfo oInfo) { }
        public virtual void LimitOrderBook(OrderBookInfo oInfo) { }
        public virtual void TradePrint(TradeInfo oInfo) { }
        public virtual void Bar(BarInfo oInfo) { }
        public virtual void BarReplay(BarReplayInfo oInfo) { }

        // Reference data.
        public virtual void RefData(RefDataInfo oInfo) { }
        public virtual void ExchangeList(ExchangeListInfo oInfo) { }
        public virtual void InstrumentSearch(InstrumentSearchInfo oInfo) { }

        // Accounts and routing.
        public virtual void AccountList(AccountListInfo oInfo) { }
        public virtual void TradeRouteList(TradeRouteListInfo oInfo) { }
        public virtual void AutoLiquidate(AutoLiquidateInfo oInfo) { }

        // Orders.
        public virtual void LineUpdate(LineInfo oInfo) { }
        public virtual void OrderReplay(OrderReplayInfo oInfo) { }
        public virtual void OpenOrderReplay(OrderReplayInfo oInfo) { }
        public virtual void ExecutionReplay(ExecutionReplayInfo oInfo) { }
        public virtual void BracketReplay(BracketReplayInfo oInfo) { }
        public virtual void BracketUpdate(BracketInfo oInfo) { }
        public virtual void FillReport(OrderFillReport oReport) { }
        public virtual void CancelReport(OrderCancelReport oReport) { }
        public virtual void NotCancelledReport(OrderNotCancelledReport oReport) { }
        public virtual void RejectReport(OrderRejectReport oReport) { }
        public virtual void StatusReport(OrderStatusReport oReport) { }
        public virtual void ModifyReport(OrderModifyReport oReport) { }
        public virtual void FailureReport(OrderFailureReport oReport) { }

        // PnL.
        public virtual void PnlReplay(PnlReplayInfo oInfo) { }
        public virtual void PnlUpdate(PnlInfo oInfo) { }
    }

    /// <summary>
    /// Engine-level (admin) events. The simulation raises none.
    /// </summary>
    public abstract class AdmCallbacks
    {
        public virtual void Alert(AlertInfo oInfo) { }
    }
}
