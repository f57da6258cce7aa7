using System;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// The error body an API returns, with the request it answered.
/// </summary>
public class GalteVanError
{
    [JsonProperty("code")]
    public int Code { get; set; }

    [JsonProperty("msg")]
    public string Message { get; set; }

    public string RequestMessage { get; set; }

    public override string ToString()
    {
        return $"{Code}: {Message}";
    }
}

/// <summary>
/// A failed API request; Error holds what the server said.
/// </summary>
public class GalteVanException : Exception
{
    public GalteVanException(string message, GalteVanError error)
        : base(error == null ? message : $"{message}: {error.Message}")
    {
        Error = error;
    }

    public GalteVanError Error { get; }

    /// <summary>
    /// The same error, under the name the dxFeed processor reads.
    /// </summary>
    public GalteVanError ErrorDetails => Error;
}

/// <summary>
/// The server refused the request (4xx).
/// </summary>
public class GalteVanBadRequestException : GalteVanException
{
    public GalteVanBadRequestException(GalteVanError error) : base("Request to the server API was refused", error)
    {
    }
}

/// <summary>
/// The server failed while handling the request (5xx).
/// </summary>
public class GalteVanServerException : GalteVanException
{
    public GalteVanServerException(GalteVanError error) : base("Server API failed", error)
    {
    }
}

/// <summary>
/// The server gave no answer in time (504).
/// </summary>
public class GalteVanTimeoutException : GalteVanException
{
    public GalteVanTimeoutException(GalteVanError error) : base("Server API timed out", error)
    {
    }
}
