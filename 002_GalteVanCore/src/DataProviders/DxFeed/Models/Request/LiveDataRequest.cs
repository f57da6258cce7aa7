using System;
using System.Runtime.Serialization;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.DxFeed.Models.Request
{
  /// <summary>
  /// A live candle subscription: the symbol, the time candles are wanted from, and the candle
  /// period as a count and a type code ("t", "m", ...).
  /// </summary>
  [DataContract]
  public class LiveDataRequest : IRequest
  {
    [DataMember(Order = 1)]
    public string Symbol { get; set; }

    [DataMember(Order = 2)]
    public DateTime StartDate { get; set; }

    [DataMember(Order = 3)]
    public double Period { get; set; }

    [DataMember(Order = 4)]
    public string PeriodType { get; set; }
  }
}
