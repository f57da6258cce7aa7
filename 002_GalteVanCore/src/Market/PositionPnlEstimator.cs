/*
 * Estimates a position's open profit net of estimated round-trip fees: gross unrealized profit
 * minus estimated entry fees and estimated exit fees. The IConnection overloads pass the
 * connection's runtime type name and pass null when there is no connection. Fees come from
 * ExchangeFeeSchedule.EstimateOrderFee, and every price-to-money conversion uses the point value
 * from FuturesContractSpecs.ResolvePointValue. When no reference price is given, the mark price is
 * back-solved from the position's own Unrealized value, or the average entry price is used.
 */
#nullable enable
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Model.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.Market;

public static class PositionPnlEstimator
{
    private const double Epsilon = 0.00000001;

    public static double CalculateNetOpenPnl(
        Position? position,
        IConnection? connection,
        double referencePrice = 0,
        OrderType exitOrderType = OrderType.Market)
    {
        return CalculateNetOpenPnl(
            position,
            connection?.GetType().Name ?? connection?.Name,
            referencePrice,
            exitOrderType);
    }

    public static double CalculateNetOpenPnl(
        Position? position,
        string? connectionNameOrType,
        double referencePrice = 0,
        OrderType exitOrderType = OrderType.Market)
    {
        var grossUnrealized = CalculateGrossUnrealized(position, referencePrice);
        var openFees = EstimateOpenPositionFees(position, connectionNameOrType, referencePrice, exitOrderType);
        return grossUnrealized - openFees;
    }

    public static double CalculateGrossUnrealized(Position? position, double referencePrice = 0)
    {
        if (position == null) return 0;
        // With no reference price, a position-supplied Unrealized is returned as is, with no
        // recomputation.
        if (referencePrice <= 0 && position.Unrealized.HasValue)
            return position.Unrealized.GetValueOrDefault();

        var effectiveReference = ResolveReferencePrice(position, referencePrice);
        if (effectiveReference <= 0 || position.AverageEntryPrice <= 0)
            return 0;

        var direction = ResolveDirection(position.MarketPosition);
        if (Math.Abs(direction) < double.Epsilon) return 0;

        // Example: long 2 at entry 100, reference 105, point value 50 gives 5 × 1 × 2 × 50 = 500;
        // a short gives -500.
        return (effectiveReference - position.AverageEntryPrice) *
            direction *
            Math.Abs(position.Quantity) *
            ResolveMultiplier(position.Instrument);
    }

    public static double EstimateOpenPositionFees(
        Position? position,
        IConnection? connection,
        double referencePrice = 0,
        OrderType exitOrderType = OrderType.Market)
    {
        return EstimateOpenPositionFees(
            position,
            connection?.GetType().Name ?? connection?.Name,
            referencePrice,
            exitOrderType);
    }

    public static double EstimateOpenPositionFees(
        Position? position,
        string? connectionNameOrType,
        double referencePrice = 0,
        OrderType exitOrderType = OrderType.Market)
    {
        return EstimateOpenEntryFees(position, connectionNameOrType) +
            EstimateOpenExitFees(position, connectionNameOrType, referencePrice, exitOrderType);
    }

    public static double EstimateOpenEntryFees(Position? position, IConnection? connection)
    {
        return EstimateOpenEntryFees(position, connection?.GetType().Name ?? connection?.Name);
    }

    public static double EstimateOpenEntryFees(Position? position, string? connectionNameOrType)
    {
        // No instrument or a flat position means no fee can be priced, so the result is 0.
        if (position == null || position.Instrument == null) return 0;
        var openQuantity = Math.Abs(position.Quantity);
        if (openQuantity < Epsilon) return 0;

        var totalFee = 0.0;
        // Each trade with a positive entry quantity and price is priced as its own order; other
        // trades are skipped.
        var slices = position.Trades?
            .Where(trade => trade != null &&
                trade.EntryQuantity > Epsilon &&
                trade.EntryPrice > 0)
            .ToList();

        if (slices != null && slices.Count > 0)
        {
            // Entry fees are always estimated as Market orders, whatever order type was actually
            // used.
            totalFee = slices.Sum(trade => ExchangeFeeSchedule.EstimateOrderFee(
                position.Instrument,
                connectionNameOrType,
                OrderType.Market,
                trade.EntryQuantity,
                trade.EntryPrice,
                ResolveMultiplier(position.Instrument)));
        }
        else if (position.AverageEntryPrice > 0)
        {
            totalFee = ExchangeFeeSchedule.EstimateOrderFee(
                position.Instrument,
                connectionNameOrType,
                OrderType.Market,
                openQuantity,
                position.AverageEntryPrice,
                ResolveMultiplier(position.Instrument));
        }

        return totalFee;
    }

    public static double EstimateOpenExitFees(
        Position? position,
        IConnection? connection,
        double referencePrice = 0,
        OrderType exitOrderType = OrderType.Market)
    {
        return EstimateOpenExitFees(
            position,
            connection?.GetType().Name ?? connection?.Name,
            referencePrice,
            exitOrderType);
    }

    public static double EstimateOpenExitFees(
        Position? position,
        string? connectionNameOrType,
        double referencePrice = 0,
        OrderType exitOrderType = OrderType.Market)
    {
        if (position == null || position.Instrument == null) return 0;
        var openQuantity = Math.Abs(position.Quantity);
        if (openQuantity < Epsilon) return 0;

        var exitReference = ResolveReferencePrice(position, referencePrice);
        // If no mark price can be resolved, or it resolves to zero or below, the exit is priced at
        // the average entry price; with no entry price either, the fee is 0.
        if (exitReference <= 0) exitReference = position.AverageEntryPrice;
        if (exitReference <= 0) return 0;

        return ExchangeFeeSchedule.EstimateOrderFee(
            position.Instrument,
            connectionNameOrType,
            exitOrderType,
            openQuantity,
            exitReference,
            ResolveMultiplier(position.Instrument));
    }

    /// <summary>
    /// A positive caller price wins. Otherwise the mark is back-solved as entry + Unrealized /
    /// (direction × quantity × point value). Example: short 2 at 100 with point value 50 and
    /// Unrealized 300 gives 100 + 300 / -100 = 97.
    /// </summary>
    private static double ResolveReferencePrice(Position? position, double referencePrice)
    {
        if (referencePrice > 0) return referencePrice;
        if (position == null || position.AverageEntryPrice <= 0 || Math.Abs(position.Quantity) < Epsilon)
            return 0;

        if (!position.Unrealized.HasValue) return position.AverageEntryPrice;

        var direction = ResolveDirection(position.MarketPosition);
        var multiplier = ResolveMultiplier(position.Instrument);
        var divisor = direction * Math.Abs(position.Quantity) * multiplier;
        // A flat or unknown direction, or a zero point value, gives a zero divisor, so the entry
        // price is returned instead of dividing by zero.
        if (Math.Abs(divisor) < double.Epsilon) return position.AverageEntryPrice;

        return position.AverageEntryPrice + (position.Unrealized.GetValueOrDefault() / divisor);
    }

    private static double ResolveMultiplier(Instrument? instrument)
    {
        // The instrument's Multiplier, or 1 when the instrument or multiplier is missing, goes to
        // ResolvePointValue, which gives the value used in every profit and fee calculation here.
        var multiplier = instrument?.Multiplier ?? 1;
        return FuturesContractSpecs.ResolvePointValue(instrument, multiplier);
    }

    private static double ResolveDirection(MarketPosition marketPosition)
    {
        return marketPosition switch
        {
            MarketPosition.Long => 1,
            MarketPosition.Short => -1,
            _ => 0
        };
    }
}
