using GalteVan.Core.Market;

namespace GalteVan.Core.DataCalc.Commissions
{
    /// <summary>
    /// Base of the commission rules a strategy can pick (BuiltIns, the custom Commissions); the
    /// backtest charges GetCommission for each closed trade.
    /// </summary>
    public abstract class Commission
    {
        public abstract double GetCommission(Trade trade);

        public override string ToString() => GetType().Name;
    }
}
