/*
 * Plain data for one optimizer result: its identifiers, the strategy guid and version, the symbol,
 * a data series type with its int value, and when it was created.
 */
namespace GalteVan.Model.Model
{
    public class OptimizerResult
    {
        public int Id { get; set; }

        public string? Guid { get; set; }

        public string? Name { get; set; }

        public string? StrategyGuid { get; set; }

        public string? StrategyVersion { get; set; }

        public string? Symbol { get; set; }

        public string? DataSeriesType { get; set; }

        public int DataSeriesValue { get; set; }

        public DateTime DateCreated { get; set; }
    }
}
