// Stand-in for HyperLiquid.Net (not served here): orders and leverage. The actions go to POST /exchange
// signed with the API credentials' private key; open orders come from POST /info. Written from the
// GalteVan callers.

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CryptoExchange.Net.Objects;
using HyperLiquid.Net.Enums;
using HyperLiquid.Net.Objects.Models;

namespace HyperLiquid.Net.Interfaces.Clients.BaseApi
{
    public interface IHyperLiquidRestClientTrading
    {
        /// <summary>
        /// An "order" action with one order; builder fee from the options when they name a builder.
        /// </summary>
        Task<WebCallResult<HyperLiquidOrderResult>> PlaceOrderAsync(
            string symbol,
            OrderSide side,
            OrderType orderType,
            decimal quantity,
            decimal price,
            TimeInForce? timeInForce = null,
            bool reduceOnly = false,
            string clientOrderId = null,
            decimal? triggerPrice = null,
            TpSlType? tpSlType = null,
            CancellationToken ct = default);

        /// <summary>
        /// A "modify" action: the order named by orderId (or, without one, clientOrderId) is replaced
        /// by the given one, which takes newClientOrderId when set. triggerIsMarket defaults to
        /// orderType being StopMarket.
        /// </summary>
        Task<WebCallResult> EditOrderAsync(
            string symbol,
            long? orderId,
            string clientOrderId,
            OrderSide side,
            OrderType orderType,
            decimal quantity,
            decimal price,
            TimeInForce? timeInForce = null,
            bool reduceOnly = false,
            string newClientOrderId = null,
            decimal? triggerPrice = null,
            TpSlType? tpSlType = null,
            bool? triggerIsMarket = null,
            string vaultAddress = null,
            DateTime? expireAfter = null,
            CancellationToken ct = default);

        /// <summary>
        /// A "cancel" action; one result per order, and an error result when any of them failed.
        /// </summary>
        Task<WebCallResult<CallResult[]>> CancelOrdersAsync(
            IEnumerable<HyperLiquidCancelRequest> requests,
            string vaultAddress = null,
            DateTime? expireAfter = null,
            CancellationToken ct = default);

        /// <summary>
        /// A "cancelByCloid" action; one result per order, and an error result when any of them failed.
        /// </summary>
        Task<WebCallResult<CallResult[]>> CancelOrdersByClientOrderIdAsync(
            IEnumerable<HyperLiquidCancelByClientOrderIdRequest> requests,
            string vaultAddress = null,
            DateTime? expireAfter = null,
            CancellationToken ct = default);

        /// <summary>
        /// An "updateLeverage" action.
        /// </summary>
        Task<WebCallResult> SetLeverageAsync(string symbol, int leverage, MarginType marginType, CancellationToken ct = default);

        /// <summary>
        /// {"type": "frontendOpenOrders", "user": address}: open orders with their trigger details.
        /// </summary>
        Task<WebCallResult<HyperLiquidOpenOrder[]>> GetOpenOrdersExtendedAsync(string address, CancellationToken ct = default);
    }
}
