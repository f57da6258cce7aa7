/*
 * Abstract base that pairs a request id with a field number; the properties read and write
 * protected fields that subclasses can also change directly.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public abstract class MarketDataMessage
    {
        public MarketDataMessage(int requestId, int field)
        {
            RequestId = requestId;
            Field = field;
        }

        protected int field;
        protected int requestId;

        public int RequestId { get => requestId; set => requestId = value; }
        public int Field { get => field; set => field = value; }
    }
}
