using GalteVan.Core.AIAgent;

namespace GalteVan.Tests
{
    /// <summary>
    /// The AI-agent chart helpers, called as the Rion chat host calls them: classify the user's
    /// message, clean the model's answer and check it against the loaded candles, and read fair
    /// value gaps, OTE and standard-deviation levels from the chart's candles.
    /// </summary>
    public class AIAgentTests
    {
        private static RionPriceCandle Candle(int index, double high, double low, double close = double.NaN)
            => new(index, new DateTime(2024, 3, 1, 14, 0, 0, DateTimeKind.Utc).AddMinutes(5 * index), high, low, close);

        [Fact]
        public void ChartTurn_AsTheHostRunsIt_ClassifiesMessage_StripsEchoAndSpotsRefusal()
        {
            var message = "Is the current chart bullish or bearish?";
            Assert.True(RionChartGroundingPolicy.IsDirectChartInspectionRequest(message));
            Assert.False(RionChartGroundingPolicy.HasExplicitDrawingIntent(message));

            var raw = "User: Is the current chart bullish or bearish?\nAssistant:  I don't have live data for this market.";
            var answer = RionChartGroundingPolicy.RemoveEchoedConversationTranscript(raw);
            Assert.Equal("I don't have live data for this market.", answer);
            Assert.True(RionChartGroundingPolicy.ContradictsAvailableChartContext(answer, hasCandles: true));
            Assert.False(RionChartGroundingPolicy.ContradictsAvailableChartContext(answer, hasCandles: false));
        }

        [Theory]
        [InlineData("Analyze the structure on this chart", true)]
        [InlineData("what is the structure", true)]
        [InlineData("Explain the bullish setup", false)]
        [InlineData("What's the current trend", true)]
        [InlineData("Where is the optimal trade entry?", true)]
        [InlineData("Tell me a joke about the chart", false)]
        [InlineData("   ", false)]
        [InlineData(null, false)]
        public void IsDirectChartInspectionRequest_NeedsAnAnalysisTermAndAChartReference(string? message, bool expected)
        {
            Assert.Equal(expected, RionChartGroundingPolicy.IsDirectChartInspectionRequest(message));
        }

        [Theory]
        [InlineData("Any fair value gaps left open?", true, false)]
        [InlineData("Show me the FVGs", false, true)]
        [InlineData("Draw the imbalances", false, true)]
        [InlineData("What's the trend?", false, false)]
        public void FairValueGapMessages_AreReadOnlyUnlessADrawingVerbIsUsed(string message, bool readOnly, bool drawing)
        {
            Assert.Equal(readOnly, RionChartGroundingPolicy.IsReadOnlyFairValueGapInspection(message));
            Assert.Equal(drawing, RionChartGroundingPolicy.HasExplicitDrawingIntent(message));
        }

        [Theory]
        [InlineData("  The trend is up.  ", "The trend is up.")]
        [InlineData("User: hello there", "User: hello there")]
        [InlineData("User: hi Assistant:   ", "User: hi Assistant:")]
        [InlineData("user: hi\nassistant: Price is above VWAP.", "Price is above VWAP.")]
        [InlineData(null, "")]
        public void RemoveEchoedConversationTranscript_KeepsOnlyTheAnswerAfterTheFirstMarker(string? response, string expected)
        {
            Assert.Equal(expected, RionChartGroundingPolicy.RemoveEchoedConversationTranscript(response));
        }

        [Fact]
        public void ContradictsAvailableChartContext_SearchesOnlyTheFirst500Characters()
        {
            Assert.True(RionChartGroundingPolicy.ContradictsAvailableChartContext("I CANNOT SEE THE CHART you mean.", true));
            Assert.False(RionChartGroundingPolicy.ContradictsAvailableChartContext("Price is holding above support.", true));
            Assert.False(RionChartGroundingPolicy.ContradictsAvailableChartContext(new string('x', 500) + " need more context", true));
            Assert.True(RionChartGroundingPolicy.ContradictsAvailableChartContext(new string('x', 480) + " need more context", true));
        }

        [Fact]
        public void FindFairValueGaps_ListsBullishAndBearishGapsWithTheirFillState()
        {
            var candles = new[]
            {
                Candle(10, 100, 95),
                Candle(11, 104, 99),
                Candle(12, 106, 102), // bullish gap 100..102 (first high 100, third low 102)
                Candle(13, 107, 103),
                Candle(14, 108, 101),    // later lows stay above 100: the bullish gap stays open
                Candle(15, 102.5, 100.5), // bearish gap: first (13) low 103 above third high 102.5
                Candle(16, 104, 101)     // later high 104 >= 103 fills the bearish gap
            };

            var gaps = RionFairValueGapAnalyzer.Find(candles);

            Assert.Equal(2, gaps.Count);
            var bullish = gaps[0];
            Assert.True(bullish.IsBullish);
            Assert.Equal((10, 12, 100d, 102d, false), (bullish.StartIndex, bullish.EndIndex, bullish.Low, bullish.High, bullish.IsFullyFilled));
            Assert.Equal(candles[2].Time, bullish.Time);
            var bearish = gaps[1];
            Assert.False(bearish.IsBullish);
            Assert.Equal((13, 15, 102.5, 103d, true), (bearish.StartIndex, bearish.EndIndex, bearish.Low, bearish.High, bearish.IsFullyFilled));
        }

