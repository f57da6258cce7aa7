/*
 * Compiles a folder of C# scripts at run time into a custom assembly, loads it, and checks what
 * comes out: registered bar types, indicator factories, hosts generated for SDK strategies,
 * commissions, add-ons, and what happens on compile errors. Each test fills its own project
 * folder, either by seeding it from the shipped custom project through the bundle and seeder as
 * start-up does, or by writing script sources from the string constants below. It then calls
 * Compile and inspects the log, the bar registry and the types loaded by reflection. The compiler,
 * the registry and SystemOptions are shared across the process, so the constructor and Dispose
 * reset the two options every test changes.
 */
using System.Reflection;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataCalc.Addons;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Model.Model;

namespace GalteVan.Tests;

/// <summary>
/// The custom-script compile as the program runs it at start: a folder of scripts compiled at run
/// time into GalteVan.Custom.dll and loaded (bar types registered, add-ons loaded). The folder is
/// the seeded shipped project (less its WPF-bound files) or written here, with scripts that use no
/// WPF type. The loaded assembly, the bar registry and the options are process-wide, so these run
/// in the Session collection.
/// </summary>
[Collection("Session")]
public class ScriptCompileTests : IDisposable
{
    /// <summary>
    /// A bar type that folds every two base bars into one. The first candle is copied and held, and
    /// nothing is emitted. The second sets ct, widens H and L, takes C, adds V and emits the closed
    /// bar. The VERSION token in DisplayName shows which compile is the one loaded.
    /// </summary>
    private const string PairBarsSource = """
        using GalteVan.Chart.Interfaces;
        using GalteVan.Core.DataCalc.Bars;

        namespace GalteVan.Custom.BarTypes;

        /// Two base bars make one bar.
        public sealed class PairBars : BarTypeBase
        {
            private GalteVan.Chart.Classes.Candle? _open;

            public override string Name => "PairBars";

            public override string DisplayName => "Pair Bars VERSION";

            public override void Reset(BarBuilderContext context) => _open = null;

            public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle)
            {
                if (_open == null)
                {
                    _open = new GalteVan.Chart.Classes.Candle { t = candle.t, ct = candle.ct, O = candle.O, H = candle.H, L = candle.L, C = candle.C, V = candle.V };
                    return Array.Empty<BarUpdate>();
                }

                var bar = _open;
                _open = null;
                bar.ct = candle.ct;
                bar.H = Math.Max(bar.H, candle.H);
                bar.L = Math.Min(bar.L, candle.L);
                bar.C = candle.C;
                bar.V += candle.V;
                bar.IsClosed = true;
                return new[] { BarUpdate.Add(bar) };
            }
        }
        """;

    /// <summary>
    /// An indicator whose Factor defaults to 1 in SetDefaults. Its Value series is created and
    /// registered only at DataLoaded, and each bar writes Input times Factor into it.
    /// </summary>
    private const string ScaledSource = """
        using GalteVan.Core.Attributes;
        using GalteVan.Core.DataCalc;
        using GalteVan.Core.Enums;

        namespace GalteVan.Custom.Indicators;

        public class Scaled : Indicator
        {
            [GalteVanProperty]
            public double Factor { get; set; }

            public Series<double> Value { get; private set; }

            public override void OnStateChanged()
            {
                if (State == State.SetDefaults)
                    Factor = 1;
                else if (State == State.DataLoaded)
                    AddSeries(Value = new Series<double>());
            }

            public override void OnBarUpdate() => Value[0] = Input[0] * Factor;
        }
        """;

    /// <summary>
    /// A native strategy that reads Scaled(2) and SMA(2) on every bar through factories that the
    /// compile must provide. It records both values so the test can compare them afterwards.
    /// </summary>
    private const string ScaledUserSource = """
        namespace GalteVan.Custom.Strategies;

        public class ScaledUser : Strategy
        {
            public List<double> Seen { get; } = new();

            public List<double> Averages { get; } = new();

            public override void OnBarUpdate()
            {
                Seen.Add(Scaled(2).Value[0]);
                Averages.Add(SMA(2)[0]);
            }
        }
        """;

