/*
 * A protobuf-net request carrying int account ids, a time and a code string. The property is
 * spelled ExecutionSource_code here, not ExecutionSourceCode as in LiquidateAll.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class GoFlat
    {
        [global::ProtoBuf.ProtoMember(1)]
        public List<int> AccountIds{ get; set;}

        [global::ProtoBuf.ProtoMember(2, DataFormat = global::ProtoBuf.DataFormat.WellKnown)]
        public DateTime WhenUtcTimestamp{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public string ExecutionSource_code{ get; set;}
    }
}
