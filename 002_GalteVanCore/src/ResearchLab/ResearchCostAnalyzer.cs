/*
 * Turns a list of per-trade returns into estimated cost metrics for a research dataset. Analyze
 * drops non-finite samples, charges each trade a round-trip cost, and compares the net result with
 * a buy-and-hold baseline taken from the dataset's close prices. It then grades the edge and lists
 * warnings from the finished numbers. AnalyzeCandidate reuses that path by expanding a pattern
 * candidate into repeated samples. AddStats copies any result into a flat dictionary under
 * prefixed keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.ResearchLab
{
    public static class ResearchCostAnalyzer
    {
        public static ResearchCostMetrics Analyze(ResearchDataset dataset, IEnumerable<double> returns, ResearchCostModel? costModel = null)
        {
            // A null sequence counts as empty, and NaN or infinite values are dropped before
            // counting, so they affect neither the sums nor TradeCount.
            var values = (returns ?? Enumerable.Empty<double>())
                .Where(value => !double.IsNaN(value) && !double.IsInfinity(value))
                .ToList();

            costModel ??= ResearchCostModel.CreateDefault();
            // With no usable samples, every numeric field keeps its default value and only the
            // text fields are filled.
            if (values.Count == 0)
            {
                return new ResearchCostMetrics
                {
                    IsEstimated = true,
                    CostBasis = "No return samples",
                    EdgeQuality = "No samples"
                };
            }

            double datasetDays = CalculateDatasetDays(dataset);
            double roundTripCost = costModel.RoundTripCostPercent;
            double zeroCostNet = values.Sum();
            // Every sample pays the full round-trip cost: returns 0.5, 0.2 and -0.1 at cost 0.1
            // give a zero-cost net of 0.6, a real-cost net of 0.3 and a cost drag of 0.3.
            double realCostNet = values.Sum(value => value - roundTripCost);
            double buyAndHold = CalculateBuyAndHoldReturn(dataset);

            var metrics = new ResearchCostMetrics
            {
                IsEstimated = true,
                CostBasis = "Return-list estimate",
                ZeroCostNetReturn = zeroCostNet,
                RealCostNetReturn = realCostNet,
                CostDrag = zeroCostNet - realCostNet,
                BuyAndHoldReturn = buyAndHold,
                VsBuyAndHold = realCostNet - buyAndHold,
                TradeCount = values.Count,
                TradesPerDay = datasetDays > 0 ? values.Count / datasetDays : values.Count,
                AverageHoldBars = EstimateAverageHoldBars(dataset),
                CommissionDrag = Math.Max(0.0, costModel.CommissionPerSide * 2.0 / Math.Max(1.0, costModel.StartingCapital)) * values.Count,
                SlippageDrag = Math.Max(0.0, costModel.SlippagePerSidePercent * 2.0) * values.Count
            };

            // Grading and warnings run last because both read fields set in the initializer above.
            metrics.EdgeQuality = ResolveEdgeQuality(metrics);
            metrics.Warnings = BuildWarnings(metrics);
            return metrics;
        }

        /// <summary>
        /// The candidate's sample size becomes that many copies of its average return, so the sums
        /// equal average times count.
        /// </summary>
        public static ResearchCostMetrics AnalyzeCandidate(ResearchDataset dataset, PatternCandidate? candidate, ResearchCostModel? costModel = null)
        {
            if (candidate == null)
            {
                return new ResearchCostMetrics { EdgeQuality = "No candidate" };
            }

            var returns = Enumerable.Repeat(candidate.AverageReturn, Math.Max(0, candidate.SampleSize));
            var metrics = Analyze(dataset, returns, costModel);
            // When SampleSize is zero or negative, Analyze returns early, and this sets TradeCount
            // to the raw value; grading then yields "No samples".
            metrics.TradeCount = candidate.SampleSize;
            metrics.CostBasis = "Candidate sample estimate";
            // Grading and warnings are recomputed because TradeCount may differ from the count
            // used inside Analyze.
            metrics.EdgeQuality = ResolveEdgeQuality(metrics);
            metrics.Warnings = BuildWarnings(metrics);
            return metrics;
        }

        /// <summary>
        /// Existing keys with the same prefix are overwritten, and warnings are stored as a single
        /// string joined with "; ".
        /// </summary>
        public static void AddStats(IDictionary<string, object?> stats, ResearchCostMetrics? metrics, string prefix = "cost")
        {
            if (stats == null || metrics == null)
                return;

            stats[prefix + ".zeroCostNetReturn"] = metrics.ZeroCostNetReturn;
            stats[prefix + ".isEstimated"] = metrics.IsEstimated;
            stats[prefix + ".costBasis"] = metrics.CostBasis;
            stats[prefix + ".realCostNetReturn"] = metrics.RealCostNetReturn;
            stats[prefix + ".costDrag"] = metrics.CostDrag;
            stats[prefix + ".buyAndHoldReturn"] = metrics.BuyAndHoldReturn;
            stats[prefix + ".vsBuyAndHold"] = metrics.VsBuyAndHold;
            stats[prefix + ".tradeCount"] = metrics.TradeCount;
            stats[prefix + ".tradesPerDay"] = metrics.TradesPerDay;
            stats[prefix + ".averageHoldBars"] = metrics.AverageHoldBars;
            stats[prefix + ".commissionDrag"] = metrics.CommissionDrag;
            stats[prefix + ".slippageDrag"] = metrics.SlippageDrag;
            stats[prefix + ".edgeQuality"] = metrics.EdgeQuality;
            stats[prefix + ".warnings"] = string.Join("; ", metrics.Warnings ?? new List<string>());
        }

        /// <summary>
        /// The first matching rule wins: a real-cost net of 0.3 at 15 trades per day skips the
        /// tradable rule and is graded as an overtrading risk.
        /// </summary>
        private static string ResolveEdgeQuality(ResearchCostMetrics metrics)
        {
            if (metrics.TradeCount <= 0)
                return "No samples";
            if (metrics.ZeroCostNetReturn > 0 && metrics.RealCostNetReturn <= 0)
                return "Predictive only - fails costs";
            if (metrics.RealCostNetReturn > 0 && metrics.TradesPerDay <= 10)
                return "Tradable after costs";
            if (metrics.RealCostNetReturn > 0)
                return "Positive after costs - overtrading risk";
            return "Rejected after costs";
        }

        /// <summary>
        /// Checks are independent, so one result can collect several warnings.
        /// </summary>
        private static List<string> BuildWarnings(ResearchCostMetrics metrics)
        {
            var warnings = new List<string>();
            if (metrics.TradeCount < 50)
                warnings.Add("Low sample size");
            if (metrics.TradesPerDay > 20)
                warnings.Add("Overtrading: more than 20 trades/day");
            if (metrics.ZeroCostNetReturn > 0 && metrics.RealCostNetReturn <= 0)
                warnings.Add("Edge exists before costs but fails after commission/slippage");
            if (metrics.CostDrag > Math.Abs(metrics.ZeroCostNetReturn))
                warnings.Add("Cost drag exceeds raw edge");
            if (metrics.VsBuyAndHold < 0)
                warnings.Add("Underperforms buy-and-hold baseline");
            return warnings;
        }

        private static double CalculateDatasetDays(ResearchDataset? dataset)
        {
            if (dataset == null)
                return 1.0;

            // Explicit dates take priority; otherwise the first or last row time is used, then the
            // current UTC time or start plus one day.
            var start = dataset.StartDate != default ? dataset.StartDate : dataset.Rows?.FirstOrDefault()?.Time ?? DateTime.UtcNow;
            var end = dataset.EndDate != default ? dataset.EndDate : dataset.Rows?.LastOrDefault()?.Time ?? start.AddDays(1);
            return Math.Max(1.0, (end - start).TotalDays);
        }

        private static double CalculateBuyAndHoldReturn(ResearchDataset? dataset)
        {
            // Rows are ordered by time, and rows with a non-positive close are skipped, so the
            // baseline uses the earliest and latest valid closes: 100 then 110 gives 0.1.
            var rows = dataset?.Rows?.Where(row => row != null && row.Close > 0).OrderBy(row => row.Time).ToList();
            if (rows == null || rows.Count < 2)
                return 0.0;

            double first = rows.First().Close;
            double last = rows.Last().Close;
            return first > 0 ? (last - first) / first : 0.0;
        }

        private static double EstimateAverageHoldBars(ResearchDataset? dataset)
        {
            // Only positive bar counts are averaged, and the result is 0 when the dataset has
            // none.
            var values = dataset?.Rows?
                .Select(row => row.TripleBarrierBarsToEvent10Bars)
                .Where(value => value.HasValue && value.Value > 0)
                .Select(value => (double)value!.Value)
                .ToList();

            return values != null && values.Count > 0 ? values.Average() : 0.0;
        }
    }
}
