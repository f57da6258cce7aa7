/*
 * Protobuf-net contract for the root of a strategy: flags, tick size, price offset, rounding mode
 * and a list of StrategyNodeDefinition entries.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

[ProtoContract]
public class StrategyDefinition
{
    [ProtoMember(1)]
    public bool Aggregation { get; set; }
    [ProtoMember(2)]
    public ExchangeStrategy ExchangeStrategy { get; set; }
    [ProtoMember(3)]
    public double TickSize { get; set; }
    [ProtoMember(4)]
    public double PriceOffset { get; set; }
    [ProtoMember(5)]
    public uint RoundLegMode { get; set; }
    [ProtoMember(6)]
    public uint NodeIndex { get; set; }
    /// <summary>
    /// A node can hold a NestedStrategy whose Definition is another StrategyDefinition, so the
    /// structure can nest to any depth.
    /// </summary>
    [ProtoMember(7)]
    public List<StrategyNodeDefinition> NodeDefinitions { get; set; }
    [ProtoMember(8)]
    public string UserDescription { get; set; }
    [ProtoMember(9)]
    public bool NativeSpread { get; set; }
}
