using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using GalteVan.DB.DAL;
using GalteVan.Model.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalteVan.Core.Classes;

/// <summary>
/// The program options, read from the SystemOptions table (by Code) and the grid layouts from the
/// ViewOptions table. Until Load runs, every option has its default.
/// </summary>
public class SystemOptions
{
    private static SystemOptions _instance;

    public static SystemOptions Instance => _instance ??= new SystemOptions();

    /// <summary>
    /// Log lines are also appended to a file under Documents\GalteVan\Log.
    /// </summary>
    public bool LogInFile { get; set; }

    /// <summary>
    /// The time zone chart and provider times are shown in; the local zone when none is set or the
    /// stored one is unknown here.
    /// </summary>
    public TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Local;

    /// <summary>
    /// The folder of the custom-script project; Documents\GalteVan\Custom when not set.
    /// </summary>
    public string CstPrjPath { get; set; } = DefaultCustomProjectPath;

    /// <summary>
    /// Where the compiled custom-script assembly goes; "$(ConfigurationName)" stands for Debug and
    /// Release. The project's bin\$(ConfigurationName) folder when not set.
    /// </summary>
    public string CstPrjDllPath { get; set; } = Path.Combine(DefaultCustomProjectPath, "bin", "$(ConfigurationName)");

    /// <summary>
    /// The custom scripts are compiled as Debug (into bin\Debug) rather than Release.
    /// </summary>
    public bool CompileDebug { get; set; }

    /// <summary>
    /// A recompile swaps the new custom-script assembly in at once; off, the running one stays
    /// until the next start.
    /// </summary>
    public bool ReloadOnRecompile { get; set; } = true;

    /// <summary>
    /// Saved grid column layouts, by grid name.
    /// </summary>
    public Dictionary<string, GridColumnCustomization> ViewOptions { get; } = new Dictionary<string, GridColumnCustomization>();

    private static string DefaultCustomProjectPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalteVan", "Custom");

    /// <summary>
    /// Reads the options from the database. A custom project path that is not set keeps the
    /// default, and its assembly path then follows the project path.
    /// </summary>
    public void Load(GalteVanContext context)
    {
        var options = context.SystemOptions.ToList()
            .Where(option => !string.IsNullOrWhiteSpace(option.Code))
            .GroupBy(option => option.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        if (options.TryGetValue("LogInFile", out var logInFile))
            LogInFile = logInFile.ValueBool;

        if (options.TryGetValue("TimeZone", out var timeZone))
            TimeZone = FindTimeZone(timeZone.Value);

        if (options.TryGetValue("CstPrjPath", out var projectPath) && !string.IsNullOrWhiteSpace(projectPath.Value))
        {
            CstPrjPath = projectPath.Value;
            CstPrjDllPath = Path.Combine(CstPrjPath, "bin", "$(ConfigurationName)");
        }

        if (options.TryGetValue("CstPrjDllPath", out var dllPath) && !string.IsNullOrWhiteSpace(dllPath.Value))
            CstPrjDllPath = dllPath.Value;

        if (options.TryGetValue("CompileDebug", out var compileDebug))
            CompileDebug = compileDebug.ValueBool;

        if (options.TryGetValue("ReloadOnRecompile", out var reloadOnRecompile))
            ReloadOnRecompile = reloadOnRecompile.ValueBool;

        var viewOptions = context.ViewOptions.ToList();
        if (viewOptions.Count > 0)
            LoadViewOptions(viewOptions);
    }

    /// <summary>
    /// Each row's Data is the JSON of one layout; the row's Code is the grid name. The columns are
    /// read field by field: GridColumnInfo's constructor names a WPF type, which the serializer's
    /// reflection would load (it does not load where only the tests run).
    /// </summary>
    private void LoadViewOptions(IEnumerable<ViewOption> rows)
    {
        foreach (var row in rows.Where(row => !string.IsNullOrWhiteSpace(row.Code) && !string.IsNullOrWhiteSpace(row.Data)))
        {
            if (JToken.Parse(row.Data) is not JObject data)
                continue;

            ViewOptions[row.Code] = new GridColumnCustomization
            {
                Name = (string)data["Name"],
                Columns = new ObservableCollection<GridColumnInfo>((data["Columns"] as JArray ?? new JArray()).Select(column => new GridColumnInfo
                {
                    Name = (string)column["Name"],
                    Header = (string)column["Header"],
                    IsVisible = (bool?)column["IsVisible"] ?? true,
                    Width = (double?)column["Width"] ?? 100
                }))
            };
        }
    }

    /// <summary>
    /// The saved layout of a grid. A grid without one gets a layout of the given columns (each
    /// shown, 100 wide, headed by its property name), kept here so that its edits are stored.
    /// </summary>
    public GridColumnCustomization GetViewOption(string name, params string[] columns)
    {
        if (!ViewOptions.TryGetValue(name, out var customization))
        {
            customization = new GridColumnCustomization
            {
                Name = name,
                Columns = new ObservableCollection<GridColumnInfo>(columns.Select(column => new GridColumnInfo { Name = column, Header = column, Width = 100 }))
            };
            ViewOptions[name] = customization;
        }

        return customization;
    }

    /// <summary>
    /// Stores a layout as the ViewOptions row of its name (added, or replacing the row's data),
    /// where Load reads it at the next start; written field by field, as Load reads it.
    /// </summary>
    public void SaveViewOption(GridColumnCustomization customization)
    {
        using var context = Session.Instance.DbContextFactory.GetContext();
        var row = context.ViewOptions.FirstOrDefault(option => option.Code == customization.Name);
        if (row == null)
        {
            row = new ViewOption { Code = customization.Name };
            context.ViewOptions.Add(row);
        }

        row.Data = JsonConvert.SerializeObject(new
        {
            customization.Name,
            Columns = customization.Columns.Select(column => new { column.Name, column.Header, column.IsVisible, column.Width })
        });
        context.SaveChanges();
    }

    private static TimeZoneInfo FindTimeZone(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return TimeZoneInfo.Local;

        return TimeZoneInfo.TryFindSystemTimeZoneById(id.Trim(), out var timeZone) ? timeZone : TimeZoneInfo.Local;
    }
}
