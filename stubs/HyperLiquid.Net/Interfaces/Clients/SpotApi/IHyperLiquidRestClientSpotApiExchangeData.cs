// Stand-in for HyperLiquid.Net (not served here): public spot market data, answered by POST /info.
// Written from the GalteVan callers.

using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Objects;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Interfaces.Clients.SpotApi
{
    public interface IHyperLiquidRestClientSpotApiExchangeData
    {
        /// <summary>
        /// {"type": "spotMetaAndAssetCtxs"}.
        /// </summary>
        Task<WebCallResult<HyperLiquidExchangeInfoAndTickers>> GetExchangeInfoAndTickersAsync(CancellationToken ct = default);
    }
}
