/*
 * Names, lists and writes strategy template files, and copies templates from a legacy folder into
 * the current one. EnsureDirectory creates the folder and runs the migration.
 * EnumerateTemplateFiles and TryWrite both call it, so the migration is retried on every listing
 * and write. EnsureFileName turns any template name into one file name, and GetDisplayName strips
 * the suffix again for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GalteVan.Core.Controllers;

namespace GalteVan.Core.Helpers;

/// <summary>
/// Saved strategy templates live as "&lt;name&gt;.hxstrategy.json" files under
/// Documents\GalteVan\Templates\Strategies, including subfolders.
/// </summary>
public static class StrategyTemplateFileStore
{
    public const string FileExtension = ".hxstrategy.json";

    public static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan", "Templates", "Strategies");
    public static string LegacyDirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan", "Presets", "StrategyTemplate");

    public static string EnsureDirectory()
    {
        Directory.CreateDirectory(DirectoryPath);
        MigrateLegacyTemplates();
        return DirectoryPath;
    }

    public static IReadOnlyList<string> EnumerateTemplateFiles()
    {
        // Includes files in subfolders, sorted by full path while ignoring case, for a stable
        // order.
        return Directory
            .EnumerateFiles(EnsureDirectory(), "*" + FileExtension, SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static bool IsTemplateFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !filePath.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The trailing separator stops a sibling folder such as ...\StrategiesOld from matching
        // the prefix. GetFullPath also resolves ".." segments before the check.
        string fullDirectoryPath = Path.GetFullPath(DirectoryPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(filePath).StartsWith(fullDirectoryPath, StringComparison.OrdinalIgnoreCase);
    }

    public static string GetDisplayName(string filePath)
    {
        string fileName = Path.GetFileName(filePath);
        // "Trend.hxstrategy.json" gives "Trend". A legacy "Trend.json" falls back to dropping only
        // the last extension, which also gives "Trend".
        return fileName.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase)
            ? fileName[..^FileExtension.Length]
            : Path.GetFileNameWithoutExtension(fileName);
    }

    public static string EnsureFileName(string templateName)
    {
        // Worked example: " A/B. " trims to "A/B.", '/' becomes '_' and the trailing dot is cut,
        // giving "A_B.hxstrategy.json". A name made only of dots ends up empty and becomes
        // "StrategyTemplate". Separators are replaced, so the result never points into a
        // subfolder.
        string safeName = string.IsNullOrWhiteSpace(templateName) ? "StrategyTemplate" : templateName.Trim();
        if (safeName.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase))
        {
            safeName = safeName[..^FileExtension.Length];
        }

        foreach (char invalidCharacter in Path.GetInvalidFileNameChars())
        {
            safeName = safeName.Replace(invalidCharacter, '_');
        }

        safeName = safeName.Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "StrategyTemplate";
        }

        return safeName + FileExtension;
    }

    public static bool TryWrite(string templateName, string json, bool overwrite, out string filePath)
    {
        // Set before the try, so the out path is filled even when writing fails.
        filePath = Path.Combine(DirectoryPath, EnsureFileName(templateName));
        try
        {
            EnsureDirectory();
            // An existing file is kept and the call still returns true.
            if (!overwrite && File.Exists(filePath))
            {
                return true;
            }

            // Writes UTF-8 without a byte order mark. A null json writes an empty file.
            File.WriteAllText(filePath, json ?? string.Empty, new UTF8Encoding(false));
            return true;
        }
        catch (Exception ex)
        {
            LogController.Print($"Could not write strategy template file '{filePath}': {ex.Message}", true);
            return false;
        }
    }

    private static void MigrateLegacyTemplates()
    {
        if (!Directory.Exists(LegacyDirectoryPath))
        {
            return;
        }

        // Legacy subfolders are flattened by display name: when two legacy files share a name, the
        // first one enumerated is copied and later ones are skipped. Files are copied, not moved,
        // and an existing target is never overwritten, so repeated runs change nothing already
        // copied. Each failure is logged and the loop goes on.
        foreach (string legacyPath in Directory.EnumerateFiles(LegacyDirectoryPath, "*.json", SearchOption.AllDirectories))
        {
            try
            {
                string targetPath = Path.Combine(DirectoryPath, EnsureFileName(GetDisplayName(legacyPath)));
                if (!File.Exists(targetPath))
                {
                    File.Copy(legacyPath, targetPath);
                }
            }
            catch (Exception ex)
            {
                LogController.Print($"Could not migrate strategy template '{legacyPath}': {ex.Message}", true);
            }
        }
    }
}
