/*
 * Sections of a strategy performance view, each with a Description caption. The Trades and Orders
 * captions add a dollar sign, and Summary is the default 0.
 */
using System.ComponentModel;
namespace GalteVan.Core.Enums;
public enum StrategyPerformanceSection
{
    [Description("Summary")]
    Summary,
    [Description("Chart")]
    Chart,
    [Description("Analysis")]
    Analysis,
    [Description("Trades ($)")]
    Trades,
    [Description("Orders ($)")]
    Orders,
    [Description("Risk levels")]
    RiskLevels
}
