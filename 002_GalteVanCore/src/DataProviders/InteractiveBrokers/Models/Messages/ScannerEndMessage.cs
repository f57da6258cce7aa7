/*
 * Signals that a scanner request has finished and carries the id of that request.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class ScannerEndMessage
    {
        public ScannerEndMessage(int requestId)
        {
            RequestId = requestId;
        }

        public int RequestId
        {
            get;
            set;
        }
    }
}
