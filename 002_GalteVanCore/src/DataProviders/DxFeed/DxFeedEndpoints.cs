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
    /// Request objects are serialized camelCase with nulls dropped, so unset properties never reach
    /// the query string.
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

    private static readonly string[] ShippedHosts = { TokenBaseUrl, InstrumentsBaseUrl, HistoricalDataBaseUrl, LiveDataAddress };

    /// <summary>
    /// Points the token, instrument-profile and candle-data services at a connection's Server
    /// option (their paths kept) and the live feed at its host and port; an empty option gives
    /// back dxFeed's own hosts.
    /// </summary>
    internal static void UseServer(string serverAddress)
    {
        if (string.IsNullOrWhiteSpace(serverAddress))
        {
            (TokenBaseUrl, InstrumentsBaseUrl, HistoricalDataBaseUrl, LiveDataAddress) = (ShippedHosts[0], ShippedHosts[1], ShippedHosts[2], ShippedHosts[3]);
            return;
        }

        var server = new Uri(serverAddress.Trim());
        TokenBaseUrl = new Uri(server, new Uri(ShippedHosts[0]).AbsolutePath).ToString();
        InstrumentsBaseUrl = new Uri(server, new Uri(ShippedHosts[1]).AbsolutePath).ToString();
        HistoricalDataBaseUrl = new Uri(server, new Uri(ShippedHosts[2]).AbsolutePath).ToString();
        LiveDataAddress = server.Authority;
    }

    private static string GenerateQueryStringFromData(IRequest request)
    {
        if (request == null) throw new Exception("No request data provided - query string can't be created");
        // Round-trips through JSON to read the request's properties as name and value pairs; each
        // value is URL-encoded.
        var data = (JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(request, Settings), Settings);
        return string.Join("&",
            from j in ((JToken)data).Children().Cast<JProperty>()
            where j.Value != null
            select j.Name + "=" + WebUtility.UrlEncode(j.Value.ToString())
        );
    }

    public static class Authorization
    {
        public static EndpointData Token(IRequest request)
        {
            // The token endpoint is authorized with the API key; the data endpoints below use the
            // token.
            var requestUri = new Uri(DxFeedEndpoints.TokenBaseUrl ?? "");
            return new EndpointData(requestUri, EndpointSecurityType.ApiKey, false);
        }
    }

    public static class MarketData
    {
        internal static string ApiVersion = "v2";

        public static EndpointData Instruments(IRequest request)
        {
            var requestUri = new Uri(DxFeedEndpoints.InstrumentsBaseUrl + "?compression=gzip");
            return new EndpointData(requestUri, EndpointSecurityType.Token, false);
        }

        public static EndpointData FindInstruments(IRequest request)
        {
            // The entire query, names included, is upper-cased; with no non-null properties it
            // falls back to the full instrument list.
            var query = DxFeedEndpoints.GenerateQueryStringFromData(request).ToUpper();
            if (string.IsNullOrEmpty(query))
            {
                return Instruments(request);
            }
            var requestUri = new Uri(DxFeedEndpoints.InstrumentsBaseUrl + "?" + query + "&compression=gzip");
            return new EndpointData(requestUri, EndpointSecurityType.Token, false);
        }

        public static EndpointData HistoricalData(IRequest request)
        {
            var query = DxFeedEndpoints.GenerateQueryStringFromData(request);
            // Results are always requested as gzip-compressed CSV, skipping the server time check.
            var requestUri =
                new Uri(DxFeedEndpoints.HistoricalDataBaseUrl + "?" + query + "&format=csv&skipServerTimeCheck=1&compression=gzip");
            return new EndpointData(requestUri, EndpointSecurityType.Token, false);
        }

        public static string Live()
        {
            return DxFeedEndpoints.LiveDataAddress;
        }
    }
}
