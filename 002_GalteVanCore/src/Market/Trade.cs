using GalteVan.Core.Enums;

namespace GalteVan.Core.Market;

/// <summary>
/// One lot of a position: its entry and, once closed, its exit.
/// </summary>
public class Trade
{
    public int Id { get; set; }

    public MarketPosition MarketPosition { get; set; }

    public double EntryPrice { get; set; }

    public double EntryQuantity { get; set; }

    public double ExitPrice { get; set; }

    public double ExitQuantity { get; set; }
}
