/*
 * Turns an opening-range breakout snapshot into up to three price targets ahead of the current
 * price, together with a regime label, a directional bias score and a breakout quality score.
 * Evaluate checks the input, classifies the regime, and computes bias and then quality. If quality
 * is below the caller's minimum, it stops and returns only a reason. Otherwise it keeps candidate
 * levels ahead of price, merges nearby ones into weighted zones, scores them, and returns the best
 * three, nearest first. ATR projections replace them when none survive and the breakout is strong.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.MarketAnalysis;

public static class AdaptiveOrbTargetEngine
{
    private const int MaximumTargets = 3;

    public static AdaptiveOrbResult Evaluate(AdaptiveOrbInput input)
    {
        if (input == null)
        {
            return AdaptiveOrbResult.Empty("No opening-range snapshot is available.");
        }

        // Only the sign of Direction is used: positive means an upside breakout and negative a
        // downside one. Zero ends evaluation.
        int direction = Math.Sign(input.Direction);
        double width = input.OpeningRangeHigh - input.OpeningRangeLow;
        if (direction == 0)
        {
            return AdaptiveOrbResult.Empty("No confirmed opening-range direction.");
        }

        // Width must be positive and finite, so a high at or below the low, NaN or infinity yields
        // an empty result.
        if (!IsFinitePositive(width) || !IsFinitePositive(input.CurrentPrice))
        {
            return AdaptiveOrbResult.Empty("The opening range is not ready.");
        }

        // A missing ATR falls back to the range width, and a missing tick size to one hundredth of
        // the width, floored at 1e-08; for example, width 2.5 gives tick 0.025.
        double atr = IsFinitePositive(input.Atr) ? input.Atr : width;
        double tickSize = IsFinitePositive(input.TickSize) ? input.TickSize : Math.Max(width / 100d, 1e-08);
        double midpoint = (input.OpeningRangeHigh + input.OpeningRangeLow) / 2d;
        AdaptiveOrbRegime regime = ClassifyRegime(input);
        double bias = CalculateBias(input, midpoint, direction);
        double quality = CalculateBreakoutQuality(input, regime, bias, width, atr);
        // Invalidation is the edge that was broken: the range high for longs and the low for
        // shorts.
        double invalidation = direction > 0 ? input.OpeningRangeHigh : input.OpeningRangeLow;

        // The threshold is clamped to 0..100, so a minimum above 100 behaves as 100.
        if (quality < Math.Clamp(input.MinimumQuality, 0d, 100d))
        {
            return new AdaptiveOrbResult
            {
                BreakoutQualityScore = quality,
                CompositeBiasScore = bias,
                InvalidationPrice = invalidation,
                Regime = regime,
                NoTradeReason = BuildLowQualityReason(regime, input)
            };
        }

        // Merge tolerance is the larger of four ticks or 8% of ATR; tick 0.25 and ATR 5 give
        // max(1.0, 0.4) = 1.0.
        double tolerance = Math.Max(tickSize * 4d, atr * 0.08);

        // Ordering by price for longs, and by negated price for shorts, puts the nearest level
        // first. As a result, zones in MergeCandidates are seeded from the nearest levels.
        List<AdaptiveOrbCandidate> orderedCandidates = (input.Candidates ?? Array.Empty<AdaptiveOrbCandidate>())
            .Where(candidate => candidate != null
                && IsFinitePositive(candidate.Price)
                && IsAhead(candidate.Price, input.CurrentPrice, direction, tickSize))
            .OrderBy(candidate => direction > 0 ? candidate.Price : -candidate.Price)
            .ToList();

        // Zones under 25 confidence are dropped, and the top three by confidence are kept, with
        // ties going to the nearer zone. They are then re-sorted by distance so they read as
        // successive objectives.
        List<AdaptiveOrbTargetZone> targets = MergeCandidates(orderedCandidates, tolerance, input.CurrentPrice, direction)
            .Select(zone => ScoreZone(zone, quality, atr, input.CurrentPrice, direction))
            .Where(zone => zone.ConfidenceScore >= 25d)
            .OrderByDescending(zone => zone.ConfidenceScore)
            .ThenBy(zone => zone.Distance)
            .Take(MaximumTargets)
            .OrderBy(zone => zone.Distance)
            .ToList();

        // Projections are only used with quality of at least 55 in a Trending or Breakout regime.
        // Otherwise an empty list produces the no-objective reason below.
        bool useFallback = targets.Count == 0
            && quality >= 55d
            && (regime == AdaptiveOrbRegime.Trending || regime == AdaptiveOrbRegime.Breakout);

        if (useFallback)
        {
            targets = BuildFallbackTargets(input.CurrentPrice, atr, direction, quality);
        }

        return new AdaptiveOrbResult
        {
            Targets = targets,
            BreakoutQualityScore = quality,
            CompositeBiasScore = bias,
            InvalidationPrice = invalidation,
            Regime = regime,
            NoTradeReason = targets.Count == 0
                ? "No high-quality structural or liquidity objective is available."
                : string.Empty
        };
    }

    /// <summary>
    /// Checks run in order and the first match wins, so Breakout outranks Trending. For example,
    /// displacement 0.25 with volume ratio 1.6 is Breakout, while the same displacement with volume
    /// 1.2, efficiency 0.5 and rejection 0.3 is Trending.
    /// </summary>
    private static AdaptiveOrbRegime ClassifyRegime(AdaptiveOrbInput input)
    {
        double efficiency = Clamp01(input.TrendEfficiency);
        double expansion = Math.Max(0d, FiniteOrZero(input.RangeExpansion));
        double displacement = Math.Max(0d, FiniteOrZero(input.BreakoutDisplacement));
        double rejection = Clamp01(input.WickRejection);

        if (displacement >= 0.35 || expansion >= 1.5 || (input.VolumeRatio >= 1.5 && displacement >= 0.2))
        {
            return AdaptiveOrbRegime.Breakout;
        }

        if (efficiency >= 0.45 && rejection < 0.45)
        {
            return AdaptiveOrbRegime.Trending;
        }

        if (efficiency <= 0.35 && rejection >= 0.35)
        {
            return AdaptiveOrbRegime.MeanReverting;
        }

        if (efficiency <= 0.25 && expansion <= 1.1)
        {
            return AdaptiveOrbRegime.Rotational;
        }

        return AdaptiveOrbRegime.Unknown;
    }

    /// <summary>
    /// Sums signed votes seen from the upside, then multiplies by direction so that a positive
    /// score means agreement with the breakout. Example: price above the moving average and VWAP
    /// (+20, +20), timeframe alignment 0.5 (+12.5), order flow 0, and a higher midpoint (+20) give
    /// 72.5 for a long and -72.5 for a short.
    /// </summary>
    private static double CalculateBias(AdaptiveOrbInput input, double midpoint, int direction)
    {
        double score = 0d;
        score += RelativeDirection(input.CurrentPrice, input.SessionMovingAverage) * 20d;
        score += RelativeDirection(input.CurrentPrice, input.SessionVwap) * 20d;
        score += Math.Clamp(FiniteOrZero(input.MultiTimeframeAlignment), -1d, 1d) * 25d;
        score += Math.Clamp(FiniteOrZero(input.OrderFlowAlignment), -1d, 1d) * 15d;

        // A zero, negative or non-finite previous midpoint adds nothing.
        if (IsFinitePositive(input.PreviousOpeningRangeMidpoint))
        {
            score += Math.Sign(midpoint - input.PreviousOpeningRangeMidpoint) * 20d;
        }

        return Math.Round(Math.Clamp(score * direction, -100d, 100d), 2);
    }

    /// <summary>
    /// Starts at 38 and adds weighted terms. Example: displacement 0.5 (+12), close location 0.8
    /// (+8), volume ratio 1.5 (+4), bias 70 (+9.1), width/ATR 0.8 (+6), Breakout (+11) and wick 0.2
    /// (-2) give about 86.1.
    /// </summary>
    private static double CalculateBreakoutQuality(AdaptiveOrbInput input, AdaptiveOrbRegime regime, double directionalBias, double width, double atr)
    {
        double score = 38d;
        score += Math.Clamp(input.BreakoutDisplacement, 0d, 1.5) * 24d;
        score += Math.Clamp(input.DirectionalCloseLocation, 0d, 1d) * 10d;
        score += Math.Clamp(input.VolumeRatio - 1d, -0.5, 1.5) * 8d;
        score += Math.Clamp(directionalBias / 100d, -1d, 1d) * 13d;
        score += Math.Clamp(input.OrderFlowAlignment, -1d, 1d) * 5d;

        // A ratio between the two bands is neutral. When ATR was missing it equals the width, so
        // the ratio is 1 and earns the bonus.
        double widthToAtr = atr > 0d ? width / atr : 1d;
        if (widthToAtr >= 0.45 && widthToAtr <= 1.75)
        {
            score += 6d;
        }
        else if (widthToAtr < 0.2 || widthToAtr > 2.5)
        {
            score -= 9d;
        }

        score += regime switch
        {
            AdaptiveOrbRegime.Breakout => 11d,
            AdaptiveOrbRegime.Trending => 7d,
            AdaptiveOrbRegime.Rotational => -16d,
            AdaptiveOrbRegime.MeanReverting => -20d,
            _ => 0d
        };

        score -= Math.Clamp(input.WickRejection, 0d, 1d) * 10d;
        return Math.Round(Math.Clamp(score, 0d, 100d), 2);
    }

    /// <summary>
    /// Greedy merge: each candidate joins the first zone whose current weighted price is within
    /// tolerance, or else starts a new zone. Because zone prices shift as members join, grouping
    /// depends on input order. Zones whose averaged price is not more than a tenth of the tolerance
    /// beyond current price are then dropped.
    /// </summary>
    private static List<MergedZone> MergeCandidates(IReadOnlyList<AdaptiveOrbCandidate> candidates, double tolerance, double currentPrice, int direction)
    {
        var zones = new List<MergedZone>();
        foreach (AdaptiveOrbCandidate candidate in candidates)
        {
            MergedZone existing = zones.FirstOrDefault(zone => Math.Abs(zone.Price - candidate.Price) <= tolerance);
            if (existing == null)
            {
                zones.Add(new MergedZone(candidate));
            }
            else
            {
                existing.Add(candidate);
            }
        }

        return zones
            .Where(zone => IsAhead(zone.Price, currentPrice, direction, tolerance * 0.1))
            .ToList();
    }

    /// <summary>
    /// Confidence is 0.48 × quality plus 0.32 × average strength, plus 7 per extra member capped at
    /// 18. Zones more than 3 ATR away lose 6 per ATR beyond that, capped at 20, and zones 0.25–1.75
    /// ATR away gain 6. Example: quality 80, strength 60, two members and 1 ATR away give 38.4 +
    /// 19.2 + 7 + 6 = 70.6.
    /// </summary>
    private static AdaptiveOrbTargetZone ScoreZone(MergedZone zone, double breakoutQuality, double atr, double currentPrice, int direction)
    {
        double distance = Math.Abs(zone.Price - currentPrice);
        double distanceInAtr = atr > 0d ? distance / atr : 0d;
        double strength = zone.AverageStrength;
        double confidence = breakoutQuality * 0.48 + strength * 0.32 + Math.Min(18d, Math.Max(0, zone.Count - 1) * 7d);

        if (distanceInAtr > 3d)
        {
            confidence -= Math.Min(20d, (distanceInAtr - 3d) * 6d);
        }
        else if (distanceInAtr >= 0.25 && distanceInAtr <= 1.75)
        {
            confidence += 6d;
        }

        return new AdaptiveOrbTargetZone
        {
            Price = RoundPrice(zone.Price),
            ConfidenceScore = Math.Round(Math.Clamp(confidence, 0d, 100d), 2),
            Sources = zone.Sources,
            ConfluenceCount = zone.Count,
            Distance = Math.Round(distance, 8),
            IsFallback = false,
            Label = string.Join(" + ", zone.Labels.Where(label => !string.IsNullOrWhiteSpace(label)).Distinct())
        };
    }

    /// <summary>
    /// Projects 0.75, 1.25 and 1.75 ATR in the breakout direction, with confidence quality minus
    /// 18, 24 and 30. With price 100, ATR 4, a long and quality 60, this gives 103, 105 and 107 at
    /// 42, 36 and 30. These targets skip the 25-confidence filter.
    /// </summary>
    private static List<AdaptiveOrbTargetZone> BuildFallbackTargets(double currentPrice, double atr, int direction, double quality)
    {
        return new[] { 0.75, 1.25, 1.75 }
            .Select((multiple, index) => new AdaptiveOrbTargetZone
            {
                Price = RoundPrice(currentPrice + direction * atr * multiple),
                ConfidenceScore = Math.Round(Math.Clamp(quality - 18d - index * 6, 0d, 100d), 2),
                Sources = AdaptiveOrbTargetSource.AtrProjection,
                ConfluenceCount = 1,
                Distance = Math.Round(atr * multiple, 8),
                IsFallback = true,
                Label = $"ATR projection {multiple:0.##}"
            })
            .ToList();
    }

    /// <summary>
    /// Regime explanations take precedence, then weak displacement, then weak volume.
    /// </summary>
    private static string BuildLowQualityReason(AdaptiveOrbRegime regime, AdaptiveOrbInput input)
    {
        if (regime == AdaptiveOrbRegime.Rotational)
        {
            return "Rotational conditions do not support a reliable opening-range continuation.";
        }

        if (regime == AdaptiveOrbRegime.MeanReverting)
        {
            return "Rejection and mean-reversion conditions weaken the opening-range breakout.";
        }

        if (input.BreakoutDisplacement < 0.12)
        {
            return "The move outside the opening range lacks displacement.";
        }

        if (input.VolumeRatio < 0.7)
        {
            return "The breakout lacks relative-volume confirmation.";
        }

        return "Opening-range breakout quality is below the configured threshold.";
    }

    /// <summary>
    /// A non-positive or non-finite reference, or a non-finite value, returns 0 so that the input
    /// contributes no vote.
    /// </summary>
    private static int RelativeDirection(double value, double reference)
    {
        if (!IsFinitePositive(reference) || !double.IsFinite(value))
        {
            return 0;
        }

        return Math.Sign(value - reference);
    }

    /// <summary>
    /// Requires the price to be strictly beyond the current price by more than minimumDistance in
    /// the breakout direction.
    /// </summary>
    private static bool IsAhead(double price, double currentPrice, int direction, double minimumDistance)
    {
        return direction > 0
            ? price > currentPrice + minimumDistance
            : price < currentPrice - minimumDistance;
    }

    private static double Clamp01(double value) => Math.Clamp(FiniteOrZero(value), 0d, 1d);

    private static double FiniteOrZero(double value) => double.IsFinite(value) ? value : 0d;

    private static bool IsFinitePositive(double value) => double.IsFinite(value) && value > 0d;

    private static double RoundPrice(double value) => Math.Round(value, 8, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Accumulates merged candidates. Price is a strength-weighted mean, while average strength is
    /// the clamped strengths divided by count. Candidates at 100 (strength 50) and 101 (strength 1)
    /// give price 5101/51 ≈ 100.02 and average strength 25.5.
    /// </summary>
    private sealed class MergedZone
    {
        private double _weightedPrice;
        private double _totalWeight;
        private double _totalStrength;

        public MergedZone(AdaptiveOrbCandidate candidate)
        {
            Add(candidate);
        }

        public List<string> Labels { get; } = new List<string>();

        public double Price => _totalWeight > 0d ? _weightedPrice / _totalWeight : 0d;

        public int Count { get; private set; }

        public double AverageStrength => Count > 0 ? _totalStrength / Count : 0d;

        public AdaptiveOrbTargetSource Sources { get; private set; }

        public void Add(AdaptiveOrbCandidate candidate)
        {
            // The weight floor of 1 still lets zero or negative strength pull the price.
            double weight = Math.Max(1d, candidate.Strength);
            _weightedPrice += candidate.Price * weight;
            _totalWeight += weight;
            _totalStrength += Math.Clamp(candidate.Strength, 0d, 100d);
            Count++;
            // Sources are combined with bitwise OR, so the zone reports every source kind among
            // its members.
            Sources |= candidate.Source;

            if (!string.IsNullOrWhiteSpace(candidate.Label))
            {
                // Duplicate labels are kept here; ScoreZone removes them when joining.
                Labels.Add(candidate.Label.Trim());
            }
        }
    }
}
