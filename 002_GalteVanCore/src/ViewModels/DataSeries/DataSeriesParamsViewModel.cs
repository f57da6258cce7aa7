using GalteVan.Core.Interfaces;

namespace GalteVan.Core.ViewModels.DataSeries;

/// <summary>
/// The data-series parameters a window or preset edits. Symbol is the instrument the user asked
/// for; Instrument is the one it was resolved to.
/// </summary>
public class DataSeriesParamsViewModel : DataSeriesParams
{
    public string Symbol { get; set; }
}
