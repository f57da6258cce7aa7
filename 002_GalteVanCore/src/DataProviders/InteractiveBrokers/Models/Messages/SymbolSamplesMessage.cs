/*
 * Pairs a request id with the IBApi ContractDescription array returned for it. Both properties
 * have private setters, so only the constructor assigns them.
 */
using IBApi;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class SymbolSamplesMessage
    {
        public SymbolSamplesMessage(int reqId, ContractDescription[] contractDescriptions)
        {
            ReqId = reqId;
            ContractDescriptions = contractDescriptions;
        }

        public int ReqId { get; private set; }

        public ContractDescription[] ContractDescriptions
        {
            get;
            private set;
        }
    }
}
