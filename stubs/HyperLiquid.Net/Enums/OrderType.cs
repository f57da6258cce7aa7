// Stand-in for HyperLiquid.Net (not served here): written from the GalteVan callers. Market and
// Limit orders are sent as limit orders ("t": {"limit": {"tif": ...}}); the stop types as trigger
// orders ("t": {"trigger": {"isMarket", "triggerPx", "tpsl"}}).

namespace HyperLiquid.Net.Enums
{
    public enum OrderType
    {
        Market,
        Limit,
        StopMarket,
        StopLimit
    }
}
