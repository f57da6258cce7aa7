using System.Collections.Generic;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Hyperliquid.Models.Response;

/// <summary>
/// The exchange's listed markets: perpetuals and spot.
/// </summary>
public class InstrumentsResponse : IResponse
{
    public List<HyperliquidInstrument> Instruments { get; set; } = new();
}
