// Stand-in for HyperLiquid.Net (not served here): public perpetuals market data, answered by
// POST /info. Written from the GalteVan callers.

using System;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Objects;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Interfaces.Clients.FuturesApi
{
    public interface IHyperLiquidRestClientFuturesApiExchangeData
    {
        /// <summary>
        /// {"type": "metaAndAssetCtxs"}.
        /// </summary>
        Task<WebCallResult<HyperLiquidFuturesExchangeInfoAndTickers>> GetExchangeInfoAndTickersAsync(CancellationToken ct = default);

        /// <summary>
        /// {"type": "candleSnapshot", "req": {"coin", "interval", "startTime", "endTime"}}, times in
        /// Unix milliseconds (an unspecified kind is taken as UTC).
        /// </summary>
        Task<WebCallResult<HyperLiquidKline[]>> GetKlinesAsync(string symbol, KlineInterval interval, DateTime startTime, DateTime endTime, CancellationToken ct = default);

        /// <summary>
        /// {"type": "l2Book", "coin": symbol}.
        /// </summary>
        Task<WebCallResult<HyperLiquidOrderBook>> GetOrderBookAsync(string symbol, CancellationToken cancellationToken = default);
    }
}
