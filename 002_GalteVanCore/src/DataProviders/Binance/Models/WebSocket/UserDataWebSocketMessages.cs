namespace GalteVan.Core.DataProviders.Binance.Models.WebSocket
{
    /// <summary>
    /// The handlers of a spot user-data stream. The Binance connection routes no orders and keeps
    /// no account (IsBrokerSupported is false), so it opens no such stream and none are set here.
    /// </summary>
    public class UserDataWebSocketMessages
    {
    }
}
