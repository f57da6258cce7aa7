/*
 * Lists CQG server status codes: 0 to 4 report success or subscription state, and values from 101
 * upward report failures.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Server;

/// <summary>
/// Status codes of server responses
/// </summary>
public enum StatusCode
{
    STATUS_CODE_SUCCESS = 0,
    
    STATUS_CODE_SUBSCRIBED,
    
    STATUS_CODE_DROPPED,
    
    STATUS_CODE_UPDATE,
    
    STATUS_CODE_DISCONNECTED,
    
    STATUS_CODE_FAILURE = 101,
    
    STATUS_CODE_INVALID_PARAMS,
    
    /// <summary>
    /// The explicit 104 leaves 103 unused; the members after it continue implicitly at 105 through
    /// 108.
    /// </summary>
    STATUS_CODE_NOT_FOUND = 104,
    
    STATUS_CODE_REQUEST_RATE_LIMIT_VIOLATION,
    
    STATUS_CODE_SUBSCRIPTION_LIMIT_VIOLATION,
    
    STATUS_CODE_ACTIVE_REQUESTS_LIMIT_VIOLATION,
    
    STATUS_CODE_TOO_LARGE_RESPONSE
}
