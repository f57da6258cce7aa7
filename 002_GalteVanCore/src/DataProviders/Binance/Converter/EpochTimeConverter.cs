using Newtonsoft.Json;
using System;

namespace GalteVan.Core.DataProviders.Binance.Converter
{
    /// <summary>
    /// Reads a websocket time field, milliseconds since the Unix epoch, as a UTC time; e.g.
    /// 60000 gives 1970-01-01 00:01:00 UTC. Read-only: messages are only deserialized.
    /// </summary>
    public class EpochTimeConverter : JsonConverter
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public override bool CanWrite => false;

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            return Epoch.AddMilliseconds(Convert.ToInt64(reader.Value));
        }

        public override bool CanConvert(Type objectType) => objectType == typeof(DateTime);
    }
}
