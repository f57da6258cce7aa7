/*
 * Screens a ResearchDataset for named bar patterns and ranks the patterns with enough matches by
 * their historical outcomes. Scan resolves the requested names, or the default list, and
 * SelectRows filters rows through Matches. BuildCandidate then turns each qualifying match set
 * into a PatternCandidate: GetPrimaryFutureReturn picks one outcome per row, and win rate, profit
 * factor and drawdown are computed from those outcomes. ResearchCostAnalyzer supplies cost
 * metrics, BuildRiskProfile derives stop, target and hold suggestions, and CalculateEdgeScore
 * folds everything into a 0–100 score. The class has no fields; every helper is static, and only
 * Scan needs an instance.
 */
using System.Globalization;

namespace GalteVan.Core.ResearchLab;

public class ResearchPatternScanner
{
    /// <summary>
    /// Returns candidates ordered by win rate, then profit factor, then sample size, all
    /// descending; EdgeScore takes no part in the ordering. A pattern whose match count is below
    /// minSampleSize is dropped. That count includes every matched row, even rows with no usable
    /// future return. With minSampleSize of zero or less, a name that matches nothing, such as an
    /// unknown name, still yields a candidate with SampleSize 0.
    /// </summary>
    public IReadOnlyList<PatternCandidate> Scan(
        ResearchDataset dataset,
        IEnumerable<string>? patterns = null,
        int minSampleSize = 20,
        ResearchCostModel? costModel = null)
    {
        ArgumentNullException.ThrowIfNull(dataset);

        // A null or empty pattern list falls back to the built-in defaults. A list holding only
        // blank strings does not fall back; it ends up scanning nothing.
        var selectedPatterns = patterns is null || !patterns.Any()
            ? GetDefaultPatterns()
            : patterns;

        // Names are trimmed and de-duplicated ignoring case, so " Trend_Pullback" and
        // "trend_pullback" run once, under the first spelling seen. Matches lowercases the name
        // anyway, so casing never changes which rows match.
        var requestedPatterns = selectedPatterns
            .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
            .Select(pattern => pattern.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var candidates = new List<PatternCandidate>();
        foreach (var pattern in requestedPatterns)
        {
            // Materialised once, so the count check and BuildCandidate see the same matches
            // without running the predicates over the dataset a second time.
            var matches = SelectRows(dataset.Rows, pattern).ToList();
            if (matches.Count < minSampleSize)
            {
                continue;
            }

            candidates.Add(BuildCandidate(dataset, pattern, matches, costModel));
        }

        return candidates
            .OrderByDescending(candidate => candidate.WinRate)
            .ThenByDescending(candidate => candidate.ProfitFactor)
            .ThenByDescending(candidate => candidate.SampleSize)
            .ToList();
    }

    /// <summary>
    /// Every name here has a matching case in Matches. A name added here without a case there never
    /// matches, and the sample-size check drops it silently unless minSampleSize is zero or less.
    /// </summary>
    private static IEnumerable<string> GetDefaultPatterns()
    {
        yield return "compression_breakout";
        yield return "volume_spike_continuation";
        yield return "trend_pullback";
        yield return "inside_bar_breakout";
        yield return "inside_bar_breakout_up";
        yield return "inside_bar_breakout_down";
        yield return "session_breakout";
        yield return "ny_open_breakout";
        yield return "london_overlap_trend";
        yield return "asia_compression_breakout";
        yield return "high_atr_reversal";
        yield return "low_volatility_expansion";
        yield return "expansion_candle_continuation";
        yield return "opening_range_breakout";
        yield return "opening_range_breakout_up";
        yield return "opening_range_breakout_down";
        yield return "adaptive_orb_high_quality";
        yield return "adaptive_orb_trend_target";
        yield return "adaptive_orb_counter_bias";
        yield return "strat_2_1_2_bull";
        yield return "strat_2_1_2_bear";
        yield return "strat_3_1_2_bull";
        yield return "strat_3_1_2_bear";
        yield return "strat_3_2_2_bull";
        yield return "strat_3_2_2_bear";
        yield return "broadening_formation";
        yield return "pmg_bull";
        yield return "pmg_bear";
        yield return "vol_buy_sell_bull_momentum";
        yield return "vol_buy_sell_bear_momentum";
        yield return "vol_buy_sell_bull_exhaustion";
        yield return "vol_buy_sell_bear_exhaustion";
        yield return "orderflow_ask_imbalance";
        yield return "orderflow_bid_imbalance";
        yield return "orderflow_buy_absorption";
        yield return "orderflow_sell_absorption";
        yield return "regime_trending";
        yield return "regime_rotational";
        yield return "regime_breakout";
        yield return "regime_mean_reverting";
        yield return "pa_reversal_bull";
        yield return "pa_reversal_bear";
        yield return "pa_pressure_exhaustion_bull";
        yield return "pa_pressure_exhaustion_bear";
        yield return "pa_breakout_test_long";
        yield return "pa_breakout_test_short";
        yield return "pa_tick_failure_long";
        yield return "pa_tick_failure_short";
        yield return "pa_double_bottom";
        yield return "pa_double_top";
        yield return "pa_ema20_with_trend";
        yield return "pa_ema20_counter_trend";
        yield return "strategy_entry";
        yield return "strategy_long_entry";
        yield return "strategy_short_entry";
        yield return "strategy_winner_setup";
        yield return "strategy_loser_setup";
        yield return "strategy_mtf_aligned_entry";
        yield return "strategy_regime_breakout_entry";
        yield return "strategy_orderflow_aligned_entry";
        yield return "sfg_bull_confluence";
        yield return "sfg_bear_confluence";
        yield return "sfg_tsi_bull";
        yield return "sfg_tsi_bear";
        yield return "sfg_gap_continuation_bull";
        yield return "sfg_gap_continuation_bear";
        yield return "sfg_reclaim_bull";
        yield return "sfg_reject_bear";
    }

    /// <summary>
    /// Lazy iterator: nothing runs until the result is enumerated, including the blank-pattern
    /// check. A null row sequence counts as empty. Null rows and rows with a null or empty Features
    /// dictionary are skipped, which is what lets Matches and Feature read row.Features without a
    /// null check.
    /// </summary>
    public static IEnumerable<ResearchFeatureRow> SelectRows(IEnumerable<ResearchFeatureRow> rows, string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            yield break;
        }

        foreach (var row in rows ?? Enumerable.Empty<ResearchFeatureRow>())
        {
            if (row?.Features is null || row.Features.Count == 0)
            {
                continue;
            }

            if (Matches(row, pattern))
            {
                yield return row;
            }
        }
    }

