namespace GalteVan.Core.DataProviders.Binance.Models.WebSocket
{
    /// <summary>
    /// The handlers of a futures user-data stream; as UserDataWebSocketMessages, none are set.
    /// </summary>
    public class UserDataFuturesWebSocketMessages
    {
    }
}
