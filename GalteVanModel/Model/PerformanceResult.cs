namespace GalteVan.Model.Model
{
    /// <summary>
    /// A stored strategy performance result. Every text column is optional; a result that came
    /// from an older optimizer result carries that result's guid in LegacyOptimizerResultGuid.
    /// </summary>
    public class PerformanceResult
    {
        public int Id { get; set; }

        public string? Guid { get; set; }

        public string? Name { get; set; }

        public string? ResultType { get; set; }

        public string? Status { get; set; }

        public string? StrategyGuid { get; set; }

        public string? StrategyName { get; set; }

        public string? StrategyVersion { get; set; }

        public string? Symbol { get; set; }

        public string? AccountName { get; set; }

        public string? ConnectionName { get; set; }

        public string? DataSeriesType { get; set; }

        public string? BarType { get; set; }

        public string? StoragePath { get; set; }

        public string? LegacyOptimizerResultGuid { get; set; }

        public DateTime DateCreated { get; set; }
    }
}
