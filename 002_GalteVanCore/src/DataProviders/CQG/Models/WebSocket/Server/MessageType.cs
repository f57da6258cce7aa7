namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

/// <summary>
/// Type of error message
/// </summary>
public enum MessageType
{
    /// <summary>
    /// CRITICAL_ERROR 1, WARNING 2, INFO 3, LOG 4, assigned by position.
    /// </summary>
    MESSAGE_TYPE_CRITICAL_ERROR = 1,
    MESSAGE_TYPE_WARNING,
    MESSAGE_TYPE_INFO,

    MESSAGE_TYPE_LOG,
}
