/*
 * Holds one Binance aggregate trade stream message, deserialized by Newtonsoft.Json from its
 * single-letter field names. EventTime and TradeTime are read through EpochTimeConverter, and
 * Price and Quantity are read as decimals.
 */
using System;
using GalteVan.Core.DataProviders.Binance.Converter;
using GalteVan.Core.DataProviders.Binance.Models.WebSocket.Interfaces;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Binance.Models.WebSocket
{
    /// <summary>
    /// An aggregate trade stream event: trades of one taker order at one price.
    /// </summary>
    public class BinanceAggregateTradeData : ISymbolWebSocketResponse
    {
        [JsonProperty("e")]
        public string EventType { get; set; }

        [JsonProperty("E")]
        [JsonConverter(typeof(EpochTimeConverter))]
        public DateTime EventTime { get; set; }

        [JsonProperty("s")]
        public string Symbol { get; set; }

        [JsonProperty("p")]
        public decimal Price { get; set; }

        [JsonProperty("q")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// TradeTime is when the trade happened, and EventTime is when the message was produced, so
        /// the two can differ.
        /// </summary>
        [JsonProperty("T")]
        [JsonConverter(typeof(EpochTimeConverter))]
        public DateTime TradeTime { get; set; }
    }
}
