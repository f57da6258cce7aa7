/*
 * Maps KlineInterval values to and from the strings in their EnumMember attributes. When no
 * attribute applies, it falls back to the enum member name.
 */
using GalteVan.Core.DataProviders.Binance.Enums;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Converter
{
    public class KlineIntervalConverter : JsonConverter<KlineInterval>
    {
        public override void WriteJson(JsonWriter writer, KlineInterval value, JsonSerializer serializer)
        {
            // Finds the enum field by name to read its attribute; a value with no attribute, or
            // with no matching field, is written as its ToString text.
            var fieldInfo = typeof(KlineInterval).GetMember(value.ToString()).FirstOrDefault();
            var memberAttribute = fieldInfo?.GetCustomAttribute<EnumMemberAttribute>();

            if (memberAttribute != null)
                writer.WriteValue(memberAttribute.Value);
            else
                writer.WriteValue(value.ToString());
        }

        public override KlineInterval ReadJson(JsonReader reader, Type objectType, KlineInterval existingValue,
            bool hasExistingValue, JsonSerializer serializer)
        {
            // A null or empty token yields OneMinute instead of failing.
            var stringValue = reader.Value?.ToString();
            if (string.IsNullOrEmpty(stringValue))
                return KlineInterval.OneMinute;

            // Exact, case-sensitive match against each field's EnumMember value; fields without
            // the attribute compare as null and never match a non-empty string.
            var klineInterval = typeof(KlineInterval).GetFields().FirstOrDefault(
                q => q.GetCustomAttribute<EnumMemberAttribute>()?.Value == stringValue);

            if (klineInterval is { } && klineInterval.GetValue(null) is KlineInterval klineIntervalValue)
                return klineIntervalValue;

            // Fallback parses the member name with case ignored; a name matching no member makes
            // Enum.Parse throw.
            return Enum.Parse<KlineInterval>(stringValue, true);
        }
    }
}
