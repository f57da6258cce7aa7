// Stand-in for HyperLiquid.Net (not served here): the HTTP side of the REST client. Posts JSON to
// {environment REST address}/info and /exchange, signs exchange actions (HyperLiquidSigner) and keeps
// the asset list ("meta" and "spotMeta") that turns a market name into the asset id actions need.

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Converters.SystemTextJson;
using CryptoExchange.Net.Objects;
using HyperLiquid.Net.Objects.Options;

namespace HyperLiquid.Net.Internal
{
    internal sealed class HyperLiquidRestConnection : IDisposable
    {
        private const int SpotAssetOffset = 10000;
        private static long _lastNonce;

        private readonly HttpClient _httpClient = new HttpClient();
        private readonly SemaphoreSlim _assetLock = new SemaphoreSlim(1, 1);
        private Dictionary<string, (int Asset, string Name)> _assets;

        public HyperLiquidRestConnection(HyperLiquidRestOptions options)
        {
            Options = options;
        }

        public HyperLiquidRestOptions Options { get; }

        private HyperLiquidEnvironment Environment => Options.Environment ?? HyperLiquidEnvironment.Live;

        /// <summary>
        /// POST /info. The answer's JSON, or an error for a failed status, an empty or unreadable body
        /// or a network failure. Cancellation by the caller's token is thrown.
        /// </summary>
        public async Task<(JsonNode Data, Error Error)> PostInfoAsync(JsonObject request, CancellationToken ct)
        {
            var (data, error) = await PostAsync("/info", request, ct).ConfigureAwait(false);
            return (data, error);
        }

        /// <summary>
        /// POST /exchange with the signed action. Hyperliquid answers {"status": "ok", "response": R} or
        /// {"status": "err", "response": message}; R is returned for the first.
        /// </summary>
        public async Task<(JsonNode Response, Error Error)> PostExchangeAsync(JsonObject action, string vaultAddress, DateTime? expireAfter, CancellationToken ct)
        {
            var privateKey = Options.ApiCredentials?.Secret;
            if (string.IsNullOrWhiteSpace(privateKey))
            {
                return (null, new Error("No API credentials provided: Hyperliquid exchange actions must be signed."));
            }

            var nonce = NextNonce();
            long? expiresAfter = expireAfter.HasValue ? HyperLiquidWire.ToUnixMilliseconds(expireAfter.Value) : null;
            JsonObject signature;
            try
            {
                signature = HyperLiquidSigner.SignL1Action(action, privateKey, nonce, vaultAddress, expiresAfter, Environment.IsMainnet);
            }
            catch (Exception ex)
            {
                return (null, new Error("Hyperliquid action could not be signed: " + ex.Message));
            }

            var body = new JsonObject
            {
                ["action"] = action,
                ["nonce"] = nonce,
                ["signature"] = signature,
                ["vaultAddress"] = string.IsNullOrWhiteSpace(vaultAddress) ? null : vaultAddress.Trim().ToLowerInvariant()
            };
            if (expiresAfter.HasValue)
            {
                body["expiresAfter"] = expiresAfter.Value;
            }

            var (data, error) = await PostAsync("/exchange", body, ct).ConfigureAwait(false);
            if (error != null)
            {
                return (null, error);
            }

            var status = JsonNodeReader.ReadString(data?["status"]);
            if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
            {
                var message = JsonNodeReader.ReadString(data?["response"]) ?? data?["response"]?.ToJsonString() ?? data?.ToJsonString();
                return (null, new Error(string.IsNullOrWhiteSpace(message) ? "Hyperliquid exchange request failed." : message));
            }

            return (data["response"], null);
        }

        /// <summary>
        /// The builder part of an order action when the options name a builder:
        /// {"b": address, "f": fee in tenths of a basis point}.
        /// </summary>
        public JsonObject CreateBuilder()
        {
            if (string.IsNullOrWhiteSpace(Options.BuilderAddress))
            {
                return null;
            }

            return new JsonObject
            {
                ["b"] = Options.BuilderAddress.Trim().ToLowerInvariant(),
                ["f"] = (long)decimal.Round((Options.BuilderFeePercentage ?? 0m) * 1000m, 0, MidpointRounding.AwayFromZero)
            };
        }

