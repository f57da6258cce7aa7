/*
 * Declares a data-provider connection: its ids and names, a connected flag, its client, and
 * Connect and Disconnect calls.
 */
namespace GalteVan.Core.DataProviders.Interfaces;

// identifies all data providers connection in the system
public interface IConnection
{
    int Id { get; set; }

    string Name { get; set; }

    string DataProvider { get; set; }

    int DataProviderId { get; set; }

    bool IsConnected { get; set; }

    /// <summary>
    /// These capability flags have default bodies returning false, so an implementation reports
    /// support only by overriding them.
    /// </summary>
    bool IsLocalPaperSupported => false;

    bool IsServerPaperSupported => false;

    bool IsBrokerSupported => false;

    IDataProviderClient Client { get; set; }

    void Connect();

    void Disconnect();
}
