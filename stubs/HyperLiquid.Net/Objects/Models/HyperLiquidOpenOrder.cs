// Stand-in for HyperLiquid.Net (not served here): one open order with its trigger details, from the
// info "frontendOpenOrders" answer. Written from the GalteVan callers, which read an order's type text
// ("Limit", "Stop Market", "Take Profit Limit" ...) and whether it is a trigger order.

using System;
using HyperLiquid.Net.Enums;

namespace HyperLiquid.Net.Objects.Models
{
    public class HyperLiquidOpenOrder
    {
        /// <summary>
        /// "coin".
        /// </summary>
        public string Symbol { get; set; }

        public OrderSide Side { get; set; }

        /// <summary>
        /// "limitPx".
        /// </summary>
        public decimal Price { get; set; }

        /// <summary>
        /// "sz": what is still open.
        /// </summary>
        public decimal Quantity { get; set; }

        /// <summary>
        /// "origSz".
        /// </summary>
        public decimal? OriginalQuantity { get; set; }

        /// <summary>
        /// "oid".
        /// </summary>
        public long OrderId { get; set; }

        /// <summary>
        /// "cloid"; null when the order was placed without one.
        /// </summary>
        public string ClientOrderId { get; set; }

        /// <summary>
        /// "timestamp", UTC.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// "orderType" as the exchange writes it.
        /// </summary>
        public string OrderType { get; set; }

        public bool IsTrigger { get; set; }

        /// <summary>
        /// "triggerPx"; null for plain orders.
        /// </summary>
        public decimal? TriggerPrice { get; set; }

        /// <summary>
        /// "triggerCondition" text, e.g. "Price above 1000" or "N/A".
        /// </summary>
        public string TriggerCondition { get; set; }

        public bool ReduceOnly { get; set; }
    }
}
