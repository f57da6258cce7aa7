/*
 * Holds the inputs for building a research dataset from bars, with a local-scan flag and a minimum
 * sample size defaulting to 20, plus a result type carrying either data or an error.
 */
using System.Collections.Generic;

namespace GalteVan.Core.ResearchLab;

public sealed class ResearchDatasetBuildPayload
{
    /// <summary>
    /// Starts as null despite its non-nullable type, so callers must set it.
    /// </summary>
    public ResearchDatasetRequest Request { get; set; } = null!;
    public List<ResearchBar> Bars { get; set; } = new();
    public bool RunLocalScan { get; set; }
    public int MinSampleSize { get; set; } = 20;
}

public class ResearchLabCommandResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = string.Empty;
    public object? Data { get; set; }

    public static ResearchLabCommandResult Ok(object data)
        => new() { Success = true, Data = data };

    /// <summary>
    /// A null error becomes an empty string.
    /// </summary>
    public static ResearchLabCommandResult Fail(string error)
        => new() { Success = false, Error = error ?? string.Empty };
}
