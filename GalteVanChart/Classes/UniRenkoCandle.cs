namespace GalteVan.Chart.Classes;

/// <summary>
/// A UniRenko brick; TickCount is the number of prices it took in.
/// </summary>
public class UniRenkoCandle : Candle
{
    public int TickCount { get; set; }
}
