namespace GalteVan.Model.Model
{
    /// <summary>
    /// A prediction the AI agent made for one chart; ResolvedAtUtc stays null until the prediction
    /// is resolved.
    /// </summary>
    public class AIAgentPredictionJournal
    {
        public int Id { get; set; }

        public string? Symbol { get; set; }

        public string? TimeFrame { get; set; }

        public DateTime? LastBarTime { get; set; }

        public string? Intent { get; set; }

        public string? Bias { get; set; }

        public string? UserText { get; set; }

        public string? AssistantText { get; set; }

        public string? SnapshotKey { get; set; }

        public DateTime? ResolvedAtUtc { get; set; }
    }
}
