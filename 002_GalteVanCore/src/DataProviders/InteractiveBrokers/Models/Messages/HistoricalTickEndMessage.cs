/*
 * Internal holder of a single request id that cannot change after construction.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class HistoricalTickEndMessage
    {
        public HistoricalTickEndMessage(int reqId)
        {
            ReqId = reqId;
        }

        public int ReqId { get; private set; }
    }
}
