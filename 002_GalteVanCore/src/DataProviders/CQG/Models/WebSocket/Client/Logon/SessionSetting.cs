/*
 * Lists logon session settings; with no access modifier it is internal to this assembly.
 */
namespace GalteVan.Core.DataProviders.CQG.Models.WebSocket.Client.Logon;

enum SessionSetting
{
    SESSION_SETTING_ALLOW_SESSION_RESTORE = 1,
    SESSION_SETTING_ALLOW_SESSION_JOIN = 2,
}
