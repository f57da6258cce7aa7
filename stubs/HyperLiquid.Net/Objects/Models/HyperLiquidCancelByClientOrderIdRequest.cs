// Stand-in for HyperLiquid.Net (not served here): one order to cancel by its client order id, sent as
// {"asset": asset, "cloid": id} in a "cancelByCloid" action. Written from the GalteVan callers.

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidCancelByClientOrderIdRequest
    {
        public HyperLiquidCancelByClientOrderIdRequest(string symbol, string clientOrderId)
        {
            Symbol = symbol;
            ClientOrderId = clientOrderId;
        }

        public string Symbol { get; }

        public string ClientOrderId { get; }
    }
}
