/*
 * Checks the economic news calendar service against a local feed server, and checks how the chart
 * render profile is chosen. Each news test points HOME and XDG_DATA_HOME at its own temp folder
 * and points the service's static FeedUrl at a fresh server. It also clears the service's static
 * cache fields through reflection, both on start and on dispose, so these tests must run one at a
 * time and must restore all of this afterwards. Cache behaviour is proved by counting the server's
 * requests and by moving the cache file's write time back. The render tests build environment
 * snapshots and check which profile ResolveProfile returns.
 */
using System.Globalization;
using System.Reflection;
using GalteVan.Core.Enums;
using GalteVan.Core.Services;
using NewsFeedStandIn;

namespace GalteVan.Tests
{
    /// <summary>
    /// Tests that point HOME (and XDG_DATA_HOME, which LocalApplicationData follows on Linux) at a
    /// temp folder run one at a time.
    /// </summary>
    [CollectionDefinition("HomeFolder", DisableParallelization = true)]
    public class HomeFolderCollection
    {
    }

    /// <summary>
    /// EconomicNewsCalendarService against the news feed stand-in, with its disk cache in a temp
    /// home. The service keeps its cache in static fields; each test starts from an empty one.
    /// </summary>
    [Collection("HomeFolder")]
    public class EconomicNewsCalendarServiceTests : IAsyncLifetime
    {
        /// <summary>
        /// A new GUID folder for each test instance, so one test never sees another test's cache
        /// file; DisposeAsync deletes it.
        /// </summary>
        private readonly string _home = Path.Combine(Path.GetTempPath(), "GalteVanNewsTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both old values are read at construction, before InitializeAsync overwrites them, so
        /// DisposeAsync can put them back; a null value removes the variable again.
        /// </summary>
        private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
        private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// FeedUrl is static and shared by the whole process, so its value before this test changes
        /// it is kept and restored in DisposeAsync.
        /// </summary>
        private readonly string _defaultFeedUrl = EconomicNewsCalendarService.FeedUrl;
        private NewsFeedStandInServer _server = null!;

        /// <summary>
        /// Midnight at the start of the current UTC week: DayOfWeek counts Sunday as 0, so on a
        /// Wednesday this steps back 3 days. Event times are built from it, so they always fall in
        /// this week.
        /// </summary>
        private static readonly DateTime WeekStartUtc = DateTime.UtcNow.Date.AddDays(-(int)DateTime.UtcNow.Date.DayOfWeek);

        /// <summary>
        /// The test expects the cache here under the redirected home; the path must match the
        /// folder the service builds from the local data folder.
        /// </summary>
        private string CacheFile => Path.Combine(_home, ".local", "share", "GalteVan", "NewsEcon", "ff_calendar_thisweek.xml");

        public async Task InitializeAsync()
        {
            // The environment is changed before the service is reached, so the cache path the
            // service resolves lands under the temp home.
            Environment.SetEnvironmentVariable("HOME", _home);
            // GetFolderPath answers "" for a folder that does not exist, as it never is on Windows.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(_home, ".local", "share")).FullName);
            // An earlier test may have left events, a load time or a backoff in the static fields;
            // clearing them makes the first call go to the network.
            ResetSharedCache();
            _server = await NewsFeedStandInServer.StartAsync();
            // From here on, every download goes to this test's server; tests that need a failing
            // feed overwrite FeedUrl again.
            EconomicNewsCalendarService.FeedUrl = _server.FeedAddress.ToString();
        }

        public async Task DisposeAsync()
        {
            // A test that swaps servers stores the replacement in _server, so this always disposes
            // the one still running.
            await _server.DisposeAsync();
            EconomicNewsCalendarService.FeedUrl = _defaultFeedUrl;
            ResetSharedCache();
            Environment.SetEnvironmentVariable("HOME", _oldHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            // An IOException while deleting is ignored, so cleanup never fails a test.
            try { Directory.Delete(_home, true); } catch (IOException) { }
        }

        [Fact]
        public async Task GetEventsAsync_DownloadsParsesAndCachesTheWeek()
        {
            // Payrolls is day 5 at 12:30 UTC and CPI is day 2 at 08:00, so sorting by time puts
            // CPI first even though it is added second.
            var payrolls = WeekStartUtc.AddDays(5).AddHours(12.5);
            var cpi = WeekStartUtc.AddDays(2).AddHours(8);
            _server.AddEvent(new NewsFeedEvent("Non-Farm Employment Change", "USD", "High", payrolls, "180K", "175K"));
            _server.AddEvent(new NewsFeedEvent("CPI m/m", "EUR", "Medium", cpi, "0.2%", "0.3%"));
            // A tentative holiday at CPI's time; the expected titles list only two events, so the
            // service leaves this one out.
            _server.AddEvent(new NewsFeedEvent("Bank Holiday", "GBP", "Holiday", cpi, Tentative: true));

            var events = await EconomicNewsCalendarService.GetEventsAsync(1);

            Assert.Equal(new[] { "CPI m/m", "Non-Farm Employment Change" }, events.Select(e => e.Title));
            // The feed serves UTC times, and the service returns them converted to the machine's
            // local zone.
            Assert.Equal(cpi.ToLocalTime(), events[0].EventTimeLocal);
            Assert.Equal(payrolls.ToLocalTime(), events[1].EventTimeLocal);
            Assert.Equal(("EUR", "Medium", 2, "0.2%", "0.3%"), (events[0].Country, events[0].Impact, events[0].ImpactValue, events[0].Forecast, events[0].Previous));
            Assert.Equal(3, events[1].ImpactValue);
            // The downloaded feed is written to disk as well as kept in memory.
            Assert.Contains("Non-Farm Employment Change", File.ReadAllText(CacheFile));

            // A second call within the interval is answered from memory.
            Assert.Equal(2, (await EconomicNewsCalendarService.GetEventsAsync(1)).Count);
            // Both calls together made a single request, which proves the second call was answered
            // without the network.
            Assert.Equal(1, _server.RequestCount);
        }

        [Fact]
        public async Task GetEventsAsync_FromTheStandInStartedByItself_GivesTheEventsOfItsFile()
        {
            // 13.5 hours gives 13:30 UTC on day 2 of the week.
            var cpi = WeekStartUtc.AddDays(2).AddHours(13.5);
            var file = Path.Combine(_home, "events.json");
            // The events file uses lower-case property names and a UTC time; it is the only input
            // the separately started server reads.
            File.WriteAllText(file, Newtonsoft.Json.JsonConvert.SerializeObject(new[] { new { title = "CPI m/m", country = "USD", impact = "High", timeUtc = cpi, forecast = "0.3%" } }));
            // The server runs as its own process; the using declaration kills that process when
            // the test ends.
            using var standIn = new StandInProgram("NewsFeedStandIn", file);
            EconomicNewsCalendarService.FeedUrl = standIn.Address + "ff_calendar_thisweek.xml";

            // Assert.Single fails unless exactly one event comes back from the file's one entry.
            var cpiEvent = Assert.Single(await EconomicNewsCalendarService.GetEventsAsync(1));

            Assert.Equal(("CPI m/m", "USD", 3, "0.3%", cpi.ToLocalTime()), (cpiEvent.Title, cpiEvent.Country, cpiEvent.ImpactValue, cpiEvent.Forecast, cpiEvent.EventTimeLocal));
        }

        [Theory]
        [InlineData("High", 3)]
        [InlineData("Medium", 2)]
        [InlineData("Low", 1)]
        [InlineData("Holiday", 0)]
        [InlineData("Non-Economic", 0)]
        public async Task GetEventsAsync_GivesImpactValueFromImpactText(string impact, int value)
        {
            // One event in the middle of the week, so it is inside this week's range whatever its
            // impact text.
            _server.AddEvent(new NewsFeedEvent("Event", "USD", impact, WeekStartUtc.AddDays(3).AddHours(14)));

            var events = await EconomicNewsCalendarService.GetEventsAsync(1);

            // Holiday and Non-Economic both give 0, and such an event is still returned rather
            // than dropped.
            Assert.Equal(value, Assert.Single(events).ImpactValue);
        }

        [Fact]
        public async Task GetEventsAsync_UsesAFreshDiskCacheWithoutDownloading_AndAStaleOneOnlyWhenTheFeedFails()
        {
            _server.AddEvent(new NewsFeedEvent("Retail Sales m/m", "USD", "High", WeekStartUtc.AddDays(3).AddHours(12.5)));
            // An interval of 2 hours; this first call downloads the feed and writes the cache
            // file.
            await EconomicNewsCalendarService.GetEventsAsync(2);
            Assert.Equal(1, _server.RequestCount);

            // A new process: nothing in memory, the file is an hour old and the interval two hours.
            ResetSharedCache();
            File.SetLastWriteTime(CacheFile, DateTime.Now.AddHours(-1));
            Assert.Equal("Retail Sales m/m", Assert.Single(await EconomicNewsCalendarService.GetEventsAsync(2)).Title);
            // The request count is still 1, so the hour-old file was read instead of asking the
            // feed.
            Assert.Equal(1, _server.RequestCount);

            // Past the interval the feed is asked again; when it fails, the stale file answers.
            ResetSharedCache();
            // Three hours is past the two-hour interval, so the file is stale and a download must
            // be tried.
            File.SetLastWriteTime(CacheFile, DateTime.Now.AddHours(-3));
            // The server is replaced by an empty one, and the URL names a path it does not serve,
            // so the download fails.
            await _server.DisposeAsync();
            _server = await NewsFeedStandInServer.StartAsync();
            EconomicNewsCalendarService.FeedUrl = new Uri(_server.BaseAddress, "/missing.xml").ToString();
            Assert.Equal("Retail Sales m/m", Assert.Single(await EconomicNewsCalendarService.GetEventsAsync(2)).Title);
        }

        [Fact]
        public async Task GetEventsAsync_FailsWhenTheFeedFailsAndNothingIsCached()
        {
            EconomicNewsCalendarService.FeedUrl = new Uri(_server.BaseAddress, "/missing.xml").ToString();

            // With nothing in memory and no file, the failure surfaces as an
            // InvalidOperationException whose message carries the HTTP status.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => EconomicNewsCalendarService.GetEventsAsync(1));

            Assert.Contains("404", error.Message);
            // A failed download leaves no cache file behind.
            Assert.False(File.Exists(CacheFile));
        }

        [Fact]
        public async Task GetEventsAsync_After429_BacksOffSixHoursWithoutAskingTheFeed()
        {
            _server.AddEvent(new NewsFeedEvent("FOMC Statement", "USD", "High", WeekStartUtc.AddDays(3).AddHours(18)));
            // The server answers 429 even though it holds an event.
            _server.AnswerTooManyRequests();

            var rateLimited = await Assert.ThrowsAsync<InvalidOperationException>(() => EconomicNewsCalendarService.GetEventsAsync(1));
            Assert.Contains("429", rateLimited.Message);
            // The backoff deadline is read straight from the private static field, as a local
            // time.
            var nextAllowed = (DateTime)SharedField("_sharedNextAllowedRequestLocal").GetValue(null)!;
            // The deadline must be six hours ahead; the range allows up to a minute for the time
            // spent since it was set.
            Assert.InRange(nextAllowed - DateTime.Now, TimeSpan.FromHours(6) - TimeSpan.FromMinutes(1), TimeSpan.FromHours(6));

            // The feed would answer now, but the service does not ask it during the backoff.
            var backingOff = await Assert.ThrowsAsync<InvalidOperationException>(() => EconomicNewsCalendarService.GetEventsAsync(1));
            Assert.Contains("backing off", backingOff.Message);
            // Still one request: the second call failed inside the backoff without reaching the
            // server.
            Assert.Equal(1, _server.RequestCount);

            // During the backoff a stale disk copy, however old, is returned.
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            // A cache file written by hand in the feed's XML shape, with a month-day-year date and
            // a 12-hour time.
            File.WriteAllText(CacheFile, "<weeklyevents><event><title>Old</title><country>USD</country><date>01-05-2024</date><time>1:30pm</time><impact>Low</impact></event></weeklyevents>");
            // Three days old, far past the one-hour interval, yet it must still be used because
            // the feed may not be asked.
            File.SetLastWriteTime(CacheFile, DateTime.Now.AddDays(-3));
            var stale = Assert.Single(await EconomicNewsCalendarService.GetEventsAsync(1));
            // 1:30pm on 01-05-2024 is read as 5 January 2024 at 13:30 UTC, then converted to local
            // time.
            Assert.Equal(DateTime.SpecifyKind(new DateTime(2024, 1, 5, 13, 30, 0), DateTimeKind.Utc).ToLocalTime(), stale.EventTimeLocal);
            Assert.Equal(1, _server.RequestCount);
        }

        /// <summary>
        /// These names must match the service's private static fields exactly; otherwise GetField
        /// returns null, and the ! defers the failure until the field is used.
        /// </summary>
        private static FieldInfo SharedField(string name)
            => typeof(EconomicNewsCalendarService).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!;

        /// <summary>
        /// Sets all three shared fields to their empty state (no events, never loaded, no backoff),
        /// so the next call behaves like the first call in a new process.
        /// </summary>
        private static void ResetSharedCache()
        {
            SharedField("_sharedEvents").SetValue(null, new List<EconomicNewsEvent>());
            SharedField("_sharedEventsLoadedLocal").SetValue(null, DateTime.MinValue);
            SharedField("_sharedNextAllowedRequestLocal").SetValue(null, DateTime.MinValue);
        }
    }

    /// <summary>
    /// The chart render profile decision. Capture and FormatSupportLines read WPF's render tier and
    /// user32, which do not load here, so they are reached only through the program's menu.
    /// </summary>
    public class ChartRenderEnvironmentServiceTests
    {
        /// <summary>
        /// By default the snapshot is a local console session on tier 2; remote changes the session
        /// name, and lowTier sets tier 0 together with the low-tier flag.
        /// </summary>
        private static ChartRenderEnvironmentSnapshot Snapshot(bool remote = false, bool lowTier = false)
            => new("Windows", ".NET", "X64", true, 8, remote, remote ? "RDP-Tcp#3" : "Console", lowTier ? 0 : 2, lowTier, "SKElement/raster/cpu");

        [Fact]
        public void ResolveProfile_AutoPicksQualityOnALocalCapableMachine()
        {
            // Auto with no remote session, tier 2 and no slow frames gives Quality.
            Assert.Equal(ChartRenderProfile.Quality, ChartRenderEnvironmentService.ResolveProfile(ChartRenderProfile.Auto, Snapshot(), adaptiveSlowFramesActive: false));
        }

        [Theory]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        [InlineData(false, false, true)]
        public void ResolveProfile_AutoPicksPerformanceForRemoteSessionsLowTiersOrSlowFrames(bool remote, bool lowTier, bool slowFrames)
        {
            // Each row turns on exactly one of the three conditions, showing that any one of them
            // alone is enough for Performance.
            Assert.Equal(ChartRenderProfile.Performance, ChartRenderEnvironmentService.ResolveProfile(ChartRenderProfile.Auto, Snapshot(remote, lowTier), slowFrames));
        }

        [Fact]
        public void ResolveProfile_AnExplicitChoiceWinsOverDetection()
        {
            // Quality is kept even with every Performance trigger on, and Performance is kept even
            // on a capable machine.
            Assert.Equal(ChartRenderProfile.Quality, ChartRenderEnvironmentService.ResolveProfile(ChartRenderProfile.Quality, Snapshot(remote: true, lowTier: true), true));
            Assert.Equal(ChartRenderProfile.Performance, ChartRenderEnvironmentService.ResolveProfile(ChartRenderProfile.Performance, Snapshot(), false));
        }
    }
}
