using System;
using GalteVan.Core.DataProviders.Binance.Converter;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Binance.Models.Response
{
    /// <summary>
    /// One kline of the klines endpoint; the API sends it as a positional array, which
    /// KlineCandleSticksConverter reads. Times are UTC.
    /// </summary>
    [JsonConverter(typeof(KlineCandleSticksConverter))]
    public class KlineCandleStickResponse
    {
        public DateTime OpenTime { get; set; }

        public decimal Open { get; set; }

        public decimal High { get; set; }

        public decimal Low { get; set; }

        public decimal Close { get; set; }

        public decimal Volume { get; set; }

        public DateTime CloseTime { get; set; }

        public decimal QuoteAssetVolume { get; set; }

        public int NumberOfTrades { get; set; }

        public decimal TakerBuyBaseAssetVolume { get; set; }

        public decimal TakerBuyQuoteAssetVolume { get; set; }
    }
}
