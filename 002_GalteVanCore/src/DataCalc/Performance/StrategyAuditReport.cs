/*
 * Holds the data for one strategy audit: a drawdown-metrics record, an equity-curve point, and a
 * mutable report whose properties carry identity, backtest statistics, execution-quality counts,
 * margin figures and Sharpe statistics. Nothing here computes those values; callers assign them.
 * Summary rebuilds a one-line text from Status, Trades, ProfitFactor, NetProfit and DailySharpe on
 * every read. Warnings, Failures and Metadata start empty, so callers can add to them without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalteVan.Core.DataCalc.Performance
{
    public readonly record struct EquityDrawdownMetrics(double MaxDrawdown,double MaxDrawdownPercent,double MaxDrawdownDays,int PointCount)
    {
        /// <summary>
        /// Empty has PointCount 0, so IsAvailable is false and every metric reads as zero.
        /// </summary>
        public static readonly EquityDrawdownMetrics Empty =
            new(0d,0d,0d,0);

        /// <summary>
        /// At least two points are needed, so a curve with a single point reports unavailable.
        /// </summary>
        public bool IsAvailable => PointCount >= 2;
        /// <summary>
        /// A drawdown is held as a negative amount: -250 gives true, while 0 or any positive value
        /// gives false.
        /// </summary>
        public bool HasDrawdown => MaxDrawdown < 0d;
    }

    public readonly record struct EquityCurvePoint(
        DateTime Time,
        double Equity);

    public sealed class StrategyAuditReport
    {
        /// <summary>
        /// Each new report gets a random GUID in "N" format, which is 32 hex digits with no
        /// hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public StrategyAuditStatus Status { get; set; } =
            StrategyAuditStatus.Warning;

        /// <summary>
        /// Set when the report is constructed, in UTC.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } =
            DateTime.UtcNow;

        public string SourceTool { get; set; } = string.Empty;

        public string StrategyName { get; set; } = string.Empty;

        public string StrategyVersion { get; set; } = string.Empty;

        public string StrategyGuid { get; set; } = string.Empty;

        public string Symbol { get; set; } = string.Empty;

        public string TimeFrame { get; set; } = string.Empty;

        public string HistoricalFillModel { get; set; } = string.Empty;

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public int Trades { get; set; }

        public double NetProfit { get; set; }

        public double MaxDrawDown { get; set; }

        /// <summary>
        /// Null means no profit factor was available, and Summary shows it as "n/a".
        /// </summary>
        public double? ProfitFactor { get; set; }

        public double WinPercent { get; set; }

        public double Commission { get; set; }

        /// <summary>
        /// Null means no daily Sharpe was available, and Summary shows it as "n/a".
        /// </summary>
        public double? DailySharpe { get; set; }

        public int DailyReturnCount { get; set; }

        public double? RobustnessScore { get; set; }

        public double? PlateauScore { get; set; }

        public int SameBarTradeCount { get; set; }

        public int SameBarWinCount { get; set; }

        public double? SameBarWinPercent { get; set; }

        public int? AmbiguousIntrabarCount { get; set; }

        public int? InvertedStopCount { get; set; }

        public int? GapThroughCount { get; set; }

        public int LiquidationCount { get; set; }

        public int MarginRejectedOrderCount { get; set; }

        public double MaxUsedMargin { get; set; }

        public double MinFreeMargin { get; set; }

        public double MinEquity { get; set; }

        public string ParameterHash { get; set; } = string.Empty;

        public double? SharpeConfidenceLow { get; set; }

        public double? SharpeConfidenceHigh { get; set; }

        public double? DeflatedSharpe { get; set; }

        public int? SelectionTrials { get; set; }

        public string RobustnessClassification { get; set; } =
            string.Empty;

        public List<string> Warnings { get; set; } = [];

        public List<string> Failures { get; set; } = [];

        public Dictionary<string, object> Metadata { get; set; } = [];

        public string Summary
        {
            get
            {
                // With invariant culture and "0.##", 1.456 becomes "1.46" and 2.0 becomes "2".
                string profitFactorText =
                    ProfitFactor is not null
                        ? ProfitFactor.Value.ToString("0.##", CultureInfo.InvariantCulture)
                        : "n/a";

                string sharpeText =
                    DailySharpe is not null
                        ? DailySharpe.Value.ToString("0.##", CultureInfo.InvariantCulture)
                        : "n/a";

                // NetProfit is formatted through the interpolation's current culture, so its
                // decimal separator can differ from the invariant PF and Sharpe text.
                return
                    $"{Status}: {Trades} trades, PF {profitFactorText}, net {NetProfit:0.##}, daily Sharpe {sharpeText}";
            }
        }
    }
}
