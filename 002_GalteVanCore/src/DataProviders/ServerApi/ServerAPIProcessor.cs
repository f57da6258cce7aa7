/*
 * Sends GET, DELETE, POST and PUT calls through the assignable RequestClient, turns the HTTP
 * responses into typed objects, and turns failures into GalteVan exceptions. Each public method
 * first builds a cache key from the result type name and the absolute URI. If caching is on and
 * the endpoint allows it, a cached object is returned without any request. Otherwise the method
 * picks a plain or signed call from the endpoint's security type and hands the response to
 * HandleResponse. HandleResponse reads either JSON or a gzip-compressed file into T, caching
 * successful JSON results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Caching;
using GalteVan.Core.DataProviders.Enums;
using GalteVan.Core.DataProviders.Interfaces;

namespace GalteVan.Core.DataProviders.ServerApi;

/// <summary>
///     Sends API requests and handles all API responses.
/// </summary>
public class ServerAPIProcessor : IAPIProcessor
{
    private readonly IAPICacheManager _apiCache;
    private readonly string _apiKey;
    /// <summary>
    /// True only when a cache manager was supplied. Every use of _apiCache is guarded by this flag,
    /// so a null cache is never dereferenced.
    /// </summary>
    private readonly bool _cacheEnabled;
    private readonly string _secretKey;

    public ServerAPIProcessor(string apiKey, string secretKey, IAPICacheManager apiCache)
    {
        _apiKey = apiKey;
        _secretKey = secretKey;

        // Passing null turns caching off for this instance: _cacheEnabled stays false and no
        // lookups or writes happen.
        if (apiCache != null)
        {
            _apiCache = apiCache;
            _cacheEnabled = true;
        }
    }

    /// <summary>
    /// Lifetime passed to every cache add. Until SetCacheTime is called it is TimeSpan.Zero.
    /// </summary>
    private TimeSpan _cacheTime;

    private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Must be assigned before any Process call, because each one calls it for the actual HTTP
    /// request.
    /// </summary>
    public RequestClient RequestClient { get; set; }

    /// <summary>
    ///     Sets the cache time for a request until it is removed
    /// </summary>
    public void SetCacheTime(TimeSpan time)
    {
        _cacheTime = time;
    }

    /// <summary>
    ///     Processes any GET endpoint
    /// </summary>
    public async Task<T> ProcessGetRequest<T>(EndpointData endpoint, int receiveWindow = 5000, string responseType = "json") where T : class
    {
        var fullKey = typeof(T).Name + "-" + endpoint.Uri.AbsoluteUri;

        // Checked before any network call. A hit returns the stored object and skips the request
        // and response handling.
        if (_cacheEnabled && endpoint.UseCache && CheckAndRetrieveCachedItem(fullKey, out T item))
        {
            return item;
        }

        HttpResponseMessage message;
        try
        {
            // GET accepts None, ApiKey and Token as unsigned requests. Only Signed goes through
            // the signing path, and any other value throws.
            switch (endpoint.SecurityType)
            {
                case EndpointSecurityType.None:
                case EndpointSecurityType.ApiKey:
                case EndpointSecurityType.Token:
                    message = await RequestClient.GetRequest(endpoint.Uri);
                    break;
                case EndpointSecurityType.Signed:
                    // The signed call receives the URI's query string as the data to sign, along
                    // with the keys and the receive window in milliseconds (5000 by default).
                    message = await RequestClient.SignedGetRequest(endpoint.Uri, _apiKey, _secretKey, endpoint.Uri.Query, receiveWindow);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        catch (Exception ex)
        {
            var errorObject = new GalteVanError()
            {
                RequestMessage = endpoint.ToString(),
                Message = ex.Message
            };
            // Only GET wraps transport failures. Because 400 is passed here, they surface as
            // GalteVanBadRequestException even though no response arrived.
            throw CreateGalteVanException(HttpStatusCode.BadRequest, errorObject);
        }

        // Only GET passes responseType through, so only GET can read a compressed file response.
        // The other verbs always use the JSON default.
        return await HandleResponse<T>(message, endpoint.ToString(), fullKey, responseType);
    }

    /// <summary>
    ///     Processes any DELETE endpoint
    /// </summary>
    public async Task<T> ProcessDeleteRequest<T>(EndpointData endpoint, int receiveWindow = 5000) where T : class
    {
        var fullKey = typeof(T).Name + "-" + endpoint.Uri.AbsoluteUri;

        if (_cacheEnabled && endpoint.UseCache && CheckAndRetrieveCachedItem(fullKey, out T item))
        {
            return item;
        }

        HttpResponseMessage message;
        // DELETE only supports ApiKey and Signed. None, Token and any other value throw
        // ArgumentOutOfRangeException before a request is sent.
        switch (endpoint.SecurityType)
        {
            case EndpointSecurityType.ApiKey:
                message = await RequestClient.DeleteRequest(endpoint.Uri);
                break;
            case EndpointSecurityType.Signed:
                message = await RequestClient.SignedDeleteRequest(endpoint.Uri, _apiKey, _secretKey, endpoint.Uri.Query, receiveWindow);
                break;
            case EndpointSecurityType.None:
            default:
                throw new ArgumentOutOfRangeException();
        }

        return await HandleResponse<T>(message, endpoint.ToString(), fullKey);
    }

    /// <summary>
    ///     Processes any POST endpoint
    /// </summary>
    public async Task<T> ProcessPostRequest<T>(EndpointData endpoint, int receiveWindow = 5000, HttpContent content = null) where T : class
    {
        var fullKey = typeof(T).Name + "-" + endpoint.Uri.AbsoluteUri;

        if (_cacheEnabled && endpoint.UseCache && CheckAndRetrieveCachedItem(fullKey, out T item))
        {
            return item;
        }

        HttpResponseMessage message;
        // POST sends content only on the unsigned ApiKey/Token path. The signed call gets the
        // query string and keys but not the content argument.
        switch (endpoint.SecurityType)
        {
            case EndpointSecurityType.ApiKey:
            case EndpointSecurityType.Token:
                message = await RequestClient.PostRequest(endpoint.Uri, content);
                break;
            case EndpointSecurityType.None:
                throw new ArgumentOutOfRangeException();
            case EndpointSecurityType.Signed:
                message = await RequestClient.SignedPostRequest(endpoint.Uri, _apiKey, _secretKey, endpoint.Uri.Query, receiveWindow);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return await HandleResponse<T>(message, endpoint.ToString(), fullKey);
    }

    /// <summary>
    ///     Processes any PUT endpoint
    /// </summary>
    public async Task<T> ProcessPutRequest<T>(EndpointData endpoint, int receiveWindow = 5000) where T : class
    {
        var fullKey = typeof(T).Name + "-" + endpoint.Uri.AbsoluteUri;

        if (_cacheEnabled && endpoint.UseCache && CheckAndRetrieveCachedItem(fullKey, out T item))
        {
            return item;
        }

        HttpResponseMessage message;
        // PUT only supports ApiKey. Every other security type throws.
        switch (endpoint.SecurityType)
        {
            case EndpointSecurityType.ApiKey:
                message = await RequestClient.PutRequest(endpoint.Uri);
                break;
            case EndpointSecurityType.None:
            case EndpointSecurityType.Signed:
            default:
                throw new ArgumentOutOfRangeException();
        }

        return await HandleResponse<T>(message, endpoint.ToString(), fullKey);
    }

    private async Task<T> HandleResponse<T>(HttpResponseMessage message, string requestMessage, string fullCacheKey, string responseType = "json")
      where T : class
    {
        // A success status with a responseType other than "json" or "file" falls through and ends
        // in the "Unknown response type" exception further down.
        if (message.IsSuccessStatusCode)
        {
            if (responseType == "json")
            {
                return await ProcessJsonResponse<T>(message, requestMessage, fullCacheKey);
            }

            else if (responseType == "file")
            {
                return await ProcessFileResponse<T>(message, requestMessage, fullCacheKey);
            }
        }

        // For JSON errors the body is parsed as a GalteVanError. A body that is not JSON is kept
        // whole as the error message instead.
        if (responseType == "json")
        {
            var errorReadResponse = await message.Content.ReadAsStringAsync();
            GalteVanError error;
            try
            {
                error = JsonConvert.DeserializeObject<GalteVanError>(errorReadResponse);
            }
            catch (JsonException)
            {
                error = new GalteVanError() { Message = errorReadResponse };
            }
       
            // Newtonsoft returns null for an empty body or a literal null, so this case has no
            // error details to attach.
            if (error == null)
            {
                throw new GalteVanException("Unexpected Error whilst handling the response", null);
            }

            error.RequestMessage = requestMessage;

            throw CreateGalteVanException(message.StatusCode, error);
        }

        else if (responseType == "file")
        {
            // File downloads ignore the body on failure. A 404 reads "File not found" and any
            // other status reads "Download file error", both mapped through the status code.
            if (message.StatusCode == HttpStatusCode.NotFound)
            {
                var errorObject = new GalteVanError()
                {
                    Message = "File not found",
                    RequestMessage = requestMessage
                };
                throw CreateGalteVanException(message.StatusCode, errorObject);
            }
            else
            {
                var errorObject = new GalteVanError()
                {
                    Message = "Download file error",
                    RequestMessage = requestMessage
                };
                throw CreateGalteVanException(message.StatusCode, errorObject);
            }
        }

        // Reached for an unrecognised responseType whether the status was a success or not. For
        // example, a 200 reply with "xml" becomes a generic GalteVanException through the status
        // mapping.
        var defaultErrorObject = new GalteVanError()
        {
            RequestMessage = requestMessage,
            Message = "Unknown response type: " + responseType
        };
        throw CreateGalteVanException(message.StatusCode, defaultErrorObject);
    }

    private async Task<T> ProcessJsonResponse<T>(HttpResponseMessage message, string requestMessage, string fullCacheKey) where T : class
    {
        var readResponse = await message.Content.ReadAsStringAsync();
        T messageObject;

        try
        {
            // Any deserialization failure is rewrapped with the request description, so callers
            // only see GalteVanException here.
            messageObject = JsonConvert.DeserializeObject<T>(readResponse);      
        }
        catch (Exception e)
        {
            throw new GalteVanException("Unable to deserialize message from: " + requestMessage + ". Exception: " + e.Message, new GalteVanError()
            {
                RequestMessage = requestMessage,
                Message = e.Message
            });
        }

        if (messageObject == null)
        {
            throw new Exception("Unable to deserialize to provided type");
        }

        // Successful JSON results are written whenever a cache exists, even when the endpoint had
        // UseCache off. An existing entry is removed first so the new object and lifetime replace
        // it.
        if (_cacheEnabled)
        {
            if (_apiCache.Contains(fullCacheKey))
            {
                _apiCache.Remove(fullCacheKey);
            }

            _apiCache.Add(messageObject, fullCacheKey, _cacheTime);
        }

        return messageObject;
    }

    private async Task<T> ProcessFileResponse<T>(HttpResponseMessage message, string requestMessage, string fullCacheKey) where T : class
    {           
        // GetTempFileName creates both files at once. They are removed in the finally block below.
        string sourceTempPath = Path.GetTempFileName();
        string targetTempPath = Path.GetTempFileName();

        T messageObject = null;

        try
        {
            // The body is copied to one temp file and decompressed into a second, which is read as
            // JSON. Both are deleted in finally, even when the copy or the decompression throws.
            using (var fs = new FileStream(sourceTempPath, FileMode.Create))
            {         
                await message.Content.CopyToAsync(fs);
            }

            Decompress(sourceTempPath, targetTempPath); 
            // Unlike the JSON path, parse errors here are not wrapped and reach the caller as raw
            // Json.NET exceptions. File results are never added to the cache.
            messageObject = JsonConvert.DeserializeObject<T>(File.ReadAllText(targetTempPath));
        }
        finally
        {

            if (File.Exists(sourceTempPath))
            {
                File.Delete(sourceTempPath);
            }

            if (File.Exists(targetTempPath))
            {
                File.Delete(targetTempPath);
            }
        }


        if (messageObject == null)
        {
            throw new Exception("Unable to deserialize to provided type");
        }

        return messageObject;
    }

    private static void Decompress(string compressedFile, string targetFile)
    {
        using FileStream originalFileStream = new FileStream(compressedFile, FileMode.OpenOrCreate);
        using FileStream decompressedFileStream = File.Create(targetFile);
        using GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress);
        // Reads the source as a gzip stream and writes the decompressed bytes to the target. The
        // using declarations close all three streams when the method exits, before the caller
        // reads the target.
        decompressionStream.CopyTo(decompressedFileStream);
    }

    private GalteVanException CreateGalteVanException(HttpStatusCode statusCode, GalteVanError errorObject)
    {
        // Status mapping: 504 gives the timeout exception, 400–499 the bad-request exception, and
        // anything below 400 the generic "Server API Error". All other codes of 500 and above give
        // the server exception, e.g. 404 → bad request, 302 → generic, 503 → server.
        if (statusCode == HttpStatusCode.GatewayTimeout)
        {
            return new GalteVanTimeoutException(errorObject);
        }

        var intCode = (int)statusCode;
        if (intCode is >= 400 and < 500)
        {
            return new GalteVanBadRequestException(errorObject);
        }
        if (intCode is < 500)
        {
            return new GalteVanException("Server API Error", errorObject);
        }

        return new GalteVanServerException(errorObject);
    }

    /// <summary>
    /// Only called after _cacheEnabled is checked. A stored entry that cannot be read as T is left
    /// to the cache manager's Get.
    /// </summary>
    private bool CheckAndRetrieveCachedItem<T>(string fullKey, out T item) where T : class
    {
        item = null;
        if (!_apiCache.Contains(fullKey))
        {
            return false;
        }

        item = _apiCache.Get<T>(fullKey);
        return true;
    }
}
