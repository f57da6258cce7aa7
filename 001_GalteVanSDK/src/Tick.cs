namespace GalteVan.SDK;
/// <summary>
/// Structure of a market data tick, containing price and volume information.
/// </summary>
public struct Tick
{
    /// <summary>
    /// Ask price of the tick.
    /// </summary>
    public float Ask { get; set; }
    /// <summary>
    /// Bid price of the tick.
    /// </summary>
    public float Bid { get; set; }
    /// <summary>
    /// Last trading price.
    /// </summary>
    public float Price { get; set; }
    /// <summary>
    /// Volume of the tick.
    /// </summary>
    public float Volume { get; set; }
    /// <summary>
    /// Time of the tick.
    /// </summary>
    public DateTime Time { get; set; }
    /// <summary>
    /// Last traded price, as the host fills it from the tick's close.
    /// </summary>
    public float Last { get; set; }

}
