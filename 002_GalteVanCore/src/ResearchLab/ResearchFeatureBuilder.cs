/*
 * Turns a time-ordered list of price bars into one feature row per bar for research. Each row gets
 * candle shape, rolling averages, bar-structure and price-action patterns, session and
 * opening-range state, multi-timeframe direction, order flow, regime flags, SFG levels, adaptive
 * opening-range targets and forward-looking outcome labels. BuildFeatureRows first builds
 * whole-series arrays once: true ranges, opening-range states, fair-value-gap snapshots and SFG
 * snapshots. It then walks the bars in order, carrying running delta totals through the loop. Each
 * Add* helper writes keys into the row's Features dictionary, and several later helpers read keys
 * written earlier through Feature, so the call order inside the loop matters. The label helpers
 * read bars after the current index, so each row mixes values known at that bar with outcomes from
 * later bars.
 */
using GalteVan.Core.MarketAnalysis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.ResearchLab;

/// <summary>
/// Holds only constants; every helper is static and works on the lists passed in, so one instance
/// can build rows for several series in turn.
/// </summary>
public class ResearchFeatureBuilder
{
    /// <summary>
    /// Window length for atr14, which is a plain mean of the last 14 true ranges rather than a
    /// smoothed average; early bars average whatever fewer ranges exist.
    /// </summary>
    private const int AtrPeriod = 14;
    /// <summary>
    /// Window length shared by the 20-bar averages, the prior high/low window, trend efficiency and
    /// the EMA period in the price-action features.
    /// </summary>
    private const int LookbackPeriod = 20;

