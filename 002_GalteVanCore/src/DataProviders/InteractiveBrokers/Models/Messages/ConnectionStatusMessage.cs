/*
 * Carries a connected flag that has only a getter, so it is fixed once the constructor sets it.
 */
namespace GalteVan.Core.DataProviders.InteractiveBrokers.Models.Messages
{
    public class ConnectionStatusMessage
    {
        public ConnectionStatusMessage(bool isConnected)
        {
            IsConnected = isConnected;
        }

        public bool IsConnected { get; }
    }
}
