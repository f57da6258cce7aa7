using System;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.Common;

/// <summary>
/// The HTTP layer the provider clients share. Plain requests carry the headers set with
/// SetAPIKey; signed requests add timestamp and recvWindow to the query, sign it with HMAC-SHA256
/// of the secret key and send the API key in the X-MBX-APIKEY header. With rate limiting on,
/// requests start at least 100 ms apart.
/// </summary>
public class RequestClient
{
    private static readonly TimeSpan MinimumRequestSpacing = TimeSpan.FromMilliseconds(100);
    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _rateGate = new SemaphoreSlim(1, 1);
    private TimeSpan _timestampOffset;
    private bool _rateLimiting;
    private DateTime _lastRequestUtc = DateTime.MinValue;

    public RequestClient()
        : this(new HttpClient())
    {
    }

    public RequestClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public void SetTimestampOffset(TimeSpan offset)
    {
        _timestampOffset = offset;
    }

    public void SetRateLimiting(bool enabled)
    {
        _rateLimiting = enabled;
    }

    /// <summary>
    /// Sets a header sent with every request, replacing an earlier value of the same header.
    /// </summary>
    public void SetAPIKey(string key, string value)
    {
        _httpClient.DefaultRequestHeaders.Remove(key);
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(key, value);
    }

    public Task<HttpResponseMessage> GetRequest(Uri endpoint)
    {
        return SendAsync(new HttpRequestMessage(HttpMethod.Get, endpoint));
    }

    public Task<HttpResponseMessage> DeleteRequest(Uri endpoint)
    {
        return SendAsync(new HttpRequestMessage(HttpMethod.Delete, endpoint));
    }

    public Task<HttpResponseMessage> PutRequest(Uri endpoint)
    {
        return SendAsync(new HttpRequestMessage(HttpMethod.Put, endpoint));
    }

    public Task<HttpResponseMessage> PostRequest(Uri endpoint, HttpContent content = null)
    {
        return SendAsync(new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content });
    }

    public Task<HttpResponseMessage> SignedGetRequest(Uri endpoint, string apiKey, string secretKey, string signatureRawData, long receiveWindow = 5000)
    {
        return SendAsync(CreateSignedRequest(HttpMethod.Get, endpoint, apiKey, secretKey, signatureRawData, receiveWindow));
    }

    public Task<HttpResponseMessage> SignedDeleteRequest(Uri endpoint, string apiKey, string secretKey, string signatureRawData, long receiveWindow = 5000)
    {
        return SendAsync(CreateSignedRequest(HttpMethod.Delete, endpoint, apiKey, secretKey, signatureRawData, receiveWindow));
    }

    public Task<HttpResponseMessage> SignedPostRequest(Uri endpoint, string apiKey, string secretKey, string signatureRawData, long receiveWindow = 5000)
    {
        return SendAsync(CreateSignedRequest(HttpMethod.Post, endpoint, apiKey, secretKey, signatureRawData, receiveWindow));
    }

    /// <summary>
    /// The signed query is the raw data (a leading '?' dropped) followed by timestamp and
    /// recvWindow; the signature is the lower-case hex HMAC-SHA256 of that query.
    /// </summary>
    private HttpRequestMessage CreateSignedRequest(HttpMethod method, Uri endpoint, string apiKey, string secretKey, string signatureRawData, long receiveWindow)
    {
        long timestamp = DateTimeOffset.UtcNow.Add(_timestampOffset).ToUnixTimeMilliseconds();
        string query = (signatureRawData ?? string.Empty).TrimStart('?');
        query = (query.Length > 0 ? query + "&" : string.Empty) +
                "timestamp=" + timestamp.ToString(CultureInfo.InvariantCulture) +
                "&recvWindow=" + receiveWindow.ToString(CultureInfo.InvariantCulture);

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey ?? string.Empty));
        string signature = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(query))).ToLowerInvariant();

        var builder = new UriBuilder(endpoint) { Query = query + "&signature=" + signature };
        var request = new HttpRequestMessage(method, builder.Uri);
        request.Headers.TryAddWithoutValidation("X-MBX-APIKEY", apiKey);
        return request;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
    {
        if (_rateLimiting)
        {
            await _rateGate.WaitAsync().ConfigureAwait(false);
            try
            {
                TimeSpan wait = _lastRequestUtc + MinimumRequestSpacing - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait).ConfigureAwait(false);
                }

                _lastRequestUtc = DateTime.UtcNow;
            }
            finally
            {
                _rateGate.Release();
            }
        }

        return await _httpClient.SendAsync(request).ConfigureAwait(false);
    }
}
