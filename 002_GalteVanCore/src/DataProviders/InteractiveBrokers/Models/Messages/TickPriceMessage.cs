/*
 * Market data message for a price tick. The request id and tick field go to the MarketDataMessage
 * base constructor, while the price and the IBApi tick attributes are kept here.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class TickPriceMessage : GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages.MarketDataMessage
    {
        public TickPriceMessage(int requestId, int field, double price, IBApi.TickAttrib attribs) : base(requestId, field)
        {
            Price = price;
            Attribs = attribs;
        }

        public IBApi.TickAttrib Attribs { get; set; }
        public double Price { get; set; }
    }
}
