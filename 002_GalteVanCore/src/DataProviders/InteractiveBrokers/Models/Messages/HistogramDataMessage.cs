/*
 * Pairs a request id with a HistogramEntry array; both have private setters, so only the
 * constructor assigns them.
 */
using IBApi;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class HistogramDataMessage
    {
        public HistogramDataMessage(int reqId, HistogramEntry[] data)
        {
            ReqId = reqId;
            Data = data;
        }

        public int ReqId { get; private set; }
        public HistogramEntry[] Data { get; private set; }
    }


}