    /// <summary>
    /// Evaluates one pattern's predicate against a row's feature values. The row must have a
    /// non-null Features dictionary, because Feature reads it directly; SelectRows guarantees this.
    /// Unknown names return false.
    /// </summary>
    public static bool Matches(ResearchFeatureRow row, string pattern)
    {
        // Missing features read as 0, and that decides many edge cases. Flag tests need > 0, so
        // they fail on absent data. low_volatility_expansion adds range_to_atr > 0 so that a
        // missing ratio cannot pass the 0.65 ceiling. By contrast, gap_filled <= 0 and the
        // body_ratio and range_to_atr ceilings in trend_pullback pass when the feature is absent.
        // Signal codes and momentum states use exact double equality, with bull positive and bear
        // negative.
        return pattern.ToLowerInvariant() switch
        {
            "compression_breakout" => Feature(row, "compression_flag") > 0 && Feature(row, "breakout_flag") > 0,
            "volume_spike_continuation" => Feature(row, "volume_ratio20") >= 1.8 && Math.Abs(Feature(row, "trend_direction3")) > 0,
            "trend_pullback" => Math.Abs(Feature(row, "trend_direction3")) > 0 && Feature(row, "body_ratio") < 0.45 && Feature(row, "range_to_atr") <= 1.2,
            "inside_bar_breakout" => Feature(row, "inside_bar_breakout_up") > 0 || Feature(row, "inside_bar_breakout_down") > 0 || (Feature(row, "compression_flag") > 0 && Feature(row, "range_to_atr") < 0.75),
            "inside_bar_breakout_up" => Feature(row, "inside_bar_breakout_up") > 0,
            "inside_bar_breakout_down" => Feature(row, "inside_bar_breakout_down") > 0,
            "session_breakout" => Feature(row, "breakout_flag") > 0 && (Feature(row, "session_london") > 0 || Feature(row, "session_new_york") > 0),
            "ny_open_breakout" => Feature(row, "session_ny_open") > 0 && Feature(row, "breakout_flag") > 0,
            "london_overlap_trend" => Feature(row, "session_london_overlap") > 0 && (Feature(row, "mtf_bull_alignment") > 0 || Feature(row, "mtf_bear_alignment") > 0),
            "asia_compression_breakout" => Feature(row, "session_asia_compression") > 0 || (Feature(row, "session_asia") > 0 && Feature(row, "compression_flag") > 0),
            "high_atr_reversal" => Feature(row, "range_to_atr") >= 1.5 && (Feature(row, "upper_wick_ratio") >= 0.35 || Feature(row, "lower_wick_ratio") >= 0.35),
            "low_volatility_expansion" => Feature(row, "compression_flag") > 0 || (Feature(row, "range_to_atr") > 0 && Feature(row, "range_to_atr") <= 0.65),
            "expansion_candle_continuation" => Feature(row, "expansion_candle_state") > 0 && (Feature(row, "mtf_bull_alignment") > 0 || Feature(row, "mtf_bear_alignment") > 0),
            "opening_range_breakout" => Feature(row, "opening_range_breakout_up") > 0 || Feature(row, "opening_range_breakout_down") > 0 || Math.Abs(FeatureBySuffix(row, "Signal")) == 1,
            "opening_range_breakout_up" => Feature(row, "opening_range_breakout_up") > 0 || FeatureBySuffix(row, "Signal") == 1,
            "opening_range_breakout_down" => Feature(row, "opening_range_breakout_down") > 0 || FeatureBySuffix(row, "Signal") == -1,
            "adaptive_orb_high_quality" => Feature(row, "adaptive_orb_has_target") > 0 && Feature(row, "adaptive_orb_breakout_quality") >= 64 && Feature(row, "adaptive_orb_target_1_confidence") >= 55,
            "adaptive_orb_trend_target" => Feature(row, "adaptive_orb_has_target") > 0 && (Feature(row, "adaptive_orb_regime_code") == 1 || Feature(row, "adaptive_orb_regime_code") == 3) && Feature(row, "adaptive_orb_composite_bias") >= 0,
            "adaptive_orb_counter_bias" => Feature(row, "adaptive_orb_has_target") > 0 && Feature(row, "adaptive_orb_composite_bias") < 0 && Feature(row, "adaptive_orb_breakout_quality") >= 64,
            "strat_2_1_2_bull" => Feature(row, "strat_signal_code") == 2121 || FeatureBySuffix(row, "StratSignalCode") == 2121 || FeatureBySuffix(row, "strat_signal_212_bull") > 0,
            "strat_2_1_2_bear" => Feature(row, "strat_signal_code") == -2121 || FeatureBySuffix(row, "StratSignalCode") == -2121 || FeatureBySuffix(row, "strat_signal_212_bear") > 0,
            "strat_3_1_2_bull" => Feature(row, "strat_signal_code") == 3121 || FeatureBySuffix(row, "StratSignalCode") == 3121 || FeatureBySuffix(row, "strat_signal_312_bull") > 0,
            "strat_3_1_2_bear" => Feature(row, "strat_signal_code") == -3121 || FeatureBySuffix(row, "StratSignalCode") == -3121 || FeatureBySuffix(row, "strat_signal_312_bear") > 0,
            "strat_3_2_2_bull" => Feature(row, "strat_signal_code") == 3221 || FeatureBySuffix(row, "StratSignalCode") == 3221 || FeatureBySuffix(row, "strat_signal_322_bull") > 0,
            "strat_3_2_2_bear" => Feature(row, "strat_signal_code") == -3221 || FeatureBySuffix(row, "StratSignalCode") == -3221 || FeatureBySuffix(row, "strat_signal_322_bear") > 0,
            "broadening_formation" => Feature(row, "broadening_formation_state") > 0,
            "pmg_bull" => Feature(row, "pmg_bull_state") > 0,
            "pmg_bear" => Feature(row, "pmg_bear_state") > 0,
            "vol_buy_sell_bull_momentum" => FeatureBySuffix(row, "BarMomentumState") == 2 || FeatureBySuffix(row, "strat_vol_momentum") == 2,
            "vol_buy_sell_bear_momentum" => FeatureBySuffix(row, "BarMomentumState") == -2 || FeatureBySuffix(row, "strat_vol_momentum") == -2,
            "vol_buy_sell_bull_exhaustion" => FeatureBySuffix(row, "BarMomentumState") == 1 || FeatureBySuffix(row, "strat_vol_momentum") == 1,
            "vol_buy_sell_bear_exhaustion" => FeatureBySuffix(row, "BarMomentumState") == -1 || FeatureBySuffix(row, "strat_vol_momentum") == -1,
            "orderflow_ask_imbalance" => Feature(row, "orderflow_ask_imbalance") > 0,
            "orderflow_bid_imbalance" => Feature(row, "orderflow_bid_imbalance") > 0,
            "orderflow_buy_absorption" => Feature(row, "orderflow_absorption_buy") > 0,
            "orderflow_sell_absorption" => Feature(row, "orderflow_absorption_sell") > 0,
            "regime_trending" => Feature(row, "regime_trending") > 0,
            "regime_rotational" => Feature(row, "regime_rotational") > 0,
            "regime_breakout" => Feature(row, "regime_breakout") > 0,
            "regime_mean_reverting" => Feature(row, "regime_mean_reverting") > 0,
            "pa_reversal_bull" => Feature(row, "pa_reversal_signal_bull") > 0,
            "pa_reversal_bear" => Feature(row, "pa_reversal_signal_bear") > 0,
            "pa_pressure_exhaustion_bull" => Feature(row, "pa_pressure_exhaustion_bull") > 0,
            "pa_pressure_exhaustion_bear" => Feature(row, "pa_pressure_exhaustion_bear") > 0,
            "pa_breakout_test_long" => Feature(row, "pa_breakout_test_long") > 0,
            "pa_breakout_test_short" => Feature(row, "pa_breakout_test_short") > 0,
            "pa_tick_failure_long" => Feature(row, "pa_breakout_failure_tick_1_long") > 0 || Feature(row, "pa_breakout_failure_tick_5_long") > 0,
            "pa_tick_failure_short" => Feature(row, "pa_breakout_failure_tick_1_short") > 0 || Feature(row, "pa_breakout_failure_tick_5_short") > 0,
            "pa_double_bottom" => Feature(row, "pa_double_bottom_6") > 0 || Feature(row, "pa_micro_double_bottom") > 0,
            "pa_double_top" => Feature(row, "pa_double_top_6") > 0 || Feature(row, "pa_micro_double_top") > 0,
            "pa_ema20_with_trend" => Feature(row, "pa_ema20_with_trend") > 0,
            "pa_ema20_counter_trend" => Feature(row, "pa_ema20_counter_trend") > 0,
            "strategy_entry" => Math.Abs(Feature(row, "strategy_entry_signal")) > 0,
            "strategy_long_entry" => Feature(row, "strategy_long_entry_signal") > 0,
            "strategy_short_entry" => Feature(row, "strategy_short_entry_signal") > 0,
            "strategy_winner_setup" => Math.Abs(Feature(row, "strategy_entry_signal")) > 0 && Feature(row, "strategy_entry_trade_winner") > 0,
            "strategy_loser_setup" => Math.Abs(Feature(row, "strategy_entry_signal")) > 0 && Feature(row, "strategy_entry_trade_loser") > 0,
            "strategy_mtf_aligned_entry" =>
                (Feature(row, "strategy_long_entry_signal") > 0 && Feature(row, "mtf_bull_alignment") > 0) ||
                (Feature(row, "strategy_short_entry_signal") > 0 && Feature(row, "mtf_bear_alignment") > 0),
            "strategy_regime_breakout_entry" => Math.Abs(Feature(row, "strategy_entry_signal")) > 0 && Feature(row, "regime_breakout") > 0,
            "strategy_orderflow_aligned_entry" =>
                (Feature(row, "strategy_long_entry_signal") > 0 && (Feature(row, "orderflow_ask_imbalance") > 0 || Feature(row, "orderflow_delta_ratio") > 0)) ||
                (Feature(row, "strategy_short_entry_signal") > 0 && (Feature(row, "orderflow_bid_imbalance") > 0 || Feature(row, "orderflow_delta_ratio") < 0)),
            "sfg_bull_confluence" => Feature(row, "sfg_bull_confluence") > 0,
            "sfg_bear_confluence" => Feature(row, "sfg_bear_confluence") > 0,
            "sfg_tsi_bull" => Feature(row, "sfg_bull_confluence") > 0 && Feature(row, "sfg_tsi") > 0 && Feature(row, "bias_alignment") > 0,
            "sfg_tsi_bear" => Feature(row, "sfg_bear_confluence") > 0 && Feature(row, "sfg_tsi") < 0 && Feature(row, "bias_alignment") < 0,
            "sfg_gap_continuation_bull" => Feature(row, "sfg_bull_confluence") > 0 && Feature(row, "gap_bias") > 0 && Feature(row, "gap_filled") <= 0,
            "sfg_gap_continuation_bear" => Feature(row, "sfg_bear_confluence") > 0 && Feature(row, "gap_bias") < 0 && Feature(row, "gap_filled") <= 0,
            "sfg_reclaim_bull" => Feature(row, "distance_from_dsfg") > 0 && Feature(row, "distance_from_rsfg") > 0 && Feature(row, "sfg_tsi") > 0,
            "sfg_reject_bear" => Feature(row, "distance_from_dsfg") < 0 && Feature(row, "distance_from_rsfg") < 0 && Feature(row, "sfg_tsi") < 0,
            _ => false
        };
    }

