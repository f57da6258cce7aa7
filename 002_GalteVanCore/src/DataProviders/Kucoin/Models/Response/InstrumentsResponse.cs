/*
 * A provider response holding the KuCoin instrument list.
 */
using System.Collections.Generic;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Kucoin.Models.Response;

public class InstrumentsResponse : IResponse
{
	public List<KucoinInstrument> Instruments { get; set; }
}
