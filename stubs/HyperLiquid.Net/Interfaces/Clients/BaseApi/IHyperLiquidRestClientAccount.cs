// Stand-in for HyperLiquid.Net (not served here): a user's account queries, answered by POST /info.
// Written from the GalteVan callers.

using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Objects;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Interfaces.Clients.BaseApi
{
    public interface IHyperLiquidRestClientAccount
    {
        /// <summary>
        /// {"type": "clearinghouseState", "user": address}.
        /// </summary>
        Task<WebCallResult<HyperLiquidFuturesAccount>> GetAccountInfoAsync(string address, CancellationToken ct = default);

        /// <summary>
        /// {"type": "extraAgents", "user": address}: the API (agent) wallets the user approved.
        /// </summary>
        Task<WebCallResult<HyperLiquidExtraAgent[]>> GetExtraAgentsAsync(string address, CancellationToken ct = default);

        /// <summary>
        /// {"type": "maxBuilderFee", "user": userAddress, "builder": builderAddress}: the fee the user
        /// approved for the builder, in percent (the exchange answers tenths of a basis point: 100 is
        /// 0.1 %).
        /// </summary>
        Task<WebCallResult<decimal?>> GetApprovedBuilderFeeAsync(string builderAddress, string userAddress, CancellationToken ct = default);
    }
}
