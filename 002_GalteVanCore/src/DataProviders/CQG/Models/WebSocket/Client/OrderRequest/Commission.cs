/*
 * A protobuf-net pair of a currency string and a double amount. Nothing here checks that the
 * currency is set when the value is.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.OrderRequest
{
    [ProtoContract()]
    public class Commission
    {
        [global::ProtoBuf.ProtoMember(1)]
        public string CommissionCurrency{ get; set;}

        [global::ProtoBuf.ProtoMember(2)]
        public double CommissionValue{ get; set;}
    }
}
