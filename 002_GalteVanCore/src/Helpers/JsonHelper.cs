/*
 * Thin wrappers over Newtonsoft.Json. ToObject parses with ISO dates and returns DateTimes of
 * Unspecified kind, while ToJson uses the library defaults, not ToObject's settings.
 */
using GalteVan.Core.Interfaces;
using Newtonsoft.Json;

namespace GalteVan.Core.Helpers;

public static class JsonHelper
{
    public static T ToObject<T>(string json)
    {
        JsonSerializerSettings settings = new JsonSerializerSettings
        {
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Unspecified
        };

        return JsonConvert.DeserializeObject<T>(json, settings);
    }

    public static string ToJson(object obj)
    {
        return JsonConvert.SerializeObject(obj);
    }
}
