/*
 * Internal type whose only state is a request id, set once by the constructor and read-only
 * outside.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class HistoricalTickLastEndMessage
    {
        public HistoricalTickLastEndMessage(int reqId)
        {
            ReqId = reqId;
        }

        public int ReqId { get; private set; }
    }
}
