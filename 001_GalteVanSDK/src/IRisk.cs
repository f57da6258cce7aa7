namespace GalteVan.SDK;

/// <summary>
/// All values are read-only here; CheckRisk is the one query that takes input, and it is given only
/// an order size, not a price or side, so any limit it applies is judged from size alone, for
/// example against MaxPositionSize.
/// </summary>
public interface IRisk
{
    /// <summary>
    /// Current account balance.
    /// </summary>
    float AccountBalance { get; }

    /// <summary>
    /// Available margin for new positions.
    /// </summary>
    float AvailableMargin { get; }

    /// <summary>
    /// Total margin currently used by open positions.
    /// </summary>
    float UsedMargin { get; }

    /// <summary>
    /// Maximum allowed position size.
    /// </summary>
    float MaxPositionSize { get; }

    /// <summary>
    /// Checks if a new order size exceeds risk limits.
    /// </summary>
    /// <param name="orderSize"></param>
    /// <returns></returns>
    bool CheckRisk(float orderSize);
}
