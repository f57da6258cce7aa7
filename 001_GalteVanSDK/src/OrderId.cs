namespace GalteVan.SDK;

/// <summary>
/// Unique identifier for an order in the trading system.
/// </summary>
public struct OrderId
{
    /// <summary>
    /// Unique string identifier for the order.
    /// </summary>
    public string Value { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="OrderId"/> struct with a specified value.
    /// </summary>
    /// <param name="value">String value representing the order ID.</param> 
    public OrderId(string value)
    {
        // The value is stored as given, with no check, so an empty or null string makes an OrderId
        // that still compiles and can be passed to CancelOrder. A default OrderId, made without
        // this constructor, also has a null Value.
        Value = value;
    }

    /// <summary>
    /// Returns a string representation of the order ID.
    /// </summary>
    /// <returns>The order ID as a string.</returns>
    public override string ToString()
    {
        // Returns Value unchanged, so for a default OrderId this returns null rather than an empty
        // string, and string interpolation then prints nothing for it.
        return Value;
    }

}