    /// <summary>
    /// An SDK strategy with a single Quantity parameter, bounded from 1 to 5. It sends one market
    /// buy, only on the bar with index 1.
    /// </summary>
    private const string StepBuyerSource = """
        using GalteVan.SDK;

        namespace GalteVan.Custom.Strategies;

        [Display(Name = "Step buyer")]
        public sealed class StepBuyer : StrategyBase
        {
            [Parameter(Display = "Quantity", Min = 1, Max = 5)]
            public int Quantity { get; set; } = 1;

            public override void OnBar(int index)
            {
                if (index == 1)
                    BuyMarket(Quantity);
            }
        }
        """;

    /// <summary>
    /// A small SDK strategy that a user puts in the custom project: long 2 over three bars.
    /// </summary>
    private const string RoundTripSource = """
        using GalteVan.SDK;

        namespace GalteVan.Custom.Strategies;

        public sealed class RoundTrip : StrategyBase
        {
            public override void OnBar(int index)
            {
                if (index == 3)
                    BuyMarket(2);
                if (index == 6)
                    SellMarket(2);
            }
        }
        """;

    /// <summary>
    /// The indicator files of the shipped custom project that name WPF types (brushes, colours,
    /// the dispatcher timer, sounds): the tests run without WPF, so an assembly with these can't be
    /// loaded here and they are left out of the copy that is seeded for a run, and so are their
    /// factories in Indicator.cs.
    /// </summary>
    private static readonly string[] WpfBoundFiles = { "BarBigTrade.cs", "BarTimer.cs", "NewsEcon.cs", "ORB_GalteVan.cs", "VolumeProfile.cs" };

    /// <summary>
    /// Two add-ons in one source. ProbeAddon logs whether its context's session is the Session
    /// singleton. BrokenAddon always throws in OnLoad, so the tests can check that one failed load
    /// does not stop the others.
    /// </summary>
    private const string AddonSource = """
        using GalteVan.Core.DataCalc.Addons;

        namespace GalteVan.Custom.Addons;

        public sealed class ProbeAddon : AddonBase
        {
            public override string Version => "VERSION";

            protected override void OnLoad() => Print($"Probe add-on VERSION loaded, on the session: {ReferenceEquals(Context.Session, GalteVan.Core.Classes.Session.Instance)}");

            protected override void OnUnload() => Print("Probe add-on VERSION unloaded");
        }

        public sealed class BrokenAddon : AddonBase
        {
            protected override void OnLoad() => throw new InvalidOperationException("no feed VERSION");
        }
        """;

    /// <summary>
    /// The base time for the candles built by Context and by the PairBars check, spaced one minute
    /// apart.
    /// </summary>
    private static readonly DateTime Start = new DateTime(2026, 3, 2, 9, 0, 0);

    /// <summary>
    /// Each test instance gets its own fresh project and bundle folders and its own store symbol,
    /// so a test never finds files left by another; Dispose removes all three.
    /// </summary>
    private readonly string _project = Path.Combine(TestHome.Root, "custom-" + Guid.NewGuid().ToString("N"));
    private readonly string _bundle = Path.Combine(TestHome.Root, "bundle-" + Guid.NewGuid().ToString("N"));
    private readonly string _symbol = TestStore.NewSymbol("SC");

    /// <summary>
    /// Runs before every test, because the options are process-wide and an earlier test may have
    /// left CompileDebug on or ReloadOnRecompile off.
    /// </summary>
    public ScriptCompileTests(SessionFixture fixture)
    {
        SystemOptions.Instance.CompileDebug = false;
        SystemOptions.Instance.ReloadOnRecompile = true;
    }

    /// <summary>
    /// The literal $(ConfigurationName) is passed through to the compiler. The tests show where it
    /// lands: bin/Release when CompileDebug is off and bin/Debug when it is on.
    /// </summary>
    private string DllPath => Path.Combine(_project, "bin", "$(ConfigurationName)");

    private string ReleaseDll => Path.Combine(_project, "bin", "Release", "GalteVan.Custom.dll");

    /// <summary>
    /// Puts the options back to their defaults even when a test failed midway, then deletes this
    /// test's folders and its symbol's stored bars.
    /// </summary>
    public void Dispose()
    {
        SystemOptions.Instance.CompileDebug = false;
        SystemOptions.Instance.ReloadOnRecompile = true;
        if (Directory.Exists(_project))
            Directory.Delete(_project, true);
        if (Directory.Exists(_bundle))
            Directory.Delete(_bundle, true);
        TestStore.Delete(_symbol);
    }

