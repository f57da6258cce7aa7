// Stand-in for HyperLiquid.Net (not served here): written from the GalteVan callers. Buy is "B" on
// the wire (is-buy true), Sell is "A".

namespace HyperLiquid.Net.Enums
{
    public enum OrderSide
    {
        Buy,
        Sell
    }
}
