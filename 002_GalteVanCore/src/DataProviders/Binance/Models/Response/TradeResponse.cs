namespace GalteVan.Core.DataProviders.Binance.Models.Response
{
    /// <summary>
    /// A price level of a depth update: its price and the quantity now at it.
    /// </summary>
    public class TradeResponse
    {
        public decimal Price { get; set; }

        public decimal Quantity { get; set; }
    }
}
