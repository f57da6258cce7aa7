namespace GalteVan.SDK;

/// <summary>
/// Logging interface for strategies, handed to a strategy through IContext.Log.
/// </summary>
public interface ILog
{
    /// <summary>
    /// Logs an informational message.
    /// </summary>
    void Info(string message);

    /// <summary>
    /// Logs a warning.
    /// </summary>
    void Warn(string message);

    /// <summary>
    /// Logs an error.
    /// </summary>
    void Error(string message);

    /// <summary>
    /// Logs a debug message.
    /// </summary>
    void Debug(string message);
}