        /// <summary>
        /// The asset id of a market (perpetual: its universe index; spot: 10000 + its spot index) and its
        /// name as the exchange writes it, matched without regard to case. The list is loaded on first
        /// use and once more when a name is not in it.
        /// </summary>
        public async Task<(int Asset, string Name, Error Error)> ResolveAssetAsync(string symbol, CancellationToken ct)
        {
            var key = (symbol ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                return (0, null, new Error("Symbol is required."));
            }

            var assets = _assets;
            if (assets != null && assets.TryGetValue(key, out var found))
            {
                return (found.Asset, found.Name, null);
            }

            var error = await LoadAssetsAsync(assets, ct).ConfigureAwait(false);
            if (error != null)
            {
                return (0, null, error);
            }

            if (_assets != null && _assets.TryGetValue(key, out found))
            {
                return (found.Asset, found.Name, null);
            }

            // "@N" names spot market N even when the list does not hold it.
            if (key.StartsWith("@", StringComparison.Ordinal) && int.TryParse(key.Substring(1), out var spotIndex))
            {
                return (SpotAssetOffset + spotIndex, key, null);
            }

            return (0, null, new Error($"Unknown Hyperliquid symbol '{symbol}'."));
        }

        /// <summary>
        /// The market name as the exchange writes it ("kPEPE" for "KPEPE"), for info requests and
        /// streams; the given name when it is not known.
        /// </summary>
        public async Task<string> ResolveCoinAsync(string symbol, CancellationToken ct)
        {
            var (_, name, error) = await ResolveAssetAsync(symbol, ct).ConfigureAwait(false);
            return error == null && !string.IsNullOrWhiteSpace(name) ? name : symbol?.Trim();
        }

        public void Dispose()
        {
            _httpClient.Dispose();
            _assetLock.Dispose();
        }

        private async Task<Error> LoadAssetsAsync(Dictionary<string, (int Asset, string Name)> seen, CancellationToken ct)
        {
            await _assetLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Another caller reloaded the list while this one waited.
                if (!ReferenceEquals(_assets, seen))
                {
                    return null;
                }

                var (meta, metaError) = await PostInfoAsync(new JsonObject { ["type"] = "meta" }, ct).ConfigureAwait(false);
                if (metaError != null)
                {
                    return metaError;
                }

                var assets = new Dictionary<string, (int Asset, string Name)>(StringComparer.OrdinalIgnoreCase);
                foreach (var symbol in HyperLiquidMapper.MapFuturesSymbols(meta))
                {
                    if (!string.IsNullOrWhiteSpace(symbol.Name))
                    {
                        assets[symbol.Name] = (symbol.Index, symbol.Name);
                    }
                }

                // Spot markets are optional: a server without them still serves perpetuals.
                var (spotMeta, spotError) = await PostInfoAsync(new JsonObject { ["type"] = "spotMeta" }, ct).ConfigureAwait(false);
                if (spotError == null)
                {
                    foreach (var symbol in HyperLiquidMapper.MapSpotSymbols(spotMeta))
                    {
                        if (!string.IsNullOrWhiteSpace(symbol.Name) && !assets.ContainsKey(symbol.Name))
                        {
                            assets[symbol.Name] = (SpotAssetOffset + symbol.SpotIndex, symbol.Name);
                        }
                    }
                }

                _assets = assets;
                return null;
            }
            finally
            {
                _assetLock.Release();
            }
        }

        private async Task<(JsonNode Data, Error Error)> PostAsync(string path, JsonObject body, CancellationToken ct)
        {
            var uri = Environment.RestClientAddress + path;
            try
            {
                using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
                using var response = await _httpClient.PostAsync(uri, content, ct).ConfigureAwait(false);
                var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    return (null, new Error($"Hyperliquid {path} request failed: {(int)response.StatusCode} {response.ReasonPhrase}. {text}".Trim()));
                }

                if (string.IsNullOrWhiteSpace(text))
                {
                    return (null, new Error($"Hyperliquid {path} request returned an empty response."));
                }

                return (JsonNode.Parse(text), null);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return (null, new Error($"Hyperliquid {path} request timed out."));
            }
            catch (HttpRequestException ex)
            {
                return (null, new Error($"Hyperliquid {path} request failed: {ex.Message}"));
            }
            catch (JsonException ex)
            {
                return (null, new Error($"Hyperliquid {path} response could not be read: {ex.Message}"));
            }
        }

        /// <summary>
        /// Milliseconds since the epoch, made unique and increasing across all clients of the process
        /// (Hyperliquid refuses a nonce a signer already used).
        /// </summary>
        private static long NextNonce()
        {
            while (true)
            {
                var last = Interlocked.Read(ref _lastNonce);
                var next = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), last + 1);
                if (Interlocked.CompareExchange(ref _lastNonce, next, last) == last)
                {
                    return next;
                }
            }
        }
    }
}
