// Stand-in for HyperLiquid.Net (not served here): written from the GalteVan callers. Wire values:
// GoodTillCanceled "Gtc", ImmediateOrCancel "Ioc", FrontendMarket "FrontendMarket".

namespace HyperLiquid.Net.Enums
{
    public enum TimeInForce
    {
        GoodTillCanceled,
        ImmediateOrCancel,
        FrontendMarket
    }
}
