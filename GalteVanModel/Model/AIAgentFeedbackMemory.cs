namespace GalteVan.Model.Model
{
    /// <summary>
    /// A piece of user feedback on an AI agent answer for one chart.
    /// </summary>
    public class AIAgentFeedbackMemory
    {
        public int Id { get; set; }

        public string? Kind { get; set; }

        public string? Symbol { get; set; }

        public string? TimeFrame { get; set; }

        public string? Intent { get; set; }

        public string? UserText { get; set; }

        public string? AssistantText { get; set; }

        public string? Note { get; set; }

        public DateTime CreatedAtUtc { get; set; }
    }
}
