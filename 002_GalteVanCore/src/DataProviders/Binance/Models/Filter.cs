namespace GalteVan.Core.DataProviders.Binance.Models
{
    /// <summary>
    /// One entry of a symbol's filters in the exchange information: PRICE_FILTER carries the tick
    /// size, LOT_SIZE / MARKET_LOT_SIZE the minimum quantity, NOTIONAL / MIN_NOTIONAL the minimum
    /// notional. A value the filter does not carry stays 0.
    /// </summary>
    public class Filter
    {
        public string FilterType { get; set; }

        public double TickSize { get; set; }

        public double MinQty { get; set; }

        public double MinNotional { get; set; }
    }
}
