using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using GalteVan.Model;

namespace GalteVan.Core.DataProviders.Kucoin;

/// <summary>
/// Sums up one migration run: its start and end times, the paths it used, whether it was a dry run,
/// its counts and each file's result.
/// </summary>
public sealed record KucoinClassicRawCacheMigrationResult(
    DateTime StartedUtc,
    DateTime CompletedUtc,
    string CacheRoot,
    string QuarantineRunRoot,
    string ManifestPath,
    bool DryRun,
    int FilesScanned,
    int FilesMigrated,
    int FilesFailed,
    int RowsRemoved,
    IReadOnlyList<KucoinClassicRawCacheMigrationFileResult> Files)
{
    /// <summary>
    /// True whenever no file failed, so a run that scanned zero files also succeeds.
    /// </summary>
    public bool Succeeded => FilesFailed == 0;
}

/// <summary>
/// The outcome for one cache file; the run's counts add these up.
/// </summary>
public sealed record KucoinClassicRawCacheMigrationFileResult(
    string Path,
    bool Migrated,
    int RowsRemoved,
    string? Error);

/// <summary>
/// Carries a version, the counts and a list of manifest paths, but no failure count.
/// </summary>
public sealed record KucoinClassicRawCacheMigrationCompletion(
    int Version,
    DateTime CompletedUtc,
    int FilesScanned,
    int FilesMigrated,
    int RowsRemoved,
    IReadOnlyList<string> ManifestPaths);
