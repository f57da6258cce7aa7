/*
 * Declares the class UserDataWebSocketMessages, which has no members.
 */
namespace GalteVan.Core.DataProviders.CQG.Websockets;

public class UserDataWebSocketMessages
{
}
