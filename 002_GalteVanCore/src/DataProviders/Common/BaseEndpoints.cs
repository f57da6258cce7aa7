using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Common
{
    /// <summary>
    /// Contains base endpoint information for API requests
    /// </summary>
    public static class BaseEndpoints
    {
        /// <summary>
        /// Default serializer settings for JSON
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings()
        {
            Formatting = Formatting.Indented,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        /// <summary>
        /// Generates a query string from request data
        /// </summary>
        /// <param name="request">The request to generate from</param>
        /// <returns>Query string</returns>
        public static string GenerateQueryStringFromData(IRequest request)
        {
            if (request is null)
            {
                throw new Exception("No request data provided - query string can't be created");
            }

            // The request is serialized with these settings and parsed back so the keys follow its
            // serialized names, and null properties are dropped instead of appearing as empty
            // pairs. The cast assumes the request serializes to a JSON object.
            JObject requestJson = (JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(request, Settings), Settings);
            // Only values are URL-encoded, not keys, so a symbol "ES Z" becomes "symbol=ES+Z". A
            // nested object such as an order is sent as its JSON text.
            return string.Join("&", requestJson.Children().Cast<JProperty>().Where(j => j.Value != null).Select(j => $"{j.Name}={WebUtility.UrlEncode(j.Value.ToString())}"));
        }
    }
}
