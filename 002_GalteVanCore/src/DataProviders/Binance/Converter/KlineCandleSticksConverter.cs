/*
 * Reads one kline, sent as a JSON array of positional values, into a KlineCandleStickResponse;
 * writing is not supported.
 */
using GalteVan.Core.DataProviders.Binance.Models.Response;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace GalteVan.Core.DataProviders.Binance.Converter
{
    public class KlineCandleSticksConverter : JsonConverter
    {
        /// <summary>
        /// Unix epoch in UTC, from which kline open and close times are counted in milliseconds.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            // Fields are read by position 0 to 10: open time, open, high, low, close, volume,
            // close time, quote volume, trade count, and the taker buy base and quote volumes.
            // Elements past index 10 are ignored, and a shorter array makes ElementAt throw.
            var jCandle = JArray.Load(reader);
            // Times become UTC DateTime values; for example, 60000 gives 1970-01-01 00:01:00.
            // Prices and volumes are read as decimal.
            var candlestick = new KlineCandleStickResponse()
            {
                OpenTime = Epoch.AddMilliseconds(jCandle.ElementAt(0).ToObject<long>()),
                Open = jCandle.ElementAt(1).ToObject<decimal>(),
                High = jCandle.ElementAt(2).ToObject<decimal>(),
                Low = jCandle.ElementAt(3).ToObject<decimal>(),
                Close = jCandle.ElementAt(4).ToObject<decimal>(),
                Volume = jCandle.ElementAt(5).ToObject<decimal>(),
                CloseTime = Epoch.AddMilliseconds(jCandle.ElementAt(6).ToObject<long>()),
                QuoteAssetVolume = jCandle.ElementAt(7).ToObject<decimal>(),
                NumberOfTrades = jCandle.ElementAt(8).ToObject<int>(),
                TakerBuyBaseAssetVolume = jCandle.ElementAt(9).ToObject<decimal>(),
                TakerBuyQuoteAssetVolume = jCandle.ElementAt(10).ToObject<decimal>()
            };
            return candlestick;
        }

        public override bool CanConvert(Type objectType)
        {
            // Throws, so this converter can't be chosen by type matching from a serializer's
            // converter list.
            throw new NotSupportedException();
        }
    }
}
