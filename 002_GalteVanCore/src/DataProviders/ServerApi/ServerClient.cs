/*
 * Talks to the platform server over JSON: each call builds a request model, serializes it with
 * Json.NET into UTF-8 StringContent and hands it, with an endpoint from ServerEndpoints, to the
 * API processor, which sends through the shared RequestClient. That RequestClient's Authorization
 * header is the shared state: the constructor sets it to the API key, the parameterless GetToken
 * swaps it for the server-issued token, and every data call runs that GetToken first so its
 * request carries a freshly fetched token. The POST methods report true or false, leaving the
 * server's Reason or an exception text in Message on failure.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Common.Caching;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.DataProviders.ServerApi.Models.Request;
using GalteVan.Core.DataProviders.ServerApi.Models.Response;
using GalteVan.Core.DataProviders.ServerApi.Models;
using GalteVan.Core.DataProviders.Utility;
using GalteVan.Core.Market;
using GalteVan.Model.Model.ServerApi;
using Newtonsoft.Json;

namespace GalteVan.Core.DataProviders.ServerApi
{
    /// <summary>
    /// Represents the API client for the platform server
    /// </summary>
    public class ServerClient : IServerApiClient
    {
        /// <summary>
        /// These credentials belong to this ServerClient instance and are set by its constructor.
        /// </summary>
        private string _apiKey = String.Empty;
        /// <summary>
        /// Credentials the parameterless GetToken posts before every data call; the constructor
        /// checks them only with AgainstNull, not for emptiness as it does the API key.
        /// </summary>
        private string _password;
        private string _userName;

        /// <summary>
        /// Either the caller's processor or a ServerAPIProcessor built in the constructor; in both
        /// cases it sends through _requestClient.
        /// </summary>
        private readonly IAPIProcessor _apiProcessor;
        /// <summary>
        /// Created and owned by this instance and handed to _apiProcessor, so the Authorization
        /// header set on it decides how every request is authorized.
        /// </summary>
        private readonly RequestClient _requestClient;

        /// <summary>
        /// Backing field for TimestampOffset; the constructor passes configuration.TimestampOffset
        /// to the request client but does not write this field, so the getter returns zero until
        /// the setter is used.
        /// </summary>
        private TimeSpan _timestampOffset;

        /// <summary>
        /// Sets required configuration
        /// </summary>
        /// <param name="configuration">Configuration with required settings like localisation or secret key</param>
        /// <param name="apiProcessor">Optional and if not provided, base processor with default cache manager will be used</param>
        /// <param name="isTestMode">Determines if the connection is test connection</param>
        public ServerClient(ClientConfiguration configuration, IAPIProcessor? apiProcessor = null, bool isTestMode = false)
            {
                // The API key gets the stricter AgainstNullOrEmpty check, while password and user
                // name get only AgainstNull.
                Guard.AgainstNull(configuration, "Configuration");
                Guard.AgainstNullOrEmpty(configuration.ApiKey, "Api key");
                Guard.AgainstNull(configuration.Password, "Api Password");
                Guard.AgainstNull(configuration.UserName, "Api Username");

                _requestClient = new RequestClient();

                // Credentials are kept in fields so each later GetToken call can log in again
                // without the configuration object.
                _apiKey = configuration.ApiKey;
                _userName = configuration.UserName;
                _password = configuration.Password;

                // Used only when the default ServerAPIProcessor is built below; a caller-supplied
                // processor never receives it.
                var secretKey = configuration.SecretKey;

                _requestClient.SetTimestampOffset(configuration.TimestampOffset);
                _requestClient.SetRateLimiting(configuration.EnableRateLimiting);

            // The first Authorization header carries the API key as bearer value; it stays until a
            // successful GetToken replaces it with the issued token.
            _requestClient.SetAPIKey("Authorization", "Bearer " + _apiKey);

                ServerName = configuration.ServerName;
                IsTestMode = isTestMode;


                // With no processor supplied, a default one with a new cache manager is built and
                // given the configured cache time; a supplied processor is used as is, so
                // configuration.CacheTime and SecretKey do not reach it.
                if (apiProcessor == null)
                {
                    var cacheManager = new APICacheManager();
                    _apiProcessor = new ServerAPIProcessor(_apiKey, secretKey, cacheManager);

                    _apiProcessor.SetCacheTime(configuration.CacheTime);
                }
                else
                    _apiProcessor = apiProcessor;

                // Assigned after both branches so a supplied processor also sends through this
                // instance's RequestClient and picks up the Authorization header this class keeps
                // changing.
                _apiProcessor.RequestClient = _requestClient;
            }

            public bool IsTestMode { get; set; }

            /// <summary>
            /// Written only by the parameterless GetToken on success; setting it from outside does
            /// not change the Authorization header.
            /// </summary>
            public string Token { get; set; }
        

        /// <summary>
        /// Setting offset that informs client how long the time offset between local and real time is.
        /// For example if request is made at 15:00:05 and the exchange time was 15:00:00 then the offset should be set
        /// to TimeSpan.FromSeconds(-5)
        /// </summary>
        public TimeSpan TimestampOffset
        {
            get => _timestampOffset;
            set
            {
                _timestampOffset = value;
                // Forwarded on every set, so requests made after the change use the new offset.
                _requestClient.SetTimestampOffset(_timestampOffset);
            }
        }


        /// <summary>
        /// Last failure text: the server's Reason on a non-OK status or, in the methods with
        /// try/catch, a message built from the exception; it is not cleared on success, so an
        /// earlier text can remain after a later true result.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The server connected to
        /// </summary>
        public string ServerName { get; set; }

        /// <summary>
        /// Creates test connection to the server to check for availability.
        /// </summary>
        /// <param name="request">Ping data</param>
        public Task<IResponse> TestConnection(IRequest request)
        {
            return null;
        }
        /// <summary>
        /// Login to the server
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password</param>
        /// <returns></returns>
        public async Task<bool> GetToken(string userName, string password)
        {
            // Posts the given credentials instead of the stored ones; unlike the parameterless
            // overload it neither stores the returned token nor installs it as the header, so it
            // only reports whether the login was accepted.
            var content = new StringContent(JsonConvert.SerializeObject(new GetTokenRequest()
            {
                Login = userName,
                Password = password
            }), Encoding.UTF8, "application/json");

            //Set Header
            _requestClient.SetAPIKey("Authorization", "Bearer " + _apiKey);

            var response =
                await _apiProcessor.ProcessPostRequest<TokenResponse>(ServerEndpoints.Authorization.Token(),
                    5000, content);

            // Status is compared case-sensitively with "OK"; any other value, including null,
            // counts as failure.
            if (response.Status == "OK")
            {
                return true;
            }
            else
            {
                Message = response.Reason;
                return false;
            }
        }
        /// <summary>
        /// Get strategies from the server. Symbol and TimeFrame parameters are optional
        /// </summary>
        /// <param name="symbol">Symbol parameter</param>
        /// <param name="timeFrame">Time frame parameter</param>
        /// <returns></returns>
        public async Task<IEnumerable<Strategy>> GetStrategies(string symbol = "", string timeFrame = "")
        {
            // Fetches a fresh token before the call; its bool result is ignored, so the GET is
            // still sent when the login fails, then carrying the API-key header GetToken set
            // before posting.
            await GetToken();

            // Defaults are empty strings and Strategies adds a query only for a non-empty Symbol:
            // ("", "H1") requests the unfiltered list, while ("EURUSD", "") sends
            // symbol=EURUSD&timeFrame= with an empty time frame.
            GetStrategiesRequest request = new()
            {
                Symbol = symbol,
                TimeFrame = timeFrame
            };

            var response =
                 await _apiProcessor.ProcessGetRequest<StrategiesResponse>(ServerEndpoints.Data.Strategies(request), 5000,
                     "json");
            
            return response.Strategies;
        }

        /// <summary>
        /// Get strategy text data by StrategyId and PeriodNumber. Token will be update automatically
        /// </summary>
        /// <param name="strategyId">Strategy id parameter</param>
        /// <param name="periodNumber">Period id parameter</param>
        /// <returns></returns>
        public async Task<StrategyInfo> GetStrategyInfo(int strategyId, int periodNumber)
            {
                await GetToken();

                // The query string is added only for a positive StrategyId, e.g. (12, 3) gives
                // strategyInfo?strategyId=12&periodNumber=3, while an id of 0 requests the bare
                // endpoint.
                GetStrategyInfoRequest request = new()
                {
                    StrategyId = strategyId,
                    PeriodNumber = periodNumber
                };

                return await _apiProcessor.ProcessGetRequest<StrategyInfo>(ServerEndpoints.Data.StrategyInfo(request), 5000,
                    "json");
            }

        /// <summary>
        /// Get token with _userName and _password values. 
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetToken()
        {
            // Uses the credentials stored by this instance's constructor.
            var content = new StringContent(JsonConvert.SerializeObject(new GetTokenRequest()
            {
                Login = _userName,
                Password = _password
            }), Encoding.UTF8, "application/json");

            //Set Header
            _requestClient.SetAPIKey("Authorization", "Bearer " + _apiKey);

            // The header was reset to the API key just above because the token endpoint is
            // ApiKey-secured and the header may still hold a token from an earlier call.
            var response =
                await _apiProcessor.ProcessPostRequest<TokenResponse>(ServerEndpoints.Authorization.Token(),
                    5000, content);

            if (response.Status == "OK")
            {
                // Stored publicly and then installed as the bearer header, so every request after
                // this one, until the next GetToken, is sent with this token.
                Token = response.Token;

                _requestClient.SetAPIKey("Authorization", "Bearer " + Token);

                return true;
            }
            else
            {
                // On failure Token keeps its old value, but the header now carries the API key
                // rather than that token.
                Message = response.Reason;
                return false;
            }
        }

        /// <summary>
        /// Sends one optimizer test with all its periods in a single POST; exceptions from
        /// serialization, GetToken or the processor propagate to the caller here, unlike in
        /// AddTrade and the methods after it.
        /// </summary>
        public async Task<bool> PostTest(string test, string strategy, List<OptimizerPeriod> optimizerPeriods)
        {
            await GetToken();

            var content = new StringContent(JsonConvert.SerializeObject(new PostTestRequest()
            {
                Test = test,
                Strategy = strategy,
                Periods = optimizerPeriods
            }), Encoding.UTF8, "application/json");

            var response =
                await _apiProcessor.ProcessPostRequest<PostResponse>(ServerEndpoints.Data.OptimizerTest(),
                    5000, content);

            if (response.Status == "OK")
            {
                return true;
            }
            else
            {
                Message = response.Reason;
                return false;
            }
        }

        /// <summary>
        /// Posts a single period tied to strategyId, with the same token refresh and status
        /// handling as PostTest and likewise no try/catch.
        /// </summary>
        public async Task<bool> PostPeriod(int strategyId, string periodInfo, OptimizerPeriod optimizerPeriod)
        {
            await GetToken();

            var content = new StringContent(JsonConvert.SerializeObject(new PostPeriodRequest()
            { 
                StrategyId = strategyId,
                PeriodInfo = periodInfo,
                Period = optimizerPeriod
            }), Encoding.UTF8, "application/json");

            var response =
                await _apiProcessor.ProcessPostRequest<PostResponse>(ServerEndpoints.Data.OptimizerPeriod(),
                    5000, content);

            if (response.Status == "OK")
            {
                return true;
            }
            else
            {
                Message = response.Reason;
                return false;
            }
        }

        /// <summary>
        /// Any exception, including one from GetToken, becomes a false result with its message in
        /// Message, so callers check the bool instead of catching.
        /// </summary>
        public async Task<bool> AddTrade(string testGuid, string accountType, Trade trade, int periodNumber)
        {
            try
            {
                await GetToken();

                var content = new StringContent(JsonConvert.SerializeObject(new AddTradeRequest()
                {
                    TestGuid = testGuid,
                    AccountType = accountType,
                    Trade = trade,
                    PeriodNumber = periodNumber
                }), Encoding.UTF8, "application/json");

                var response =
                    await _apiProcessor.ProcessPostRequest<PostResponse>(ServerEndpoints.Data.AddTrade(),
                        5000, content);

                if (response.Status == "OK")
                {
                    return true;
                }

                Message = response.Reason;
                return false;
            }
            catch (Exception exception)
            {
                Message = $"Can`t add strategy trade on the server. {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Sends the same AddTradeRequest body as AddTrade but to the changeTrade endpoint.
        /// </summary>
        public async Task<bool> ChangeTrade(string testGuid, string accountType, Trade trade, int periodNumber)
        {
            try
            {
                await GetToken();

                var content = new StringContent(JsonConvert.SerializeObject(new AddTradeRequest()
                {
                    TestGuid = testGuid,
                    AccountType = accountType,
                    Trade = trade,
                    PeriodNumber = periodNumber
                }), Encoding.UTF8, "application/json");

                var response =
                    await _apiProcessor.ProcessPostRequest<PostResponse>(ServerEndpoints.Data.ChangeTrade(),
                        5000, content);

                if (response.Status == "OK")
                {
                    return true;
                }

                Message = response.Reason;
                return false;
            }
            catch (Exception exception)
            {
                Message = $"Can`t change strategy trade on the server. {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Only TestGuid is set, so Warning is serialized as a null member; the null-dropping
        /// settings in ServerEndpoints are not used for request bodies.
        /// </summary>
        public async Task<bool> StartStrategy(string testGuid)
        {
            try
            {
                await GetToken();

                var content = new StringContent(JsonConvert.SerializeObject(new StartStopStrategyRequest()
                {
                    TestGuid = testGuid
                }), Encoding.UTF8, "application/json");

                var response =
                    await _apiProcessor.ProcessPostRequest<PostResponse>(ServerEndpoints.Data.StartStrategy(),
                        5000, content);

                if (response.Status == "OK")
                {
                    return true;
                }

                Message = response.Reason;
                return false;
            }
            catch (Exception exception)
            {
                Message = $"Can`t start strategy on the server. {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Posts the test guid and a warning text to the heartbeat endpoint, reusing the
        /// StartStopStrategyRequest shape.
        /// </summary>
        public async Task<bool> SendStrategy(string testGuid, string warning)
        {
            try
            {
                await GetToken();

                var content = new StringContent(JsonConvert.SerializeObject(new StartStopStrategyRequest()
                {
                    TestGuid = testGuid,
                    Warning = warning
                }), Encoding.UTF8, "application/json");

                var response =
                    await _apiProcessor.ProcessPostRequest<PostResponse>(ServerEndpoints.Data.SendHeartbeatStrategy(),
                        5000, content);

                if (response.Status == "OK")
                {
                    return true;
                }

                Message = response.Reason;
                return false;
            }
            catch (Exception exception)
            {
                Message = $"Can`t send hearbeat strategy on the server. {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Mirrors StartStrategy but posts to the stopStrategy endpoint.
        /// </summary>
        public async Task<bool> StopStrategy(string testGuid)
        {
            try
            {
                await GetToken();

                var content = new StringContent(JsonConvert.SerializeObject(new StartStopStrategyRequest()
                {
                    TestGuid = testGuid
                }), Encoding.UTF8, "application/json");

                var response =
                    await _apiProcessor.ProcessPostRequest<PostResponse>(ServerEndpoints.Data.StopStrategy(),
                        5000, content);

                if (response.Status == "OK")
                {
                    return true;
                }

                Message = response.Reason;
                return false;
            }
            catch (Exception exception)
            {
                Message = $"Can`t send strategy on the server. {exception.Message}";
                return false;
            }
        }

        /// <summary>
        /// Has no body, so calling it leaves Token and the Authorization header unchanged.
        /// </summary>
        public void Disconnect()
        {
        }
    }
}
