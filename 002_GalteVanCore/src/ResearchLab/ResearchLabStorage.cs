/*
 * Stores research datasets, jobs and reports as files under one root folder. The Datasets, Jobs,
 * Reports, Exports and Logs subfolders are created on construction and again at the start of the
 * public save, load, list, export and delete methods. On Windows, a dataset is written as an
 * AES-GCM encrypted binary file whose random per-file key is wrapped with DPAPI for the current
 * user, with a protected summary sidecar beside it; elsewhere it is written as plain JSON. Listing
 * reads the sidecar first, or otherwise streams the JSON only up to the Rows property. Jobs and
 * reports are plain JSON, and each report also gets a Markdown file. Writes share one static lock,
 * and the text and encrypted read and write helpers retry IOExceptions.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GalteVan.Core.DataCalc.Performance;
using GalteVan.Core.Security;
using Newtonsoft.Json;

namespace GalteVan.Core.ResearchLab;

/// <summary>
/// Paths are fixed per instance, but the write lock is static, so writes from every instance in the
/// process wait on each other.
/// </summary>
public class ResearchLabStorage
{
    /// <summary>
    /// GetDatasetFiles, the storage enumeration and IsEncryptedDatasetPath all use this extension
    /// to tell encrypted datasets from plain ones.
    /// </summary>
    public const string EncryptedDatasetExtension = ".hxrds";

    /// <summary>
    /// Failed attempts sleep before the next try, including after the last failure, so 30 attempts
    /// at 50 ms add about 1.5 seconds of sleeping before the last IOException is rethrown.
    /// </summary>
    private const int FileIoRetryCount = 30;
    private const int FileIoRetryDelayMilliseconds = 50;
    private const string PlainDatasetExtension = ".json";
    /// <summary>
    /// The suffix is appended to the full dataset file name, so "x.hxrds" gets the sidecar
    /// "x.hxrds.summary". That name ends in neither dataset extension, so the dataset listings do
    /// not pick it up.
    /// </summary>
    private const string DatasetSummarySidecarSuffix = ".summary";
    /// <summary>
    /// These are the AES-GCM sizes: a 256-bit key, a 96-bit nonce and a 128-bit tag.
    /// DecryptDatasetFile accepts only these exact nonce and tag lengths.
    /// </summary>
    private const int AesKeySizeBytes = 32;
    private const int AesNonceSizeBytes = 12;
    private const int AesTagSizeBytes = 16;
    /// <summary>
    /// The lock is held for the whole retry loop of a write, so one retrying write can block other
    /// writers for about 1.5 seconds.
    /// </summary>
    private static readonly object FileWriteLock = new();
    /// <summary>
    /// These bytes start every encrypted dataset file, and DecryptDatasetFile rejects any file that
    /// begins with other bytes.
    /// </summary>
    private static readonly byte[] EncryptedDatasetMagic = Encoding.ASCII.GetBytes("HXRD1\n");
    /// <summary>
    /// The value is used both as DPAPI optional entropy and as AES-GCM associated data. Data sealed
    /// with any other value fails to unwrap or to authenticate.
    /// </summary>
    private static readonly byte[] DatasetEncryptionEntropy = Encoding.UTF8.GetBytes("GalteVan.ResearchLab.Dataset.v1");

    /// <summary>
    /// Writes compact JSON with no indentation. The summary readers also build the serializer they
    /// use for OpeningRange from these settings.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        Formatting = Formatting.None
    };

    /// <summary>
    /// Defaults to Documents\GalteVan\ResearchLab for the current user.
    /// </summary>
    public ResearchLabStorage()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan", "ResearchLab"))
    {
    }

    /// <summary>
    /// Only builds path strings and then creates the folders, so construction throws if the root
    /// folder cannot be created.
    /// </summary>
    public ResearchLabStorage(string rootPath)
    {
        RootPath = rootPath;
        DatasetsPath = Path.Combine(RootPath, "Datasets");
        JobsPath = Path.Combine(RootPath, "Jobs");
        ReportsPath = Path.Combine(RootPath, "Reports");
        ExportsPath = Path.Combine(RootPath, "Exports");
        LogsPath = Path.Combine(RootPath, "Logs");
        EnsureCreated();
    }

    public string RootPath { get; }
    public string DatasetsPath { get; }
    public string JobsPath { get; }
    public string ReportsPath { get; }
    public string ExportsPath { get; }
    public string LogsPath { get; }

    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists. Calling this often is cheap,
    /// and it re-creates folders that were deleted while the program runs.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(RootPath);
        Directory.CreateDirectory(DatasetsPath);
        Directory.CreateDirectory(JobsPath);
        Directory.CreateDirectory(ReportsPath);
        Directory.CreateDirectory(ExportsPath);
        Directory.CreateDirectory(LogsPath);
    }

    /// <summary>
    /// Mutates the dataset passed in and returns the path of the file written.
    /// </summary>
    public string SaveDataset(ResearchDataset dataset)
    {
        ArgumentNullException.ThrowIfNull(dataset);

        EnsureCreated();
        // The Id must be set before the path is built. File names start with the Id, and every
        // lookup by id matches that prefix.
        if (dataset.Id == Guid.Empty)
        {
            dataset.Id = Guid.NewGuid();
        }

        // CreatedAt is filled before serialization so that the value is stored in the file.
        if (dataset.CreatedAt == default)
        {
            dataset.CreatedAt = DateTime.UtcNow;
        }

        if (!OperatingSystem.IsWindows())
        {
            // DPAPI is Windows only: elsewhere (where only the tests run) the dataset is stored in
            // its plain .json form, which LoadDataset and the listing read as well.
            var plainPath = Path.Combine(DatasetsPath, $"{dataset.Id}_{SanitizeFileName(dataset.Name)}{PlainDatasetExtension}");
            // No sidecar is written here; summaries of .json datasets come from streaming the file
            // itself.
            WriteAllTextWithRetry(plainPath, JsonConvert.SerializeObject(dataset, JsonSettings));
            return plainPath;
        }

        // The name passes through SanitizeFileName, so the file is "{id}_{sanitized name}.hxrds".
        var path = GetDatasetPath(dataset.Id, dataset.Name);
        WriteEncryptedDatasetWithRetry(path, JsonConvert.SerializeObject(dataset, JsonSettings));
        // The sidecar is written after the dataset file and its errors are swallowed. When it is
        // missing, listing falls back to decrypting the whole dataset.
        WriteDatasetSummarySidecar(path, dataset);
        return path;
    }

    public ResearchDataset LoadDataset(Guid datasetId)
    {
        EnsureCreated();
        // If several files share the id, the order returned by GetDatasetFiles lets encrypted
        // files win over plain ones. No match returns null.
        var path = GetDatasetFiles(datasetId).FirstOrDefault();
        // Decryption errors other than IOException, and JSON errors, reach the caller.
        return path == null ? null : JsonConvert.DeserializeObject<ResearchDataset>(ReadDatasetTextWithRetry(path));
    }

    public IReadOnlyList<ResearchDatasetSummary> GetDatasetSummaries()
    {
        EnsureCreated();
        var summaries = new List<ResearchDatasetSummary>();

        // Each file is summarized on its own, and any exception skips only that file, so one
        // unreadable or undecryptable dataset does not hide the others.
        foreach (var path in EnumerateDatasetStorageFiles())
        {
            try
            {
                var summary = ReadDatasetSummary(path);
                if (summary != null)
                {
                    summaries.Add(summary);
                }
            }
            catch
            {
            }
        }

        // Sorted newest first by CreatedAt, which falls back to the file's creation time when the
        // data holds none.
        return summaries
            .OrderByDescending(summary => summary.CreatedAt)
            .ToList();
    }

    private static ResearchDatasetSummary? ReadDatasetSummary(string path)
    {
        // For encrypted files the small sidecar is tried first. Decrypting the full dataset
        // happens only when the sidecar is missing or unreadable.
        if (IsEncryptedDatasetPath(path))
        {
            var sidecarSummary = ReadDatasetSummarySidecar(path);
            return sidecarSummary ?? ReadDatasetSummaryFromJsonText(ReadDatasetTextWithRetry(path), path);
        }

        return ReadPlainDatasetSummary(path);
    }

    /// <summary>
    /// Walks the plain JSON with a token reader instead of deserializing it, so the possibly large
    /// Rows array is never loaded. The summary starts with RowCount -1 (unknown) and the file
    /// creation time, and matching properties overwrite these values.
    /// </summary>
    private static ResearchDatasetSummary? ReadPlainDatasetSummary(string path)
    {
        using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var textReader = new StreamReader(stream, Encoding.UTF8, true);
        using var jsonReader = new JsonTextReader(textReader)
        {
            DateParseHandling = DateParseHandling.DateTime
        };

        var serializer = JsonSerializer.Create(JsonSettings);
        var summary = new ResearchDatasetSummary
        {
            FilePath = path,
            RowCount = -1,
            CreatedAt = File.GetCreationTimeUtc(path)
        };

        // Reads until the Rows property or the end of input. RowCount stays -1 here because rows
        // are never counted.
        while (jsonReader.Read())
        {
            if (jsonReader.TokenType != JsonToken.PropertyName)
            {
                continue;
            }

            var propertyName = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture);
            // Moves the reader onto the property's value. A name with no token after it is not
            // handled.
            if (string.IsNullOrWhiteSpace(propertyName) || !jsonReader.Read())
            {
                continue;
            }

            switch (propertyName)
            {
                case "Id":
                    summary.Id = ReadGuid(jsonReader.Value);
                    break;
                case "Name":
                    summary.Name = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case "Symbol":
                    summary.Symbol = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case "ConnectionName":
                    summary.ConnectionName = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case "ConnectionId":
                    summary.ConnectionId = ReadInt(jsonReader.Value);
                    break;
                case "Timeframe":
                    summary.Timeframe = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case "StartDate":
                    summary.StartDate = ReadDateTime(jsonReader.Value);
                    break;
                case "EndDate":
                    summary.EndDate = ReadDateTime(jsonReader.Value);
                    break;
                case "CreatedAt":
                    summary.CreatedAt = ReadDateTime(jsonReader.Value);
                    break;
                // Deserializing moves the reader past the whole OpeningRange object, so the loop
                // resumes at the next property.
                case "OpeningRange":
                    summary.OpeningRange = ResearchOpeningRangeSettings.Normalize(
                        serializer.Deserialize<ResearchOpeningRangeSettings>(jsonReader));
                    break;
                // Returns as soon as Rows is reached, so properties that come after Rows in the
                // file are never read.
                case "Rows":
                    ApplyDatasetSummaryFallbacks(summary, path);
                    return summary;
                default:
                    // Unknown objects and arrays are skipped whole, so their inner property names
                    // cannot be taken for header fields such as Id or Name.
                    if (jsonReader.TokenType is JsonToken.StartObject or JsonToken.StartArray)
                    {
                        jsonReader.Skip();
                    }

                    break;
            }
        }

        // Reached only when the JSON has no Rows property.
        ApplyDatasetSummaryFallbacks(summary, path);
        return summary;
    }

    /// <summary>
    /// Runs the same token walk as ReadPlainDatasetSummary, but over text that is already
    /// decrypted. Null or empty text gives a summary built only from the file-name fallbacks.
    /// </summary>
    private static ResearchDatasetSummary? ReadDatasetSummaryFromJsonText(string? json, string path)
    {
        using var stringReader = new StringReader(json ?? string.Empty);
        using var jsonReader = new JsonTextReader(stringReader)
        {
            DateParseHandling = DateParseHandling.DateTime
        };

        var serializer = JsonSerializer.Create(JsonSettings);
        var summary = new ResearchDatasetSummary
        {
            FilePath = path,
            RowCount = -1,
            CreatedAt = File.GetCreationTimeUtc(path)
        };

        while (jsonReader.Read())
        {
            if (jsonReader.TokenType != JsonToken.PropertyName)
            {
                continue;
            }

            var propertyName = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(propertyName) || !jsonReader.Read())
            {
                continue;
            }

            switch (propertyName)
            {
                case "Id":
                    summary.Id = ReadGuid(jsonReader.Value);
                    break;
                case "Name":
                    summary.Name = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case "Symbol":
                    summary.Symbol = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case "ConnectionName":
                    summary.ConnectionName = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case "ConnectionId":
                    summary.ConnectionId = ReadInt(jsonReader.Value);
                    break;
                case "Timeframe":
                    summary.Timeframe = Convert.ToString(jsonReader.Value, CultureInfo.InvariantCulture) ?? string.Empty;
                    break;
                case "StartDate":
                    summary.StartDate = ReadDateTime(jsonReader.Value);
                    break;
                case "EndDate":
                    summary.EndDate = ReadDateTime(jsonReader.Value);
                    break;
                case "CreatedAt":
                    summary.CreatedAt = ReadDateTime(jsonReader.Value);
                    break;
                case "OpeningRange":
                    summary.OpeningRange = ResearchOpeningRangeSettings.Normalize(
                        serializer.Deserialize<ResearchOpeningRangeSettings>(jsonReader));
                    break;
                case "Rows":
                    ApplyDatasetSummaryFallbacks(summary, path);
                    return summary;
                default:
                    if (jsonReader.TokenType is JsonToken.StartObject or JsonToken.StartArray)
                    {
                        jsonReader.Skip();
                    }

                    break;
            }
        }

        ApplyDatasetSummaryFallbacks(summary, path);
        return summary;
    }

    /// <summary>
    /// A string or a Guid value is accepted. Null or unparseable values give Guid.Empty, which
    /// ApplyDatasetSummaryFallbacks then replaces from the file name.
    /// </summary>
    private static Guid ReadGuid(object? value)
    {
        return value is Guid guid
            ? guid
            : Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out guid)
                ? guid
                : Guid.Empty;
    }

    /// <summary>
    /// With DateParseHandling.DateTime, ISO date strings already arrive as DateTime. Other values
    /// are parsed invariantly with RoundtripKind, so a trailing Z stays UTC. A failed parse gives
    /// default.
    /// </summary>
    private static DateTime ReadDateTime(object? value)
    {
        return value is DateTime dateTime
            ? dateTime
            : DateTime.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out dateTime)
                ? dateTime
                : default;
    }

    /// <summary>
    /// The reader delivers JSON integers as long, so they miss the int pattern and go through the
    /// string parse: 42L becomes "42", then 42. Values that are out of int range or not numeric
    /// give 0.
    /// </summary>
    private static int ReadInt(object? value)
    {
        return value is int intValue
            ? intValue
            : int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)
                ? intValue
                : 0;
    }

    /// <summary>
    /// Fills gaps from the file name, using the "{id}_{name}.ext" shape that the save methods
    /// write.
    /// </summary>
    private static void ApplyDatasetSummaryFallbacks(ResearchDatasetSummary? summary, string path)
    {
        if (summary == null)
        {
            return;
        }

        if (summary.Id == Guid.Empty)
        {
            var fileName = Path.GetFileNameWithoutExtension(path);
            var separatorIndex = fileName.IndexOf('_');
            // The text before the first '_' is parsed as the id. A stem with no '_' after its
            // first character is parsed whole, and a failed parse leaves Guid.Empty.
            var idText = separatorIndex > 0 ? fileName[..separatorIndex] : fileName;
            summary.Id = Guid.TryParse(idText, out var parsedId) ? parsedId : Guid.Empty;
        }

        if (string.IsNullOrWhiteSpace(summary.Name))
        {
            var fileName = Path.GetFileNameWithoutExtension(path);
            var separatorIndex = fileName.IndexOf('_');
            // The name is everything after the first '_', so underscores inside the name survive:
            // "id_My_Set" gives "My_Set". With no '_', or a trailing one, the whole stem is used.
            summary.Name = separatorIndex >= 0 && separatorIndex + 1 < fileName.Length
                ? fileName[(separatorIndex + 1)..]
                : fileName;
        }

        // CreatedAt can still be default here when the JSON held an unparseable CreatedAt that
        // overwrote the initial file time.
        if (summary.CreatedAt == default)
        {
            summary.CreatedAt = File.GetCreationTimeUtc(path);
        }

        // Normalization runs for every summary, sidecar ones included, so callers get the same
        // OpeningRange form whatever the source.
        summary.OpeningRange = ResearchOpeningRangeSettings.Normalize(summary.OpeningRange);
    }

    /// <summary>
    /// A blank path exports to the Exports folder as "{id}_{name}.json", a name that DeleteDataset
    /// matches by id. A path from the caller is used as given.
    /// </summary>
    public string ExportDatasetJson(ResearchDataset dataset, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        EnsureCreated();
        path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(ExportsPath, BuildExportName(dataset) + PlainDatasetExtension)
            : path!;
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ExportsPath);
        WriteAllTextWithRetry(path, JsonConvert.SerializeObject(dataset, JsonSettings));
        return path;
    }

    public string ExportDatasetCsv(ResearchDataset dataset, string? path = null)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        EnsureCreated();
        path = string.IsNullOrWhiteSpace(path)
            ? Path.Combine(ExportsPath, BuildExportName(dataset) + ".csv")
            : path!;
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ExportsPath);

        // The feature columns are the union of the feature keys of all rows, distinct ignoring
        // case and sorted, so every row has the same columns. When keys differ only in case, the
        // first spelling seen becomes the header.
        var featureKeys = dataset.Rows
            .SelectMany(row => row.Features?.Keys ?? Enumerable.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var sb = new StringBuilder();
        var baseHeaders = new List<string>
        {
            "timestamp", "open", "high", "low", "close", "volume", "symbol", "timeframe",
            "future_return_5_bars", "future_return_10_bars", "future_return_20_bars", "future_move_was_green",
            "future_mfe_10_bars", "future_mae_10_bars", "triple_barrier_label_10_bars",
            "triple_barrier_bars_to_event_10_bars", "long_target_before_stop_10_bars", "short_target_before_stop_10_bars"
        };
        baseHeaders.AddRange(featureKeys);
        // Every header and field goes through EscapeCsv, so a value containing a comma still stays
        // in one column.
        sb.AppendLine(string.Join(",", baseHeaders.Select(EscapeCsv)));

        foreach (var row in dataset.Rows)
        {
            // The field order must match baseHeaders exactly. Null numbers and flags become empty
            // fields, and flags that are set print as True or False.
            var fields = new List<string>
            {
                row.Time.ToString("O", CultureInfo.InvariantCulture),
                FormatDouble(row.Open),
                FormatDouble(row.High),
                FormatDouble(row.Low),
                FormatDouble(row.Close),
                FormatDouble(row.Volume),
                row.Symbol ?? string.Empty,
                row.Timeframe ?? string.Empty,
                FormatDouble(row.FutureReturn5Bars),
                FormatDouble(row.FutureReturn10Bars),
                FormatDouble(row.FutureReturn20Bars),
                row.FutureMoveWasGreen?.ToString() ?? string.Empty,
                FormatDouble(row.FutureMfe10Bars),
                FormatDouble(row.FutureMae10Bars),
                row.TripleBarrierLabel10Bars?.ToString() ?? string.Empty,
                row.TripleBarrierBarsToEvent10Bars?.ToString() ?? string.Empty,
                row.LongTargetBeforeStop10Bars?.ToString() ?? string.Empty,
                row.ShortTargetBeforeStop10Bars?.ToString() ?? string.Empty
            };

            foreach (var key in featureKeys)
            {
                // A row without this feature, or with no Features dictionary, leaves the column
                // empty rather than writing 0.
                string value = row.Features != null && row.Features.TryGetValue(key, out var v) ? FormatDouble(v) : string.Empty;
                fields.Add(value);
            }

            sb.AppendLine(string.Join(",", fields.Select(EscapeCsv)));
        }

        // The whole CSV is built in memory and written in one call.
        WriteAllTextWithRetry(path, sb.ToString());
        return path;
    }

    /// <summary>
    /// Removes every stored file for the id, encrypted or plain, with its sidecar, plus the JSON
    /// and CSV exports named with that id. Returns true if any file was removed.
    /// </summary>
    public bool DeleteDataset(Guid datasetId)
    {
        EnsureCreated();
        var deleted = false;
        foreach (var path in GetDatasetFiles(datasetId))
        {
            DeleteIfExists(path, ref deleted);
            // For a .json dataset this path ends in ".json.summary", which is normally absent, and
            // DeleteIfExists skips it.
            DeleteIfExists(GetDatasetSummarySidecarPath(path), ref deleted);
        }

        foreach (var path in GetDatasetExportFiles(datasetId))
        {
            DeleteIfExists(path, ref deleted);
        }

        return deleted;
    }

    /// <summary>
    /// The count covers dataset files only. Sidecars are removed by suffix, and exports are removed
    /// by extension, so every .json and .csv in Exports is deleted.
    /// </summary>
    public int DeleteAllDatasets()
    {
        EnsureCreated();
        var deleted = 0;
        // ToList takes a snapshot of the listing before any delete, so the folder does not change
        // during enumeration.
        foreach (var path in EnumerateDatasetStorageFiles().ToList())
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                deleted++;
            }
        }

        foreach (var path in Directory.EnumerateFiles(DatasetsPath, "*" + DatasetSummarySidecarSuffix).ToList())
        {
            File.Delete(path);
        }

        foreach (var path in Directory.EnumerateFiles(ExportsPath, "*.json").ToList())
        {
            File.Delete(path);
        }

        foreach (var path in Directory.EnumerateFiles(ExportsPath, "*.csv").ToList())
        {
            File.Delete(path);
        }

        return deleted;
    }

    /// <summary>
    /// Write failures are swallowed here (throwOnFailure is false), so the returned path may not
    /// exist. CreatedAt is left as given.
    /// </summary>
    public string SaveJob(ResearchJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        EnsureCreated();
        if (job.Id == Guid.Empty)
        {
            job.Id = Guid.NewGuid();
        }

        // The name is part of the path, so saving a renamed job creates a new file beside the old
        // one. DeleteJob matches by id prefix and removes both.
        var path = Path.Combine(JobsPath, $"{job.Id}_{SanitizeFileName(job.Name)}.json");
        WriteAllTextWithRetry(path, JsonConvert.SerializeObject(job, JsonSettings), throwOnFailure: false);
        return path;
    }

    public IReadOnlyList<ResearchJob> GetJobs()
    {
        EnsureCreated();
        // ReadJson turns unreadable or invalid files into null, and those are dropped before
        // sorting newest first.
        return Directory.EnumerateFiles(JobsPath, "*.json")
            .Select(ReadJson<ResearchJob>)
            .Where(job => job != null)
            .OrderByDescending(job => job!.CreatedAt)
            .Cast<ResearchJob>()
            .ToList();
    }

    public int DeleteAllJobs()
    {
        EnsureCreated();
        var deleted = 0;
        foreach (var path in Directory.EnumerateFiles(JobsPath, "*.json").ToList())
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                deleted++;
            }
        }

        return deleted;
    }

    public bool DeleteJob(Guid jobId)
    {
        EnsureCreated();
        // An empty id returns false before any lookup. Only files named "{id}_*.json" match, never
        // a bare "{id}.json".
        if (jobId == Guid.Empty)
        {
            return false;
        }

        var prefix = jobId + "_";
        var deleted = false;
        foreach (var path in Directory.EnumerateFiles(JobsPath, prefix + "*.json").ToList())
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                deleted = true;
            }
        }

        return deleted;
    }

    /// <summary>
    /// Fills Id, CreatedAt and the run manifest on the report passed in. It then writes the JSON
    /// and a Markdown file with the same stem, in that order, and returns the JSON path.
    /// </summary>
    public string SaveReport(ResearchReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        EnsureCreated();
        if (report.Id == Guid.Empty)
        {
            report.Id = Guid.NewGuid();
        }

        if (report.CreatedAt == default)
        {
            report.CreatedAt = DateTime.UtcNow;
        }

        // The manifest must be filled before serialization so that it is stored inside the report
        // JSON.
        PopulateReportManifest(report);

        var path = Path.Combine(ReportsPath, $"{report.Id}_{SanitizeFileName(report.Title)}.json");
        WriteAllTextWithRetry(path, JsonConvert.SerializeObject(report, JsonSettings));
        // Only the last extension changes, so "{id}_v1.2 run.json" becomes "{id}_v1.2 run.md".
        var markdownPath = Path.ChangeExtension(path, ".md");
        WriteAllTextWithRetry(markdownPath, BuildReportMarkdown(report));
        return path;
    }

    /// <summary>
    /// Every save overwrites the manifest fields, CreatedAtUtc included, so saving a report again
    /// refreshes that time. The dataset fields are read from Stats only when Stats is present.
    /// </summary>
    private static void PopulateReportManifest(ResearchReport report)
    {
        report.RunManifest ??= new ResearchRunManifest();
        report.RunManifest.ReportId = report.Id;
        report.RunManifest.JobId = report.JobId;
        report.RunManifest.Title = report.Title ?? string.Empty;
        report.RunManifest.Source = report.Source.ToString();
        report.RunManifest.CandidateCount = report.Candidates?.Count ?? 0;
        report.RunManifest.AuditStatus = report.AuditReport?.Status.ToString() ?? string.Empty;
        report.RunManifest.CreatedAtUtc = DateTime.UtcNow;
        if (report.Stats == null)
        {
            return;
        }

        report.RunManifest.DatasetId = TryReadGuidStat(report.Stats, "datasetId");
        report.RunManifest.DatasetName = TryReadStringStat(report.Stats, "datasetName");
        report.RunManifest.Symbol = TryReadStringStat(report.Stats, "symbol");
        report.RunManifest.TimeFrame = TryReadStringStat(report.Stats, "timeframe");
    }

    /// <summary>
    /// Accepts any value whose invariant string parses as a Guid. A missing, null or unparseable
    /// value gives Guid.Empty.
    /// </summary>
    private static Guid TryReadGuidStat(IDictionary<string, object> stats, string key)
    {
        if (stats == null || !stats.TryGetValue(key, out var value) || value == null)
        {
            return Guid.Empty;
        }

        return Guid.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var guid)
            ? guid
            : Guid.Empty;
    }

    /// <summary>
    /// A missing or null value gives an empty string. Anything else is converted with invariant
    /// formatting.
    /// </summary>
    private static string TryReadStringStat(IDictionary<string, object> stats, string key)
    {
        if (stats == null || !stats.TryGetValue(key, out var value) || value == null)
        {
            return string.Empty;
        }

        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public IReadOnlyList<ResearchReport> GetReports()
    {
        EnsureCreated();
        return Directory.EnumerateFiles(ReportsPath, "*.json")
            .Select(ReadJson<ResearchReport>)
            .Where(report => report != null)
            .OrderByDescending(report => report!.CreatedAt)
            .Cast<ResearchReport>()
            .ToList();
    }

    /// <summary>
    /// Matches both "{id}_*.json" and "{id}.json", and removes the Markdown file paired with each.
    /// </summary>
    public bool DeleteReport(Guid reportId)
    {
        EnsureCreated();
        var deleted = false;
        foreach (var path in GetReportFiles(reportId))
        {
            DeleteIfExists(path, ref deleted);
            DeleteIfExists(Path.ChangeExtension(path, ".md"), ref deleted);
        }

        return deleted;
    }

    /// <summary>
    /// Counts JSON files only. A second pass deletes any .md file left without a JSON partner.
    /// </summary>
    public int DeleteAllReports()
    {
        EnsureCreated();
        var deleted = 0;
        foreach (var path in Directory.EnumerateFiles(ReportsPath, "*.json").ToList())
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                deleted++;
            }

            var markdownPath = Path.ChangeExtension(path, ".md");
            if (File.Exists(markdownPath))
            {
                File.Delete(markdownPath);
            }
        }

        foreach (var path in Directory.EnumerateFiles(ReportsPath, "*.md").ToList())
        {
            File.Delete(path);
        }

        return deleted;
    }

    private IEnumerable<string> GetReportFiles(Guid reportId)
    {
        var prefixed = Directory.EnumerateFiles(ReportsPath, $"{reportId}_*.json");
        var exact = Directory.EnumerateFiles(ReportsPath, $"{reportId}.json");
        return prefixed.Concat(exact).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The order of these four lists decides what LoadDataset picks: prefixed encrypted, then bare
    /// encrypted, then prefixed plain, then bare plain.
    /// </summary>
    private IEnumerable<string> GetDatasetFiles(Guid datasetId)
    {
        var prefixedEncrypted = Directory.EnumerateFiles(DatasetsPath, $"{datasetId}_*{EncryptedDatasetExtension}");
        var exactEncrypted = Directory.EnumerateFiles(DatasetsPath, $"{datasetId}{EncryptedDatasetExtension}");
        var prefixedPlain = Directory.EnumerateFiles(DatasetsPath, $"{datasetId}_*{PlainDatasetExtension}");
        var exactPlain = Directory.EnumerateFiles(DatasetsPath, $"{datasetId}{PlainDatasetExtension}");
        return prefixedEncrypted
            .Concat(exactEncrypted)
            .Concat(prefixedPlain)
            .Concat(exactPlain)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private IEnumerable<string> GetDatasetExportFiles(Guid datasetId)
    {
        var prefixedJson = Directory.EnumerateFiles(ExportsPath, $"{datasetId}_*.json");
        var exactJson = Directory.EnumerateFiles(ExportsPath, $"{datasetId}.json");
        var prefixedCsv = Directory.EnumerateFiles(ExportsPath, $"{datasetId}_*.csv");
        var exactCsv = Directory.EnumerateFiles(ExportsPath, $"{datasetId}.csv");
        return prefixedJson
            .Concat(exactJson)
            .Concat(prefixedCsv)
            .Concat(exactCsv)
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// File.Exists returns false for null, so a null path is skipped. The flag is only ever set to
    /// true, never reset, so callers can combine the results of many calls.
    /// </summary>
    private static void DeleteIfExists(string? path, ref bool deleted)
    {
        if (!File.Exists(path))
        {
            return;
        }

        File.Delete(path);
        deleted = true;
    }

    private string GetDatasetPath(Guid id, string name)
    {
        return Path.Combine(DatasetsPath, $"{id}_{SanitizeFileName(name)}{EncryptedDatasetExtension}");
    }

    /// <summary>
    /// Any failure, including exhausted read retries or invalid JSON, becomes null.
    /// </summary>
    private static T? ReadJson<T>(string path) where T : class
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(ReadAllTextWithRetry(path));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// FileShare.ReadWrite lets the read open a file that another handle has open for writing.
    /// FileNotFoundException is an IOException, so a missing file is retried 30 times before it
    /// throws. Access errors are not retried.
    /// </summary>
    private static string ReadAllTextWithRetry(string path)
    {
        IOException? lastException = null;
        for (var attempt = 0; attempt < FileIoRetryCount; attempt++)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Detecting the byte order mark lets the reader skip the UTF-8 BOM that a
                // StreamWriter using Encoding.UTF8 writes.
                using var reader = new StreamReader(stream, Encoding.UTF8, true);
                return reader.ReadToEnd();
            }
            catch (IOException ex)
            {
                lastException = ex;
                Thread.Sleep(FileIoRetryDelayMilliseconds);
            }
        }

        throw lastException ?? new IOException("Could not read file: " + path);
    }

    private static string ReadDatasetTextWithRetry(string path)
    {
        if (!IsEncryptedDatasetPath(path))
        {
            return ReadAllTextWithRetry(path);
        }

        return ReadEncryptedDatasetTextWithRetry(path);
    }

    /// <summary>
    /// A truncated header raises EndOfStreamException, an IOException, and is retried. An invalid
    /// header or length (InvalidDataException) and key-unwrap or tag failures throw at once.
    /// </summary>
    private static string ReadEncryptedDatasetTextWithRetry(string path)
    {
        IOException? lastException = null;
        for (var attempt = 0; attempt < FileIoRetryCount; attempt++)
        {
            try
            {
                return DecryptDatasetFile(path);
            }
            catch (IOException ex)
            {
                lastException = ex;
                Thread.Sleep(FileIoRetryDelayMilliseconds);
            }
        }

        throw lastException ?? new IOException("Could not read encrypted dataset file: " + path);
    }

    /// <summary>
    /// Encrypts once, outside the lock, so every retry writes the same bytes and the crypto work
    /// does not hold up other writers.
    /// </summary>
    private static void WriteEncryptedDatasetWithRetry(string path, string contents, bool throwOnFailure = true)
    {
        var encryptedPayload = EncryptDatasetJson(contents ?? string.Empty);

        IOException? lastException = null;
        lock (FileWriteLock)
        {
            for (var attempt = 0; attempt < FileIoRetryCount; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
                    // FileMode.Create truncates an existing file, so a shorter payload leaves no
                    // stale bytes at the end.
                    using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    stream.Write(encryptedPayload, 0, encryptedPayload.Length);
                    return;
                }
                catch (IOException ex)
                {
                    lastException = ex;
                    Thread.Sleep(FileIoRetryDelayMilliseconds);
                }
            }
        }

        if (throwOnFailure)
        {
            throw lastException ?? new IOException("Could not write encrypted dataset file: " + path);
        }
    }

    /// <summary>
    /// Uses the same lock and retry loop as the encrypted writer. With throwOnFailure false, the
    /// last IOException is dropped after 30 attempts.
    /// </summary>
    private static void WriteAllTextWithRetry(string path, string contents, bool throwOnFailure = true)
    {
        IOException? lastException = null;
        lock (FileWriteLock)
        {
            for (var attempt = 0; attempt < FileIoRetryCount; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
                    using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    using var writer = new StreamWriter(stream, Encoding.UTF8);
                    writer.Write(contents ?? string.Empty);
                    return;
                }
                catch (IOException ex)
                {
                    lastException = ex;
                    Thread.Sleep(FileIoRetryDelayMilliseconds);
                }
            }
        }

        if (throwOnFailure)
        {
            throw lastException ?? new IOException("Could not write file: " + path);
        }
    }

    /// <summary>
    /// Lists both dataset extensions, and Distinct drops a path that is listed twice regardless of
    /// case.
    /// </summary>
    private IEnumerable<string> EnumerateDatasetStorageFiles()
    {
        return Directory.EnumerateFiles(DatasetsPath, "*" + EncryptedDatasetExtension)
            .Concat(Directory.EnumerateFiles(DatasetsPath, "*" + PlainDatasetExtension))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsEncryptedDatasetPath(string path)
    {
        return string.Equals(Path.GetExtension(path), EncryptedDatasetExtension, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The layout is the magic bytes, then three little-endian Int32 lengths (wrapped key, nonce,
    /// tag), then the wrapped key, nonce, tag and ciphertext. A fresh random key and nonce for each
    /// file make two saves of the same dataset differ byte for byte.
    /// </summary>
    private static byte[] EncryptDatasetJson(string json)
    {
        var plaintext = Encoding.UTF8.GetBytes(json ?? string.Empty);
        // The raw key is not written anywhere. Only its DPAPI-wrapped form is stored, and that
        // form unwraps only for the same user profile.
        var localKey = RandomNumberGenerator.GetBytes(AesKeySizeBytes);
        var nonce = RandomNumberGenerator.GetBytes(AesNonceSizeBytes);
        // GCM ciphertext is exactly as long as the plaintext, and the 16-byte tag is kept apart
        // from it.
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[AesTagSizeBytes];

        try
        {
            using var aesGcm = new AesGcm(localKey, AesTagSizeBytes);
            aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, DatasetEncryptionEntropy);

            var protectedKey = ProtectedData.Protect(localKey, DatasetEncryptionEntropy, DataProtectionScope.CurrentUser);
            using var output = new MemoryStream();
            using var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true);
            writer.Write(EncryptedDatasetMagic);
            writer.Write(protectedKey.Length);
            writer.Write(nonce.Length);
            writer.Write(tag.Length);
            writer.Write(protectedKey);
            writer.Write(nonce);
            writer.Write(tag);
            writer.Write(ciphertext);
            writer.Flush();
            return output.ToArray();
        }
        finally
        {
            // The key and plaintext buffers are zeroed whether encryption succeeds or throws.
            CryptographicOperations.ZeroMemory(localKey);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Reads the fields in exactly the order EncryptDatasetJson writes them, and checks each length
    /// before it sizes a buffer.
    /// </summary>
    private static string DecryptDatasetFile(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new BinaryReader(input, Encoding.UTF8, leaveOpen: false);

        var magic = reader.ReadBytes(EncryptedDatasetMagic.Length);
        if (!magic.SequenceEqual(EncryptedDatasetMagic))
        {
            throw new InvalidDataException("Research dataset file has an invalid encrypted dataset header.");
        }

        var protectedKeyLength = reader.ReadInt32();
        var nonceLength = reader.ReadInt32();
        var tagLength = reader.ReadInt32();
        // The wrapped-key length must lie in 1 to 4096, and the nonce and tag must be exactly 12
        // and 16 bytes, so a corrupt header cannot request a huge read.
        ValidateEncryptedDatasetLength(protectedKeyLength, min: 1, max: 4096, nameof(protectedKeyLength));
        ValidateEncryptedDatasetLength(nonceLength, AesNonceSizeBytes, AesNonceSizeBytes, nameof(nonceLength));
        ValidateEncryptedDatasetLength(tagLength, AesTagSizeBytes, AesTagSizeBytes, nameof(tagLength));

        var protectedKey = reader.ReadBytes(protectedKeyLength);
        var nonce = reader.ReadBytes(nonceLength);
        var tag = reader.ReadBytes(tagLength);
        // Everything after the tag is ciphertext. The range check keeps the cast to int from
        // overflowing.
        var remaining = input.Length - input.Position;
        if (remaining < 0 || remaining > int.MaxValue)
        {
            throw new InvalidDataException("Research dataset file has an invalid encrypted payload length.");
        }

        var ciphertext = reader.ReadBytes((int)remaining);
        // Unwrapping throws a CryptographicException for another user or for different entropy. It
        // runs before the try, so in that case there is nothing yet to zero.
        var localKey = ProtectedData.Unprotect(protectedKey, DatasetEncryptionEntropy, DataProtectionScope.CurrentUser);
        var decrypted = new byte[ciphertext.Length];

        try
        {
            using var aesGcm = new AesGcm(localKey, tag.Length);
            // Decrypt checks the tag against the ciphertext and the associated data and throws on
            // a mismatch, so a tampered or truncated payload never yields text.
            aesGcm.Decrypt(nonce, ciphertext, tag, decrypted, DatasetEncryptionEntropy);
            // The string is built before the finally block zeroes the decrypted byte buffer.
            return Encoding.UTF8.GetString(decrypted);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(localKey);
            CryptographicOperations.ZeroMemory(decrypted);
        }
    }

    private static void ValidateEncryptedDatasetLength(int value, int min, int max, string name)
    {
        if (value < min || value > max)
        {
            throw new InvalidDataException("Research dataset file has an invalid " + name + ".");
        }
    }

    /// <summary>
    /// Best effort: any error, including one from LocalSecretProtector, is swallowed so that a save
    /// never fails because of the sidecar.
    /// </summary>
    private static void WriteDatasetSummarySidecar(string datasetPath, ResearchDataset dataset)
    {
        try
        {
            var summary = CreateDatasetSummary(dataset, datasetPath);
            var json = JsonConvert.SerializeObject(summary, JsonSettings);
            // Stores the output of LocalSecretProtector.Protect, which ReadDatasetSummarySidecar
            // reverses with UnprotectIfProtected.
            WriteAllTextWithRetry(GetDatasetSummarySidecarPath(datasetPath), LocalSecretProtector.Protect(json), throwOnFailure: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null for a missing or unreadable sidecar, so the caller decrypts the dataset
    /// instead. FilePath is set to the dataset's path, and the fallbacks fill any empty fields.
    /// </summary>
    private static ResearchDatasetSummary? ReadDatasetSummarySidecar(string datasetPath)
    {
        var sidecarPath = GetDatasetSummarySidecarPath(datasetPath);
        if (!File.Exists(sidecarPath))
        {
            return null;
        }

        try
        {
            var summary = JsonConvert.DeserializeObject<ResearchDatasetSummary>(
                LocalSecretProtector.UnprotectIfProtected(ReadAllTextWithRetry(sidecarPath)));
            if (summary == null)
            {
                return null;
            }

            summary.FilePath = datasetPath;
            ApplyDatasetSummaryFallbacks(summary, datasetPath);
            return summary;
        }
        catch
        {
            return null;
        }
    }

    private static string GetDatasetSummarySidecarPath(string datasetPath)
    {
        return datasetPath + DatasetSummarySidecarSuffix;
    }

    /// <summary>
    /// Unlike the streaming readers, this has the rows at hand, so RowCount is the real count, or
    /// -1 when Rows is null.
    /// </summary>
    private static ResearchDatasetSummary CreateDatasetSummary(ResearchDataset dataset, string path)
    {
        return new ResearchDatasetSummary
        {
            Id = dataset.Id,
            Name = dataset.Name ?? string.Empty,
            Symbol = dataset.Symbol ?? string.Empty,
            ConnectionName = dataset.ConnectionName ?? string.Empty,
            ConnectionId = dataset.ConnectionId,
            Timeframe = dataset.Timeframe ?? string.Empty,
            StartDate = dataset.StartDate,
            EndDate = dataset.EndDate,
            RowCount = dataset.Rows?.Count ?? -1,
            CreatedAt = dataset.CreatedAt == default ? File.GetCreationTimeUtc(path) : dataset.CreatedAt,
            FilePath = path,
            OpeningRange = ResearchOpeningRangeSettings.Normalize(dataset.OpeningRange)
        };
    }

    /// <summary>
    /// Uses the same "{id}_{name}" stem as dataset files, so GetDatasetExportFiles can find exports
    /// by id.
    /// </summary>
    private static string BuildExportName(ResearchDataset dataset)
    {
        return $"{dataset.Id}_{SanitizeFileName(dataset.Name)}";
    }

    /// <summary>
    /// The Markdown holds the title, source and summary, then a section for each validation
    /// comparison, a candidate table, and lists of prediction columns and model artifacts when
    /// present.
    /// </summary>
    private static string BuildReportMarkdown(ResearchReport report)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# " + report.Title);
        sb.AppendLine();
        sb.AppendLine($"Source: {report.Source}");
        sb.AppendLine();
        sb.AppendLine(report.Summary ?? string.Empty);
        sb.AppendLine();
        if (report.ValidationComparisons?.Count > 0)
        {
            foreach (var comparison in report.ValidationComparisons)
            {
                sb.AppendLine("## Python vs C# Validation");
                sb.AppendLine();
                sb.AppendLine($"Verdict: {comparison.Verdict}");
                sb.AppendLine();
                sb.AppendLine($"Python report: {comparison.PythonTitle} ({comparison.PythonReportId})");
                sb.AppendLine();
                sb.AppendLine($"C# report: {comparison.CSharpTitle} ({comparison.CSharpReportId})");
                sb.AppendLine();
                sb.AppendLine("| Metric | Python | C# | Difference | Difference % | Status |");
                sb.AppendLine("| --- | ---: | ---: | ---: | ---: | --- |");
                foreach (var metric in comparison.Metrics)
                {
                    // FormatMarkdownMetric prints a null value as "missing" instead of leaving an
                    // empty cell.
                    sb.AppendLine($"| {metric.Metric} | {FormatMarkdownMetric(metric.PythonValue)} | {FormatMarkdownMetric(metric.CSharpValue)} | {FormatMarkdownMetric(metric.Difference)} | {FormatMarkdownMetric(metric.PercentDifference)} | {metric.Status} |");
                }

                if (comparison.Warnings?.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("### Review Warnings");
                    foreach (var warning in comparison.Warnings)
                    {
                        sb.AppendLine($"- {warning}");
                    }
                }

                sb.AppendLine();
            }
        }
        sb.AppendLine("| Pattern | Samples | Win Rate | Avg Return | Profit Factor | Max Drawdown | Edge Score | Edge Quality | Net After Costs |");
        sb.AppendLine("| --- | ---: | ---: | ---: | ---: | ---: | ---: | --- | ---: |");
        foreach (var candidate in report.Candidates)
        {
            // These format specifiers use the current culture, unlike the invariant CSV output: a
            // WinRate of 0.5234 with P1 shows about 52.3 percent, and an EdgeScore of 7.26 with
            // 0.# shows 7.3. A null CostMetrics leaves its two cells empty.
            sb.AppendLine($"| {candidate.PatternName} | {candidate.SampleSize} | {candidate.WinRate:P1} | {candidate.AverageReturn:P2} | {candidate.ProfitFactor:0.00} | {candidate.MaxDrawdown:P2} | {candidate.EdgeScore:0.#} | {candidate.CostMetrics?.EdgeQuality} | {candidate.CostMetrics?.RealCostNetReturn:P2} |");
        }

        if (report.PredictionColumns?.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Prediction Columns");
            foreach (var column in report.PredictionColumns)
            {
                sb.AppendLine($"- {column.Name} ({column.Source}) target: {column.Target}");
            }
        }

        if (report.ModelArtifacts?.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Model Artifacts");
            foreach (var artifact in report.ModelArtifacts)
            {
                sb.AppendLine($"- {artifact.Name} [{artifact.Kind}] {artifact.Path}");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Blank names become "ResearchDataset", for jobs and reports as well. After trimming, each
    /// invalid file-name character becomes '_' and the result is cut to 80 characters; on Windows,
    /// "ES/NQ: 5m" gives "ES_NQ_ 5m".
    /// </summary>
    private static string SanitizeFileName(string? value)
    {
        var raw = string.IsNullOrWhiteSpace(value) ? "ResearchDataset" : value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            raw = raw.Replace(c, '_');
        }

        return raw.Length <= 80 ? raw : raw[..80];
    }

    private static string FormatDouble(double? value)
    {
        return value.HasValue ? FormatDouble(value.Value) : string.Empty;
    }

    /// <summary>
    /// G17 keeps enough digits to round-trip any double, so 0.1 is written as 0.10000000000000001.
    /// The invariant culture keeps '.' as the decimal separator, so no comma ever appears inside a
    /// number.
    /// </summary>
    private static string FormatDouble(double value)
    {
        return value.ToString("G17", CultureInfo.InvariantCulture);
    }

    private static string FormatMarkdownMetric(double? value)
    {
        // Prints up to four decimals and drops trailing zeros: 1.23456 gives 1.2346 and 2.0 gives
        // 2.
        return value.HasValue ? value.Value.ToString("0.####", CultureInfo.InvariantCulture) : "missing";
    }

    /// <summary>
    /// Quotes a field only when it contains a comma, a quote, CR or LF, and doubles any inner
    /// quotes: a"b,c becomes "a""b,c".
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        value ??= string.Empty;
        if (!value.Contains(',') && !value.Contains('"') && !value.Contains('\n') && !value.Contains('\r'))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
