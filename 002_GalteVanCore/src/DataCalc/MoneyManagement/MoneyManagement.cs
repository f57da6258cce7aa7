namespace GalteVan.Core.DataCalc.MoneyManagement
{
    /// <summary>
    /// Base of the position-sizing rules a strategy can pick. GetQuantity gives the quantity for an
    /// entry at price with the instrument's multiplier; a value of zero or less leaves the quantity
    /// the strategy asked for.
    /// </summary>
    public abstract class MoneyManagement
    {
        public abstract int GetQuantity(double price, double mult);

        public override string ToString() => GetType().Name;
    }
}
