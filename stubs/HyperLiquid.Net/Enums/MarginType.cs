// Stand-in for HyperLiquid.Net (not served here): written from the GalteVan callers. Sent as the
// updateLeverage action's "isCross" flag.

namespace HyperLiquid.Net.Enums
{
    public enum MarginType
    {
        Cross,
        Isolated
    }
}
