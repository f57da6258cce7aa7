namespace GalteVan.Core.DataCalc.Bars
{
    /// <summary>
    /// What a bar type is built from. Core names the values BaseBars / TradeTicks and the custom
    /// bar types BaseBar / MarketTick; each pair is one value.
    /// </summary>
    public enum BarSourceRequirement
    {
        BaseBars = 0,
        TradeTicks = 1,
        BaseBar = BaseBars,
        MarketTick = TradeTicks
    }
}
