namespace GalteVan.SDK;

/// <summary>
/// Time-indexed data series interface for indicators and strategies.
/// </summary>
public interface ISeries<T>
{
    /// <summary>
    /// Gets/sets the value at the specified index (time)
    /// </summary>
    T this[int index] { get; set; }

    /// <summary>
    /// Gets the total lenght of the series
    /// </summary>
    int Count { get; }
}
