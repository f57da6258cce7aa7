/*
 * Protobuf-net contract for one incoming server message, also exposed as an IWebSocketResponse. It
 * can carry a logon result, a logoff notice, user messages and information reports. It also
 * carries trade routing updates: order rejects, subscription statuses, snapshot completions, and
 * order, position, collateral and account summary statuses. Each part is a separate field, so one
 * message may set several of them.
 */
using System.Collections.Generic;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Intefaces;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket
{
    [ProtoContract]
    public class ServerMsg : IWebSocketResponse
    {
        /// <summary>
        /// Session messages use field numbers 100, 102 and 104, apart from the report lists at 1 to
        /// 7 and 24.
        /// </summary>
        [ProtoMember(100)]
        public LogonResult LogonResult { get; set; }
        [ProtoMember(102)]
        public LoggedOff LoggedOff { get; set; }
        [ProtoMember(104)]
        public List<UserMessage> UserMessages { get; set; }
        [ProtoMember(1)]
        public List<InformationReport> InformationReports { get; set; }
        [ProtoMember(2)]
        public List<OrderRequestReject> OrderRequestRejects { get; set; }
        [ProtoMember(3)]
        public List<TradeSubscriptionStatus> TradeSubscriptionStatuses { get; set; }
        [ProtoMember(4)]
        public List<TradeSnapshotCompletion> TradeSnapshotCompletions { get; set; }
        [ProtoMember(5)]
        public List<OrderStatus> OrderStatuses { get; set; }
        [ProtoMember(6)]
        public List<PositionStatus> PositionStatuses { get; set; }
        [ProtoMember(7)]
        public List<CollateralStatus> CollateralStatuses { get; set; }
        [ProtoMember(24)]
        public List<AccountSummaryStatus> AccountSummaryStatuses { get; set; }
    }
}
