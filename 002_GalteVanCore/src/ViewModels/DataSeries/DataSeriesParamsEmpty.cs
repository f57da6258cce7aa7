using GalteVan.Model.Model;

namespace GalteVan.Core.ViewModels.DataSeries;

/// <summary>
/// A data-series preset before it is applied: the symbol it asks for and, once resolved, the
/// instrument.
/// </summary>
public class DataSeriesParamsEmpty
{
    public string Symbol { get; set; }

    public Instrument Instrument { get; set; }
}
