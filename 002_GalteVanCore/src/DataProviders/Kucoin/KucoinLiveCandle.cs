/*
 * A Candle that also carries the provider's own open and close times in UTC.
 */
using System;
using GalteVan.Chart.Classes;

namespace GalteVan.Core.DataProviders.Kucoin;

internal sealed class KucoinLiveCandle : Candle
{
	public DateTime ProviderOpenTimeUtc { get; init; }
	public DateTime ProviderCloseTimeUtc { get; init; }
}
