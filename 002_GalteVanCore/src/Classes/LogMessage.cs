using System;

namespace GalteVan.Core.Classes;

/// <summary>
/// One line of the program log.
/// </summary>
public class LogMessage
{
    public DateTime DateTime { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// The text copied to the clipboard and written to the log file.
    /// </summary>
    public override string ToString()
    {
        return $"{DateTime:yyyy-MM-dd HH:mm:ss.fff} {Message}";
    }
}