        [Fact]
        public void FindFairValueGaps_AppliesTheTickSizeMinimumAndFillsAtTheGapEdge()
        {
            var candles = new[] { Candle(0, 100, 95), Candle(1, 101, 99), Candle(2, 103, 100.5), Candle(3, 104, 100) };

            var any = RionFairValueGapAnalyzer.Find(candles);
            Assert.Single(any);
            Assert.True(any[0].IsFullyFilled); // later low 100 touches the gap's low edge

            Assert.Empty(RionFairValueGapAnalyzer.Find(candles, tickSize: 1.0));
            Assert.Single(RionFairValueGapAnalyzer.Find(candles, tickSize: double.NaN));
            Assert.Empty(RionFairValueGapAnalyzer.Find(candles.Take(2).ToList()));
            Assert.Empty(RionFairValueGapAnalyzer.Find(null!));
        }

        [Fact]
        public void TryCalculateOte_BullishSwing_GivesRetracementLevelsBelowTheHigh()
        {
            var candles = new[] { Candle(0, 110, 100, 105), Candle(1, 150, 120, 140), Candle(2, 200, 150, 190), Candle(3, 190, 125, 130) };

            Assert.True(RionOteStdvAnalyzer.TryCalculateOte(candles, out var ote));

            Assert.True(ote.IsBullish);
            Assert.Equal((0, 2, 100d, 200d), (ote.LowIndex, ote.HighIndex, ote.SwingLow, ote.SwingHigh));
            Assert.Equal(138d, ote.Level62, 9);
            Assert.Equal(129.5, ote.Ideal705, 9);
            Assert.Equal(121d, ote.Level79, 9);
            Assert.Equal((121d, 138d), (Math.Round(ote.ZoneLow, 9), Math.Round(ote.ZoneHigh, 9)));
            Assert.Equal(130d, ote.CurrentPrice);
            Assert.True(ote.IsCurrentPriceInZone);
        }

        [Fact]
        public void TryCalculateOte_BearishSwing_MeasuresUpFromTheLow()
        {
            var candles = new[] { Candle(0, 200, 190, 195), Candle(1, 180, 100, 110), Candle(2, 115, 105, 112) };

            Assert.True(RionOteStdvAnalyzer.TryCalculateOte(candles, out var ote));

            Assert.False(ote.IsBullish);
            Assert.Equal(162d, ote.Level62, 9);
            Assert.Equal(170.5, ote.Ideal705, 9);
            Assert.Equal(179d, ote.Level79, 9);
            Assert.False(ote.IsCurrentPriceInZone);
        }

        [Fact]
        public void TryCalculateOte_WhenOneCandleHoldsBothExtremes_DirectionComesFromTheCloses()
        {
            var rising = new[] { Candle(0, 120, 80, 90), Candle(1, 110, 95, 100) };
            Assert.True(RionOteStdvAnalyzer.TryCalculateOte(rising, out var up));
            Assert.True(up.IsBullish);

            var falling = new[] { Candle(0, 120, 80, 100), Candle(1, 110, 95, 96) };
            Assert.True(RionOteStdvAnalyzer.TryCalculateOte(falling, out var down));
            Assert.False(down.IsBullish);

            var noCloses = new[] { Candle(0, 120, 80), Candle(1, 110, 95) };
            Assert.True(RionOteStdvAnalyzer.TryCalculateOte(noCloses, out var unknown));
            Assert.False(unknown.IsBullish);
            Assert.False(unknown.IsCurrentPriceInZone);
        }

        [Fact]
        public void TryCalculateOte_RefusesTooFewValidCandlesOrAFlatRange()
        {
            Assert.False(RionOteStdvAnalyzer.TryCalculateOte(new[] { Candle(0, 110, 100, 105) }, out _));
            Assert.False(RionOteStdvAnalyzer.TryCalculateOte(new[] { Candle(0, 100, 110, 105), Candle(1, 120, 100, 110) }, out _));
            Assert.False(RionOteStdvAnalyzer.TryCalculateOte(new[] { Candle(0, 100, 100, 100), Candle(1, 100, 100, 100) }, out _));
            Assert.False(RionOteStdvAnalyzer.TryCalculateOte(null!, out _));
        }

        [Fact]
        public void TryCalculateStandardDeviation_GivesPopulationBandsAndZScore()
        {
            var candles = new[] { Candle(0, 11, 9, 10), Candle(1, 15, 13, 14) };

            Assert.True(RionOteStdvAnalyzer.TryCalculateStandardDeviation(candles, out var stdv));

            Assert.Equal(2, stdv.ObservationCount);
            Assert.Equal((12d, 2d, 14d, 10d, 16d, 8d), (stdv.Mean, stdv.Deviation, stdv.Positive1, stdv.Negative1, stdv.Positive2, stdv.Negative2));
            Assert.Equal(14d, stdv.CurrentClose);
            Assert.Equal(1d, stdv.ZScore);
        }

        [Fact]
        public void TryCalculateStandardDeviation_SkipsUnusableClosesAndHandlesFlatPrices()
        {
            var withGaps = new[] { Candle(0, 11, 9, 10), Candle(1, 11, 9, double.NaN), Candle(2, 11, 9, -5), Candle(3, 15, 13, 14) };
            Assert.True(RionOteStdvAnalyzer.TryCalculateStandardDeviation(withGaps, out var stdv));
            Assert.Equal(2, stdv.ObservationCount);
            Assert.Equal(12d, stdv.Mean);

            Assert.True(RionOteStdvAnalyzer.TryCalculateStandardDeviation(new[] { Candle(0, 11, 9, 10), Candle(1, 11, 9, 10) }, out var flat));
            Assert.Equal((0d, 0d), (flat.Deviation, flat.ZScore));

            Assert.False(RionOteStdvAnalyzer.TryCalculateStandardDeviation(new[] { Candle(0, 11, 9, 10), Candle(1, 11, 9, 0) }, out _));
        }
    }
}
