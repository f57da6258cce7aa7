/*
 * Creates research jobs and moves them through Pending, Running, Completed, Failed and Cancelled
 * states, saving every change through one storage object. All status changes go through Update,
 * which sets status, progress and message and then saves. A batch method cancels pending backtest
 * jobs whose parameters match a fixed pattern and returns how many it cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalteVan.Core.ResearchLab;

public class ResearchJobManager
{
    private readonly ResearchLabStorage _storage;

    /// <summary>
    /// If no storage is passed, a new ResearchLabStorage is created, so each manager built this way
    /// writes to its own instance.
    /// </summary>
    public ResearchJobManager(ResearchLabStorage? storage = null)
    {
        _storage = storage ?? new ResearchLabStorage();
    }

    public ResearchJob CreateJob(
        string name,
        Guid datasetId,
        string jobType,
        Dictionary<string, object>? parameters = null,
        string? instrument = null,
        string? timeframe = null,
        string? period = null,
        string? connection = null)
    {
        // Name falls back to jobType and then to "Research Job". Null optional text fields become
        // empty strings. A new job starts Pending with 0 progress.
        var job = new ResearchJob
        {
            Id = Guid.NewGuid(),
            Name = name ?? jobType ?? "Research Job",
            DatasetId = datasetId,
            Instrument = instrument ?? string.Empty,
            Connection = connection ?? string.Empty,
            Timeframe = timeframe ?? string.Empty,
            Period = period ?? string.Empty,
            JobType = jobType ?? string.Empty,
            Status = ResearchJobStatus.Pending,
            Parameters = parameters ?? new Dictionary<string, object>(),
            ProgressPercent = 0,
            StatusMessage = "Pending",
            CreatedAt = DateTime.UtcNow
        };
        // The job is saved before it is returned, so callers get an object that storage already
        // holds.
        _storage.SaveJob(job);
        return job;
    }

    public void MarkRunning(ResearchJob job, string message = "Running")
    {
        // Running always sets progress to 5, whatever progress the job had before.
        Update(job, ResearchJobStatus.Running, 5, message);
    }

    public void MarkCompleted(ResearchJob job, string message = "Completed")
    {
        // CompletedAt is set before Update so the save inside Update includes the timestamp.
        job.CompletedAt = DateTime.UtcNow;
        Update(job, ResearchJobStatus.Completed, 100, message);
    }

    public void MarkFailed(ResearchJob job, string message)
    {
        job.CompletedAt = DateTime.UtcNow;
        // Failed keeps the job's current progress, so a job that fails at 40 stays at 40 instead
        // of resetting.
        Update(job, ResearchJobStatus.Failed, job.ProgressPercent, message);
    }

    public void MarkCancelled(ResearchJob? job, string message = "Cancelled")
    {
        // Unlike MarkCompleted and MarkFailed, this method accepts null and returns without saving
        // anything.
        if (job == null)
        {
            return;
        }

        job.CompletedAt = DateTime.UtcNow;
        Update(job, ResearchJobStatus.Cancelled, job.ProgressPercent, message);
    }

    public int CancelNonExecutableStrategyImprovementPlaceholders(IEnumerable<ResearchJob> jobs)
    {
        var cancelled = 0;
        foreach (var job in jobs ?? Enumerable.Empty<ResearchJob>())
        {
            if (!IsNonExecutableStrategyImprovementPlaceholder(job))
            {
                continue;
            }

            // Each matching job is cancelled and saved on its own, and a null sequence cancels
            // nothing and returns 0.
            MarkCancelled(job, "Removed non-executable improvement placeholder. Select the parent Strategy Improvement report and use Backtest with Rion.");
            cancelled++;
        }

        return cancelled;
    }

    internal static bool IsNonExecutableStrategyImprovementPlaceholder(ResearchJob? job)
    {
        // Only Pending jobs qualify, and the job type must equal the RunBacktest enum name,
        // ignoring case.
        if (job == null
            || job.Status != ResearchJobStatus.Pending
            || !string.Equals(job.JobType, ResearchJobType.RunBacktest.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var requiresExecution = GetParameterText(job, "requiresExecution");
        var sourceJobId = GetParameterText(job, "sourceJobId");
        var reportId = GetParameterText(job, "reportId");
        var executionOwner = GetParameterText(job, "executionOwner");
        // All four conditions must hold. For example, requiresExecution "True" with sourceJobId
        // set and both reportId and executionOwner blank matches, but a non-boolean
        // requiresExecution such as "yes" does not.
        return bool.TryParse(requiresExecution, out var parsedRequiresExecution)
               && parsedRequiresExecution
               && !string.IsNullOrWhiteSpace(sourceJobId)
               && string.IsNullOrWhiteSpace(reportId)
               && string.IsNullOrWhiteSpace(executionOwner);
    }

    /// <summary>
    /// Keys are matched ignoring case and the first match wins. A missing key, a null dictionary or
    /// a null value all give an empty string.
    /// </summary>
    private static string GetParameterText(ResearchJob job, string key)
    {
        if (job?.Parameters == null || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        foreach (var parameter in job.Parameters)
        {
            if (string.Equals(parameter.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return parameter.Value?.ToString() ?? string.Empty;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Null jobs are ignored, and a null message is stored as an empty string.
    /// </summary>
    private void Update(ResearchJob job, ResearchJobStatus status, double progressPercent, string message)
    {
        if (job == null)
        {
            return;
        }

        job.Status = status;
        job.ProgressPercent = progressPercent;
        job.StatusMessage = message ?? string.Empty;
        _storage.SaveJob(job);
    }
}
