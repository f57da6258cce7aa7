namespace GalteVan.SDK;

/// <summary>
/// Quantity carries the direction through its sign, e.g. -2 is a short of 2 and 0 is flat; IsFlat,
/// IsLong and IsShort are read-only views of the same state, so at most one of them is expected to
/// be true at a time.
/// </summary>
public interface IPosition
{
    /// <summary>
    /// Current open position size (positive = long, negative = short).
    /// </summary>
    float Quantity { get; }

    /// <summary>
    /// Average price of the current open position.
    /// </summary>
    float AveragePrice { get; }

    /// <summary>
    /// Unrealized profit or loss of the current open position, calculated based on the current market price and the average open price.
    /// </summary>
    float UnrealizedPnL { get; }

    /// <summary>
    /// Indicates whether the position is flat (no open position).
    /// </summary>
    bool IsFlat { get; }

    /// <summary>
    /// Indicates whether the position is long (open buy position).
    /// </summary>
    bool IsLong { get; }
    /// <summary>
    /// Indicates whether the position is short (open sell position).
    /// </summary>
    bool IsShort { get; }
}
