/*
 * Builds the addresses of the token, instrument-profile, candle-data and live-feed services. Each
 * address is moved to the host in the connection's Server option while keeping the default path.
 * Query strings come from serialising the request to camelCase JSON and joining its non-null
 * properties, URL-encoded.
 */
namespace GalteVan.Core.DataProviders.DxFeed;

using System;
using System.Linq;
using System.Net;
using Enums;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

public static class DxFeedEndpoints
{
    /// <summary>
    /// camelCase names with nulls ignored, so only the fields a request sets become query
    /// parameters.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
    {
        Formatting = Newtonsoft.Json.Formatting.Indented,
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    internal static string TokenBaseUrl = $"https://get.dxfeed.com/api/v1/token";
    internal static string InstrumentsBaseUrl = $"https://valpolicella.dxfeed.com/ipf";
    internal static string HistoricalDataBaseUrl = $"https://valpolicella.dxfeed.com/candledata";
    internal static string LiveDataAddress = "carema.dxfeed.com:7920";

    /// <summary>
    /// A shipped service's address at a connection's Server option (the client's ServerName), its
    /// path kept; an empty option gives dxFeed's own host.
    /// </summary>
    private static string AtServer(string shippedUrl, string serverAddress)
    {
        // Keeps the Server's scheme, host and port and puts the default address's path on them. A
        // Server text without a scheme cannot be parsed as an absolute Uri and throws.
        return string.IsNullOrWhiteSpace(serverAddress)
            ? shippedUrl
            : new Uri(new Uri(serverAddress.Trim()), new Uri(shippedUrl).AbsolutePath).ToString();
    }

    private static string GenerateQueryStringFromData(IRequest request)
    {
        if (request == null) throw new Exception("No request data provided - query string can't be created");
        // Round-trips the request through JSON into a JObject and then joins name=value pairs with
        // &. For example, Records "Candle" becomes records=Candle.
        var data = (JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(request, Settings), Settings);
        return string.Join("&",
            from j in data.Children().Cast<JProperty>()
            where j.Value != null
            select j.Name + "=" + WebUtility.UrlEncode(j.Value.ToString())
        );
    }

    public static class Authorization
    {
        public static EndpointData Token(IRequest request, string serverAddress)
        {
            var requestUri = new Uri(AtServer(DxFeedEndpoints.TokenBaseUrl, serverAddress) ?? "");
            return new EndpointData(requestUri, EndpointSecurityType.ApiKey, false);
        }
    }

    public static class MarketData
    {
        internal static string ApiVersion = "v2";

        public static EndpointData Instruments(IRequest request, string serverAddress)
        {
            // Gzip compression is asked for on every instrument call.
            var requestUri = new Uri(AtServer(DxFeedEndpoints.InstrumentsBaseUrl, serverAddress) + "?compression=gzip");
            return new EndpointData(requestUri, EndpointSecurityType.Token, false);
        }

        public static EndpointData FindInstruments(IRequest request, string serverAddress)
        {
            // The whole query is upper-cased, parameter names included.
            var query = DxFeedEndpoints.GenerateQueryStringFromData(request).ToUpper();
            if (string.IsNullOrEmpty(query))
            {
                return Instruments(request, serverAddress);
            }
            var requestUri = new Uri(AtServer(DxFeedEndpoints.InstrumentsBaseUrl, serverAddress) + "?" + query + "&compression=gzip");
            return new EndpointData(requestUri, EndpointSecurityType.Token, false);
        }

        public static EndpointData HistoricalData(IRequest request, string serverAddress)
        {
            var query = DxFeedEndpoints.GenerateQueryStringFromData(request);
            // CSV format, gzip and the skip-server-time-check flag are appended to every
            // candle-data query.
            var requestUri =
                new Uri(AtServer(DxFeedEndpoints.HistoricalDataBaseUrl, serverAddress) + "?" + query + "&format=csv&skipServerTimeCheck=1&compression=gzip");
            return new EndpointData(requestUri, EndpointSecurityType.Token, false);
        }

        /// <summary>
        /// The live feed is at the Server option's host and port.
        /// </summary>
        public static string Live(string serverAddress)
        {
            // Authority is the host and port only; the Server's scheme and path are dropped.
            return string.IsNullOrWhiteSpace(serverAddress) ? DxFeedEndpoints.LiveDataAddress : new Uri(serverAddress.Trim()).Authority;
        }
    }
}
