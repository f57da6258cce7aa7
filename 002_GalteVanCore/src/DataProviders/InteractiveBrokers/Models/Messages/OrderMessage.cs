/*
 * Base for order messages; subclasses share the order id through a protected backing field.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public abstract class OrderMessage
    {
        protected int orderId;
        public int OrderId { get => orderId; set => orderId = value; }
    }
}
