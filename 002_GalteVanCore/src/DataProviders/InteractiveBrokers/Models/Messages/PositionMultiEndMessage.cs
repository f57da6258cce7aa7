/*
 * Marks the end of a multi-position request and carries only its request id.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class PositionMultiEndMessage
    {
        public PositionMultiEndMessage(int reqId)
        {
            ReqId = reqId;
        }

        public int ReqId { get; set; }
    }
}