    /// <summary>
    /// Seeds the project as start-up does, from the custom project the program ships
    /// (004_GalteVanCustom, copied beside the executable as its bundle) less WpfBoundFiles unless
    /// asked for all.
    /// </summary>
    private void SeedShippedProject(bool all = false)
    {
        // Walks up from the test output folder until it finds the shipped project. If no ancestor
        // has it, Parent becomes null and the loop throws.
        var shipped = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(shipped.FullName, "004_GalteVanCustom")))
            shipped = shipped.Parent!;
        string source = Path.Combine(shipped.FullName, "004_GalteVanCustom");
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(source, file);
            // Skips anything whose top-level folder is bin or obj. Unless all is set, it also
            // skips any file named in WpfBoundFiles, in whatever subfolder that file sits.
            if (relativePath.Split(Path.DirectorySeparatorChar)[0] is "bin" or "obj" || !all && WpfBoundFiles.Contains(Path.GetFileName(file)))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_bundle, relativePath))!);
            File.Copy(file, Path.Combine(_bundle, relativePath));
            // Indicator.cs is first copied whole and then overwritten with a pruned copy.
            // Otherwise it would still hold factories for the indicators left out above.
            if (!all && Path.GetFileName(file) == "Indicator.cs")
            {
                // Each method whose name plus ".cs" is a WPF-bound file is dropped from the parsed
                // tree. For example, a method named BarTimer goes because BarTimer.cs is listed.
                // KeepNoTrivia also drops the comments and whitespace attached to it.
                var root = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(File.ReadAllText(file)).GetRoot();
                root = Microsoft.CodeAnalysis.SyntaxNodeExtensions.RemoveNodes(root,
                    root.DescendantNodes().OfType<Microsoft.CodeAnalysis.CSharp.Syntax.MethodDeclarationSyntax>().Where(method => WpfBoundFiles.Contains(method.Identifier.ValueText + ".cs")),
                    Microsoft.CodeAnalysis.SyntaxRemoveOptions.KeepNoTrivia)!;
                File.WriteAllText(Path.Combine(_bundle, relativePath), root.ToFullString());
            }
        }

        // The project is filled from the bundle only at this point, by the same seeder start-up
        // uses, so the pruned Indicator.cs is what ends up compiled.
        BundledCustomScriptSeeder.SynchronizeBundle(_bundle, _project, DllPath);
    }

    /// <summary>
    /// Writes straight into the project, bypassing the bundle, and creates any missing folders. An
    /// existing file is overwritten, which is how the tests change a script's version.
    /// </summary>
    private void Write(string relativePath, string text)
    {
        string path = Path.Combine(_project, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Every call writes to the same path, so each new version replaces the previous source instead
    /// of adding a second PairBars class.
    /// </summary>
    private void WriteBarType(string version) => Write(Path.Combine("src", "BarTypes", "PairBars.cs"), PairBarsSource.Replace("VERSION", version));

    private Task<CompileState> Compile() => CustomScriptCompiler.CompileAsync(_project, DllPath);

    /// <summary>
    /// Single throws if a reload registered the bar type again instead of replacing it, or if it is
    /// missing altogether.
    /// </summary>
    private static BarBuilderDescriptor PairBars() =>
        BarBuilderRegistry.GetDescriptors().Single(descriptor => descriptor.Key == "custom:PairBars");

    /// <summary>
    /// Builds closed one-minute candles in which O and C are each given close, H is close + 1 and L
    /// is close − 1, all with volume 100.
    /// </summary>
    private static DataCalcContext Context(params double[] closes)
    {
        var context = new DataCalcContext(new DataSeriesParams
        {
            Instrument = new Instrument { Symbol = "ESH6", PriceIncrements = "0.25" },
            DataSeriesType = DataSeriesType.Minute,
            DataSeriesValue = 1
        });
        context.LoadCandles(closes.Select((close, i) => (ICandle)new Candle
        {
            t = Start.AddMinutes(i), ct = Start.AddMinutes(i + 1), O = close, H = close + 1, L = close - 1, C = close, V = 100, IsClosed = true
        }));
        return context;
    }

    /// <summary>
    /// Copies the log snapshot into a list so the caller can search it and take indexes from it.
    /// </summary>
    private static List<string> LogLines() => LogController.SnapshotLogLines().ToList();

    [Fact]
    public async Task SeededFolderRegistersItsBarTypeMakesItsIndicatorAndRunsItsSdkStrategy()
    {
        SeedShippedProject();
        WriteBarType("v1");
        Write(Path.Combine("src", "Indicators", "Scaled.cs"), ScaledSource);
        Write(Path.Combine("src", "Strategies", "ScaledUser.cs"), ScaledUserSource);
        Write(Path.Combine("src", "Strategies", "StepBuyer.cs"), StepBuyerSource);

        Assert.Equal(CompileState.Compiled, await Compile());

        Assert.Equal("GalteVan.Custom", AssemblyName.GetAssemblyName(ReleaseDll).Name);
        // Counts every .cs file under src, both the seeded files and the four written above,
        // because the log reports all files that were compiled.
        int files = Directory.GetFiles(Path.Combine(_project, "src"), "*.cs", SearchOption.AllDirectories).Length;
        Assert.Contains(LogLines(), line => line.Contains($"Custom scripts compiled: {files} file(s)"));

        // The bar type is registered and builds bars by its name.
        var descriptor = PairBars();
        Assert.Equal("Pair Bars v1", descriptor.DisplayName);
        // Four base candles with closes 10, 11, 12 and 13 are paired as (10, 11) and (12, 13).
        // Each bar closes on its second candle, giving 11 and 13.
        var bars = BarSeriesBuilder.BuildObservable(
            new DataSeriesParams { BarType = BarType.Custom, CustomBarTypeName = "PairBars" },
            Enumerable.Range(0, 4).Select(i => (ICandle)new Candle { t = Start.AddMinutes(i), ct = Start.AddMinutes(i + 1), O = 10 + i, H = 10 + i, L = 10 + i, C = 10 + i, V = 1 }));
        Assert.Equal(new[] { 11.0, 13 }, bars.Select(bar => bar.C));
        // The other custom types are looked up in the assembly that the registered bar type came
        // from, which is the one this compile loaded.
        Assembly assembly = descriptor.BuilderType!.Assembly;

        // A native strategy gets the indicator through the generated factory: made once, then
        // taken from the cache on every bar.
        var user = (StrategyBase)Activator.CreateInstance(assembly.GetType("GalteVan.Custom.Strategies.ScaledUser")!)!;
        // With Factor 2 and closes 10, 11 and 12, Scaled gives 20, 22 and 24. SMA(2) has only one
        // close on the first bar, so it gives 10, then 10.5 and 11.5.
        var context = Context(10, 11, 12);
        context.AddScript(user);
        context.Calculate();
        Assert.Equal(new[] { 20.0, 22, 24 }, (List<double>)user.GetType().GetProperty("Seen")!.GetValue(user)!);
        // The shipped SMA through its factory in the kept Indicator.cs.
        Assert.Equal(new[] { 10.0, 10.5, 11.5 }, (List<double>)user.GetType().GetProperty("Averages")!.GetValue(user)!);
        // Exactly one Scaled sits in the context's scripts after three bars, which shows the
        // factory made it once. Its Factor holds 2 in place of the default 1.
        var scaled = Assert.Single(context.Scripts, script => script.GetType().Name == "Scaled");
        Assert.Equal(2.0, scaled.GetType().GetProperty("Factor")!.GetValue(scaled));

        // The SDK strategy runs through the host generated for it, its parameter projected.
        var host = (StrategyBase)Activator.CreateInstance(assembly.GetType("GalteVan.Custom.Strategies.StepBuyer" + "GalteVanHost")!)!;
        // Only Quantity is offered to the optimizer, grouped under Parameters.
        var optimized = Assert.Single(host.Optimizer.OptimizerParameters);
        Assert.Equal(("Quantity", "Parameters"), (optimized.Name, optimized.GroupName));
        var sdkContext = Context(10, 11, 12);
        sdkContext.AddScript(host);
        // Quantity is set on the host after AddScript and before Calculate, and the buy at index 1
        // carries that 3 instead of the default 1.
        host.GetType().GetProperty("Quantity")!.SetValue(host, 3);
        sdkContext.Calculate();
        Assert.Equal("Step buyer", host.Name);
        var buy = Assert.Single(host.GetOrders(TradeSourceType.Historical));
        Assert.Equal((OrderAction.Buy, 3.0), (buy.OrderAction, buy.Quantity));
    }

    [Fact]
    public async Task WholeSeededFolderCompilesAsOnWindows()
    {
        // Seeds every file, including the WPF-bound ones, which need the WindowsDesktop reference
        // assemblies in order to compile.
        SeedShippedProject(all: true);
        // On Windows the trusted platform assemblies hold the WindowsDesktop ones that the
        // WPF-bound scripts name; here the reference pack the build restored is put in front.
        string packs = Path.Combine(typeof(ScriptCompileTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(metadata => metadata.Key == "NuGetPackageRoot").Value!, "microsoft.windowsdesktop.app.ref");
        string windowsDesktop = Path.Combine(Directory.GetDirectories(packs).MaxBy(path => Version.Parse(Path.GetFileName(path)))!, "ref", "net10.0");
        object? trusted = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES");
        // The pack's reference DLLs are put in front of the runtime's platform-assembly list,
        // which this test takes to be where the compiler finds its references.
        AppContext.SetData("TRUSTED_PLATFORM_ASSEMBLIES", string.Join(Path.PathSeparator, Directory.GetFiles(windowsDesktop, "*.dll").Append((string)trusted!)));
        try
        {
            await Compile();
        }
        finally
        {
            // The original list is restored in finally so that later compiles in the process do
            // not see the WindowsDesktop references.
            AppContext.SetData("TRUSTED_PLATFORM_ASSEMBLIES", trusted);
        }

        // Built with no error (loading it takes the WindowsDesktop runtime, which is not here).
        int files = Directory.GetFiles(Path.Combine(_project, "src"), "*.cs", SearchOption.AllDirectories).Length;
        // Compile's result is not asserted. The log line proves the build succeeded, because
        // loading the assembly needs a runtime that is not present here.
        Assert.Contains(LogLines(), line => line.Contains($"Custom scripts compiled: {files} file(s) into {_project}"));
    }

    [Fact]
    public async Task SeededFolderWithAnSdkStrategyCompiles_TheBacktestListsItAndTheCommissions_ARunChargesTheChosenOne()
    {
        SeedShippedProject();
        Write(Path.Combine("src", "Strategies", "RoundTrip.cs"), RoundTripSource);
        Assert.Equal(CompileState.Compiled, await Compile());

        // The Backtest window's lists: the strategy's host and the shipped commissions of the
        // assembly just compiled, not those of an earlier GalteVan.Custom.
        Type strategyType = Assert.Single(CustomScriptCompiler.GetLoadedTypes<StrategyBase>(), type => type.Name == "RoundTripGalteVanHost");
        var commissions = CustomScriptCompiler.GetLoadedTypes<GalteVan.Core.DataCalc.Commissions.Commission>();
        // NoCommission comes from the core assembly, so the list mixes built-in and custom types.
        Assert.Contains(typeof(GalteVan.Core.DataCalc.BuiltIns.NoCommission), commissions);
        Type commissionType = Assert.Single(commissions, type => type.Name == "PerContract");
        Assert.Same(strategyType.Assembly, commissionType.Assembly);
        Assert.Same(strategyType.Assembly, Assert.Single(commissions, type => type.Name == "PerTradePercent").Assembly);

        // Run as the window runs it: 2.5 a contract.
        var commission = (GalteVan.Core.DataCalc.Commissions.Commission)Activator.CreateInstance(commissionType)!;
        commissionType.GetProperty("Commission")!.SetValue(commission, 2.5);
        DateTime day = new DateTime(2025, 3, 12, 10, 0, 0);
        // Closes over eight minute bars, with index 3 at 10 and index 6 at 15. RoundTrip buys 2 at
        // index 3 and sells 2 at index 6.
        TestStore.WriteMinuteBars("Historical Data", _symbol, TestStore.Closes(day, 10, 10, 10, 10, 12, 14, 15, 13));
        var result = await new GalteVan.Core.DataCalc.Backtesting.BacktestRunner { StartingCapital = 1000, Commission = commission }.RunAsync(
            (StrategyBase)Activator.CreateInstance(strategyType)!,
            new GalteVan.Core.ViewModels.DataSeries.DataSeriesParamsViewModel { Symbol = _symbol, Instrument = TestStore.Stock(_symbol) },
            day.Date,
            day.Date);

        var trade = Assert.Single(result.Trades);
        // The gross result is (15 − 10) × 2 = 10. The asserted commission is 5, which is 2.5 on
        // each of the 2 contracts, leaving a profit of 5.
        Assert.Equal((2d, 10d, 15d, 5d, 5d), (trade.ExitQuantity, trade.EntryPrice, trade.ExitPrice, trade.Commission, trade.Profit));
    }

    [Fact]
    public async Task SourceWithAnErrorIsReportedAndThePreviousAssemblyStays()
    {
        WriteBarType("v1");
        Assert.Equal(CompileState.Compiled, await Compile());
        // Keeps the v1 bytes so the test can show that the failed compile leaves the file on disk
        // untouched.
        byte[] compiled = File.ReadAllBytes(ReleaseDll);

        WriteBarType("v2");
        // The name missing is not declared anywhere, which gives error CS0103, and that error is
        // reported against Broken.cs.
        Write(Path.Combine("src", "Broken.cs"), "namespace GalteVan.Custom; public class Broken { int Value => missing; }");
        Assert.Equal(CompileState.Failed, await Compile());

        var lines = LogLines();
        Assert.Contains(lines, line => line.Contains("Custom script compile error:") && line.Contains("Broken.cs") && line.Contains("CS0103"));
        Assert.Contains(lines, line => line.Contains("Custom script compile failed with 1 error(s)"));
        // The v2 bar type was in the failed set, but the registry still holds v1 because nothing
        // from the failed compile was loaded.
        Assert.Equal("Pair Bars v1", PairBars().DisplayName);
        Assert.Equal(compiled, File.ReadAllBytes(ReleaseDll));
    }

    [Fact]
    public async Task CompileDebugWritesBinDebugAndReloadOnRecompileOffKeepsTheRunningAssembly()
    {
        // With CompileDebug on, the output goes to bin/Debug together with a pdb, and no Release
        // file is made.
        SystemOptions.Instance.CompileDebug = true;
        WriteBarType("v1");
        Assert.Equal(CompileState.Compiled, await Compile());
        Assert.True(File.Exists(Path.Combine(_project, "bin", "Debug", "GalteVan.Custom.dll")));
        Assert.True(File.Exists(Path.Combine(_project, "bin", "Debug", "GalteVan.Custom.pdb")));
        Assert.False(File.Exists(ReleaseDll));

        SystemOptions.Instance.CompileDebug = false;
        // The Release build is written, but with reload off it is not loaded, so the registry
        // still shows v1.
        SystemOptions.Instance.ReloadOnRecompile = false;
        WriteBarType("v2");
        Assert.Equal(CompileState.Compiled, await Compile());

        // Written, but the running scripts stay until the next start.
        Assert.True(File.Exists(ReleaseDll));
        Assert.Equal("Pair Bars v1", PairBars().DisplayName);

        SystemOptions.Instance.ReloadOnRecompile = true;
        // The source has not changed since the last compile; turning reload back on is enough for
        // this compile to load v2.
        Assert.Equal(CompileState.Compiled, await Compile());
        Assert.Equal("Pair Bars v2", PairBars().DisplayName);
    }

    [Fact]
    public async Task FilesTheProjectFileRemovesAndBinObjAreLeftOut()
    {
        WriteBarType("v1");
        // The project file's Compile Remove item drops Draft.cs even though it sits under src, so
        // its invalid text is never parsed.
        Write("GalteVan.Custom.csproj", """
            <Project Sdk="Microsoft.NET.Sdk">
              <ItemGroup Label="Not yet built">
                <Compile Remove="src\Unfinished\Draft.cs" />
              </ItemGroup>
            </Project>
            """);
        Write(Path.Combine("src", "Unfinished", "Draft.cs"), "this is not C#");
        // Files under obj are left out as well, so only PairBars.cs counts toward the single file
        // in the log.
        Write(Path.Combine("obj", "Debug", "Stale.cs"), "neither is this");

        Assert.Equal(CompileState.Compiled, await Compile());
        Assert.Contains(LogLines(), line => line.Contains("Custom scripts compiled: 1 file(s)"));
    }

    [Fact]
    public async Task AddonsAreLoadedOnTheSessionAndUnloadedBeforeAReload()
    {
        Write(Path.Combine("src", "Addons", "ProbeAddon.cs"), AddonSource.Replace("VERSION", "v1"));
        Assert.Equal(CompileState.Compiled, await Compile());

        var lines = LogLines();
        // Each compile reads a fresh LogLines snapshot, and the later order checks rely on indexes
        // within one snapshot.
        Assert.Contains(lines, line => line.EndsWith("Probe add-on v1 loaded, on the session: True"));
        Assert.Contains(lines, line => line.EndsWith("Add-on loaded: ProbeAddon v1"));
        // One add-on failing to load is reported and does not stop the others.
        Assert.Contains(lines, line => line.EndsWith("Add-on BrokenAddon failed to load: no feed v1"));

        Write(Path.Combine("src", "Addons", "ProbeAddon.cs"), AddonSource.Replace("VERSION", "v2"));
        Assert.Equal(CompileState.Compiled, await Compile());

        lines = LogLines();
        // FindLastIndex takes the latest matching lines. The v1 unload must come before the v2
        // load, so the old add-ons are unloaded before the new assembly's add-ons load.
        int unloaded = lines.FindLastIndex(line => line.EndsWith("Probe add-on v1 unloaded"));
        int loaded = lines.FindLastIndex(line => line.EndsWith("Probe add-on v2 loaded, on the session: True"));
        Assert.True(unloaded >= 0 && unloaded < loaded);
        // BrokenAddon never finished loading, so the reload has nothing to unload for it.
        Assert.DoesNotContain(lines, line => line.EndsWith("Add-on unloaded: BrokenAddon"));

        // A compile that fails unloads nothing.
        Write(Path.Combine("src", "Broken.cs"), "class Broken {");
        // The broken source makes the compile fail before any reload, so the v2 add-on stays
        // loaded.
        Assert.Equal(CompileState.Failed, await Compile());
        Assert.DoesNotContain(LogLines(), line => line.EndsWith("Probe add-on v2 unloaded"));
    }

    [Fact]
    public void AddonLoadsWithItsContextAndUnloadsOnceOnlyWhenLoaded()
    {
        // Exercises the add-on base directly on a type this test project compiles, without using
        // the run-time compiler.
        var context = new AddonContext(Session.Instance);
        var addon = new CountingAddon();

        addon.Load(context);
        Assert.True(addon.IsLoaded);
        Assert.Same(Session.Instance, addon.Context.Session);
        // Unload is called twice, but OnUnload runs only once, because after the first call
        // IsLoaded is false.
        addon.Unload();
        addon.Unload();
        Assert.Equal(1, addon.Unloads);
        Assert.False(addon.IsLoaded);

        // A failing OnLoad leaves it unloaded, its context kept, and Unload does nothing.
        var failing = new CountingAddon { Fail = true };
        // The failed Load still stores the context, yet IsLoaded stays false. Because of that, the
        // Unload after it never calls OnUnload.
        Assert.Throws<InvalidOperationException>(() => failing.Load(context));
        Assert.False(failing.IsLoaded);
        Assert.Same(context, failing.Context);
        failing.Unload();
        Assert.Equal(0, failing.Unloads);
    }

    /// <summary>
    /// An add-on on the 004 Addon base, as add-ons in the custom project are written.
    /// </summary>
    private sealed class CountingAddon : GalteVan.Custom.Addons.Addon
    {
        /// <summary>
        /// Set at construction so that OnLoad throws, in order to test a load that fails.
        /// </summary>
        public bool Fail { get; init; }

        /// <summary>
        /// Counts the OnUnload calls that reach this add-on, which shows that a second Unload or an
        /// Unload after a failed load has no effect.
        /// </summary>
        public int Unloads { get; private set; }

        protected override void OnLoad()
        {
            if (Fail)
                throw new InvalidOperationException("no feed");
        }

        protected override void OnUnload() => Unloads++;
    }
}
