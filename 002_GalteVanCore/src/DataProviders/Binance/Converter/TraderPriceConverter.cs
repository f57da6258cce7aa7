/*
 * Reads a JSON array of price and quantity pairs into a list of TradeResponse objects; writing is
 * switched off.
 */
using GalteVan.Core.DataProviders.Binance.Models.Response;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.DataProviders.Binance.Converter
{
    public class TraderPriceConverter : JsonConverter
    {
        /// <summary>
        /// False tells the serializer not to call WriteJson for this converter.
        /// </summary>
        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue,
            JsonSerializer serializer)
        {
            var jOValues = JArray.Load(reader);

            var jsonResponse = new List<TradeResponse>();

            // Only the first two elements of each inner array are read, both as decimal. For
            // example, [[1.5,2]] gives one trade with price 1.5 and quantity 2.
            foreach (var value in jOValues)
            {
                var price = value.ElementAt(0).ToObject<decimal>();
                var amount = value.ElementAt(1).ToObject<decimal>();
                jsonResponse.Add(new TradeResponse
                {
                    Price = price,
                    Quantity = amount,
                });
            }

            return jsonResponse;
        }

        public override bool CanConvert(Type objectType)
        {
            // Throws, so this converter can't be picked by type matching from a serializer's
            // converter list.
            throw new NotSupportedException();
        }
    }
}
