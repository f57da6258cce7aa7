namespace GalteVan.Core.DataProviders.Kucoin.Models.Response;

/// <summary>
/// The data of bullet-public / bullet-private: the token to connect with and the servers to
/// connect to, with their ping interval and timeout in milliseconds.
/// </summary>
public class WebSocketTokenResponse
{
	public string Token { get; set; }
	public WebSocketInstanceServer[] InstanceServers { get; set; }
}

public class WebSocketInstanceServer
{
	public string Endpoint { get; set; }
	public int PingInterval { get; set; }
	public int PingTimeout { get; set; }
}
