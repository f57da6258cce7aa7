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

        /// <summary>
        /// The most klines one request asks for; a range holding more is fetched in pages.
        /// </summary>
        public const int KlinesLimit = 1000;

        /// <summary>
        /// A connection's Server option (the client's ServerName) is the one REST host of every
        /// market, and the same address with ws (wss for https) and /ws its stream address; an
        /// empty option gives Binance's own hosts.
        /// </summary>
        private static string RestBaseUrl(MarketType marketType, bool isTestMode, bool useBinanceUS, string serverName)
        {
            var server = string.IsNullOrWhiteSpace(serverName) ? null : new Uri(serverName.Trim()).GetLeftPart(UriPartial.Authority);
            if (marketType == MarketType.Futures)
                return (server ?? (isTestMode ? FuturesTestnetBaseUrl : FuturesBaseUrl)) + "/fapi/v1";

            return (server ?? (isTestMode ? SpotTestnetBaseUrl : useBinanceUS ? SpotUSBaseUrl : SpotBaseUrl)) + "/api/v3";
        }

        private static string StreamBaseUrl(MarketType marketType, bool isTestMode, bool useBinanceUS, string serverName)
        {
            if (!string.IsNullOrWhiteSpace(serverName))
            {
                var server = new Uri(serverName.Trim());
                return (server.Scheme == Uri.UriSchemeHttps ? "wss" : "ws") + "://" + server.Authority + "/ws";
            }

            if (marketType == MarketType.Futures)
                return isTestMode ? FuturesTestnetStreamUrl : FuturesStreamUrl;

            return isTestMode ? SpotTestnetStreamUrl : useBinanceUS ? SpotUSStreamUrl : SpotStreamUrl;
        }

        public static class MarketData
        {
            public static EndpointData ServerTime(MarketType marketType, bool isTestMode, bool useBinanceUS, string serverName)
            {
                return new EndpointData(new Uri(RestBaseUrl(marketType, isTestMode, useBinanceUS, serverName) + "/time"), EndpointSecurityType.None);
            }

            public static EndpointData ExchangeInfo(MarketType marketType, bool isTestMode, bool useBinanceUS, string serverName)
            {
                return new EndpointData(new Uri(RestBaseUrl(marketType, isTestMode, useBinanceUS, serverName) + "/exchangeInfo"), EndpointSecurityType.None);
            }

            /// <summary>
            /// One page of klines of the request's symbol and interval, opening from startDate up
            /// to the request's end (times in milliseconds, both inclusive).
            /// </summary>
            public static EndpointData Klines(HistoricalDataRequest request, DateTime startDate, bool isTestMode, bool useBinanceUS, string serverName)
            {
                var query = "symbol=" + Uri.EscapeDataString(request.Symbol) +
                            "&interval=" + EnumExtensions.GetEnumMemberValue(request.interval) +
                            "&startTime=" + startDate.ConvertToUnixTime().ToString(CultureInfo.InvariantCulture) +
                            "&endTime=" + request.EndDate.ConvertToUnixTime().ToString(CultureInfo.InvariantCulture) +
                            "&limit=" + KlinesLimit.ToString(CultureInfo.InvariantCulture);
                return new EndpointData(new Uri(RestBaseUrl(request.MarketType, isTestMode, useBinanceUS, serverName) + "/klines?" + query), EndpointSecurityType.None);
            }

            /// <summary>
            /// Stream names are lower-case: BTCUSDT one-minute klines are "btcusdt@kline_1m".
            /// </summary>
            public static Uri KlineStream(MarketType marketType, string symbol, KlineInterval interval, bool isTestMode, bool useBinanceUS, string serverName)
            {
                return new Uri(StreamBaseUrl(marketType, isTestMode, useBinanceUS, serverName) + "/" + symbol.ToLowerInvariant() + "@kline_" + EnumExtensions.GetEnumMemberValue(interval));
            }

            public static Uri DepthStream(string symbol, string serverName)
            {
                return new Uri(StreamBaseUrl(MarketType.Spot, false, false, serverName) + "/" + symbol.ToLowerInvariant() + "@depth");
            }

            public static Uri AggregateTradeStream(MarketType marketType, string symbol, bool isTestMode, bool useBinanceUS, string serverName)
            {
                return new Uri(StreamBaseUrl(marketType, isTestMode, useBinanceUS, serverName) + "/" + symbol.ToLowerInvariant() + "@aggTrade");
            }
        }
    }
}
