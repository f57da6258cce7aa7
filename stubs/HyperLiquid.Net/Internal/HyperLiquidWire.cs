// Stand-in for HyperLiquid.Net (not served here): how the enum values and numbers the clients take are
// written in Hyperliquid's public API.

using System;
using System.Globalization;
using HyperLiquid.Net.Enums;

namespace HyperLiquid.Net.Internal
{
    internal static class HyperLiquidWire
    {
        public static string ToIntervalText(KlineInterval interval)
        {
            return interval switch
            {
                KlineInterval.OneMinute => "1m",
                KlineInterval.ThreeMinutes => "3m",
                KlineInterval.FiveMinutes => "5m",
                KlineInterval.FifteenMinutes => "15m",
                KlineInterval.ThirtyMinutes => "30m",
                KlineInterval.OneHour => "1h",
                KlineInterval.TwoHours => "2h",
                KlineInterval.FourHours => "4h",
                KlineInterval.EightHours => "8h",
                KlineInterval.TwelveHours => "12h",
                KlineInterval.OneDay => "1d",
                KlineInterval.OneWeek => "1w",
                KlineInterval.OneMonth => "1M",
                _ => throw new ArgumentOutOfRangeException(nameof(interval), interval, null)
            };
        }

        public static string ToTimeInForceText(TimeInForce timeInForce)
        {
            return timeInForce switch
            {
                TimeInForce.ImmediateOrCancel => "Ioc",
                TimeInForce.FrontendMarket => "FrontendMarket",
                _ => "Gtc"
            };
        }

        /// <summary>
        /// "B" (bid) is a buy, anything else ("A", ask) a sell.
        /// </summary>
        public static OrderSide ParseSide(string side)
        {
            return string.Equals(side, "B", StringComparison.OrdinalIgnoreCase)
                ? OrderSide.Buy
                : OrderSide.Sell;
        }

        /// <summary>
        /// Prices and sizes go as decimal strings rounded to 8 places without trailing zeros:
        /// 1891.40 is "1891.4", 100 is "100".
        /// </summary>
        public static string ToNumberText(decimal value)
        {
            var text = decimal.Round(value, 8, MidpointRounding.AwayFromZero).ToString("0.########", CultureInfo.InvariantCulture);
            return text == "-0" ? "0" : text;
        }

        public static long ToUnixMilliseconds(DateTime time)
        {
            var utc = time.Kind switch
            {
                DateTimeKind.Utc => time,
                DateTimeKind.Local => time.ToUniversalTime(),
                _ => DateTime.SpecifyKind(time, DateTimeKind.Utc)
            };

            return new DateTimeOffset(utc).ToUnixTimeMilliseconds();
        }
    }
}
