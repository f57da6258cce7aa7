using GalteVan.Core.DataProviders.Binance.Enums;

namespace GalteVan.Core.DataProviders.Binance.Models
{
    /// <summary>
    /// One symbol of the exchange information. Symbol, assets and filters are read from the API;
    /// Type is the market it was listed from and TickSize the PRICE_FILTER tick size, both set by
    /// the client.
    /// </summary>
    public class BinanceInstrument
    {
        public string Symbol { get; set; }

        public MarketType Type { get; set; }

        public string BaseAsset { get; set; }

        public string QuoteAsset { get; set; }

        public double TickSize { get; set; }

        public Filter[] Filters { get; set; }
    }
}
