/*
 * Protobuf-net contract for one reply to an information request: an Id and a StatusCode, both
 * required, plus a completion flag, text, and optional symbol resolution, symbol list and contract
 * metadata payloads.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

[ProtoContract]
public class InformationReport
{
    [ProtoMember(1, IsRequired = true)]
    public uint Id { get; set; }
    /// <summary>
    /// IsReportComplete is not required, so false is not written and reads back as false when it is
    /// absent.
    /// </summary>
    [ProtoMember(2)]
    public bool IsReportComplete { get; set; }
    [ProtoMember(3, IsRequired = true)]
    public StatusCode StatusCode { get; set; }
    [ProtoMember(4)]
    public string TextMessage { get; set; }
    [ProtoMember(6)]
    public SymbolResolutionReport SymbolResolutionReport { get; set; }
    [ProtoMember(24)]
    public SymbolListReport SymbolListReport { get; set; }
    [ProtoMember(27)]
    public ContractMetadataReport ContractMetadataReport { get; set; }
}
