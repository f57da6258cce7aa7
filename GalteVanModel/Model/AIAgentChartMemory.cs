namespace GalteVan.Model.Model
{
    /// <summary>
    /// A stored summary of one chart as the AI agent saw it, keyed by symbol, time frame and last
    /// bar time.
    /// </summary>
    public class AIAgentChartMemory
    {
        public int Id { get; set; }

        public string? Symbol { get; set; }

        public string? TimeFrame { get; set; }

        public DateTime? LastBarTime { get; set; }

        public string? Summary { get; set; }

        public string? CandleCsv { get; set; }

        public string? IndicatorSummary { get; set; }

        public string? StrategySummary { get; set; }

        public string? ChartTraderSummary { get; set; }

        public string? SnapshotKey { get; set; }
    }
}
