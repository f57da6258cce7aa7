using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using Decimal = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// Defines a leg execution via market-making.
  /// </summary>
  [ProtoContract]
  public class MarketMakingParameters
  {
    /// <summary>
    /// Percent of qty to allocate in fills for execution at this aggregation level.
    /// </summary>
    [ProtoMember(1)]
    public double AllocationPpercent { get; set; }

    /// <summary>
    /// Deprecated field.
    /// </summary>
    [Obsolete("Note: use visible_qty instead.")]
    [ProtoMember(2)]
    public uint Uint32VisibleQty { get; set; }

    /// <summary>
    /// Deprecated field.
    /// </summary>
    [Obsolete("Note: use min_visible_qty instead.")]
    [ProtoMember(3)]
    public uint Uint32MinVisibleQty { get; set; }

    /// <summary>
    /// Deprecated field.
    /// </summary>
    [Obsolete("Note: use native_visible_qty instead.")]
    [ProtoMember(4)]
    public uint Uint32NativeVisibleQty { get; set; }

    /// <summary>
    /// Amount, in quantity of contracts, that should be shown to the market with each order.
    /// </summary>
    [ProtoMember(5)]
    public Decimal VisibleQty { get; set; } = new Decimal();

    /// <summary>
    /// Amount (in quantity of contracts) that should be shown to the market triggered by a 20% decrease.
    /// </summary>
    [ProtoMember(6)]
    public Decimal MinVisibleQty { get; set; } = new Decimal();

    /// <summary>
    /// The amount of a working order that can be shown to the market exactly as it was originally entered.
    /// </summary>
    /// <remarks>
    /// On the CME, for example, the native display size allowance assists traders in gaining a 
    /// queue position with a partially displayed order.
    /// </remarks>
    [ProtoMember(7)]
    public Decimal NativeVisibleQty { get; set; } = new Decimal();
  }
}
