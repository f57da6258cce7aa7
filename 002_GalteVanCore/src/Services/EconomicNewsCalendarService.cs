/*
 * Fetches a weekly economic-calendar XML feed, keeps its timed events sorted by local time, and
 * serves copies from a process-wide memory cache backed by a file in the user's local application
 * data folder. GetEventsAsync first checks memory and disk without waiting, then enters a one-slot
 * semaphore so only one caller downloads at a time, and checks the cache again inside it. A
 * successful download blocks further requests for ten minutes, and a 429 reply blocks them for six
 * hours. While a block lasts, cached data is served or an exception is thrown. Every list handed
 * out or stored is a fresh copy, so callers never share event objects with the cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GalteVan.Core.Services
{
    public static class EconomicNewsCalendarService
    {
        /// <summary>The weekly feed's address; FairEconomy's unless set otherwise.</summary>
        public static string FeedUrl { get; set; } = "http://nfs.faireconomy.media/ff_calendar_thisweek.xml";
        private const string IndicatorVersion = "1.0";
        private const string CacheFolderName = "NewsEcon";
        private const string CacheFileName = "ff_calendar_thisweek.xml";
        /// <summary>
        /// After a 429 reply, no download is tried for this long.
        /// </summary>
        private static readonly TimeSpan RateLimitBackoff = TimeSpan.FromHours(6);
        /// <summary>
        /// Minimum spacing after a successful download; inside this window, cached events count as
        /// fresh whatever the refresh interval.
        /// </summary>
        private static readonly TimeSpan MinimumSharedRequestGap = TimeSpan.FromMinutes(10);
        /// <summary>
        /// A fixed culture makes feed dates parse the same way under any machine regional settings.
        /// </summary>
        private static readonly CultureInfo CalendarCulture = CultureInfo.CreateSpecificCulture("en-US");
        /// <summary>
        /// Guards the three shared fields below; it is held only briefly and never across an await.
        /// </summary>
        private static readonly object SharedCacheLock = new();
        private static readonly SemaphoreSlim SharedDownloadGate = new(1, 1);
        private static List<EconomicNewsEvent> _sharedEvents = new();
        /// <summary>
        /// Holds either the download time or, for file-loaded data, the cache file's last write
        /// time.
        /// </summary>
        private static DateTime _sharedEventsLoadedLocal = DateTime.MinValue;
        /// <summary>
        /// Before this instant no download is made, and in-memory data counts as fresh.
        /// </summary>
        private static DateTime _sharedNextAllowedRequestLocal = DateTime.MinValue;

        public static IReadOnlyList<EconomicNewsEvent> GetEvents(int refreshIntervalHours)
        {
            // Blocks the calling thread until the async path finishes, with no way to cancel.
            return GetEventsAsync(refreshIntervalHours, CancellationToken.None).GetAwaiter().GetResult();
        }

        public static async Task<IReadOnlyList<EconomicNewsEvent>> GetEventsAsync(int refreshIntervalHours, CancellationToken cancellationToken = default)
        {
            var nowLocal = DateTime.Now;
            // The interval is clamped to 1..24 hours, so 0 becomes 1 hour and 48 becomes 24.
            var refreshInterval = TimeSpan.FromHours(ClampInt(refreshIntervalHours, 1, 24));

            if (TryGetCachedEvents(nowLocal, refreshInterval, allowStale: false, out var freshEvents))
            {
                return freshEvents;
            }

            await SharedDownloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The clock is read again because waiting at the gate may have taken time.
                nowLocal = DateTime.Now;

                // Another caller may have downloaded while this one waited, so the cache is
                // checked again before any request.
                if (TryGetCachedEvents(nowLocal, refreshInterval, allowStale: false, out freshEvents))
                {
                    return freshEvents;
                }

                // During a backoff, any cached data is used however old; with none, the call fails
                // without contacting the feed.
                if (IsSharedRequestBackedOff(nowLocal))
                {
                    if (TryGetCachedEvents(nowLocal, refreshInterval, allowStale: true, out var staleEvents))
                    {
                        return staleEvents;
                    }

                    throw new InvalidOperationException("FairEconomy news feed is backing off after rate limiting.");
                }

                try
                {
                    var xml = await DownloadNewsXmlAsync(nowLocal, cancellationToken).ConfigureAwait(false);
                    var events = ParseNewsEvents(xml);
                    // The load time is now, and the next request is allowed no earlier than ten
                    // minutes later.
                    StoreSharedEvents(events, nowLocal, nowLocal.Add(MinimumSharedRequestGap));
                    // Memory is updated first; a failed file write is ignored and leaves only the
                    // in-memory copy.
                    TryWriteCacheXml(xml);
                    return CloneEvents(events);
                }
                catch
                {
                    // Any download, HTTP or parse failure falls back to stale memory or file data,
                    // and the exception is rethrown only when neither exists. The clock is read
                    // afresh because the failed request may have run until the timeout.
                    if (TryGetCachedEvents(DateTime.Now, refreshInterval, allowStale: true, out var fallbackEvents))
                    {
                        return fallbackEvents;
                    }

                    throw;
                }
            }
            finally
            {
                SharedDownloadGate.Release();
            }
        }

        private static async Task<string> DownloadNewsXmlAsync(DateTime nowLocal, CancellationToken cancellationToken)
        {
            // A new client is made per call with an eight-second timeout; a timeout surfaces as an
            // exception that the caller's fallback handles.
            using var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(8)
            };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("GalteVan-NewsEcon/1.0");
            httpClient.DefaultRequestHeaders.Accept.ParseAdd("application/xml");
            httpClient.DefaultRequestHeaders.Accept.ParseAdd("text/xml");

            using var response = await httpClient.GetAsync(FeedUrl, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // The backoff is recorded under the lock before throwing, so the backoff check and
                // the cache freshness test both see it.
                lock (SharedCacheLock)
                {
                    _sharedNextAllowedRequestLocal = nowLocal.Add(RateLimitBackoff);
                }
                throw new InvalidOperationException("FairEconomy news feed rate limited GalteVan: 429 Too Many Requests.");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"FairEconomy news feed returned {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }

        private static List<EconomicNewsEvent> ParseNewsEvents(string xml)
        {
            var document = XDocument.Parse(xml);
            var events = new List<EconomicNewsEvent>();
            var id = 0;

            foreach (var node in document.Descendants("event"))
            {
                var timeText = ReadElement(node, "time");
                // Events whose time is empty or marked Tentative are dropped, because they have no
                // fixed instant.
                if (string.IsNullOrWhiteSpace(timeText) || timeText.Equals("Tentative", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!TryParseCalendarDateTime(ReadElement(node, "date"), timeText, out var eventTimeLocal))
                {
                    continue;
                }

                var impact = ReadElement(node, "impact");
                // Ids follow feed order among the kept events, so after sorting by time they need
                // not run in sequence.
                events.Add(new EconomicNewsEvent
                {
                    Id = id++,
                    Title = ReadElement(node, "title"),
                    Country = ReadElement(node, "country"),
                    Impact = impact,
                    ImpactValue = GetImpactValue(impact),
                    Forecast = ReadElement(node, "forecast"),
                    Previous = ReadElement(node, "previous"),
                    EventTimeLocal = eventTimeLocal
                });
            }

            // OrderBy is a stable sort, so events at the same time keep their feed order.
            return events
                .OrderBy(x => x.EventTimeLocal)
                .ToList();
        }

        private static bool TryParseCalendarDateTime(string date, string time, out DateTime eventTimeLocal)
        {
            eventTimeLocal = DateTime.MinValue;
            // Date and time texts are joined with a space; when both are empty the result is empty
            // and the event is skipped.
            var combined = (date + " " + time).Trim();
            if (string.IsNullOrWhiteSpace(combined))
            {
                return false;
            }

            if (!DateTime.TryParse(combined, CalendarCulture, DateTimeStyles.AllowWhiteSpaces, out var parsedUtc))
            {
                return false;
            }

            // The parsed value is taken as UTC whatever kind TryParse returned, then converted to
            // the machine's zone. For example, 13:00 UTC becomes 15:00 on a UTC+2 machine.
            eventTimeLocal = DateTime.SpecifyKind(parsedUtc, DateTimeKind.Utc).ToLocalTime();
            return true;
        }

        private static string ReadElement(XContainer node, string elementName)
        {
            // A missing element gives an empty string instead of null, so callers need no null
            // checks.
            return node.Element(elementName)?.Value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Impact is matched by case-insensitive substring with high tested first: "High Impact
        /// Expected" gives 3, "Medium" gives 2, "Low" gives 1, and anything else such as "Holiday"
        /// gives 0.
        /// </summary>
        private static int GetImpactValue(string impact)
        {
            if (impact.Contains("high", StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }

            if (impact.Contains("medium", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            if (impact.Contains("low", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return 0;
        }

        private static bool TryGetCachedEvents(DateTime nowLocal, TimeSpan refreshInterval, bool allowStale, out List<EconomicNewsEvent> events)
        {
            lock (SharedCacheLock)
            {
                // Memory is used when it is non-empty and stale data is allowed, or it is younger
                // than the interval, or the next-request time has not passed. For example, with a
                // one-hour interval, a list loaded 70 minutes ago is still served while a 429
                // backoff runs.
                if (_sharedEvents.Count > 0 &&
                    (allowStale || nowLocal - _sharedEventsLoadedLocal < refreshInterval || nowLocal < _sharedNextAllowedRequestLocal))
                {
                    events = CloneEvents(_sharedEvents);
                    return true;
                }
            }

            // Falls back to the disk file; the read and parse run outside the lock, so two callers
            // may both load it.
            if (TryReadCacheXml(nowLocal, refreshInterval, allowStale, out var cachedXml, out var cachedLoadedLocal))
            {
                var cachedEvents = ParseNewsEvents(cachedXml);
                // A file-loaded list takes the file's write time as its load time and allows a
                // request one interval after it; that instant may already have passed.
                StoreSharedEvents(cachedEvents, cachedLoadedLocal, cachedLoadedLocal.Add(refreshInterval));
                events = CloneEvents(cachedEvents);
                return true;
            }

            events = new List<EconomicNewsEvent>();
            return false;
        }

        private static bool IsSharedRequestBackedOff(DateTime nowLocal)
        {
            lock (SharedCacheLock)
            {
                return nowLocal < _sharedNextAllowedRequestLocal;
            }
        }

        private static void StoreSharedEvents(List<EconomicNewsEvent> events, DateTime loadedLocal, DateTime nextAllowedRequestLocal)
        {
            lock (SharedCacheLock)
            {
                // The lock stores its own copy, so the caller may keep changing the list it passed
                // in.
                _sharedEvents = CloneEvents(events);
                _sharedEventsLoadedLocal = loadedLocal;
                _sharedNextAllowedRequestLocal = nextAllowedRequestLocal;
            }
        }

        private static List<EconomicNewsEvent> CloneEvents(IEnumerable<EconomicNewsEvent> events)
        {
            // Each listed property is copied into a new object, one per event.
            return events.Select(x => new EconomicNewsEvent
            {
                Id = x.Id,
                Title = x.Title,
                Country = x.Country,
                Impact = x.Impact,
                ImpactValue = x.ImpactValue,
                Forecast = x.Forecast,
                Previous = x.Previous,
                EventTimeLocal = x.EventTimeLocal
            }).ToList();
        }

        private static bool TryReadCacheXml(DateTime nowLocal, TimeSpan refreshInterval, bool allowStale, out string xml, out DateTime loadedLocal)
        {
            xml = string.Empty;
            loadedLocal = DateTime.MinValue;

            try
            {
                var path = GetCacheFilePath();
                if (!File.Exists(path))
                {
                    return false;
                }

                // Freshness is measured from the file's last write time.
                loadedLocal = File.GetLastWriteTime(path);
                if (!allowStale && nowLocal - loadedLocal >= refreshInterval)
                {
                    return false;
                }

                xml = File.ReadAllText(path, Encoding.UTF8);
                // A file holding only whitespace counts as absent.
                return !string.IsNullOrWhiteSpace(xml);
            }
            catch
            {
                return false;
            }
        }

        private static void TryWriteCacheXml(string xml)
        {
            try
            {
                var path = GetCacheFilePath();
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The previous file is overwritten; any error is ignored and leaves the older file
                // or none.
                File.WriteAllText(path, xml, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private static string GetCacheFilePath()
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Resolves to the per-user local application data folder, under GalteVan/NewsEcon.
            return Path.Combine(root, "GalteVan", CacheFolderName, CacheFileName);
        }

        private static int ClampInt(int value, int min, int max)
        {
            // Returns min when value < min, max when value > max, and value otherwise.
            if (value < min)
            {
                return min;
            }

            return value > max ? max : value;
        }
    }
}
