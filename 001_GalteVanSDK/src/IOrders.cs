namespace GalteVan.SDK;

/// <summary>
/// Each placing call returns an OrderId, and keeping that value is the only way to cancel one
/// specific order later through CancelOrder; CancelAllOrders needs none. Prices and quantities are
/// float, so quantities are passed as plain numbers rather than lots. Buy and sell are separate
/// methods, so qty carries the size and the method name carries the side.
/// </summary>
public interface IOrders
{
    // Market Orders
    /// <summary>
    /// Places a market buy order for a specified quantity.
    /// </summary>
    /// <param name="qty"></param>
    /// <returns></returns>
    OrderId BuyMarket(float qty);

    /// <summary>
    /// Places a market sell order for a specified quantity.
    /// </summary>
    /// <param name="qty"></param>
    /// <returns></returns>
    OrderId SellMarket(float qty);

    // Limit Orders
    /// <summary>
    /// Places a limit buy order at a specified price and quantity.
    /// </summary>
    /// <param name="price"></param>
    /// <param name="qty"></param>
    /// <returns></returns>
    OrderId BuyLimit(float price, float qty);

    /// <summary>
    /// Places a limit sell order at a specified price and quantity.
    /// </summary>
    /// <param name="price"></param>
    /// <param name="qty"></param>
    /// <returns></returns>
    OrderId SellLimit(float price, float qty);

    // Stop Orders
    /// <summary>
    /// Places a stop buy order at a specified price and quantity.
    /// </summary>
    /// <param name="price"></param>
    /// <param name="qty"></param>
    /// <returns></returns>
    OrderId BuyStop(float price, float qty);

    /// <summary>
    /// Places a stop sell order at a specified price and quantity.
    /// </summary>
    /// <param name="price"></param>
    /// <param name="qty"></param>
    /// <returns></returns>
    OrderId SellStop(float price, float qty);

    // Order Management
    
    /// <summary>
    /// Cancels an existing order identified by its OrderId.
    /// </summary>
    /// <param name="orderId"></param>
    void CancelOrder(OrderId orderId);

    /// <summary>
    /// Cancels all orders
    /// </summary>
    void CancelAllOrders();
}
