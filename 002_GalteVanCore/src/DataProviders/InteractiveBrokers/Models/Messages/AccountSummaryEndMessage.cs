/*
 * Wraps one request id that is given at construction and can still be replaced through the public
 * setter.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class AccountSummaryEndMessage
    {
        public AccountSummaryEndMessage(int requestId)
        {
            RequestId = requestId;
        }

        public int RequestId { get; set; }
    }
}
