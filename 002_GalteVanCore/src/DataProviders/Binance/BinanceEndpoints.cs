using System;
using System.Globalization;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Extensions;
using GalteVan.Core.DataProviders.Binance.Models.Request.Custom;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Enums;
using GalteVan.Core.DataProviders.Extensions;

namespace GalteVan.Core.DataProviders.Binance
{
    /// <summary>
    /// The REST and stream hosts of the live exchange, the testnet and Binance.US, and the
    /// requests made of them. Spot is served under api/v3, USDⓈ-M futures under fapi/v1; Binance.US
    /// has spot only. The testnet is chosen before Binance.US when both are asked for.
    /// </summary>
    public static class BinanceEndpoints
    {
        internal static string SpotBaseUrl = "https://api.binance.com";
        internal static string SpotTestnetBaseUrl = "https://testnet.binance.vision";
        internal static string SpotUSBaseUrl = "https://api.binance.us";
        internal static string FuturesBaseUrl = "https://fapi.binance.com";
        internal static string FuturesTestnetBaseUrl = "https://testnet.binancefuture.com";

        internal static string SpotStreamUrl = "wss://stream.binance.com:9443/ws";
        internal static string SpotTestnetStreamUrl = "wss://stream.testnet.binance.vision/ws";
        internal static string SpotUSStreamUrl = "wss://stream.binance.us:9443/ws";
        internal static string FuturesStreamUrl = "wss://fstream.binance.com/ws";
        internal static string FuturesTestnetStreamUrl = "wss://stream.binancefuture.com/ws";

        private static readonly string[] ShippedHosts =
        {
            SpotBaseUrl, SpotTestnetBaseUrl, SpotUSBaseUrl, FuturesBaseUrl, FuturesTestnetBaseUrl,
            SpotStreamUrl, SpotTestnetStreamUrl, SpotUSStreamUrl, FuturesStreamUrl, FuturesTestnetStreamUrl
        };

        /// <summary>
        /// The most klines one request asks for; a range holding more is fetched in pages.
        /// </summary>
        public const int KlinesLimit = 1000;

        /// <summary>
        /// Points every REST host at a connection's Server option and every stream at the same
        /// address with ws (wss for https) and /ws; an empty option gives back Binance's own hosts.
        /// </summary>
        internal static void UseServer(string serverName)
        {
            string rest = null, stream = null;
            if (!string.IsNullOrWhiteSpace(serverName))
            {
                var server = new Uri(serverName.Trim());
                rest = server.GetLeftPart(UriPartial.Authority);
                stream = (server.Scheme == Uri.UriSchemeHttps ? "wss" : "ws") + "://" + server.Authority + "/ws";
            }

            (SpotBaseUrl, SpotTestnetBaseUrl, SpotUSBaseUrl, FuturesBaseUrl, FuturesTestnetBaseUrl) =
                (rest ?? ShippedHosts[0], rest ?? ShippedHosts[1], rest ?? ShippedHosts[2], rest ?? ShippedHosts[3], rest ?? ShippedHosts[4]);
            (SpotStreamUrl, SpotTestnetStreamUrl, SpotUSStreamUrl, FuturesStreamUrl, FuturesTestnetStreamUrl) =
                (stream ?? ShippedHosts[5], stream ?? ShippedHosts[6], stream ?? ShippedHosts[7], stream ?? ShippedHosts[8], stream ?? ShippedHosts[9]);
        }

        private static string RestBaseUrl(MarketType marketType, bool isTestMode, bool useBinanceUS)
        {
            if (marketType == MarketType.Futures)
                return (isTestMode ? FuturesTestnetBaseUrl : FuturesBaseUrl) + "/fapi/v1";

            return (isTestMode ? SpotTestnetBaseUrl : useBinanceUS ? SpotUSBaseUrl : SpotBaseUrl) + "/api/v3";
        }

        private static string StreamBaseUrl(MarketType marketType, bool isTestMode, bool useBinanceUS)
        {
            if (marketType == MarketType.Futures)
                return isTestMode ? FuturesTestnetStreamUrl : FuturesStreamUrl;

            return isTestMode ? SpotTestnetStreamUrl : useBinanceUS ? SpotUSStreamUrl : SpotStreamUrl;
        }

        public static class MarketData
        {
            public static EndpointData ServerTime(MarketType marketType, bool isTestMode, bool useBinanceUS)
            {
                return new EndpointData(new Uri(RestBaseUrl(marketType, isTestMode, useBinanceUS) + "/time"), EndpointSecurityType.None);
            }

            public static EndpointData ExchangeInfo(MarketType marketType, bool isTestMode, bool useBinanceUS)
            {
                return new EndpointData(new Uri(RestBaseUrl(marketType, isTestMode, useBinanceUS) + "/exchangeInfo"), EndpointSecurityType.None);
            }

            /// <summary>
            /// One page of klines of the request's symbol and interval, opening from startDate up
            /// to the request's end (times in milliseconds, both inclusive).
            /// </summary>
            public static EndpointData Klines(HistoricalDataRequest request, DateTime startDate, bool isTestMode, bool useBinanceUS)
            {
                var query = "symbol=" + Uri.EscapeDataString(request.Symbol) +
                            "&interval=" + EnumExtensions.GetEnumMemberValue(request.interval) +
                            "&startTime=" + startDate.ConvertToUnixTime().ToString(CultureInfo.InvariantCulture) +
                            "&endTime=" + request.EndDate.ConvertToUnixTime().ToString(CultureInfo.InvariantCulture) +
                            "&limit=" + KlinesLimit.ToString(CultureInfo.InvariantCulture);
                return new EndpointData(new Uri(RestBaseUrl(request.MarketType, isTestMode, useBinanceUS) + "/klines?" + query), EndpointSecurityType.None);
            }

            /// <summary>
            /// Stream names are lower-case: BTCUSDT one-minute klines are "btcusdt@kline_1m".
            /// </summary>
            public static Uri KlineStream(MarketType marketType, string symbol, KlineInterval interval, bool isTestMode, bool useBinanceUS)
            {
                return new Uri(StreamBaseUrl(marketType, isTestMode, useBinanceUS) + "/" + symbol.ToLowerInvariant() + "@kline_" + EnumExtensions.GetEnumMemberValue(interval));
            }

            public static Uri DepthStream(string symbol)
            {
                return new Uri(SpotStreamUrl + "/" + symbol.ToLowerInvariant() + "@depth");
            }

            public static Uri AggregateTradeStream(MarketType marketType, string symbol, bool isTestMode, bool useBinanceUS)
            {
                return new Uri(StreamBaseUrl(marketType, isTestMode, useBinanceUS) + "/" + symbol.ToLowerInvariant() + "@aggTrade");
            }
        }
    }
}
