/*
 * Holds one Binance depth stream message, deserialized by Newtonsoft.Json from its single-letter
 * fields. The "b" and "a" arrays go through TraderPriceConverter into TradeResponse lists, one
 * entry per changed price level.
 */
using System;
using System.Collections.Generic;
using GalteVan.Core.DataProviders.Binance.Converter;
using GalteVan.Core.DataProviders.Binance.Models.Response;
using GalteVan.Core.DataProviders.Binance.Models.WebSocket.Interfaces;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Binance.Models.WebSocket
{
    /// <summary>
    /// A depth stream event: the bid and ask levels that changed, as [price, quantity] pairs.
    /// </summary>
    public class BinanceDepthData : ISymbolWebSocketResponse
    {
        [JsonProperty("e")]
        public string EventType { get; set; }

        [JsonProperty("E")]
        [JsonConverter(typeof(EpochTimeConverter))]
        public DateTime EventTime { get; set; }

        [JsonProperty("s")]
        public string Symbol { get; set; }

        /// <summary>
        /// Each entry is a change to a level, not the full book, so a consumer has to merge it into
        /// its own book.
        /// </summary>
        [JsonProperty("b")]
        [JsonConverter(typeof(TraderPriceConverter))]
        public List<TradeResponse> BidDepthDeltas { get; set; }

        [JsonProperty("a")]
        [JsonConverter(typeof(TraderPriceConverter))]
        public List<TradeResponse> AskDepthDeltas { get; set; }
    }
}
