/*
 * Routes named research tool calls to Research Lab storage, the job manager, the local pattern and
 * market scanners and a Python engine bridge, and turns every outcome into a
 * ResearchLabCommandResult rather than an exception. Execute normalises the tool name and
 * dispatches to a handler. Each handler reads loosely typed arguments through the TryGet helpers,
 * creates or reuses a job record, marks it running, does the work, saves a report or dataset and
 * then marks the job completed or failed. The job manager is built on the same storage instance as
 * the bridge, so jobs and reports written here are the ones later listed and looked up by id. The
 * Python-vs-C# comparison pulls named metrics out of two saved reports, checks each one against a
 * per-metric tolerance and stores the outcome as a new report.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalteVan.Core.Controllers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.ResearchLab;

/// <summary>
/// Structural bridge used by Rion/MCP to call Research Lab without going through WPF or chart windows.
/// Write/execution tools remain intentionally stubbed until the corresponding Research Lab phases are ready.
/// </summary>
public class ResearchLabCommandBridge
{
    /// <summary>
    /// Shares _storage with the bridge, so job records and the reports that point at them live in
    /// one store.
    /// </summary>
    private readonly ResearchJobManager _jobManager;
    private readonly ResearchMarketScanner _marketScanner;
    private readonly PythonResearchEngineBridge _pythonBridge;
    private readonly ResearchPatternScanner _scanner;
    private readonly ResearchLabStorage _storage;

    public ResearchLabCommandBridge(ResearchLabStorage? storage = null)
    {
        // A null argument gets a fresh default store. Passing one in lets several bridges and the
        // UI see the same datasets, jobs and reports.
        _storage = storage ?? new ResearchLabStorage();
        // Must come after _storage is assigned, because the manager is handed that instance. The
        // scanners and the Python bridge are always built here, and only storage can be supplied
        // from outside.
        _jobManager = new ResearchJobManager(_storage);
        _marketScanner = new ResearchMarketScanner();
        _pythonBridge = new PythonResearchEngineBridge();
        _scanner = new ResearchPatternScanner();
    }

    public ResearchLabCommandResult Execute(string tool, IDictionary<string, object>? args)
    {
        // An empty or whitespace name is rejected before args is looked at.
        if (string.IsNullOrWhiteSpace(tool))
            return ResearchLabCommandResult.Fail("Research tool name is required.");

        // A null dictionary becomes an empty one so handlers can call TryGetValue without null
        // checks. A handler that needs a key then fails with its own "is required" message.
        args ??= new Dictionary<string, object>();

        // The name is trimmed and lowercased with invariant rules, so " Research.Status " still
        // matches. Two names reach MarketScan. The fixed-failure entries return without touching
        // storage or jobs, and the default arm echoes the name as it was passed, untrimmed.
        return tool.Trim().ToLowerInvariant() switch
        {
            "research.status" => GetStatus(),
            "research.list_datasets" => ListDatasets(),
            "research.list_reports" => ListReports(),
            "research.build_dataset_from_bars" => BuildDatasetFromBars(args),
            "research.scan_patterns" => ScanPatterns(args),
            "research.market_scan" => MarketScan(args),
            "research.scan_market" => MarketScan(args),
            "research.python_status" => PythonStatus(),
            "research.python_repair" => PythonRepair(),
            "research.python_list_strategies" => PythonListStrategies(),
            "research.python_list_presets" => PythonListPresets(),
            "research.prescan_strategy" => PythonPrescanStrategy(args),
            "research.python_agent_job" => PythonAgentJob(args),
            "research.start_strategy_session" => PythonStartStrategySession(args),
            "research.strategy_session_step" => PythonStrategySessionStep(args),
            "research.strategy_session_summary" => PythonStrategySessionSummary(args),
            "research.promote_prescan_to_research_lab" => PromotePrescanToResearchLab(args),
            "research.compare_python_csharp_reports" => ComparePythonCSharpReports(args),
            "research.verify_four_bot_golden_master" => VerifyFourBotGoldenMaster(args),
            "research.get_report" => GetReport(args),
            "research.export_dataset" => ExportDataset(args),
            "research.run_ml_scan" => ResearchLabCommandResult.Fail("Cloud ML scan requires the desktop ML client settings and is executed from the Research Lab UI in this build."),
            "research.create_dataset" => ResearchLabCommandResult.Fail("Dataset creation requires a chart/data source context. Use the Research Lab UI or pass bars through the host bridge."),
            "research.run_backtest" => ResearchLabCommandResult.Fail("Backtest execution is reserved for a later Research Lab phase."),
            "research.optimize_strategy" => ResearchLabCommandResult.Fail("Strategy optimization is reserved for a later Research Lab phase."),
            "research.save_strategy_version" => ResearchLabCommandResult.Fail("Strategy versioning is reserved for a later Research Lab phase."),
            _ => ResearchLabCommandResult.Fail($"Unknown research tool: {tool}")
        };
    }

    /// <summary>
    /// The main window's Research items: runs a tool with its arguments given as name=value pairs
    /// separated by spaces (a value that holds spaces in double quotes, a list as a,b) and prints
    /// the result to the log. Values are handed over as typed; a number is written with a point (2.5)
    /// in every culture.
    /// </summary>
    public ResearchLabCommandResult ExecuteToLog(string tool, string? arguments)
    {
        // Each match is one name=value pair. Text without '=' is skipped, and a later duplicate
        // name overwrites an earlier one. For example, symbols=BTC,ETH note="a b" yields "BTC,ETH"
        // and "a b", and a bare x= yields an empty string that TryGetString treats as absent.
        var args = new Dictionary<string, object>();
        foreach (Match match in Regex.Matches(arguments ?? string.Empty, "([^\\s=]+)=(?:\"([^\"]*)\"|(\\S*))"))
        {
            // Group 2 only succeeds for a quoted value, so a quoted empty "" is still told apart
            // from an unquoted value. The quotes themselves are dropped.
            var value = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            // Every value is stored as a string. The TryGet helpers do all parsing later, so
            // typing is decided per handler.
            args[match.Groups[1].Value] = value;
        }
        var result = Execute(tool, args);
        // A success prints the result data as JSON and a failure prints only the error text. The
        // result is still returned so a caller can act on it.
        LogController.Print(result.Success
            ? $"{tool}: {JsonConvert.SerializeObject(result.Data)}"
            : $"{tool} failed: {result.Error}");
        return result;
    }

    private ResearchLabCommandResult PythonStatus()
    {
        try
        {
            // Any exception from the Python bridge becomes a failed result carrying its message.
            return ResearchLabCommandResult.Ok(_pythonBridge.GetStatus());
        }
        catch (Exception ex)
        {
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult PythonPrescanStrategy(IDictionary<string, object> args)
    {
        // configPath is optional and falls back to the bridge's default config. A relative path is
        // then resolved against the process working directory.
        if (!TryGetString(args, "configPath", out var configPath))
            configPath = _pythonBridge.GetDefaultPrescanConfigPath();

        configPath = Path.GetFullPath(configPath);
        // Checked before the job is created, so a missing config leaves no job record behind.
        if (!File.Exists(configPath))
            return ResearchLabCommandResult.Fail($"Python prescan config was not found: {configPath}");

        // With no outputPath, the file goes into the storage exports folder under a UTC timestamp
        // in yyyyMMdd-HHmmss form, so the name changes each second.
        var outputPath = TryGetString(args, "outputPath", out var requestedOutput)
            ? Path.GetFullPath(requestedOutput)
            : Path.Combine(_storage.ExportsPath, $"python-prescan-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json");

        // Guid.Empty is passed as the dataset id because a prescan is not tied to a saved dataset.
        // The job arguments record the resolved paths.
        var job = _jobManager.CreateJob(
            "Python strategy prescan",
            Guid.Empty,
            ResearchJobType.PythonPrescan.ToString(),
            new Dictionary<string, object>
            {
                ["configPath"] = configPath,
                ["outputPath"] = outputPath,
                ["source"] = "PythonPrescanner"
            });

        try
        {
            // Steps run in order: running, prescan, convert, save, completed. An exception at any
            // step marks the job failed with its message. The report is saved before completion,
            // so a failed save leaves the job failed.
            _jobManager.MarkRunning(job, "Running Python strategy prescanner");
            var result = _pythonBridge.RunPrescan(configPath, outputPath);
            var report = _pythonBridge.ToResearchReport(result, job);
            _storage.SaveReport(report);
            // A missing verdict stat converts to null and then to an empty string, which shows as
            // an empty verdict in the completion message.
            var verdict = Convert.ToString(report.Stats.GetValueOrDefault("verdict"), CultureInfo.InvariantCulture) ?? string.Empty;
            var promotionReason = string.Empty;
            // promotionReason is read only from the first candidate's Conditions. With no
            // candidates, or no such key, it stays empty.
            if (report.Candidates.FirstOrDefault()?.Conditions is { } reportConditions &&
                reportConditions.TryGetValue("promotionReason", out var promotionReasonValue))
            {
                promotionReason = Convert.ToString(promotionReasonValue, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            _jobManager.MarkCompleted(job, $"Python prescan completed with verdict: {verdict}");

            // score is passed through as stored, so it may be null when the report has no score
            // stat.
            return ResearchLabCommandResult.Ok(new
            {
                reportId = report.Id,
                jobId = job.Id,
                verdict,
                score = report.Stats.GetValueOrDefault("score"),
                candidateCount = report.Candidates.Count,
                summary = report.Summary,
                promotionReason,
                outputPath
            });
        }
        catch (Exception ex)
        {
            _jobManager.MarkFailed(job, ex.Message);
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult PythonListStrategies()
    {
        try
        {
            // Same pattern as PythonStatus: the bridge result is passed through as-is, and
            // exceptions become failures.
            return ResearchLabCommandResult.Ok(_pythonBridge.ListStrategies());
        }
        catch (Exception ex)
        {
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult PythonListPresets()
    {
        try
        {
            // Same pattern as PythonListStrategies, for presets.
            return ResearchLabCommandResult.Ok(_pythonBridge.ListPresets());
        }
        catch (Exception ex)
        {
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult PythonStartStrategySession(IDictionary<string, object> args)
    {
        // goal is the only required argument for a new session.
        if (!TryGetString(args, "goal", out var goal))
            return ResearchLabCommandResult.Fail("goal is required.");

        // With no workspacePath, a new timestamped folder under the exports path is used. The
        // default output path is built from the resolved workspace, so it always sits inside it.
        var workspacePath = TryGetString(args, "workspacePath", out var requestedWorkspace)
            ? Path.GetFullPath(requestedWorkspace)
            : Path.Combine(_storage.ExportsPath, $"rion-session-{DateTime.UtcNow:yyyyMMdd-HHmmss}");
        var outputPath = TryGetString(args, "outputPath", out var requestedOutput)
            ? Path.GetFullPath(requestedOutput)
            : Path.Combine(workspacePath, "session_start_result.json");
        // Built before the try because BuildSessionMetadata catches its own parse errors and
        // cannot fail here.
        var metadata = BuildSessionMetadata(args);

        try
        {
            // CreateDirectory does nothing when the folder already exists. It sits inside the try,
            // so an IO error becomes a failed result.
            Directory.CreateDirectory(workspacePath);
            var result = _pythonBridge.StartSession(workspacePath, goal, metadata, outputPath);
            // The ?. access yields null for an entry that is absent rather than throwing. The
            // result field returns the output file path, not the JSON content.
            return ResearchLabCommandResult.Ok(new
            {
                sessionId = result["sessionId"]?.ToString(),
                workspacePath,
                status = result["status"]?.ToString(),
                stage = result["stage"]?.ToString(),
                nextActions = result["nextActions"],
                result = outputPath
            });
        }
        catch (Exception ex)
        {
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult PythonStrategySessionStep(IDictionary<string, object> args)
    {
        // workspacePath and message are both required and are checked before any path is resolved.
        if (!TryGetString(args, "workspacePath", out var workspacePath))
            return ResearchLabCommandResult.Fail("workspacePath is required.");

        if (!TryGetString(args, "message", out var message))
            return ResearchLabCommandResult.Fail("message is required.");

        // The workspace is resolved but not created here. Start and agent-job handlers are the
        // ones that create it.
        workspacePath = Path.GetFullPath(workspacePath);
        var outputPath = TryGetString(args, "outputPath", out var requestedOutput)
            ? Path.GetFullPath(requestedOutput)
            : Path.Combine(workspacePath, "latest_session_step.json");
        // stage, configPath and reportPath are optional and reach the bridge as null when absent.
        // The two paths are resolved to full paths only when given.
        var stage = TryGetString(args, "stage", out var requestedStage) ? requestedStage : null;
        var configPath = TryGetString(args, "configPath", out var requestedConfig)
            ? Path.GetFullPath(requestedConfig)
            : null;
        var reportPath = TryGetString(args, "reportPath", out var requestedReport)
            ? Path.GetFullPath(requestedReport)
            : null;

        try
        {
            // Session steps create no job record. Only the bridge call and its JSON result are
            // involved, and exceptions become failures.
            var result = _pythonBridge.StepSession(workspacePath, message, stage, configPath, reportPath, outputPath);
            return ResearchLabCommandResult.Ok(new
            {
                sessionId = result["sessionId"]?.ToString(),
                workspacePath,
                status = result["status"]?.ToString(),
                stage = result["stage"]?.ToString(),
                decision = result["decision"],
                experiment = result["experiment"],
                nextActions = result["nextActions"],
                rionChatReviewQueue = result["rionChatReviewQueue"],
                summaryPath = result["summaryPath"]?.ToString(),
                result = outputPath
            });
        }
        catch (Exception ex)
        {
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult PythonStrategySessionSummary(IDictionary<string, object> args)
    {
        // Only workspacePath is required. The summary is written to session_summary.json inside
        // the workspace unless outputPath is given.
        if (!TryGetString(args, "workspacePath", out var workspacePath))
            return ResearchLabCommandResult.Fail("workspacePath is required.");

        workspacePath = Path.GetFullPath(workspacePath);
        var outputPath = TryGetString(args, "outputPath", out var requestedOutput)
            ? Path.GetFullPath(requestedOutput)
            : Path.Combine(workspacePath, "session_summary.json");

        try
        {
            // The returned JSON is copied field by field, and the list-valued fields are passed
            // through unchanged.
            var result = _pythonBridge.SummarizeSession(workspacePath, outputPath);
            return ResearchLabCommandResult.Ok(new
            {
                sessionId = result["sessionId"]?.ToString(),
                workspacePath,
                status = result["status"]?.ToString(),
                stage = result["stage"]?.ToString(),
                goal = result["goal"]?.ToString(),
                experiments = result["experiments"],
                decisions = result["decisions"],
                bestConfigs = result["bestConfigs"],
                rionChatReviewQueue = result["rionChatReviewQueue"],
                nextActions = result["nextActions"],
                summaryPath = result["summaryPath"]?.ToString(),
                result = outputPath
            });
        }
        catch (Exception ex)
        {
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult PythonAgentJob(IDictionary<string, object> args)
    {
        // workspacePath is required, and the folder is created before the job record exists.
        if (!TryGetString(args, "workspacePath", out var workspacePath))
            return ResearchLabCommandResult.Fail("workspacePath is required.");

        workspacePath = Path.GetFullPath(workspacePath);
        Directory.CreateDirectory(workspacePath);
        var outputPath = TryGetString(args, "outputPath", out var requestedOutput)
            ? Path.GetFullPath(requestedOutput)
            : Path.Combine(workspacePath, "worker_prescan_result.json");

        // This job shares the PythonPrescan type with PythonPrescanStrategy. The agentJob flag in
        // its arguments is what tells the two apart.
        var job = _jobManager.CreateJob(
            "Python agent prescan job",
            Guid.Empty,
            ResearchJobType.PythonPrescan.ToString(),
            new Dictionary<string, object>
            {
                ["workspacePath"] = workspacePath,
                ["outputPath"] = outputPath,
                ["source"] = "PythonPrescanner",
                ["agentJob"] = true
            });

        try
        {
            // Same running, run, convert, save, completed order as the plain prescan. Any
            // exception marks the job failed.
            _jobManager.MarkRunning(job, "Running Python agent prescan workspace");
            var result = _pythonBridge.RunAgentJob(workspacePath, outputPath);
            var report = _pythonBridge.ToResearchReport(result, job);
            _storage.SaveReport(report);
            var verdict = Convert.ToString(report.Stats.GetValueOrDefault("verdict"), CultureInfo.InvariantCulture) ?? string.Empty;
            _jobManager.MarkCompleted(job, $"Python agent job completed with verdict: {verdict}");

            return ResearchLabCommandResult.Ok(new
            {
                reportId = report.Id,
                jobId = job.Id,
                verdict,
                score = report.Stats.GetValueOrDefault("score"),
                candidateCount = report.Candidates.Count,
                workspacePath,
                outputPath
            });
        }
        catch (Exception ex)
        {
            _jobManager.MarkFailed(job, ex.Message);
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult PythonRepair()
    {
        try
        {
            // Repair is attempted only when the status's success entry is not exactly true. A
            // false or missing entry both lead to RepairRuntime, and a healthy runtime returns its
            // status unchanged.
            var status = _pythonBridge.GetStatus();
            if (status["success"]?.Value<bool>() == true)
                return ResearchLabCommandResult.Ok(status);

            return ResearchLabCommandResult.Ok(_pythonBridge.RepairRuntime());
        }
        catch (Exception ex)
        {
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult VerifyFourBotGoldenMaster(IDictionary<string, object> args)
    {
        // Always returns this failure, whatever the arguments.
        return ResearchLabCommandResult.Fail("The 4-bot golden-master verifier is not included in this team build.");
    }

    private ResearchLabCommandResult PromotePrescanToResearchLab(IDictionary<string, object> args)
    {
        // reportId must be present and parse as a Guid, otherwise the call fails before storage is
        // read.
        if (!TryGetGuid(args, "reportId", out var reportId))
            return ResearchLabCommandResult.Fail("reportId is required.");

        // Reports are searched in memory after loading the full list from storage.
        var report = _storage.GetReports().FirstOrDefault(item => item.Id == reportId);
        if (report == null)
            return ResearchLabCommandResult.Fail($"Report not found: {reportId}");

        // The verdict is compared case-insensitively and gives three outcomes.
        // promote_to_research_lab leads to ResearchLabReview and needs_review leads to
        // HumanReview. Anything else, including an empty verdict, leads to Stop.
        var verdict = Convert.ToString(report.Stats.GetValueOrDefault("verdict"), CultureInfo.InvariantCulture) ?? string.Empty;
        var promote = string.Equals(verdict, "promote_to_research_lab", StringComparison.OrdinalIgnoreCase);
        var needsReview = string.Equals(verdict, "needs_review", StringComparison.OrdinalIgnoreCase);
        // The job records the decision only. It is created and completed at once with no running
        // phase, and takes its dataset, symbol and timeframe from the report's run manifest when
        // there is one.
        var job = _jobManager.CreateJob(
            promote ? "Promote Python prescan to Research Lab" : "Review Python prescan",
            report.RunManifest?.DatasetId ?? Guid.Empty,
            ResearchJobType.StrategyImprovement.ToString(),
            new Dictionary<string, object>
            {
                ["sourceReportId"] = report.Id,
                ["verdict"] = verdict,
                ["source"] = "PythonPrescanner",
                ["nextStep"] = promote ? "ResearchLabReview" : needsReview ? "HumanReview" : "Stop"
            },
            report.RunManifest?.Symbol,
            report.RunManifest?.TimeFrame);

        _jobManager.MarkCompleted(job, promote
            ? "Python prescan is ready for Research Lab handoff."
            : needsReview
                ? "Python prescan needs review before Research Lab handoff."
                : "Python prescan rejected; no downstream handoff queued.");

        // nextStep repeats the expression used in the job arguments, so both must change together
        // to stay in agreement.
        return ResearchLabCommandResult.Ok(new
        {
            sourceReportId = report.Id,
            jobId = job.Id,
            verdict,
            promoted = promote,
            nextStep = promote ? "ResearchLabReview" : needsReview ? "HumanReview" : "Stop"
        });
    }

    private ResearchLabCommandResult ComparePythonCSharpReports(IDictionary<string, object> args)
    {
        // Both ids must be Guids. The Python id is read first, and its failure message names it.
        if (!TryGetGuid(args, "pythonReportId", out var pythonReportId))
            return ResearchLabCommandResult.Fail("pythonReportId is required.");

        // Both spellings of the C# id are accepted. The second lookup runs only when the first
        // fails, and it overwrites the same out variable.
        if (!TryGetGuid(args, "csharpReportId", out var csharpReportId) &&
            !TryGetGuid(args, "cSharpReportId", out csharpReportId))
            return ResearchLabCommandResult.Fail("csharpReportId is required.");

        // Both lookups use one snapshot of the stored reports.
        var reports = _storage.GetReports();
        var pythonReport = reports.FirstOrDefault(item => item.Id == pythonReportId);
        if (pythonReport == null)
            return ResearchLabCommandResult.Fail($"Python report not found: {pythonReportId}");

        var csharpReport = reports.FirstOrDefault(item => item.Id == csharpReportId);
        if (csharpReport == null)
            return ResearchLabCommandResult.Fail($"C# report not found: {csharpReportId}");

        // Only the C# side is checked for its kind. Any stored report is accepted as the Python
        // side.
        if (!IsCSharpValidatorReport(csharpReport))
            return ResearchLabCommandResult.Fail($"C# report is not a validator report: {csharpReport.Title}. Run C# validation first, then compare the generated C# Validator report.");

        // The comparison is computed before any job exists, so a validation failure above leaves
        // no job record.
        var comparison = BuildPythonCSharpComparison(pythonReport, csharpReport);
        // Dataset id, symbol and timeframe prefer the Python report's manifest, then the C# one,
        // then empty values.
        var job = _jobManager.CreateJob(
            "Python vs C# validation comparison",
            pythonReport.RunManifest?.DatasetId
                ?? csharpReport.RunManifest?.DatasetId
                ?? Guid.Empty,
            ResearchJobType.GenerateReport.ToString(),
            new Dictionary<string, object>
            {
                ["pythonReportId"] = pythonReport.Id,
                ["csharpReportId"] = csharpReport.Id,
                ["source"] = "PythonCSharpComparison"
            },
            FirstNonEmpty(pythonReport.RunManifest?.Symbol, csharpReport.RunManifest?.Symbol),
            FirstNonEmpty(pythonReport.RunManifest?.TimeFrame, csharpReport.RunManifest?.TimeFrame));

        var report = new ResearchReport
        {
            JobId = job.Id,
            Title = BuildComparisonTitle(pythonReport, csharpReport),
            Source = ResearchReportSource.PythonCSharpComparison,
            Summary = BuildComparisonSummary(comparison),
            ValidationComparisons = new List<ResearchValidationComparison> { comparison }
        };
        // Ids, titles, verdict and counts are written into Stats so the report can be listed and
        // filtered without reading its comparison list.
        report.Stats["pythonReportId"] = pythonReport.Id;
        report.Stats["csharpReportId"] = csharpReport.Id;
        report.Stats["pythonTitle"] = pythonReport.Title;
        report.Stats["csharpTitle"] = csharpReport.Title;
        report.Stats["verdict"] = comparison.Verdict;
        report.Stats["warningCount"] = comparison.Warnings.Count;
        report.Stats["metricCount"] = comparison.Metrics.Count;
        report.Stats["symbol"] = FirstNonEmpty(pythonReport.RunManifest?.Symbol, csharpReport.RunManifest?.Symbol);
        report.Stats["timeframe"] = FirstNonEmpty(pythonReport.RunManifest?.TimeFrame, csharpReport.RunManifest?.TimeFrame);
        report.CreatedAt = DateTime.UtcNow;

        // The job is marked running only after the comparison is done. The running, save,
        // completed order keeps the usual status sequence in the job history.
        _jobManager.MarkRunning(job, "Comparing Python prescan metrics against C# validation metrics");
        _storage.SaveReport(report);
        // The completion text depends only on the warning count. Zero warnings means every
        // required metric was present and within tolerance.
        _jobManager.MarkCompleted(job, comparison.Warnings.Count == 0
            ? "Python and C# reports matched within tolerance."
            : $"Python and C# comparison completed with {comparison.Warnings.Count} warnings.");

        return ResearchLabCommandResult.Ok(new
        {
            reportId = report.Id,
            jobId = job.Id,
            verdict = comparison.Verdict,
            warnings = comparison.Warnings,
            metrics = comparison.Metrics
        });
    }

    private ResearchLabCommandResult GetStatus()
    {
        // Each list is loaded in full just to count it and take its first entry.
        var datasets = _storage.GetDatasetSummaries();
        var jobs = _storage.GetJobs();
        var reports = _storage.GetReports();

        // The latest fields hold whichever item storage returns first, or null when that list is
        // empty.
        return ResearchLabCommandResult.Ok(new
        {
            datasetCount = datasets.Count,
            jobCount = jobs.Count,
            reportCount = reports.Count,
            latestDataset = datasets.FirstOrDefault(),
            latestJob = jobs.FirstOrDefault(),
            latestReport = reports.FirstOrDefault()
        });
    }

    private ResearchLabCommandResult ListDatasets()
    {
        // Rows are left out of the projection, so the listing stays small however large a dataset
        // is.
        return ResearchLabCommandResult.Ok(_storage.GetDatasetSummaries()
            .Select(dataset => new
            {
                dataset.Id,
                dataset.Name,
                dataset.Symbol,
                dataset.Timeframe,
                dataset.StartDate,
                dataset.EndDate,
                dataset.RowCount,
                dataset.CreatedAt
            })
            .ToList());
    }

    private ResearchLabCommandResult ListReports()
    {
        // A null Candidates list counts as zero candidates.
        return ResearchLabCommandResult.Ok(_storage.GetReports()
            .Select(report => new
            {
                report.Id,
                report.Title,
                report.Source,
                candidateCount = report.Candidates?.Count ?? 0,
                report.CreatedAt,
                report.Summary
            })
            .ToList());
    }

    private ResearchLabCommandResult ScanPatterns(IDictionary<string, object> args)
    {
        // datasetId must parse as a Guid and name a dataset that loads, or no job is created.
        if (!TryGetGuid(args, "datasetId", out var datasetId))
            return ResearchLabCommandResult.Fail("datasetId is required.");

        var dataset = _storage.LoadDataset(datasetId);
        if (dataset == null)
            return ResearchLabCommandResult.Fail($"Dataset not found: {datasetId}");

        // minSampleSize defaults to 20 when absent or not an integer. It is not clamped here,
        // unlike the worker scan, which raises it to at least 1.
        var minSampleSize = TryGetInt(args, "minSampleSize", out var parsedMinSampleSize) ? parsedMinSampleSize : 20;
        // With no patterns argument, null is passed and the scanner gets no pattern filter from
        // this call.
        var patternNames = TryGetStringList(args, "patterns", out var parsedPatterns) ? parsedPatterns : null;
        var jobArgs = new Dictionary<string, object>
        {
            ["minSampleSize"] = minSampleSize
        };

        // With no usable jobId, a new "Bridge local scan" job is created. A jobId that matches a
        // stored job reuses that record. A jobId that parses but matches nothing gets a new
        // "Worker local scan" job.
        var job = !TryGetGuid(args, "jobId", out var linkedJobId)
            ? _jobManager.CreateJob(
                $"Bridge local scan - {dataset.Name}",
                dataset.Id,
                ResearchJobType.ScanPatterns.ToString(),
                jobArgs,
                dataset.Symbol,
                dataset.Timeframe,
                BuildDatasetPeriod(dataset),
                dataset.ConnectionName)
            : _storage.GetJobs().FirstOrDefault(item => item.Id == linkedJobId)
              ?? _jobManager.CreateJob(
                $"Worker local scan - {dataset.Name}",
                dataset.Id,
                ResearchJobType.ScanPatterns.ToString(),
                jobArgs,
                dataset.Symbol,
                dataset.Timeframe,
                BuildDatasetPeriod(dataset),
                dataset.ConnectionName);

        try
        {
            _jobManager.MarkRunning(job, "Running");
            // Materialised so the diagnostics step can update the same candidate objects that go
            // into the report.
            var candidates = _scanner.Scan(dataset, patternNames, minSampleSize).ToList();
            // The true walk-forward analysis runs over the whole dataset with the same minimum
            // sample. Its diagnostics are attached to the candidates before the report is built.
            var trueWalkForward = ResearchTrueWalkForwardAnalyzer.Analyze(dataset, minSampleSize);
            ResearchTrueWalkForwardAnalyzer.ApplyCandidateDiagnostics(candidates, trueWalkForward);
            var report = new ResearchReport
            {
                JobId = job.Id,
                Title = $"Bridge local pattern scan - {dataset.Name}",
                Source = ResearchReportSource.LocalScanner,
                Candidates = candidates,
                Summary = $"Bridge scan completed with {candidates.Count} candidates.",
                Stats =
                {
                    ["datasetId"] = dataset.Id,
                    ["rows"] = dataset.Rows.Count,
                    ["minSampleSize"] = minSampleSize
                },
                CreatedAt = DateTime.UtcNow
            };
            // Return stability of the top candidate's returns in time order; the true walk-forward
            // picks its pattern from each train block and scores it on the test block after it.
            var topReturns = candidates.Count == 0
                ? Enumerable.Empty<double>()
                : ResearchPatternScanner.SelectRows(dataset.Rows.OrderBy(row => row.Time), candidates[0].PatternName)
                    .Select(ResearchPatternScanner.GetPrimaryFutureReturn)
                    .Where(value => value.HasValue)
                    .Select(value => value!.Value);
            // topReturns is lazy and is enumerated inside Analyze. When there are no candidates,
            // Analyze receives an empty sequence.
            ResearchWalkForwardAnalyzer.AddStats(report.Stats, ResearchWalkForwardAnalyzer.Analyze(topReturns));
            ResearchTrueWalkForwardAnalyzer.AddStats(report.Stats, trueWalkForward);

            // The report is saved before the job is completed, so a save error marks the job
            // failed instead.
            _storage.SaveReport(report);
            _jobManager.MarkCompleted(job, "Completed");
            return ResearchLabCommandResult.Ok(new
            {
                reportId = report.Id,
                jobId = job.Id,
                candidateCount = candidates.Count
            });
        }
        catch (Exception ex)
        {
            _jobManager.MarkFailed(job, ex.Message);
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult BuildDatasetFromBars(IDictionary<string, object> args)
    {
        // inputPath is required and used as given, so a relative path resolves against the working
        // directory.
        if (!TryGetString(args, "inputPath", out var inputPath))
            return ResearchLabCommandResult.Fail("inputPath is required.");

        if (!File.Exists(inputPath))
            return ResearchLabCommandResult.Fail($"Worker input file was not found: {inputPath}");

        ResearchDatasetBuildPayload? payload;
        try
        {
            // Read and parse errors are reported before any job exists, and the input file is left
            // in place.
            payload = JsonConvert.DeserializeObject<ResearchDatasetBuildPayload>(File.ReadAllText(inputPath));
        }
        catch (Exception ex)
        {
            return ResearchLabCommandResult.Fail($"Could not read dataset build payload: {ex.Message}");
        }

        // A payload needs both a request and at least one bar before a job is created.
        if (payload?.Request == null)
            return ResearchLabCommandResult.Fail("Dataset build payload is missing the request.");

        if (payload.Bars == null || payload.Bars.Count == 0)
            return ResearchLabCommandResult.Fail("Dataset build payload does not contain bars.");

        var jobArgs = new Dictionary<string, object>
        {
            ["source"] = "ResearchWorker",
            ["bars"] = payload.Bars.Count,
            ["runLocalScan"] = payload.RunLocalScan,
            ["minSampleSize"] = payload.MinSampleSize
        };

        // Same job resolution as ScanPatterns, except both fallback jobs carry the same title.
        var job = !TryGetGuid(args, "jobId", out var linkedJobId)
            ? _jobManager.CreateJob(
                $"Worker dataset build - {payload.Request.Name}",
                Guid.Empty,
                ResearchJobType.BuildDataset.ToString(),
                jobArgs,
                payload.Request.Symbol,
                payload.Request.Timeframe,
                BuildPeriod(payload.Request.StartDate, payload.Request.EndDate),
                payload.Request.ConnectionName)
            : _storage.GetJobs().FirstOrDefault(item => item.Id == linkedJobId)
              ?? _jobManager.CreateJob(
                $"Worker dataset build - {payload.Request.Name}",
                Guid.Empty,
                ResearchJobType.BuildDataset.ToString(),
                jobArgs,
                payload.Request.Symbol,
                payload.Request.Timeframe,
                BuildPeriod(payload.Request.StartDate, payload.Request.EndDate),
                payload.Request.ConnectionName);

        try
        {
            _jobManager.MarkRunning(job, $"Building dataset from {payload.Bars.Count:N0} bars in Research Worker");
            // The dataset is built from the request settings and the supplied bars, then saved
            // before the job is linked to it.
            var dataset = new ResearchDatasetBuilder().BuildDataset(payload.Request, payload.Bars);
            _storage.SaveDataset(dataset);
            // The build job was created with Guid.Empty. Its dataset id is set here, after the
            // save, and before MarkCompleted is called.
            job.DatasetId = dataset.Id;
            _jobManager.MarkCompleted(job, $"Created dataset '{dataset.Name}' with {dataset.Rows.Count:N0} rows");

            // These stay null and 0 when no scan is requested, so the result always has the same
            // shape.
            Guid? scanReportId = null;
            var candidateCount = 0;
            if (payload.RunLocalScan)
            {
                // The optional scan gets its own job, linked back to the build job through
                // sourceBuildJobId.
                var scanJob = _jobManager.CreateJob(
                    $"Worker local scan - {dataset.Name}",
                    dataset.Id,
                    ResearchJobType.ScanPatterns.ToString(),
                    new Dictionary<string, object>
                    {
                        ["minSampleSize"] = payload.MinSampleSize,
                        ["sourceBuildJobId"] = job.Id
                    },
                    dataset.Symbol,
                    dataset.Timeframe,
                    BuildDatasetPeriod(dataset),
                    dataset.ConnectionName);

                _jobManager.MarkRunning(scanJob, "Scanning worker-built dataset");
                // The minimum sample is raised to at least 1, so 0 or a negative value becomes 1.
                // The report stats record this raised value, while the scan job's arguments hold
                // the raw payload value.
                var candidates = _scanner.Scan(dataset, null, Math.Max(1, payload.MinSampleSize)).ToList();
                candidateCount = candidates.Count;
                var scanReport = new ResearchReport
                {
                    JobId = scanJob.Id,
                    Title = $"Worker local pattern scan - {dataset.Name}",
                    Source = ResearchReportSource.LocalScanner,
                    Candidates = candidates,
                    Summary = $"Worker scan completed with {candidateCount:N0} candidates.",
                    Stats =
                    {
                        ["datasetId"] = dataset.Id,
                        ["rows"] = dataset.Rows.Count,
                        ["minSampleSize"] = Math.Max(1, payload.MinSampleSize),
                        ["source"] = "ResearchWorker"
                    },
                    CreatedAt = DateTime.UtcNow
                };
                _storage.SaveReport(scanReport);
                scanReportId = scanReport.Id;
                _jobManager.MarkCompleted(scanJob, $"Worker scan completed with {candidateCount:N0} candidates");
            }

            // The input file is removed only after every step has succeeded. The early failure
            // returns leave it in place.
            TryDeleteInputFile(inputPath);

            return ResearchLabCommandResult.Ok(new
            {
                datasetId = dataset.Id,
                rowCount = dataset.Rows.Count,
                jobId = job.Id,
                scanReportId,
                candidateCount
            });
        }
        catch (Exception ex)
        {
            _jobManager.MarkFailed(job, ex.Message);
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult MarketScan(IDictionary<string, object> args)
    {
        // lookbackBars is tried first, then the older lookback name, then 50. maxResults defaults
        // to 20. volumeSpikeRatio defaults to 1.4 and is parsed with invariant rules, so "1.5"
        // works in every culture.
        var request = new ResearchMarketScanRequest
        {
            LookbackBars = TryGetInt(args, "lookbackBars", out var lookbackBars)
                ? lookbackBars
                : TryGetInt(args, "lookback", out var legacyLookbackBars)
                    ? legacyLookbackBars
                    : 50,
            MaxResults = TryGetInt(args, "maxResults", out var maxResults) ? maxResults : 20,
            VolumeSpikeRatio = TryGetDouble(args, "volumeSpikeRatio", out var volumeSpikeRatio) ? volumeSpikeRatio : 1.4
        };

        // A symbols list wins over a single symbol, which is wrapped in a one-element list. With
        // neither, Symbols stays as the request created it. Timeframes follow the same rule.
        if (TryGetStringList(args, "symbols", out var symbols))
            request.Symbols = symbols.ToList();
        else if (TryGetString(args, "symbol", out var symbol))
            request.Symbols = new List<string> { symbol };

        if (TryGetStringList(args, "timeframes", out var timeframes))
            request.Timeframes = timeframes.ToList();
        else if (TryGetString(args, "timeframe", out var timeframe))
            request.Timeframes = new List<string> { timeframe };

        // Datasets are loaded before the job is created, so an empty store fails without leaving a
        // job record.
        var datasets = LoadMarketScanDatasets(args);
        if (datasets.Count == 0)
            return ResearchLabCommandResult.Fail("No saved Research Lab datasets were available for the market scan.");

        var jobArgs = new Dictionary<string, object>
        {
            ["lookbackBars"] = request.LookbackBars,
            ["maxResults"] = request.MaxResults,
            ["volumeSpikeRatio"] = request.VolumeSpikeRatio,
            ["symbols"] = request.Symbols,
            ["timeframes"] = request.Timeframes
        };

        var job = _jobManager.CreateJob(
            "Bridge market scan",
            Guid.Empty,
            ResearchJobType.MarketScan.ToString(),
            jobArgs);

        try
        {
            _jobManager.MarkRunning(job, "Scanning saved Research Lab datasets");
            // Results are materialised once. The first one is reported as strongest and used for
            // the summary, so the scanner's ordering decides the top setup.
            var results = _marketScanner.Scan(datasets, request).ToList();
            // Each market result is reshaped into a PatternCandidate so the report has the same
            // form as pattern-scan reports.
            var candidates = results.Select(ToPatternCandidate).ToList();
            var report = new ResearchReport
            {
                JobId = job.Id,
                Title = BuildMarketScanTitle(request),
                Source = ResearchReportSource.MarketScanner,
                Candidates = candidates,
                Summary = BuildMarketScanSummary(results, datasets.Count),
                Stats =
                {
                    ["scanner"] = "market",
                    ["datasetCount"] = datasets.Count,
                    ["lookbackBars"] = request.LookbackBars,
                    ["maxResults"] = request.MaxResults,
                    ["volumeSpikeRatio"] = request.VolumeSpikeRatio
                },
                CreatedAt = DateTime.UtcNow
            };

            _storage.SaveReport(report);
            _jobManager.MarkCompleted(job, $"Market scan completed with {results.Count} results");

            return ResearchLabCommandResult.Ok(new
            {
                reportId = report.Id,
                jobId = job.Id,
                resultCount = results.Count,
                strongest = results.FirstOrDefault()
            });
        }
        catch (Exception ex)
        {
            _jobManager.MarkFailed(job, ex.Message);
            return ResearchLabCommandResult.Fail(ex.Message);
        }
    }

    private ResearchLabCommandResult GetReport(IDictionary<string, object> args)
    {
        if (!TryGetGuid(args, "reportId", out var reportId))
            return ResearchLabCommandResult.Fail("reportId is required.");

        // The whole report is returned, including candidates and stats.
        var report = _storage.GetReports().FirstOrDefault(item => item.Id == reportId);
        return report == null
            ? ResearchLabCommandResult.Fail($"Report not found: {reportId}")
            : ResearchLabCommandResult.Ok(report);
    }

    private ResearchLabCommandResult ExportDataset(IDictionary<string, object> args)
    {
        if (!TryGetGuid(args, "datasetId", out var datasetId))
            return ResearchLabCommandResult.Fail("datasetId is required.");

        var dataset = _storage.LoadDataset(datasetId);
        if (dataset == null)
            return ResearchLabCommandResult.Fail($"Dataset not found: {datasetId}");

        // The format is lowercased, and only "json" selects the JSON export. For example, "JSON"
        // gives JSON while "xml" or a missing value gives CSV.
        var format = TryGetString(args, "format", out var requestedFormat) ? requestedFormat.ToLowerInvariant() : "csv";
        var path = format == "json"
            ? _storage.ExportDatasetJson(dataset)
            : _storage.ExportDatasetCsv(dataset);

        return ResearchLabCommandResult.Ok(new { path, format });
    }

    private static bool TryGetGuid(IDictionary<string, object> args, string key, out Guid value)
    {
        // Reset first so a missing or unparseable value leaves Guid.Empty in the out parameter.
        value = Guid.Empty;
        return TryGetString(args, key, out var raw) && Guid.TryParse(raw, out value);
    }

    private static bool TryGetInt(IDictionary<string, object> args, string key, out int value)
    {
        value = 0;
        if (!args.TryGetValue(key, out var raw) || raw == null)
            return false;

        // Parsed from the value's text with int.TryParse. "20" works, while "2.5" or "abc" returns
        // false and the caller uses its default.
        return int.TryParse(raw.ToString(), out value);
    }

    private static bool TryGetDouble(IDictionary<string, object> args, string key, out double value)
    {
        value = 0;
        if (!args.TryGetValue(key, out var raw) || raw == null)
            return false;

        // Parsed with invariant rules and float styles. "1.5" and "1e-3" are accepted, and "1,5"
        // is rejected.
        return double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryGetString(IDictionary<string, object> args, string key, out string value)
    {
        // The value may be set even when false is returned (a whitespace string), so callers use
        // it only on true.
        value = null!;
        if (!args.TryGetValue(key, out var raw) || raw == null)
            return false;

        // Any non-null object counts through its ToString, so numbers and Guids can be read as
        // strings.
        value = raw.ToString()!;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// A string is not an IEnumerable&lt;string&gt;, so plain text always takes the split path.
    /// </summary>
    private static bool TryGetStringList(IDictionary<string, object> args, string key, out IReadOnlyList<string> values)
    {
        values = Array.Empty<string>();
        if (!args.TryGetValue(key, out var raw) || raw == null)
            return false;

        if (raw is IEnumerable<string> enumerable)
        {
            // A ready-made list has blank entries dropped but is not trimmed, and an all-blank
            // list counts as absent.
            values = enumerable.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            return values.Count > 0;
        }

        var text = raw.ToString();
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Text splits on commas and semicolons and each part is trimmed. For example, "BTC,
        // ETH;;SOL" becomes BTC, ETH and SOL.
        values = text
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .ToList();
        return values.Count > 0;
    }

    /// <summary>
    /// Each row holds a display name, an absolute tolerance, an optional required flag (true unless
    /// false is given), and the stat keys tried in order. For example, Sharpe 1.25 against 1.10
    /// differs by 0.15, which is over 0.1 and so a mismatch. A tolerance of 0, as for Trades, makes
    /// any difference a mismatch.
    /// </summary>
    private static readonly IReadOnlyList<ComparisonMetricKey> ComparisonMetricKeys = new List<ComparisonMetricKey>
    {
        new("Total Return %", 1.0, "totalReturnPct", "returnPct", "total_return_pct", "total_return"),
        new("Max Drawdown %", 1.0, "maxDrawdownPct", "maxDrawdown", "max_drawdown_pct", "max_drawdown"),
        new("Sharpe", 0.1, "sharpe", "sharpeRatio", "sharpe_ratio"),
        new("Calmar", 0.25, false, "calmar", "calmarRatio", "calmar_ratio"),
        new("Trades", 0.0, "trades", "tradeCount", "sampleSize"),
        new("Win Rate %", 1.0, "winRatePct", "winRate", "win_rate_pct", "win_rate"),
        new("Profit Factor", 0.1, "profitFactor", "profit_factor"),
        new("Final Equity", 1.0, "finalEquity", "final_equity"),
        new("Average R", 0.05, false, "avgRMultiple", "avgR", "averageR", "avg_r_multiple"),
        new("Stop Exits", 0.0, false, "stopExits", "stop_exits"),
        new("Signal Exits", 0.0, false, "signalExits", "signal_exits")
    };

    /// <summary>
    /// One row of the comparison table. Keys are aliases for the same metric, because the two
    /// engines name their stats differently.
    /// </summary>
    private sealed class ComparisonMetricKey
    {
        /// <summary>
        /// The shorter constructor marks the metric required. Only rows that pass false are allowed
        /// to be missing without a warning.
        /// </summary>
        public ComparisonMetricKey(string displayName, double tolerance, params string[] keys)
            : this(displayName, tolerance, true, keys)
        {
        }

        public ComparisonMetricKey(string displayName, double tolerance, bool required, params string[] keys)
        {
            DisplayName = displayName;
            Tolerance = tolerance;
            Required = required;
            Keys = keys;
        }

        public string DisplayName { get; }
        public double Tolerance { get; }
        public bool Required { get; }
        public IReadOnlyList<string> Keys { get; }
    }

    private static ResearchValidationComparison BuildPythonCSharpComparison(ResearchReport pythonReport, ResearchReport csharpReport)
    {
        var comparison = new ResearchValidationComparison
        {
            PythonReportId = pythonReport.Id,
            CSharpReportId = csharpReport.Id,
            PythonTitle = pythonReport.Title ?? string.Empty,
            CSharpTitle = csharpReport.Title ?? string.Empty,
            CreatedAtUtc = DateTime.UtcNow
        };

        // Every metric produces an entry, whatever its status, so Metrics always has one row per
        // table row in table order.
        foreach (var metric in ComparisonMetricKeys)
        {
            var entry = BuildMetricComparisonEntry(metric, pythonReport, csharpReport);
            comparison.Metrics.Add(entry);

            // A missing required metric adds a warning. A missing optional one only keeps its
            // "missing" entry, because the mismatch check below cannot match it.
            if (entry.Status == "missing" && metric.Required)
            {
                comparison.Warnings.Add($"{metric.DisplayName}: missing from one or both reports.");
                continue;
            }

            if (entry.Status == "mismatch")
            {
                comparison.Warnings.Add(
                    $"{metric.DisplayName}: Python {FormatNullableMetric(entry.PythonValue)}, C# {FormatNullableMetric(entry.CSharpValue)}, diff {FormatNullableMetric(entry.Difference)}.");
            }
        }

        // Uses the same aliases as the Trades row. With Python at 12 trades and C# at 0 or
        // missing, this adds a further warning on top of any warning the Trades row already
        // raised.
        var pythonTrades = TryGetReportMetric(pythonReport, new[] { "trades", "tradeCount", "sampleSize" });
        var csharpTrades = TryGetReportMetric(csharpReport, new[] { "trades", "tradeCount", "sampleSize" });
        if (pythonTrades > 0 && (!csharpTrades.HasValue || csharpTrades.Value <= 0))
        {
            comparison.Warnings.Add("Trade count: Python generated trades, but C# Validator generated none. Review converter rules and C# engine mapping before using this candidate.");
        }

        // The verdict has two values. Any warning at all, whether missing, mismatch or trade
        // count, means needs_engine_review.
        comparison.Verdict = comparison.Warnings.Count == 0
            ? "matched_within_tolerance"
            : "needs_engine_review";
        return comparison;
    }

    private static ResearchMetricComparisonEntry BuildMetricComparisonEntry(
        ComparisonMetricKey metric,
        ResearchReport pythonReport,
        ResearchReport csharpReport)
    {
        // Both sides are read through the same alias list, so each value may come from a different
        // alias.
        var pythonValue = TryGetReportMetric(pythonReport, metric.Keys);
        var csharpValue = TryGetReportMetric(csharpReport, metric.Keys);
        double? difference = null;
        double? percentDifference = null;
        var status = "match";

        if (!pythonValue.HasValue || !csharpValue.HasValue)
        {
            status = "missing";
        }
        else
        {
            difference = pythonValue.Value - csharpValue.Value;
            // The percentage is taken against the magnitude of the C# value, and it is null when
            // C# is effectively zero. For example, Python 11 against C# 10 gives difference 1 and
            // 10 percent, and 9 against -10 gives 19 and 190 percent.
            percentDifference = Math.Abs(csharpValue.Value) > 0.000000001
                ? difference.Value / Math.Abs(csharpValue.Value) * 100.0
                : null;

            // The test is strictly greater than, so a difference exactly equal to the tolerance
            // still matches.
            if (Math.Abs(difference.Value) > metric.Tolerance)
                status = "mismatch";
        }

        return new ResearchMetricComparisonEntry
        {
            Metric = metric.DisplayName,
            PythonValue = pythonValue,
            CSharpValue = csharpValue,
            Difference = difference,
            PercentDifference = percentDifference,
            Status = status
        };
    }

    private static double? TryGetReportMetric(ResearchReport? report, IReadOnlyList<string> keys)
    {
        // Stats are searched first, alias by alias. The first alias whose value reads as a finite
        // number wins, and a non-numeric entry is skipped so later aliases still get a chance.
        if (report?.Stats != null)
        {
            foreach (var key in keys)
            {
                if (report.Stats.TryGetValue(key, out var value) && TryReadDouble(value, out var number))
                    return number;
            }
        }

        // Otherwise the first candidate is used. Only a few aliases map to candidate properties,
        // and aliases such as sharpe find nothing there, so the result is null.
        var candidate = report?.Candidates?.FirstOrDefault();
        if (candidate == null)
            return null;

        foreach (var key in keys)
        {
            // The first alias in the list that has a mapping decides the result. Candidate values
            // are returned as stored, with no scaling to percent.
            if (string.Equals(key, "winRate", StringComparison.OrdinalIgnoreCase))
                return candidate.WinRate;
            if (string.Equals(key, "profitFactor", StringComparison.OrdinalIgnoreCase))
                return candidate.ProfitFactor;
            if (string.Equals(key, "maxDrawdown", StringComparison.OrdinalIgnoreCase))
                return candidate.MaxDrawdown;
            if (string.Equals(key, "sampleSize", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "trades", StringComparison.OrdinalIgnoreCase))
                return candidate.SampleSize;
            if (string.Equals(key, "averageReturn", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, "returnPct", StringComparison.OrdinalIgnoreCase))
                return candidate.AverageReturn;
            if (string.Equals(key, "edgeScore", StringComparison.OrdinalIgnoreCase))
                return candidate.EdgeScore;
            // Yields null when the candidate has no cost metrics.
            if (string.Equals(key, "netReturn", StringComparison.OrdinalIgnoreCase))
                return candidate.CostMetrics?.RealCostNetReturn;
        }

        return null;
    }

    private static bool TryReadDouble(object? value, out double result)
    {
        result = 0.0;
        if (value == null)
            return false;

        switch (value)
        {
            // NaN and infinities from double or float are rejected, so they count as missing
            // instead of producing a comparison.
            case double number:
                result = number;
                return !double.IsNaN(result) && !double.IsInfinity(result);
            case float number:
                result = number;
                return !double.IsNaN(result) && !double.IsInfinity(result);
            case decimal number:
                result = (double)number;
                return true;
            case int number:
                result = number;
                return true;
            case long number:
                result = number;
                return true;
            default:
                // Any other type is read from its text with invariant rules. A string "1.5"
                // parses, while a bool or non-numeric text fails.
                return double.TryParse(
                    value.ToString(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out result);
        }
    }

    private static string BuildComparisonTitle(ResearchReport pythonReport, ResearchReport csharpReport)
    {
        var symbol = FirstNonEmpty(pythonReport.RunManifest?.Symbol, csharpReport.RunManifest?.Symbol);
        var timeframe = FirstNonEmpty(pythonReport.RunManifest?.TimeFrame, csharpReport.RunManifest?.TimeFrame);
        // Blank parts are dropped before joining. For example, EURUSD and H1 give "- EURUSD H1",
        // and two blanks give the plain title.
        var suffix = string.Join(" ", new[] { symbol, timeframe }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.IsNullOrWhiteSpace(suffix)
            ? "Python vs C# validation comparison"
            : $"Python vs C# validation comparison - {suffix}";
    }

    private static string BuildComparisonSummary(ResearchValidationComparison comparison)
    {
        // The summary text depends only on the warning count.
        if (comparison.Warnings.Count == 0)
            return "Python prescan and C# validation metrics match within configured tolerances.";

        return $"Python prescan and C# validation metrics need review. {comparison.Warnings.Count} metric differences or missing values were found.";
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns the first value that is not null or whitespace, or an empty string when none is.
        return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private static bool IsCSharpValidatorReport(ResearchReport report)
    {
        // The report must come from the Rion source. It must then either carry a "C# Validator"
        // source stat or have a title starting with that text, both compared case-insensitively.
        if (report == null || report.Source != ResearchReportSource.Rion)
            return false;

        var source = TryReadReportStatString(report, "source");
        var title = report.Title ?? string.Empty;
        return string.Equals(source, "C# Validator", StringComparison.OrdinalIgnoreCase) ||
               title.StartsWith("C# Validator", StringComparison.OrdinalIgnoreCase);
    }

    private static string TryReadReportStatString(ResearchReport report, string key)
    {
        // Missing reports, keys or values all read as an empty string, so callers can compare
        // without null checks.
        if (report?.Stats == null || string.IsNullOrWhiteSpace(key))
            return string.Empty;

        return report.Stats.TryGetValue(key, out var value) && value != null
            ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
            : string.Empty;
    }

    private static string FormatNullableMetric(double? value)
    {
        // Up to four decimals with trailing zeros dropped and a point separator. For example,
        // 0.12345 gives "0.1235" and 2 gives "2". A null value prints as "missing".
        return value.HasValue
            ? value.Value.ToString("0.####", CultureInfo.InvariantCulture)
            : "missing";
    }

    private static JObject BuildSessionMetadata(IDictionary<string, object> args)
    {
        var metadata = new JObject();
        // Each fixed key is copied only when its argument is present and not blank.
        foreach (var key in new[] { "symbol", "timeframe", "strategy", "market", "riskModel", "feeModel", "owner" })
        {
            if (TryGetString(args, key, out var value))
                metadata[key] = value;
        }

        // A metadata argument is merged in afterwards and overrides any fixed key with the same
        // name. A JObject is used directly, and anything else is parsed from its text.
        if (args.TryGetValue("metadata", out var rawMetadata) && rawMetadata != null)
        {
            try
            {
                var parsed = rawMetadata as JObject ?? JObject.Parse(rawMetadata.ToString() ?? "{}");
                foreach (var property in parsed.Properties())
                    metadata[property.Name] = property.Value;
            }
            catch
            {
                // Text that does not parse as a JSON object, such as "[1]" or plain words, is kept
                // under metadataText. The fixed keys already copied remain.
                metadata["metadataText"] = rawMetadata.ToString();
            }
        }

        return metadata;
    }

    private static string BuildPeriod(DateTime start, DateTime end)
    {
        // Both dates must be set. They are formatted with the current culture's short date and
        // time pattern, and otherwise the period is empty.
        return start != default && end != default
            ? $"{start:g} - {end:g}"
            : string.Empty;
    }

    private static string BuildDatasetPeriod(ResearchDataset? dataset)
    {
        // A null dataset gives an empty period.
        return dataset == null
            ? string.Empty
            : BuildPeriod(dataset.StartDate, dataset.EndDate);
    }

    /// <summary>
    /// Best-effort cleanup: a blank or already missing path does nothing, and errors are swallowed.
    /// </summary>
    private static void TryDeleteInputFile(string? path)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // Leave stale input files in place if cleanup fails. The job already has its result.
        }
    }

    private IReadOnlyList<ResearchDataset> LoadMarketScanDatasets(IDictionary<string, object> args)
    {
        // A parseable datasetId limits the scan to that one dataset. If it does not load, the list
        // is empty and MarketScan fails. A datasetId that does not parse falls back to all
        // datasets.
        if (TryGetGuid(args, "datasetId", out var datasetId))
        {
            var dataset = _storage.LoadDataset(datasetId);
            return dataset == null ? Array.Empty<ResearchDataset>() : new[] { dataset };
        }

        // Every summary is loaded as a full dataset, rows included. Entries that fail to load are
        // dropped.
        return _storage
            .GetDatasetSummaries()
            .Select(summary => _storage.LoadDataset(summary.Id))
            .Where(dataset => dataset != null)
            .ToList()!;
    }

    /// <summary>
    /// Percent fields are divided by 100 into fractions, and the confidence score is stored both as
    /// a WinRate fraction and raw as EdgeScore. For example, confidence 82 and change 3.5 give
    /// WinRate 0.82, AverageReturn 0.035 and "Market setup candidate", because 82 is at least 70.
    /// </summary>
    private static PatternCandidate ToPatternCandidate(ResearchMarketScanResult result)
    {
        return new PatternCandidate
        {
            PatternName = $"{result.Direction} {result.Symbol} {result.Timeframe}",
            SampleSize = result.SampleSize,
            WinRate = result.ConfidenceScore / 100.0,
            AverageReturn = result.PriceChangePercent / 100.0,
            ProfitFactor = Math.Max(0, result.VolumeRatio),
            MaxDrawdown = Math.Max(0, result.DistanceToSupportPercent / 100.0),
            EdgeScore = result.ConfidenceScore,
            Conditions =
            {
                ["datasetId"] = result.DatasetId,
                ["datasetName"] = result.DatasetName,
                ["latestTime"] = result.LatestTime,
                ["lastPrice"] = result.LastPrice,
                ["support"] = result.Support,
                ["resistance"] = result.Resistance,
                ["distanceToSupportPercent"] = result.DistanceToSupportPercent,
                ["distanceToResistancePercent"] = result.DistanceToResistancePercent,
                ["rangePercent"] = result.RangePercent,
                ["volumeRatio"] = result.VolumeRatio,
                ["confidenceScore"] = result.ConfidenceScore,
                ["reasons"] = result.Reasons
            },
            CostMetrics = new ResearchCostMetrics
            {
                EdgeQuality = result.ConfidenceScore >= 70 ? "Market setup candidate" : "Watchlist only",
                TradeCount = result.SampleSize,
                TradesPerDay = 0,
                ZeroCostNetReturn = result.PriceChangePercent / 100.0,
                RealCostNetReturn = result.PriceChangePercent / 100.0,
                BuyAndHoldReturn = result.PriceChangePercent / 100.0
            }
        };
    }

    private static string BuildMarketScanTitle(ResearchMarketScanRequest request)
    {
        // An empty symbol list means the scan was not limited by symbol, and the title says "All
        // markets".
        var symbolText = request.Symbols.Count == 0 ? "All markets" : string.Join(", ", request.Symbols);
        return $"Market scanner - {symbolText}";
    }

    private static string BuildMarketScanSummary(IReadOnlyList<ResearchMarketScanResult> results, int datasetCount)
    {
        // The dataset count is still reported when nothing ranked, so an empty result can be told
        // apart from an empty store.
        if (results.Count == 0)
            return $"Market scan checked {datasetCount} saved datasets but did not find a ranked setup.";

        var strongest = results[0];
        // Formatting follows the current culture: confidence with at most one decimal, volume
        // ratio with two, and support and resistance with up to eight.
        return $"Market scan checked {datasetCount} saved datasets. Top setup: {strongest.Symbol} {strongest.Timeframe} {strongest.Direction} with confidence {strongest.ConfidenceScore:0.#}, volume ratio {strongest.VolumeRatio:0.00}, support {strongest.Support:0.########}, resistance {strongest.Resistance:0.########}.";
    }
}
