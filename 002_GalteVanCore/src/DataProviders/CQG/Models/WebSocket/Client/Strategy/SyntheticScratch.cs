using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// SyntheticScratch enables you to cancel the child orders of a worked pattern, pulling out of the market (scratch).
  /// This function is designed for manual trading discretion and should only be used at the operator discretion, not automatically.
  /// </summary>
  /// <remarks>
  /// Valid only for strategy orders submitted with SYNTHETIC strategy type (manual).
  /// </remarks>
  [ProtoContract]
  public class SyntheticScratch
  {
    /// <summary>
    /// Id of account whose strategy should tick.
    /// </summary>
    [ProtoMember(1)]
    public int AccountId { get; set; }

    /// <summary>
    /// Id of order, which should receive notification.
    /// </summary>
    [ProtoMember(2)]
    public string? OrderId { get; set; }

    /// <summary>
    /// Id of hang (in case of hang usage).
    /// </summary>
    [ProtoMember(3)]
    public int HangId { get; set; }

    /// <summary>
    /// Note: use when_utc_timestamp field instead.
    /// </summary>
    [Obsolete("Note: use when_utc_timestamp field instead.")]
    [ProtoMember(4)]
    public long WhenUtcTime { get; set; }

    /// <summary>
    /// Same rule as in SyntheticLiquidate: this value is always written, so assign the UTC time
    /// before sending.
    /// </summary>
    [ProtoMember(5, DataFormat = DataFormat.WellKnown)]
    public DateTime WhenUtcTimestamp { get; set; }
  }
}
