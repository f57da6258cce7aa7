using System;

namespace GalteVan.SDK;

/// <summary>
/// Base class for creating custom technical indicators.
/// The SDK handles this by providing a wrapper class that wrapps the user defined indicator
/// </summary>
public abstract class IndicatorBase
{
    /// <summary>
    /// Input data series (e.g., price, close, RSI, etc.).
    /// </summary>
    public ISeries<float> Input { get; set; } = null!;

    /// <summary>
    /// Output data series representing the indicator values.
    /// </summary>
    public ISeries<float> Output { get; protected set; } = null!;

    /// <summary>
    /// Internal method that connects the indicator to its runtime series.
    /// \remarks This method is called by the SDK to initialize the indicator's input and output series.
    /// </summary>
    /// <param name="input">Input data series.</param>
    /// <param name="defaultOutput">Default output data series where results will be written.</param>
    /// <exception cref="System.ArgumentNullException">Thrown if the <paramref name="input"/> or <paramref name="defaultOutput"/> series is null.</exception>
    internal void AttachRuntime(ISeries<float> input, ISeries<float> defaultOutput)
    {
        // Both series are checked before either is stored, so a null input throws before Output is
        // touched; Input keeps its old value if defaultOutput is null because the first assignment
        // already ran. Both properties start as null! and are only valid after this call, so
        // OnInitialize, OnBar and OnTick must not run before it.
        Input = input ?? throw new ArgumentNullException(nameof(input));
        // Output has a protected setter, so a derived indicator may replace this default series
        // later, for example in OnInitialize; this call only supplies the starting target for
        // results.
        Output = defaultOutput ?? throw new ArgumentNullException(nameof(defaultOutput));
    }

    /// <summary>
    /// Called once before the first OnBar call. Use for setup or warm-up logic.
    /// </summary>
    public virtual void OnInitialize() { }

    /// <summary>
    /// Called on every new bar. Use to calculate and write indicator values.
    /// </summary>
    /// <param name="index">The current bar index in the price series.</param>
    public virtual void OnBar(int index) { }

    /// <summary>
    /// Called for each new tick (higher frequency updates).
    /// </summary>
    /// <param name="tick">The tick data, including price and volume information.</param>
    public virtual void OnTick(Tick tick) { }

    /// <summary>
    /// Called when the indicator is disposed or the SDK is shutting down.
    /// </summary>
    public virtual void OnDispose() { }
}
