namespace GalteVan.Model.Model.ServerApi
{
    /// <summary>
    /// The strategy text the platform API server holds for one period of a strategy.
    /// </summary>
    public class StrategyInfo
    {
        public int StrategyId { get; set; }

        public int PeriodNumber { get; set; }

        public string? Strategy { get; set; }
    }
}
