using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.Binance.Models.Response;

/// <summary>
/// A response that carries nothing: the provider accepted the request and has no payload to
/// report.
/// </summary>
public class EmptyResponse : IResponse
{
}
