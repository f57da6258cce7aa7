/*
 * Groups a request id with an IBApi Contract and Execution; all three are set by the constructor
 * and stay publicly settable afterwards.
 */
using IBApi;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class ExecutionMessage
    {
        public ExecutionMessage(int reqId, Contract contract, Execution execution)
        {
            ReqId = reqId;
            Contract = contract;
            Execution = execution;
        }

        public Contract Contract { get; set; }

        public Execution Execution { get; set; }

        public int ReqId { get; set; }
    }

}
