/*
 * Sends HTTP requests for DxFeed endpoints through the RequestClient property, which must be set
 * first, picks the plain or signed call by the endpoint's security type, and turns replies into
 * typed objects. A cache key is built from the result type name and the absolute URI; with a cache
 * manager and an endpoint that allows caching, a cached object is returned without any request.
 * HandleResponse then either deserializes JSON and caches it, or saves a gzip file, unpacks it and
 * reads it as CSV into instruments or candles. Failures become exception types chosen by HTTP
 * status.
 */
using GalteVan.Core.DataProviders.Common.Caching;
using GalteVan.Core.DataProviders.Common.Response;
using GalteVan.Core.DataProviders.DataReaders.Csv;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.DxFeed.MapHeaders;
using GalteVan.Core.DataProviders.DxFeed.Models;
using GalteVan.Core.DataProviders.DxFeed.Models.Response;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace GalteVan.Core.DataProviders.DxFeed
{
    public class DxFeedAPIProcessor : Common.IAPIProcessor
    {
        private readonly IAPICacheManager _apiCache;
        private readonly string _apiKey;
        private readonly bool _cacheEnabled;
        private readonly string _secretKey;
        /// <summary>
        /// Stays TimeSpan.Zero until SetCacheTime is called; it is passed as is to every cache Add.
        /// </summary>
        private TimeSpan _cacheTime;
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Caching is switched on only when a cache manager is given; the API key and secret key
        /// are used only by signed requests.
        /// </summary>
        public DxFeedAPIProcessor(string apiKey, string secretKey, IAPICacheManager apiCache)
        {
            _apiKey = apiKey;
            _secretKey = secretKey;
            if (apiCache != null)
            {
                _apiCache = apiCache;
                _cacheEnabled = true;
            }
        }

        public void SetCacheTime(TimeSpan time)
        {
            _cacheTime = time;
        }

        /// <summary>
        /// receiveWindow reaches only the signed call, and responseType selects JSON or file
        /// handling in HandleResponse.
        /// </summary>
        public async Task<T> ProcessGetRequest<T>(Common.EndpointData endpoint, int receiveWindow = 5000, string responseType = "json") where T : class
        {
            // For example, an InstrumentsResponse request is keyed as "InstrumentsResponse-"
            // followed by the full URI including its query, so the same URI read as two types
            // gives two cache entries.
            var fullKey = typeof(T).Name + "-" + endpoint.Uri.AbsoluteUri;
            if (_cacheEnabled && endpoint.UseCache)
            {
                if (CheckAndRetrieveCachedItem<T>(fullKey, out T item))
                    return item;
            }
            HttpResponseMessage message;
            try
            {
                // None, ApiKey and Token all use the same unsigned GET; only Signed passes the
                // keys, the query string and the receive window.
                switch (endpoint.SecurityType)
                {
                    case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.None:
                    case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.ApiKey:
                    case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.Token:
                        message = await RequestClient.GetRequest(endpoint.Uri);
                        break;
                    case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.Signed:
                        message = await RequestClient.SignedGetRequest(endpoint.Uri, _apiKey, _secretKey, endpoint.Uri.Query, receiveWindow);
                        break;
                    default:
                        // This exception is caught by the general handler just below, so an
                        // unknown security type reaches the caller as a bad-request exception.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Common.GalteVanException hyperionEx)
            {
                // A GalteVanException raised while sending is rethrown as a plain Exception
                // carrying its error message, with the original kept as the inner exception.
                throw new Exception(hyperionEx.ErrorDetails.Message, hyperionEx);
            }
            catch (Exception ex)
            {
                var errorObj = new Common.GalteVanError
                {
                    RequestMessage = endpoint.ToString(),
                    Message = ex.Message
                };
                // Any other sending failure is reported with status 400, which the mapping turns
                // into a GalteVanBadRequestException holding the endpoint text and the original
                // message.
                throw CreateGalteVanException(HttpStatusCode.BadRequest, errorObj);
            }
            try
            {
                return await HandleResponse<T>(message, endpoint.ToString(), fullKey, responseType);
            }
            catch (Common.GalteVanException e)
            {
                // The status-mapped exceptions from HandleResponse are GalteVanExceptions, so they
                // are caught here and rethrown as a plain Exception; the fallback to the
                // exception's own message covers a missing ErrorDetails.
                throw new Exception(e.ErrorDetails?.Message ?? e.Message, e);
            }
            catch (Exception ex)
            {
                var errorObj = new Common.GalteVanError
                {
                    RequestMessage = endpoint.ToString(),
                    Message = ex.Message
                };
                // Other failures, such as a file that cannot be unpacked or read, are reported as
                // a bad-request exception with status 400.
                throw CreateGalteVanException(HttpStatusCode.BadRequest, errorObj);
            }
        }

        /// <summary>
        /// Unlike the GET path, nothing here catches exceptions, so failures from the request
        /// client or HandleResponse reach the caller as thrown; only ApiKey and Signed endpoints
        /// are accepted.
        /// </summary>
        public async Task<T> ProcessDeleteRequest<T>(Common.EndpointData endpoint, int receiveWindow = 5000) where T : class
        {
            var fullKey = typeof(T).Name + "-" + endpoint.Uri.AbsoluteUri;
            if (_cacheEnabled && endpoint.UseCache)
            {
                if (CheckAndRetrieveCachedItem<T>(fullKey, out T item))
                    return item;
            }
            HttpResponseMessage message;
            switch (endpoint.SecurityType)
            {
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.ApiKey:
                    message = await RequestClient.DeleteRequest(endpoint.Uri);
                    break;
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.Signed:
                    message = await RequestClient.SignedDeleteRequest(endpoint.Uri, _apiKey, _secretKey, endpoint.Uri.Query, receiveWindow);
                    break;
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.None:
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // The reply is always handled as JSON, since no response type is passed.
            return await HandleResponse<T>(message, endpoint.ToString(), fullKey);
        }

        /// <summary>
        /// The content argument is sent only on the ApiKey path; the signed call is made without
        /// it. Only ApiKey and Signed endpoints are accepted, and exceptions are not wrapped.
        /// </summary>
        public async Task<T> ProcessPostRequest<T>(Common.EndpointData endpoint, int receiveWindow = 5000, HttpContent content = null) where T : class
        {
            var fullKey = typeof(T).Name + "-" + endpoint.Uri.AbsoluteUri;
            if (_cacheEnabled && endpoint.UseCache)
            {
                if (CheckAndRetrieveCachedItem<T>(fullKey, out T item))
                    return item;
            }
            HttpResponseMessage message;
            switch (endpoint.SecurityType)
            {
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.ApiKey:
                    message = await RequestClient.PostRequest(endpoint.Uri, content);
                    break;
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.None:
                    throw new ArgumentOutOfRangeException();
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.Signed:
                    message = await RequestClient.SignedPostRequest(endpoint.Uri, _apiKey, _secretKey, endpoint.Uri.Query, receiveWindow);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return await HandleResponse<T>(message, endpoint.ToString(), fullKey);
        }

        /// <summary>
        /// Only ApiKey endpoints are accepted; every other security type throws
        /// ArgumentOutOfRangeException before any request is made.
        /// </summary>
        public async Task<T> ProcessPutRequest<T>(Common.EndpointData endpoint, int receiveWindow = 5000) where T : class
        {
            var fullKey = typeof(T).Name + "-" + endpoint.Uri.AbsoluteUri;
            if (_cacheEnabled && endpoint.UseCache)
            {
                if (CheckAndRetrieveCachedItem<T>(fullKey, out T item))
                    return item;
            }
            HttpResponseMessage message;
            switch (endpoint.SecurityType)
            {
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.ApiKey:
                    message = await RequestClient.PutRequest(endpoint.Uri);
                    break;
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.None:
                case GalteVan.Core.DataProviders.Enums.EndpointSecurityType.Signed:
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return await HandleResponse<T>(message, endpoint.ToString(), fullKey);
        }

        public Common.RequestClient RequestClient { get; set; }

        /// <summary>
        /// A successful reply with a response type other than json or file falls through to the
        /// error switch; for example status 200 with type "csv" ends in the default case, and the
        /// mapping turns 200 into a generic GalteVanException with the message Server API Error.
        /// </summary>
        private async Task<T> HandleResponse<T>(HttpResponseMessage message, string requestMessage, string fullCacheKey, string responseType = "json") where T : class
        {
            if (message.IsSuccessStatusCode)
            {
                if (responseType == "json")
                {
                    T item = await ProcessJsonResponse<T>(message, requestMessage, fullCacheKey);
                    return item;
                }
                else if (responseType == "file")
                {
                    T item = await ProcessFileResponse<T>(message, requestMessage, fullCacheKey);
                    return item;
                }
            }

            switch (responseType)
            {
                case "json":
                    // The error body is parsed as a GalteVanError; a body that parses to null
                    // raises a plain GalteVanException without status mapping, and a body that is
                    // not valid JSON throws from the parser itself.
                    var errorObj = JsonConvert.DeserializeObject<Common.GalteVanError>(await message.Content.ReadAsStringAsync());
                    if (errorObj == null)
                        throw new Common.GalteVanException("Unexpected Error whilst handling the response", null);
                    errorObj.RequestMessage = requestMessage;
                    throw CreateGalteVanException(message.StatusCode, errorObj);
                case "file":
                    // File downloads get fixed messages for 404 and 401 and a general one
                    // otherwise; all still pass through the status mapping, so each becomes a
                    // bad-request exception when its status is in the 400s.
                    if (message.StatusCode == HttpStatusCode.NotFound)
                    {
                        errorObj = new Common.GalteVanError
                        {
                            Message = "File not found",
                            RequestMessage = requestMessage
                        };
                        throw CreateGalteVanException(message.StatusCode, errorObj);
                    }
                    if (message.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        errorObj = new Common.GalteVanError
                        {
                            Message = "Unauthorized",
                            RequestMessage = requestMessage
                        };
                        throw CreateGalteVanException(message.StatusCode, errorObj);
                    }
                    errorObj = new Common.GalteVanError
                    {
                        Message = "Download file error",
                        RequestMessage = requestMessage
                    };
                    throw CreateGalteVanException(message.StatusCode, errorObj);
                default:
                    errorObj = new Common.GalteVanError
                    {
                        RequestMessage = requestMessage,
                        Message = "Unknown response type: " + responseType
                    };
                    throw CreateGalteVanException(message.StatusCode, errorObj);
            }
        }

        private async Task<T> ProcessJsonResponse<T>(HttpResponseMessage message, string requestMessage, string fullCacheKey) where T : class
        {
            var responseText = await message.Content.ReadAsStringAsync();

            T messageObject;
            try
            {
                messageObject = JsonConvert.DeserializeObject<T>(responseText);
            }
            catch (Exception e)
            {
                throw new Common.GalteVanException($"Unable to deserialize message from: {requestMessage}. Exception: {e.Message}", new Common.GalteVanError { RequestMessage = requestMessage, Message = e.Message });
            }
            // A body that deserializes to null, such as the JSON literal null, is rejected before
            // anything is cached.
            if (messageObject == null)
            {
                throw new Exception("Unable to deserialize to provided type");
            }
            // The cache is written whenever caching is on, even for endpoints whose UseCache is
            // false, so a later request to a caching endpoint with the same key can read it. An
            // existing entry is removed first so the fresh object takes its place.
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
            // Both temporary files are created here and deleted in the finally block, whether
            // reading succeeds or fails.
            string sourceTempPath = Path.GetTempFileName();
            string targetTempPath = Path.GetTempFileName();
            T messageObject = null;
            try
            {
                using (FileStream fs = new FileStream(sourceTempPath, FileMode.Create))
                    await message.Content.CopyToAsync(fs);

                // The downloaded body must be gzip data; anything else makes GZipStream throw, and
                // the catch below wraps that error.
                Decompress(sourceTempPath, targetTempPath);

                // Only InstrumentsResponse and HistoricalDataResponse are built; any other T
                // leaves messageObject null, which is rejected after the temp files are removed.
                Type type = typeof(T);
                if (type == typeof(InstrumentsResponse))
                {
                    var response = new InstrumentsResponse()
                    {
                        Instruments = new List<DxFeedInstrument>(),
                    };
                    response.Instruments.AddRange(InstrumentsDataReader.Read(targetTempPath));
                    messageObject = response as T;
                }

                if (type == typeof(HistoricalDataResponse))
                {
                    var response = new HistoricalDataResponse()
                    {
                        Candles = new List<IHistoricalCandle>(),
                    };

                    var candles = CsvDataReader<DataReaders.Csv.Map.DxFeed.Classes.Candle, CandleMapHeader>.Read(targetTempPath);
                    // A result of exactly one candle whose volume, open, high, low and close are
                    // all null is treated as no data, so the response carries zero candles rather
                    // than one blank one.
                    if (candles.Length == 1)
                    {
                        if (candles[0].Volume == null && candles[0].Open == null && 
                            candles[0].High == null && candles[0].Low == null && 
                            candles[0].Close == null)
                        {
                            candles = new DataReaders.Csv.Map.DxFeed.Classes.Candle[0];
                        }
                    }

                    foreach (var candle in candles)
                    {
                        // ToUniversalTime treats an EventTime of Local or Unspecified kind as
                        // local time and leaves a Utc one unchanged, so Time depends on the
                        // machine's time zone unless the reader marks times as UTC.
                        candle.Time = candle.EventTime.ToUniversalTime();
                    }
                    response.Candles.AddRange(candles);
                    messageObject = response as T;
                }
            }
            catch (Exception exc)
            {
                // Every failure in saving, unpacking or reading is wrapped in a plain Exception,
                // which ProcessGetRequest then reports as a bad-request exception.
                throw new Exception($"Unable process file response: {exc.Message}", exc);
            }
            finally
            {
                if (File.Exists(sourceTempPath))
                    File.Delete(sourceTempPath);
                if (File.Exists(targetTempPath))
                    File.Delete(targetTempPath);
            }
            

            if (messageObject == null)
            {
                throw new Exception("Unable to deserialize to provided type");
            }
            return messageObject;
        }

        private static void Decompress(string compressedFile, string targetFile)
        {
            // The source already exists as a temp file, and File.Create truncates the target, so
            // the unpacked data replaces the empty file made earlier.
            using (FileStream sourceStream = new FileStream(compressedFile, FileMode.OpenOrCreate))
            {
                using (FileStream targetStream = File.Create(targetFile))
                {
                    using (GZipStream decompressionStream = new GZipStream(sourceStream, CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(targetStream);
                    }
                }
            }
        }

        /// <summary>
        /// Checked in order: 504 gives a timeout exception, 400 to 499 inclusive a bad-request
        /// exception, other codes below 500 a generic one, and the rest a server exception; so 500
        /// and 502 map to server.
        /// </summary>
        private Common.GalteVanException CreateGalteVanException(HttpStatusCode statusCode, Common.GalteVanError errorObject)
        {
            if (statusCode == HttpStatusCode.GatewayTimeout)
                return new Common.GalteVanTimeoutException(errorObject);
            if ((int)statusCode >= 400 && (int)statusCode < 500)
                return new Common.GalteVanBadRequestException(errorObject);
            if ((int)statusCode < 500)
            {
                return new Common.GalteVanException("Server API Error", errorObject);
            }
            return new Common.GalteVanServerException(errorObject);
        }

        /// <summary>
        /// Returns false with a null item when the key is absent; otherwise the item is whatever
        /// the cache's Get returns for that key and type.
        /// </summary>
        private bool CheckAndRetrieveCachedItem<T>(string fullKey, out T item) where T : class
        {
            item = null;
            var hasCachedItem = _apiCache.Contains(fullKey);
            if (!hasCachedItem)
                return false;
            item = _apiCache.Get<T>(fullKey);
            return hasCachedItem;
        }
    }
}
