using ProtoBuf;
using GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared;
using Decimal = GalteVan.Core.DataProviders.CQG.Models.WebSocket.Shared.Decimal;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// If StopOrderHandlingMode == STRICT is used if now PRICE SHIFTING is used.
  /// Allows shifting the entire pattern by price step (+/-) after pattern’s fills exceed configured qty.
  /// </summary>
  [ProtoContract]
  public class PriceShifting
  {
    /// <summary>
    /// Value (in price steps) by which the whole pattern should be shifted.
    /// </summary>
    [ProtoMember(1)]
    public int PriceStep { get; set; }

    /// <summary>
    /// Deprecated field.
    /// </summary>
    [Obsolete("Note: use FilledQtyDelta instead")]
    [ProtoMember(2)]
    public uint Uint32FilledQtyDelta { get; set; }

    /// <summary>
    /// Allows to shift the pattern after fills quantity achieving this value.
    /// </summary>
    [ProtoMember(3)]
    public Decimal FilledQtyDelta { get; set; } = new Decimal();
  }
}
