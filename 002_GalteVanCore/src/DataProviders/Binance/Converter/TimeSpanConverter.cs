/*
 * Stores TimeSpan values in JSON as ISO 8601 duration strings by way of XmlConvert.
 */
using Newtonsoft.Json;
using System;
using System.Xml;

namespace GalteVan.Core.DataProviders.Binance.Converter
{
    public class TimeSpanConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            // For example, 1 hour 30 minutes is written as the string PT1H30M.
            var toWrite = XmlConvert.ToString((TimeSpan)value);
            serializer.Serialize(writer, toWrite);
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue,
                                        JsonSerializer serializer)
        {
            // A JSON null gives null, and an empty string gives TimeSpan.MinValue rather than a
            // parse error.
            if (reader.TokenType == JsonToken.Null)
                return null;

            var deserialized = serializer.Deserialize<string>(reader);
            if (deserialized == string.Empty)
                return TimeSpan.MinValue;

            return XmlConvert.ToTimeSpan(deserialized);
        }

        /// <summary>
        /// Accepts both TimeSpan and nullable TimeSpan targets.
        /// </summary>
        public override bool CanConvert(Type objectType) =>
            objectType == typeof(TimeSpan) || objectType == typeof(TimeSpan?);
    }
}
