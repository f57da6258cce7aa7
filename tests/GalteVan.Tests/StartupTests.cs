/*
 * Tests the program's start-up session, its log, the bundled custom-script seeder and the
 * connection editor. A module initializer moves HOME and the XDG folders into a temp root before
 * any code runs, so every folder the program derives lands there. SessionFixture starts the single
 * shared session once, over an empty data folder, with a small script bundle beside the test
 * assembly. Every class in the Session collection shares that session and its database, so each
 * test adds its own rows and removes them. StandInProgram launches a separate server process on a
 * free port for tests that need a running program.
 */
using System.Runtime.CompilerServices;
using BinanceStandIn;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Backtest;
using GalteVan.Core.DataProviders.Binance;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Kucoin;
using GalteVan.Core.DataProviders.Rithmic;
using GalteVan.Model.Model;
using KucoinStandIn;
using Microsoft.EntityFrameworkCore;

namespace GalteVan.Tests
{
    /// <summary>
    /// The test process gets its own home folder before any test runs, so every path the code
    /// takes from the documents or local-data folder lands in a temp folder.
    /// </summary>
    internal static class TestHome
    {
        /// <summary>
        /// Set once by the module initializer; SessionFixture deletes the whole folder when the run
        /// ends.
        /// </summary>
        public static string Root { get; private set; }

        public static string Home { get; private set; }

        /// <summary>
        /// A module initializer runs when the test assembly loads, before any test class or program
        /// code reads these variables.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            // A GUID folder keeps repeated or concurrent runs apart.
            Root = Path.Combine(Path.GetTempPath(), "GalteVanTests", Guid.NewGuid().ToString("N"));
            Home = Path.Combine(Root, "home");
            // The documents and local-data folders must exist, or the runtime reports them as empty.
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        }

        /// <summary>
        /// This asks the runtime each time it is read, so it follows the HOME set above; the
        /// start-up test checks that it lies under Home.
        /// </summary>
        public static string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>
        /// Sets the process's zone (TZ, read again once the cached zone is cleared; null gives the
        /// machine's back) and the program's TimeZone option, which follows that zone when not set.
        /// </summary>
        public static void SetTimeZone(string name)
        {
            Environment.SetEnvironmentVariable("TZ", name ?? MachineZone);
            // The cache must be cleared after the variable changes; otherwise TimeZoneInfo.Local
            // keeps the zone it read earlier.
            TimeZoneInfo.ClearCachedData();
            // The option gets the freshly read local zone, so program code that reads the option
            // sees the change.
            SystemOptions.Instance.TimeZone = TimeZoneInfo.Local;
        }

