/*
 * Reports, for one request id, whether more results remain (HasMore); the constructor fixes both
 * values through private setters.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class HistoricalNewsEndMessage
    {
        
        public HistoricalNewsEndMessage(int requestId, bool hasMore)
        {
            RequestId = requestId;
            HasMore = hasMore;
        }
        public int RequestId { get; private set; }
        public bool HasMore { get; private set; }
    }


}