    /// <summary>
    /// Returns rows in the same order and count as bars, and a null or empty input yields an empty
    /// list. lookaheadBars picks the forward-return horizons, and both settings objects pass
    /// through Normalize before use.
    /// </summary>
    public List<ResearchFeatureRow> BuildFeatureRows(
        IReadOnlyList<ResearchBar> bars,
        IEnumerable<int> lookaheadBars,
        ResearchOpeningRangeSettings? openingRangeSettings = null,
        ResearchTargetLabelSettings? labelSettings = null)
    {
        if (bars == null || bars.Count == 0)
            return new List<ResearchFeatureRow>();

        // A null lookahead list becomes 5, 10 and 20. A non-null list keeps only positive,
        // distinct values in ascending order, so a list with no positive values produces no
        // forward returns at all.
        var lookaheads = lookaheadBars?
            .Where(value => value > 0)
            .Distinct()
            .OrderBy(value => value)
            .ToArray() ?? new[] { 5, 10, 20 };

        // These series-wide arrays are indexed by bar position and built once before the loop; the
        // per-index lookups below rely on each having one entry per bar.
        var trueRanges = BuildTrueRanges(bars);
        var orSettings = ResearchOpeningRangeSettings.Normalize(openingRangeSettings);
        // The normalized label settings also supply the window length for the adaptive
        // opening-range outcome labels at the end of the loop.
        var labels = ResearchTargetLabelSettings.Normalize(labelSettings);
        var openingRangeStates = BuildOpeningRangeStates(bars, orSettings);
        // Fair value gaps older than 120 bars drop out of the snapshots.
        var fairValueGaps = BuildFairValueGapSnapshots(bars, 120);
        var sfgFeatures = ResearchSfgFeatureCalculator.Build(bars, trueRanges);
        // Higher-timeframe bar counts come from the estimated bar length. If it cannot be
        // estimated (0), the fallbacks 12, 48 and 288 match 5-minute bars. For example, 15-minute
        // bars give 4, 16 and 96.
        var timeframeMinutes = EstimateTimeframeMinutes(bars);
        var oneHourBars = BarsForDuration(timeframeMinutes, TimeSpan.FromHours(1), 12);
        var fourHourBars = BarsForDuration(timeframeMinutes, TimeSpan.FromHours(4), 48);
        var dailyBars = BarsForDuration(timeframeMinutes, TimeSpan.FromDays(1), 288);
        var rows = new List<ResearchFeatureRow>(bars.Count);
        // cumulativeDelta runs across the whole series, while the session total resets whenever
        // the New York calendar date changes.
        double cumulativeDelta = 0d;
        double sessionCumulativeDelta = 0d;
        // Starting from DateTime.MinValue means the first bar with any later date resets the
        // session total.
        var currentSessionDate = DateTime.MinValue.Date;

        for (var index = 0; index < bars.Count; index++)
        {
            var bar = bars[index];
            // Range and wicks are clamped at zero, so a bar with high below low or open outside
            // the high-low span gives sizes of 0 rather than negative ones.
            var range = Math.Max(0d, bar.High - bar.Low);
            var body = Math.Abs(bar.Close - bar.Open);
            var upperWick = Math.Max(0d, bar.High - Math.Max(bar.Open, bar.Close));
            var lowerWick = Math.Max(0d, Math.Min(bar.Open, bar.Close) - bar.Low);

            // Windows include the current bar and shrink at the start. At index 5 the ATR averages
            // true ranges 0 through 5, and from index 13 on it averages exactly 14.
            var atr = Average(trueRanges, Math.Max(0, index - AtrPeriod + 1), index);
            var avgRange = AverageRange(bars, Math.Max(0, index - LookbackPeriod + 1), index);
            var avgBody = AverageBody(bars, Math.Max(0, index - LookbackPeriod + 1), index);
            var avgVolume = AverageVolume(bars, Math.Max(0, index - LookbackPeriod + 1), index);
            // Prior high and low cover the 20 bars before this one and exclude it, so a close
            // beyond them is a fresh break. At index 0 the window is empty and both come back 0,
            // which later checks treat as no level.
            var priorHigh = MaxHigh(bars, Math.Max(0, index - LookbackPeriod), index - 1);
            var priorLow = MinLow(bars, Math.Max(0, index - LookbackPeriod), index - 1);

            var shortTrendDirection = GetTrendDirection(bars, index);
            var trendEfficiency = TrendEfficiency(bars, trueRanges, index, LookbackPeriod);
            // Session buckets use UTC hours, while the New York clock drives the session date and
            // the NY-open and overlap windows.
            var session = GetUtcSession(bar.Time);
            var newYorkTime = ConvertToNewYorkTime(bar.Time);

            var orderFlow = GetOrderFlowMetrics(bar);
            var sessionDate = newYorkTime.Date;
            // A new New York date resets the session delta before this bar's delta is added, so
            // the first bar of a date starts the session total at its own delta.
            if (sessionDate != currentSessionDate)
            {
                currentSessionDate = sessionDate;
                sessionCumulativeDelta = 0d;
            }

            cumulativeDelta += orderFlow.Delta;
            sessionCumulativeDelta += orderFlow.Delta;

            // Compression means this bar's range is under 70% of the 20-bar average range, which
            // includes this bar. With an average of 10, a range below 7 sets the flag.
            var compressionFlag = avgRange > 0d && range < avgRange * 0.7;
            // && binds tighter than ||, so this reads as (close above prior high) or (close below
            // prior low), each counted only when that level is positive.
            var breakoutFlag = priorHigh > 0d && bar.Close > priorHigh || priorLow > 0d && bar.Close < priorLow;

            var row = new ResearchFeatureRow
            {
                Symbol = bar.Symbol,
                Timeframe = bar.Timeframe,
                Time = bar.Time,
                Open = bar.Open,
                High = bar.High,
                Low = bar.Low,
                Close = bar.Close,
                Volume = bar.Volume
            };

            // Features are written in a fixed order because later helpers read earlier keys
            // through Feature, which yields 0 for a key not yet written.
            row.Features["atr14"] = atr;
            row.Features["range_size"] = range;
            row.Features["body_size"] = body;
            row.Features["upper_wick_size"] = upperWick;
            row.Features["lower_wick_size"] = lowerWick;
            row.Features["body_ratio"] = SafeDivide(body, range);
            // body_pct is a second name for the same value as body_ratio; the price-action helper
            // reads body_pct.
            row.Features["body_pct"] = row.Features["body_ratio"];
            row.Features["upper_wick_ratio"] = SafeDivide(upperWick, range);
            row.Features["lower_wick_ratio"] = SafeDivide(lowerWick, range);
            row.Features["wick_pct"] = SafeDivide(upperWick + lowerWick, range);
            row.Features["wick_imbalance"] = SafeDivide(upperWick - lowerWick, range);
            // Close location runs from 0 at the low to 1 at the high; a zero-range bar gives 0
            // through SafeDivide.
            row.Features["close_location"] = SafeDivide(bar.Close - bar.Low, range);
            row.Features["volume_ratio20"] = avgVolume > 0 ? bar.Volume / avgVolume : 0d;
            row.Features["trend_direction3"] = shortTrendDirection;
            // Both helpers read keys set just above (body_pct, close_location, the wick ratios and
            // trend_direction3), so they must stay after those assignments.
            AddBarStructureFeatures(row, bars, index);
            AddPriceActionTemplateFeatures(row, bars, index, avgRange, avgVolume, atr);
            row.Features["compression_flag"] = compressionFlag ? 1d : 0d;
            row.Features["breakout_flag"] = breakoutFlag ? 1d : 0d;
            row.Features["range_to_atr"] = SafeDivide(range, atr);
            row.Features["range_expansion_ratio20"] = SafeDivide(range, avgRange);
            row.Features["body_expansion_ratio20"] = SafeDivide(body, avgBody);
            row.Features["expansion_candle_state"] = avgRange > 0d && range >= avgRange * 1.5 ? 1d : 0d;
            // Distances are fractions of the close: a prior high of 105 with a close of 100 gives
            // 0.05 to the high.
            row.Features["distance_from_20_high"] = priorHigh > 0d ? SafeDivide(priorHigh - bar.Close, bar.Close) : 0d;
            row.Features["distance_from_20_low"] = priorLow > 0d ? SafeDivide(bar.Close - priorLow, bar.Close) : 0d;
            row.Features["session_asia"] = session == "Asia" ? 1d : 0d;
            row.Features["session_london"] = session == "London" ? 1d : 0d;
            row.Features["session_new_york"] = session == "NewYork" ? 1d : 0d;
            // Windows are half-open in New York local time, so 09:30 is inside the open window and
            // 10:30 is not.
            row.Features["session_ny_open"] = IsTimeInRange(newYorkTime.TimeOfDay, new TimeSpan(9, 30, 0), new TimeSpan(10, 30, 0)) ? 1d : 0d;
            row.Features["session_london_overlap"] = IsTimeInRange(newYorkTime.TimeOfDay, new TimeSpan(8, 0, 0), new TimeSpan(12, 0, 0)) ? 1d : 0d;
            row.Features["session_asia_compression"] = session == "Asia" && compressionFlag ? 1d : 0d;
            row.Features["trend_efficiency20"] = trendEfficiency;
            // These steps must come before the adaptive opening-range step. It reads the breakout
            // flags, the mtf alignment flags, orderflow_delta_ratio, pa_ema20 and the SFG level
            // keys that these steps and the ones above write.
            AddOpeningRangeFeatures(row, bars, index, openingRangeStates);
            AddMultiTimeframeFeatures(row, bars, index, oneHourBars, fourHourBars, dailyBars);
            AddOrderFlowFeatures(row, orderFlow, cumulativeDelta, sessionCumulativeDelta, avgVolume);
            AddRegimeFeatures(row, range, avgRange, atr, trendEfficiency, breakoutFlag);
            AddSfgFeatures(row, bar, sfgFeatures, index);
            // distance_from_vwap is written only when the bar's metadata holds a numeric vwap;
            // otherwise the key is absent from that row.
            AddMetadataFeature(row, bar, "vwap", "distance_from_vwap");
            // Prebuilt and indicator values come after the computed ones. A prebuilt key with the
            // same name replaces the computed value, including keys the adaptive step reads next.
            AddPrebuiltFeatures(row, bar);
            AddIndicatorFeatures(row, bar);
            // Returns the engine result so the outcome labels below test the same targets and
            // invalidation price.
            var adaptiveOrb = AddAdaptiveOpeningRangeFeatures(
                row,
                bars,
                index,
                openingRangeStates,
                fairValueGaps,
                atr,
                avgRange,
                avgVolume,
                trendEfficiency,
                priorHigh,
                priorLow);

            // The label helpers read bars after index. ApplyAdaptiveOrbOutcomeLabels also reads
            // adaptive_orb_direction from the row, so it must follow the adaptive step.
            ApplyFutureReturns(row, bars, index, lookaheads);
            ApplyTripleBarrierLabels(row, bars, index, labels);
            ApplyAdaptiveOrbOutcomeLabels(row, bars, index, adaptiveOrb, labels.LookaheadBars);
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Copies the precomputed SFG snapshot for this bar. If the snapshot list is shorter than the
    /// bars, the later rows get no SFG keys at all rather than zeros.
    /// </summary>
    private static void AddSfgFeatures(ResearchFeatureRow row, ResearchBar bar, IReadOnlyList<ResearchSfgFeatureSnapshot> snapshots, int index)
    {
        if (row == null || bar == null || snapshots == null || index < 0 || index >= snapshots.Count)
            return;

        var sfg = snapshots[index];
        row.Features["sfg_avg_session_range"] = sfg.AverageSessionRange;
        row.Features["sfg_tsi"] = sfg.Tsi;
        // Each level writes six keys under its prefix; seven of these prefixes are read back later
        // as adaptive target candidates.
        AddSfgLevel(row, bar, "dsfg", sfg.Dsfg);
        AddSfgLevel(row, bar, "wsfg", sfg.Wsfg);
        AddSfgLevel(row, bar, "msfg", sfg.Msfg);
        AddSfgLevel(row, bar, "ysfg", sfg.Ysfg);
        AddSfgLevel(row, bar, "asfg", sfg.Asfg);
        AddSfgLevel(row, bar, "esfg", sfg.Esfg);
        AddSfgLevel(row, bar, "nyse_sfg", sfg.NyseSfg);
        AddSfgLevel(row, bar, "pnyse_sfg", sfg.PnyseSfg);
        AddSfgLevel(row, bar, "rsfg", sfg.Rsfg);
        row.Features["sfg_alignment_score"] = sfg.SfgAlignmentScore;
        row.Features["sfg_bull_confluence"] = sfg.SfgBullConfluence;
        row.Features["sfg_bear_confluence"] = sfg.SfgBearConfluence;
        row.Features["sfg_nearest_distance"] = sfg.SfgNearestDistance;
        row.Features["gap_type"] = sfg.GapType;
        row.Features["gap_bias"] = sfg.GapBias;
        row.Features["gap_filled"] = sfg.GapFilled;
        row.Features["bias_alignment"] = sfg.BiasAlignment;
        row.Features["trend_bias_position"] = sfg.TrendBiasPosition;
        row.Features["volume_bias_position"] = sfg.VolumeBiasPosition;
        row.Features["alpha_bias_position"] = sfg.AlphaBiasPosition;
    }

    /// <summary>
    /// A level price of 0 counts as absent, so distance, above and below all stay 0. Otherwise the
    /// distance is signed: close 100 with level 98 gives 0.02 and sets the above flag.
    /// </summary>
    private static void AddSfgLevel(ResearchFeatureRow row, ResearchBar bar, string prefix, SfgLevel level)
    {
        row.Features[prefix] = level.Sfg;
        row.Features[prefix + "_vwap"] = level.Vwap;
        row.Features[prefix + "_direction"] = level.Direction;
        row.Features["distance_from_" + prefix] = level.Sfg > 0d && bar.Close > 0d
            ? SafeDivide(bar.Close - level.Sfg, bar.Close)
            : 0d;
        row.Features[prefix + "_above"] = level.Sfg > 0d && bar.Close > level.Sfg ? 1d : 0d;
        row.Features[prefix + "_below"] = level.Sfg > 0d && bar.Close < level.Sfg ? 1d : 0d;
    }

    /// <summary>
    /// Classifies the bar against the previous one in a 1-2-3 scheme: 1 inside, 2 directional, 3
    /// outside. The separate signed key adds the direction to 2.
    /// </summary>
    private static void AddBarStructureFeatures(ResearchFeatureRow row, IReadOnlyList<ResearchBar> bars, int index)
    {
        if (row == null || bars == null || index < 0 || index >= bars.Count)
            return;

        // The first bar has no predecessor, so its flags are zeroed; strat_signed_bar_type and the
        // strat_signal keys are not written for it.
        if (index == 0)
        {
            row.Features["higher_high_state"] = 0;
            row.Features["lower_low_state"] = 0;
            row.Features["inside_bar_state"] = 0;
            row.Features["outside_bar_state"] = 0;
            row.Features["two_up_state"] = 0;
            row.Features["two_down_state"] = 0;
            row.Features["strat_bar_type"] = 0;
            row.Features["strat_direction"] = 0;
            row.Features["prior_inside_bar_state"] = 0;
            row.Features["inside_bar_breakout_up"] = 0;
            row.Features["inside_bar_breakout_down"] = 0;
            row.Features["broadening_formation_state"] = 0;
            row.Features["pmg_up_count"] = 0;
            row.Features["pmg_down_count"] = 0;
            row.Features["pmg_bull_state"] = 0;
            row.Features["pmg_bear_state"] = 0;
            return;
        }

        var current = bars[index];
        var previous = bars[index - 1];
        var higherHigh = current.High > previous.High;
        var lowerLow = current.Low < previous.Low;
        // Inside uses inclusive bounds, so a bar matching the previous high and low exactly is
        // inside. Outside needs both extremes strictly exceeded.
        var insideBar = current.High <= previous.High && current.Low >= previous.Low;
        var outsideBar = higherHigh && lowerLow;
        var twoUp = higherHigh && !lowerLow;
        var twoDown = lowerLow && !higherHigh;
        // Needs index 2 or more. inside_bar_breakout_up then fires when this bar takes out the
        // inside bar's high, for example an inside-bar high of 50.5 and a current high of 50.6.
        var priorInsideBar = index > 1 && previous.High <= bars[index - 2].High && previous.Low >= bars[index - 2].Low;

        row.Features["higher_high_state"] = higherHigh ? 1d : 0d;
        row.Features["lower_low_state"] = lowerLow ? 1d : 0d;
        row.Features["inside_bar_state"] = insideBar ? 1d : 0d;
        row.Features["outside_bar_state"] = outsideBar ? 1d : 0d;
        row.Features["two_up_state"] = twoUp ? 1d : 0d;
        row.Features["two_down_state"] = twoDown ? 1d : 0d;
        // Checked in the order inside, outside, directional. For finite prices at index 1 or more,
        // one of these always applies, so 0 appears only on the first bar.
        row.Features["strat_bar_type"] = insideBar ? 1d : outsideBar ? 3d : twoUp || twoDown ? 2d : 0d;
        row.Features["strat_direction"] = twoUp ? 1d : twoDown ? -1d : 0d;
        row.Features["strat_signed_bar_type"] = GetSignedStratBarType(bars, index);
        row.Features["prior_inside_bar_state"] = priorInsideBar ? 1d : 0d;
        row.Features["inside_bar_breakout_up"] = priorInsideBar && current.High > previous.High ? 1d : 0d;
        row.Features["inside_bar_breakout_down"] = priorInsideBar && current.Low < previous.Low ? 1d : 0d;
        row.Features["broadening_formation_state"] = IsBroadeningFormation(bars, index) ? 1d : 0d;

        // Run lengths count back from this bar while each high strictly beats the one before.
        // Highs 10, 11, 12, 13 ending here give 3, which sets pmg_bull_state.
        var bullishRun = CountConsecutiveHigherHighs(bars, index);
        var bearishRun = CountConsecutiveLowerLows(bars, index);
        row.Features["pmg_up_count"] = bullishRun;
        row.Features["pmg_down_count"] = bearishRun;
        row.Features["pmg_bull_state"] = bullishRun >= 3 ? 1d : 0d;
        row.Features["pmg_bear_state"] = bearishRun >= 3 ? 1d : 0d;

        AddStratSignalFeatures(row, bars, index);
    }

    /// <summary>
    /// Derives price-action flags from the candle ratios already in the row plus fresh scans of
    /// earlier bars. avgRange, avgVolume and atr are the loop's 20-bar and 14-bar values for this
    /// index.
    /// </summary>
    private static void AddPriceActionTemplateFeatures(
        ResearchFeatureRow row,
        IReadOnlyList<ResearchBar> bars,
        int index,
        double avgRange,
        double avgVolume,
        double atr)
    {
        if (row == null || bars == null || index < 0 || index >= bars.Count)
            return;

        var bar = bars[index];
        var range = Math.Max(0d, bar.High - bar.Low);
        var bodyPct = Feature(row, "body_pct");
        var closeLocation = Feature(row, "close_location");
        var upperWickRatio = Feature(row, "upper_wick_ratio");
        var lowerWickRatio = Feature(row, "lower_wick_ratio");
        var relativeVolume = avgVolume > 0 ? SafeDivide(bar.Volume, avgVolume) : 0d;
        // tick is 2.5% of the ATR, or of the average range when the ATR is 0, with a tiny floor so
        // comparisons never use zero. An ATR of 4 gives a tick of 0.1 and a five-tick margin of
        // 0.5.
        var tick = Math.Max(1e-8, (atr > 0 ? atr : avgRange) * 0.025);

        row.Features["pa_bar_direction"] = bar.Close > bar.Open ? 1d : bar.Close < bar.Open ? -1d : 0d;
        row.Features["pa_bar_length"] = range;
        row.Features["pa_bar_length_atr"] = SafeDivide(range, atr);
        row.Features["pa_bar_body_pct_30"] = bodyPct >= 0.30 ? 1d : 0d;
        row.Features["pa_bar_body_pct_50"] = bodyPct >= 0.50 ? 1d : 0d;
        row.Features["pa_bar_body_pct_51"] = bodyPct >= 0.51 ? 1d : 0d;
        row.Features["pa_close_percent"] = closeLocation;
        row.Features["pa_bull_close_near_high_20"] = closeLocation >= 0.80 ? 1d : 0d;
        row.Features["pa_bull_close_near_high_25"] = closeLocation >= 0.75 ? 1d : 0d;
        row.Features["pa_bear_close_near_low_20"] = closeLocation <= 0.20 ? 1d : 0d;
        row.Features["pa_bear_close_near_low_25"] = closeLocation <= 0.25 ? 1d : 0d;
        row.Features["pa_n_bars_up_3"] = CountConsecutiveCloses(bars, index, 1) >= 3 ? 1d : 0d;
        row.Features["pa_n_bars_down_3"] = CountConsecutiveCloses(bars, index, -1) >= 3 ? 1d : 0d;
        row.Features["pa_overlap_pct_10"] = OverlapPercent(bars, index, 10);
        // The 0.49 cut flags bars where about half or more of the range lies inside the prior
        // ten-bar envelope.
        row.Features["pa_overlap_10_49"] = row.Features["pa_overlap_pct_10"] >= 0.49 ? 1d : 0d;

        // Both EMAs are recomputed from their own seed, so the slope is the difference of two
        // separately started averages. On the first bar the slope is 0.
        var ema20 = ExponentialMovingAverage(bars, index, LookbackPeriod);
        var previousEma20 = index > 0 ? ExponentialMovingAverage(bars, index - 1, LookbackPeriod) : ema20;
        var slope = ema20 - previousEma20;
        row.Features["pa_ema20"] = ema20;
        row.Features["pa_ema20_slope"] = slope;
        // A close above a flat-or-rising EMA counts as long (1), and a close below a
        // flat-or-falling one as short (-1); any other mix stays 0.
        row.Features["pa_always_in_ema20_state"] =
            bar.Close > ema20 && slope >= 0 ? 1d :
            bar.Close < ema20 && slope <= 0 ? -1d : 0d;
        row.Features["pa_ema20_with_trend"] =
            (row.Features["pa_always_in_ema20_state"] > 0 && Feature(row, "trend_direction3") > 0) ||
            (row.Features["pa_always_in_ema20_state"] < 0 && Feature(row, "trend_direction3") < 0) ? 1d : 0d;
        row.Features["pa_ema20_counter_trend"] =
            (row.Features["pa_always_in_ema20_state"] > 0 && Feature(row, "trend_direction3") < 0) ||
            (row.Features["pa_always_in_ema20_state"] < 0 && Feature(row, "trend_direction3") > 0) ? 1d : 0d;

        // Same 20-bar prior window as the loop's priorHigh and priorLow, recomputed here. A value
        // of 0 means no prior bars and turns off the tests below.
        var priorHigh = MaxHigh(bars, Math.Max(0, index - LookbackPeriod), index - 1);
        var priorLow = MinLow(bars, Math.Max(0, index - LookbackPeriod), index - 1);
        var outsideHigh = priorHigh > 0d && bar.High > priorHigh;
        var outsideLow = priorLow > 0d && bar.Low < priorLow;

        row.Features["pa_breakout_test_long"] = outsideHigh && bar.Close >= priorHigh ? 1d : 0d;
        row.Features["pa_breakout_test_short"] = outsideLow && bar.Close <= priorLow ? 1d : 0d;
        // A failed break: the bar traded below the prior low but closed back above it by more than
        // one tick, or five ticks for the second flag. With a prior low of 98 and a tick of 0.1,
        // the close must be above 98.1.
        row.Features["pa_breakout_failure_tick_1_long"] = outsideLow && bar.Close > priorLow + tick ? 1d : 0d;
        row.Features["pa_breakout_failure_tick_1_short"] = outsideHigh && bar.Close < priorHigh - tick ? 1d : 0d;
        row.Features["pa_breakout_failure_tick_5_long"] = outsideLow && bar.Close > priorLow + tick * 5d ? 1d : 0d;
        row.Features["pa_breakout_failure_tick_5_short"] = outsideHigh && bar.Close < priorHigh - tick * 5d ? 1d : 0d;

        // The regular pattern looks six bars back and the micro one two bars back, both using tick
        // as the price tolerance.
        var doubleBottom = IsDoubleBottom(bars, index, 6, tick);
        var doubleTop = IsDoubleTop(bars, index, 6, tick);
        var microDoubleBottom = IsDoubleBottom(bars, index, 2, tick);
        var microDoubleTop = IsDoubleTop(bars, index, 2, tick);
        row.Features["pa_double_bottom_6"] = doubleBottom ? 1d : 0d;
        row.Features["pa_double_top_6"] = doubleTop ? 1d : 0d;
        row.Features["pa_micro_double_bottom"] = microDoubleBottom ? 1d : 0d;
        row.Features["pa_micro_double_top"] = microDoubleTop ? 1d : 0d;

        // A reversal bar needs a wick of at least 35% of the range on the rejection side and a
        // close in the outer 35%, with the body pointing the same way or flat.
        row.Features["pa_reversal_signal_bull"] =
            lowerWickRatio >= 0.35 && closeLocation >= 0.65 && bar.Close >= bar.Open ? 1d : 0d;
        row.Features["pa_reversal_signal_bear"] =
            upperWickRatio >= 0.35 && closeLocation <= 0.35 && bar.Close <= bar.Open ? 1d : 0d;
        // Exhaustion adds relative volume of at least 1.1 and caps the body at 55% of the range,
        // with a looser close-location bound of 0.55 or 0.45.
        row.Features["pa_pressure_exhaustion_bull"] =
            relativeVolume >= 1.10 && lowerWickRatio >= 0.35 && bodyPct <= 0.55 && closeLocation >= 0.55 ? 1d : 0d;
        row.Features["pa_pressure_exhaustion_bear"] =
            relativeVolume >= 1.10 && upperWickRatio >= 0.35 && bodyPct <= 0.55 && closeLocation <= 0.45 ? 1d : 0d;

        row.Features["pa_reversal_with_double_bottom"] =
            row.Features["pa_reversal_signal_bull"] > 0 && (doubleBottom || microDoubleBottom) ? 1d : 0d;
        row.Features["pa_reversal_with_double_top"] =
            row.Features["pa_reversal_signal_bear"] > 0 && (doubleTop || microDoubleTop) ? 1d : 0d;
        row.Features["pa_reversal_with_tick_failure_long"] =
            row.Features["pa_reversal_signal_bull"] > 0 &&
            (row.Features["pa_breakout_failure_tick_1_long"] > 0 || row.Features["pa_breakout_failure_tick_5_long"] > 0) ? 1d : 0d;
        row.Features["pa_reversal_with_tick_failure_short"] =
            row.Features["pa_reversal_signal_bear"] > 0 &&
            (row.Features["pa_breakout_failure_tick_1_short"] > 0 || row.Features["pa_breakout_failure_tick_5_short"] > 0) ? 1d : 0d;
    }

    /// <summary>
    /// True when this bar exceeds both the high and the low of the three bars before it; needs
    /// index 3 or more.
    /// </summary>
    private static bool IsBroadeningFormation(IReadOnlyList<ResearchBar> bars, int index)
    {
        if (bars == null || index < 3 || index >= bars.Count)
            return false;

        var current = bars[index];
        var priorRangeHigh = MaxHigh(bars, index - 3, index - 1);
        var priorRangeLow = MinLow(bars, index - 3, index - 1);
        return current.High > priorRangeHigh && current.Low < priorRangeLow;
    }

    /// <summary>
    /// The walk stops at the first high that fails to beat its predecessor, or at bar 0, so the
    /// count never exceeds index.
    /// </summary>
    private static int CountConsecutiveHigherHighs(IReadOnlyList<ResearchBar> bars, int index)
    {
        if (bars == null || index <= 0 || index >= bars.Count)
            return 0;

        var count = 0;
        for (var current = index; current > 0; current--)
        {
            if (bars[current].High <= bars[current - 1].High)
                break;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Mirror of the higher-high count for strictly lower lows.
    /// </summary>
    private static int CountConsecutiveLowerLows(IReadOnlyList<ResearchBar> bars, int index)
    {
        if (bars == null || index <= 0 || index >= bars.Count)
            return 0;

        var count = 0;
        for (var current = index; current > 0; current--)
        {
            if (bars[current].Low >= bars[current - 1].Low)
                break;
            count++;
        }

        return count;
    }

    /// <summary>
    /// direction 1 counts strictly rising closes and -1 strictly falling ones; an unchanged close
    /// ends either run. Closes 10, 11, 12, 13 ending here give 3 for direction 1.
    /// </summary>
    private static int CountConsecutiveCloses(IReadOnlyList<ResearchBar> bars, int index, int direction)
    {
        if (bars == null || index <= 0 || index >= bars.Count || direction == 0)
            return 0;

        var count = 0;
        for (var current = index; current > 0; current--)
        {
            var delta = bars[current].Close - bars[current - 1].Close;
            if (direction > 0 && delta <= 0)
                break;
            if (direction < 0 && delta >= 0)
                break;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Share of this bar's range that lies inside the high-low envelope of up to lookback earlier
    /// bars, from 0 to 1. A bar spanning 10 to 12 against an envelope of 9 to 11 overlaps by 1 of
    /// its 2, giving 0.5.
    /// </summary>
    private static double OverlapPercent(IReadOnlyList<ResearchBar> bars, int index, int lookback)
    {
        if (bars == null || index <= 0 || index >= bars.Count || lookback <= 0)
            return 0d;

        var bar = bars[index];
        var barRange = Math.Max(0d, bar.High - bar.Low);
        if (barRange <= 0d)
            return 0d;

        var start = Math.Max(0, index - lookback);
        var previousHigh = MaxHigh(bars, start, index - 1);
        var previousLow = MinLow(bars, start, index - 1);
        // A flat or inverted envelope, including the 0 that MaxHigh and MinLow return for an empty
        // window, gives 0.
        if (previousHigh <= previousLow)
            return 0d;

        var overlapHigh = Math.Min(bar.High, previousHigh);
        var overlapLow = Math.Max(bar.Low, previousLow);
        var overlap = Math.Max(0d, overlapHigh - overlapLow);
        return SafeDivide(overlap, barRange);
    }

    /// <summary>
    /// Seeds with the close period*4 bars back (80 for period 20), or with bar 0, then applies
    /// alpha 2/(period+1), about 0.095 for period 20. A period of 1 or less returns the bar's own
    /// close.
    /// </summary>
    private static double ExponentialMovingAverage(IReadOnlyList<ResearchBar> bars, int index, int period)
    {
        if (bars == null || index < 0 || index >= bars.Count || period <= 1)
            return bars == null || index < 0 || index >= bars.Count ? 0d : bars[index].Close;

        var start = Math.Max(0, index - (period * 4));
        var alpha = 2d / (period + 1);
        var value = bars[start].Close;
        for (var current = start + 1; current <= index; current++)
            value = (bars[current].Close - value) * alpha + value;

        return value;
    }

    /// <summary>
    /// Matches when any of the previous barsBack lows is within tolerance of this low and this bar
    /// is bullish with a close in its upper half. On a bar narrower than the tolerance, the close
    /// must be at least tolerance/2 above the low, capped at the high.
    /// </summary>
    private static bool IsDoubleBottom(IReadOnlyList<ResearchBar> bars, int index, int barsBack, double tolerance)
    {
        if (bars == null || index <= 0 || index >= bars.Count || barsBack <= 0)
            return false;

        var start = Math.Max(0, index - barsBack);
        var current = bars[index];
        for (var prior = start; prior < index; prior++)
        {
            var previous = bars[prior];
            if (Math.Abs(current.Low - previous.Low) <= tolerance &&
                current.Close > current.Open &&
                current.Close >= Math.Min(current.High, current.Low + Math.Max(tolerance, current.High - current.Low) * 0.5))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Mirror of IsDoubleBottom using highs, a bearish bar and a close in the lower half.
    /// </summary>
    private static bool IsDoubleTop(IReadOnlyList<ResearchBar> bars, int index, int barsBack, double tolerance)
    {
        if (bars == null || index <= 0 || index >= bars.Count || barsBack <= 0)
            return false;

        var start = Math.Max(0, index - barsBack);
        var current = bars[index];
        for (var prior = start; prior < index; prior++)
        {
            var previous = bars[prior];
            if (Math.Abs(current.High - previous.High) <= tolerance &&
                current.Close < current.Open &&
                current.Close <= Math.Max(current.Low, current.High - Math.Max(tolerance, current.High - current.Low) * 0.5))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Encodes three-bar signed sequences ending at this bar. 2-down, inside, 2-up gives 2121, and
    /// the reverse gives -2121. Outside, inside, 2 gives ±3121, and outside followed by two
    /// same-direction 2s gives ±3221. Any other sequence leaves the code and all six flags at 0.
    /// </summary>
    private static void AddStratSignalFeatures(ResearchFeatureRow row, IReadOnlyList<ResearchBar> bars, int index)
    {
        var signalCode = 0;

        if (index >= 2)
        {
            var first = GetSignedStratBarType(bars, index - 2);
            var second = GetSignedStratBarType(bars, index - 1);
            var third = GetSignedStratBarType(bars, index);

            if (first == -2 && second == 1 && third == 2)
                signalCode = 2121;
            else if (first == 2 && second == 1 && third == -2)
                signalCode = -2121;
            else if (first == 3 && second == 1 && third == -2)
                signalCode = -3121;
            else if (first == 3 && second == 1 && third == 2)
                signalCode = 3121;
            else if (first == 3 && second == 2 && third == 2)
                signalCode = 3221;
            else if (first == 3 && second == -2 && third == -2)
                signalCode = -3221;
        }

        row.Features["strat_signal_code"] = signalCode;
        row.Features["strat_signal_212_bull"] = signalCode == 2121 ? 1d : 0d;
        row.Features["strat_signal_212_bear"] = signalCode == -2121 ? 1d : 0d;
        row.Features["strat_signal_312_bull"] = signalCode == 3121 ? 1d : 0d;
        row.Features["strat_signal_312_bear"] = signalCode == -3121 ? 1d : 0d;
        row.Features["strat_signal_322_bull"] = signalCode == 3221 ? 1d : 0d;
        row.Features["strat_signal_322_bear"] = signalCode == -3221 ? 1d : 0d;
    }

    /// <summary>
    /// Same classification as AddBarStructureFeatures, but directional bars return 2 or -2; 0 comes
    /// back only at index 0 or out of range.
    /// </summary>
    private static int GetSignedStratBarType(IReadOnlyList<ResearchBar> bars, int index)
    {
        if (bars == null || index <= 0 || index >= bars.Count)
            return 0;

        var current = bars[index];
        var previous = bars[index - 1];
        var higherHigh = current.High > previous.High;
        var lowerLow = current.Low < previous.Low;
        if (current.High <= previous.High && current.Low >= previous.Low)
            return 1;
        if (higherHigh && lowerLow)
            return 3;
        if (higherHigh)
            return 2;
        if (lowerLow)
            return -2;

        return 0;
    }

    /// <summary>
    /// A single forward pass that tracks, per session, the opening-range high and low, whether the
    /// range has closed and the last completed session's range. It also tracks a volume-weighted
    /// mean and standard deviation of typical price. Bars must be in time order, and the state at
    /// each index reflects only bars up to it.
    /// </summary>
    private static OpeningRangeState[] BuildOpeningRangeStates(IReadOnlyList<ResearchBar> bars, ResearchOpeningRangeSettings openingRange)
    {
        var states = new OpeningRangeState[bars.Count];
        var currentSessionDate = DateTime.MinValue.Date;
        // MinValue and MaxValue mark an empty range until the session's first in-range bar.
        var high = double.MinValue;
        var low = double.MaxValue;
        var previousHigh = 0d;
        var previousLow = 0d;
        var rangeReady = false;
        double sessionPriceVolume = 0d;
        double sessionSquaredPriceVolume = 0d;
        double sessionVolume = 0d;

        for (var index = 0; index < bars.Count; index++)
        {
            var bar = bars[index];
            // Times are converted to the configured zone first, so session dates and window checks
            // both use that clock.
            var time = ConvertOpeningRangeTime(bar.Time, openingRange.TimeZone);
            var sessionDate = GetOpeningRangeSessionDate(time, openingRange);
            var timeOfDay = time.TimeOfDay;
            if (sessionDate != currentSessionDate)
            {
                // Only a session that had a real range (high above low) replaces the previous
                // range; a session with no in-range bars keeps the older one.
                if (high != double.MinValue && low != double.MaxValue && high > low)
                {
                    previousHigh = high;
                    previousLow = low;
                }

                currentSessionDate = sessionDate;
                high = double.MinValue;
                low = double.MaxValue;
                rangeReady = false;
                sessionPriceVolume = 0d;
                sessionSquaredPriceVolume = 0d;
                sessionVolume = 0d;
            }

            var inRange = IsInOpeningRange(timeOfDay, openingRange);
            if (inRange)
            {
                high = Math.Max(high, bar.High);
                low = Math.Min(low, bar.Low);
            }

            // Once the window has closed after at least one in-range bar, ready stays true for the
            // rest of the session; a session with no in-range bars never becomes ready.
            if (IsOpeningRangeClosed(timeOfDay, openingRange) && high != double.MinValue && low != double.MaxValue)
                rangeReady = true;

            // Accumulation starts at the first in-range bar and continues while the range builds
            // and after it closes; bars before the window don't count. Zero or negative volume
            // counts as 1, so those bars still carry weight.
            if ((inRange || rangeReady) && high != double.MinValue && low != double.MaxValue)
            {
                var typicalPrice = (bar.High + bar.Low + bar.Close) / 3d;
                var volume = bar.Volume > 0 ? bar.Volume : 1d;
                sessionPriceVolume += typicalPrice * volume;
                sessionSquaredPriceVolume += typicalPrice * typicalPrice * volume;
                sessionVolume += volume;
            }

            var sessionVwap = sessionVolume > 0d ? sessionPriceVolume / sessionVolume : 0d;
            // Variance is E[p²] − (E[p])², clamped at zero since rounding can push it slightly
            // negative. Typical prices of 100 and 102 with equal volume give a VWAP of 101,
            // variance 1 and a standard deviation of 1.
            var sessionVariance = sessionVolume > 0d
                ? Math.Max(0d, (sessionSquaredPriceVolume / sessionVolume) - (sessionVwap * sessionVwap))
                : 0d;

            states[index] = new OpeningRangeState
            {
                IsInRange = inRange,
                IsReady = rangeReady,
                High = high == double.MinValue ? 0d : high,
                Low = low == double.MaxValue ? 0d : low,
                PreviousHigh = previousHigh,
                PreviousLow = previousLow,
                SessionVwap = sessionVwap,
                SessionStandardDeviation = Math.Sqrt(sessionVariance)
            };
        }

        return states;
    }

    /// <summary>
    /// Accepts Local, UTC or New York, case-insensitively; any other value, including null, leaves
    /// the time as is. For Local and UTC, only a time whose Kind is the other zone is converted.
    /// For New York, an unspecified time is taken as UTC.
    /// </summary>
    private static DateTime ConvertOpeningRangeTime(DateTime time, string? timeZone)
    {
        if (string.Equals(timeZone, "Local", StringComparison.OrdinalIgnoreCase))
            return time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
        if (string.Equals(timeZone, "UTC", StringComparison.OrdinalIgnoreCase))
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
        if (!string.Equals(timeZone, "New York", StringComparison.OrdinalIgnoreCase))
            return time;

        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            var utcTime = time.Kind == DateTimeKind.Utc
                ? time
                : time.Kind == DateTimeKind.Local
                    ? time.ToUniversalTime()
                    : DateTime.SpecifyKind(time, DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeFromUtc(utcTime, tz);
        }
        catch
        {
            return time;
        }
    }

    private static DateTime GetOpeningRangeSessionDate(DateTime rangeTime, ResearchOpeningRangeSettings openingRange)
    {
        if (!IsOvernightOpeningRange(openingRange))
            return rangeTime.Date;

        // For an overnight range, such as 18:00 to 09:30, bars before the start time belong to
        // the previous day's session.
        return rangeTime.TimeOfDay < openingRange.Start
            ? rangeTime.Date.AddDays(-1)
            : rangeTime.Date;
    }

    /// <summary>
    /// Half-open window from Start to End. An overnight window wraps midnight, so 18:00 to 09:30
    /// includes 23:00 and 02:00 but not 09:30.
    /// </summary>
    private static bool IsInOpeningRange(TimeSpan time, ResearchOpeningRangeSettings openingRange)
    {
        if (!IsOvernightOpeningRange(openingRange))
            return time >= openingRange.Start && time < openingRange.End;

        return time >= openingRange.Start || time < openingRange.End;
    }

    /// <summary>
    /// For a same-day window, every time from End to midnight counts as closed: with 09:30 to
    /// 10:00, both 10:00 and 15:00 are closed.
    /// </summary>
    private static bool IsOpeningRangeClosed(TimeSpan time, ResearchOpeningRangeSettings openingRange)
    {
        if (!IsOvernightOpeningRange(openingRange))
            return time >= openingRange.End;

        // For an overnight range, "closed" spans only the gap between end and start. The session
        // date rolls at the start time, so the range and its closed period stay within one session.
        return time >= openingRange.End && time < openingRange.Start;
    }

    /// <summary>
    /// Start after End means the window crosses midnight. Equal Start and End is treated as
    /// same-day, which makes the range empty.
    /// </summary>
    private static bool IsOvernightOpeningRange(ResearchOpeningRangeSettings openingRange)
    {
        return openingRange.Start > openingRange.End;
    }

    /// <summary>
    /// Copies the bar's opening-range state into the row. Width and distances are fractions of the
    /// close, and each is 0 when the level it uses is 0.
    /// </summary>
    private static void AddOpeningRangeFeatures(
        ResearchFeatureRow row,
        IReadOnlyList<ResearchBar> bars,
        int index,
        IReadOnlyList<OpeningRangeState> openingRangeStates)
    {
        if (row == null || openingRangeStates == null || index < 0 || index >= openingRangeStates.Count)
            return;

        var state = openingRangeStates[index];
        row.Features["opening_range_active"] = state.IsInRange ? 1d : 0d;
        row.Features["opening_range_ready"] = state.IsReady ? 1d : 0d;
        row.Features["opening_range_high"] = state.High;
        row.Features["opening_range_low"] = state.Low;
        var width = state.High > 0d && state.Low > 0d
            ? state.High - state.Low
            : 0d;
        row.Features["opening_range_width"] = width;
        row.Features["opening_range_width_pct"] = row.Close > 0d ? SafeDivide(width, row.Close) : 0d;
        row.Features["distance_from_opening_range_high"] = state.High > 0d
            ? SafeDivide(row.Close - state.High, row.Close)
            : 0d;
        row.Features["distance_from_opening_range_low"] = state.Low > 0d
            ? SafeDivide(row.Close - state.Low, row.Close)
            : 0d;

        // Breakouts need a ready range and a previous bar; before the range closes, both flags are
        // 0.
        if (!state.IsReady || index <= 0)
        {
            row.Features["opening_range_breakout_up"] = 0d;
            row.Features["opening_range_breakout_down"] = 0d;
            return;
        }

        // A breakout is the crossing bar only: previous close at or below the range high and this
        // close above it. With a range high of 105, closes of 104.8 then 105.2 set breakout_up,
        // and a following close of 105.5 does not. The previous bar may belong to an earlier
        // session.
        var prevClose = bars[index - 1].Close;
        row.Features["opening_range_breakout_up"] = prevClose <= state.High && row.Close > state.High ? 1d : 0d;
        row.Features["opening_range_breakout_down"] = prevClose >= state.Low && row.Close < state.Low ? 1d : 0d;
    }

    /// <summary>
    /// Builds the engine input only on a bar that crosses a ready opening range. Every other row
    /// keeps the default keys and gets AdaptiveOrbResult.Empty with a reason string.
    /// </summary>
    private static AdaptiveOrbResult AddAdaptiveOpeningRangeFeatures(
        ResearchFeatureRow row,
        IReadOnlyList<ResearchBar> bars,
        int index,
        IReadOnlyList<OpeningRangeState> openingRangeStates,
        IReadOnlyList<IReadOnlyList<ResearchGapLevel>> fairValueGapSnapshots,
        double atr,
        double averageRange,
        double averageVolume,
        double trendEfficiency,
        double priorHigh,
        double priorLow)
    {
        // Defaults go first, so every row carries the same adaptive keys whichever path returns
        // below.
        SetAdaptiveOrbDefaults(row);
        if (row == null || bars == null || openingRangeStates == null ||
            index < 0 || index >= bars.Count || index >= openingRangeStates.Count)
        {
            return AdaptiveOrbResult.Empty("Opening-range research state is unavailable.");
        }

        var state = openingRangeStates[index];
        if (!state.IsReady || state.High <= state.Low || state.Low <= 0d)
            return AdaptiveOrbResult.Empty("Opening range is not ready.");

        // Both breakout flags cannot be set at once, because one needs a close above the range
        // high and the other a close below the range low, and the check above requires high above
        // low.
        int direction = Feature(row, "opening_range_breakout_up") > 0d
            ? 1
            : Feature(row, "opening_range_breakout_down") > 0d ? -1 : 0;
        row.Features["adaptive_orb_direction"] = direction;
        if (direction == 0)
            return AdaptiveOrbResult.Empty("No opening-range breakout on this bar.");

        var bar = bars[index];
        var range = Math.Max(0d, bar.High - bar.Low);
        // Without an ATR, the larger of the opening-range width and this bar's range stands in.
        var effectiveAtr = atr > 0d ? atr : Math.Max(state.High - state.Low, range);
        // Displacement is the distance past the broken edge in ATR units: a close of 105 with a
        // range high of 103 and an ATR of 4 gives 0.5.
        var displacement = direction > 0
            ? SafeDivide(Math.Max(0d, bar.Close - state.High), effectiveAtr)
            : SafeDivide(Math.Max(0d, state.Low - bar.Close), effectiveAtr);
        // Close location and wick rejection are measured in the breakout direction, so for a short
        // breakout a close at the bar's low gives a close location of 1.
        var closeLocation = direction > 0
            ? SafeDivide(bar.Close - bar.Low, range)
            : SafeDivide(bar.High - bar.Close, range);
        var wickRejection = direction > 0
            ? SafeDivide(bar.High - bar.Close, range)
            : SafeDivide(bar.Close - bar.Low, range);
        var mtfAlignment = Feature(row, "mtf_bull_alignment") > 0d ? 1
            : Feature(row, "mtf_bear_alignment") > 0d ? -1 : 0;
        var orderFlowDelta = Feature(row, "orderflow_delta_ratio");
        // Order flow counts as aligned only when the delta ratio is at least 0.10 in size; its
        // sign then gives the side.
        var orderFlowAlignment = Math.Abs(orderFlowDelta) >= 0.10 ? Math.Sign(orderFlowDelta) : 0;

        var candidates = BuildAdaptiveOrbResearchCandidates(
            row, bars, index, state, fairValueGapSnapshots, effectiveAtr, priorHigh, priorLow);
        // The input packs the breakout measurements, session reference prices and the candidate
        // list. Tick size is a hundredth of the effective ATR, the volume ratio defaults to 1
        // without an average volume, and the previous range midpoint is 0 when no earlier range
        // exists. MinimumQuality is fixed at 48.
        var result = AdaptiveOrbTargetEngine.Evaluate(new AdaptiveOrbInput
        {
            Direction = direction,
            CurrentPrice = bar.Close,
            OpeningRangeHigh = state.High,
            OpeningRangeLow = state.Low,
            Atr = effectiveAtr,
            TickSize = Math.Max(1e-8, effectiveAtr / 100d),
            TrendEfficiency = trendEfficiency,
            RangeExpansion = SafeDivide(range, averageRange),
            VolumeRatio = averageVolume > 0 ? bar.Volume / averageVolume : 1d,
            BreakoutDisplacement = displacement,
            DirectionalCloseLocation = Math.Clamp(closeLocation, 0d, 1d),
            WickRejection = Math.Clamp(wickRejection, 0d, 1d),
            MultiTimeframeAlignment = mtfAlignment,
            OrderFlowAlignment = orderFlowAlignment,
            SessionMovingAverage = Feature(row, "pa_ema20"),
            SessionVwap = state.SessionVwap,
            PreviousOpeningRangeMidpoint = state.PreviousHigh > state.PreviousLow
                ? (state.PreviousHigh + state.PreviousLow) / 2d
                : 0d,
            MinimumQuality = 48d,
            Candidates = candidates
        });

        row.Features["adaptive_orb_breakout_quality"] = result.BreakoutQualityScore;
        row.Features["adaptive_orb_composite_bias"] = result.CompositeBiasScore;
        row.Features["adaptive_orb_invalidation"] = result.InvalidationPrice;
        row.Features["adaptive_orb_regime_code"] = (int)result.Regime;
        row.Features["adaptive_orb_has_target"] = result.Targets.Count > 0 ? 1d : 0d;
        row.Features["adaptive_orb_no_trade"] = result.Targets.Count == 0 ? 1d : 0d;

        // At most three targets are written; with fewer, the remaining slots keep their default
        // zeros.
        for (var targetIndex = 0; targetIndex < Math.Min(3, result.Targets.Count); targetIndex++)
        {
            var target = result.Targets[targetIndex];
            var prefix = $"adaptive_orb_target_{targetIndex + 1}";
            row.Features[prefix + "_price"] = target.Price;
            row.Features[prefix + "_confidence"] = target.ConfidenceScore;
            row.Features[prefix + "_distance_atr"] = SafeDivide(target.Distance, effectiveAtr);
            row.Features[prefix + "_confluence"] = target.ConfluenceCount;
            row.Features[prefix + "_source_flags"] = (int)target.Sources;
            row.Features[prefix + "_fallback"] = target.IsFallback ? 1d : 0d;
        }

        return result;
    }

    /// <summary>
    /// Writes 0 under every adaptive key, including all three target slots, so rows line up key for
    /// key.
    /// </summary>
    private static void SetAdaptiveOrbDefaults(ResearchFeatureRow row)
    {
        if (row?.Features == null)
            return;

        row.Features["adaptive_orb_direction"] = 0d;
        row.Features["adaptive_orb_breakout_quality"] = 0d;
        row.Features["adaptive_orb_composite_bias"] = 0d;
        row.Features["adaptive_orb_invalidation"] = 0d;
        row.Features["adaptive_orb_regime_code"] = 0d;
        row.Features["adaptive_orb_has_target"] = 0d;
        row.Features["adaptive_orb_no_trade"] = 0d;
        for (var targetIndex = 1; targetIndex <= 3; targetIndex++)
        {
            var prefix = $"adaptive_orb_target_{targetIndex}";
            row.Features[prefix + "_price"] = 0d;
            row.Features[prefix + "_confidence"] = 0d;
            row.Features[prefix + "_distance_atr"] = 0d;
            row.Features[prefix + "_confluence"] = 0d;
            row.Features[prefix + "_source_flags"] = 0d;
            row.Features[prefix + "_fallback"] = 0d;
        }
    }

    /// <summary>
    /// Collects price levels, each with a fixed strength, from the opening ranges, prior 20-bar
    /// extremes, recent pivots, session VWAP bands, SFG levels, open fair value gaps and bar
    /// metadata. Levels on both sides of price are added, and zero or non-finite prices are dropped
    /// by AddResearchCandidate.
    /// </summary>
    private static List<AdaptiveOrbCandidate> BuildAdaptiveOrbResearchCandidates(
        ResearchFeatureRow row,
        IReadOnlyList<ResearchBar> bars,
        int index,
        OpeningRangeState state,
        IReadOnlyList<IReadOnlyList<ResearchGapLevel>> fairValueGapSnapshots,
        double atr,
        double priorHigh,
        double priorLow)
    {
        var candidates = new List<AdaptiveOrbCandidate>();
        AddResearchCandidate(candidates, state.PreviousHigh, AdaptiveOrbTargetSource.OpeningRange, 76.0, "Previous OR high");
        AddResearchCandidate(candidates, state.PreviousLow, AdaptiveOrbTargetSource.OpeningRange, 76.0, "Previous OR low");
        AddResearchCandidate(candidates, priorHigh, AdaptiveOrbTargetSource.Swing, 68.0, "Prior 20-bar high");
        AddResearchCandidate(candidates, priorLow, AdaptiveOrbTargetSource.Swing, 68.0, "Prior 20-bar low");
        AddResearchSwingCandidates(candidates, bars, index, atr);
        AddResearchCandidate(candidates, state.SessionVwap, AdaptiveOrbTargetSource.Vwap, 66.0, "Session VWAP");
        // Deviation bands are added only once the session has some spread: VWAP ± 1 and ± 2
        // deviations, with the outer pair weighted higher.
        if (state.SessionStandardDeviation > 0d)
        {
            AddResearchCandidate(candidates,
                state.SessionVwap + state.SessionStandardDeviation,
                AdaptiveOrbTargetSource.StandardDeviation,
                70.0,
                "VWAP +1 STDEV");
            AddResearchCandidate(candidates,
                state.SessionVwap - state.SessionStandardDeviation,
                AdaptiveOrbTargetSource.StandardDeviation,
                70.0,
                "VWAP -1 STDEV");
            AddResearchCandidate(candidates,
                state.SessionVwap + 2d * state.SessionStandardDeviation,
                AdaptiveOrbTargetSource.StandardDeviation,
                74.0,
                "VWAP +2 STDEV");
            AddResearchCandidate(candidates,
                state.SessionVwap - 2d * state.SessionStandardDeviation,
                AdaptiveOrbTargetSource.StandardDeviation,
                74.0,
                "VWAP -2 STDEV");
        }

        // Reads the SFG keys already in the row, so AddSfgFeatures, and any prebuilt value with
        // the same key, must come first. A missing key reads as 0 and is skipped.
        foreach (var prefix in new[] { "dsfg", "wsfg", "msfg", "ysfg", "asfg", "esfg", "rsfg" })
            AddResearchCandidate(candidates, Feature(row, prefix), AdaptiveOrbTargetSource.AnchoredVwap, 68.0, prefix.ToUpperInvariant());

        // Gaps still open at this bar contribute their midpoints.
        if (fairValueGapSnapshots != null && index < fairValueGapSnapshots.Count)
        {
            foreach (var gap in fairValueGapSnapshots[index])
                AddResearchCandidate(candidates, gap.Price, AdaptiveOrbTargetSource.FairValueGap, 68.0, gap.Label);
        }

        // Both naming styles are looked up, so metadata holding both value_area_high and vah adds
        // two VAH candidates.
        AddMetadataCandidate(candidates, bars[index], "value_area_high", AdaptiveOrbTargetSource.ValueArea, "VAH");
        AddMetadataCandidate(candidates, bars[index], "vah", AdaptiveOrbTargetSource.ValueArea, "VAH");
        AddMetadataCandidate(candidates, bars[index], "value_area_low", AdaptiveOrbTargetSource.ValueArea, "VAL");
        AddMetadataCandidate(candidates, bars[index], "val", AdaptiveOrbTargetSource.ValueArea, "VAL");
        AddMetadataCandidate(candidates, bars[index], "poc", AdaptiveOrbTargetSource.PointOfControl, "POC");
        return candidates;
    }

    /// <summary>
    /// Scans back from three bars before the current one, down to bar 3 or 120 bars back, for
    /// pivots whose high or low strictly beats the three bars on each side; ties disqualify. It
    /// stops once eight highs and eight lows are found, nearest first.
    /// </summary>
    private static void AddResearchSwingCandidates(
        ICollection<AdaptiveOrbCandidate> candidates,
        IReadOnlyList<ResearchBar> bars,
        int index,
        double atr)
    {
        var first = Math.Max(3, index - 120);
        var pivotHighs = new List<double>();
        var pivotLows = new List<double>();
        // Starting at index-3 keeps pivot+3 within the bars already seen, and first is at least 3,
        // so pivot-3 is never negative.
        for (var pivot = index - 3; pivot >= first && (pivotHighs.Count < 8 || pivotLows.Count < 8); pivot--)
        {
            var high = true;
            var low = true;
            for (var offset = pivot - 3; offset <= pivot + 3; offset++)
            {
                if (offset == pivot || offset < 0 || offset > index)
                    continue;
                if (bars[offset].High >= bars[pivot].High) high = false;
                if (bars[offset].Low <= bars[pivot].Low) low = false;
            }

            if (high && pivotHighs.Count < 8) pivotHighs.Add(bars[pivot].High);
            if (low && pivotLows.Count < 8) pivotLows.Add(bars[pivot].Low);
        }

        // A pivot within 6% of the ATR of another pivot counts as an equal high or low. An ATR of
        // 5 gives a tolerance of 0.3, so highs of 100.0 and 100.2 both become Equal highs at
        // strength 84. The count includes the price itself, hence > 1.
        var tolerance = Math.Max(1e-8, atr * 0.06);
        foreach (var price in pivotHighs)
        {
            var confluent = pivotHighs.Count(other => Math.Abs(other - price) <= tolerance) > 1;
            AddResearchCandidate(candidates, price,
                confluent ? AdaptiveOrbTargetSource.EqualHighsLows : AdaptiveOrbTargetSource.Swing,
                confluent ? 84.0 : 70.0,
                confluent ? "Equal highs" : "Swing high");
        }

        foreach (var price in pivotLows)
        {
            var confluent = pivotLows.Count(other => Math.Abs(other - price) <= tolerance) > 1;
            AddResearchCandidate(candidates, price,
                confluent ? AdaptiveOrbTargetSource.EqualHighsLows : AdaptiveOrbTargetSource.Swing,
                confluent ? 84.0 : 70.0,
                confluent ? "Equal lows" : "Swing low");
        }
    }

    /// <summary>
    /// Adds a metadata level at strength 78 when the key exists and converts to a number.
    /// </summary>
    private static void AddMetadataCandidate(
        ICollection<AdaptiveOrbCandidate> candidates,
        ResearchBar bar,
        string key,
        AdaptiveOrbTargetSource source,
        string label)
    {
        if (bar?.Metadata == null || !bar.Metadata.TryGetValue(key, out var value) ||
            !TryConvertDouble(value, out var price))
        {
            return;
        }

        AddResearchCandidate(candidates, price, source, 78.0, label);
    }

    /// <summary>
    /// Rejects non-finite and non-positive prices, which keeps out the zero placeholders this class
    /// uses for missing levels.
    /// </summary>
    private static void AddResearchCandidate(
        ICollection<AdaptiveOrbCandidate> candidates,
        double price,
        AdaptiveOrbTargetSource source,
        double strength,
        string label)
    {
        if (!double.IsFinite(price) || price <= 0d)
            return;

        candidates.Add(new AdaptiveOrbCandidate
        {
            Price = price,
            Source = source,
            Strength = strength,
            Label = label
        });
    }

    /// <summary>
    /// A gap midpoint with its Bullish FVG or Bearish FVG label.
    /// </summary>
    private readonly record struct ResearchGapLevel(double Price, string Label);

    /// <summary>
    /// Bounds are stored sorted, and BarIndex is the bar that completed the three-bar gap, used for
    /// ageing.
    /// </summary>
    private sealed class ResearchGap
    {
        public ResearchGap(double lower, double upper, int direction, int barIndex)
        {
            Lower = Math.Min(lower, upper);
            Upper = Math.Max(lower, upper);
            Direction = direction;
            BarIndex = barIndex;
        }

        public double Lower { get; }
        public double Upper { get; }
        public int Direction { get; }
        public int BarIndex { get; }
    }

    /// <summary>
    /// Tracks open three-bar gaps in one forward pass and stores, per bar, the midpoints of the
    /// gaps still open at that bar. Fill and age checks run before a new gap is added, so a gap
    /// formed on a bar is first tested on the next one.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<ResearchGapLevel>> BuildFairValueGapSnapshots(
        IReadOnlyList<ResearchBar> bars,
        int maximumAge)
    {
        var snapshots = new IReadOnlyList<ResearchGapLevel>[bars.Count];
        var active = new List<ResearchGap>();

        for (var index = 0; index < bars.Count; index++)
        {
            // Iterating by descending index lets RemoveAt drop a gap without skipping the next
            // one.
            for (var gapIndex = active.Count - 1; gapIndex >= 0; gapIndex--)
            {
                var gap = active[gapIndex];
                // A bullish gap is filled once a low reaches its lower edge, and a bearish gap
                // once a high reaches its upper edge.
                var filled = gap.Direction > 0
                    ? bars[index].Low <= gap.Lower
                    : bars[index].High >= gap.Upper;
                // With maximumAge 120, a gap completed at bar 10 is dropped at bar 131.
                if (filled || index - gap.BarIndex > maximumAge)
                    active.RemoveAt(gapIndex);
            }

            // Bullish gap: this low is above the high two bars back. A high of 100 followed by a
            // low of 102 gives a gap from 100 to 102 with midpoint 101. Gaps from both sides can
            // be open at once.
            if (index >= 2)
            {
                if (bars[index].Low > bars[index - 2].High)
                    active.Add(new ResearchGap(bars[index - 2].High, bars[index].Low, 1, index));
                if (bars[index].High < bars[index - 2].Low)
                    active.Add(new ResearchGap(bars[index].High, bars[index - 2].Low, -1, index));
            }

            // ToArray makes a separate array per bar, so later removals do not change earlier
            // snapshots.
            snapshots[index] = active.Select(gap => new ResearchGapLevel(
                (gap.Lower + gap.Upper) / 2d,
                gap.Direction > 0 ? "Bullish FVG" : "Bearish FVG")).ToArray();
        }

        return snapshots;
    }

    /// <summary>
    /// Follows the first adaptive target and the invalidation price for up to lookaheadBars bars,
    /// at least 1. Label 1 means the target was reached first, -1 invalidation first, and 0 neither
    /// within the window.
    /// </summary>
    private static void ApplyAdaptiveOrbOutcomeLabels(
        ResearchFeatureRow row,
        IReadOnlyList<ResearchBar> bars,
        int index,
        AdaptiveOrbResult result,
        int lookaheadBars)
    {
        row.Features["label_adaptive_orb_target_hit_before_invalidation"] = 0d;
        row.Features["label_adaptive_orb_bars_to_event"] = 0d;
        row.Features["label_adaptive_orb_mfe"] = 0d;
        row.Features["label_adaptive_orb_mae"] = 0d;

        if (result == null || result.Targets.Count == 0 || index < 0 || index >= bars.Count)
            return;

        var direction = (int)Feature(row, "adaptive_orb_direction");
        if (direction == 0)
            return;

        // Entry is this bar's close, and only the first target is tested.
        var entry = bars[index].Close;
        var target = result.Targets[0].Price;
        var invalidation = result.InvalidationPrice;
        // The window stops at the last bar, so rows near the end of the series see fewer future
        // bars.
        var end = Math.Min(bars.Count - 1, index + Math.Max(1, lookaheadBars));
        double maxFavorable = 0d;
        double maxAdverse = 0d;
        var outcome = 0;
        var eventBars = 0;

        // MFE and MAE are updated before the hit test, so they include the event bar and stop
        // there. Both are positive distances from entry, divided by entry at the end.
        for (var future = index + 1; future <= end; future++)
        {
            var candidate = bars[future];
            var favorable = direction > 0 ? candidate.High - entry : entry - candidate.Low;
            var adverse = direction > 0 ? entry - candidate.Low : candidate.High - entry;
            maxFavorable = Math.Max(maxFavorable, favorable);
            maxAdverse = Math.Max(maxAdverse, adverse);

            var targetHit = direction > 0 ? candidate.High >= target : candidate.Low <= target;
            var invalidationHit = direction > 0 ? candidate.Low <= invalidation : candidate.High >= invalidation;
            if (!targetHit && !invalidationHit)
                continue;

            // A bar that touches both the target and the invalidation price is labelled -1.
            outcome = targetHit && !invalidationHit ? 1 : -1;
            eventBars = future - index;
            break;
        }

        row.Features["label_adaptive_orb_target_hit_before_invalidation"] = outcome;
        row.Features["label_adaptive_orb_bars_to_event"] = eventBars;
        row.Features["label_adaptive_orb_mfe"] = entry > 0 ? maxFavorable / entry : 0d;
        row.Features["label_adaptive_orb_mae"] = entry > 0 ? maxAdverse / entry : 0d;
    }

    /// <summary>
    /// Approximates higher timeframes by comparing this close with the close one hour, four hours
    /// and one day back, counted in bars; with 5-minute bars that is 12, 48 and 288. Each direction
    /// stays 0 until that many bars exist.
    /// </summary>
    private static void AddMultiTimeframeFeatures(
        ResearchFeatureRow row,
        IReadOnlyList<ResearchBar> bars,
        int index,
        int oneHourBars,
        int fourHourBars,
        int dailyBars)
    {
        var oneHourTrend = DirectionByLookback(bars, index, oneHourBars);
        var fourHourDirection = DirectionByLookback(bars, index, fourHourBars);
        var dailyBias = DirectionByLookback(bars, index, dailyBars);

        row.Features["mtf_1h_trend"] = oneHourTrend;
        row.Features["mtf_4h_direction"] = fourHourDirection;
        row.Features["mtf_daily_bias"] = dailyBias;
        // Bull alignment needs rising one-hour and four-hour directions with a daily bias that is
        // not falling; a flat daily bias still qualifies.
        row.Features["mtf_bull_alignment"] = oneHourTrend > 0 && fourHourDirection > 0 && dailyBias >= 0 ? 1d : 0d;
        row.Features["mtf_bear_alignment"] = oneHourTrend < 0 && fourHourDirection < 0 && dailyBias <= 0 ? 1d : 0d;
        row.Features["mtf_mixed_alignment"] = oneHourTrend != 0 && fourHourDirection != 0 && Math.Sign(oneHourTrend) != Math.Sign(fourHourDirection) ? 1d : 0d;
    }

    /// <summary>
    /// Works from the bid and ask volumes in metadata; when none are present, every ratio is 0 and
    /// the flags stay off.
    /// </summary>
    private static void AddOrderFlowFeatures(
        ResearchFeatureRow row,
        OrderFlowMetrics orderFlow,
        double cumulativeDelta,
        double sessionCumulativeDelta,
        double avgVolume)
    {
        var totalVolume = orderFlow.AskVolume + orderFlow.BidVolume;
        // The delta ratio is ask minus bid over their sum, so it runs from -1 to 1: ask 300 and
        // bid 100 give 0.5.
        var deltaRatio = SafeDivide(orderFlow.Delta, totalVolume);
        var absoluteDeltaRatio = Math.Abs(deltaRatio);
        // Relative volume compares order-flow volume (bid plus ask) with the 20-bar mean of the
        // bars' Volume.
        var volumeRatio = avgVolume > 0 ? SafeDivide(orderFlow.TotalVolume, avgVolume) : 0d;
        var highVolume = volumeRatio >= 1.5;
        var lowBody = row.Features.TryGetValue("body_ratio", out var bodyRatio) && bodyRatio <= 0.35;
        var barIsBull = row.Close >= row.Open;
        // A bar whose close equals its open counts as both bullish and bearish here.
        var barIsBear = row.Close <= row.Open;

        row.Features["orderflow_bid_volume"] = orderFlow.BidVolume;
        row.Features["orderflow_ask_volume"] = orderFlow.AskVolume;
        row.Features["orderflow_delta"] = orderFlow.Delta;
        row.Features["orderflow_delta_ratio"] = deltaRatio;
        row.Features["orderflow_abs_delta_ratio"] = absoluteDeltaRatio;
        row.Features["orderflow_cumulative_delta"] = cumulativeDelta;
        row.Features["orderflow_session_cumulative_delta"] = sessionCumulativeDelta;
        row.Features["orderflow_trade_count"] = orderFlow.TradeCount;
        // Imbalance needs one side at 1.5 times the other, with the other floored at 1: ask 2 and
        // bid 0 qualifies, while ask 1 and bid 0 does not.
        row.Features["orderflow_ask_imbalance"] = orderFlow.AskVolume > 0d && orderFlow.AskVolume >= Math.Max(1d, orderFlow.BidVolume) * 1.5d ? 1d : 0d;
        row.Features["orderflow_bid_imbalance"] = orderFlow.BidVolume > 0d && orderFlow.BidVolume >= Math.Max(1d, orderFlow.AskVolume) * 1.5d ? 1d : 0d;
        row.Features["orderflow_imbalance_state"] = absoluteDeltaRatio >= 0.35 ? Math.Sign(deltaRatio) : 0d;
        // Absorption means heavy volume and a small body with delta pointing against the bar, such
        // as strong buying delta on a bar that closes at or below its open.
        row.Features["orderflow_absorption_buy"] = highVolume && lowBody && deltaRatio > 0.25 && barIsBear ? 1d : 0d;
        row.Features["orderflow_absorption_sell"] = highVolume && lowBody && deltaRatio < -0.25 && barIsBull ? 1d : 0d;
        row.Features["orderflow_absorption_state"] = row.Features["orderflow_absorption_buy"] > 0d ? 1d : row.Features["orderflow_absorption_sell"] > 0d ? -1d : 0d;
    }

    /// <summary>
    /// The flags can overlap; regime_code picks one in priority order: breakout 3, trending 1,
    /// mean-reverting 4, rotational 2, otherwise 0.
    /// </summary>
    private static void AddRegimeFeatures(
        ResearchFeatureRow row,
        double range,
        double avgRange,
        double atr,
        double trendEfficiency,
        bool breakoutFlag)
    {
        var rangeExpansion = avgRange > 0d ? SafeDivide(range, avgRange) : 0d;
        var rangeVsAtr = SafeDivide(range, atr);
        // Rotational needs efficiency above 0 but at most 0.25, and a range no more than 10% above
        // average. Trending needs efficiency of 0.45 or more.
        var rotational = trendEfficiency > 0d && trendEfficiency <= 0.25 && rangeExpansion <= 1.1;
        var breakout = breakoutFlag || rangeExpansion >= 1.5 || rangeVsAtr >= 1.4;
        var trending = trendEfficiency >= 0.45 && !rotational;
        // Mean reversion excludes breakouts and needs low efficiency plus a wick of at least 35%
        // of the range on either side, read from the wick ratios set earlier.
        var meanReverting = !breakout && trendEfficiency <= 0.35 && (Feature(row, "upper_wick_ratio") >= 0.35 || Feature(row, "lower_wick_ratio") >= 0.35);

        row.Features["regime_trending"] = trending ? 1d : 0d;
        row.Features["regime_rotational"] = rotational ? 1d : 0d;
        row.Features["regime_breakout"] = breakout ? 1d : 0d;
        row.Features["regime_mean_reverting"] = meanReverting ? 1d : 0d;
        row.Features["regime_code"] = breakout ? 3d : trending ? 1d : meanReverting ? 4d : rotational ? 2d : 0d;
    }

    /// <summary>
    /// Copies indicator values under an indicator. prefix, skipping blank names and NaN or infinite
    /// values.
    /// </summary>
    private static void AddIndicatorFeatures(ResearchFeatureRow row, ResearchBar bar)
    {
        if (bar.Indicators == null)
            return;

        foreach (var indicator in bar.Indicators)
        {
            if (string.IsNullOrWhiteSpace(indicator.Key) || double.IsNaN(indicator.Value) || double.IsInfinity(indicator.Value))
                continue;

            row.Features["indicator." + indicator.Key] = indicator.Value;
        }
    }

    /// <summary>
    /// Prebuilt values keep their own keys, so they overwrite any computed feature with the same
    /// name; blank keys and non-finite values are skipped.
    /// </summary>
    private static void AddPrebuiltFeatures(ResearchFeatureRow row, ResearchBar bar)
    {
        if (bar.Features == null)
            return;

        foreach (var feature in bar.Features)
        {
            if (string.IsNullOrWhiteSpace(feature.Key) || double.IsNaN(feature.Value) || double.IsInfinity(feature.Value))
                continue;

            row.Features[feature.Key] = feature.Value;
        }
    }

    /// <summary>
    /// Writes the close's distance from a metadata reference price as a fraction of that price: a
    /// vwap of 100 and a close of 101 give 0.01. A missing or non-numeric value leaves the key
    /// unset, and a non-positive one writes 0.
    /// </summary>
    private static void AddMetadataFeature(ResearchFeatureRow row, ResearchBar bar, string sourceKey, string featureKey)
    {
        if (bar.Metadata == null || !bar.Metadata.TryGetValue(sourceKey, out var value))
            return;

        if (!TryConvertDouble(value, out var reference))
            return;

        row.Features[featureKey] = reference > 0d ? SafeDivide(bar.Close - reference, reference) : 0d;
    }

    /// <summary>
    /// The forward return is (future close − close) / close for each lookahead that fits in the
    /// series; only lookaheads of 5, 10 and 20 have a property that receives the value.
    /// </summary>
    private static void ApplyFutureReturns(
        ResearchFeatureRow row,
        IReadOnlyList<ResearchBar> bars,
        int index,
        IEnumerable<int> lookaheads)
    {
        foreach (var lookahead in lookaheads)
        {
            var targetIndex = index + lookahead;
            // Rows too near the end, or with a zero close, leave that return unassigned rather
            // than 0.
            if (targetIndex >= bars.Count || bars[index].Close == 0d)
                continue;

            var futureReturn = (bars[targetIndex].Close - bars[index].Close) / bars[index].Close;
            switch (lookahead)
            {
                case 5: row.FutureReturn5Bars = futureReturn; break;
                case 10: row.FutureReturn10Bars = futureReturn; break;
                case 20: row.FutureReturn20Bars = futureReturn; break;
            }
        }

        // The direction check looks 5 bars ahead, or at the last bar when fewer remain; the very
        // last row gets no value.
        var directionIndex = Math.Min(index + 5, bars.Count - 1);
        if (directionIndex > index)
            row.FutureMoveWasGreen = bars[directionIndex].Close > bars[index].Close;
    }

    /// <summary>
    /// Sets profit and stop barriers for both a long and a short trade at this close, then records
    /// the first future bar that touches each barrier within settings.LookaheadBars. With entry
    /// 100, a 1% target and a 0.5% stop, the long barriers are 101 and 99.5 and the short ones 99
    /// and 100.5.
    /// </summary>
    private static void ApplyTripleBarrierLabels(
        ResearchFeatureRow row,
        IReadOnlyList<ResearchBar> bars,
        int index,
        ResearchTargetLabelSettings settings)
    {
        if (row == null || bars == null || index < 0 || index >= bars.Count)
            return;

        settings = ResearchTargetLabelSettings.Normalize(settings);
        var entry = bars[index].Close;
        if (entry <= 0d)
            return;

        // A row with no future bar inside the window leaves all these labels unset.
        var last = Math.Min(bars.Count - 1, index + settings.LookaheadBars);
        if (last <= index)
            return;

        var upper = entry * (1d + settings.ProfitTargetPercent);
        var lower = entry * (1d - settings.StopLossPercent);
        var shortTarget = entry * (1d - settings.ProfitTargetPercent);
        var shortStop = entry * (1d + settings.StopLossPercent);

        var maxHigh = double.MinValue;
        var minLow = double.MaxValue;
        int? longTargetBar = null;
        int? longStopBar = null;
        int? shortTargetBar = null;
        int? shortStopBar = null;

        for (var future = index + 1; future <= last; future++)
        {
            var bar = bars[future];
            maxHigh = Math.Max(maxHigh, bar.High);
            minLow = Math.Min(minLow, bar.Low);
            var barsAhead = future - index;
            // Each barrier keeps only its first touch; the loop runs the whole window because all
            // four barriers are tracked together.
            if (longTargetBar == null && bar.High >= upper) longTargetBar = barsAhead;
            if (longStopBar == null && bar.Low <= lower) longStopBar = barsAhead;
            if (shortTargetBar == null && bar.Low <= shortTarget) shortTargetBar = barsAhead;
            if (shortStopBar == null && bar.High >= shortStop) shortStopBar = barsAhead;
        }

        // MFE and MAE are signed fractions of entry over the whole window. MAE is negative
        // whenever the lowest low is below entry (a low of 98 on entry 100 gives -0.02), unlike
        // the positive adaptive-ORB MAE.
        row.FutureMfe10Bars = maxHigh == double.MinValue ? null : (maxHigh - entry) / entry;
        row.FutureMae10Bars = minLow == double.MaxValue ? null : (minLow - entry) / entry;
        row.LongTargetBeforeStop10Bars = HitBefore(longTargetBar, longStopBar);
        row.ShortTargetBeforeStop10Bars = HitBefore(shortTargetBar, shortStopBar);

        var upEvent = FirstEvent(longTargetBar, longStopBar);
        var downEvent = FirstEvent(shortTargetBar, shortStopBar);
        // When both trades win, the earlier first event decides, and a tie goes to the long side.
        // A trade whose stop came first, or on the same bar as the target, does not win.
        var upWins = row.LongTargetBeforeStop10Bars == true;
        var downWins = row.ShortTargetBeforeStop10Bars == true;
        row.TripleBarrierLabel10Bars = ResolveTripleBarrierLabel(upEvent, downEvent, upWins, downWins);
        row.TripleBarrierBarsToEvent10Bars = ResolveBarsToEvent(upEvent, downEvent, row.TripleBarrierLabel10Bars);

        row.Features["label_future_mfe_10_bars"] = row.FutureMfe10Bars ?? 0d;
        row.Features["label_future_mae_10_bars"] = row.FutureMae10Bars ?? 0d;
        // The nullable labels are flattened to 0 in the dictionary, so there an unset label and a
        // neutral one look the same.
        row.Features["label_triple_barrier_10_bars"] = row.TripleBarrierLabel10Bars ?? 0;
        row.Features["label_triple_barrier_bars_to_event_10"] = row.TripleBarrierBarsToEvent10Bars ?? 0;
        row.Features["label_long_tp_before_sl_10_bars"] = row.LongTargetBeforeStop10Bars == true ? 1d : 0d;
        row.Features["label_short_tp_before_sl_10_bars"] = row.ShortTargetBeforeStop10Bars == true ? 1d : 0d;
    }

    /// <summary>
    /// Returns null when neither barrier was touched. A target and stop on the same bar count as
    /// the stop first, because the comparison is strict.
    /// </summary>
    private static bool? HitBefore(int? targetBar, int? stopBar)
    {
        if (targetBar == null && stopBar == null) return null;
        if (targetBar != null && stopBar == null) return true;
        if (targetBar == null) return false;
        return targetBar.Value < stopBar.Value;
    }

    /// <summary>
    /// Bar of whichever barrier was touched first, or null if neither was.
    /// </summary>
    private static int? FirstEvent(int? targetBar, int? stopBar)
    {
        if (targetBar == null) return stopBar;
        if (stopBar == null) return targetBar;
        return Math.Min(targetBar.Value, stopBar.Value);
    }

    /// <summary>
    /// Example: the long target hits at bar 3 with no long stop, and the short target hits at bar 5
    /// before its stop. Both sides win, and upEvent 3 is earlier, so the label is 1.
    /// </summary>
    private static int ResolveTripleBarrierLabel(int? upEvent, int? downEvent, bool upWins, bool downWins)
    {
        if (upWins && (!downWins || HappenedNoLater(upEvent, downEvent)))
            return 1;
        if (downWins && (!upWins || HappenedBefore(downEvent, upEvent)))
            return -1;
        return 0;
    }

    private static bool HappenedNoLater(int? left, int? right)
        => left != null && (right == null || left.Value <= right.Value);

    private static bool HappenedBefore(int? left, int? right)
        => left != null && (right == null || left.Value < right.Value);

    /// <summary>
    /// Bars to event follows the winning side; a label of 0 gives null.
    /// </summary>
    private static int? ResolveBarsToEvent(int? upEvent, int? downEvent, int? label)
        => label switch { -1 => downEvent, 1 => upEvent, _ => null };

    /// <summary>
    /// True range is the largest of high−low and the distances from the previous close to this high
    /// and low. A previous close of 100 with a bar from 101 to 102 gives max(1, 2, 1) = 2. The
    /// first bar has no previous close and uses high−low clamped at 0.
    /// </summary>
    private static double[] BuildTrueRanges(IReadOnlyList<ResearchBar> bars)
    {
        var trueRanges = new double[bars.Count];
        for (var i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            if (i == 0)
            {
                trueRanges[i] = Math.Max(0d, bar.High - bar.Low);
                continue;
            }

            var previousClose = bars[i - 1].Close;
            trueRanges[i] = Math.Max(
                Math.Max(bar.High - bar.Low, Math.Abs(bar.High - previousClose)),
                Math.Abs(bar.Low - previousClose));
        }

        return trueRanges;
    }

    /// <summary>
    /// Mean of values from start to end inclusive, with both ends clamped into the list; an empty
    /// or reversed window gives 0.
    /// </summary>
    private static double Average(IReadOnlyList<double> values, int start, int end)
    {
        if (values == null || values.Count == 0 || end < start)
            return 0d;

        start = Math.Max(0, start);
        end = Math.Min(values.Count - 1, end);
        double sum = 0d;
        var count = 0;
        for (var i = start; i <= end; i++)
        {
            sum += values[i];
            count++;
        }

        return count == 0 ? 0d : sum / count;
    }

    /// <summary>
    /// Inclusive-window mean of clamped bar ranges. start is not clamped here, so callers pass
    /// Math.Max(0, …).
    /// </summary>
    private static double AverageRange(IReadOnlyList<ResearchBar> bars, int start, int end)
    {
        if (end < start)
            return 0d;

        double sum = 0d;
        var count = 0;
        for (var i = start; i <= end && i < bars.Count; i++)
        {
            sum += Math.Max(0d, bars[i].High - bars[i].Low);
            count++;
        }

        return count == 0 ? 0d : sum / count;
    }

    /// <summary>
    /// Mean bar volume over the inclusive window, with the same start precondition as AverageRange.
    /// </summary>
    private static double AverageVolume(IReadOnlyList<ResearchBar> bars, int start, int end)
    {
        if (end < start)
            return 0d;

        double sum = 0d;
        var count = 0;
        for (var i = start; i <= end && i < bars.Count; i++)
        {
            sum += bars[i].Volume;
            count++;
        }

        return count == 0 ? 0d : sum / count;
    }

    /// <summary>
    /// Mean absolute body size over the inclusive window, with the same start precondition.
    /// </summary>
    private static double AverageBody(IReadOnlyList<ResearchBar> bars, int start, int end)
    {
        if (end < start)
            return 0d;

        double sum = 0d;
        var count = 0;
        for (var i = start; i <= end && i < bars.Count; i++)
        {
            sum += Math.Abs(bars[i].Close - bars[i].Open);
            count++;
        }

        return count == 0 ? 0d : sum / count;
    }

    /// <summary>
    /// Highest high in the inclusive window with start clamped to 0. An empty window gives 0, which
    /// callers read as no level.
    /// </summary>
    private static double MaxHigh(IReadOnlyList<ResearchBar> bars, int start, int end)
    {
        if (end < start || end < 0)
            return 0d;

        double max = double.MinValue;
        for (var i = Math.Max(0, start); i <= end && i < bars.Count; i++)
            max = Math.Max(max, bars[i].High);

        return max == double.MinValue ? 0d : max;
    }

    /// <summary>
    /// Lowest low in the inclusive window; an empty window gives 0, as in MaxHigh.
    /// </summary>
    private static double MinLow(IReadOnlyList<ResearchBar> bars, int start, int end)
    {
        if (end < start || end < 0)
            return 0d;

        double min = double.MaxValue;
        for (var i = Math.Max(0, start); i <= end && i < bars.Count; i++)
            min = Math.Min(min, bars[i].Low);

        return min == double.MaxValue ? 0d : min;
    }

    /// <summary>
    /// Net close change over the window divided by the sum of true ranges along the way: closes
    /// from 100 to 110 with true ranges summing to 25 give 0.4. The result stays between 0 and 1 as
    /// long as each close lies within its bar's high and low.
    /// </summary>
    private static double TrendEfficiency(IReadOnlyList<ResearchBar> bars, IReadOnlyList<double> trueRanges, int index, int lookback)
    {
        if (bars == null || trueRanges == null || index <= 0)
            return 0d;

        var start = Math.Max(0, index - Math.Max(1, lookback));
        if (start >= index)
            return 0d;

        var net = Math.Abs(bars[index].Close - bars[start].Close);
        double path = 0d;
        for (var i = start + 1; i <= index && i < trueRanges.Count; i++)
            path += Math.Max(0d, trueRanges[i]);

        return SafeDivide(net, path);
    }

    /// <summary>
    /// Sign of the close change over lookbackBars; 0 when there are not yet that many bars behind
    /// index.
    /// </summary>
    private static double DirectionByLookback(IReadOnlyList<ResearchBar> bars, int index, int lookbackBars)
    {
        if (bars == null || index <= 0 || lookbackBars <= 0)
            return 0d;

        var previousIndex = index - lookbackBars;
        if (previousIndex < 0)
            return 0d;

        var delta = bars[index].Close - bars[previousIndex].Close;
        if (delta > 0) return 1d;
        if (delta < 0) return -1d;
        return 0d;
    }

    /// <summary>
    /// Rounds duration over bar length to the nearest whole count, at least 1. One hour on 7-minute
    /// bars gives 9, and bars longer than the duration give 1.
    /// </summary>
    private static int BarsForDuration(double timeframeMinutes, TimeSpan duration, int fallback)
    {
        if (timeframeMinutes <= 0)
            return Math.Max(1, fallback);

        return Math.Max(1, (int)Math.Round(duration.TotalMinutes / timeframeMinutes));
    }

    /// <summary>
    /// First tries the first bar's Timeframe text, such as 5 minute or 1-hour. Hyphens become
    /// spaces, the first numeric token is the count and the first token containing a unit word is
    /// the unit, with a month taken as 30 days. A token like 5minute has no standalone number, so
    /// the bar-time fallback applies.
    /// </summary>
    private static double EstimateTimeframeMinutes(IReadOnlyList<ResearchBar> bars)
    {
        var timeframeText = bars?.FirstOrDefault()?.Timeframe;
        if (!string.IsNullOrWhiteSpace(timeframeText))
        {
            var parts = timeframeText.Replace("-", " ", StringComparison.Ordinal)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var numberPart = parts.FirstOrDefault(part => double.TryParse(part, out _));
            var unitPart = parts.FirstOrDefault(part =>
                part.Contains("second", StringComparison.OrdinalIgnoreCase) ||
                part.Contains("minute", StringComparison.OrdinalIgnoreCase) ||
                part.Contains("hour", StringComparison.OrdinalIgnoreCase) ||
                part.Contains("day", StringComparison.OrdinalIgnoreCase) ||
                part.Contains("week", StringComparison.OrdinalIgnoreCase) ||
                part.Contains("month", StringComparison.OrdinalIgnoreCase));

            if (double.TryParse(numberPart, out var value) && !string.IsNullOrWhiteSpace(unitPart))
            {
                if (unitPart.Contains("second", StringComparison.OrdinalIgnoreCase)) return value / 60d;
                if (unitPart.Contains("minute", StringComparison.OrdinalIgnoreCase)) return value;
                if (unitPart.Contains("hour", StringComparison.OrdinalIgnoreCase)) return value * 60d;
                if (unitPart.Contains("day", StringComparison.OrdinalIgnoreCase)) return value * 1440d;
                if (unitPart.Contains("week", StringComparison.OrdinalIgnoreCase)) return value * 10080d;
                if (unitPart.Contains("month", StringComparison.OrdinalIgnoreCase)) return value * 43200d;
            }
        }

        // Fallback: the median positive gap between consecutive bar times, taking the upper middle
        // value for an even count. Gaps of 5, 5 and 60 minutes give 5, so one session break does
        // not skew it; a single bar gives 0.
        var deltas = bars != null
            ? bars.Zip(bars.Skip(1), (left, right) => (right.Time - left.Time).TotalMinutes)
                .Where(value => value > 0d)
                .OrderBy(value => value)
                .ToList()
            : null;
        return deltas == null || deltas.Count == 0
            ? 0d
            : deltas[deltas.Count / 2];
    }

    /// <summary>
    /// Sign of the change from the close three bars back; 0 for the first three bars.
    /// </summary>
    private static double GetTrendDirection(IReadOnlyList<ResearchBar> bars, int index)
    {
        if (index < 3)
            return 0d;

        var threeBarDelta = bars[index].Close - bars[index - 3].Close;
        if (threeBarDelta > 0) return 1d;
        if (threeBarDelta < 0) return -1d;
        return 0d;
    }

    /// <summary>
    /// Reads bid_volume, ask_volume and trade_count from metadata, clamping negatives to 0; missing
    /// keys or missing metadata give zeros.
    /// </summary>
    private static OrderFlowMetrics GetOrderFlowMetrics(ResearchBar bar)
    {
        if (bar?.Metadata == null)
            return default;

        var bidVolume = TryReadMetadataDouble(bar, "bid_volume", out var bids)
            ? Math.Max(0, bids)
            : 0d;
        var askVolume = TryReadMetadataDouble(bar, "ask_volume", out var asks)
            ? Math.Max(0, asks)
            : 0d;
        var tradeCount = TryReadMetadataDouble(bar, "trade_count", out var trades)
            ? Math.Max(0, trades)
            : 0d;

        return new OrderFlowMetrics(bidVolume, askVolume, tradeCount);
    }

    /// <summary>
    /// value is 0 whenever this returns false.
    /// </summary>
    private static bool TryReadMetadataDouble(ResearchBar bar, string key, out double value)
    {
        value = 0;
        return bar?.Metadata != null &&
               bar.Metadata.TryGetValue(key, out var source) &&
               TryConvertDouble(source, out value);
    }

    /// <summary>
    /// An unspecified Kind is taken as UTC. A failed lookup or conversion returns the input
    /// unchanged, so session dates then follow the raw time.
    /// </summary>
    private static DateTime ConvertToNewYorkTime(DateTime time)
    {
        try
        {
            var tz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            var utcTime = time.Kind == DateTimeKind.Utc ? time : time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
            return TimeZoneInfo.ConvertTimeFromUtc(utcTime, tz);
        }
        catch
        {
            return time;
        }
    }

    /// <summary>
    /// Half-open from start to end. When start is after end the window wraps midnight, so 22:00 to
    /// 02:00 includes 23:30 and 01:00.
    /// </summary>
    private static bool IsTimeInRange(TimeSpan time, TimeSpan start, TimeSpan end)
    {
        if (start <= end)
            return time >= start && time < end;

        return time >= start || time < end;
    }

    /// <summary>
    /// Fixed UTC hour buckets: Asia 0-8, London 8-13, otherwise New York. An unspecified Kind is
    /// treated as UTC.
    /// </summary>
    private static string GetUtcSession(DateTime time)
    {
        var hour = (time.Kind == DateTimeKind.Unspecified ? time : time.ToUniversalTime()).Hour;
        if (hour >= 0 && hour < 8)
            return "Asia";
        if (hour >= 8 && hour < 13)
            return "London";
        return "NewYork";
    }

    /// <summary>
    /// Returns 0 instead of NaN or infinity, so throughout the features 0 stands both for a real
    /// zero and for an undefined ratio.
    /// </summary>
    private static double SafeDivide(double numerator, double denominator)
    {
        if (denominator == 0 || double.IsNaN(denominator) || double.IsInfinity(denominator))
            return 0d;

        var result = numerator / denominator;
        return double.IsNaN(result) || double.IsInfinity(result) ? 0d : result;
    }

    /// <summary>
    /// Missing keys read as 0, so a helper that reads a key before it is written sees 0 without any
    /// error.
    /// </summary>
    private static double Feature(ResearchFeatureRow row, string key)
    {
        return row?.Features != null && row.Features.TryGetValue(key, out var value) ? value : 0d;
    }

    /// <summary>
    /// default, with all zeros, stands for bars without order-flow metadata.
    /// </summary>
    private readonly record struct OrderFlowMetrics(
        double BidVolume,
        double AskVolume,
        double TradeCount)
    {
        public double TotalVolume => BidVolume + AskVolume;
        /// <summary>
        /// A positive delta means more ask volume than bid volume.
        /// </summary>
        public double Delta => AskVolume - BidVolume;
    }

    /// <summary>
    /// One snapshot per bar. High and Low are 0 until the session's first in-range bar, and
    /// PreviousHigh and PreviousLow are 0 until a session with a real range has finished.
    /// </summary>
    private sealed class OpeningRangeState
    {
        public bool IsInRange { get; set; }
        public bool IsReady { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double PreviousHigh { get; set; }
        public double PreviousLow { get; set; }
        public double SessionVwap { get; set; }
        public double SessionStandardDeviation { get; set; }
    }

    /// <summary>
    /// Accepts double, decimal, int, long and strings that parse as a number, using the current
    /// culture's number format for strings. Any other type, such as float, returns false with 0.
    /// </summary>
    private static bool TryConvertDouble(object value, out double result)
    {
        switch (value)
        {
            case double d:
                result = d;
                return true;
            case decimal dec:
                result = (double)dec;
                return true;
            case int i:
                result = i;
                return true;
            case long l:
                result = l;
                return true;
            case string text when double.TryParse(text, out var parsed):
                result = parsed;
                return true;
            default:
                result = 0d;
                return false;
        }
    }
}
