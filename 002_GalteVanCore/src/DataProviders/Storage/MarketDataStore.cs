/*
 * Defines the key that identifies a cached market data series, a factory that picks which storage
 * backend is passed first, and the row shape for tick events. The key is an immutable record, so
 * WithBar returns an altered copy instead of changing the caller's key. The factory reads an
 * environment variable on each call and wraps both a CSV and a Parquet store in one
 * FallbackMarketDataStore, ordering them by that variable.
 */
using System;
using System.Text.Json.Serialization;
using GalteVan.Core.Enums;

namespace GalteVan.Core.DataProviders.Storage
{
    /// <summary>
    /// 티켓의 DataSeriesType + BarType으로부터 차트 캐시가 참조하는 키
    /// </summary>
    public sealed record MarketDataCacheKey
    {
        public string Provider { get; init; } = "Unknown";
        public bool IsTestMode { get; init; }
        public string Exchange { get; init; } = "Unknown";
        public string Symbol { get; init; } = string.Empty;
        public string SessionTemplate { get; init; } = "Default";
        public string TimeZoneId { get; init; } = "UTC";
        public DataSeriesType DataSeriesType { get; init; }
        public int DataSeriesValue { get; init; } = 1;
        public BarType BarType { get; init; }
        public string CustomBarTypeName { get; init; } = string.Empty;

        /// <summary>
        /// Builds a copy with the record with-expression, so every other field carries over
        /// unchanged. Bar values below 1 are raised to 1: barValue 0 or -5 gives 1, while 15 stays
        /// 15.
        /// </summary>
        public MarketDataCacheKey WithBar(string? barType, int barValue)
        {
            return this with
            {
                DataSeriesType = MapBarType(barType),
                DataSeriesValue = Math.Max(1, barValue)
            };
        }

        private static DataSeriesType MapBarType(string? barType)
        {
            // Null, empty or whitespace-only input yields Minute, the same result as an
            // unrecognised name.
            if (string.IsNullOrWhiteSpace(barType))
                return DataSeriesType.Minute;

            // Trimming and lower-casing make the match ignore case and padding, so " Daily " maps
            // to Day. Any other text, such as "hour", falls back to Minute.
            return barType.Trim().ToLowerInvariant() switch
            {
                "tick" => DataSeriesType.Tick,
                "second" => DataSeriesType.Second,
                "minute" => DataSeriesType.Minute,
                "daily" => DataSeriesType.Day,
                "day" => DataSeriesType.Day,
                "weekly" => DataSeriesType.Week,
                "week" => DataSeriesType.Week,
                _ => DataSeriesType.Minute
            };
        }
    }

    /// <summary>
    /// 마켓 데이터 저장소 팩토리
    /// </summary>
    public static class MarketDataStoreFactory
    {
        public const string FormatEnvironmentVariable = "GALTEVAN_MARKET_DATA_FORMAT";

        /// <summary>
        /// 기본 구현 (Parquet 우선, CSV fallback, env GALTEVAN_MARKET_DATA_FORMAT으로 선호 강제 가능)
        /// </summary>
        public static IMarketDataStore CreateDefault()
        {
            var preferred = Environment.GetEnvironmentVariable(FormatEnvironmentVariable);
            var csv = new CsvMarketDataStore();
            var parquet = new ParquetMarketDataStore();

            // Only the text "csv", in any casing, passes the CSV store first. An unset variable or
            // any other value, including "parquet", passes the Parquet store first.
            return string.Equals(preferred, "csv", StringComparison.OrdinalIgnoreCase)
                ? new FallbackMarketDataStore(csv, parquet)
                : new FallbackMarketDataStore(parquet, csv);
        }
    }

    /// <summary>
    /// 마켓 틱 데이터 행
    /// </summary>
    public sealed class MarketTickRow
    {
        /// <summary>
        /// JsonPropertyOrder fixes the JSON field order: timestamp, exchange, symbol and event type
        /// come first, then the price and size fields. The price and size fields are nullable, so
        /// each one can be left empty.
        /// </summary>
        [JsonPropertyOrder(0)]
        public DateTime TimestampUtc { get; set; }

        [JsonPropertyOrder(1)]
        public string Exchange { get; set; } = string.Empty;

        [JsonPropertyOrder(2)]
        public string Symbol { get; set; } = string.Empty;

        [JsonPropertyOrder(3)]
        public string EventType { get; set; } = string.Empty;

        [JsonPropertyOrder(4)]
        public double? LastPrice { get; set; }

        [JsonPropertyOrder(5)]
        public double? LastSize { get; set; }

        [JsonPropertyOrder(6)]
        public double? BidPrice { get; set; }

        [JsonPropertyOrder(7)]
        public double? AskPrice { get; set; }

        [JsonPropertyOrder(8)]
        public double? BidSize { get; set; }

        [JsonPropertyOrder(9)]
        public double? AskSize { get; set; }
    }
}
