// Stand-in for HyperLiquid.Net (not served here): a user's account queries over POST /info, mapped
// onto the models (see IHyperLiquidRestClientAccount for the request bodies).

using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Converters.SystemTextJson;
using CryptoExchange.Net.Objects;
using HyperLiquid.Net.Interfaces.Clients.BaseApi;
using HyperLiquid.Net.Internal;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Clients
{
    internal sealed class HyperLiquidRestClientAccount : IHyperLiquidRestClientAccount
    {
        private readonly HyperLiquidRestConnection _connection;

        public HyperLiquidRestClientAccount(HyperLiquidRestConnection connection)
        {
            _connection = connection;
        }

        public async Task<WebCallResult<HyperLiquidFuturesAccount>> GetAccountInfoAsync(string address, CancellationToken ct = default)
        {
            var (data, error) = await _connection.PostInfoAsync(UserRequest("clearinghouseState", address), ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidFuturesAccount>(null, error);
            }

            if (data is not JsonObject)
            {
                return new WebCallResult<HyperLiquidFuturesAccount>(null, new Error("Hyperliquid clearinghouseState answer was not an object."));
            }

            return new WebCallResult<HyperLiquidFuturesAccount>(HyperLiquidMapper.MapAccount(data), null);
        }

        public async Task<WebCallResult<HyperLiquidExtraAgent[]>> GetExtraAgentsAsync(string address, CancellationToken ct = default)
        {
            var (data, error) = await _connection.PostInfoAsync(UserRequest("extraAgents", address), ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<HyperLiquidExtraAgent[]>(null, error);
            }

            // A user without agents may be answered with null.
            var agents = (data as JsonArray)?
                .Select(HyperLiquidMapper.MapExtraAgent)
                .Where(x => x != null)
                .ToArray() ?? new HyperLiquidExtraAgent[0];
            return new WebCallResult<HyperLiquidExtraAgent[]>(agents, null);
        }

        public async Task<WebCallResult<decimal?>> GetApprovedBuilderFeeAsync(string builderAddress, string userAddress, CancellationToken ct = default)
        {
            var request = UserRequest("maxBuilderFee", userAddress);
            request["builder"] = builderAddress?.Trim().ToLowerInvariant();

            var (data, error) = await _connection.PostInfoAsync(request, ct).ConfigureAwait(false);
            if (error != null)
            {
                return new WebCallResult<decimal?>(null, error);
            }

            var tenthsOfBasisPoint = JsonNodeReader.ReadDecimal(data);
            return new WebCallResult<decimal?>(tenthsOfBasisPoint.HasValue ? tenthsOfBasisPoint.Value / 1000m : null, null);
        }

        internal static JsonObject UserRequest(string type, string address)
        {
            return new JsonObject
            {
                ["type"] = type,
                ["user"] = address?.Trim().ToLowerInvariant()
            };
        }
    }
}
