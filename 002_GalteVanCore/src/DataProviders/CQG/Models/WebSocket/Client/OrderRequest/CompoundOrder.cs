/*
 * Defines a protobuf-net compound order from a type, a client id and a list of entries. Each
 * CompoundOrderEntry can hold another CompoundOrder, so the structure nests as a tree with no
 * depth limit set here. Three int tick offsets sit alongside, and this class gives them no meaning
 * beyond their tags.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class CompoundOrder
    {
        [global::ProtoBuf.ProtoMember(1)]
        public CompoundOrderType Type{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public string ClCompoundId{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public List<CompoundOrderEntry> CompoundOrderEntries{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public int ProfitTickOffset{ get; set;}

        [global::ProtoBuf.ProtoMember(5)]
        public int LossTickOffset{ get; set;}

        [global::ProtoBuf.ProtoMember(6)]
        public int StopLimitTickOffset{ get; set;}
    }
}
