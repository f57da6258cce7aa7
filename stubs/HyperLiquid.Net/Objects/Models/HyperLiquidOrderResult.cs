// Stand-in for HyperLiquid.Net (not served here): the status the exchange gave a placed order
// ({"resting": {oid}} or {"filled": {totalSz, avgPx, oid}} ...). Written from the GalteVan callers.

using HyperLiquid.Net.Enums;

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidOrderResult
    {
        /// <summary>
        /// "oid"; 0 when the answer named none (waiting statuses).
        /// </summary>
        public long OrderId { get; set; }

        public OrderStatus Status { get; set; }

        /// <summary>
        /// "totalSz" of a filled order.
        /// </summary>
        public decimal? FilledQuantity { get; set; }

        /// <summary>
        /// "avgPx" of a filled order.
        /// </summary>
        public decimal? AveragePrice { get; set; }
    }
}
