/*
 * Turns an order's cumulative filled quantity into protection slices that each cover only the
 * newly filled amount. TryPlan proposes a slice from the current protected totals without changing
 * them, and Commit advances those totals only if the slice was planned against the current
 * protected quantity. Callers therefore plan, place protection, then commit. A second plan made
 * before a commit is rejected at Commit, because its PreviousProtectedQuantity no longer matches.
 */
#nullable enable
using GalteVan.Core.Enums;
using System;

namespace GalteVan.Core.Market;

/// <summary>
/// Converts broker fill notifications into monotonic protection slices.
/// Cumulative quantity lets repeated or out-of-order events create no duplicates.
/// </summary>
public sealed class OcoFillProtectionTracker
{
    private const double QuantityEpsilon = 0.00000001;

    public double ProtectedQuantity { get; private set; }
    public double ProtectedFillNotional { get; private set; }
    public int SliceCount { get; private set; }

    public bool TryPlan(Order? order, out OcoFillProtectionSlice? slice)
    {
        slice = null;
        if (order == null) return false;

        var cumulativeQuantity = ResolveCumulativeFilledQuantity(order);
        // A count at or below what is already protected, within epsilon, yields no slice, so a
        // repeated or lower report plans nothing.
        if (cumulativeQuantity <= ProtectedQuantity + QuantityEpsilon) return false;

        var deltaQuantity = cumulativeQuantity - ProtectedQuantity;
        var price = order.FillPrice > 0 ? order.FillPrice : 0;
        var cumulativeNotional = price > 0 ? cumulativeQuantity * price : 0;
        // On the first slice, or when the notional did not grow, the slice falls back to the raw
        // fill price.
        var slicePrice = price;
        if (cumulativeNotional > 0 && ProtectedFillNotional > 0)
        {
            var deltaNotional = cumulativeNotional - ProtectedFillNotional;
            // Example: protected 2 at notional 200; the order now reports 5 at price 110, giving
            // notional 550, so the slice price is 350 / 3 ≈ 116.67.
            if (deltaNotional > 0) slicePrice = deltaNotional / deltaQuantity;
        }

        slice = new OcoFillProtectionSlice(
            SliceCount + 1,
            ProtectedQuantity,
            cumulativeQuantity,
            deltaQuantity,
            slicePrice,
            cumulativeNotional);
        return true;
    }

    public bool Commit(OcoFillProtectionSlice? slice)
    {
        // Rejects a slice planned from an older protected quantity, or one that no longer adds
        // anything.
        if (slice == null ||
            Math.Abs(slice.PreviousProtectedQuantity - ProtectedQuantity) > QuantityEpsilon ||
            slice.CumulativeFilledQuantity <= ProtectedQuantity + QuantityEpsilon)
        {
            return false;
        }

        ProtectedQuantity = slice.CumulativeFilledQuantity;
        // A slice planned without a price keeps the last known notional, so later slice prices
        // still use it.
        ProtectedFillNotional = slice.CumulativeFillNotional > 0
            ? slice.CumulativeFillNotional
            : ProtectedFillNotional;
        SliceCount = slice.Sequence;
        return true;
    }

    /// <summary>
    /// Negative fills count as 0. A Filled order reporting no fills counts as fully filled. The
    /// result is capped at Quantity when Quantity is positive, e.g. Quantity 4 with FilledQuantity
    /// 6 gives 4.
    /// </summary>
    public static double ResolveCumulativeFilledQuantity(Order? order)
    {
        if (order == null) return 0;
        var reported = Math.Max(0, order.FilledQuantity);
        if (reported <= QuantityEpsilon && order.OrderState == OrderState.Filled)
            reported = Math.Max(0, order.Quantity);
        return order.Quantity > QuantityEpsilon ? Math.Min(reported, order.Quantity) : reported;
    }
}

public sealed class OcoFillProtectionSlice
{
    public OcoFillProtectionSlice(
        int sequence,
        double previousProtectedQuantity,
        double cumulativeFilledQuantity,
        double quantity,
        double fillPrice,
        double cumulativeFillNotional)
    {
        Sequence = sequence;
        PreviousProtectedQuantity = previousProtectedQuantity;
        CumulativeFilledQuantity = cumulativeFilledQuantity;
        Quantity = quantity;
        FillPrice = fillPrice;
        CumulativeFillNotional = cumulativeFillNotional;
    }

    public int Sequence { get; }
    public double PreviousProtectedQuantity { get; }
    public double CumulativeFilledQuantity { get; }
    public double Quantity { get; }
    public double FillPrice { get; }
    public double CumulativeFillNotional { get; }
}
