using System.Runtime.Serialization;

namespace GalteVan.Core.DataProviders.Binance.Enums
{
    /// <summary>
    /// The kline intervals Binance serves; the EnumMember text is the interval as the API writes it
    /// ("1m" is one minute, "1M" one month).
    /// </summary>
    public enum KlineInterval
    {
        [EnumMember(Value = "1s")]
        OneSecond,
        [EnumMember(Value = "1m")]
        OneMinute,
        [EnumMember(Value = "3m")]
        ThreeMinutes,
        [EnumMember(Value = "5m")]
        FiveMinutes,
        [EnumMember(Value = "15m")]
        FifteenMinutes,
        [EnumMember(Value = "30m")]
        ThirtyMinutes,
        [EnumMember(Value = "1h")]
        OneHour,
        [EnumMember(Value = "2h")]
        TwoHours,
        [EnumMember(Value = "4h")]
        FourHours,
        [EnumMember(Value = "6h")]
        SixHours,
        [EnumMember(Value = "8h")]
        EightHours,
        [EnumMember(Value = "12h")]
        TwelveHours,
        [EnumMember(Value = "1d")]
        OneDay,
        [EnumMember(Value = "3d")]
        ThreeDays,
        [EnumMember(Value = "1w")]
        OneWeek,
        [EnumMember(Value = "1M")]
        OneMonth
    }
}
