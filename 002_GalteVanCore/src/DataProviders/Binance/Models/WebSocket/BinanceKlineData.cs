using System;
using GalteVan.Core.DataProviders.Binance.Converter;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models.WebSocket.Interfaces;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Binance.Models.WebSocket
{
    /// <summary>
    /// A kline stream event: the current state of the symbol's candle of the stream's interval,
    /// sent on every trade in it.
    /// </summary>
    public class BinanceKlineData : ISymbolWebSocketResponse
    {
        [JsonProperty("e")]
        public string EventType { get; set; }

        [JsonProperty("E")]
        [JsonConverter(typeof(EpochTimeConverter))]
        public DateTime EventTime { get; set; }

        [JsonProperty("s")]
        public string Symbol { get; set; }

        [JsonProperty("k")]
        public BinanceKline Kline { get; set; }
    }

    /// <summary>
    /// The candle of a kline event. Field names differ only in case ("l" low, "L" last trade id;
    /// "v" volume, "V" taker buy volume), so both of each pair are declared: an undeclared one
    /// would be read into its namesake.
    /// </summary>
    public class BinanceKline
    {
        [JsonProperty("t")]
        [JsonConverter(typeof(EpochTimeConverter))]
        public DateTime StartTime { get; set; }

        [JsonProperty("T")]
        [JsonConverter(typeof(EpochTimeConverter))]
        public DateTime EndTime { get; set; }

        [JsonProperty("i")]
        [JsonConverter(typeof(KlineIntervalConverter))]
        public KlineInterval Interval { get; set; }

        [JsonProperty("o")]
        public decimal Open { get; set; }

        [JsonProperty("h")]
        public decimal High { get; set; }

        [JsonProperty("l")]
        public decimal Low { get; set; }

        [JsonProperty("c")]
        public decimal Close { get; set; }

        [JsonProperty("v")]
        public decimal Volume { get; set; }

        [JsonProperty("n")]
        public int NumberOfTrades { get; set; }

        /// <summary>
        /// True on the last event of the candle, once its interval has ended.
        /// </summary>
        [JsonProperty("x")]
        public bool IsBarFinal { get; set; }

        [JsonProperty("L")]
        public long LastTradeId { get; set; }

        [JsonProperty("V")]
        public decimal TakerBuyBaseAssetVolume { get; set; }
    }
}
