/*
 * Plain row types with settable properties for storing candles and bars, plus a coverage summary.
 * JsonPropertyOrder pins each property's position for serializers that honor the attribute, so
 * column order follows these numbers. Nullable members let missing values be stored as nulls.
 */
using System;
using System.Text.Json.Serialization;

namespace GalteVan.Core.DataProviders.Storage;

/// <summary>
/// Holds a candle without Symbol, EventTime or CloseTime. Time is the only non-nullable column, and
/// Origin and QualityFlags are kept as plain integers.
/// </summary>
internal sealed class HistoricalCandleParquetRow
{
    [JsonPropertyOrder(0)] public DateTime Time { get; set; }
    [JsonPropertyOrder(1)] public string Sequence { get; set; }
    [JsonPropertyOrder(2)] public int? Count { get; set; }
    [JsonPropertyOrder(3)] public double? Open { get; set; }
    [JsonPropertyOrder(4)] public double? High { get; set; }
    [JsonPropertyOrder(5)] public double? Low { get; set; }
    [JsonPropertyOrder(6)] public double? Close { get; set; }
    [JsonPropertyOrder(7)] public double? Volume { get; set; }
    [JsonPropertyOrder(8)] public double? VWAP { get; set; }
    [JsonPropertyOrder(9)] public int? BidVolume { get; set; }
    [JsonPropertyOrder(10)] public int? AskVolume { get; set; }
    [JsonPropertyOrder(11)] public double? ImpVolatility { get; set; }
    [JsonPropertyOrder(12)] public long? OpenInterest { get; set; }
    [JsonPropertyOrder(13)] public bool? IsClosed { get; set; }
    [JsonPropertyOrder(14)] public int? Origin { get; set; }
    [JsonPropertyOrder(15)] public int? QualityFlags { get; set; }
}

/// <summary>
/// Strings default to empty, so an unset field is "" rather than null. BarValue and IsClosed are
/// required values, unlike the nullable price and volume fields.
/// </summary>
public sealed class MarketBarRow
{
    [JsonPropertyOrder(0)] public DateTime StartUtc { get; set; }
    [JsonPropertyOrder(1)] public DateTime EndUtc { get; set; }
    [JsonPropertyOrder(2)] public string Exchange { get; set; } = string.Empty;
    [JsonPropertyOrder(3)] public string Symbol { get; set; } = string.Empty;
    [JsonPropertyOrder(4)] public string BarType { get; set; } = string.Empty;
    [JsonPropertyOrder(5)] public int BarValue { get; set; }
    [JsonPropertyOrder(6)] public double? Open { get; set; }
    [JsonPropertyOrder(7)] public double? High { get; set; }
    [JsonPropertyOrder(8)] public double? Low { get; set; }
    [JsonPropertyOrder(9)] public double? Close { get; set; }
    [JsonPropertyOrder(10)] public double? Volume { get; set; }
    [JsonPropertyOrder(11)] public int? BidVolume { get; set; }
    [JsonPropertyOrder(12)] public int? AskVolume { get; set; }
    [JsonPropertyOrder(13)] public int? TradeCount { get; set; }
    [JsonPropertyOrder(14)] public bool IsClosed { get; set; }
    [JsonPropertyOrder(15)] public string Source { get; set; } = string.Empty;
}

/// <summary>
/// Time bounds stay null until set, and file counts start at zero.
/// </summary>
public sealed class MarketDataCacheCoverage
{
    public DateTime? FirstTickUtc { get; set; }
    public DateTime? LastTickUtc { get; set; }
    public DateTime? FirstBarUtc { get; set; }
    public DateTime? LastBarUtc { get; set; }
    public int TickFiles { get; set; }
    public int BarFiles { get; set; }
}
