/*
 * Carries an open-order notification, holding the order id in the OrderMessage base together with
 * the IBApi contract, order and order state, all of which stay publicly settable.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class OpenOrderMessage : GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages.OrderMessage
    {
        public OpenOrderMessage(int orderId, IBApi.Contract contract, IBApi.Order order, IBApi.OrderState orderState)
        {
            OrderId = orderId;
            Contract = contract;
            Order = order;
            OrderState = orderState;
        }

        public IBApi.Contract Contract { get; set; }

        public IBApi.Order Order { get; set; }

        public IBApi.OrderState OrderState { get; set; }
    }
}
