using ProtoBuf;

namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Strategy
{
  /// <summary>
  /// GoMarket allows canceling worked child orders and sending new ones to a more aggressive level for a more aggressive working pricing level.
  /// This function is designed as a method of decreasing pattern execution time.
  /// </summary>
  /// <remarks>
  /// Valid only for strategy orders submitted with SMART TIMER strategy type (automatic).
  /// </remarks>
  [ProtoContract]
  public class GoMarket
  {
    /// <summary>
    /// Id of the account whose strategy should tick.
    /// </summary>
    [ProtoMember(1)]
    public int AccountId { get; set; }

    /// <summary>
    /// Id of the order, which should receive notification.
    /// </summary>
    [ProtoMember(2)]
    public string? OrderId { get; set; }
    
    /// <summary>
    /// Id of the hang (in case of hang usage).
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
    /// Non-nullable, so the field is written even when left at default(DateTime). Callers must set
    /// a real UTC time.
    /// </summary>
    [ProtoMember(5, DataFormat = DataFormat.WellKnown)]
    public DateTime WhenUtcTimestamp { get; set; }
  }
}
