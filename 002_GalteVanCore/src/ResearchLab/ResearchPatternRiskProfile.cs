/*
 * Holds the per-pattern move statistics and suggested trade settings that
 * ResearchPatternScanner.BuildRiskProfile fills from matched rows. The percent properties are
 * fractions (0.0125 prints as 1.25 %), RecommendedHoldBars is a bar count, and Summary is a
 * one-line text of the main figures.
 */
namespace GalteVan.Core.ResearchLab;

public sealed class ResearchPatternRiskProfile
{
    public double AverageMovePercent { get; set; }

    public double MedianMovePercent { get; set; }

    public double AverageMfePercent { get; set; }

    public double MedianMfePercent { get; set; }

    public double AverageMaePercent { get; set; }

    public double MedianMaePercent { get; set; }

    public double WinMedianMovePercent { get; set; }

    public double LossMedianMovePercent { get; set; }

    public double RecommendedStopPercent { get; set; }

    public double RecommendedTargetPercent { get; set; }

    public double RecommendedTrailStartPercent { get; set; }

    public double RecommendedTrailAmountPercent { get; set; }

    public double RecommendedRiskReward { get; set; }

    public int RecommendedHoldBars { get; set; }

    public double SampleDrawdownPercent { get; set; }

    public string Summary { get; set; } = string.Empty;
}
