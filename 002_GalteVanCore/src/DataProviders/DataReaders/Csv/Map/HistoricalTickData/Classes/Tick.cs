using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.Classes;

namespace GalteVan.Core.DataProviders.DataReaders.Csv.Map.HistoricalTickData.Classes;

/// <summary>
/// One trade from a historical tick file, stored as a one-tick candle: the price is its open,
/// high, low and close, and the traded size its volume.
/// </summary>
public class Tick : Candle
{
    /// <summary>
    /// The date and time text as it stood in the file.
    /// </summary>
    public string RawDateTime { get; set; }

    public double Price
    {
        get => Close ?? 0;
        set
        {
            Open = value;
            High = value;
            Low = value;
            Close = value;
        }
    }

    public long TickVolume
    {
        get => (long)(Volume ?? 0);
        set => Volume = value;
    }
}
