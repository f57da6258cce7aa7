// Stand-in for HyperLiquid.Net (not served here): candle intervals, written from the GalteVan
// callers. The wire text of each ("1m" ... "1M") is in Internal/HyperLiquidWire.cs.

namespace HyperLiquid.Net.Enums
{
    public enum KlineInterval
    {
        OneMinute,
        ThreeMinutes,
        FiveMinutes,
        FifteenMinutes,
        ThirtyMinutes,
        OneHour,
        TwoHours,
        FourHours,
        EightHours,
        TwelveHours,
        OneDay,
        OneWeek,
        OneMonth
    }
}
