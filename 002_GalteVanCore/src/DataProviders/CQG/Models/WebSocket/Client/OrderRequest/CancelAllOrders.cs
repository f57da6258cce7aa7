/*
 * Describes a protobuf-net message that cancels orders chosen by a list of account order filters,
 * with a client id and a time. Each tag number is the member's identity on the wire, so
 * renumbering a member breaks decoding by the peer.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class CancelAllOrders
    {
        [System.Obsolete("Note: use when_utc_timestamp field instead.")]
        [global::ProtoBuf.ProtoMember(1)]
        public long WhenUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(4, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime WhenUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public string ClOrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public List<AccountOrderFilter> AccountOrderFilters{ get; set;}
    }
}
