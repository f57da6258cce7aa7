/*
 * Protobuf-net contract carrying the list of Symbol entries for an InformationReport, marked
 * required at field 1.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class SymbolListReport
    {
        [ProtoMember(1, IsRequired = true)]
        public List<Symbol> Symbols { get; set; }
    }
}