        /// <summary>
        /// The class's static fields are set up no later than the initializer's first write to
        /// Root, so this holds TZ as the process started.
        /// </summary>
        private static readonly string MachineZone = Environment.GetEnvironmentVariable("TZ");
    }

    /// <summary>
    /// A stand-in server started by its own program, as the README's "start by itself" command does
    /// (the built stand-in beside the tests, run by dotnet), on a free port of its own; it is
    /// ready once it prints where it listens. Disposing ends it.
    /// </summary>
    internal sealed class StandInProgram : IDisposable
    {
        private readonly System.Diagnostics.Process _process;

        public StandInProgram(string name, params string[] args)
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so the child process can bind that port.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Uses the host named by DOTNET_HOST_PATH when it is set, else dotnet from the search
            // path; standard output is redirected so the ready line can be read, which needs
            // UseShellExecute off.
            var start = new System.Diagnostics.ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            // The child's arguments are the dll path, then the port, then any extra arguments such
            // as an events file; ArgumentList passes each one as a separate argument.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
            start.ArgumentList.Add(Port.ToString());
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            _process = System.Diagnostics.Process.Start(start)!;
            // Blocks until the child writes its first line; null means its output ended before it
            // printed anything.
            var line = _process.StandardOutput.ReadLine();
            if (line == null || !line.Contains("listening"))
            {
                // A constructor that throws hands no object back to dispose, so the process is
                // killed here first.
                Dispose();
                throw new InvalidOperationException($"{name} did not start: {line}");
            }
        }

        public int Port { get; }

        /// <summary>The address the stand-in listens on, as it prints it.</summary>
        public string Address => $"http://127.0.0.1:{Port}/";

        /// <summary>A file shipped in the stand-in's folder (stubs/name/file).</summary>
        public static string Shipped(string name, string file)
        {
            // Walks from the test output folder up through every parent until a stubs folder
            // holding the file is found, so the lookup works wherever the build places its output.
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            {
                var path = Path.Combine(folder.FullName, "stubs", name, file);
                if (File.Exists(path))
                    return path;
            }

            throw new FileNotFoundException($"stubs/{name}/{file} was not found above " + AppContext.BaseDirectory);
        }

        public void Dispose()
        {
            // Waiting for exit after Kill means the port is released before the next test starts.
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }

    /// <summary>
    /// Starts the session once, as the program does, on an empty data folder with a custom-script
    /// bundle beside the executable. Tests that use the session share it.
    /// </summary>
    public sealed class SessionFixture : IDisposable
    {
        public SessionFixture()
        {
            DataPath = Path.Combine(TestHome.Root, "data");
            // The bundle is written beside the test assembly, where start-up looks for it. The dll
            // is plain text, so only its copying can be checked; start-up then compiles a real
            // assembly over the Release copy.
            BundleRoot = Path.Combine(AppContext.BaseDirectory, "BundledCustom");
            Directory.CreateDirectory(Path.Combine(BundleRoot, "src", "Indicators"));
            Directory.CreateDirectory(Path.Combine(BundleRoot, "bin", "Release"));
            File.WriteAllText(Path.Combine(BundleRoot, "GalteVan.Custom.csproj"), "<Project />");
            File.WriteAllText(Path.Combine(BundleRoot, "src", "Indicators", "Sample.cs"), "// sample indicator");
            File.WriteAllText(Path.Combine(BundleRoot, "bin", "Release", "GalteVan.Custom.dll"), "assembly bytes");

            // Runs once per test run; every class in the Session collection sees the database,
            // options and log this call creates.
            Session.Instance.Start(DataPath);
        }

        public string DataPath { get; }

        public string BundleRoot { get; }

        public void Dispose()
        {
            // Only the bundle and the temp root are removed; the session itself stays as it is.
            Directory.Delete(BundleRoot, true);
            Directory.Delete(TestHome.Root, true);
        }
    }

    /// <summary>
    /// Classes in this collection share one SessionFixture, and their tests never run in parallel
    /// with each other.
    /// </summary>
    [CollectionDefinition("Session")]
    public sealed class SessionCollection : ICollectionFixture<SessionFixture>
    {
    }

    [Collection("Session")]
    public class StartupTests
    {
        private readonly SessionFixture _fixture;

        public StartupTests(SessionFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Start_OnEmptyDataFolder_MigratesLoadsOptionsLogsToFileAndSeedsBundle()
        {
            // The database file exists only if start-up created it and ran its migrations in the
            // data folder given to Start.
            Assert.True(File.Exists(Path.Combine(_fixture.DataPath, "DB", "GalteVan.db3")));
            // Each GetContext returns a context that the caller disposes; the seeded option and
            // provider rows show that seeding ran.
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                Assert.Contains(context.SystemOptions, option => option.Code == "LogInFile");
                Assert.Contains(context.DataProviders, provider => provider.Code == "Historical Data");
            }

            // LogInFile is seeded on, so start-up opened a log file and wrote its start line.
            Assert.True(SystemOptions.Instance.LogInFile);
            Assert.True(File.Exists(LogController.CurrentFilePath));
            Assert.Contains("GalteVan started.", File.ReadAllText(LogController.CurrentFilePath));

            // The custom project path is not set in a new database, so it defaults under Documents.
            Assert.StartsWith(TestHome.Home, TestHome.Documents);
            // The expected project path is built from Documents, which the initializer placed
            // under the temp home.
            string project = Path.Combine(TestHome.Documents, "GalteVan", "Custom");
            Assert.Equal(project, SystemOptions.Instance.CstPrjPath);
            Assert.Equal("// sample indicator", File.ReadAllText(Path.Combine(project, "src", "Indicators", "Sample.cs")));
            Assert.True(File.Exists(Path.Combine(project, "GalteVan.Custom.csproj")));
            // The bundle's one dll is copied into bin\Debug too, and that copy still holds the
            // text because only Release is compiled.
            Assert.Equal("assembly bytes", File.ReadAllText(Path.Combine(project, "bin", "Debug", "GalteVan.Custom.dll")));
            // Start then compiled the project into bin\Release (CompileDebug is off), over the seeded one.
            Assert.Equal("GalteVan.Custom", System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(project, "bin", "Release", "GalteVan.Custom.dll")).Name);
            Assert.False(File.Exists(Path.Combine(project, "bin", "Release", "GalteVan.Custom.dll.renritro-update")));

            // A new database has no connections.
            Assert.DoesNotContain(Session.Instance.ConfiguredConnections, connection => connection is not BacktestConnection);
        }

        [Fact]
        public void LoadConfiguredConnections_MakesOneConnectionPerRow_BacktestThroughEnsure_SkipsUnknownProviders()
        {
            // The assertions below need provider 5 to resolve to the backtest connection and
            // provider 6 to a provider without a connection class.
            int backtestId;
            using (var context = Session.Instance.DbContextFactory.GetContext())
            {
                var backtest = new Connection { Name = "Stored bars", DataProviderId = 5 };
                var tickData = new Connection { Name = "Tick archive", DataProviderId = 6 };
                context.Connections.AddRange(backtest, tickData);
                context.SaveChanges();
                backtestId = backtest.Id;
            }

            Session.Instance.LoadConfiguredConnections();
            // A second load must not duplicate anything: Assert.Single below still finds one
            // connection.
            Session.Instance.LoadConfiguredConnections();

            var loaded = Assert.Single(Session.Instance.ConfiguredConnections);
            var connection = Assert.IsType<BacktestConnection>(loaded);
            Assert.Equal(backtestId, connection.Id);
            // EnsureBacktestConnection and GetConnection both return the loaded object itself, not
            // a new one.
            Assert.Same(connection, Session.Instance.EnsureBacktestConnection());
            Assert.Same(connection, Session.Instance.GetConnection(backtestId));
            // TickDataLLC has no connection class, so its row is reported and skipped.
            Assert.Contains(LogController.SnapshotLogLines(), line => line.Contains("Tick archive is not loaded"));
        }

        [Fact]
        public void Log_PrintReachesListAndFile_DebugRoutingAndDiagnostics_ClearAndCopyCommands()
        {
            // A GUID marker keeps these lines apart from everything else the shared session has
            // logged.
            string marker = Guid.NewGuid().ToString("N");
            LogController.Print("visible " + marker);
            LogController.Print("[CHART] Loaded " + marker);
            LogController.Print("[CHART] Load failed " + marker);
            LogController.Print("live heartbeat " + marker);
            LogController.PrintDebug("debug " + marker);

            // The list is read only after all five prints.
            var shown = LogController.Instance.LogList.Select(message => message.Message).ToList();
            Assert.Contains("visible " + marker, shown);
            Assert.Contains("[CHART] Load failed " + marker, shown);
            // Chart chatter goes to the debug log; diagnostics skip the screen but reach the file.
            Assert.DoesNotContain("[CHART] Loaded " + marker, shown);
            Assert.DoesNotContain("live heartbeat " + marker, shown);
            // The debug lines are matched with EndsWith, so a prefix such as a time may come
            // before the message.
            Assert.Contains(LogController.SnapshotDebugLines(), line => line.EndsWith("[CHART] Loaded " + marker));
            Assert.Contains(LogController.SnapshotDebugLines(), line => line.EndsWith("debug " + marker));

            string file = File.ReadAllText(LogController.CurrentFilePath);
            Assert.Contains("visible " + marker, file);
            Assert.Contains("live heartbeat " + marker, file);
            // A [CHART] success line reaches neither the on-screen list nor the log file, only the
            // debug log.
            Assert.DoesNotContain("[CHART] Loaded " + marker, file);

            // Newest first in the list, oldest first in the snapshot.
            Assert.StartsWith("[CHART] Load failed", LogController.Instance.LogList[0].Message);
            var lines = LogController.SnapshotLogLines();
            // The line printed first has the lower index in the snapshot.
            Assert.True(lines.ToList().FindIndex(l => l.EndsWith("visible " + marker)) < lines.ToList().FindIndex(l => l.EndsWith("[CHART] Load failed " + marker)));

            // Nothing selected, or a parameter that holds no log entries, copies nothing.
            int count = LogController.InMemoryLogCount;
            LogController.Instance.CopySelectedCommand.Execute(null);
            LogController.Instance.CopySelectedCommand.Execute(new List<string> { "not a log entry" });
            // An unchanged InMemoryLogCount shows that copying does not change the log.
            Assert.Equal(count, LogController.InMemoryLogCount);

            // Clear empties the in-memory log, and copying everything from an empty log leaves it
            // at zero.
            LogController.Instance.ClearCommand.Execute(null);
            Assert.Equal(0, LogController.InMemoryLogCount);
            LogController.Instance.CopyAllCommand.Execute(null);
            Assert.Equal(0, LogController.InMemoryLogCount);
        }

        [Fact]
        public void Log_DebugFileIsWrittenUnderDocuments()
        {
            string marker = Guid.NewGuid().ToString("N");
            LogController.PrintDebug("first " + marker);
            // A write flushes at most every 2 seconds, so a later write pushes the first one out.
            Thread.Sleep(2100);
            LogController.PrintDebug("second " + marker);

            // Debug files sit under Documents/GalteVan/Log with a debug_ prefix; all of them are
            // read because the rest of the name is not fixed here.
            string folder = Path.Combine(TestHome.Documents, "GalteVan", "Log");
            string content = string.Join("\n", Directory.GetFiles(folder, "debug_*.log").Select(ReadShared));
            Assert.Contains("first " + marker, content);
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite is needed because the logger still holds the file open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    [Collection("Session")]
    public class BundledCustomScriptSeederTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder under the shared temp root, deleted on dispose.
        /// </summary>
        private readonly string _root = Path.Combine(TestHome.Root, "seed-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Fact]
        public void Synchronize_InstallsUpdatesAndKeepsUserEditsWithUpdateCopy()
        {
            string bundle = Path.Combine(_root, "bundle");
            string project = Path.Combine(_root, "project");
            // The dll folder contains the literal $(ConfigurationName) token; the assertions show
            // one copy is written for each configuration, Debug and Release.
            string dlls = Path.Combine(project, "bin", "$(ConfigurationName)");
            Directory.CreateDirectory(Path.Combine(bundle, "src"));
            Directory.CreateDirectory(Path.Combine(bundle, "obj"));
            File.WriteAllText(Path.Combine(bundle, "src", "A.cs"), "a1");
            File.WriteAllText(Path.Combine(bundle, "src", "B.cs"), "b1");
            // Files under obj count as build output, and the seeder does not copy that folder.
            File.WriteAllText(Path.Combine(bundle, "obj", "skip.cs"), "build output");
            File.WriteAllText(Path.Combine(bundle, "GalteVan.Custom.dll"), "dll1");

            BundledCustomScriptSeeder.SynchronizeBundle(bundle, project, dlls);

            Assert.Equal("a1", File.ReadAllText(Path.Combine(project, "src", "A.cs")));
            Assert.False(Directory.Exists(Path.Combine(project, "obj")));
            Assert.Equal("dll1", File.ReadAllText(Path.Combine(project, "bin", "Debug", "GalteVan.Custom.dll")));
            Assert.Equal("dll1", File.ReadAllText(Path.Combine(project, "bin", "Release", "GalteVan.Custom.dll")));

            // The user edits B; then the product ships new versions of A and B.
            File.WriteAllText(Path.Combine(project, "src", "B.cs"), "b-user");
            File.WriteAllText(Path.Combine(bundle, "src", "A.cs"), "a2");
            File.WriteAllText(Path.Combine(bundle, "src", "B.cs"), "b2");
            // A is replaced because the user never changed it. B differs from what was last
            // installed, so the user's text stays and the new version goes beside it as an update
            // copy.
            BundledCustomScriptSeeder.SynchronizeBundle(bundle, project, dlls);

            Assert.Equal("a2", File.ReadAllText(Path.Combine(project, "src", "A.cs")));
            Assert.Equal("b-user", File.ReadAllText(Path.Combine(project, "src", "B.cs")));
            Assert.Equal("b2", File.ReadAllText(Path.Combine(project, "src", "B.cs.renritro-update")));

            // Once the user takes the shipped content, the file is the product's again and the
            // update copy goes away.
            File.WriteAllText(Path.Combine(project, "src", "B.cs"), "b2");
            // B now equals the shipped content, so the update copy is removed and B belongs to the
            // product again; the next shipped change, b3, is then installed directly.
            BundledCustomScriptSeeder.SynchronizeBundle(bundle, project, dlls);
            Assert.False(File.Exists(Path.Combine(project, "src", "B.cs.renritro-update")));
            File.WriteAllText(Path.Combine(bundle, "src", "B.cs"), "b3");
            BundledCustomScriptSeeder.SynchronizeBundle(bundle, project, dlls);
            Assert.Equal("b3", File.ReadAllText(Path.Combine(project, "src", "B.cs")));
        }

        [Fact]
        public void Synchronize_RequiresPaths_AndKeepsUserFilesWhenItsStateFileIsCorrupt()
        {
            // A blank project path is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => BundledCustomScriptSeeder.SynchronizeBundle(_root, " ", "x"));

            // A corrupt state file is treated as unknown, so an existing different file is kept.
            string bundle = Path.Combine(_root, "bundle");
            string project = Path.Combine(_root, "project");
            Directory.CreateDirectory(bundle);
            Directory.CreateDirectory(project);
            File.WriteAllText(Path.Combine(bundle, "A.cs"), "shipped");
            File.WriteAllText(Path.Combine(project, "A.cs"), "mine");
            // The state file records what was last installed; unreadable JSON makes the seeder
            // treat any different existing file as the user's.
            File.WriteAllText(Path.Combine(project, ".galtevan-bundle-state.json"), "{ not json");
            BundledCustomScriptSeeder.SynchronizeBundle(bundle, project, Path.Combine(project, "bin"));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(project, "A.cs")));
            Assert.Equal("shipped", File.ReadAllText(Path.Combine(project, "A.cs.renritro-update")));

        }
    }

    /// <summary>
    /// Connections > New connection... and a connection's Edit..., through the ConnectionEditor
    /// that their window fills: the options' fields set by property name as the window's inputs
    /// set them, then Save, which stores the rows the session loads.
    /// </summary>
    [Collection("Session")]
    public class ConnectionEditorTests : IAsyncLifetime
    {
        /// <summary>
        /// Every connection a test creates is recorded here so DisposeAsync can disconnect it and
        /// remove it from the session and the database.
        /// </summary>
        private readonly List<ConnectionBase> _made = new List<ConnectionBase>();
        private KucoinStandInServer _kucoin;
        private BinanceStandInServer _binance;

        public async Task InitializeAsync()
        {
            _kucoin = await KucoinStandInServer.StartAsync();
            _binance = await BinanceStandInServer.StartAsync();
        }

        public async Task DisposeAsync()
        {
            foreach (var connection in _made)
            {
                await connection.DisconnectAsync();
                Session.Instance.ConfiguredConnections.Remove(connection);
                // ToList copies the matches first, because Accounts is changed inside the loop.
                foreach (var account in Session.Instance.Accounts.Where(x => ReferenceEquals(x.Connection, connection)).ToList())
                {
                    Session.Instance.Accounts.Remove(account);
                }
            }

            await _kucoin.DisposeAsync();
            await _binance.DisposeAsync();
            using var context = Session.Instance.DbContextFactory.GetContext();
            var ids = _made.Select(x => x.Id).ToList();
            // The options are included so their rows are loaded and deleted together with each
            // connection.
            context.Connections.RemoveRange(context.Connections.Include(x => x.Options).Where(x => ids.Contains(x.Id)));
            context.SaveChanges();
        }

        /// <summary>
        /// Sets each field by its property name, the way the dialog's inputs do; Single throws if a
        /// name is missing or appears twice.
        /// </summary>
        private static void Fill(ConnectionEditor editor, params (string Name, string Text)[] texts)
        {
            foreach (var (name, text) in texts)
            {
                editor.Fields.Single(field => field.Name == name).Text = text;
            }
        }

        private ConnectionBase Create(string providerCode, params (string Name, string Text)[] texts)
        {
            var editor = new ConnectionEditor(providerCode);
            Fill(editor, texts);
            // Save returns null on success and an error text otherwise.
            Assert.Null(editor.Save());
            // The new connection is found by name, so names must be unique; that is why the other
            // tests add a GUID to theirs.
            var connection = Session.Instance.ConfiguredConnections.Single(x => x.Name == editor.Options.Name);
            _made.Add(connection);
            return connection;
        }

        /// <summary>
        /// Checks every 20 ms, up to 500 times (about 10 seconds), then returns one last check so a
        /// late success still counts.
        /// </summary>
        private static async Task<bool> WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 500 && !condition(); i++)
            {
                await Task.Delay(20);
            }

            return condition();
        }

        [Fact]
        public async Task NewConnection_IsStoredAndListed_ConnectsToTheServerItNames_AndListsItsInstruments()
        {
            _kucoin.AddSpotSymbol(new KucoinSpotSymbol("BTC-USDT", "BTC", "USDT", 0.1m, 0.00001m, 0.00001m, 10000m, 0.1m));
            _kucoin.AddFuturesContract(new KucoinFuturesContract("XBTUSDTM", "XBT", "USDT", 0.1m, 1m, 0.001m, 100, 1000000m, 1000000m));
            _binance.AddSymbol("ETHUSDT", "ETH", "USDT");

            // ServerName points each connection at its local server; LoadFutures False keeps the
            // futures contract added above out of the instrument list.
            var kucoin = Assert.IsType<Kucoin>(Create("Kucoin", ("Name", "KuCoin stand-in"), ("ServerName", _kucoin.BaseAddress.ToString()), ("LoadFutures", "False")));
            var binance = Assert.IsType<Binance>(Create("Binance", ("Name", "Binance stand-in"), ("ServerName", _binance.RestAddress)));
            await kucoin.ConnectAsync();
            await binance.ConnectAsync();

            Assert.True(await WaitUntil(() => kucoin.IsConnected && binance.IsConnected));
            Assert.Equal(new[] { "BTC-USDT" }, (await kucoin.GetInstruments()).Cast<KucoinInstrument>().Select(x => x.Symbol));
            // The single AddSymbol shows up twice on the second exchange, once as Spot and once as
            // Futures.
            Assert.Equal(new[] { ("ETHUSDT", MarketType.Spot), ("ETHUSDT", MarketType.Futures) },
                (await binance.GetInstruments()).Cast<BinanceInstrument>().Select(x => (x.Symbol, x.Type)));
        }

        [Fact]
        public async Task EditedOptions_AreStored_AndTheConnectionTakesThemAtItsNextConnect()
        {
            // Starting a server and then disposing it yields an address nothing listens on, so the
            // first connect fails.
            var gone = await BinanceStandInServer.StartAsync();
            var address = gone.RestAddress;
            await gone.DisposeAsync();
            var connection = Create("Binance", ("Name", "Binance " + Guid.NewGuid().ToString("N")), ("ServerName", address));
            await connection.ConnectAsync();
            // Waiting for the state-change log line makes sure the failed attempt has finished
            // before editing starts.
            Assert.True(await WaitUntil(() => LogController.SnapshotLogLines().Any(x => x.Contains(connection.Name + ": connecting -> disconnected"))));

            var editor = new ConnectionEditor(connection);
            Assert.Equal(address, editor.Fields.Single(x => x.Name == "ServerName").Text);
            Fill(editor, ("Name", "Binance renamed"), ("ServerName", _binance.RestAddress));
            Assert.Null(editor.Save());
            await connection.ConnectAsync();

            Assert.True(await WaitUntil(() => connection.IsConnected));
            // The only request the live server saw is the time call, so the reconnect used the
            // edited address.
            Assert.Equal(new[] { "/api/v3/time" }, _binance.Requests);
            using var context = Session.Instance.DbContextFactory.GetContext();
            var row = context.Connections.Include(x => x.Options).Single(x => x.Id == connection.Id);
            // The new name is on the live object and in the row, and the ServerName option row
            // holds the new address.
            Assert.Equal(("Binance renamed", "Binance renamed", _binance.RestAddress), (connection.Name, row.Name, row.Options.Single(x => x.Name == "ServerName").Value));
        }

        [Fact]
        public void Credentials_AreStoredOnlyWithSaveCredentials_ElseTheConnectionKeepsThemForThisRun()
        {
            var connection = Create("Binance", ("Name", "Binance " + Guid.NewGuid().ToString("N")), ("APIKey", "key-1"), ("APISecret", "secret-1"));
            var options = (BinanceConnectionOptions)connection.Options;
            string[] Stored()
            {
                using var context = Session.Instance.DbContextFactory.GetContext();
                return context.ConnectionOptions.Where(x => x.ConnectionId == connection.Id && (x.Name == "APIKey" || x.Name == "APISecret"))
                    .OrderBy(x => x.Name).Select(x => x.Value).ToArray();
            }

            // Without SaveCredentials the key and secret have no rows in the database, yet the
            // options object still holds them.
            Assert.Empty(Stored());
            Assert.Equal(("key-1", "secret-1"), (options.APIKey, options.APISecret));

            var editor = new ConnectionEditor(connection);
            Assert.Equal("key-1", editor.Fields.Single(x => x.Name == "APIKey").Text);
            Fill(editor, ("SaveCredentials", "True"));
            Assert.Null(editor.Save());
            // Turning SaveCredentials on and saving writes both values, ordered by name: APIKey,
            // then APISecret.
            Assert.Equal(new[] { "key-1", "secret-1" }, Stored());

            editor = new ConnectionEditor(connection);
            Fill(editor, ("SaveCredentials", "False"), ("APIKey", "key-2"));
            Assert.Null(editor.Save());
            // Turning it off deletes the stored rows, while the newly typed key still reaches the
            // live options.
            Assert.Empty(Stored());
            Assert.Equal("key-2", options.APIKey);
        }

        [Fact]
        public void RithmicSystemAndGateway_ChosenByDisplayName_AreStoredAndLoaded_AndEditShowsThemAmongItsChoices()
        {
            // System and Gateway are given as display texts and must map to the enum values
            // checked below.
            var connection = Create("Rithmic", ("Name", "Rithmic " + Guid.NewGuid().ToString("N")), ("System", "Rithmic 01"), ("Gateway", "Aurora Area"));
            var options = (RithmicConnectionOptions)connection.Options;
            Assert.Equal((RithmicSystem.Rithmic01, RithmicGateway.AuroraArea), (options.System, options.Gateway));

            // The dialog's list shows the field's text as its selection only when the text is one of its choices.
            foreach (var field in new ConnectionEditor(connection).Fields.Where(x => x.Name is "System" or "Gateway"))
            {
                Assert.Contains(field.Text, field.Choices);
            }
        }

        [Fact]
        public async Task KucoinKeys_EnteredInTheDialog_LogTheConnectionIntoItsBrokerAccount()
        {
            // The server accepts only this key triple and holds a balance, so broker support
            // depends on the typed keys reaching the client.
            _kucoin.SetApiKey("key-1", "secret-1", "pass-1");
            _kucoin.SetSpotBalance("USDT", 100m);
            var kucoin = Assert.IsType<Kucoin>(Create("Kucoin", ("Name", "KuCoin " + Guid.NewGuid().ToString("N")), ("ServerName", _kucoin.BaseAddress.ToString()),
                ("APIKey", "key-1"), ("APISecret", "secret-1"), ("APIPassphrase", "pass-1")));

            await kucoin.ConnectAsync();

            // The client's Message is used as the failure text, so a failed run shows why the
            // broker login failed.
            Assert.True(kucoin.IsBrokerSupported, kucoin.Client.Message);
        }

        [Fact]
        public void Save_RefusesAnEmptyName_AndAProviderWithoutAConnectionClass_AndStoresNothing()
        {
            int Rows()
            {
                using var context = Session.Instance.DbContextFactory.GetContext();
                return context.Connections.Count();
            }

            var rows = Rows();
            var editor = new ConnectionEditor("Kucoin");
            // The Main group first, then the Connection group in its Display order; hidden options left out.
            Assert.Equal(new[] { "Name", "Data provider", "Auto connect", "Save credentials", "Load Spot", "Load Futures", "Server", "API Key", "API Secret", "API Passphrase" },
                editor.Fields.Select(x => x.DisplayName));
            // Only the provider field is read-only.
            Assert.Equal(new[] { "Data provider" }, editor.Fields.Where(x => x.IsReadOnly).Select(x => x.DisplayName));
            // A name made only of spaces counts as empty.
            Fill(editor, ("Name", " "));

            Assert.Equal("The connection needs a name.", editor.Save());
            Assert.Equal("Unknown provider TickDataLLC.", new ConnectionEditor("TickDataLLC").Save());
            // The unchanged row count shows neither refused save stored anything.
            Assert.Equal(rows, Rows());
            // Providers returns codes in a fixed order, and only for providers that have a
            // connection class.
            Assert.Equal(new[] { "DxFeed", "InteractiveBrokers", "CQG", "Binance", "Rithmic", "Kucoin", "Hyperliquid", "Tradovate", "O1Exchange", "Jupiter" },
                ConnectionEditor.Providers().Select(x => x.Code));
        }
    }
}
