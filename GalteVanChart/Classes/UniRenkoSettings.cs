namespace GalteVan.Chart.Classes;

/// <summary>
/// Brick sizes in ticks: a brick closes TrendTicks beyond the previous close in the direction of
/// the last brick, or ReversalTicks against it; the next brick's open is drawn OpenOffsetTicks back
/// from that close.
/// </summary>
public class UniRenkoSettings
{
    public int TrendTicks { get; set; }

    public int ReversalTicks { get; set; }

    public int OpenOffsetTicks { get; set; }

    public double TickSize { get; set; }
}
