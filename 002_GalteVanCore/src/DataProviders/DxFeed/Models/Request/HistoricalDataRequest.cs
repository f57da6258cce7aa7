using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.DxFeed.Models.Request
{
  /// <summary>
  /// Query of the candle-data service: the record name, the candle symbols and the time range,
  /// sent as records, symbols, start and stop. The dates are already formatted by the caller
  /// (yyyyMMdd-HHmmss.fff-0000).
  /// </summary>
  [DataContract]
  public class HistoricalDataRequest : IRequest
  {
    [DataMember(Order = 1, Name = "records")]
    public string Records { get; set; }

    [DataMember(Order = 2, Name = "symbols")]
    public string Symbols { get; set; }

    [DataMember(Order = 3, Name = "start")]
    public string StartDate { get; set; }

    [DataMember(Order = 4, Name = "stop")]
    public string EndDate { get; set; }

    /// <summary>
    /// The bar length of a series of seconds, minutes, hours, days or weeks (none for others); not sent.
    /// </summary>
    public TimeSpan? BarDuration { get; set; }

    /// <summary>
    /// The months of a month series' bars (0 for others); not sent.
    /// </summary>
    public int BarMonths { get; set; }
  }
}
