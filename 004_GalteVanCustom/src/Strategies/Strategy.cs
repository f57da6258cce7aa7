using GalteVan.Custom.Indicators;

namespace GalteVan.Custom.Strategies;

/// <summary>
/// The base of the custom strategies: the indicator factories generated for them at compile reach
/// the indicators through this indicator, bound to the strategy's data-calc context on each call.
/// </summary>
public abstract partial class Strategy : GalteVan.Core.DataCalc.StrategyBase
{
    protected Indicator indicator = new Indicator();
}
