/*
 * Defines the outer order request, which carries a RequestId and a NewOrder, ModifyOrder or
 * CancelOrder payload. It also defines a subclass that restates tag 2 for NewOrder, and the reject
 * reply that is tied back to a request by RequestId. Nothing in OrderRequest limits how many of
 * the three payloads are set.
 */
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class OrderRequest
    {
        [global::ProtoBuf.ProtoMember(1)]
        public uint RequestId{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public NewOrder NewOrder{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public ModifyOrder ModifyOrder{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public CancelOrder CancelOrder{ get; set;}
    }

    /// <summary>
    /// ProtoPartialMember binds tag 2 to the inherited NewOrder member at class level. The subclass
    /// declares no members of its own.
    /// </summary>
    [ProtoPartialMember(2,nameof(NewOrder))]
    [ProtoContract()]
    public class OrderRequestNewOrder: GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.OrderRequest
    {
    }	

    [ProtoContract()]
    public class OrderRequestReject
    {
        [global::ProtoBuf.ProtoMember(1)]
        public uint RequestId{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public uint RejectCode{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public string TextMessage{ get; set;}
    }
}
