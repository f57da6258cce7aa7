/*
 * A commission model that charges zero for every trade.
 */
using GalteVan.Core.DataCalc.Commissions;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataCalc.BuiltIns
{
    public sealed class NoCommission : Commission
    {
        private const string CommissionName = "No commission";

        public override double GetCommission(Trade trade) { return 0; }
    }
}
