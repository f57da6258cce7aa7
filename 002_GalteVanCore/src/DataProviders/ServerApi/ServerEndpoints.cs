/*
 * Builds the absolute URI and security type for each platform server call. Each factory method
 * passes a path constant through BuildUri, which validates the mutable BaseUrl on every call and
 * resolves the path against it, then wraps the result in an EndpointData marked ApiKey for the
 * token endpoint and Token for every data endpoint. The two GET endpoints can append a query
 * string made by round-tripping the request object through Json.NET.
 */
using System;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Enums;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.ServerApi.Models.Request;
using GalteVan.Model.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Linq;
using System.Net;

namespace GalteVan.Core.DataProviders.ServerApi
{
    public static class ServerEndpoints
    {
        /// <summary>
        /// Used only for query strings: names come out camel-cased, nulls are dropped so unset
        /// optional members add no parameter, and decimal float parsing keeps numeric digits intact
        /// when values are written back as text.
        /// </summary>
        private static readonly JsonSerializerSettings
            Settings = new()
        {
            Formatting = Formatting.Indented,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            FloatParseHandling = FloatParseHandling.Decimal
        };


        internal static string TokenBaseUrl = "/api/v1/token";

        internal static string OptimizerTestBaseUrl = "/api/v1/optimizerTest";

        internal static string OptimizerPeriodBaseUrl = "/api/v1/optimizerPeriod";

        internal static string OptimizerStrategiesBaseUrl = "/api/v1/strategies";

        internal static string OptimizerStrategyInfoBaseUrl = "/api/v1/strategyInfo";

        internal static string AddTradeBaseUrl = "/api/v1/addTrade";

        internal static string ChangeTradeBaseUrl = "/api/v1/changeTrade";

        internal static string StartStrategyBaseUrl = "/api/v1/startStrategy";

        internal static string StopStrategyBaseUrl = "/api/v1/stopStrategy";

        internal static string SendHeartbeatStrategyBaseUrl = "/api/v1/sendHeartbeatStrategy";


        /// <summary>
        /// Read by BuildUri on every call, so changing it redirects all endpoints created
        /// afterwards; a value TryCreateApiBaseUri rejects makes every factory method throw
        /// InvalidOperationException with its error text.
        /// </summary>
        public static string BaseUrl { get; set; } = "https://galtevan.example";

        private static Uri BuildUri(string endpointPath)
        {
            if (!GalteVanPlatformEndpoints.TryCreateApiBaseUri(BaseUrl, out var baseUri, out var error))
            {
                throw new InvalidOperationException(error);
            }

            // Trimming the leading slash makes the path relative, so it is resolved against the
            // base URI's path instead of replacing it from the host root; any query string in the
            // path is kept.
            return new Uri(baseUri!, endpointPath.TrimStart('/'));
        }

        /// <summary>
        /// Generates query string with data from request. Property names will be perceived as parameters and property
        /// values as values of these parameters.
        /// </summary>
        /// <param name="request">Request which will be perceived as source of query string.</param>
        /// <returns>Query string.</returns>
        private static string GenerateQueryStringFromData(IRequest request)
        {
            // Both callers pass a request that has already matched a concrete type pattern, so the
            // null case throws only for other callers.
            if (request == null)
            {
                throw new Exception("No request data provided - query string can't be created");
            }

            // Serializing and parsing back yields a JObject whose top-level properties are the
            // request's members; a GetStrategyInfoRequest with 12 and 3 becomes
            // strategyId=12&periodNumber=3, with values URL-encoded and names left as they are.
            var requestJson = JsonConvert.SerializeObject(request, Settings);
            var jObject = (JObject)JsonConvert.DeserializeObject(requestJson, Settings);

            return string.Join("&", jObject.Children()
                .Cast<JProperty>()
                .Where(j => j.Value != null)
                .Select(j => j.Name + "=" + WebUtility.UrlEncode(j.Value.ToString())));
        }

        public static class Authorization
        {
            public static EndpointData Token()
            {
                // The only endpoint marked ApiKey: the token call is authorized with the API key
                // header, while all others expect the issued token.
                return new(BuildUri(TokenBaseUrl),
                    EndpointSecurityType.ApiKey, false);
            }
        }

        public static class Data
        {
            internal static string ApiVersion = "v1";

            public static EndpointData OptimizerTest()
            {
                return new(BuildUri(OptimizerTestBaseUrl),
                    EndpointSecurityType.Token, false);
            }

            public static EndpointData OptimizerPeriod()
            {
                return new(BuildUri(OptimizerPeriodBaseUrl),
                    EndpointSecurityType.Token, false);
            }

            public static EndpointData Strategies(IRequest request)
            {
                // A query is added only when Symbol is non-empty; a TimeFrame alone is not enough,
                // and any other IRequest type gets the bare URL.
                if (request is GetStrategiesRequest strategiesRequest && !string.IsNullOrEmpty(strategiesRequest.Symbol))
                {
                    return new(BuildUri($"{OptimizerStrategiesBaseUrl}?{GenerateQueryStringFromData(request)}"),
                        EndpointSecurityType.Token, false);
                }

                return new(BuildUri(OptimizerStrategiesBaseUrl),
                    EndpointSecurityType.Token, false);
            }

            public static EndpointData StrategyInfo(IRequest request)
            {
                // A query is added only for a positive StrategyId, so an id of 0 or below fetches
                // the bare endpoint.
                if (request is GetStrategyInfoRequest strategyInfoRequest && strategyInfoRequest.StrategyId > 0)
                {
                    return new(BuildUri($"{OptimizerStrategyInfoBaseUrl}?{GenerateQueryStringFromData(request)}"),
                        EndpointSecurityType.Token, false);
                }

                return new(BuildUri(OptimizerStrategyInfoBaseUrl),
                    EndpointSecurityType.Token, false);
            }

            public static EndpointData AddTrade()
            {
                return new(BuildUri(AddTradeBaseUrl),
                    EndpointSecurityType.Token, false);
            }

            public static EndpointData ChangeTrade()
            {
                return new(BuildUri(ChangeTradeBaseUrl),
                    EndpointSecurityType.Token, false);
            }

            public static EndpointData StartStrategy()
            {
                return new(BuildUri(StartStrategyBaseUrl),
                    EndpointSecurityType.Token, false);
            }

            public static EndpointData SendHeartbeatStrategy()
            {
                return new(BuildUri(SendHeartbeatStrategyBaseUrl),
                    EndpointSecurityType.Token, false);
            }

            public static EndpointData StopStrategy()
            {
                return new(BuildUri(StopStrategyBaseUrl),
                    EndpointSecurityType.Token, false);
            }
        }

    }
}
