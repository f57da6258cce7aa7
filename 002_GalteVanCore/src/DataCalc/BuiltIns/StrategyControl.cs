/*
 * A money management model whose quantity is always -1, whatever the price and multiplier.
 */
using GalteVan.Core.DataCalc.MoneyManagement;

namespace GalteVan.Core.DataCalc.BuiltIns
{
    public sealed class StrategyControl : MoneyManagement.MoneyManagement
    {
        private const string MoneyManagementName = "Strategy control";

        public override int GetQuantity(double price, double mult) { return -1; }
    }
}
