/*
 * Holds the request id of a finished option-parameter request in a private field that has no
 * accessor.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class SecurityDefinitionOptionParameterEndMessage
    {
        int reqId;
        public SecurityDefinitionOptionParameterEndMessage(int reqId)
        {
            this.reqId = reqId;
        }
    }
}
