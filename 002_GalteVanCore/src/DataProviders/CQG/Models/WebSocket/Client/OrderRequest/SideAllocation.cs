/*
 * Assigns one side of a cross order to an account, by int AccountId and optionally an
 * ExternalAccount, with a quantity, a side and extra attributes. Qty uses the fully qualified
 * Shared.Decimal rather than System.Decimal, the same type as Order's quantities.
 */
using System.Collections.Generic;
using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest.Enums;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class SideAllocation
    {
        [global::ProtoBuf.ProtoMember(1)]
        public long SideId{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public int AccountId{ get; set;}

        [global::ProtoBuf.ProtoMember(3)]
        public ExternalAccount ExternalAccount{ get; set;}

        [global::ProtoBuf.ProtoMember(4)]
        public GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal Qty{ get; set;}

        [global::ProtoBuf.ProtoMember(5)]
        public Side Side{ get; set;}

        [global::ProtoBuf.ProtoMember(6)]
        public List<NamedValue> ExtraAttributes{ get; set;}
    }
}
