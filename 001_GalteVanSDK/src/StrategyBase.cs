namespace GalteVan.SDK;

/// <summary>
/// Base class for defining custom trading strategies.
/// </summary>
public abstract class StrategyBase
{
    /// <summary>
    /// Execution context providing access to market data, position info, orders, and tools.
    /// This is injected by the SDK at runtime.
    /// </summary>
    public IContext Ctx { get; internal set; } = null!;

    /// <summary>
    /// Called by the SDK during initialization to attach the runtime context.
    /// This should not be overridden or called directly by strategy developers.
    /// </summary>
    /// <param name="context">The runtime context injected by the SDK.</param>
    internal void AttachRuntime(IContext context)
    {
        // Ctx starts as null!, so every order helper below dereferences it and throws
        // NullReferenceException if used before this call, including from a constructor; the
        // setter is internal, so only the SDK assembly can set it.
        Ctx = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Called once before the first bar is processed. Use this to initialize indicators, state, or settings.
    /// </summary>
    public virtual void OnInitialize() { }

    /// <summary>
    /// Called at the close of each bar. This is where the main strategy logic should go.
    /// </summary>
    /// <param name="index">The current bar index in the price series.</param>
    public virtual void OnBar(int index) { }

    /// <summary>
    /// Called on every incoming tick (if tick-level resolution is used).
    /// </summary>
    /// <param name="tick">The tick data including last price and volume.</param>
    public virtual void OnTick(Tick tick) { }

    /// <summary>
    /// Called when the strategy is terminated. Use to clean up resources or finalize logic.
    /// </summary>
    public virtual void OnDispose() { }

    // ==========================
    // 🛠️ Helper Methods for Orders
    // ==========================

    /// <summary>
    /// Places a market buy order for the specified quantity.
    /// </summary>
    protected OrderId BuyMarket(float qty) => Ctx.Orders.BuyMarket(qty);

    /// <summary>
    /// Places a market sell (short) order for the specified quantity.
    /// </summary>
    protected OrderId SellMarket(float qty) => Ctx.Orders.SellMarket(qty);

    /// <summary>
    /// Places a limit buy order at the specified price.
    /// </summary>
    protected OrderId BuyLimit(float price, float qty) => Ctx.Orders.BuyLimit(price, qty);

    /// <summary>
    /// Places a limit sell order at the specified price.
    /// </summary>
    protected OrderId SellLimit(float price, float qty) => Ctx.Orders.SellLimit(price, qty);

    /// <summary>
    /// Places a stop buy order that triggers at the specified price.
    /// </summary>
    protected OrderId BuyStop(float price, float qty) => Ctx.Orders.BuyStop(price, qty);

    /// <summary>
    /// Places a stop sell order that triggers at the specified price.
    /// </summary>
    protected OrderId SellStop(float price, float qty) => Ctx.Orders.SellStop(price, qty);
}
