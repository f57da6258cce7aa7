/*
 * Declares the private KuCoin gateway transport: reads for connection, capabilities, accounts,
 * positions, position mode, open orders, single orders and fills, plus order mutations. Every
 * mutating call takes a commandId first and returns a KucoinGatewayMutationResult, and
 * GetCommandAsync fetches a result by that same commandId, which lets a caller query a command
 * again by its id. All calls accept an optional CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin
{
    public interface IKucoinPrivateTransport
    {
        Task<KucoinGatewayConnection> GetConnectionAsync(CancellationToken cancellationToken = default);

        Task<KucoinGatewayCapabilities> GetCapabilitiesAsync(
            CancellationToken cancellationToken = default);

        Task<IReadOnlyList<KucoinGatewayAccount>> GetAccountsAsync(
            KucoinMarketType marketType,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Positions and position mode take no market type, unlike the account, open-order and fill
        /// reads.
        /// </summary>
        Task<IReadOnlyList<KucoinGatewayPosition>> GetPositionsAsync(
            CancellationToken cancellationToken = default);

        Task<KucoinGatewayFuturesPositionMode> GetFuturesPositionModeAsync(
            CancellationToken cancellationToken = default);

        Task<IReadOnlyList<KucoinGatewayOpenOrder>> GetOpenOrdersAsync(
            KucoinMarketType marketType,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Looking up one order needs the market, its id, its symbol and whether it is a stop
        /// order.
        /// </summary>
        Task<KucoinGatewayOpenOrder> GetOrderAsync(
            KucoinMarketType marketType,
            string orderId,
            string symbol,
            bool isStop,
            CancellationToken cancellationToken = default);

        Task<IReadOnlyList<KucoinGatewayFill>> GetFillsAsync(
            KucoinMarketType marketType,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Futures and spot submissions are separate calls with their own request types.
        /// </summary>
        Task<KucoinGatewayMutationResult> SubmitFuturesOrderAsync(
            string commandId,
            KucoinGatewayFuturesOrderRequest request,
            CancellationToken cancellationToken = default);

        Task<KucoinGatewayMutationResult> SubmitSpotOrderAsync(
            string commandId,
            KucoinGatewaySpotOrderRequest request,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Only spot orders have a replace call here; the existing orderId is passed alongside the
        /// commandId.
        /// </summary>
        Task<KucoinGatewayMutationResult> ReplaceSpotOrderAsync(
            string commandId,
            string orderId,
            KucoinGatewaySpotReplaceRequest request,
            CancellationToken cancellationToken = default);

        Task<KucoinGatewayMutationResult> CancelOrderAsync(
            string commandId,
            KucoinGatewayCancelOrderRequest request,
            CancellationToken cancellationToken = default);

        Task<KucoinGatewayMutationResult> GetCommandAsync(
            string commandId,
            CancellationToken cancellationToken = default);
    }
}
