/*
 * Internal type holding one request id, which is assigned only in the constructor through a
 * private setter.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class HistoricalTickBidAskEndMessage
    {
        public HistoricalTickBidAskEndMessage(int reqId)
        {
            ReqId = reqId;
        }

        public int ReqId { get; private set; }
    }
}
