/*
 * Checks a KuCoin order request against instrument rules and snaps its quantity and prices to the
 * exchange increments. Evaluate runs its checks in a fixed order and returns the first failure as
 * a result carrying only an error code and a message. On success it returns the rounded values and
 * reports whether any of them changed. Quantity always rounds down. Prices round down for buys and
 * up for any other side. ValidateTypedLimits then applies spot size and minimum-funds limits, or
 * futures contract, leverage and price limits, depending on the concrete rules type.
 */
using GalteVan.Core.DataProviders.Kucoin.Enums;

namespace GalteVan.Core.DataProviders.Kucoin;

public sealed class KucoinOrderPreflightRequest
{
	public KucoinInstrumentRules? Rules { get; init; }
	public KucoinOrderType OrderType { get; init; }
	public KucoinOrderSide Side { get; init; }
	public decimal Quantity { get; init; }
	public decimal? Price { get; init; }
	public decimal? StopPrice { get; init; }
	/// <summary>
	/// Optional market price, preferred over the order's own prices when checking spot minimum
	/// funds.
	/// </summary>
	public decimal? ReferencePrice { get; init; }
	/// <summary>
	/// Defaults to 1. It is checked only against futures rules.
	/// </summary>
	public int Leverage { get; init; } = 1;
}

public sealed class KucoinOrderPreflightResult
{
	/// <summary>
	/// Derived from Error alone. Failed results leave the normalized fields at zero or null.
	/// </summary>
	public bool IsValid => Error == KucoinOrderPreflightError.None;
	public KucoinOrderPreflightError Error { get; init; }
	public string? Message { get; init; }
	public decimal NormalizedQuantity { get; init; }
	public decimal? NormalizedPrice { get; init; }
	public decimal? NormalizedStopPrice { get; init; }
	public bool WasNormalized { get; init; }
}

public static class KucoinOrderPreflight
{
	public static KucoinOrderPreflightResult Evaluate(KucoinOrderPreflightRequest request)
	{
		// A null request and a request with null rules both report MissingRules.
		if (request?.Rules is null)
			return Invalid(KucoinOrderPreflightError.MissingRules, "KuCoin instrument rules are required.");

		var rules = request.Rules;
		if (!rules.IsTradingEnabled)
			return Invalid(KucoinOrderPreflightError.TradingDisabled, $"KuCoin reports {rules.Symbol ?? "the instrument"} as unavailable for trading.");
		if (request.Quantity <= 0)
			return Invalid(KucoinOrderPreflightError.InvalidQuantity, "Order quantity must be greater than zero.");
		// A positive increment is required before RoundDown divides by it.
		if (rules.QuantityIncrement <= 0)
			return Invalid(KucoinOrderPreflightError.MissingQuantityIncrement, "KuCoin quantity-increment metadata is missing.");

		// For example, 0.0157 with increment 0.001 becomes 0.015. A request of 0.0004 rounds to 0
		// and is rejected below.
		var quantity = RoundDown(request.Quantity, rules.QuantityIncrement);
		if (quantity <= 0)
			return Invalid(KucoinOrderPreflightError.InvalidQuantity, "Order quantity is smaller than one KuCoin quantity increment.");

		decimal? price = null;
		decimal? stopPrice = null;
		if (RequiresLimitPrice(request.OrderType) && !request.Price.HasValue)
			return Invalid(KucoinOrderPreflightError.MissingPrice, "A limit price is required for this order type.");
		if (RequiresStopPrice(request.OrderType) && !request.StopPrice.HasValue)
			return Invalid(KucoinOrderPreflightError.MissingPrice, "A stop price is required for this order type.");
		// The price increment is demanded only when some price was supplied, so an order with no
		// price and no stop price skips these checks.
		if (request.Price.HasValue || request.StopPrice.HasValue)
		{
			if (rules.PriceIncrement <= 0)
				return Invalid(KucoinOrderPreflightError.MissingPriceIncrement, "KuCoin price-increment metadata is missing.");
			if (request.Price.HasValue)
			{
				if (request.Price.Value <= 0)
					return Invalid(KucoinOrderPreflightError.InvalidPrice, "Order price must be greater than zero.");
				// With increment 0.05, a buy at 100.07 becomes 100.05 and a sell becomes 100.10.
				price = NormalizePrice(request.Price.Value, rules.PriceIncrement, request.Side);
			}
			if (request.StopPrice.HasValue)
			{
				if (request.StopPrice.Value <= 0)
					return Invalid(KucoinOrderPreflightError.InvalidPrice, "Stop price must be greater than zero.");
				stopPrice = NormalizePrice(request.StopPrice.Value, rules.PriceIncrement, request.Side);
			}
		}

		// Exchange limits are checked against the rounded values, not the requested ones.
		var typedError = ValidateTypedLimits(request, quantity, price, stopPrice);
		if (typedError is not null)
			return typedError;

		return new KucoinOrderPreflightResult
		{
			Error = KucoinOrderPreflightError.None,
			Message = "KuCoin order metadata preflight passed.",
			NormalizedQuantity = quantity,
			NormalizedPrice = price,
			NormalizedStopPrice = stopPrice,
			WasNormalized = quantity != request.Quantity || price != request.Price || stopPrice != request.StopPrice,
		};
	}

