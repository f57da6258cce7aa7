using Newtonsoft.Json;
using System;
using System.Globalization;

namespace GalteVan.Core.DataProviders.Binance.Converter
{
    /// <summary>
    /// Binance sends and takes decimal amounts as JSON strings, so 0.5 is written "0.5" (invariant
    /// culture, whatever the machine locale); reading takes a string or a number.
    /// </summary>
    public class StringDecimalConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value == null)
                writer.WriteNull();
            else
                writer.WriteValue(((decimal)value).ToString(CultureInfo.InvariantCulture));
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            return Convert.ToDecimal(reader.Value, CultureInfo.InvariantCulture);
        }

        public override bool CanConvert(Type objectType) =>
            objectType == typeof(decimal) || objectType == typeof(decimal?);
    }
}
