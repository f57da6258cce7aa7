// Stand-in for HyperLiquid.Net (not served here): written from the GalteVan callers. StopLoss is a
// trigger order's "tpsl": "sl".

namespace HyperLiquid.Net.Enums
{
    public enum TpSlType
    {
        StopLoss
    }
}
