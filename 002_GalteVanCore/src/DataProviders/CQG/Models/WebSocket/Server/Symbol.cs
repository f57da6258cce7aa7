/*
 * Protobuf-net contract for one symbol entry: a required id, name and description, plus a CFI
 * code, hierarchy links, dates, a group name and a rank.
 */
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server
{
    [ProtoContract]
    public class Symbol
    {
        [ProtoMember(1, IsRequired = true)]
        public string Id { get; set; }
        [ProtoMember(2, IsRequired = true)]
        public string Name { get; set; }
        [ProtoMember(3, IsRequired = true)]
        public string Description { get; set; }
        [ProtoMember(4)]
        public string CfiCode { get; set; }
        /// <summary>
        /// HasChildSymbols and ParentSymbolId let callers walk a symbol tree, but only the flag and
        /// the parent id are carried here.
        /// </summary>
        [ProtoMember(5)]
        public bool HasChildSymbols { get; set; }
        [ProtoMember(7)]
        public bool Deleted { get; set; }
        [ProtoMember(8)]
        public long LastTradingDate { get; set; }
        [ProtoMember(9)]
        public string MaturityMonthYear { get; set; }
        [ProtoMember(10)]
        public string InstrumentGroupName { get; set; }
        [ProtoMember(11)]
        public string ParentSymbolId { get; set; }
        /// <summary>
        /// CategoryIds is a single string, not a list.
        /// </summary>
        [ProtoMember(12)]
        public string CategoryIds { get; set; }
        [ProtoMember(13)]
        public string SourceSymbolId { get; set; }
        [ProtoMember(17)]
        public uint Rank { get; set; }
    }
}
