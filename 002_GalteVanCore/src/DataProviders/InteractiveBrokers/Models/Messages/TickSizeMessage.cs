/*
 * Market data message for a size tick; it passes the request id and field to the base and keeps
 * the integer size.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class TickSizeMessage : GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages.MarketDataMessage
    {
        public TickSizeMessage(int requestId, int field, int size) : base(requestId, field)
        {
            Size = size;
        }

        public int Size { get; set; }
    }
}
