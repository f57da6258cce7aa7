using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// Sends endpoint requests through a RequestClient and turns the answers into objects, or into
/// GalteVanException for failed requests.
/// </summary>
public interface IAPIProcessor
{
    RequestClient RequestClient { get; set; }

    void SetCacheTime(TimeSpan time);

    Task<T> ProcessGetRequest<T>(EndpointData endpoint, int receiveWindow = 5000, string responseType = "json") where T : class;

    Task<T> ProcessDeleteRequest<T>(EndpointData endpoint, int receiveWindow = 5000) where T : class;

    Task<T> ProcessPostRequest<T>(EndpointData endpoint, int receiveWindow = 5000, HttpContent content = null) where T : class;

    Task<T> ProcessPutRequest<T>(EndpointData endpoint, int receiveWindow = 5000) where T : class;
}