    /// <summary>
    /// Builds a scored candidate from the rows one pattern matched. SampleSize counts all matched
    /// rows, while win rate, averages, profit factor and drawdown use only rows for which
    /// GetPrimaryFutureReturn yields a value, so the two counts can differ.
    /// </summary>
    private static PatternCandidate BuildCandidate(
        ResearchDataset dataset,
        string pattern,
        IReadOnlyList<ResearchFeatureRow> rows,
        ResearchCostModel? costModel)
    {
        // Keeps row order, which CalculateMaxDrawdown depends on, and drops rows that have no
        // outcome.
        var futureReturns = rows
            .Select(GetPrimaryFutureReturn)
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .ToList();

        // Zero returns are neither wins nor losses, but they still count in the win-rate
        // denominator. Example: returns 0.01, -0.005, 0 and 0.02 give 2 wins of 4 (win rate 0.5),
        // gross profit 0.03, gross loss 0.005, profit factor 6 and average return 0.00625.
        var wins = futureReturns.Count(value => value > 0);
        var totalLoss = futureReturns.Where(value => value < 0).ToList();
        var grossProfit = futureReturns.Where(value => value > 0).Sum();
        var grossLoss = Math.Abs(totalLoss.Sum());
        // An empty outcome list gives 0 for win rate and average return instead of dividing by
        // zero.
        var winRate = futureReturns.Count == 0 ? 0 : (double)wins / futureReturns.Count;
        var averageReturn = futureReturns.Count == 0 ? 0 : futureReturns.Average();
        // With no losses, profit factor is 999 when there is any profit and 0 otherwise, instead
        // of dividing by zero. CalculateEdgeScore caps its contribution at a factor of 2, but
        // Scan's ordering sees the full 999.
        var profitFactor = grossLoss <= 0 ? (grossProfit > 0 ? 999 : 0) : grossProfit / grossLoss;
        // Drawdown of the cumulative return path in dataset order, not of any single trade.
        var maxDrawdown = CalculateMaxDrawdown(futureReturns);
        var costMetrics = ResearchCostAnalyzer.Analyze(dataset, futureReturns, costModel);
        var riskProfile = BuildRiskProfile(rows, futureReturns, maxDrawdown);

        // PredictionScore is left at 0 here. Conditions starts as the pattern's descriptive
        // summary and is then extended with cost and risk figures, which overwrite any summary
        // entry with the same key.
        var candidate = new PatternCandidate
        {
            PatternName = pattern,
            SampleSize = rows.Count,
            WinRate = winRate,
            AverageReturn = averageReturn,
            ProfitFactor = profitFactor,
            MaxDrawdown = maxDrawdown,
            EdgeScore = CalculateEdgeScore(winRate, profitFactor, averageReturn, rows.Count, costMetrics),
            PredictionScore = 0,
            CostMetrics = costMetrics,
            RiskProfile = riskProfile,
            Conditions = BuildConditionSummary(pattern)
        };
        candidate.Conditions["Edge quality"] = costMetrics.EdgeQuality;
        candidate.Conditions["Net after costs"] = costMetrics.RealCostNetReturn;
        candidate.Conditions["Trades/day"] = costMetrics.TradesPerDay;
        candidate.Conditions["Risk profile"] = riskProfile.Summary;
        // Stop and target are stored as formatted percent strings and R as text, while trades per
        // day and hold bars keep their numeric values, so readers of Conditions see mixed value
        // types.
        candidate.Conditions["Suggested stop %"] = FormatPercentValue(riskProfile.RecommendedStopPercent);
        candidate.Conditions["Suggested target %"] = FormatPercentValue(riskProfile.RecommendedTargetPercent);
        candidate.Conditions["Suggested R"] = riskProfile.RecommendedRiskReward.ToString("0.##");
        candidate.Conditions["Suggested hold bars"] = riskProfile.RecommendedHoldBars;
        // The warnings key appears only when there is at least one warning.
        if (costMetrics.Warnings.Count > 0)
        {
            candidate.Conditions["Cost warnings"] = string.Join("; ", costMetrics.Warnings);
        }

        return candidate;
    }

