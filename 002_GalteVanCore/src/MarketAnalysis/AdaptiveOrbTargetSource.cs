/*
 * Declares the target sources as flags, each a separate power of two so several can be combined
 * with bitwise OR, with None as zero; several names are aliases sharing one bit.
 */
using System;
using GalteVan.Model;
namespace GalteVan.Core.MarketAnalysis
{
    [Flags]
    public enum AdaptiveOrbTargetSource
    {
        None = 0,
        PriorSessionHighLow = 1 << 0,
        /// <summary>
        /// An alias holds the same value as its base member, so setting both sets a single bit, and
        /// ToString may report either name.
        /// </summary>
        PriorSession = PriorSessionHighLow,
        OvernightHighLow = 1 << 1,
        Overnight = OvernightHighLow,
        WeeklyHighLow = 1 << 2,
        PriorWeek = WeeklyHighLow,
        Swing = 1 << 3,
        SwingPoint = Swing,
        EqualHighLow = 1 << 4,
        EqualHighsLows = EqualHighLow,
        ValueArea = 1 << 5,
        PointOfControl = 1 << 6,
        Poc = PointOfControl,
        Vwap = 1 << 7,
        AnchoredVwap = 1 << 8,
        StandardDeviation = 1 << 9,
        FairValueGap = 1 << 10,
        OpeningRange = 1 << 11,
        Range = OpeningRange,
        AtrProjection = 1 << 12
    }
}