	private static KucoinOrderPreflightResult? ValidateTypedLimits(KucoinOrderPreflightRequest request, decimal normalizedQuantity, decimal? normalizedPrice, decimal? normalizedStopPrice)
	{
		if (request.Rules is KucoinSpotInstrumentRules spotRules)
		{
			// A zero or negative limit in the rules means the limit is not enforced.
			if (spotRules.BaseMinSize > 0 && normalizedQuantity < spotRules.BaseMinSize)
				return Invalid(KucoinOrderPreflightError.QuantityBelowMinimum, $"Order quantity is below KuCoin's minimum base size of {spotRules.BaseMinSize}.");
			if (spotRules.BaseMaxSize > 0 && normalizedQuantity > spotRules.BaseMaxSize)
				return Invalid(KucoinOrderPreflightError.QuantityAboveMaximum, $"Order quantity exceeds KuCoin's maximum base size of {spotRules.BaseMaxSize}.");
			if (spotRules.MinFunds > 0)
			{
				// The caller's reference price is preferred, then the limit price, then the stop
				// price. For example, 0.015 at 100.05 gives 1.50075, which fails a MinFunds of 2.
				var referencePrice = request.ReferencePrice ?? normalizedPrice ?? normalizedStopPrice;
				if (!referencePrice.HasValue || referencePrice.Value <= 0)
					return Invalid(KucoinOrderPreflightError.MissingReferencePrice, "A current or order price is required to validate KuCoin minimum funds.");
				if (normalizedQuantity * referencePrice.Value < spotRules.MinFunds)
					return Invalid(KucoinOrderPreflightError.MinimumFundsNotMet, $"Order value is below KuCoin's minimum funds requirement of {spotRules.MinFunds}.");
			}
			return null;
		}

		// Rules of any type other than spot or futures pass with no further checks.
		if (request.Rules is not KucoinFuturesInstrumentRules futuresRules)
			return null;
		if (futuresRules.Multiplier <= 0)
			return Invalid(KucoinOrderPreflightError.MissingMultiplier, "KuCoin futures contract-multiplier metadata is missing.");
		// Market and stop-market orders use the market-specific maximum when it is set. Otherwise
		// the general maximum applies.
		var maxQuantity = IsMarketLike(request.OrderType) && futuresRules.MarketMaxOrderQuantity > 0
			? futuresRules.MarketMaxOrderQuantity
			: futuresRules.MaxOrderQuantity;
		if (maxQuantity > 0 && normalizedQuantity > maxQuantity)
			return Invalid(KucoinOrderPreflightError.QuantityAboveMaximum, $"Order quantity exceeds KuCoin's maximum of {maxQuantity} contracts.");
		if (request.Leverage <= 0)
			return Invalid(KucoinOrderPreflightError.InvalidLeverage, "Leverage must be at least 1.");
		if (futuresRules.MaxLeverage > 0 && request.Leverage > futuresRules.MaxLeverage)
			return Invalid(KucoinOrderPreflightError.LeverageAboveMaximum, $"Requested leverage exceeds KuCoin's maximum of {futuresRules.MaxLeverage}x.");
		// The limit price and the stop price are each checked against the maximum price, and
		// either one exceeding it rejects the order.
		if (futuresRules.MaxPrice > 0
			&& ((normalizedPrice.HasValue && normalizedPrice.Value > futuresRules.MaxPrice)
				|| (normalizedStopPrice.HasValue && normalizedStopPrice.Value > futuresRules.MaxPrice)))
		{
			return Invalid(KucoinOrderPreflightError.PriceAboveMaximum, $"Order price exceeds KuCoin's maximum price of {futuresRules.MaxPrice}.");
		}
		return null;
	}

	private static bool RequiresLimitPrice(KucoinOrderType orderType)
		=> orderType is KucoinOrderType.Limit or KucoinOrderType.StopLimit or KucoinOrderType.LimitOco or KucoinOrderType.StopOco;

	private static bool RequiresStopPrice(KucoinOrderType orderType)
		=> orderType is KucoinOrderType.Stop or KucoinOrderType.StopLimit or KucoinOrderType.StopMarket or KucoinOrderType.StopOco;

	private static bool IsMarketLike(KucoinOrderType orderType)
		=> orderType is KucoinOrderType.Market or KucoinOrderType.StopMarket;

	private static decimal RoundDown(decimal value, decimal increment)
		=> decimal.Floor(value / increment) * increment;

	/// <summary>
	/// The step count is floored for buys and ceiled otherwise. A value already on the grid is left
	/// unchanged.
	/// </summary>
	private static decimal NormalizePrice(decimal value, decimal increment, KucoinOrderSide side)
	{
		var steps = value / increment;
		var normalized = side == KucoinOrderSide.Buy ? decimal.Floor(steps) : decimal.Ceiling(steps);
		return normalized * increment;
	}

	private static KucoinOrderPreflightResult Invalid(KucoinOrderPreflightError error, string message)
		=> new() { Error = error, Message = message };
}