    /// <summary>
    /// Derives typical move size and suggested stop, target, trailing and hold settings from a
    /// pattern's matches. All magnitudes are absolute fractions. Empty inputs fall back to fixed
    /// defaults instead of failing, so even a candidate with no returns gets a complete profile.
    /// </summary>
    private static ResearchPatternRiskProfile BuildRiskProfile(
        IReadOnlyList<ResearchFeatureRow> rows,
        IReadOnlyList<double> returns,
        double maxDrawdown)
    {
        // Move size ignores direction, so a loss of 0.01 and a gain of 0.01 both contribute 0.01.
        var moveValues = returns.Where(IsFinite).Select(Math.Abs).ToList();
        // MFE and MAE always come from the 10-bar fields of every matched row, including rows
        // whose chosen return came from a strategy trade or from another horizon.
        var mfeValues = rows
            .Select(row => row.FutureMfe10Bars)
            .Where(value => value.HasValue && IsFinite(value.Value))
            .Select(value => Math.Abs(value!.Value))
            .ToList();
        var maeValues = rows
            .Select(row => row.FutureMae10Bars)
            .Where(value => value.HasValue && IsFinite(value.Value))
            .Select(value => Math.Abs(value!.Value))
            .ToList();
        // Only positive bar counts are kept; zero and missing counts play no part in picking the
        // hold length.
        var barsValues = rows
            .Select(row => row.TripleBarrierBarsToEvent10Bars)
            .Where(value => value.HasValue && value.Value > 0)
            .Select(value => value!.Value)
            .ToList();

        var averageMove = moveValues.Count == 0 ? 0 : moveValues.Average();
        var medianMove = Median(moveValues);
        // Without MFE data, the larger of the average and median absolute move is used as the
        // favourable excursion. Without MAE data, half the move is used, with a floor of 0.0005
        // (0.05 %).
        var averageMfe = mfeValues.Count == 0 ? Math.Max(averageMove, medianMove) : mfeValues.Average();
        var medianMfe = mfeValues.Count == 0 ? Math.Max(averageMove, medianMove) : Median(mfeValues);
        var averageMae = maeValues.Count == 0 ? Math.Max(averageMove * 0.5, 0.0005) : maeValues.Average();
        var medianMae = maeValues.Count == 0 ? Math.Max(medianMove * 0.5, 0.0005) : Median(maeValues);
        // The win and loss medians are 0 when there are no winners or no losers, because Median
        // returns 0 for an empty list.
        var winMove = Median(returns.Where(value => value > 0 && IsFinite(value)).ToList());
        var lossMove = Median(returns.Where(value => value < 0 && IsFinite(value)).Select(Math.Abs).ToList());

        // Stop is the larger of 1.25× median MAE and average MAE, with a floor of 0.0005, held
        // within 0.02 % to 8 %. Example: median MAE 0.004 and average MAE 0.006 give max(0.005,
        // 0.006) = 0.006.
        var recommendedStop = ClampPercent(Math.Max(medianMae * 1.25, Math.Max(averageMae, 0.0005)), 0.0002, 0.08);
        // Target is the largest of 0.75× median MFE, the average move and 1.1× the stop, capped at
        // 20 %. Continuing the example with median MFE 0.01 and average move 0.005: max(0.0075,
        // 0.005, 0.0066) = 0.0075. The stop is at most 0.08, so 1.1× stop never reaches the 0.2
        // cap, and for finite inputs the target stays at least 1.1× the stop.
        var recommendedTarget = ClampPercent(Math.Max(Math.Max(medianMfe * 0.75, averageMove), recommendedStop * 1.1), 0.0002, 0.2);
        // Reward-to-risk is target over stop, kept within 0.5 to 6; the running example gives
        // 0.0075 / 0.006 = 1.25.
        var recommendedRiskReward = recommendedStop <= 0
            ? 1.5
            : Math.Clamp(recommendedTarget / recommendedStop, 0.5, 6);
        // Trailing starts at the larger of 60 % of the target and the stop; in the example, 0.0045
        // against 0.006 gives 0.006. The next line trails by half the stop (0.003 here), never
        // less than 0.0002.
        var recommendedTrailStart = ClampPercent(Math.Max(recommendedTarget * 0.6, recommendedStop), 0.0002, 0.2);
        var recommendedTrailAmount = ClampPercent(Math.Max(recommendedStop * 0.5, 0.0002), 0.0002, 0.08);
        // Hold length is the median positive bars-to-event, rounded with Math.Round's default
        // to-even rule and kept within 1 to 100; with no bar data it is 10. Example: 3, 5, 8 and
        // 12 bars give a median of 6.5, which rounds to 6.
        var recommendedHoldBars = barsValues.Count == 0
            ? 10
            : Math.Clamp((int)Math.Round(Median(barsValues.Select(value => (double)value).ToList())), 1, 100);

        var profile = new ResearchPatternRiskProfile
        {
            AverageMovePercent = averageMove,
            MedianMovePercent = medianMove,
            AverageMfePercent = averageMfe,
            MedianMfePercent = medianMfe,
            AverageMaePercent = averageMae,
            MedianMaePercent = medianMae,
            WinMedianMovePercent = winMove,
            LossMedianMovePercent = lossMove,
            RecommendedStopPercent = recommendedStop,
            RecommendedTargetPercent = recommendedTarget,
            RecommendedTrailStartPercent = recommendedTrailStart,
            RecommendedTrailAmountPercent = recommendedTrailAmount,
            RecommendedRiskReward = recommendedRiskReward,
            RecommendedHoldBars = recommendedHoldBars,
            SampleDrawdownPercent = Math.Abs(maxDrawdown)
        };
        // The summary reports the averages for move, MFE and MAE, not the medians stored next to
        // them.
        profile.Summary = $"avg move {FormatPercentValue(averageMove)}, MFE {FormatPercentValue(averageMfe)}, MAE {FormatPercentValue(averageMae)}, stop {FormatPercentValue(recommendedStop)}, target {FormatPercentValue(recommendedTarget)}, hold {recommendedHoldBars} bars";
        return profile;
    }

