/*
 * A protobuf-net message that cancels one order, found by OrderId and AccountId, with its own
 * client id and the client id it supersedes.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class CancelOrder
    {
        [global::ProtoBuf.ProtoMember(1)]
        public string OrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public int AccountId{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public string OrigClOrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public string ClOrderId{ get; set;}

        /// <summary>
        /// Using an Obsolete member raises a compiler warning. The time also travels as
        /// WhenUtcTimestamp under tag 6, and nothing here copies a value between the two fields.
        /// </summary>
        [System.Obsolete("Note: use when_utc_timestamp field instead.")]
        [global::ProtoBuf.ProtoMember(5)]
        public long WhenUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(6, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime WhenUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(7)]
        public List<NamedValue> ExtraAttributes{ get; set;}
    }
}
