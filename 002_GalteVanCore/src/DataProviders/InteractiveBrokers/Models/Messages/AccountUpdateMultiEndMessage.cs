/*
 * Holds a single ReqId integer that is passed to the constructor and can be overwritten
 * afterwards.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class AccountUpdateMultiEndMessage
    {
        public AccountUpdateMultiEndMessage(int reqId)
        {
            ReqId = reqId;
        }

        public int ReqId { get; set; }
    }
}
