/*
 * Which strategy ran (guid, name, version), on what symbol and data series, in which mode and work
 * item, with its configuration as JSON text, a favourite flag and the UTC completion time; Id is a
 * long.
 */
namespace GalteVan.Model.Model
{
    /// <summary>
    /// One completed strategy run. RunCorrelationId is unique per run.
    /// </summary>
    public class StrategyRunHistory
    {
        public long Id { get; set; }

        public string RunCorrelationId { get; set; }

        public string Mode { get; set; }

        public string WorkItemName { get; set; }

        public string StrategyGuid { get; set; }

        public string StrategyName { get; set; }

        public string StrategyVersion { get; set; }

        public string Symbol { get; set; }

        public string DataSeries { get; set; }

        public string ConfigurationJson { get; set; }

        public bool IsFavorite { get; set; }

        public DateTime CompletedAtUtc { get; set; }
    }
}
