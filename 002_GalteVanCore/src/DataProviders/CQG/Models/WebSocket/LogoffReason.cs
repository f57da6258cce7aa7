/*
 * Lists logoff reasons; REDIRECTED takes 2 implicitly between the explicit 1 and 3.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket;

public enum LogoffReason
{
    LOGOFF_REASON_BY_REQUEST = 1,

    LOGOFF_REASON_REDIRECTED,

    LOGOFF_REASON_FORCED = 3,

    LOGOFF_REASON_REASSIGNED = 4
}
