namespace GalteVan.SDK;

/// <summary>
/// Each method returns a whole series rather than a single value, so the result is read by bar
/// index like the input. The series is derived from the given input, so passing Ctx.Close or an
/// indicator Output picks what is averaged; length is the number of bars in the window, e.g. SMA
/// with length 3 over 10, 11, 12 gives 11 at the third bar.
/// </summary>
public interface IIndicators
{
    // === Trend Indicators ===
    /// <summary>
    /// Calculates the Exponential Moving Average (EMA) of the input series.
    /// \remarks The EMA is a type of moving average that gives more weight to recent data points, while still considering all past data points. It is calculated using the following formula:
    /// EMA = (1 - smoothingFactor) * previousEMA + smoothingFactor * currentPrice
    /// </summary>
    /// <param name="input"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    ISeries<float> EMA(ISeries<float> input, int length);

    /// <summary>
    /// Calculates the Simple Moving Average (SMA) of the input series.
    /// \remarks The SMA is a type of moving average that calculates the average of the input series over a specified length. It is calculated using the following formula:
    /// SMA = (Sum of input values over the specified length) / length
    /// </summary>
    /// <param name="input">The input data series</param>
    /// <param name="length">The number of data points over which to calculate the average.</param>
    /// <returns></returns>
    ISeries<float> SMA(ISeries<float> input, int length);

    // === Momentum Indicators ===
    /// <summary>
    /// Calculates the Relative Strength Index (RSI) of the input series.
    /// \remarks The RSI is a momentum indicator that measures the speed and change of price movements. It is calculated using the following formula:
    /// RSI = 100 - (100 / (1 + RS))
    /// where RS is the relative strength, calculated as the average gain divided by the average loss over a specified period.
    /// </summary>
    /// <param name="input"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    ISeries<float> RSI(ISeries<float> input, int length);

    // === Oscillator Group ===
    /// <summary>
    /// Calculates the Moving Average Convergence Divergence (MACD) of the input series.
    /// </summary>
    /// <param name="input"></param>
    /// <param name="fast"></param>
    /// <param name="slow"></param>
    /// <param name="signal"></param>
    /// <returns></returns>
    ISeries<float> MACD(ISeries<float> input, int fast, int slow, int signal);

}
