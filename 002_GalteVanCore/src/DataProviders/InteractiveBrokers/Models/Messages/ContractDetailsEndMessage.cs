/*
 * An internal type with no data, whose only member is an empty constructor.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    class ContractDetailsEndMessage
    {
        public ContractDetailsEndMessage()
        {}
    }
}
