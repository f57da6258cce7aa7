/*
 * Copies a bundle folder that sits next to the executable into a custom-script project and its
 * compiled-assembly output folders, without overwriting files the user has changed. Seed checks
 * its inputs and logs any failure instead of throwing; SynchronizeBundle loads a JSON state file
 * from the project, runs a source pass and then an assembly pass, and saves the state afterwards.
 * Both passes send each file through SeedFile, which compares SHA-256 hashes of the bundled file,
 * the installed file and the hashes recorded last run to decide between installing, overwriting or
 * writing a preview copy beside the file. The state dictionary is the only memory kept between
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace GalteVan.Core.Controllers;

/// <summary>
/// Maintains the generated custom-script project from a bundle in the published application folder.
/// </summary>
public static class BundledCustomScriptSeeder
{
    /// <summary>
    /// Matched against every path segment, the file name included, so anything under a "bin" or
    /// "obj" folder at any depth is left out of the source pass.
    /// </summary>
    private static readonly HashSet<string> ExcludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin",
        "obj"
    };

    private const string BundleFolderName = "BundledCustom";
    private const string CustomAssemblyName = "GalteVan.Custom.dll";
    /// <summary>
    /// Kept in the project root; the source pass skips a bundled file with this exact relative name
    /// so it cannot overwrite the state.
    /// </summary>
    private const string BundleStateFileName = ".galtevan-bundle-state.json";
    /// <summary>
    /// Appended to a target path to name the preview copy written when a user edit is preserved;
    /// bundled files already ending in it are skipped.
    /// </summary>
    private const string ConflictSuffix = ".renritro-update";

    /// <summary>
    /// Copies or updates bundled custom content during startup.
    /// Product-managed files are refreshed automatically. If a user edited a product-managed file,
    /// that user file is preserved and the current bundled file is written beside it with ".renritro-update".
    /// </summary>
    public static void Seed(string projectPath, string projectDllPath)
    {
        // Any exception from the sync is only logged, so a failed seed never stops startup.
        try
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(projectDllPath))
            {
                return;
            }

            // Bundle lives next to the executable
            string bundleRoot = Path.Combine(AppContext.BaseDirectory, BundleFolderName);
            if (!Directory.Exists(bundleRoot))
            {
                return;
            }

            SynchronizeBundle(bundleRoot, projectPath, projectDllPath);
        }
        catch (Exception e)
        {
            LogController.PrintDebug($"Bundled custom scripts seed skipped: {e.Message}");
        }
    }

    /// <summary>
    /// Unlike Seed, this throws on blank arguments. The state is saved only after both passes
    /// finish, so an exception in either pass leaves the previous state file unchanged.
    /// </summary>
    internal static void SynchronizeBundle(string bundleRoot, string projectPath, string projectDllPath)
    {
        if (string.IsNullOrWhiteSpace(bundleRoot))
        {
            throw new ArgumentException("A bundle root is required.", nameof(bundleRoot));
        }

        if (string.IsNullOrWhiteSpace(projectPath))
        {
            throw new ArgumentException("A custom project path is required.", nameof(projectPath));
        }

        if (string.IsNullOrWhiteSpace(projectDllPath))
        {
            throw new ArgumentException("A custom assembly path is required.", nameof(projectDllPath));
        }

        Directory.CreateDirectory(projectPath);
        foreach (var target in BuildDllTargetDirectories(projectDllPath))
        {
            Directory.CreateDirectory(target);
        }

        string statePath = Path.Combine(projectPath, BundleStateFileName);
        // An empty state means no file has a previous record, so every existing file that differs
        // from the bundle is treated as a user edit.
        BundleState state = LoadState(statePath);
        var result = new SeedResult();

        SeedSources(bundleRoot, projectPath, state, result);
        SeedCompiledAssembly(bundleRoot, projectDllPath, state, result);

        state.BundleVersion = GetBundleVersion();
        SaveState(statePath, state);

        if (result.Installed > 0 || result.Updated > 0 || result.Conflicts > 0)
        {
            LogController.PrintDebug($"Bundled custom scripts synchronized: installed={result.Installed}, updated={result.Updated}, preserved user edits={result.Conflicts}.");
        }
    }

    private static void SeedSources(string bundleRoot, string projectPath, BundleState state, SeedResult result)
    {
        // Files under bin or obj are skipped here; the compiled assembly under bin is handled
        // separately by SeedCompiledAssembly.
        foreach (string sourcePath in Directory.EnumerateFiles(bundleRoot, "*", SearchOption.AllDirectories))
        {
            if (IsExcludedPath(bundleRoot, sourcePath))
            {
                continue;
            }

            string relativePath = NormalizeRelativePath(Path.GetRelativePath(bundleRoot, sourcePath));
            if (string.Equals(relativePath, BundleStateFileName, StringComparison.OrdinalIgnoreCase) ||
                relativePath.EndsWith(ConflictSuffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Throws if the relative path resolves outside the project, for example
            // "../other/A.cs", which ends this run through the catch in Seed.
            string targetPath = ResolveSafeTargetPath(projectPath, relativePath);
            // The "source/" prefix keeps source keys apart from "assembly/" keys in the same
            // dictionary.
            SeedFile(sourcePath, targetPath, "source/" + relativePath, state, result);
        }
    }

    private static void SeedCompiledAssembly(string bundleRoot, string projectDllPath, BundleState state, SeedResult result)
    {
        // With no bundled assembly, the assembly pass is skipped and only sources are synced.
        string? projectAssemblySource = FindBundledCustomAssembly(bundleRoot);
        if (string.IsNullOrWhiteSpace(projectAssemblySource))
        {
            return;
        }

        foreach (var target in BuildDllTargetDirectories(projectDllPath))
        {
            Directory.CreateDirectory(target);
            string targetPath = Path.Combine(target, CustomAssemblyName);
            string configurationName = new DirectoryInfo(target).Name;
            // Keys follow the last folder name, for example ".../bin/Release" gives
            // "assembly/Release/GalteVan.Custom.dll".
            SeedFile(projectAssemblySource, targetPath, $"assembly/{configurationName}/{CustomAssemblyName}", state, result);
        }
    }

    /// <summary>
    /// The target is missing: install and count it. It already matches the bundle: record it and
    /// remove any old preview. It matches the hash recorded as installed, while not marked as
    /// user-owned, or it matches the last bundled hash: overwrite it and count an update. Otherwise
    /// the user's file stays, and the bundle goes to a preview beside it.
    /// </summary>
    private static void SeedFile(string sourcePath, string targetPath, string stateKey, BundleState state, SeedResult result)
    {
        string bundleHash = CalculateHash(sourcePath);
        state.Files.TryGetValue(stateKey, out BundleFileState? previous);

        string? targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrWhiteSpace(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        if (!File.Exists(targetPath))
        {
            File.Copy(sourcePath, targetPath, overwrite: false);
            // Both hashes equal the bundle hash, so next run an unchanged file passes the
            // installed-hash check and can be updated.
            state.Files[stateKey] = new BundleFileState(bundleHash, bundleHash, ProductManaged: true);
            result.Installed++;
            return;
        }

        string installedHash = CalculateHash(targetPath);
        if (string.Equals(installedHash, bundleHash, StringComparison.OrdinalIgnoreCase))
        {
            state.Files[stateKey] = new BundleFileState(bundleHash, bundleHash, ProductManaged: true);
            DeleteConflictPreview(targetPath);
            return;
        }

        // ProductManaged of null counts as managed here; only an explicit false, set by an earlier
        // conflict, blocks this path.
        bool trustedProductFile = previous is not null &&
                                  previous.ProductManaged != false &&
                                  string.Equals(installedHash, previous.InstalledHash, StringComparison.OrdinalIgnoreCase);

        bool unchangedBundleHash = previous is not null &&
                                   string.Equals(installedHash, previous.BundleHash, StringComparison.OrdinalIgnoreCase);

        if (trustedProductFile || unchangedBundleHash)
        {
            File.Copy(sourcePath, targetPath, overwrite: true);
            DeleteConflictPreview(targetPath);
            state.Files[stateKey] = new BundleFileState(bundleHash, bundleHash, ProductManaged: true);
            result.Updated++;
            return;
        }

        string preview = targetPath + ConflictSuffix;
        File.Copy(sourcePath, preview, overwrite: true);
        // Keeps the hash from before the user edit when one was recorded, and marks the file false
        // so later runs keep preserving it.
        state.Files[stateKey] = new BundleFileState(previous?.InstalledHash ?? installedHash, bundleHash, ProductManaged: false);
        result.Conflicts++;
    }

    private static string? FindBundledCustomAssembly(string bundleRoot)
    {
        // Checked in this order and the first existing file wins, so a Debug build is preferred
        // over Release when both are bundled.
        string[] candidates =
        {
            Path.Combine(bundleRoot, "bin", "Debug", CustomAssemblyName),
            Path.Combine(bundleRoot, "bin", "Release", CustomAssemblyName),
            Path.Combine(bundleRoot, "bin", CustomAssemblyName),
            Path.Combine(bundleRoot, CustomAssemblyName)
        };

        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// With "C:/p/bin/$(ConfigurationName)" this yields "C:/p/bin/Debug" and "C:/p/bin/Release"; a
    /// path without the placeholder gives the same string twice, which the set reduces to one
    /// folder.
    /// </summary>
    private static IEnumerable<string> BuildDllTargetDirectories(string projectDllPath)
    {
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(projectDllPath))
        {
            return targets;
        }

        targets.Add(projectDllPath.Replace("$(ConfigurationName)", "Debug"));
        targets.Add(projectDllPath.Replace("$(ConfigurationName)", "Release"));

        return targets.Where(target => !string.IsNullOrWhiteSpace(target));
    }

    /// <summary>
    /// A missing file, a JSON null or an unreadable file all give an empty state.
    /// </summary>
    private static BundleState LoadState(string statePath)
    {
        try
        {
            if (!File.Exists(statePath))
            {
                return new BundleState();
            }

            BundleState state = JsonSerializer.Deserialize<BundleState>(File.ReadAllText(statePath)) ?? new BundleState();
            // Rebuilt so lookups ignore case like the original dictionary, and so a null Files
            // value from the JSON becomes empty.
            state.Files = new Dictionary<string, BundleFileState>(state.Files ?? new Dictionary<string, BundleFileState>(), StringComparer.OrdinalIgnoreCase);
            return state;
        }
        catch (Exception e)
        {
            // A corrupt marker must not lose user files. Treat it as unknown and preserve edits.
            LogController.PrintDebug($"Bundled custom script state could not be read: {e.Message}");
            return new BundleState();
        }
    }

    private static void SaveState(string statePath, BundleState state)
    {
        // Writing to a temporary file and then moving it over the old one means the state file is
        // replaced in one step rather than written in place.
        string tempPath = statePath + ".tmp";
        string json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, statePath, overwrite: true);
    }

    private static string CalculateHash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Gives 64 uppercase hex characters; callers compare these ignoring case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string ResolveSafeTargetPath(string root, string relativePath)
    {
        // Ending the root with exactly one separator stops a sibling such as "C:/proj2" from
        // passing the prefix check for root "C:/proj".
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullTarget = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (!fullTarget.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Bundled path escapes the custom project: " + relativePath);
        }

        return fullTarget;
    }

    private static string NormalizeRelativePath(string relativePath)
    {
        // Makes state keys use "/" on every platform, so "Scripts\A.cs" on Windows is stored as
        // "Scripts/A.cs".
        return relativePath.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Called once the target matches the bundle, since a preview of identical content is no longer
    /// needed.
    /// </summary>
    private static void DeleteConflictPreview(string targetPath)
    {
        string preview = targetPath + ConflictSuffix;
        if (File.Exists(preview))
        {
            File.Delete(preview);
        }
    }

    /// <summary>
    /// Falls back from the informational version to the assembly version and then to "unknown"; the
    /// result is stored in the state on every run.
    /// </summary>
    private static string GetBundleVersion()
    {
        string? informational = typeof(BundledCustomScriptSeeder).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        return informational ?? typeof(BundledCustomScriptSeeder).Assembly.GetName().Version?.ToString() ?? "unknown";
    }

    private static bool IsExcludedPath(string root, string path)
    {
        string relative = Path.GetRelativePath(root, path);
        return relative
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => ExcludedDirectoryNames.Contains(part));
    }

    /// <summary>
    /// Serialized as the state file; Files maps each prefixed key to the hashes recorded the last
    /// time that file was handled.
    /// </summary>
    private sealed class BundleState
    {
        public string BundleVersion { get; set; } = string.Empty;
        public Dictionary<string, BundleFileState> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// InstalledHash is the content the seeder last wrote or accepted at the target, BundleHash is
    /// the bundled content last seen, and ProductManaged of false marks a preserved user edit.
    /// </summary>
    private sealed record BundleFileState
    {
        public BundleFileState(string InstalledHash, string BundleHash, bool? ProductManaged = null)
        {
            this.InstalledHash = InstalledHash;
            this.BundleHash = BundleHash;
            this.ProductManaged = ProductManaged;
        }

        public string InstalledHash { get; init; }

        public string BundleHash { get; init; }

        public bool? ProductManaged { get; init; }

        public void Deconstruct(out string InstalledHash, out string BundleHash, out bool? ProductManaged)
        {
            InstalledHash = this.InstalledHash;
            BundleHash = this.BundleHash;
            ProductManaged = this.ProductManaged;
        }
    }

    /// <summary>
    /// Counts for one run only; the summary is logged only when at least one count is nonzero.
    /// </summary>
    private sealed class SeedResult
    {
        public int Installed { get; set; }
        public int Updated { get; set; }
        public int Conflicts { get; set; }
    }
}
