/*
 * A protobuf-net request scoped by a list of account position filters, with WhenUtcTimestamp
 * encoded as a well-known Timestamp and an optional source code string. The filter list is null on
 * a new instance.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class LiquidateAll
    {
        [global::ProtoBuf.ProtoMember(1)]
        public List<AccountPositionFilter> AccountPositionFilters{ get; set;}

        [global::ProtoBuf.ProtoMember(2, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime WhenUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public string ExecutionSourceCode{ get; set;}
    }
}
