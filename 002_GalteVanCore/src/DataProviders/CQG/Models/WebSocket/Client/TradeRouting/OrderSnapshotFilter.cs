using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using OrderRequestEnums = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
    /// <summary>
    /// Specifies OrderSnapshot filter parameters, such as a list of <see cref="WebSocket.Shared.OrderStatus"/> and <see cref="TransactionStatusFilter"/>.
    /// By default OrderSnapshot contains current orders only. 
    /// Specify inactive and/or active order statuses for <see cref="OrderSnapshotFilter.OrderStatuses"/> to get historical orders. 
    /// Snapshot filter may be specified as a part of Trade Subscription, currently logged in (current day) orders and all filled orders 
    /// are included in TradeSnapshotCompletion message by default.
    /// </summary>
    [ProtoContract]
    public class OrderSnapshotFilter
    {
        /// <summary>
        /// Filter the snapshot by a list of the specified order statuses.  
        /// </summary>
        [ProtoMember(1)]
        public List<OrderStatus> OrderStatuses { get; set; } = new List<OrderStatus>();

        /// <summary>
        /// Filter the snapshot of entire fills by a specified filter. See <see cref="TransactionStatusFilter"/> for details.
        /// </summary>
        [ProtoMember(2)]
        public TransactionStatusFilter? TransactionStatusFilter { get; set; }

        /// <summary>
        /// Filter the snapshot by list of the specified order types.
        /// </summary>
        [ProtoMember(3)]
        public List<OrderRequestEnums.OrderType> OrderTypes { get; set; } = new List<OrderRequestEnums.OrderType>();
    }
}
