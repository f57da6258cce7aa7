using System;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// What a provider client is built with: credentials, the server to talk to, timing and cache
/// settings, and the connection it belongs to.
/// </summary>
public class ClientConfiguration
{
    public int ConnectionId { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string ApiKey { get; set; }

    public string SecretKey { get; set; }

    /// <summary>
    /// The server address; a client uses its own default when this is empty.
    /// </summary>
    public string ServerName { get; set; }

    /// <summary>
    /// How far the server clock is from the local clock; added to signed request timestamps.
    /// </summary>
    public TimeSpan TimestampOffset { get; set; }

    public bool EnableRateLimiting { get; set; }

    /// <summary>
    /// How long a cached response is kept.
    /// </summary>
    public TimeSpan CacheTime { get; set; }

    public bool EnableMarketData { get; set; } = true;

    public bool PlugInMode { get; set; }
}
