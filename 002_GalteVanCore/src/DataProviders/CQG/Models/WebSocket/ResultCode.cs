/*
 * Lists CQG logon result codes: 0 is success and failures start at 101, with no member for 102 or
 * for any value between 1 and 100.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket;

public enum ResultCode
{
    RESULT_CODE_SUCCESS = 0,
    RESULT_CODE_FAILURE = 101,
    RESULT_CODE_NO_ONETIME_PASSWORD = 103,
    RESULT_CODE_PASSWORD_EXPIRED = 104,
    RESULT_CODE_CONCURRENT_SESSION = 105,
    RESULT_CODE_REDIRECTED = 106,
    RESULT_CODE_ROUTINE_ERROR = 107,
    RESULT_CODE_ACCESS_TOKEN_EXPIRED = 108
}