    /// <summary>
    /// Ignores NaN and infinity, and returns 0 for null, empty or all-non-finite input. It sorts a
    /// copy and averages the two middle values for an even count: 1, 3, 5, 7 gives 4, while 1, 3, 5
    /// gives 3.
    /// </summary>
    private static double Median(IReadOnlyList<double> values)
    {
        if (values is null || values.Count == 0)
        {
            return 0;
        }

        var ordered = values.Where(IsFinite).OrderBy(value => value).ToList();
        if (ordered.Count == 0)
        {
            return 0;
        }

        var middle = ordered.Count / 2;
        return ordered.Count % 2 == 1
            ? ordered[middle]
            : (ordered[middle - 1] + ordered[middle]) / 2;
    }

    /// <summary>
    /// Non-finite values fall to the minimum instead of propagating. Negatives are folded to their
    /// magnitude before clamping, so -0.1 with a 0.08 ceiling returns 0.08.
    /// </summary>
    private static double ClampPercent(double value, double min, double max)
    {
        if (!IsFinite(value))
        {
            return min;
        }

        return Math.Clamp(Math.Abs(value), min, max);
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// P2 multiplies by 100 and keeps two decimals under invariant formatting, so 0.0125 becomes
    /// "1.25 %" whatever the machine's culture.
    /// </summary>
    private static string FormatPercentValue(double value)
    {
        return value.ToString("P2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Scores a pattern from 0 to 100: up to 35 for win rate, 35 for profit factor (full at 2 or
    /// more), 15 for average return (full at 0.015) and 15 for sample size (full at 150 rows),
    /// minus cost penalties. Example: win rate 0.55, profit factor 1.5, average return 0.004 and 80
    /// rows give 19.25 + 26.25 + 4 + 8 = 57.5 before penalties.
    /// </summary>
    private static double CalculateEdgeScore(double winRate, double profitFactor, double averageReturn, int sampleSize, ResearchCostMetrics? costMetrics)
    {
        var score = 0.0;
        score += Math.Clamp(winRate, 0, 1) * 35;
        score += Math.Clamp(profitFactor / 2, 0, 1) * 35;
        // A zero or negative average adds nothing; it never subtracts.
        score += averageReturn > 0 ? Math.Min(15, averageReturn * 1000) : 0;
        score += Math.Min(15, sampleSize / 10.0);

        // Penalties stack, up to 50 points in all: 25 when costs turn a positive zero-cost return
        // into a non-positive one, 15 above 20 trades per day, and 10 when VsBuyAndHold is
        // negative.
        if (costMetrics is not null)
        {
            if (costMetrics.RealCostNetReturn <= 0 && costMetrics.ZeroCostNetReturn > 0)
            {
                score -= 25;
            }

            if (costMetrics.TradesPerDay > 20)
            {
                score -= 15;
            }

            if (costMetrics.VsBuyAndHold < 0)
            {
                score -= 10;
            }
        }

        // The final clamp keeps heavily penalised patterns at 0 instead of going negative.
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Returns a new descriptive dictionary for the pattern on every call, which matters because
    /// BuildCandidate adds to it. The entries are display labels that Matches never reads, so
    /// changing a threshold there does not update them. Patterns without an entry here, such as
    /// session_breakout, high_atr_reversal and low_volatility_expansion, get a single "pattern" key
    /// holding the name as passed in.
    /// </summary>
    private static Dictionary<string, object?> BuildConditionSummary(string pattern)
    {
        return pattern.ToLowerInvariant() switch
        {
            "compression_breakout" => new Dictionary<string, object?>
            {
                ["compression_flag"] = true,
                ["breakout_flag"] = true
            },
            "volume_spike_continuation" => new Dictionary<string, object?>
            {
                ["volume_ratio20_min"] = 1.8,
                ["trend_direction3"] = "non-zero"
            },
            "trend_pullback" => new Dictionary<string, object?>
            {
                ["body_ratio_max"] = 0.45,
                ["range_to_atr_max"] = 1.2
            },
            "ny_open_breakout" => new Dictionary<string, object?>
            {
                ["session_ny_open"] = true,
                ["breakout_flag"] = true
            },
            "london_overlap_trend" => new Dictionary<string, object?>
            {
                ["session_london_overlap"] = true,
                ["mtf_alignment"] = "bull or bear"
            },
            "asia_compression_breakout" => new Dictionary<string, object?>
            {
                ["session_asia"] = true,
                ["compression_flag"] = true
            },
            "expansion_candle_continuation" => new Dictionary<string, object?>
            {
                ["expansion_candle_state"] = true,
                ["mtf_alignment"] = "bull or bear"
            },
            "inside_bar_breakout" => new Dictionary<string, object?>
            {
                ["prior_inside_bar_state"] = true,
                ["inside_bar_breakout"] = "up or down"
            },
            "inside_bar_breakout_up" => new Dictionary<string, object?>
            {
                ["prior_inside_bar_state"] = true,
                ["inside_bar_breakout_up"] = true
            },
            "inside_bar_breakout_down" => new Dictionary<string, object?>
            {
                ["prior_inside_bar_state"] = true,
                ["inside_bar_breakout_down"] = true
            },
            "opening_range_breakout" => new Dictionary<string, object?>
            {
                ["opening_range_breakout"] = "up or down"
            },
            "opening_range_breakout_up" => new Dictionary<string, object?>
            {
                ["opening_range_breakout_up"] = true
            },
            "opening_range_breakout_down" => new Dictionary<string, object?>
            {
                ["opening_range_breakout_down"] = true
            },
            "adaptive_orb_high_quality" => new Dictionary<string, object?>
            {
                ["adaptive_orb_has_target"] = true,
                ["adaptive_orb_breakout_quality_min"] = 64,
                ["adaptive_orb_target_1_confidence_min"] = 55
            },
            "adaptive_orb_trend_target" => new Dictionary<string, object?>
            {
                ["adaptive_orb_regime"] = "trending or breakout",
                ["adaptive_orb_composite_bias"] = "aligned",
                ["adaptive_orb_has_target"] = true
            },
            "adaptive_orb_counter_bias" => new Dictionary<string, object?>
            {
                ["adaptive_orb_composite_bias"] = "counter",
                ["adaptive_orb_breakout_quality_min"] = 64
            },
            "strat_2_1_2_bull" => new Dictionary<string, object?>
            {
                ["TheStrat signal"] = "2-1-2 Bull"
            },
            "strat_2_1_2_bear" => new Dictionary<string, object?>
            {
                ["TheStrat signal"] = "2-1-2 Bear"
            },
            "strat_3_1_2_bull" => new Dictionary<string, object?>
            {
                ["TheStrat signal"] = "3-1-2 Bull"
            },
            "strat_3_1_2_bear" => new Dictionary<string, object?>
            {
                ["TheStrat signal"] = "3-1-2 Bear"
            },
            "strat_3_2_2_bull" => new Dictionary<string, object?>
            {
                ["TheStrat signal"] = "3-2-2 Bull"
            },
            "strat_3_2_2_bear" => new Dictionary<string, object?>
            {
                ["TheStrat signal"] = "3-2-2 Bear"
            },
            "broadening_formation" => new Dictionary<string, object?>
            {
                ["broadening_formation_state"] = true
            },
            "pmg_bull" => new Dictionary<string, object?>
            {
                ["pmg_bull_state"] = true
            },
            "pmg_bear" => new Dictionary<string, object?>
            {
                ["pmg_bear_state"] = true
            },
            "vol_buy_sell_bull_momentum" => new Dictionary<string, object?>
            {
                ["Vol Buy Sell momentum state"] = 2
            },
            "vol_buy_sell_bear_momentum" => new Dictionary<string, object?>
            {
                ["Vol Buy Sell momentum state"] = -2
            },
            "vol_buy_sell_bull_exhaustion" => new Dictionary<string, object?>
            {
                ["Vol Buy Sell momentum state"] = 1
            },
            "vol_buy_sell_bear_exhaustion" => new Dictionary<string, object?>
            {
                ["Vol Buy Sell momentum state"] = -1
            },
            "orderflow_ask_imbalance" => new Dictionary<string, object?>
            {
                ["orderflow_ask_imbalance"] = true
            },
            "orderflow_bid_imbalance" => new Dictionary<string, object?>
            {
                ["orderflow_bid_imbalance"] = true
            },
            "orderflow_buy_absorption" => new Dictionary<string, object?>
            {
                ["orderflow_absorption_buy"] = true
            },
            "orderflow_sell_absorption" => new Dictionary<string, object?>
            {
                ["orderflow_absorption_sell"] = true
            },
            "regime_trending" => new Dictionary<string, object?>
            {
                ["regime_trending"] = true
            },
            "regime_rotational" => new Dictionary<string, object?>
            {
                ["regime_rotational"] = true
            },
            "regime_breakout" => new Dictionary<string, object?>
            {
                ["regime_breakout"] = true
            },
            "regime_mean_reverting" => new Dictionary<string, object?>
            {
                ["regime_mean_reverting"] = true
            },
            "pa_reversal_bull" => new Dictionary<string, object?>
            {
                ["pa_reversal_signal_bull"] = true
            },
            "pa_reversal_bear" => new Dictionary<string, object?>
            {
                ["pa_reversal_signal_bear"] = true
            },
            "pa_pressure_exhaustion_bull" => new Dictionary<string, object?>
            {
                ["pa_pressure_exhaustion_bull"] = true
            },
            "pa_pressure_exhaustion_bear" => new Dictionary<string, object?>
            {
                ["pa_pressure_exhaustion_bear"] = true
            },
            "pa_breakout_test_long" => new Dictionary<string, object?>
            {
                ["pa_breakout_test_long"] = true
            },
            "pa_breakout_test_short" => new Dictionary<string, object?>
            {
                ["pa_breakout_test_short"] = true
            },
            "pa_tick_failure_long" => new Dictionary<string, object?>
            {
                ["pa_breakout_failure_tick_long"] = "1 or 5 tick recovery"
            },
            "pa_tick_failure_short" => new Dictionary<string, object?>
            {
                ["pa_breakout_failure_tick_short"] = "1 or 5 tick rejection"
            },
            "pa_double_bottom" => new Dictionary<string, object?>
            {
                ["pa_double_bottom"] = "standard or micro"
            },
            "pa_double_top" => new Dictionary<string, object?>
            {
                ["pa_double_top"] = "standard or micro"
            },
            "pa_ema20_with_trend" => new Dictionary<string, object?>
            {
                ["pa_ema20_with_trend"] = true
            },
            "pa_ema20_counter_trend" => new Dictionary<string, object?>
            {
                ["pa_ema20_counter_trend"] = true
            },
            "strategy_entry" => new Dictionary<string, object?>
            {
                ["strategy_entry_signal"] = "long or short"
            },
            "strategy_long_entry" => new Dictionary<string, object?>
            {
                ["strategy_long_entry_signal"] = true
            },
            "strategy_short_entry" => new Dictionary<string, object?>
            {
                ["strategy_short_entry_signal"] = true
            },
            "strategy_winner_setup" => new Dictionary<string, object?>
            {
                ["strategy_entry_signal"] = "long or short",
                ["strategy_entry_trade_winner"] = true
            },
            "strategy_loser_setup" => new Dictionary<string, object?>
            {
                ["strategy_entry_signal"] = "long or short",
                ["strategy_entry_trade_loser"] = true
            },
            "strategy_mtf_aligned_entry" => new Dictionary<string, object?>
            {
                ["strategy_entry"] = true,
                ["mtf_alignment"] = "entry direction aligned"
            },
            "strategy_regime_breakout_entry" => new Dictionary<string, object?>
            {
                ["strategy_entry"] = true,
                ["regime_breakout"] = true
            },
            "strategy_orderflow_aligned_entry" => new Dictionary<string, object?>
            {
                ["strategy_entry"] = true,
                ["orderflow"] = "delta or imbalance aligned with entry"
            },
            "sfg_bull_confluence" => new Dictionary<string, object?>
            {
                ["sfg_bull_confluence"] = true
            },
            "sfg_bear_confluence" => new Dictionary<string, object?>
            {
                ["sfg_bear_confluence"] = true
            },
            "sfg_tsi_bull" => new Dictionary<string, object?>
            {
                ["sfg_bull_confluence"] = true,
                ["sfg_tsi"] = "> 0",
                ["bias_alignment"] = "> 0"
            },
            "sfg_tsi_bear" => new Dictionary<string, object?>
            {
                ["sfg_bear_confluence"] = true,
                ["sfg_tsi"] = "< 0",
                ["bias_alignment"] = "< 0"
            },
            "sfg_gap_continuation_bull" => new Dictionary<string, object?>
            {
                ["sfg_bull_confluence"] = true,
                ["gap_bias"] = "> 0",
                ["gap_filled"] = false
            },
            "sfg_gap_continuation_bear" => new Dictionary<string, object?>
            {
                ["sfg_bear_confluence"] = true,
                ["gap_bias"] = "< 0",
                ["gap_filled"] = false
            },
            "sfg_reclaim_bull" => new Dictionary<string, object?>
            {
                ["distance_from_dsfg"] = "> 0",
                ["distance_from_rsfg"] = "> 0",
                ["sfg_tsi"] = "> 0"
            },
            "sfg_reject_bear" => new Dictionary<string, object?>
            {
                ["distance_from_dsfg"] = "< 0",
                ["distance_from_rsfg"] = "< 0",
                ["sfg_tsi"] = "< 0"
            },
            _ => new Dictionary<string, object?>
            {
                ["pattern"] = pattern
            }
        };
    }

    /// <summary>
    /// Reads one feature, treating a missing key as 0; row.Features must be non-null.
    /// </summary>
    private static double Feature(ResearchFeatureRow row, string key)
    {
        return row.Features.TryGetValue(key, out var value) ? value : 0;
    }

    /// <summary>
    /// Looks up a feature whose key may carry a prefix. It tries the exact key first, through the
    /// dictionary's own lookup, then the first key ending in "." or "_" plus the suffix, ignoring
    /// case; suffix "Signal" matches "orb.Signal" or "x_signal". When several keys qualify, the
    /// dictionary's enumeration order picks one. With no match the result is 0.
    /// </summary>
    private static double FeatureBySuffix(ResearchFeatureRow row, string suffix)
    {
        if (row?.Features is null || string.IsNullOrWhiteSpace(suffix))
        {
            return 0;
        }

        if (row.Features.TryGetValue(suffix, out var exact))
        {
            return exact;
        }

        foreach (var feature in row.Features)
        {
            if (feature.Key.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase) ||
                feature.Key.EndsWith("_" + suffix, StringComparison.OrdinalIgnoreCase))
            {
                return feature.Value;
            }
        }

        return 0;
    }

    /// <summary>
    /// Chooses one outcome per row in priority order. First comes the strategy's entry trade return
    /// on bars with a non-zero entry signal, then the running trade return while the strategy is in
    /// position, then the 10-, 5- and 20-bar future returns. A signal without its return key falls
    /// through to the next source. Null means the row has no outcome and is left out of the
    /// statistics.
    /// </summary>
    public static double? GetPrimaryFutureReturn(ResearchFeatureRow row)
    {
        if (row?.Features is not null &&
            Math.Abs(Feature(row, "strategy_entry_signal")) > 0 &&
            row.Features.TryGetValue("strategy_entry_trade_return", out var entryTradeReturn))
        {
            return entryTradeReturn;
        }

        if (row?.Features is not null &&
            Math.Abs(Feature(row, "strategy_in_position")) > 0 &&
            row.Features.TryGetValue("strategy_trade_return", out var tradeReturn))
        {
            return tradeReturn;
        }

        // The 20-bar value is used only when both the 10-bar and 5-bar values are missing.
        return row.FutureReturn10Bars ?? row.FutureReturn5Bars ?? row.FutureReturn20Bars;
    }

    /// <summary>
    /// Treats returns as additive steps on an equity curve that starts at 0 and returns the deepest
    /// fall from a running peak as a positive number. The peak also starts at 0, so an opening loss
    /// counts. Example: 0.02, -0.01, -0.03, 0.01 gives equity 0.02, 0.01, -0.02, -0.01 and a
    /// drawdown of 0.04. Empty input returns 0.
    /// </summary>
    public static double CalculateMaxDrawdown(IEnumerable<double> returns)
    {
        var equity = 0.0;
        var peak = 0.0;
        var maxDrawdown = 0.0;

        foreach (var value in returns)
        {
            equity += value;
            peak = Math.Max(peak, equity);
            // Drawdown stays non-positive inside the loop and is turned positive on return.
            maxDrawdown = Math.Min(maxDrawdown, equity - peak);
        }

        return Math.Abs(maxDrawdown);
    }
}
