/*
 * A protobuf-net request to suspend one order, found by OrderId and AccountId under a new client
 * id. The obsolete long times at tags 5 and 6 and their Timestamp replacements at tags 7 and 8 are
 * separate fields, and nothing here copies a value between them.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class SuspendOrder
    {
        [global::ProtoBuf.ProtoMember(1)]
        public string OrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public int AccountId{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public string OrigClOrderId{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public string ClOrderId{ get; set;}

        [System.Obsolete("Note: use when_utc_timestamp field instead.")]
        [global::ProtoBuf.ProtoMember(5)]
        public long WhenUtcTime{ get; set;}

        [global::ProtoBuf.ProtoMember(7, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime WhenUtcTimestamp{ get; set;}

        [System.Obsolete("Note: use activation_utc_timestamp field instead.")]
        [global::ProtoBuf.ProtoMember(6)]
        public long ActivationUtcTime{ get; set;}

        /// <summary>
        /// Non-nullable here, unlike ActivationUtcTimestamp in Order and ModifyOrder, so the object
        /// always holds a value even when the caller never set one.
        /// </summary>
        [global::ProtoBuf.ProtoMember(8, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime ActivationUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(9)]
        public List<NamedValue> ExtraAttributes{ get; set;}
    }
}
