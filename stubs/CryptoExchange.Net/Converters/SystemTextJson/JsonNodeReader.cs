// Stand-in for CryptoExchange.Net (not served here): reading helpers for exchange JSON, where numbers
// often come as strings ("123.45") and times as Unix milliseconds. The HyperLiquid.Net stand-in maps
// its answers with them.

using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CryptoExchange.Net.Converters.SystemTextJson
{
    public static class JsonNodeReader
    {
        /// <summary>
        /// A JSON number or numeric string; null when the value is missing, null or not numeric.
        /// </summary>
        public static decimal? ReadDecimal(JsonNode node)
        {
            if (node is not JsonValue value)
            {
                return null;
            }

            switch (value.GetValueKind())
            {
                case JsonValueKind.Number:
                    if (value.TryGetValue<decimal>(out var number))
                    {
                        return number;
                    }

                    return decimal.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedNumber)
                        ? parsedNumber
                        : null;
                case JsonValueKind.String:
                    return decimal.TryParse(value.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                        ? parsed
                        : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// A whole JSON number or numeric string; null when missing or not a whole number.
        /// </summary>
        public static long? ReadLong(JsonNode node)
        {
            var value = ReadDecimal(node);
            if (!value.HasValue || value.Value != decimal.Truncate(value.Value))
            {
                return null;
            }

            return (long)value.Value;
        }

        /// <summary>
        /// A string as written, or the JSON text of a number or boolean; null when missing or null.
        /// </summary>
        public static string ReadString(JsonNode node)
        {
            if (node is not JsonValue value)
            {
                return null;
            }

            return value.GetValueKind() switch
            {
                JsonValueKind.String => value.GetValue<string>(),
                JsonValueKind.Null => null,
                _ => value.ToJsonString()
            };
        }

        /// <summary>
        /// true/false, or the strings "true"/"false"; null otherwise.
        /// </summary>
        public static bool? ReadBool(JsonNode node)
        {
            if (node is not JsonValue value)
            {
                return null;
            }

            return value.GetValueKind() switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(value.GetValue<string>(), out var parsed) => parsed,
                _ => null
            };
        }

        /// <summary>
        /// Unix milliseconds as a UTC time; null when missing.
        /// </summary>
        public static DateTime? ReadUnixMilliseconds(JsonNode node)
        {
            var value = ReadLong(node);
            return value.HasValue
                ? DateTimeOffset.FromUnixTimeMilliseconds(value.Value).UtcDateTime
                : null;
        }
    }
}
