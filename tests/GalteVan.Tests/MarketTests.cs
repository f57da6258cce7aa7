using GalteVan.Core.MarketAnalysis;

namespace GalteVan.Tests
{
    /// <summary>
    /// AdaptiveOrbTargetEngine.Evaluate as the ORB indicator and the research feature builder call
    /// it: an opening range of 90..100 broken upwards at 102, ATR 10, tick 0.25.
    /// </summary>
    public class AdaptiveOrbTargetEngineTests
    {
        private static AdaptiveOrbInput Breakout(
            int direction = 1,
            double price = 102,
            AdaptiveOrbCandidate[]? candidates = null,
            double displacement = 0.4,
            double volumeRatio = 1.5,
            double trendEfficiency = 0,
            double minimumQuality = 42,
            double rangeLow = 90) => new()
        {
            Direction = direction,
            CurrentPrice = price,
            OpeningRangeHigh = 100,
            OpeningRangeLow = rangeLow,
            Atr = 10,
            TickSize = 0.25,
            BreakoutDisplacement = displacement,
            DirectionalCloseLocation = 0.8,
            VolumeRatio = volumeRatio,
            TrendEfficiency = trendEfficiency,
            MultiTimeframeAlignment = direction,
            SessionMovingAverage = 95,
            SessionVwap = 95,
            MinimumQuality = minimumQuality,
            Candidates = candidates ?? Array.Empty<AdaptiveOrbCandidate>()
        };

        private static AdaptiveOrbCandidate Candidate(double price, AdaptiveOrbTargetSource source, double strength, string label)
            => new() { Price = price, Source = source, Strength = strength, Label = label };

        [Fact]
        public void Evaluate_MergesNearbyCandidatesIntoZonesAheadOfPrice_NearestFirst()
        {
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout(1, 102, new[]
            {
                Candidate(106, AdaptiveOrbTargetSource.Vwap, 60, "VWAP"),
                Candidate(106.5, AdaptiveOrbTargetSource.Swing, 60, "Swing high"),
                Candidate(112, AdaptiveOrbTargetSource.EqualHighsLows, 80, "Equal highs"),
                Candidate(98, AdaptiveOrbTargetSource.PointOfControl, 90, "POC behind price")
            }));

            Assert.Equal(AdaptiveOrbRegime.Breakout, result.Regime);
            // 20 + 20 for price above the session average and VWAP, 25 for the timeframe alignment.
            Assert.Equal(65, result.CompositeBiasScore);
            // 38 + 0.4*24 + 0.8*10 + 0.5*8 + 0.65*13 + 6 (range about one ATR) + 11 (breakout).
            Assert.Equal(85.05, result.BreakoutQualityScore, 6);
            Assert.Equal(100, result.InvalidationPrice);
            Assert.Equal(string.Empty, result.NoTradeReason);

            Assert.Equal(2, result.Targets.Count);
            var first = result.Targets[0];
            Assert.Equal(106.25, first.Price, 8);
            Assert.Equal(AdaptiveOrbTargetSource.Vwap | AdaptiveOrbTargetSource.Swing, first.Sources);
            Assert.Equal(2, first.ConfluenceCount);
            Assert.Equal("VWAP + Swing high", first.Label);
            // 85.05*0.48 + 60*0.32 + 7 (second candidate) + 6 (distance 0.425 ATR).
            Assert.Equal(73.02, first.ConfidenceScore, 6);
            Assert.Equal(112, result.Targets[1].Price);
            Assert.Equal(AdaptiveOrbTargetSource.EqualHighLow, result.Targets[1].Sources);
            Assert.False(first.IsFallback);
        }

        [Fact]
        public void Evaluate_ShortBreakout_LooksBelowPriceAndIsInvalidatedAtTheRangeLow()
        {
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout(-1, 88, new[]
            {
                Candidate(80, AdaptiveOrbTargetSource.PriorSessionHighLow, 70, "Prior low"),
                Candidate(84, AdaptiveOrbTargetSource.Vwap, 70, "VWAP"),
                Candidate(95, AdaptiveOrbTargetSource.Swing, 70, "Above price")
            }));

            Assert.Equal(90, result.InvalidationPrice);
            Assert.Equal(new[] { 84d, 80d }, result.Targets.Select(t => t.Price));
        }

        [Fact]
        public void Evaluate_ZonesFarAwayLoseConfidence_AndAtMostThreeAreKept()
        {
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout(1, 102, new[]
            {
                Candidate(105, AdaptiveOrbTargetSource.Vwap, 50, "a"),
                Candidate(108, AdaptiveOrbTargetSource.Vwap, 50, "b"),
                Candidate(111, AdaptiveOrbTargetSource.Vwap, 50, "c"),
                Candidate(114, AdaptiveOrbTargetSource.Vwap, 50, "d"),
                Candidate(200, AdaptiveOrbTargetSource.Vwap, 100, "far")
            }));

            // "far" is 9.8 ATR away: 85.05*0.48 + 32 - 20 = 52.82, below the three near zones.
            Assert.Equal(new[] { "a", "b", "c" }, result.Targets.Select(t => t.Label));
            Assert.Equal(new[] { 62.82, 62.82, 62.82 }, result.Targets.Select(t => t.ConfidenceScore));
        }

        [Fact]
        public void Evaluate_WithoutStructuralTargets_ProjectsAtrFallbacksForDirectionalBreakouts()
        {
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout());

            Assert.Equal(new[] { 109.5, 114.5, 119.5 }, result.Targets.Select(t => t.Price));
            Assert.All(result.Targets, t => Assert.True(t.IsFallback));
            Assert.Equal(new[] { 67.05, 61.05, 55.05 }, result.Targets.Select(t => t.ConfidenceScore));
        }

        [Fact]
        public void Evaluate_BelowTheQualityThreshold_GivesScoresAndAReasonButNoTargets()
        {
            var result = AdaptiveOrbTargetEngine.Evaluate(Breakout(
                candidates: new[] { Candidate(106, AdaptiveOrbTargetSource.Vwap, 90, "VWAP") },
                displacement: 0.05,
                volumeRatio: 1,
                trendEfficiency: 0.2,
                minimumQuality: 60));

            Assert.Equal(AdaptiveOrbRegime.Rotational, result.Regime);
            Assert.Empty(result.Targets);
            Assert.True(result.BreakoutQualityScore < 60);
            Assert.Equal("Rotational conditions do not support a reliable opening-range continuation.", result.NoTradeReason);
        }

        [Fact]
        public void Evaluate_WithoutDirectionOrRange_ReturnsOnlyAReason()
        {
            Assert.Equal("No opening-range snapshot is available.", AdaptiveOrbTargetEngine.Evaluate(null!).NoTradeReason);
            Assert.Equal("No confirmed opening-range direction.", AdaptiveOrbTargetEngine.Evaluate(Breakout(direction: 0)).NoTradeReason);
            var notReady = AdaptiveOrbTargetEngine.Evaluate(Breakout(rangeLow: 100));
            Assert.Equal("The opening range is not ready.", notReady.NoTradeReason);
            Assert.Equal(0, notReady.BreakoutQualityScore);
        }
    }
}
