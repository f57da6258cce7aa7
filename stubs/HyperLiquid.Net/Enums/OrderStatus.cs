// Stand-in for HyperLiquid.Net (not served here): written from the GalteVan callers. The status of a
// placed order as the exchange's order answer gives it: "resting" is Open, "filled" is Filled,
// "waitingForFill" is WaitingFill, "waitingForTrigger" is WaitingTrigger, "triggered" is Triggered.

namespace HyperLiquid.Net.Enums
{
    public enum OrderStatus
    {
        Open,
        Filled,
        Triggered,
        WaitingTrigger,
        WaitingFill
    }
}
