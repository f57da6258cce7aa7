using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers.CodeGenerators;
using GalteVan.Core.DataCalc.Addons;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace GalteVan.Core.Controllers;

/// <summary>
/// Compiles the custom-script project (its sources plus the generated indicator factories and SDK
/// script hosts) into GalteVan.Custom.dll and loads it: its bar types are registered and its
/// add-ons loaded. Runs while it holds the strategy runtime's maintenance lease.
/// </summary>
public static class CustomScriptCompiler
{
    private const string CustomAssemblyName = "GalteVan.Custom";

    /// <summary>
    /// The implicit usings the project gets from the SDK when it is built (ImplicitUsings), with
    /// System.IO and System.Net.Http that the build puts back; the sources rely on them.
    /// </summary>
    private const string ImplicitUsings =
        "global using global::System;\n" +
        "global using global::System.Collections.Generic;\n" +
        "global using global::System.IO;\n" +
        "global using global::System.Linq;\n" +
        "global using global::System.Net.Http;\n" +
        "global using global::System.Threading;\n" +
        "global using global::System.Threading.Tasks;\n";

    private static readonly HashSet<string> ExcludedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "bin",
        "obj"
    };

    private static readonly CSharpParseOptions ParseOptions = CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Preview);

    private static readonly object LeaseOwner = new object();
    private static readonly List<AddonBase> LoadedAddons = new List<AddonBase>();
    private static Assembly _loadedAssembly;

    /// <summary>
    /// Compiles projectPath into projectDllPath ("$(ConfigurationName)" becomes Debug or Release
    /// by the CompileDebug option) and loads the result; the first load always happens, a later
    /// one only with ReloadOnRecompile. A source with an error is reported in the log and the
    /// previous assembly stays; when none is loaded yet, the one already at projectDllPath is.
    /// </summary>
    public static async Task<CompileState> CompileAsync(string projectPath, string projectDllPath, CancellationToken cancellationToken = default)
    {
        StrategyRunLease lease;
        try
        {
            lease = await StrategyRunCoordinator.Instance.AcquireMaintenanceAsync(LeaseOwner, "Compiling custom scripts", cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e) when (e is InvalidOperationException or OperationCanceledException)
        {
            LogController.Print($"Custom scripts not compiled: {e.Message}");
            return CompileState.Failed;
        }

        try
        {
            return Compile(projectPath, projectDllPath);
        }
        catch (Exception e)
        {
            LogController.Print($"Custom script compile failed: {e.Message}");
            return CompileState.Failed;
        }
        finally
        {
            lease.Complete();
        }
    }

    private static CompileState Compile(string projectPath, string projectDllPath)
    {
        bool debug = SystemOptions.Instance.CompileDebug;
        string outputFolder = projectDllPath.Replace("$(ConfigurationName)", debug ? "Debug" : "Release");
        string outputPath = Path.Combine(outputFolder, CustomAssemblyName + ".dll");
        LogController.Print($"Custom script compile started: {projectPath}");

        List<string> sourceFiles = GetSourceFiles(projectPath);
        List<SyntaxTree> sourceTrees = sourceFiles
            .Select(path => CSharpSyntaxTree.ParseText(File.ReadAllText(path), ParseOptions, path, Encoding.UTF8))
            .ToList();
        List<SyntaxTree> trees = new List<SyntaxTree>(sourceTrees)
        {
            CSharpSyntaxTree.ParseText(ImplicitUsings, ParseOptions, CustomAssemblyName + ".GlobalUsings.g.cs", Encoding.UTF8)
        };
        trees.AddRange(IndicatorSupportSourceGenerator.GenerateTrees(sourceTrees));
        trees.AddRange(SdkScriptHostSourceGenerator.GenerateTrees(sourceTrees));

        CSharpCompilation compilation = CSharpCompilation.Create(
            CustomAssemblyName,
            trees,
            GetReferences(),
            new CSharpCompilationOptions(
                OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: debug ? OptimizationLevel.Debug : OptimizationLevel.Release,
                nullableContextOptions: NullableContextOptions.Annotations));

        using var peStream = new MemoryStream();
        using var pdbStream = new MemoryStream();
        EmitResult result = compilation.Emit(peStream, pdbStream, options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
        if (!result.Success)
        {
            List<Diagnostic> errors = result.Diagnostics.Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error).ToList();
            foreach (Diagnostic error in errors)
                LogController.Print($"Custom script compile error: {error}");

            LogController.Print($"Custom script compile failed with {errors.Count} error(s); the previous custom scripts stay loaded.");
            if (_loadedAssembly == null && File.Exists(outputPath))
                LoadPrevious(outputPath);
            return CompileState.Failed;
        }

        byte[] assemblyBytes = peStream.ToArray();
        byte[] symbolBytes = pdbStream.ToArray();
        Directory.CreateDirectory(outputFolder);
        File.WriteAllBytes(outputPath, assemblyBytes);
        File.WriteAllBytes(Path.ChangeExtension(outputPath, ".pdb"), symbolBytes);
        LogController.Print($"Custom scripts compiled: {sourceFiles.Count} file(s) into {outputPath}.");

        if (_loadedAssembly != null && !SystemOptions.Instance.ReloadOnRecompile)
        {
            LogController.Print("Reload on recompile is off: the new custom scripts load at the next start.");
            return CompileState.Compiled;
        }

        Load(Assembly.Load(assemblyBytes, symbolBytes));
        return CompileState.Compiled;
    }

    /// <summary>
    /// Every .cs file of the project outside bin and obj, less those its project file takes out
    /// with Compile Remove.
    /// </summary>
    private static List<string> GetSourceFiles(string projectPath)
    {
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string projectFile in Directory.EnumerateFiles(projectPath, "*.csproj"))
        {
            string projectFolder = Path.GetDirectoryName(projectFile);
            foreach (XElement compile in XDocument.Load(projectFile).Descendants().Where(element => element.Name.LocalName == "Compile"))
            {
                string remove = (string)compile.Attribute("Remove");
                if (!string.IsNullOrWhiteSpace(remove))
                    removed.Add(Path.GetFullPath(Path.Combine(projectFolder, remove.Replace('\\', Path.DirectorySeparatorChar))));
            }
        }

        return Directory.EnumerateFiles(projectPath, "*.cs", SearchOption.AllDirectories)
            .Where(path => !Path.GetRelativePath(projectPath, path)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Any(part => ExcludedDirectoryNames.Contains(part)))
            .Where(path => !removed.Contains(Path.GetFullPath(path)))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The assemblies loaded in the program, then the rest of the trusted platform assemblies, one
    /// file per assembly name; never an earlier GalteVan.Custom.
    /// </summary>
    private static List<MetadataReference> GetReferences()
    {
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (!assembly.IsDynamic && !string.IsNullOrEmpty(assembly.Location))
                paths.TryAdd(Path.GetFileNameWithoutExtension(assembly.Location), assembly.Location);
        }

        if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string trusted)
        {
            foreach (string path in trusted.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                paths.TryAdd(Path.GetFileNameWithoutExtension(path), path);
        }

        paths.Remove(CustomAssemblyName);
        return paths.Values
            .Where(File.Exists)
            .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
            .ToList();
    }

    /// <summary>
    /// The types of the loaded assemblies that derive from TBase and can be made without arguments,
    /// by name; of the custom-script assemblies only the one loaded last, so a recompiled script is
    /// listed once. The Backtest window lists its strategies and commissions from here.
    /// </summary>
    public static List<Type> GetLoadedTypes<TBase>()
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => _loadedAssembly == null || assembly == _loadedAssembly || assembly.GetName().Name != CustomAssemblyName)
            .SelectMany(assembly =>
            {
                try
                {
                    return assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    return exception.Types.Where(type => type != null).ToArray();
                }
            })
            .Where(type => typeof(TBase).IsAssignableFrom(type) && !type.IsAbstract && !type.ContainsGenericParameters && type.GetConstructor(Type.EmptyTypes) != null)
            .OrderBy(type => type.Name)
            .ToList();
    }

    private static void LoadPrevious(string path)
    {
        try
        {
            Load(Assembly.Load(File.ReadAllBytes(path)));
            LogController.Print($"Custom scripts loaded from {path}.");
        }
        catch (Exception e)
        {
            LogController.Print($"Custom scripts not loaded from {path}: {e.Message}");
        }
    }

    /// <summary>
    /// Unloads the add-ons of the assembly loaded before, then registers the new assembly's bar
    /// types in place of the old ones and loads its add-ons. Strategies already running keep the
    /// types they were made from.
    /// </summary>
    private static void Load(Assembly assembly)
    {
        bool reload = _loadedAssembly != null;
        UnloadAddons();
        BarBuilderRegistry.ClearCustomBuilders();
        BarBuilderRegistry.RegisterCustomBuilders(assembly);
        _loadedAssembly = assembly;
        LoadAddons(assembly);

        if (reload)
        {
            foreach (object strategy in Session.Instance.Strategies.ToList())
                LogController.Print($"Strategy kept running through script recompile: {strategy}");
        }
    }

    private static void LoadAddons(Assembly assembly)
    {
        IEnumerable<Type> addonTypes = assembly.GetTypes()
            .Where(type => !type.IsAbstract && typeof(AddonBase).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null);
        foreach (Type type in addonTypes)
        {
            try
            {
                var addon = (AddonBase)Activator.CreateInstance(type);
                addon.Load(new AddonContext(Session.Instance));
                LoadedAddons.Add(addon);
                LogController.Print($"Add-on loaded: {addon.Name} {addon.Version}");
            }
            catch (Exception e)
            {
                LogController.Print($"Add-on {type.Name} failed to load: {e.GetBaseException().Message}");
            }
        }
    }

    private static void UnloadAddons()
    {
        foreach (AddonBase addon in LoadedAddons)
        {
            try
            {
                addon.Unload();
                LogController.Print($"Add-on unloaded: {addon.Name}");
            }
            catch (Exception e)
            {
                LogController.Print($"Add-on {addon.Name} failed to unload: {e.Message}");
            }
        }

        LoadedAddons.Clear();
    }
}
