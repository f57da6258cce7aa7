/*
 * Protobuf-net contract pairing a list of requested field codes, given as unsigned integers, with
 * an AccountFilter.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.TradeRouting
{
    [ProtoContract]
    public class AccountSummaryParameters
    {
        [ProtoMember(1)]
        public List<uint> RequestedFields { get; set; }
        [ProtoMember(2)]
        public AccountFilter AccountFilter { get; set; }
    }
}
