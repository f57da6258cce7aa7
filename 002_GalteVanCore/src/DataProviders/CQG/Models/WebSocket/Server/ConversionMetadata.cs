/*
 * Protobuf-net contract holding two uint contract ids, one for a currency rate and one for a
 * currency hedge.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class ConversionMetadata
    {
        [ProtoMember(1)]
        public uint currency_rate_contract_id { get; set; }
        [ProtoMember(2)]
        public uint currency_hedge_contract_id { get; set; }
    }
}
