/*
 * Overlays a filtered economic news calendar on the chart as stacked HUD text lines. It also
 * writes log alerts, with an optional sound, shortly before qualifying events. Each bar update
 * runs three steps in order: start a background download once the refresh time has passed, check
 * for alerts, then redraw the HUD. The redraw happens at most once per 15 seconds, unless a
 * finished download forces it sooner. The download task and the bar-update code share the event
 * list, last error and download flag under one lock, and readers copy the list before using it.
 * The same display filter feeds both the HUD and the analysis-event query, while alerts use their
 * own impact threshold and lead-time window.
 */
#region Using references

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media;
using GalteVan.Chart.Enums;
using GalteVan.Core.Attributes;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Services;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

#endregion

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// News Econ indicator.
    /// 
    /// Loads the economic calendar and overlays it as a HUD text block in local time.
    /// Optional alerts are written to the log and can play a WAV file when an event enters the lead-time window.
    /// </summary>
    public class NewsEcon : Indicator, IIndicatorAnalysisProvider
    {
        #region constants

        private const string IndicatorName = "News Econ";
        private const string IndicatorVersion = "1.0";
        /// <summary>
        /// Each HUD line is tagged with this prefix plus "." and its index, so a redraw overwrites
        /// the same tags and leftover indexes can be removed by number.
        /// </summary>
        private const string HudTagPrefix = "NewsEcon.Hud";

        /// <summary>
        /// These category names are also used as the GroupName of each property's Display
        /// attribute.
        /// </summary>
        private const string NewsFilters = "News Filters";
        private const string Alerts = "Alerts";
        private const string Visuals = "Visuals";
        private const string Diagnostics = "Diagnostics";

        #endregion

        #region private members

        /// <summary>
        /// Guards _events, _lastLoadError, _downloadInProgress and _nextHudUpdateUtc while the
        /// background download task writes them.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Keys of events that have already raised an alert, compared case-insensitively; cleared
        /// only on DataLoaded, so each key alerts at most once per load.
        /// </summary>
        private readonly HashSet<string> _alertedEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced as a whole by the download task rather than modified in place, so a copy taken
        /// under the lock stays consistent.
        /// </summary>
        private List<NewsEvent> _events = new List<NewsEvent>();
        /// <summary>
        /// Local time before which no new download starts; MinValue makes the first bar update
        /// download at once.
        /// </summary>
        private DateTime _nextDownloadLocal = System.DateTime.MinValue;
        /// <summary>
        /// UTC time of the next allowed HUD redraw; setting it to MinValue forces a redraw on the
        /// next bar update.
        /// </summary>
        private DateTime _nextHudUpdateUtc = System.DateTime.MinValue;
        /// <summary>
        /// True from the moment a download is scheduled until its task finishes, whether it
        /// succeeded or failed.
        /// </summary>
        private bool _downloadInProgress;
        /// <summary>
        /// Set on termination so bar updates stop and a download that finishes late does not
        /// replace the events.
        /// </summary>
        private bool _isTerminated;
        /// <summary>
        /// Message of the last failed download, cleared on success; the HUD shows it only while no
        /// events are loaded.
        /// </summary>
        private string _lastLoadError = string.Empty;
        /// <summary>
        /// Number of HUD lines drawn last time, used to remove tags a shorter redraw or termination
        /// leaves behind.
        /// </summary>
        private int _hudLineCount;

        #endregion

        #region properties

        [GalteVanProperty]
        [Category(NewsFilters)]
        [Display(Name = "News Period", GroupName = NewsFilters, Order = 1)]
        public NewsEconNewsPeriod NewsPeriod { get; set; }

        /// <summary>
        /// Clamped again to 1..50 when the HUD list is cut.
        /// </summary>
        [GalteVanProperty]
        [Category(NewsFilters)]
        [Range(1, 50)]
        [Display(Name = "Max Items", GroupName = NewsFilters, Order = 2)]
        public int MaxNewsItems { get; set; }

        [GalteVanProperty]
        [Category(NewsFilters)]
        [Display(Name = "US Only", GroupName = NewsFilters, Order = 3)]
        public bool USOnlyEvents { get; set; }

        [GalteVanProperty]
        [Category(NewsFilters)]
        [Display(Name = "Display Impact", GroupName = NewsFilters, Order = 4)]
        public NewsEconEventImpact DisplayEventImpact { get; set; }

        /// <summary>
        /// Clamped to 1..24 when the next download time is scheduled; the raw value is what is
        /// passed to the calendar service.
        /// </summary>
        [GalteVanProperty]
        [Category(NewsFilters)]
        [Range(1, 24)]
        [Display(Name = "Refresh Interval Hours", GroupName = NewsFilters, Order = 5)]
        public int NewsRefreshIntervalHours { get; set; }



        [GalteVanProperty]
        [Category(Alerts)]
        [Display(Name = "Alert Impact", GroupName = Alerts, Order = 10)]
        public NewsEconAlertImpact SendAlertsOnImpactType { get; set; }

        /// <summary>
        /// A value of 0 turns alerts off entirely; otherwise clamped to 0..240 minutes of lead
        /// time.
        /// </summary>
        [GalteVanProperty]
        [Category(Alerts)]
        [Range(0, 240)]
        [Display(Name = "Notify Minutes Before", GroupName = Alerts, Order = 11)]
        public int AlertWarningMinutesBefore { get; set; }

        /// <summary>
        /// Minutes after an event's start during which it stays listed and counts as active (shown
        /// with "NOW" and the active color).
        /// </summary>
        [GalteVanProperty]
        [Category(Alerts)]
        [Range(0, 300)]
        [Display(Name = "Display Minutes After", GroupName = Alerts, Order = 12)]
        public int DisplayNewsMinutesAfter { get; set; }

        /// <summary>
        /// Empty or whitespace means no sound; otherwise the path is handed to SoundPlayer, which
        /// plays WAV files.
        /// </summary>
        [GalteVanProperty]
        [Category(Alerts)]
        [Display(Name = "Alert Sound File", GroupName = Alerts, Order = 13)]
        public string AlertSoundFilePath { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "Use 24 Hour Time", GroupName = Visuals, Order = 20)]
        public bool Use24HrTimeFormat { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "Show Background", GroupName = Visuals, Order = 21)]
        public bool ShowBackground { get; set; }

        /// <summary>
        /// Percentage; divided by 100 to give the brush opacity, so 72 becomes 0.72.
        /// </summary>
        [GalteVanProperty]
        [Category(Visuals)]
        [Range(1, 100)]
        [Display(Name = "Background Opacity", GroupName = Visuals, Order = 22)]
        public int BackgroundOpacity { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Range(8, 32)]
        [Display(Name = "Font Size", GroupName = Visuals, Order = 23)]
        public int FontSize { get; set; }

        /// <summary>
        /// Vertical step added per line when drawing; at least 1 is enforced.
        /// </summary>
        [GalteVanProperty]
        [Category(Visuals)]
        [Range(1, 40)]
        [Display(Name = "Line Spacing", GroupName = Visuals, Order = 24)]
        public int LineSpacing { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Range(0, 400)]
        [Display(Name = "X Offset", GroupName = Visuals, Order = 25)]
        public int XOffset { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Range(0, 400)]
        [Display(Name = "Y Offset", GroupName = Visuals, Order = 26)]
        public int YOffset { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "Header Color", GroupName = Visuals, Order = 30)]
        public Color HeaderColor { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "High Impact Color", GroupName = Visuals, Order = 31)]
        public Color HighImpactColor { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "Medium Impact Color", GroupName = Visuals, Order = 32)]
        public Color MediumImpactColor { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "Low Impact Color", GroupName = Visuals, Order = 33)]
        public Color LowImpactColor { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "Active Event Color", GroupName = Visuals, Order = 34)]
        public Color ActiveEventColor { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "Text Color", GroupName = Visuals, Order = 35)]
        public Color TextColor { get; set; }

        [GalteVanProperty]
        [Category(Visuals)]
        [Display(Name = "Background Color", GroupName = Visuals, Order = 36)]
        public Color BackgroundColor { get; set; }

        [GalteVanProperty]
        [Category(Diagnostics)]
        [Display(Name = "Debug", GroupName = Diagnostics, Order = 100)]
        public bool Debug { get; set; }

        #endregion

        #region public methods

        /// <summary>
        /// SetDefaults fills identity and default settings. DataLoaded resets all runtime state so
        /// a reload downloads and redraws at once. Terminated stops further work and removes the
        /// drawn lines.
        /// </summary>
        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Guid = new Guid("4D280E73-3B4F-474A-A481-AEAB424DD4F2");
                Version = " V1.0";
                // Work runs only when a bar closes, so downloads, alerts and redraws happen only
                // as often as bars close.
                Calculate = CalculateMode.OnBarClose;
                IsAutoscale = false;

                NewsPeriod = NewsEconNewsPeriod.Next_24_Hours;
                MaxNewsItems = 10;
                USOnlyEvents = true;
                DisplayEventImpact = NewsEconEventImpact.High_Medium;
                NewsRefreshIntervalHours = 12;

                SendAlertsOnImpactType = NewsEconAlertImpact.High_Only;
                AlertWarningMinutesBefore = 15;
                DisplayNewsMinutesAfter = 20;
                AlertSoundFilePath = string.Empty;

                Use24HrTimeFormat = false;
                ShowBackground = true;
                BackgroundOpacity = 72;
                FontSize = 12;
                LineSpacing = 18;
                XOffset = 300;
                YOffset = 18;
                HeaderColor = Colors.DeepSkyBlue;
                HighImpactColor = Color.FromRgb(255, 90, 90);
                MediumImpactColor = Color.FromRgb(255, 198, 94);
                LowImpactColor = Color.FromRgb(170, 210, 255);
                ActiveEventColor = Color.FromRgb(80, 255, 150);
                TextColor = Colors.White;
                BackgroundColor = Colors.Black;
                Debug = false;
            }
            else if (State == State.DataLoaded)
            {
                ClearDebug();
                _isTerminated = false;
                _events = new List<NewsEvent>();
                _alertedEvents.Clear();
                _nextDownloadLocal = System.DateTime.MinValue;
                _nextHudUpdateUtc = System.DateTime.MinValue;
                _lastLoadError = string.Empty;
                _downloadInProgress = false;
                _hudLineCount = 0;
            }
            else if (State == State.Terminated)
            {
                // Set before removing lines so a download task still running discards its result
                // instead of writing it.
                _isTerminated = true;
                RemoveHudLines();
            }
        }

        public override void OnBarUpdate()
        {
            if (_isTerminated)
                return;

            // Uses the wall clock, not the bar's time, so historical bars are all evaluated
            // against the present moment.
            DateTime nowLocal = System.DateTime.Now;

            StartNewsDownloadIfNeeded(nowLocal);
            TryWarnForUpcomingEvents(nowLocal);
            UpdateHudIfNeeded(nowLocal);
        }

        #endregion

        #region private methods

        private void StartNewsDownloadIfNeeded(DateTime nowLocal)
        {
            // Skips while a download is running or before the scheduled time.
            if (_downloadInProgress || nowLocal < _nextDownloadLocal)
                return;

            _downloadInProgress = true;
            // Scheduled before the task starts, so a failed download also waits the full interval;
            // with 12 hours and a 09:00 start, the next try is at 21:00.
            _nextDownloadLocal = nowLocal.AddHours(ClampInt(NewsRefreshIntervalHours, 1, 24));

            // Runs the download off the bar-update thread; its results reach the indicator only
            // through the locked fields.
            Task.Run(() =>
            {
                List<NewsEvent> newEvents = new List<NewsEvent>();
                string error = string.Empty;

                try
                {
                    newEvents = DownloadNewsEvents();
                }
                catch (Exception ex)
                {
                    // Only the message is kept; an empty message counts as success in the check
                    // below.
                    error = ex.Message;
                }

                lock (_sync)
                {
                    // A failure keeps the previously loaded events and only records the error;
                    // nothing is written after termination.
                    if (!_isTerminated && string.IsNullOrWhiteSpace(error))
                    {
                        _events = newEvents;
                        _lastLoadError = string.Empty;
                    }
                    else if (!_isTerminated)
                    {
                        _lastLoadError = error;
                    }

                    _downloadInProgress = false;
                    // Forces the next bar update to redraw so the new events or error appear
                    // without waiting for the throttle.
                    _nextHudUpdateUtc = System.DateTime.MinValue;
                }

                if (Debug)
                {
                    string debugMessage = string.IsNullOrWhiteSpace(error)
                        ? $"NewsEcon loaded {newEvents.Count} events."
                        : "NewsEcon download failed: " + error;

                    Ctx.Log.Debug(debugMessage);
                }
            });
        }

        /// <summary>
        /// Copies each service event into the private NewsEvent type so the rest of the class works
        /// on its own objects.
        /// </summary>
        private List<NewsEvent> DownloadNewsEvents()
        {
            IReadOnlyList<EconomicNewsEvent> sourceEvents = EconomicNewsCalendarService.GetEvents(NewsRefreshIntervalHours);

            return sourceEvents
                .Select(newsEvent => new NewsEvent
                {
                    Id = newsEvent.Id,
                    Title = newsEvent.Title,
                    Country = newsEvent.Country,
                    Impact = newsEvent.Impact,
                    ImpactValue = newsEvent.ImpactValue,
                    Forecast = newsEvent.Forecast,
                    Previous = newsEvent.Previous,
                    EventTimeLocal = newsEvent.EventTimeLocal
                })
                .ToList();
        }

        private void UpdateHudIfNeeded(DateTime nowLocal)
        {
            DateTime nowUtc = System.DateTime.UtcNow;

            // Throttle check; bar updates inside the 15-second window leave the HUD as it is.
            if (nowUtc < _nextHudUpdateUtc)
                return;

            List<NewsEvent> events;
            string lastError;
            bool loading;

            lock (_sync)
            {
                // Snapshot taken under the lock so filtering and drawing run without holding it.
                events = _events.ToList();
                lastError = _lastLoadError;
                loading = _downloadInProgress;
            }

            List<HudLine> lines = BuildHudLines(events, nowLocal, loading, lastError);
            DrawHud(lines, nowLocal);
            _nextHudUpdateUtc = nowUtc.AddSeconds(15);
        }

        /// <summary>
        /// Always starts with two header lines, then adds either one status line or one line per
        /// matching event.
        /// </summary>
        private List<HudLine> BuildHudLines(IReadOnlyList<NewsEvent> allEvents, DateTime nowLocal, bool loading, string lastError)
        {
            List<HudLine> lines = new List<HudLine>
            {
                new HudLine("News Econ - FairEconomy.media (local time)", HeaderColor),
                new HudLine(BuildColumnHeader(), HeaderColor)
            };

            // The loading message appears only when nothing is loaded yet; during a refresh the
            // existing events stay on screen.
            if (loading && allEvents.Count == 0)
            {
                lines.Add(new HudLine("Loading economic calendar...", TextColor));
                return lines;
            }

            // An error is shown only when no events exist; otherwise the older events keep
            // showing.
            if (!string.IsNullOrWhiteSpace(lastError) && allEvents.Count == 0)
            {
                lines.Add(new HudLine("Calendar load failed: " + TrimTo(lastError, 86), HighImpactColor));
                return lines;
            }

            // Keeps the order returned by the service; no sorting happens here before the item cap
            // is applied.
            List<NewsEvent> filteredEvents = FilterEvents(allEvents, nowLocal)
                .Take(ClampInt(MaxNewsItems, 1, 50))
                .ToList();

            if (filteredEvents.Count == 0)
            {
                lines.Add(new HudLine("No matching news events.", TextColor));
                return lines;
            }

            foreach (NewsEvent newsEvent in filteredEvents)
            {
                lines.Add(new HudLine(FormatEventLine(newsEvent, nowLocal), ResolveEventColor(newsEvent, nowLocal)));
            }

            return lines;
        }

        /// <summary>
        /// Lazy filter shared with GetRecentAnalysisEvents. The window starts
        /// DisplayNewsMinutesAfter before now, so with 10:00 and 20 minutes it starts at 09:40, and
        /// it ends at the period end.
        /// </summary>
        private IEnumerable<NewsEvent> FilterEvents(IEnumerable<NewsEvent> allEvents, DateTime nowLocal)
        {
            DateTime start = nowLocal.AddMinutes(-ClampInt(DisplayNewsMinutesAfter, 0, 300));
            DateTime end = ResolveDisplayEnd(nowLocal);
            int displayThreshold = GetDisplayThreshold(DisplayEventImpact);

            foreach (NewsEvent newsEvent in allEvents)
            {
                // Country must equal "USD", ignoring case, when US-only is on.
                if (USOnlyEvents && !newsEvent.Country.Equals("USD", StringComparison.OrdinalIgnoreCase))
                    continue;

                // A threshold of 0 keeps every impact level.
                if (newsEvent.ImpactValue < displayThreshold)
                    continue;

                // Both window bounds are inclusive.
                if (newsEvent.EventTimeLocal < start || newsEvent.EventTimeLocal > end)
                    continue;

                yield return newsEvent;
            }
        }

        private DateTime ResolveDisplayEnd(DateTime nowLocal)
        {
            switch (NewsPeriod)
            {
                case NewsEconNewsPeriod.Today:
                    // End of the current local day: midnight tomorrow minus one tick.
                    return nowLocal.Date.AddDays(1).AddTicks(-1);

                case NewsEconNewsPeriod.All_Week:
                    // Days since Monday: Sunday (0) gives 6, Monday (1) gives 0, Wednesday (3)
                    // gives 2; the window then ends at the last tick of Sunday.
                    int mondayOffset = ((int)nowLocal.DayOfWeek + 6) % 7;
                    DateTime weekStart = nowLocal.Date.AddDays(-mondayOffset);
                    return weekStart.AddDays(7).AddTicks(-1);

                default:
                    // Covers Next_24_Hours and any other period value: now plus 24 hours.
                    return nowLocal.AddHours(24);
            }
        }

        /// <summary>
        /// Spacing lines up with the padded columns built in FormatEventLine; the FX column appears
        /// only when other currencies can show.
        /// </summary>
        private string BuildColumnHeader()
        {
            return USOnlyEvents
                ? "Time       Impact  Event (prev / forecast)"
                : "Time       Impact  FX   Event (prev / forecast)";
        }

        private string FormatEventLine(NewsEvent newsEvent, DateTime nowLocal)
        {
            // "h:mm tt" gives 12-hour time with the current culture's AM/PM designator.
            string timeText = Use24HrTimeFormat
                ? newsEvent.EventTimeLocal.ToString("HH:mm", CultureInfo.CurrentCulture)
                : newsEvent.EventTimeLocal.ToString("h:mm tt", CultureInfo.CurrentCulture);

            string impact = FormatImpact(newsEvent.ImpactValue);
            string active = IsActiveEvent(newsEvent, nowLocal) ? "NOW " : string.Empty;
            string currency = USOnlyEvents ? string.Empty : newsEvent.Country.PadRight(4);
            string details = BuildEventDetails(newsEvent);

            // Time is padded to 10 characters and impact to 6, followed by the optional "NOW "
            // marker and the currency padded to 4. The whole line is cut to 110 characters.
            return TrimTo($"{timeText,-10} {impact,-6} {active}{currency}{details}", 110);
        }

        /// <summary>
        /// Appends " (previous / forecast)" when either value is present, so Previous "0.3%" with a
        /// blank Forecast gives "Title (0.3% / )".
        /// </summary>
        private string BuildEventDetails(NewsEvent newsEvent)
        {
            StringBuilder sb = new StringBuilder(newsEvent.Title ?? string.Empty);

            string previous = CleanValue(newsEvent.Previous);
            string forecast = CleanValue(newsEvent.Forecast);

            if (!string.IsNullOrWhiteSpace(previous) || !string.IsNullOrWhiteSpace(forecast))
            {
                sb.Append(" (");
                sb.Append(previous);
                sb.Append(" / ");
                sb.Append(forecast);
                sb.Append(')');
            }

            return sb.ToString();
        }

        private void DrawHud(IReadOnlyList<HudLine> lines, DateTime nowLocal)
        {
            // Without a background, both background and border use transparent brushes.
            Brush backgroundBrush = ShowBackground
                ? CreateBrush(BackgroundColor, ClampInt(BackgroundOpacity, 1, 100) / 100.0)
                : Brushes.Transparent;

            Brush borderBrush = ShowBackground
                ? CreateBrush(Color.FromRgb(48, 48, 48), 1.0)
                : Brushes.Transparent;

            // Line i is drawn at YOffset + i * LineSpacing; with defaults 18 and 18, the third
            // line (i = 2) sits at 54.
            for (int i = 0; i < lines.Count; i++)
            {
                Ctx.Drawing.HudText(
                    HudTagPrefix + "." + i,
                    lines[i].Text,
                    ChartHudAnchor.TopLeft,
                    XOffset,
                    YOffset + (i * Math.Max(1, LineSpacing)),
                    CreateBrush(lines[i].Color, 1.0),
                    backgroundBrush,
                    borderBrush,
                    "Consolas",
                    Math.Max(8, FontSize),
                    1.0,
                    4.0,
                    null,
                    500);
            }

            // Removes tags left over from an earlier draw that had more lines.
            for (int i = lines.Count; i < _hudLineCount; i++)
                Ctx.Drawing.Remove(HudTagPrefix + "." + i);

            _hudLineCount = lines.Count;
            // Asks the chart to repaint its overlay so the new text becomes visible.
            Ctx.Chart.InvalidateOverlay();
        }

        private void RemoveHudLines()
        {
            // Removes exactly as many tags as the last draw created.
            for (int i = 0; i < _hudLineCount; i++)
                Ctx.Drawing.Remove(HudTagPrefix + "." + i);

            _hudLineCount = 0;
        }

        private void TryWarnForUpcomingEvents(DateTime nowLocal)
        {
            // Alerts stop here when disabled or when the lead time is 0.
            if (SendAlertsOnImpactType == NewsEconAlertImpact.Disabled || AlertWarningMinutesBefore <= 0)
                return;

            List<NewsEvent> events;

            lock (_sync)
            {
                events = _events.ToList();
            }

            int alertThreshold = GetAlertThreshold(SendAlertsOnImpactType);
            TimeSpan leadTime = TimeSpan.FromMinutes(ClampInt(AlertWarningMinutesBefore, 0, 240));

            foreach (NewsEvent newsEvent in events)
            {
                if (USOnlyEvents && !newsEvent.Country.Equals("USD", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (newsEvent.ImpactValue < alertThreshold)
                    continue;

                // An event qualifies from leadTime before its start up to its start, inclusive.
                // With 15 minutes and a 10:30 event, any bar close from 10:15 to 10:30 alerts.
                TimeSpan untilEvent = newsEvent.EventTimeLocal - nowLocal;

                if (untilEvent < TimeSpan.Zero || untilEvent > leadTime)
                    continue;

                string eventKey = newsEvent.Key;

                // HashSet.Add returns false for a key already present, so each event alerts only
                // once. A changed time, title, country or id makes a new key.
                if (!_alertedEvents.Add(eventKey))
                    continue;

                // ":t" formats the event time as the current culture's short time.
                string message = $"NewsEcon alert: {FormatImpact(newsEvent.ImpactValue)} {newsEvent.Country} {newsEvent.Title} at {newsEvent.EventTimeLocal:t}";
                Ctx.Log.Info(message);
                PlayAlertSound();
            }
        }

        private void PlayAlertSound()
        {
            if (string.IsNullOrWhiteSpace(AlertSoundFilePath))
                return;

            try
            {
                using SoundPlayer player = new SoundPlayer(AlertSoundFilePath);
                // Load or play errors are caught and logged instead of reaching the bar update.
                player.Play();
            }
            catch (Exception ex)
            {
                Ctx.Log.Error("NewsEcon alert sound error: " + ex.Message);
            }
        }

        /// <summary>
        /// Active events take the active color before impact is considered. Otherwise impact 3 or
        /// more uses high, 2 medium, 1 low, and anything else the plain text color.
        /// </summary>
        private Color ResolveEventColor(NewsEvent newsEvent, DateTime nowLocal)
        {
            if (IsActiveEvent(newsEvent, nowLocal))
                return ActiveEventColor;

            if (newsEvent.ImpactValue >= 3)
                return HighImpactColor;

            if (newsEvent.ImpactValue == 2)
                return MediumImpactColor;

            if (newsEvent.ImpactValue == 1)
                return LowImpactColor;

            return TextColor;
        }

        /// <summary>
        /// Active from the event time through DisplayNewsMinutesAfter later, inclusive. A 08:30
        /// event with 20 minutes is active 08:30 to 08:50; with 0 it is active only at exactly
        /// 08:30.
        /// </summary>
        private bool IsActiveEvent(NewsEvent newsEvent, DateTime nowLocal)
        {
            return nowLocal >= newsEvent.EventTimeLocal
                && nowLocal <= newsEvent.EventTimeLocal.AddMinutes(ClampInt(DisplayNewsMinutesAfter, 0, 300));
        }

        /// <summary>
        /// Impact choices other than the two named ones map to 0, which shows all events.
        /// </summary>
        private static int GetDisplayThreshold(NewsEconEventImpact impact) => impact switch
        {
            NewsEconEventImpact.High_Only => 3,
            NewsEconEventImpact.High_Medium => 2,
            _ => 0
        };

        /// <summary>
        /// Unmatched values map to int.MaxValue so no event passes; Disabled is also caught earlier
        /// in TryWarnForUpcomingEvents.
        /// </summary>
        private static int GetAlertThreshold(NewsEconAlertImpact impact) => impact switch
        {
            NewsEconAlertImpact.High_Only => 3,
            NewsEconAlertImpact.High_Medium => 2,
            NewsEconAlertImpact.All => 0,
            _ => int.MaxValue
        };

        private static string FormatImpact(int impactValue) => impactValue switch
        {
            3 => "High",
            2 => "Med",
            1 => "Low",
            _ => "Other"
        };

        private static string CleanValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value.Trim();
        }

        /// <summary>
        /// Null becomes empty. Longer text keeps maxLength - 3 characters plus "...", so 120
        /// characters with a limit of 110 gives 107 characters and the ellipsis.
        /// </summary>
        private static string TrimTo(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text ?? string.Empty;

            if (maxLength <= 3)
                return text.Substring(0, maxLength);

            return text.Substring(0, maxLength - 3) + "...";
        }

        private static int ClampInt(int value, int min, int max)
        {
            if (value < min)
                return min;

            return value > max ? max : value;
        }

        /// <summary>
        /// Opacity is clamped to 0..1. Freeze makes the brush immutable, which WPF requires for use
        /// on threads other than its creator.
        /// </summary>
        private static Brush CreateBrush(Color color, double opacity)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Opacity = Math.Max(0, Math.Min(1, opacity));
            brush.Freeze();
            return brush;
        }

        #endregion

        /// <summary>
        /// Returns events from the same display window as the HUD, sorted by event time and limited
        /// to 1..100 items. BarIndex is -1 because no event is tied to a bar.
        /// </summary>
        public IReadOnlyList<IndicatorAnalysisEvent> GetRecentAnalysisEvents(int maxCount)
        {
            int limit = Math.Clamp(maxCount, 1, 100);
            List<NewsEvent> events;

            lock (_sync)
            {
                events = _events.ToList();
            }

            DateTime nowLocal = System.DateTime.Now;

            return FilterEvents(events, nowLocal)
                .OrderBy(newsEvent => newsEvent.EventTimeLocal)
                .Take(limit)
                .Select(newsEvent => new IndicatorAnalysisEvent
                {
                    BarIndex = -1,
                    Time = newsEvent.EventTimeLocal,
                    Kind = IsActiveEvent(newsEvent, nowLocal) ? "Active economic news" : "Upcoming economic news",
                    Direction = "Neutral",
                    Label = newsEvent.Title,
                    Value = newsEvent.ImpactValue,
                    Details = FormatImpact(newsEvent.ImpactValue) + " impact, " + newsEvent.Country + "; " + BuildEventDetails(newsEvent)
                })
                .ToList();
        }

        #region private classes

        private sealed class NewsEvent
        {
            public string Title { get; set; } = string.Empty;
            public string Country { get; set; } = string.Empty;
            public string Impact { get; set; } = string.Empty;
            public string Forecast { get; set; } = string.Empty;
            public string Previous { get; set; } = string.Empty;
            public int Id { get; set; }
            public int ImpactValue { get; set; }
            public DateTime EventTimeLocal { get; set; }

            /// <summary>
            /// Round-trip ("O") time plus country, title and id form the key used to ensure each
            /// event alerts only once.
            /// </summary>
            public string Key => $"{EventTimeLocal:O}|{Country}|{Title}|{Id}";
        }

        /// <summary>
        /// Immutable pairing of a HUD text line with its foreground color.
        /// </summary>
        private sealed class HudLine
        {
            public HudLine(string text, Color color)
            {
                Text = text;
                Color = color;
            }

            public string Text { get; }
            public Color Color { get; }
        }

        #endregion
    }
}
