using System;
using System.Threading;
using GalteVan.Core.DataProviders.Interfaces;
using HyperLiquid.Net.Enums;

namespace GalteVan.Core.DataProviders.Hyperliquid.Models.Request;

/// <summary>
/// Candles of one market and exchange interval between two times; a time without a kind is read
/// as local time. A length that is no exchange interval is asked as the interval that divides it
/// and made into bars of its length (BarLength; months: BarMonths).
/// </summary>
public sealed class HyperliquidHistoricalDataRequest : IRequest
{
    public string Symbol { get; set; }

    public KlineInterval Interval { get; set; }

    public DateTime StartDate { get; set; }

    public DateTime EndDate { get; set; }

    public TimeSpan? BarLength { get; set; }

    public int? BarMonths { get; set; }

    public CancellationToken CancellationToken { get; set; }
}
