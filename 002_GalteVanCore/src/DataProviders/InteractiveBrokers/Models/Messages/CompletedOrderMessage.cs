/*
 * Bundles an IBApi Contract, Order and OrderState into one object; each is stored as passed and
 * can be replaced through a public setter.
 */
using IBApi;

namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class CompletedOrderMessage
    {
        public CompletedOrderMessage(Contract contract, Order order, OrderState orderState)
        {
            Contract = contract;
            Order = order;
            OrderState = orderState;
        }

        public Contract Contract { get; set; }
        public Order Order { get; set; }
        public OrderState OrderState { get; set; }
    }

    
}
