// Stand-in for HyperLiquid.Net (not served here): one order to cancel by its exchange id, sent as
// {"a": asset, "o": oid} in a "cancel" action. Written from the GalteVan callers.

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidCancelRequest
    {
        public HyperLiquidCancelRequest(string symbol, long orderId)
        {
            Symbol = symbol;
            OrderId = orderId;
        }

        public string Symbol { get; }

        public long OrderId { get; }
    }
}
