/*
 * Computes an opening-range breakout indicator. It records the high and low of a configured daily
 * time window, then watches later bars (or a separate minute series) for a confirmed break beyond
 * that range. Each candidate is scored through AdaptiveOrbTargetEngine, and an accepted break
 * locks up to three price targets whose hits are then tracked. Primary bars drive OnBarUpdate in a
 * fixed order: session rollover, once-per-bar statistics (session and week extremes, swings, gaps,
 * volume profile), range building, outputs and drawing, breakout intelligence, and finally queued
 * confirmation candles. Confirmation-series updates only enqueue candles, while ticks drain newly
 * closed confirmation candles and check target hits. Three locks separate the confirmation queue,
 * the locked target ladder and chart drawing, which both the bar path and the tick path touch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Controls;
using GalteVan.Chart.Enums;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Attributes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;
using GalteVan.Core.MarketAnalysis;
using GalteVan.Core;
using System.Windows.Media;

namespace GalteVan.Custom.Indicators
{
    public class ORB_GalteVan : Indicator
    {
        private const string IndicatorName = "RENRITRO Intelligent Opening Range";
        private const string IndicatorVersion = "2.21";
        private const string IndicatorGuid = "A1B2C3D4-E5F6-7890-ABCD-EF1234567890";

        private const string RangeSettings = "1. Opening Range";
        private const string ConfirmationSettings = "2. Confirmation";
        private const string IntelligenceSettings = "3. Intelligence";
        private const string SessionAverageSettings = "4. Session Average";
        private const string DisplaySettings = "5. Display";

        /// <summary>
        /// Chooses the clock that the window and the session dates are measured in;
        /// ConvertToRangeTime maps every bar time into this clock before any comparison is made.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "Time Basis", GroupName = RangeSettings, Order = 0)]
        public OpeningRangeTimeBasis TimeBasis { get; set; }

        /// <summary>
        /// Hours and minutes are clamped again to 0–23 and 0–59 wherever they are used. An end at
        /// or before the start makes the window cross midnight: 18:00 to 02:00 ends at 02:00 on the
        /// next day, and equal start and end times span a full day.
        /// </summary>
        [GalteVanProperty]
        [Range(0, 23)]
        [Display(Name = "Start Hour (24h)", GroupName = RangeSettings, Order = 1)]
        public int StartHour { get; set; }

        [GalteVanProperty]
        [Range(0, 59)]
        [Display(Name = "Start Minute", GroupName = RangeSettings, Order = 2)]
        public int StartMinute { get; set; }

        [GalteVanProperty]
        [Range(0, 23)]
        [Display(Name = "End Hour (24h)", GroupName = RangeSettings, Order = 3)]
        public int EndHour { get; set; }

        [GalteVanProperty]
        [Range(0, 59)]
        [Display(Name = "End Minute", GroupName = RangeSettings, Order = 4)]
        public int EndMinute { get; set; }

        /// <summary>
        /// Selects the test inside ConfirmedOutside: a wick beyond the boundary, a close beyond the
        /// boundary plus an ATR displacement, or a plain close beyond it. The wick mode never adds
        /// a separate confirmation series.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "Breakout Confirmation", GroupName = ConfirmationSettings, Order = 10)]
        public OrbBreakoutConfirmation BreakoutConfirmation { get; set; }

        /// <summary>
        /// Zero, or a value equal to the chart bar duration within one second, keeps confirmation
        /// on the chart's own bars; any other value adds a minute series of this size at
        /// configuration.
        /// </summary>
        [GalteVanProperty]
        [Range(0, 60)]
        [Display(Name = "Close Confirmation Minutes (0 = chart)", GroupName = ConfirmationSettings, Order = 11)]
        public int ConfirmationTimeframeMinutes { get; set; }

        /// <summary>
        /// Multiplied by the primary ATR and added beyond the boundary in close-with-displacement
        /// mode; a negative value counts as zero.
        /// </summary>
        [GalteVanProperty]
        [Range(0d, 2.0d)]
        [Display(Name = "Minimum Displacement (ATR)", GroupName = ConfirmationSettings, Order = 12)]
        public double MinimumDisplacementAtr { get; set; }

        /// <summary>
        /// Baseline score that the engine's breakout quality must reach. It is raised to
        /// CounterBiasMinimumQuality when composite bias is enabled and the bias score is negative.
        /// </summary>
        [GalteVanProperty]
        [Range(0d, 100d)]
        [Display(Name = "Minimum Breakout Quality", GroupName = ConfirmationSettings, Order = 13)]
        public double MinimumBreakoutQuality { get; set; }

        [GalteVanProperty]
        [Display(Name = "Use Composite Bias", GroupName = ConfirmationSettings, Order = 14)]
        public bool UseCompositeBias { get; set; }

        [GalteVanProperty]
        [Range(0d, 100d)]
        [Display(Name = "Counter-Bias Minimum Quality", GroupName = ConfirmationSettings, Order = 15)]
        public double CounterBiasMinimumQuality { get; set; }

        /// <summary>
        /// Close checks target hits against closes only, and the tick path then does nothing. Any
        /// other value checks highs for longs, lows for shorts, and every live tick price.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "Target Cross Source", GroupName = ConfirmationSettings, Order = 16)]
        public OrbTargetCrossSource TargetCrossSource { get; set; }

        /// <summary>
        /// Capped by CurrentBar inside CalculateAtr, so early bars average fewer true ranges.
        /// </summary>
        [GalteVanProperty]
        [Range(5, 100)]
        [Display(Name = "ATR Period", GroupName = IntelligenceSettings, Order = 20)]
        public int AtrPeriod { get; set; }

        /// <summary>
        /// Bars required on each side of a pivot before it counts as a swing; values below 2 are
        /// raised to 2.
        /// </summary>
        [GalteVanProperty]
        [Range(2, 20)]
        [Display(Name = "Swing Strength", GroupName = IntelligenceSettings, Order = 21)]
        public int SwingStrength { get; set; }

        /// <summary>
        /// Swing points and gaps older than this many bars are dropped, and anchored VWAP looks
        /// back no further than this. At least 20 is enforced wherever it is read.
        /// </summary>
        [GalteVanProperty]
        [Range(20, 500)]
        [Display(Name = "Structure Lookback Bars", GroupName = IntelligenceSettings, Order = 22)]
        public int StructureLookbackBars { get; set; }

        /// <summary>
        /// Used directly as the trend-efficiency lookback (at least 5), and halved and doubled for
        /// the short and long lookbacks of CalculateMultiTimeframeDirection.
        /// </summary>
        [GalteVanProperty]
        [Range(10, 100)]
        [Display(Name = "Trend Lookback Bars", GroupName = IntelligenceSettings, Order = 23)]
        public int TrendLookbackBars { get; set; }

        [GalteVanProperty]
        [Display(Name = "Use Value Area / POC", GroupName = IntelligenceSettings, Order = 24)]
        public bool UseValueAreaTargets { get; set; }

        /// <summary>
        /// Also gates gap tracking itself: with this flag off, UpdateGapState records no new gaps
        /// and does not age out the existing ones.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "Use Fair Value Gaps", GroupName = IntelligenceSettings, Order = 25)]
        public bool UseFairValueGapTargets { get; set; }

        [GalteVanProperty]
        [Display(Name = "Use VWAP / STDEV", GroupName = IntelligenceSettings, Order = 26)]
        public bool UseVwapTargets { get; set; }

        [GalteVanProperty]
        [Display(Name = "Session MA Type", GroupName = SessionAverageSettings, Order = 30)]
        public OrbSessionMovingAverageType SessionMovingAverageType { get; set; }

        [GalteVanProperty]
        [Range(2, 200)]
        [Display(Name = "Session MA Period", GroupName = SessionAverageSettings, Order = 31)]
        public int SessionMovingAveragePeriod { get; set; }

        /// <summary>
        /// Master switch for both reference lines. A line shows only when this flag and its own
        /// include flag are both on; otherwise its plot color becomes transparent, while values are
        /// still written to the series.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "Show MA / VWAP Lines", GroupName = SessionAverageSettings, Order = 32)]
        public bool ShowSessionReferenceLines { get; set; }

        [GalteVanProperty]
        [Display(Name = "Include Session MA", GroupName = SessionAverageSettings, Order = 33)]
        public bool ShowSessionMovingAverage { get; set; }

        [GalteVanProperty]
        [Display(Name = "Include Session VWAP", GroupName = SessionAverageSettings, Order = 34)]
        public bool ShowSessionVwap { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Range Highlight", GroupName = DisplaySettings, Order = 40)]
        public bool HighlightRange { get; set; }

        /// <summary>
        /// Percent; SetRangeHighlight divides it by 100 to get the brush opacity.
        /// </summary>
        [GalteVanProperty]
        [Range(0, 100)]
        [Display(Name = "Range Highlight Opacity", GroupName = DisplaySettings, Order = 41)]
        public int HighlightOpacity { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Range Lines", GroupName = DisplaySettings, Order = 42)]
        public bool ShowActiveRangeLines { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Breakout Signals", GroupName = DisplaySettings, Order = 43)]
        public bool ShowOuterArrows { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Re-entry Signals", GroupName = DisplaySettings, Order = 44)]
        public bool ShowInnerArrows { get; set; }

        /// <summary>
        /// Compact draws two locked targets; any other mode draws three.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "Target Display", GroupName = DisplaySettings, Order = 45)]
        public OrbTargetDisplayMode TargetDisplayMode { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Target Labels", GroupName = DisplaySettings, Order = 46)]
        public bool ShowTargetLabels { get; set; }

        /// <summary>
        /// When off, a finished session's drawings are removed at rollover. When on, only the
        /// newest HistoricalSessionLimit sessions are kept, and older ones are removed as new
        /// sessions are archived.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "Show Historical Sessions", GroupName = DisplaySettings, Order = 47)]
        public bool ShowHistoricalSessions { get; set; }

        [GalteVanProperty]
        [Range(1, 20)]
        [Display(Name = "Historical Session Limit", GroupName = DisplaySettings, Order = 48)]
        public int HistoricalSessionLimit { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Intelligence HUD", GroupName = DisplaySettings, Order = 49)]
        public bool ShowStatusHud { get; set; }

        /// <summary>
        /// Vertical offset of the first HUD line; the second and third lines step down from it by a
        /// spacing derived from the font size.
        /// </summary>
        [GalteVanProperty]
        [Range(0, 300)]
        [Display(Name = "HUD Top Offset", GroupName = DisplaySettings, Order = 50)]
        public int HudTopOffset { get; set; }

        /// <summary>
        /// A blank value falls back to the default family in ResolveHudFontFamily. One specific
        /// family name is rewritten at configuration by ApplyTypographyMigration.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "HUD Font Family", GroupName = DisplaySettings, Order = 51)]
        public string HudFontFamily { get; set; }

        [GalteVanProperty]
        [Range(8, 24)]
        [Display(Name = "HUD Font Size", GroupName = DisplaySettings, Order = 52)]
        public int HudFontSize { get; set; }

        [GalteVanProperty]
        [Range(8, 20)]
        [Display(Name = "Target Label Font Size", GroupName = DisplaySettings, Order = 53)]
        public int TargetLabelFontSize { get; set; }

        [Display(Name = "High Line Color", GroupName = DisplaySettings, Order = 54)]
        public System.Windows.Media.Color HighLineColor { get; set; }

        [Display(Name = "Low Line Color", GroupName = DisplaySettings, Order = 55)]
        public System.Windows.Media.Color LowLineColor { get; set; }

        [Display(Name = "Target Color", GroupName = DisplaySettings, Order = 56)]
        public System.Windows.Media.Color TargetColor { get; set; }

        /// <summary>
        /// Rounded to a whole width, with a minimum of 1, for the range lines.
        /// </summary>
        [Display(Name = "Line Thickness", GroupName = DisplaySettings, Order = 57)]
        public double LineThickness { get; set; }

        /// <summary>
        /// Range outputs are written only while RangeIsReady holds, so bars before the first valid
        /// range are left unwritten.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ORHigh { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ORLow { get; private set; } = null!;

        /// <summary>
        /// Per-bar signal: 1 or -1 for an accepted breakout, 2 or -2 when an active long or short
        /// closes back through the range midpoint, 0 otherwise. It is reset to 0 on every primary
        /// update and every tick.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Signal { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ORMidpoint { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> ORWidth { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> SessionMovingAverage { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> SessionVwap { get; private set; } = null!;

        /// <summary>
        /// Primary, secondary and tertiary hold the first three unhit targets in ladder order. They
        /// come from the locked ladder while a breakout is active and from the engine's latest list
        /// otherwise.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Series<double> PrimaryTarget { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> SecondaryTarget { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> TertiaryTarget { get; private set; } = null!;

        /// <summary>
        /// Confidence of the first unhit target, or 0 when none remains.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Series<double> TargetConfidence { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> InvalidationPrice { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> BreakoutQuality { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> CompositeBias { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> RegimeCode { get; private set; } = null!;

        /// <summary>
        /// 1 while no intelligence result exists for the bar, 0 when the engine gave no no-trade
        /// reason, and 2 to 7 according to ResolveNoTradeCode.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Series<double> NoTradeCode { get; private set; } = null!;

        /// <summary>
        /// Count of locked targets already reached; TargetsRemaining is the displayed count minus
        /// this count, never below zero.
        /// </summary>
        [Browsable(false)]
        [XmlIgnore]
        public Series<double> TargetsHit { get; private set; } = null!;

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> TargetsRemaining { get; private set; } = null!;

        private Plot _sessionMaPlot = null!;
        private Plot _sessionVwapPlot = null!;
        /// <summary>
        /// Confirmed pivots within the structure lookback. A pivot bar index is added only once,
        /// even though detection runs on every bar.
        /// </summary>
        private readonly List<PriceLevel> _swingHighs = new();
        private readonly List<PriceLevel> _swingLows = new();
        /// <summary>
        /// Open fair value gaps that have been neither filled nor aged out.
        /// </summary>
        private readonly List<GapZone> _gaps = new();
        /// <summary>
        /// Target ladder frozen when a breakout is accepted, nearest first. _hitTargetIndexes holds
        /// positions in this list, so the two must change together under _targetStateLock.
        /// </summary>
        private readonly List<AdaptiveOrbTargetZone> _lockedTargets = new();
        private readonly HashSet<int> _hitTargetIndexes = new();
        /// <summary>
        /// _targetStateLock guards the ladder and its hits, _presentationLock serialises target and
        /// HUD drawing, and _confirmationStateLock guards the confirmation queue and confirmation
        /// processing, because the bar and tick paths both reach them.
        /// </summary>
        private readonly object _targetStateLock = new();
        private readonly object _presentationLock = new();
        private readonly object _confirmationStateLock = new();
        /// <summary>
        /// Confirmation candles enqueued when the minute series updates and drained at the end of
        /// the next primary update.
        /// </summary>
        private readonly Queue<ICandle> _pendingConfirmationBars = new();
        /// <summary>
        /// The last period closes and weights, feeding the windowed WMA, VWMA and simple averages.
        /// </summary>
        private readonly Queue<double> _sessionMaPrices = new();
        private readonly Queue<double> _sessionMaVolumes = new();
        /// <summary>
        /// Volume per price level, keyed by price divided by tick size, for the current session. It
        /// becomes the previous POC and value area at rollover.
        /// </summary>
        private readonly SortedDictionary<long, double> _sessionProfile = new();
        /// <summary>
        /// One tag set per archived session, oldest first, trimmed to HistoricalSessionLimit.
        /// </summary>
        private readonly Queue<HashSet<string>> _historicalDrawTags = new();
        private HashSet<string> _currentDrawTags = new();

        /// <summary>
        /// These two hold the opening-range extremes, not the whole session. MinValue and MaxValue
        /// are the unset sentinels that ValidHighLow rejects.
        /// </summary>
        private double _sessionHigh = double.MinValue;
        private double _sessionLow = double.MaxValue;
        /// <summary>
        /// Weighted sums of typical price, its square, and weight since the range start. They give
        /// the session VWAP and its standard deviation without storing bars.
        /// </summary>
        private double _sessionPriceVolume;
        private double _sessionPriceSquaredVolume;
        private double _sessionVolume;
        private double _sessionMa;
        private double _sessionMaEma;
        private int _sessionMaCount;
        /// <summary>
        /// The previous session's range, offered as target candidates; NaN until a session with a
        /// valid range has finished.
        /// </summary>
        private double _previousOrHigh = double.NaN;
        private double _previousOrLow = double.NaN;
        private double _previousOrMidpoint = double.NaN;
        /// <summary>
        /// Extremes of every bar since the session began, promoted to the prior-session levels at
        /// rollover.
        /// </summary>
        private double _activeSessionHigh = double.MinValue;
        private double _activeSessionLow = double.MaxValue;
        private double _priorSessionHigh = double.NaN;
        private double _priorSessionLow = double.NaN;
        /// <summary>
        /// Extremes of bars before the window start in the current session. They are snapshotted
        /// into the captured pair at range start and again at range end.
        /// </summary>
        private double _overnightHigh = double.MinValue;
        private double _overnightLow = double.MaxValue;
        private double _capturedOvernightHigh = double.NaN;
        private double _capturedOvernightLow = double.NaN;
        /// <summary>
        /// Running Monday-based week extremes, copied into the prior-week pair when the week start
        /// changes.
        /// </summary>
        private double _activeWeekHigh = double.MinValue;
        private double _activeWeekLow = double.MaxValue;
        private double _priorWeekHigh = double.NaN;
        private double _priorWeekLow = double.NaN;
        private DateTime _activeWeekStart = System.DateTime.MinValue;
        /// <summary>
        /// Value area high, low and point of control from the last finished session profile.
        /// </summary>
        private double _previousVah = double.NaN;
        private double _previousVal = double.NaN;
        private double _previousPoc = double.NaN;
        /// <summary>
        /// These keep per-bar accumulation from running twice when OnBarUpdate sees the same
        /// CurrentBar again.
        /// </summary>
        private int _lastStatisticsBar = -1;
        private int _lastSessionAverageBar = -1;
        /// <summary>
        /// Primary ATR kept for confirmation candles, which have no ATR of their own; NaN until the
        /// range first gets evaluated in a session.
        /// </summary>
        private double _latestPrimaryAtr = double.NaN;
        private bool _usesSeparateConfirmationSeries;
        /// <summary>
        /// Close time of the newest confirmation candle handled; any candle closing at or before it
        /// is skipped.
        /// </summary>
        private DateTime _lastConfirmationCloseTime = System.DateTime.MinValue;
        private int _lastLoggedConfirmationCandidateDirection;
        /// <summary>
        /// Session date whose recovery has already been tried, so the candle scan runs at most once
        /// per session.
        /// </summary>
        private DateTime _rangeRecoveryAttemptedSession = System.DateTime.MinValue;
        private bool _isInRange;
        private bool _rangeWasStarted;
        /// <summary>
        /// _activeDirection is the accepted breakout (1 long, -1 short, 0 none).
        /// _latestOutsideDirection is the last direction found beyond the range, whether or not it
        /// was accepted.
        /// </summary>
        private int _activeDirection;
        private int _latestOutsideDirection;
        /// <summary>
        /// Signal raised on the confirmation path, copied into Signal[0] at the end of the next
        /// primary update and then cleared.
        /// </summary>
        private int _pendingConfirmationSignal;
        private double _latestRequiredQuality;
        /// <summary>
        /// Each side can fire once, and is re-armed only after an active breakout on that side
        /// closes back through the midpoint.
        /// </summary>
        private bool _longArmed = true;
        private bool _shortArmed = true;
        /// <summary>
        /// CurrentBar indexes of the first and last range bars; -1 means not started or not yet
        /// ended.
        /// </summary>
        private int _rangeStartBar = -1;
        private int _rangeEndBar = -1;
        private DateTime _currentSessionDate = System.DateTime.MinValue;
        /// <summary>
        /// Absolute window start and end for the current session in range time, with the end moved
        /// to the next day for overnight windows.
        /// </summary>
        private DateTime _adjustedStartTime;
        private DateTime _adjustedEndTime;
        /// <summary>
        /// Direction the ladder was locked for; when it differs from _activeDirection,
        /// UpdateLockedTarget discards the ladder.
        /// </summary>
        private int _lockedDirection;
        /// <summary>
        /// These are text keys of the last drawn HUD, range lines and targets; an unchanged key
        /// skips redrawing.
        /// </summary>
        private string _lastHudText = string.Empty;
        private string _lastRangeDrawingSignature = string.Empty;
        private string _lastTargetDrawingSignature = string.Empty;
        private bool _hasCurrentTargetDrawings;
        private bool _hasIntelligenceResult;
        private AdaptiveOrbResult _latestResult = AdaptiveOrbResult.Empty("Opening range is not ready.");

        /// <summary>
        /// Builds defaults and plots first, then at configuration decides whether a confirmation
        /// series is needed, adds it, migrates font settings, binds the series and clears runtime
        /// state. The confirmation choice is fixed for the whole run and read through
        /// UsesLowerTimeframeConfirmation.
        /// </summary>
        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                SetDefaults();
                CreatePlots();
            }
            else if (State == State.Configured)
            {
                _usesSeparateConfirmationSeries = ShouldUseSeparateConfirmationSeries();
                if (_usesSeparateConfirmationSeries)
                    AddDataSeries(DataSeriesType.Minute, Math.Max(1, ConfirmationTimeframeMinutes), "");

                ApplyTypographyMigration();
                // Binds the plots created with the defaults to their series, so those plots must
                // already exist at this point.
                AssignSeries();
                ResetRuntimeState();
            }
        }

        /// <summary>
        /// Secondary-series updates only enqueue a candle. Primary updates run the whole pipeline
        /// in an order the later steps rely on: rollover before any session state is read,
        /// statistics once per bar, range building before outputs, intelligence before draining
        /// confirmation candles (so they see the fresh ATR), and the pending signal last.
        /// </summary>
        public override void OnBarUpdate()
        {
            if (BarsInProgress == 1 && UsesLowerTimeframeConfirmation())
            {
                ProcessScheduledConfirmationBar();
                return;
            }

            if (BarsInProgress != 0)
                return;

            // Skips bar 0 because the helpers read at least one prior bar.
            if (CurrentBar < 1)
                return;

            DateTime loadedTime = DateTime[0];
            DateTime rangeTime = ConvertToRangeTime(loadedTime);
            // The range ends on the bar's end time, so the last bar inside the window also closes
            // it. With 1-minute bars and a 09:30–09:45 window, the 09:44 bar has a 09:45 boundary:
            // it extends the range and ends it in the same update.
            DateTime candleBoundaryTime = ConvertToRangeTime(ResolveBarBoundaryTime(loadedTime));

            TimeSpan start = new TimeSpan(ClampHour(StartHour), ClampMinute(StartMinute), 0);
            TimeSpan end = new TimeSpan(ClampHour(EndHour), ClampMinute(EndMinute), 0);
            bool overnight = end <= start;
            DateTime sessionDate = GetSessionDate(rangeTime, start, end, overnight);

            // Rollover must happen first, because it archives the old session and resets every
            // per-session field read below.
            if (sessionDate != _currentSessionDate)
                BeginNewSession(sessionDate);

            // Rebuilt on every bar from the session date, so a change of clock or window applies
            // from the next bar on.
            _adjustedStartTime = sessionDate.Date.Add(start);
            _adjustedEndTime = sessionDate.Date.Add(end);
            if (overnight)
                _adjustedEndTime = _adjustedEndTime.AddDays(1);

            bool inRange = rangeTime >= _adjustedStartTime && rangeTime < _adjustedEndTime;
            bool rangeShouldHaveEnded = candleBoundaryTime >= _adjustedEndTime;
            bool sessionRecovered = false;
            // Handles a session whose window has passed without any processed bar falling inside
            // it, rebuilding the range from the loaded candle list.
            if (rangeShouldHaveEnded && !_rangeWasStarted)
                sessionRecovered = TryRecoverOpeningRangeFromLoadedBars(sessionDate);

            // The guard keeps swings, gaps, extremes and profile volume from being counted twice
            // for the same bar.
            if (_lastStatisticsBar != CurrentBar)
            {
                UpdateSessionAndWeeklyStatistics(rangeTime);
                UpdateConfirmedStructure();
                UpdateGapState();
                AccumulateProfileBar();
                _lastStatisticsBar = CurrentBar;
            }

            // Only bars before the window start feed the overnight extremes; bars after the window
            // end do not.
            if (!inRange && rangeTime < _adjustedStartTime)
            {
                _overnightHigh = Math.Max(_overnightHigh, High[0]);
                _overnightLow = Math.Min(_overnightLow, Low[0]);
            }

            // A bar entering the window for the first time starts the range and seeds it from this
            // bar.
            if (inRange && !_isInRange)
                StartOpeningRange();

            if (inRange)
            {
                _sessionHigh = Math.Max(_sessionHigh, High[0]);
                _sessionLow = Math.Min(_sessionLow, Low[0]);
                SetRangeHighlight();
            }
            else
            {
                // Outside the window the background highlight is cleared on every bar.
                BackBrushAll = null;
            }

            // VWAP and the session average start at the range start and then run for the rest of
            // the session.
            if (_rangeWasStarted && rangeTime >= _adjustedStartTime)
                UpdateSessionAverages();

            // The overnight extremes are captured again at range end, replacing the snapshot taken
            // at range start.
            if (rangeShouldHaveEnded && _isInRange)
            {
                _isInRange = false;
                _rangeEndBar = CurrentBar;
                _capturedOvernightHigh = ValidHighLow(_overnightHigh, _overnightLow) ? _overnightHigh : double.NaN;
                _capturedOvernightLow = ValidHighLow(_overnightHigh, _overnightLow) ? _overnightLow : double.NaN;
            }

            WriteRangeOutputs();
            DrawRange();
            Signal[0] = 0;

            // Breakout evaluation runs only once the range is over and valid; otherwise every
            // intelligence output is cleared, along with the target drawings.
            if (rangeShouldHaveEnded && RangeIsReady())
                UpdateBreakoutIntelligence();
            else
                ClearIntelligenceOutputs();

            // Recovered ranges replay confirmation candles that closed before recovery, so
            // breakouts already confirmed in loaded data still get evaluated.
            if (sessionRecovered && UsesLowerTimeframeConfirmation())
                ReplayClosedConfirmationBarsForRecoveredRange();

            ProcessQueuedConfirmationBars();

            // A breakout accepted on the confirmation path replaces whatever value the primary
            // pass wrote into Signal[0] for this bar.
            if (_pendingConfirmationSignal != 0)
                Signal[0] = _pendingConfirmationSignal;
            _pendingConfirmationSignal = 0;

            DrawStatusHud();
        }

        /// <summary>
        /// Ticks with a missing, non-finite or non-positive close are ignored. Otherwise the tick
        /// drains newly closed confirmation candles and, with an active breakout, checks target
        /// hits at the tick price, redrawing only when a target is newly hit.
        /// </summary>
        public override void OnTickUpdate(ICandle candle, ICandle tick)
        {
            if (tick == null || !double.IsFinite(tick.C) || tick.C <= 0)
                return;

            Signal[0] = 0;
            if (UsesLowerTimeframeConfirmation())
                ProcessLatestClosedConfirmationBars();

            if (_activeDirection == 0)
                return;

            // Close mode leaves target checks to bar and confirmation-candle closes.
            bool newHit = TargetCrossSource != OrbTargetCrossSource.Close && UpdateTargetHitState(tick.C);
            if (!newHit)
                return;

            RefreshLiveTargetPresentation();
        }

        /// <summary>
        /// Default window is 09:30–09:45 on the New York clock, with close-plus-ATR confirmation on
        /// 1-minute candles.
        /// </summary>
        private void SetDefaults()
        {
            Name = IndicatorName;
            Version = IndicatorVersion;
            Guid = new Guid(IndicatorGuid);
            TimeBasis = OpeningRangeTimeBasis.NewYork;
            StartHour = 9;
            StartMinute = 30;
            EndHour = 9;
            EndMinute = 45;
            BreakoutConfirmation = OrbBreakoutConfirmation.CloseWithDisplacement;
            ConfirmationTimeframeMinutes = 1;
            MinimumDisplacementAtr = 0.10d;
            MinimumBreakoutQuality = 48d;
            UseCompositeBias = true;
            CounterBiasMinimumQuality = 64d;
            TargetCrossSource = OrbTargetCrossSource.Close;
            AtrPeriod = 14;
            SwingStrength = 3;
            StructureLookbackBars = 120;
            TrendLookbackBars = 20;
            UseValueAreaTargets = true;
            UseFairValueGapTargets = true;
            UseVwapTargets = true;
            SessionMovingAverageType = OrbSessionMovingAverageType.VWMA;
            SessionMovingAveragePeriod = 20;
            ShowSessionReferenceLines = false;
            ShowSessionMovingAverage = true;
            ShowSessionVwap = true;
            HighlightRange = true;
            HighlightOpacity = 20;
            ShowActiveRangeLines = true;
            ShowOuterArrows = true;
            ShowInnerArrows = false;
            TargetDisplayMode = OrbTargetDisplayMode.Extended;
            ShowTargetLabels = true;
            ShowHistoricalSessions = true;
            HistoricalSessionLimit = 5;
            ShowStatusHud = true;
            HudTopOffset = 56;
            HudFontFamily = "Segoe UI Semibold";
            HudFontSize = 13;
            TargetLabelFontSize = 12;
            HighLineColor = System.Windows.Media.Colors.SteelBlue;
            LowLineColor = System.Windows.Media.Colors.DarkOrange;
            TargetColor = System.Windows.Media.Colors.DeepSkyBlue;
            LineThickness = 2;
        }

        /// <summary>
        /// Applies only when the stored HUD font equals one specific family name. That name is
        /// replaced by the default family, and each font size is raised by one only if it still
        /// holds 12 or 11.
        /// </summary>
        private void ApplyTypographyMigration()
        {
            if (!string.Equals(HudFontFamily, "Bahnschrift SemiBold", StringComparison.OrdinalIgnoreCase))
                return;

            HudFontFamily = "Segoe UI Semibold";

            if (HudFontSize == 12)
                HudFontSize = 13;

            if (TargetLabelFontSize == 11)
                TargetLabelFontSize = 12;
        }

        /// <summary>
        /// The two plots are created with their default colours; UpdatePlotVisibility later
        /// switches each between that colour and transparent.
        /// </summary>
        private void CreatePlots()
        {
            _sessionMaPlot = NewPlot("Session MA", System.Windows.Media.Colors.Gold, 1.0);
            _sessionVwapPlot = NewPlot("Session VWAP", System.Windows.Media.Colors.MediumPurple, 1.0);
            AddPanePlot(_sessionMaPlot);
            AddPanePlot(_sessionVwapPlot);
        }

        private static Plot NewPlot(string name, System.Windows.Media.Color color, double thickness)
        {
            return new Plot
            {
                Name = name,
                Color = color,
                Thickness = thickness,
                LineType = PlotLineType.Solid,
                ChartType = PlotChartType.Line
            };
        }

        private void AssignSeries()
        {
            ORHigh = AddNamedSeries("OR High");
            ORLow = AddNamedSeries("OR Low");
            Signal = AddNamedSeries("ORB Signal");
            ORMidpoint = AddNamedSeries("OR Midpoint");
            ORWidth = AddNamedSeries("OR Width");
            SessionMovingAverage = AddNamedSeries("Session MA", _sessionMaPlot);
            SessionVwap = AddNamedSeries("Session VWAP", _sessionVwapPlot);
            PrimaryTarget = AddNamedSeries("Adaptive Primary Target");
            SecondaryTarget = AddNamedSeries("Adaptive Secondary Target");
            TertiaryTarget = AddNamedSeries("Adaptive Tertiary Target");
            TargetConfidence = AddNamedSeries("Adaptive Target Confidence");
            InvalidationPrice = AddNamedSeries("ORB Invalidation");
            BreakoutQuality = AddNamedSeries("ORB Breakout Quality");
            CompositeBias = AddNamedSeries("ORB Composite Bias");
            RegimeCode = AddNamedSeries("ORB Regime Code");
            NoTradeCode = AddNamedSeries("ORB No Trade Code");
            TargetsHit = AddNamedSeries("ORB Targets Hit");
            TargetsRemaining = AddNamedSeries("ORB Targets Remaining");
        }

        private Series<double> AddNamedSeries(string name)
        {
            Series<double> series = new() { Name = name };
            AddSeries(series);
            return series;
        }

        /// <summary>
        /// Also makes the series the plot's data source, so values written to the series are what
        /// the plot draws.
        /// </summary>
        private Series<double> AddNamedSeries(string name, Plot plot)
        {
            Series<double> series = new() { Name = name };
            AddSeries(series);
            plot.DataSource = series;
            return series;
        }

        /// <summary>
        /// Clears session tracking, drawing keys, the latest result and the confirmation queue.
        /// Swing, gap, profile and prior-session values are not cleared here.
        /// </summary>
        private void ResetRuntimeState()
        {
            _currentSessionDate = System.DateTime.MinValue;
            _activeWeekStart = System.DateTime.MinValue;
            _lastStatisticsBar = -1;
            _lastSessionAverageBar = -1;
            _currentDrawTags = new HashSet<string>();
            _lastHudText = string.Empty;
            _lastRangeDrawingSignature = string.Empty;
            _lastTargetDrawingSignature = string.Empty;
            _hasCurrentTargetDrawings = false;
            _hasIntelligenceResult = false;
            _latestResult = AdaptiveOrbResult.Empty("Opening range is not ready.");
            _lastConfirmationCloseTime = System.DateTime.MinValue;
            _rangeRecoveryAttemptedSession = System.DateTime.MinValue;
            _lastLoggedConfirmationCandidateDirection = 0;
            lock (_confirmationStateLock)
                _pendingConfirmationBars.Clear();
        }

        /// <summary>
        /// Closes out the previous session, if any, before resetting per-session state. The
        /// finished profile becomes the previous value area, valid session extremes become the
        /// prior-session levels, a ready range becomes the previous-range levels with its lines
        /// finalised, and its drawings are archived.
        /// </summary>
        private void BeginNewSession(DateTime sessionDate)
        {
            if (_currentSessionDate != System.DateTime.MinValue)
            {
                FinalizeSessionProfile();
                if (ValidHighLow(_activeSessionHigh, _activeSessionLow))
                {
                    _priorSessionHigh = _activeSessionHigh;
                    _priorSessionLow = _activeSessionLow;
                }

                if (RangeIsReady())
                {
                    _previousOrHigh = _sessionHigh;
                    _previousOrLow = _sessionLow;
                    _previousOrMidpoint = (_sessionHigh + _sessionLow) / 2.0;
                    // Finalises the range lines to end one bar back, which is the old session's
                    // last bar, because this runs on the first bar of the new session.
                    DrawRange(finalizeCurrentSession: true);
                }

                ArchiveCurrentDrawings();
            }

            _currentSessionDate = sessionDate;
            _sessionHigh = double.MinValue;
            _sessionLow = double.MaxValue;
            _activeSessionHigh = double.MinValue;
            _activeSessionLow = double.MaxValue;
            _overnightHigh = double.MinValue;
            _overnightLow = double.MaxValue;
            _capturedOvernightHigh = double.NaN;
            _capturedOvernightLow = double.NaN;
            _sessionProfile.Clear();
            _isInRange = false;
            _rangeWasStarted = false;
            _rangeStartBar = -1;
            _rangeEndBar = -1;
            _longArmed = true;
            _shortArmed = true;
            _activeDirection = 0;
            _latestOutsideDirection = 0;
            _pendingConfirmationSignal = 0;
            // The required quality starts at the baseline until the first evaluation raises it for
            // counter-bias.
            _latestRequiredQuality = MinimumBreakoutQuality;
            ClearLockedTarget();
            _lockedDirection = 0;
            _lastHudText = string.Empty;
            _lastRangeDrawingSignature = string.Empty;
            _lastTargetDrawingSignature = string.Empty;
            _hasCurrentTargetDrawings = false;
            _hasIntelligenceResult = false;
            _latestPrimaryAtr = double.NaN;
            _rangeRecoveryAttemptedSession = System.DateTime.MinValue;
            _lastLoggedConfirmationCandidateDirection = 0;
            ResetSessionAverages();
        }

        /// <summary>
        /// Hands the finished session's tags to the history queue, or removes them at once when
        /// history display is off. With a limit of 5, archiving a sixth session removes every
        /// drawing of the oldest one; a limit below 1 still keeps one session.
        /// </summary>
        private void ArchiveCurrentDrawings()
        {
            if (_currentDrawTags.Count == 0)
                return;

            if (!ShowHistoricalSessions)
            {
                foreach (string tag in _currentDrawTags)
                    Ctx.Drawing.Remove(tag);
            }
            else
            {
                _historicalDrawTags.Enqueue(_currentDrawTags);
                while (_historicalDrawTags.Count > Math.Max(1, HistoricalSessionLimit))
                {
                    HashSet<string> expired = _historicalDrawTags.Dequeue();
                    foreach (string tag in expired)
                        Ctx.Drawing.Remove(tag);
                }
            }

            _currentDrawTags = new HashSet<string>();
        }

        /// <summary>
        /// Seeds the range from the current bar rather than from the sentinels, and restarts the
        /// session averages so VWAP and the session average measure from the range start.
        /// </summary>
        private void StartOpeningRange()
        {
            _isInRange = true;
            _rangeWasStarted = true;
            _rangeStartBar = CurrentBar;
            _rangeEndBar = -1;
            _sessionHigh = High[0];
            _sessionLow = Low[0];
            _capturedOvernightHigh = ValidHighLow(_overnightHigh, _overnightLow) ? _overnightHigh : double.NaN;
            _capturedOvernightLow = ValidHighLow(_overnightHigh, _overnightLow) ? _overnightLow : double.NaN;

            ResetSessionAverages();
        }

        /// <summary>
        /// Rebuilds the opening range from loaded primary candles, at most once per session. It
        /// scans backward to find where the current session begins, then walks forward collecting
        /// pre-window extremes, the window high and low, and the session averages from the window
        /// start on. It returns true only when at least one window bar with a valid high and low
        /// was found.
        /// </summary>
        private bool TryRecoverOpeningRangeFromLoadedBars(DateTime sessionDate)
        {
            if (_rangeRecoveryAttemptedSession == sessionDate)
                return false;

            _rangeRecoveryAttemptedSession = sessionDate;
            IReadOnlyList<ICandle> primaryBars = Ctx?.MarketData?.GetCandles(0);
            if (primaryBars == null || primaryBars.Count == 0)
                return false;

            TimeSpan start = new TimeSpan(ClampHour(StartHour), ClampMinute(StartMinute), 0);
            TimeSpan end = new TimeSpan(ClampHour(EndHour), ClampMinute(EndMinute), 0);
            bool overnight = end <= start;

            int rangeStartBar = -1;
            int rangeEndBar = -1;
            double recoveredHigh = double.MinValue;
            double recoveredLow = double.MaxValue;
            double overnightHigh = double.MinValue;
            double overnightLow = double.MaxValue;

            // Loaded candle positions run one below CurrentBar; the limit keeps the scan within
            // both the candle list and the bars already processed.
            int historyLimit = Math.Min(CurrentBar - 1, primaryBars.Count - 1);
            if (historyLimit < 0)
                return false;

            // The current session can cross midnight, so scan backward only until
            // the first loaded bar whose preceding boundary belongs to another session.
            int sessionFirstLoadedBar = historyLimit;
            bool foundSessionBar = false;
            for (int loadedBar = historyLimit; loadedBar >= 0; loadedBar--)
            {
                ICandle candidate = primaryBars[loadedBar];
                if (candidate == null)
                    continue;

                DateTime candidateRangeTime = ConvertToRangeTime(candidate.t);
                DateTime candidateSessionDate = GetSessionDate(candidateRangeTime, start, end, overnight);
                if (candidateSessionDate == sessionDate)
                {
                    sessionFirstLoadedBar = loadedBar;
                    foundSessionBar = true;
                }
                else if (foundSessionBar)
                {
                    break;
                }
            }

            ResetSessionAverages();

            // Candles outside this session are skipped even within the found span, so only this
            // session's bars contribute.
            for (int loadedBar = sessionFirstLoadedBar; loadedBar <= historyLimit; loadedBar++)
            {
                ICandle candle = primaryBars[loadedBar];
                if (candle == null)
                    continue;

                DateTime rangeTime = ConvertToRangeTime(candle.t);
                DateTime candidateSessionDate = GetSessionDate(rangeTime, start, end, overnight);
                if (candidateSessionDate != sessionDate)
                    continue;

                // Pre-window extremes are only collected for same-day windows; with an overnight
                // window, bars before the start fall in the previous session date and never reach
                // here.
                if (!overnight && rangeTime < _adjustedStartTime)
                {
                    overnightHigh = Math.Max(overnightHigh, candle.H);
                    overnightLow = Math.Min(overnightLow, candle.L);
                }
                if (rangeTime >= _adjustedStartTime && rangeTime < _adjustedEndTime)
                {
                    recoveredHigh = Math.Max(recoveredHigh, candle.H);
                    recoveredLow = Math.Min(recoveredLow, candle.L);
                    if (rangeStartBar < 0)
                        rangeStartBar = loadedBar;
                    rangeEndBar = loadedBar;
                }

                // Every candle from the window start on feeds the averages, matching what
                // UpdateSessionAverages would have added bar by bar.
                if (rangeTime >= _adjustedStartTime)
                    AccumulateSessionAverage(candle.H, candle.L, candle.C, candle.V);
            }

            if (!ValidHighLow(recoveredHigh, recoveredLow) || rangeStartBar < 0)
            {
                // Leave _rangeWasStarted false so a genuinely incomplete opening range keeps its
                // normal prompts. A loaded session without completed range bars simply cannot be
                // recovered by this path.
                ResetSessionAverages();
                LogController.PrintDebug(
                    $"[ORB] Opening-range recovery found no {StartHour:D2}:{StartMinute:D2}-{EndHour:D2}:{EndMinute:D2} " +
                    $"bars for {sessionDate:yyyy-MM-dd}; loadedBars={primaryBars.Count:N0}.");
                return false;
            }

            _sessionHigh = recoveredHigh;
            _sessionLow = recoveredLow;
            // Candle positions are shifted up by one to the CurrentBar numbering that DrawRange
            // uses.
            _rangeStartBar = rangeStartBar + 1;
            _rangeEndBar = rangeEndBar + 1;
            _rangeWasStarted = true;
            _isInRange = false;
            _capturedOvernightHigh = ValidHighLow(overnightHigh, overnightLow) ? overnightHigh : double.NaN;
            _capturedOvernightLow = ValidHighLow(overnightHigh, overnightLow) ? overnightLow : double.NaN;

            // The range bars were accumulated directly above; prevent the normal post-range pass
            // from adding the same first bar twice after the recovery attempt completes.
            _lastSessionAverageBar = CurrentBar;
            LogController.PrintDebug(
                $"[ORB] Recovered opening range for {sessionDate:yyyy-MM-dd}: " +
                $"high={_sessionHigh}, low={_sessionLow}, bars={rangeEndBar - rangeStartBar + 1}.");
            return true;
        }

        /// <summary>
        /// Extends the session extremes and maintains a Monday-based week. When the week start
        /// changes, valid running extremes become the prior-week levels and the running pair
        /// restarts from this bar.
        /// </summary>
        private void UpdateSessionAndWeeklyStatistics(DateTime rangeTime)
        {
            _activeSessionHigh = Math.Max(_activeSessionHigh, High[0]);
            _activeSessionLow = Math.Min(_activeSessionLow, Low[0]);

            // Days back to Monday are (DayOfWeek + 6) % 7: Sunday gives 6 and Wednesday gives 2,
            // so both map to the Monday of their week.
            DateTime weekStart = rangeTime.Date.AddDays(-(((int)rangeTime.DayOfWeek + 6) % 7));
            if (_activeWeekStart == System.DateTime.MinValue)
            {
                _activeWeekStart = weekStart;
            }
            else if (weekStart != _activeWeekStart)
            {
                if (ValidHighLow(_activeWeekHigh, _activeWeekLow))
                {
                    _priorWeekHigh = _activeWeekHigh;
                    _priorWeekLow = _activeWeekLow;
                }

                _activeWeekStart = weekStart;
                _activeWeekHigh = double.MinValue;
                _activeWeekLow = double.MaxValue;
            }

            _activeWeekHigh = Math.Max(_activeWeekHigh, High[0]);
            _activeWeekLow = Math.Min(_activeWeekLow, Low[0]);
        }

        /// <summary>
        /// Feeds the current bar into the session averages at most once per CurrentBar.
        /// </summary>
        private void UpdateSessionAverages()
        {
            if (_lastSessionAverageBar == CurrentBar)
                return;

            AccumulateSessionAverage(High[0], Low[0], Close[0], Volume[0]);
            _lastSessionAverageBar = CurrentBar;
        }

        /// <summary>
        /// Weights each bar's typical price (high + low + close) / 3 by its volume. Negative volume
        /// counts as zero, and a bar without volume gets weight 1, so a volumeless feed gives a
        /// plain average of typical prices.
        /// </summary>
        private void AccumulateSessionAverage(double high, double low, double close, double volume)
        {
            double typicalPrice = (high + low + close) / 3.0;
            volume = Math.Max(0.0, volume);
            double weight = volume > 0.0 ? volume : 1.0;

            _sessionPriceVolume += typicalPrice * weight;
            _sessionPriceSquaredVolume += typicalPrice * typicalPrice * weight;
            _sessionVolume += weight;
            UpdateSessionMovingAverage(close, weight);
        }

        private void ResetSessionAverages()
        {
            _sessionPriceVolume = 0.0;
            _sessionPriceSquaredVolume = 0.0;
            _sessionVolume = 0.0;
            _sessionMa = double.NaN;
            _sessionMaEma = double.NaN;
            _sessionMaCount = 0;
            _sessionMaPrices.Clear();
            _sessionMaVolumes.Clear();
            _lastSessionAverageBar = -1;
        }

        /// <summary>
        /// Appends the close and weight, trims both queues to the period, and recomputes the
        /// selected average. EMA and RMA are seeded with the first price, and their smoothing uses
        /// the number of samples so far up to the period, so they warm up quickly instead of
        /// lagging the seed.
        /// </summary>
        private void UpdateSessionMovingAverage(double price, double volume)
        {
            int period = Math.Max(2, SessionMovingAveragePeriod);
            _sessionMaCount++;
            _sessionMaPrices.Enqueue(price);
            _sessionMaVolumes.Enqueue(volume);

            while (_sessionMaPrices.Count > period)
                _sessionMaPrices.Dequeue();
            while (_sessionMaVolumes.Count > period)
                _sessionMaVolumes.Dequeue();

            if (!double.IsFinite(_sessionMaEma))
                _sessionMaEma = price;

            int active = Math.Min(period, _sessionMaCount);
            switch (SessionMovingAverageType)
            {
                case OrbSessionMovingAverageType.EMA:
                {
                    // With period 20, the first sample has alpha 1 and equals its price, and the
                    // second has alpha 2/3; from the 20th sample on, alpha stays at 2/21.
                    double alpha = 2.0 / (active + 1.0);
                    _sessionMaEma = price * alpha + _sessionMaEma * (1.0 - alpha);
                    _sessionMa = _sessionMaEma;
                    break;
                }
                case OrbSessionMovingAverageType.RMA:
                {
                    // Wilder-style smoothing: alpha 1/active, so it becomes 1/20 once 20 samples
                    // exist.
                    double alpha = 1.0 / active;
                    _sessionMaEma = price * alpha + _sessionMaEma * (1.0 - alpha);
                    _sessionMa = _sessionMaEma;
                    break;
                }
                // Linear weights: oldest queued close weight 1 and newest weight n, so with three
                // closes 10, 11, 12 the result is (10 + 22 + 36) / 6 = 11.33.
                case OrbSessionMovingAverageType.WMA:
                {
                    double[] prices = _sessionMaPrices.ToArray();
                    double numerator = 0.0;
                    double denominator = 0.0;
                    for (int i = 0; i < prices.Length; i++)
                    {
                        double wt = i + 1;
                        numerator += prices[i] * wt;
                        denominator += wt;
                    }
                    _sessionMa = denominator > 0.0 ? numerator / denominator : price;
                    break;
                }
                // Weights are the per-bar weights from AccumulateSessionAverage, never zero, so
                // the denominator is positive once a sample exists.
                case OrbSessionMovingAverageType.VWMA:
                {
                    double[] prices = _sessionMaPrices.ToArray();
                    double[] volumes = _sessionMaVolumes.ToArray();
                    double numerator = 0.0;
                    double denominator = 0.0;
                    for (int i = 0; i < prices.Length; i++)
                    {
                        numerator += prices[i] * volumes[i];
                        denominator += volumes[i];
                    }
                    _sessionMa = denominator > 0.0 ? numerator / denominator : price;
                    break;
                }
                // Any other type is the simple mean of the queued closes.
                default:
                    _sessionMa = _sessionMaPrices.Count > 0 ? _sessionMaPrices.Average() : price;
                    break;
            }
        }

        /// <summary>
        /// Confirms a pivot strength bars back once strength bars exist on each side. With strength
        /// 3, bar 3 is a swing high only if bars 0–2 and 4–6 all have strictly lower highs; an
        /// equal high disqualifies it. Pivots older than the lookback are pruned.
        /// </summary>
        private void UpdateConfirmedStructure()
        {
            int strength = Math.Max(2, SwingStrength);
            if (CurrentBar < strength * 2)
                return;

            double center = High[strength];
            double low = Low[strength];
            bool isHigh = true;
            bool isLow = true;

            for (int i = 0; i <= strength * 2; i++)
            {
                if (i == strength)
                    continue;
                if (High[i] >= center)
                    isHigh = false;
                if (Low[i] <= low)
                    isLow = false;
            }

            int pivotBar = CurrentBar - strength;
            if (isHigh && !_swingHighs.Any(level => level.BarIndex == pivotBar))
                _swingHighs.Add(new PriceLevel(center, pivotBar));
            if (isLow && !_swingLows.Any(level => level.BarIndex == pivotBar))
                _swingLows.Add(new PriceLevel(low, pivotBar));

            int retain = Math.Max(20, StructureLookbackBars);
            int oldest = CurrentBar - retain;
            _swingHighs.RemoveAll(level => level.BarIndex < oldest);
            _swingLows.RemoveAll(level => level.BarIndex < oldest);
        }

        /// <summary>
        /// Ages out gaps, then records new three-bar gaps. A bullish gap exists when the current
        /// low is above the high two bars back: high 100 and low 101 give the zone 100–101. It is
        /// removed once a later low reaches 100 or the gap ages past the lookback.
        /// </summary>
        private void UpdateGapState()
        {
            if (!UseFairValueGapTargets || CurrentBar < 2)
                return;

            for (int i = _gaps.Count - 1; i >= 0; i--)
            {
                GapZone zone = _gaps[i];
                bool filled = zone.Direction > 0
                    ? Low[0] <= zone.Lower
                    : High[0] >= zone.Upper;

                if (filled || CurrentBar - zone.BarIndex > Math.Max(20, StructureLookbackBars))
                    _gaps.RemoveAt(i);
            }

            if (Low[0] > High[2])
                _gaps.Add(new GapZone(High[2], Low[0], 1, CurrentBar));
            if (High[0] < Low[2])
                _gaps.Add(new GapZone(High[0], Low[2], -1, CurrentBar));
        }

        /// <summary>
        /// Spreads the bar's volume evenly over every tick level it spans. With tick 0.25, low
        /// 100.10, high 100.60 and volume 100: ticks 400 to 403, so four levels get 25 each. The
        /// tiny offsets keep an exact boundary from floating error adding or losing a level.
        /// </summary>
        private void AccumulateProfileBar()
        {
            double tickSize = EffectiveTickSize();
            long lowTick = (long)Math.Floor((Math.Min(Low[0], High[0]) / tickSize) + 0.000000001);
            long highTick = (long)Math.Ceiling((Math.Max(Low[0], High[0]) / tickSize) - 0.000000001);
            long tickCount = highTick - lowTick + 1;
            // At least one unit of volume is counted, so bars without volume still shape the
            // profile.
            double barVolume = Math.Max(1.0, Volume[0]);

            if (tickCount <= 0)
                return;

            // Lower-timeframe execution charts intentionally keep calculations tiny.
            // Large OR values on those charts distribute volume across the actual bar
            // range instead of creating one weighted tick per traded tick.
            const long maximumExactProfileTicks = 512;
            if (tickCount > maximumExactProfileTicks)
            {
                long typicalTick = (long)Math.Round(((High[0] + Low[0] + Close[0]) / 3.0) / tickSize);
                AddProfileVolume(typicalTick, barVolume);
                return;
            }

            double volumePerTick = barVolume / tickCount;
            for (long tick = lowTick; tick <= highTick; tick++)
                AddProfileVolume(tick, volumePerTick);
        }

        /// <summary>
        /// Adds volume to a tick level, creating the level on first use.
        /// </summary>
        private void AddProfileVolume(long tick, double volume)
        {
            if (_sessionProfile.TryGetValue(tick, out double existing))
                _sessionProfile[tick] = existing + volume;
            else
                _sessionProfile[tick] = volume;
        }

        /// <summary>
        /// Finds the highest-volume level, then grows a value area around it until 70 percent of
        /// the volume is inside, taking the larger neighbour each step and preferring the upper
        /// side on ties. Volumes 10, 40, 30, 20 (total 100): POC is the 40 level, the upper 30 is
        /// added to reach 70, so VAL and VAH are the 40 and 30 levels.
        /// </summary>
        private void FinalizeSessionProfile()
        {
            if (_sessionProfile.Count == 0)
                return;

            KeyValuePair<long, double>[] levels = _sessionProfile.ToArray();
            double totalVolume = levels.Sum(level => level.Value);
            if (totalVolume <= 0)
                return;

            int pocIndex = 0;
            for (int i = 1; i < levels.Length; i++)
            {
                if (levels[i].Value > levels[pocIndex].Value)
                    pocIndex = i;
            }

            int upper = pocIndex;
            int lower = pocIndex;
            double included = levels[pocIndex].Value;
            double target = totalVolume * 0.70;

            while (included < target && (lower > 0 || upper < levels.Length - 1))
            {
                double lowerVolume = lower > 0 ? levels[lower - 1].Value : double.NegativeInfinity;
                double upperVolume = upper < levels.Length - 1 ? levels[upper + 1].Value : double.NegativeInfinity;
                if (upperVolume >= lowerVolume && upper < levels.Length - 1)
                    included += levels[++upper].Value;
                else if (lower > 0)
                    included += levels[--lower].Value;
            }

            double tickSize = EffectiveTickSize();
            _previousPoc = levels[pocIndex].Key * tickSize;
            _previousVal = levels[lower].Key * tickSize;
            _previousVah = levels[upper].Key * tickSize;
        }

        /// <summary>
        /// Evaluates the finished range on the primary bar. It picks a direction, scores it,
        /// accepts a breakout when chart-bar confirmation is in use, exits an active breakout that
        /// closes back through the midpoint, updates target hits, and publishes outputs and
        /// drawings.
        /// </summary>
        private void UpdateBreakoutIntelligence()
        {
            double mid = (_sessionHigh + _sessionLow) / 2.0;
            double atr = CalculateAtr();
            _latestPrimaryAtr = atr;

            bool splitConfirmation = UsesLowerTimeframeConfirmation();
            // With a separate confirmation series, chart bars never confirm a break; those flags
            // stay false and the direction comes from the confirmation path.
            bool bullOutside = !splitConfirmation && ConfirmedOutside(1, atr);
            bool bearOutside = !splitConfirmation && ConfirmedOutside(-1, atr);
            if (!splitConfirmation)
                _latestOutsideDirection = bullOutside ? 1 : bearOutside ? -1 : 0;

            // Priority: the active breakout, an armed confirmed side (long first), the last
            // outside direction from confirmation candles, then the side of the midpoint the close
            // is on.
            int direction = _activeDirection != 0
                ? _activeDirection
                : bullOutside && _longArmed
                    ? 1
                    : bearOutside && _shortArmed
                        ? -1
                        : splitConfirmation && _latestOutsideDirection != 0
                            ? _latestOutsideDirection
                        : Close[0] >= mid ? 1 : -1;

            AdaptiveOrbResult result = AdaptiveOrbTargetEngine.Evaluate(BuildEngineInput(direction, atr));
            bool counterBias = IsCounterBias(direction, result.CompositeBiasScore);
            _latestRequiredQuality = counterBias && UseCompositeBias
                ? Math.Max(MinimumBreakoutQuality, CounterBiasMinimumQuality)
                : MinimumBreakoutQuality;

            if (!splitConfirmation && _activeDirection == 0 &&
                direction > 0 && bullOutside && _longArmed && result.BreakoutQualityScore >= _latestRequiredQuality)
            {
                AcceptBreakout(1, result);
            }

            if (!splitConfirmation && _activeDirection == 0 &&
                direction < 0 && bearOutside && _shortArmed && result.BreakoutQualityScore >= _latestRequiredQuality)
            {
                AcceptBreakout(-1, result);
            }

            // An exit re-arms the same side and drops its ladder; Signal becomes 2 or -2 on that
            // bar.
            if (_activeDirection > 0 && Close[0] <= mid)
            {
                Signal[0] = 2;
                _activeDirection = 0;
                _longArmed = true;
                ClearLockedTarget();
            }
            else if (_activeDirection < 0 && Close[0] >= mid)
            {
                Signal[0] = -2;
                _activeDirection = 0;
                _shortArmed = true;
                ClearLockedTarget();
            }

            // Re-scored with the active direction so the published result and the target checks
            // follow the held position.
            if (_activeDirection != 0)
            {
                result = AdaptiveOrbTargetEngine.Evaluate(BuildEngineInput(_activeDirection, atr));
                UpdateLockedTarget();
            }

            _latestResult = result;
            _hasIntelligenceResult = true;
            WriteIntelligenceOutputs(result);
            DrawAdaptiveTargets();
        }

        private bool ConfirmedOutside(int direction, double atr)
        {
            return ConfirmedOutside(direction, atr, High[0], Low[0], Close[0]);
        }

        /// <summary>
        /// Applies the chosen confirmation test against the range boundary for the given bar
        /// values. For a long with boundary 100, ATR 2 and displacement 0.1, the
        /// close-with-displacement test needs a close of at least 100.2; the plain close test needs
        /// above 100; the wick test needs a high above 100.
        /// </summary>
        private bool ConfirmedOutside(int direction, double atr, double high, double low, double close)
        {
            double boundary = direction > 0 ? _sessionHigh : _sessionLow;
            switch (BreakoutConfirmation)
            {
                case OrbBreakoutConfirmation.WickOutside:
                    return direction > 0 ? high > boundary : low < boundary;
                case OrbBreakoutConfirmation.CloseWithDisplacement:
                    return direction > 0
                        ? close >= boundary + atr * Math.Max(0.0, MinimumDisplacementAtr)
                        : close <= boundary - atr * Math.Max(0.0, MinimumDisplacementAtr);
                default:
                    return direction > 0 ? close > boundary : close < boundary;
            }
        }

        /// <summary>
        /// A separate series is added only for close-based modes with a positive minute setting
        /// that differs from the chart bar duration by more than one second. A 5-minute chart with
        /// the default of 1 gets one; a 1-minute chart does not. An unknown chart duration also
        /// adds one.
        /// </summary>
        private bool ShouldUseSeparateConfirmationSeries()
        {
            if (ConfirmationTimeframeMinutes <= 0 || BreakoutConfirmation == OrbBreakoutConfirmation.WickOutside)
                return false;

            TimeSpan? primaryBarDuration = Ctx?.MarketData?.GetCurrentBarDuration();
            TimeSpan requested = TimeSpan.FromMinutes(Math.Max(1, ConfirmationTimeframeMinutes));
            if (primaryBarDuration.HasValue)
                return Math.Abs((primaryBarDuration.Value - requested).Ticks) > TimeSpan.FromSeconds(1).Ticks;

            return true;
        }

        /// <summary>
        /// Returns the choice fixed at configuration.
        /// </summary>
        private bool UsesLowerTimeframeConfirmation()
        {
            return _usesSeparateConfirmationSeries;
        }

        /// <summary>
        /// Queues the secondary series' latest candle for the next primary update, taken one
        /// position below CurrentBars[1] in the candle list, after dropping missing or non-positive
        /// closes.
        /// </summary>
        private void ProcessScheduledConfirmationBar()
        {
            IReadOnlyList<ICandle> bars = Ctx?.MarketData?.GetCandles(1);
            if (bars == null || bars.Count == 0 || CurrentBars == null)
                return;

            int index = CurrentBars[1] - 1;
            if (index < 0 || index >= bars.Count)
                return;

            ICandle candle = bars[index];
            if (candle == null || !double.IsFinite(candle.C) || candle.C <= 0)
                return;

            lock (_confirmationStateLock)
                _pendingConfirmationBars.Enqueue(candle);
        }

        /// <summary>
        /// Dequeues one candle at a time under the confirmation lock and processes each in arrival
        /// order, then publishes outputs and drawings once for the whole batch.
        /// </summary>
        private void ProcessQueuedConfirmationBars()
        {
            bool processed = false;
            while (true)
            {
                ICandle candle;
                lock (_confirmationStateLock)
                {
                    if (_pendingConfirmationBars.Count == 0)
                        break;
                    candle = _pendingConfirmationBars.Dequeue();
                }

                ProcessConfirmationCandle(candle, queueSignalForPrimaryBar: true, publishPresentation: false);
                processed = true;
            }

            if (processed)
                PublishConfirmationPresentation();
        }

        /// <summary>
        /// Walks back from the newest candle, collecting closed candles until one is at or before
        /// the last handled close time, then processes them oldest first. Open candles are skipped,
        /// so only completed confirmation bars can confirm a breakout.
        /// </summary>
        private void ProcessLatestClosedConfirmationBars()
        {
            IReadOnlyList<ICandle> bars = Ctx?.MarketData?.GetCandles(1);
            if (bars == null || bars.Count == 0)
                return;

            DateTime lastProcessedClose;
            lock (_confirmationStateLock)
                lastProcessedClose = _lastConfirmationCloseTime;

            var unprocessed = new List<int>();
            for (int i = bars.Count - 1; i >= 0; i--)
            {
                ICandle candle = bars[i];
                if (candle == null || !candle.IsClosed)
                    continue;
                if (candle.ct <= lastProcessedClose)
                    break;
                unprocessed.Add(i);
            }

            for (int i = unprocessed.Count - 1; i >= 0; i--)
                ProcessConfirmationCandle(bars[unprocessed[i]], queueSignalForPrimaryBar: true, publishPresentation: false);

            if (unprocessed.Count > 0)
                PublishConfirmationPresentation();
        }

        /// <summary>
        /// Reprocesses confirmation candles of this session that start at or after the window end
        /// and have already closed by the current primary bar's boundary. The handled close time is
        /// reset first so those earlier candles are not skipped, and they run sorted by close time.
        /// </summary>
        private void ReplayClosedConfirmationBarsForRecoveredRange()
        {
            IReadOnlyList<ICandle> bars = Ctx?.MarketData?.GetCandles(1);
            if (bars == null || bars.Count == 0 || _currentSessionDate == System.DateTime.MinValue)
                return;

            TimeSpan start = new TimeSpan(ClampHour(StartHour), ClampMinute(StartMinute), 0);
            TimeSpan end = new TimeSpan(ClampHour(EndHour), ClampMinute(EndMinute), 0);
            bool overnight = end <= start;
            DateTime currentPrimaryBoundary = ResolveBarBoundaryTime(DateTime[0]);
            TimeSpan fallbackConfirmationDuration = TimeSpan.FromMinutes(Math.Max(1, ConfirmationTimeframeMinutes));

            var closed = new List<ICandle>();
            foreach (ICandle candle in bars)
            {
                if (candle == null || !double.IsFinite(candle.C) || candle.C <= 0)
                    continue;

                DateTime rangeTime = ConvertToRangeTime(candle.t);
                DateTime candidateSessionDate = GetSessionDate(rangeTime, start, end, overnight);
                if (candidateSessionDate != _currentSessionDate || rangeTime < _adjustedEndTime)
                    continue;

                // A candle without a usable close time is assumed to last the configured
                // confirmation minutes.
                DateTime confirmationBoundary = candle.ct > candle.t ? candle.ct : candle.t.Add(fallbackConfirmationDuration);
                if (confirmationBoundary <= currentPrimaryBoundary)
                    closed.Add(candle);
            }

            if (closed.Count == 0)
                return;

            closed.Sort((left, right) => left.ct.CompareTo(right.ct));
            lock (_confirmationStateLock)
                _lastConfirmationCloseTime = System.DateTime.MinValue;

            foreach (ICandle candle in closed)
                ProcessConfirmationCandle(candle, queueSignalForPrimaryBar: true, publishPresentation: false);

            LogController.PrintDebug(
                $"[ORB] Replayed {closed.Count} closed confirmation bars after opening-range recovery " +
                $"for {_currentSessionDate:yyyy-MM-dd}.");
            PublishConfirmationPresentation();
        }

        /// <summary>
        /// Handles one closed confirmation candle under the confirmation lock, once per close time
        /// and only after the range has finished for the current session. With an active breakout
        /// it only checks target hits at the candle's close, high or low. Otherwise it runs the
        /// same direction, scoring and quality test as the primary path, using the candle's high,
        /// low and close.
        /// </summary>
        private void ProcessConfirmationCandle(ICandle confirmationBar, bool queueSignalForPrimaryBar, bool publishPresentation)
        {
            if (confirmationBar == null || !double.IsFinite(confirmationBar.C) || confirmationBar.C <= 0)
                return;

            lock (_confirmationStateLock)
            {
                // The close time is recorded only after the range checks pass, so candles arriving
                // before the range is ready can still be processed later.
                if (confirmationBar.ct <= _lastConfirmationCloseTime)
                    return;

                if (!_rangeWasStarted || _isInRange || !RangeIsReady() || _currentSessionDate == System.DateTime.MinValue)
                    return;

                _lastConfirmationCloseTime = confirmationBar.ct;

                TimeSpan start = new TimeSpan(ClampHour(StartHour), ClampMinute(StartMinute), 0);
                TimeSpan end = new TimeSpan(ClampHour(EndHour), ClampMinute(EndMinute), 0);
                bool overnight = end <= start;
                DateTime confirmationTime = ConvertToRangeTime(confirmationBar.t);
                if (GetSessionDate(confirmationTime, start, end, overnight) != _currentSessionDate ||
                    confirmationTime < _adjustedEndTime)
                    return;

                if (_activeDirection != 0)
                {
                    double targetPrice = TargetCrossSource == OrbTargetCrossSource.Close
                        ? confirmationBar.C
                        : _activeDirection > 0 ? confirmationBar.H : confirmationBar.L;
                    bool newlyHit = UpdateTargetHitState(targetPrice);
                    if (newlyHit && publishPresentation)
                        RefreshLiveTargetPresentation();
                    return;
                }

                // Without a primary ATR yet, the range width (at least one tick) stands in for it.
                double atr = double.IsFinite(_latestPrimaryAtr) && _latestPrimaryAtr > 0
                    ? _latestPrimaryAtr
                    : Math.Max(EffectiveTickSize(), _sessionHigh - _sessionLow);
                bool bullOutside = ConfirmedOutside(
                    1, atr, confirmationBar.H, confirmationBar.L, confirmationBar.C);
                bool bearOutside = ConfirmedOutside(
                    -1, atr, confirmationBar.H, confirmationBar.L, confirmationBar.C);
                _latestOutsideDirection = bullOutside ? 1 : bearOutside ? -1 : 0;

                double mid = (_sessionHigh + _sessionLow) / 2.0;
                int direction = bullOutside && _longArmed
                    ? 1
                    : bearOutside && _shortArmed
                        ? -1
                        : confirmationBar.C >= mid ? 1 : -1;
                AdaptiveOrbResult result = AdaptiveOrbTargetEngine.Evaluate(
                    BuildEngineInput(direction, atr, confirmationBar.H, confirmationBar.L, confirmationBar.C));
                bool counterBias = IsCounterBias(direction, result.CompositeBiasScore);
                _latestRequiredQuality = counterBias && UseCompositeBias
                    ? Math.Max(MinimumBreakoutQuality, CounterBiasMinimumQuality)
                    : MinimumBreakoutQuality;

                bool outsideForDirection = direction > 0 ? bullOutside : bearOutside;
                bool candidateClose = direction > 0
                    ? _longArmed && outsideForDirection
                    : _shortArmed && outsideForDirection;
                bool accepted = candidateClose && result.BreakoutQualityScore >= _latestRequiredQuality;

                // Breakout attempts can be numerous. Log accepted closes and the first
                // rejected direction change, not every rejected confirmation-timeframe bar.
                if (candidateClose)
                {
                    if (accepted || _lastLoggedConfirmationCandidateDirection != direction)
                    {
                        _lastLoggedConfirmationCandidateDirection = direction;
                        LogController.PrintDebug(
                            $"[ORB] {(direction > 0 ? "BUY" : "SELL")} confirmation {confirmationBar.ct:yyyy-MM-dd HH:mm:ss}: " +
                            $"close={confirmationBar.C}, boundary={(direction > 0 ? _sessionHigh : _sessionLow)}, " +
                            $"quality={result.BreakoutQualityScore:F0}, required={_latestRequiredQuality:F0}, " +
                            $"accepted={accepted}.");
                    }
                }

                if (accepted)
                {
                    AcceptBreakout(direction, result, confirmationBar);
                    if (queueSignalForPrimaryBar)
                        _pendingConfirmationSignal = direction;
                }

                _latestResult = result;
                _hasIntelligenceResult = true;
                if (publishPresentation)
                    PublishConfirmationPresentation();
            }
        }

        /// <summary>
        /// Outputs are written on every call, but drawing and chart invalidation happen only at the
        /// loaded data tail, keeping historical replay cheap.
        /// </summary>
        private void PublishConfirmationPresentation()
        {
            WriteIntelligenceOutputs(_latestResult);
            if (!IsAtLoadedDataTail())
                return;

            DrawAdaptiveTargets();
            DrawStatusHud();
            Ctx?.Chart?.InvalidateVisual();
        }

        /// <summary>
        /// Counter-bias here means any negative composite bias score.
        /// </summary>
        private static bool IsCounterBias(int direction, double compositeBiasScore)
        {
            return compositeBiasScore < 0;
        }

        /// <summary>
        /// Sets the active and locked direction, freezes the three nearest engine targets as the
        /// ladder, disarms that side until an exit re-arms it, and writes the signal. The
        /// confirmation candle, when given, places the arrow on the primary bar that contains it.
        /// </summary>
        private void AcceptBreakout(int direction, AdaptiveOrbResult result, ICandle confirmationBar = null)
        {
            _activeDirection = direction;
            _lockedDirection = direction;
            lock (_targetStateLock)
            {
                ClearLockedTarget();
                _lockedTargets.AddRange(OrderTargetLadder(result.Targets, direction).Take(3));
            }

            if (direction > 0)
                _longArmed = false;
            else
                _shortArmed = false;

            Signal[0] = direction;

            if (ShowOuterArrows)
                DrawSignalArrow(direction, confirmationBar);
        }

        /// <summary>
        /// Drops the ladder if it was locked for another direction, then checks hits with the high
        /// or close for longs and the low or close for shorts.
        /// </summary>
        private void UpdateLockedTarget()
        {
            if (_lockedDirection != _activeDirection)
            {
                ClearLockedTarget();
                _lockedDirection = _activeDirection;
            }

            double crossPrice = _activeDirection > 0 ? TargetSourceHigh() : TargetSourceLow();
            UpdateTargetHitState(crossPrice);
        }

        /// <summary>
        /// Drops null and non-finite targets and orders the rest nearest first from a breakout:
        /// ascending prices for longs, descending for shorts.
        /// </summary>
        private static IEnumerable<AdaptiveOrbTargetZone> OrderTargetLadder(
            IEnumerable<AdaptiveOrbTargetZone> targets,
            int direction)
        {
            IEnumerable<AdaptiveOrbTargetZone> valid = (targets ?? Enumerable.Empty<AdaptiveOrbTargetZone>())
                .Where(target => target != null && double.IsFinite(target.Price));
            return direction > 0
                ? valid.OrderBy(target => target.Price)
                : valid.OrderByDescending(target => target.Price);
        }

        /// <summary>
        /// Marks every ladder target that the price has reached, at or above for longs and at or
        /// below for shorts. It returns true only if at least one position was newly added, so
        /// repeated prices beyond a target cause no redraw.
        /// </summary>
        private bool UpdateTargetHitState(double marketPrice)
        {
            if (!double.IsFinite(marketPrice))
                return false;

            lock (_targetStateLock)
            {
                if (_activeDirection == 0 || _lockedTargets.Count == 0)
                    return false;

                bool newlyHit = false;
                for (int i = 0; i < _lockedTargets.Count; i++)
                {
                    if (_hitTargetIndexes.Contains(i))
                        continue;

                    bool hit = _activeDirection > 0
                        ? marketPrice >= _lockedTargets[i].Price
                        : marketPrice <= _lockedTargets[i].Price;
                    if (hit)
                        newlyHit |= _hitTargetIndexes.Add(i);
                }
                return newlyHit;
            }
        }

        private void ClearLockedTarget()
        {
            lock (_targetStateLock)
            {
                _lockedTargets.Clear();
                _hitTargetIndexes.Clear();
            }
        }

        private AdaptiveOrbInput BuildEngineInput(int direction, double atr)
        {
            return BuildEngineInput(direction, atr, High[0], Low[0], Close[0]);
        }

        /// <summary>
        /// Packs the range, the bar and the context measures for the engine. For a long with range
        /// high 100, bar high 105, low 100, close 104 and ATR 4: displacement (104 − 100) / 4 =
        /// 1.0, close location 0.8, wick rejection 0.2. Order-flow alignment is always 0.
        /// </summary>
        private AdaptiveOrbInput BuildEngineInput(int direction, double atr, double high, double low, double close)
        {
            double width = _sessionHigh - _sessionLow;
            double barRange = Math.Max(EffectiveTickSize(), high - low);
            double displacement = direction > 0
                ? Math.Max(0, close - _sessionHigh) / Math.Max(atr, EffectiveTickSize())
                : Math.Max(0, _sessionLow - close) / Math.Max(atr, EffectiveTickSize());
            double closeLocation = direction > 0
                ? (close - low) / barRange
                : (high - close) / barRange;
            double wickRejection = direction > 0
                ? (high - close) / barRange
                : (close - low) / barRange;

            return new AdaptiveOrbInput
            {
                Direction = direction,
                CurrentPrice = close,
                OpeningRangeHigh = _sessionHigh,
                OpeningRangeLow = _sessionLow,
                Atr = atr,
                TickSize = EffectiveTickSize(),
                TrendEfficiency = CalculateTrendEfficiency(),
                RangeExpansion = CalculateRangeExpansion(),
                VolumeRatio = CalculateVolumeRatio(),
                BreakoutDisplacement = displacement,
                DirectionalCloseLocation = Math.Clamp(closeLocation, 0.0, 1.0),
                WickRejection = Math.Clamp(wickRejection, 0.0, 1.0),
                MultiTimeframeAlignment = CalculateMultiTimeframeDirection(),
                OrderFlowAlignment = 0.0,
                SessionMovingAverage = _sessionMa,
                SessionVwap = CurrentSessionVwap(),
                PreviousOpeningRangeMidpoint = _previousOrMidpoint,
                MinimumQuality = MinimumBreakoutQuality,
                Candidates = BuildTargetCandidates(width, atr)
            };
        }

        /// <summary>
        /// Gathers candidate target levels, each with a fixed strength, from prior session,
        /// overnight, prior week and previous range levels, swings, and optionally value area, VWAP
        /// bands, anchored VWAPs and gap midpoints. Invalid levels are dropped in AddCandidate.
        /// Only when nothing survives and the range has width do two projections one width (or ATR,
        /// if larger) beyond each side get added.
        /// </summary>
        private IReadOnlyList<AdaptiveOrbCandidate> BuildTargetCandidates(double width, double atr)
        {
            var candidates = new List<AdaptiveOrbCandidate>();
            // Explicit, trader-known reference points receive priority over statistical
            // levels. VWAP standard deviations and FVGs are intentionally weaker than
            // the prior session/overnight/week marks listed below.
            AddCandidate(candidates, _priorSessionHigh, AdaptiveOrbTargetSource.PriorSession, 86, "Prior session high");
            AddCandidate(candidates, _priorSessionLow, AdaptiveOrbTargetSource.PriorSession, 86, "Prior session low");
            AddCandidate(candidates, _capturedOvernightHigh, AdaptiveOrbTargetSource.Overnight, 82, "Overnight high");
            AddCandidate(candidates, _capturedOvernightLow, AdaptiveOrbTargetSource.Overnight, 82, "Overnight low");
            AddCandidate(candidates, _priorWeekHigh, AdaptiveOrbTargetSource.PriorWeek, 88, "Prior week high");
            AddCandidate(candidates, _priorWeekLow, AdaptiveOrbTargetSource.PriorWeek, 88, "Prior week low");
            AddCandidate(candidates, _previousOrHigh, AdaptiveOrbTargetSource.Range, 72, "Previous OR high");
            AddCandidate(candidates, _previousOrLow, AdaptiveOrbTargetSource.Range, 72, "Previous OR low");
            AddCandidate(candidates, _previousOrMidpoint, AdaptiveOrbTargetSource.Range, 58, "Previous OR midpoint");

            // Swings within this distance of another count as equal highs or lows: tick 0.25 and
            // ATR 10 give max(1.0, 0.6) = 1.0.
            double equalTolerance = Math.Max(EffectiveTickSize() * 4.0, atr * 0.06);
            AddSwingCandidates(candidates, _swingHighs, true, equalTolerance);
            AddSwingCandidates(candidates, _swingLows, false, equalTolerance);

            if (UseValueAreaTargets)
            {
                AddCandidate(candidates, _previousVah, AdaptiveOrbTargetSource.ValueArea, 78, "Previous VAH");
                AddCandidate(candidates, _previousVal, AdaptiveOrbTargetSource.ValueArea, 78, "Previous VAL");
                AddCandidate(candidates, _previousPoc, AdaptiveOrbTargetSource.Poc, 76, "Previous POC");
            }

            if (UseVwapTargets)
            {
                double vwap = CurrentSessionVwap();
                double standardDeviation = CurrentSessionStandardDeviation();
                AddCandidate(candidates, vwap, AdaptiveOrbTargetSource.Vwap, 66, "Session VWAP");
                if (double.IsFinite(standardDeviation) && standardDeviation > 0)
                {
                    AddCandidate(candidates, vwap + standardDeviation, AdaptiveOrbTargetSource.StandardDeviation, 70, "VWAP +1 STDEV");
                    AddCandidate(candidates, vwap - standardDeviation, AdaptiveOrbTargetSource.StandardDeviation, 70, "VWAP -1 STDEV");
                    AddCandidate(candidates, vwap + (standardDeviation * 2.0), AdaptiveOrbTargetSource.StandardDeviation, 74, "VWAP +2 STDEV");
                    AddCandidate(candidates, vwap - (standardDeviation * 2.0), AdaptiveOrbTargetSource.StandardDeviation, 74, "VWAP -2 STDEV");
                }

                // Anchored VWAPs start at the most recent swing high and swing low; with no swing,
                // the anchor is -1 and the candidate is skipped as NaN.
                int swingHighBar = _swingHighs.LastOrDefault()?.BarIndex ?? -1;
                int swingLowBar = _swingLows.LastOrDefault()?.BarIndex ?? -1;
                AddCandidate(candidates, CalculateAnchoredVwap(swingHighBar), AdaptiveOrbTargetSource.AnchoredVwap, 74, "Swing-high AVWAP");
                AddCandidate(candidates, CalculateAnchoredVwap(swingLowBar), AdaptiveOrbTargetSource.AnchoredVwap, 74, "Swing-low AVWAP");
            }

            if (UseFairValueGapTargets)
            {
                foreach (GapZone gap in _gaps)
                    AddCandidate(candidates, (gap.Lower + gap.Upper) / 2.0, AdaptiveOrbTargetSource.FairValueGap, 68, gap.Direction > 0 ? "Bullish FVG" : "Bearish FVG");
            }

            if (candidates.Count == 0 && width > 0)
            {
                AddCandidate(candidates, _sessionHigh + Math.Max(width, atr), AdaptiveOrbTargetSource.AtrProjection, 35, "Volatility projection");
                AddCandidate(candidates, _sessionLow - Math.Max(width, atr), AdaptiveOrbTargetSource.AtrProjection, 35, "Volatility projection");
            }

            return candidates;
        }

        /// <summary>
        /// Tags a swing as an equal high or low, with strength 84 instead of 70, when any other
        /// swing in the same list lies within the tolerance.
        /// </summary>
        private void AddSwingCandidates(
            ICollection<AdaptiveOrbCandidate> candidates,
            IReadOnlyList<PriceLevel> levels,
            bool highs,
            double equalTolerance)
        {
            for (int i = 0; i < levels.Count; i++)
            {
                bool equal = levels.Where((_, index) => index != i)
                    .Any(other => Math.Abs(other.Price - levels[i].Price) <= equalTolerance);
                AddCandidate(
                    candidates,
                    levels[i].Price,
                    equal ? AdaptiveOrbTargetSource.EqualHighLow : AdaptiveOrbTargetSource.SwingPoint,
                    equal ? 84 : 70,
                    equal ? highs ? "Equal highs" : "Equal lows" : highs ? "Swing high" : "Swing low");
            }
        }

        /// <summary>
        /// Skips NaN, infinite, zero and negative prices, which covers unset prior levels and bands
        /// that fall below zero.
        /// </summary>
        private static void AddCandidate(
            ICollection<AdaptiveOrbCandidate> candidates,
            double price,
            AdaptiveOrbTargetSource source,
            double strength,
            string label)
        {
            if (!double.IsFinite(price) || price <= 0)
                return;
            candidates.Add(new AdaptiveOrbCandidate
            {
                Price = price,
                Source = source,
                Strength = strength,
                Label = label
            });
        }

        /// <summary>
        /// Writes the range, midpoint, width, session average and VWAP only while the range is
        /// valid, refreshing plot visibility first.
        /// </summary>
        private void WriteRangeOutputs()
        {
            if (!RangeIsReady())
                return;

            UpdatePlotVisibility();
            ORHigh[0] = _sessionHigh;
            ORLow[0] = _sessionLow;
            ORMidpoint[0] = (_sessionHigh + _sessionLow) / 2.0;
            ORWidth[0] = _sessionHigh - _sessionLow;
            SessionMovingAverage[0] = double.IsFinite(_sessionMa) ? _sessionMa : double.NaN;
            SessionVwap[0] = CurrentSessionVwap();
        }

        /// <summary>
        /// Hides a reference line by making its plot transparent instead of removing it, so its
        /// series keeps its values.
        /// </summary>
        private void UpdatePlotVisibility()
        {
            if (_sessionMaPlot != null)
            {
                _sessionMaPlot.Color = ShowSessionReferenceLines && ShowSessionMovingAverage
                    ? System.Windows.Media.Colors.Gold
                    : System.Windows.Media.Colors.Transparent;
            }

            if (_sessionVwapPlot != null)
            {
                _sessionVwapPlot.Color = ShowSessionReferenceLines && ShowSessionVwap
                    ? System.Windows.Media.Colors.MediumPurple
                    : System.Windows.Media.Colors.Transparent;
            }
        }

        /// <summary>
        /// Copies the ladder and its hit set under the lock, then writes outputs from the copies.
        /// Targets come from the locked ladder while a breakout is active, otherwise from the
        /// result's own list. Hit positions are filtered out so the primary target is always the
        /// next unreached one.
        /// </summary>
        private void WriteIntelligenceOutputs(AdaptiveOrbResult result)
        {
            HashSet<int> hitIndexes;
            List<AdaptiveOrbTargetZone> displayed;
            lock (_targetStateLock)
            {
                bool hasLockedTargets = _activeDirection != 0 && _lockedTargets.Count > 0;
                displayed = hasLockedTargets
                    ? _lockedTargets.ToList()
                    : result.Targets.ToList();
                hitIndexes = hasLockedTargets ? new HashSet<int>(_hitTargetIndexes) : new HashSet<int>();
            }
            List<AdaptiveOrbTargetZone> unresolved = displayed
                .Select((target, index) => new { target, index })
                .Where(item => !hitIndexes.Contains(item.index))
                .Select(item => item.target)
                .ToList();

            PrimaryTarget[0] = unresolved.ElementAtOrDefault(0)?.Price ?? double.NaN;
            SecondaryTarget[0] = unresolved.ElementAtOrDefault(1)?.Price ?? double.NaN;
            TertiaryTarget[0] = unresolved.ElementAtOrDefault(2)?.Price ?? double.NaN;
            TargetConfidence[0] = unresolved.ElementAtOrDefault(0)?.ConfidenceScore ?? 0.0;
            InvalidationPrice[0] = result.InvalidationPrice;
            BreakoutQuality[0] = result.BreakoutQualityScore;
            CompositeBias[0] = result.CompositeBiasScore;
            RegimeCode[0] = (double)result.Regime;
            NoTradeCode[0] = ResolveNoTradeCode(result);
            TargetsHit[0] = hitIndexes.Count;
            TargetsRemaining[0] = Math.Max(0, displayed.Count - hitIndexes.Count);
        }

        /// <summary>
        /// Resets every intelligence output to its empty value (NoTradeCode 1), forgets the latest
        /// result, and removes target drawings.
        /// </summary>
        private void ClearIntelligenceOutputs()
        {
            PrimaryTarget[0] = double.NaN;
            SecondaryTarget[0] = double.NaN;
            TertiaryTarget[0] = double.NaN;
            TargetConfidence[0] = 0;
            InvalidationPrice[0] = double.NaN;
            BreakoutQuality[0] = 0;
            CompositeBias[0] = 0;
            RegimeCode[0] = 0;
            NoTradeCode[0] = 1;
            TargetsHit[0] = 0;
            TargetsRemaining[0] = 0;
            _hasIntelligenceResult = false;
            _latestResult = AdaptiveOrbResult.Empty("Opening range is not ready.");
            ClearCurrentTargetDrawings();
        }

        /// <summary>
        /// Draws high, low and midpoint lines from the range start bar. Live drawing happens only
        /// at the loaded data tail; finalising at rollover draws even during history. The key
        /// covers session, start, end position, prices, colours and width, so an unchanged key
        /// skips the redraw and a new bar extends the lines.
        /// </summary>
        private void DrawRange(bool finalizeCurrentSession = false)
        {
            if (!ShowActiveRangeLines || !RangeIsReady() || _rangeStartBar < 0)
                return;

            if (!finalizeCurrentSession && !IsAtLoadedDataTail())
                return;

            int barsBack = Math.Max(0, CurrentBar - _rangeStartBar);
            int drawingEndBarsAgo = finalizeCurrentSession ? 1 : ResolveDrawingEndBarsAgo();
            int width = Math.Max(1, (int)Math.Round(LineThickness));

            string signature = string.Join(
                "|",
                _currentSessionDate.Ticks,
                _rangeStartBar,
                CurrentBar - 1 - drawingEndBarsAgo,
                BitConverter.DoubleToInt64Bits(_sessionHigh),
                BitConverter.DoubleToInt64Bits(_sessionLow),
                HighLineColor,
                LowLineColor,
                width);
            if (string.Equals(signature, _lastRangeDrawingSignature, StringComparison.Ordinal))
                return;

            DrawTrackedLine(SessionTag("ORH"), barsBack, drawingEndBarsAgo, _sessionHigh, HighLineColor, width);
            DrawTrackedLine(SessionTag("ORL"), barsBack, drawingEndBarsAgo, _sessionLow, LowLineColor, width);
            DrawTrackedLine(SessionTag("ORM"), barsBack, drawingEndBarsAgo, (_sessionHigh + _sessionLow) / 2.0, System.Windows.Media.Colors.Gray, 1, System.Windows.Media.DashStyles.Dash);
            _lastRangeDrawingSignature = signature;
        }

        /// <summary>
        /// Draws the locked ladder (two or three lines) with optional labels, and clears them when
        /// there is no finished range, no active breakout or no ladder. The next unhit target is
        /// solid and thicker, and hit targets turn green. A key of all shown values skips redrawing
        /// when nothing has changed.
        /// </summary>
        private void DrawAdaptiveTargets()
        {
            lock (_presentationLock)
            {
                if (_rangeEndBar < 0 || _activeDirection == 0)
                {
                    ClearCurrentTargetDrawings();
                    return;
                }

                List<AdaptiveOrbTargetZone> locked;
                HashSet<int> hitIndexes;
                lock (_targetStateLock)
                {
                    locked = _lockedTargets.ToList();
                    hitIndexes = new HashSet<int>(_hitTargetIndexes);
                }
                if (locked.Count == 0)
                {
                    ClearCurrentTargetDrawings();
                    return;
                }

                // -1 when every target is hit, so no line is drawn as the next target.
                int nextTargetIndex = Enumerable.Range(0, locked.Count)
                    .FirstOrDefault(index => !hitIndexes.Contains(index), -1);
                int maximumTargets = TargetDisplayMode == OrbTargetDisplayMode.Compact ? 2 : 3;
                List<AdaptiveOrbTargetZone> displayed = locked.Take(Math.Min(maximumTargets, locked.Count)).ToList();
                string signature = string.Join(
                    "|",
                    _currentSessionDate.Ticks,
                    _activeDirection,
                    TargetDisplayMode,
                    ShowTargetLabels,
                    TargetColor,
                    TargetLabelFontSize,
                    ResolveHudFontFamily(),
                    nextTargetIndex,
                    string.Join(
                        "|",
                        displayed.Select((target, index) => string.Join(
                            ":",
                            index,
                            BitConverter.DoubleToInt64Bits(target.Price),
                            BitConverter.DoubleToInt64Bits(target.ConfidenceScore),
                            (int)target.Sources,
                            target.IsFallback,
                            hitIndexes.Contains(index)))));
                if (_hasCurrentTargetDrawings &&
                    string.Equals(signature, _lastTargetDrawingSignature, StringComparison.Ordinal))
                    return;

                ClearCurrentTargetDrawings();
                for (int i = 0; i < displayed.Count; i++)
                {
                    AdaptiveOrbTargetZone target = displayed[i];
                    bool hit = hitIndexes.Contains(i);
                    bool next = i == nextTargetIndex;
                    System.Windows.Media.Color color = hit
                        ? System.Windows.Media.Colors.MediumSeaGreen
                        : TargetColor;
                    string tag = SessionTag($"Target.{i + 1}");
                    string labelTag = SessionTag($"TargetLabel.{i + 1}");
                    DrawTrackedHorizontalLine(
                        tag,
                        target.Price,
                        color,
                        next ? 2 : 1,
                        next ? System.Windows.Media.DashStyles.Solid : System.Windows.Media.DashStyles.Dash);

                    if (ShowTargetLabels)
                    {
                        string hitText = hit ? " HIT" : string.Empty;
                        Draw.Text(
                            this,
                            labelTag,
                            $"TP{i + 1}{hitText}  {target.Price:0.########}  {CompactSourceLabel(target)}  Q{target.ConfidenceScore:0}",
                            ResolveDrawingEndBarsAgo(),
                            target.Price,
                            CreateBrush(color),
                            ResolveHudFontFamily(),
                            Math.Clamp(TargetLabelFontSize, 8, 20),
                            System.Windows.Media.Brushes.Transparent,
                            System.Windows.Media.Brushes.Transparent,
                            0,
                            target.Price <= Close[0]);
                        TrackTag(labelTag);
                    }
                }

                _lastTargetDrawingSignature = signature;
                _hasCurrentTargetDrawings = true;
            }
        }

        /// <summary>
        /// Rewrites outputs and redraws targets and the HUD after a tick-time hit, holding the
        /// presentation lock so this does not interleave with a bar-path redraw.
        /// </summary>
        private void RefreshLiveTargetPresentation()
        {
            lock (_presentationLock)
            {
                WriteIntelligenceOutputs(_latestResult);
                DrawAdaptiveTargets();
                DrawStatusHud();
                Ctx?.Chart?.InvalidateVisual();
            }
        }

        /// <summary>
        /// Removes up to three target lines and labels by their session tags and clears the drawing
        /// key so the next call redraws.
        /// </summary>
        private void ClearCurrentTargetDrawings()
        {
            if (!_hasCurrentTargetDrawings)
                return;

            for (int i = 1; i <= 3; i++)
            {
                Ctx.Drawing.Remove(SessionTag($"Target.{i}"));
                Ctx.Drawing.Remove(SessionTag($"TargetLabel.{i}"));
            }
            _lastTargetDrawingSignature = string.Empty;
            _hasCurrentTargetDrawings = false;
        }

        /// <summary>
        /// Tags the arrow with the confirmation candle's close time, or the current bar index, so
        /// several breakouts in one session keep separate arrows. Up arrows sit at the signal bar's
        /// low and down arrows at its high.
        /// </summary>
        private void DrawSignalArrow(int signal, ICandle confirmationBar = null)
        {
            int barsAgo = ResolveSignalBarsAgo(confirmationBar, out double signalHigh, out double signalLow);
            long signalToken = confirmationBar != null ? confirmationBar.ct.Ticks : CurrentBar;
            string tag = SessionTag($"Signal.{signalToken}.{signal}");
            if (signal > 0)
            {
                Draw.Arrow(
                    this,
                    ArrowDirection.UpHollow,
                    tag,
                    barsAgo,
                    signalLow,
                    ArrowConnector.Tip,
                    signal == 1 ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.LightGreen);
            }
            else
            {
                Draw.Arrow(
                    this,
                    ArrowDirection.DownHollow,
                    tag,
                    barsAgo,
                    signalHigh,
                    ArrowConnector.Tip,
                    signal == -1 ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Pink);
            }
            TrackTag(tag);
        }

        /// <summary>
        /// Finds the loaded primary candle whose span contains the start or end of the confirmation
        /// candle and returns how many bars back it is, with its high and low. With 5-minute
        /// primary bars, a 10:03–10:04 candle falls in the 10:00–10:05 bar; if that bar is two
        /// positions below the last, the arrow goes 2 bars back. It falls back to the current bar.
        /// </summary>
        private int ResolveSignalBarsAgo(ICandle confirmationBar, out double signalHigh, out double signalLow)
        {
            signalHigh = High[0];
            signalLow = Low[0];
            if (confirmationBar == null)
                return 0;

            IReadOnlyList<ICandle> bars = Ctx?.MarketData?.GetCandles(0);
            if (bars == null || bars.Count == 0)
                return 0;

            int maximumIndex = Math.Min(CurrentBar - 1, bars.Count - 1);
            DateTime confirmationStart = confirmationBar.t;
            DateTime confirmationEnd = confirmationBar.ct > confirmationBar.t
                ? confirmationBar.ct
                : confirmationBar.t.AddMinutes(Math.Max(1, ConfirmationTimeframeMinutes));

            for (int index = maximumIndex; index >= 0; index--)
            {
                ICandle primary = bars[index];
                if (primary == null)
                    continue;

                DateTime primaryStart = primary.t;
                DateTime primaryEnd = primary.ct > primaryStart ? primary.ct : ResolveBarBoundaryTime(primaryStart);
                bool overlaps = confirmationStart >= primaryStart && confirmationStart < primaryEnd ||
                                confirmationEnd > primaryStart && confirmationEnd <= primaryEnd;
                if (!overlaps)
                    continue;

                signalHigh = primary.H;
                signalLow = primary.L;
                return Math.Max(0, maximumIndex - index);
            }

            return 0;
        }

        /// <summary>
        /// Removes all HUD parts when the HUD is off; otherwise redraws at the data tail only when
        /// the combined text changed. Lines stack at a step of at least 18, growing with font size:
        /// 16 gives ceil(21.6) = 22. The progress line is removed when it is empty.
        /// </summary>
        private void DrawStatusHud()
        {
            lock (_presentationLock)
            {
                if (!ShowStatusHud)
                {
                    Ctx.Drawing.Remove("RENRITRO.ORB.Intelligence");
                    Ctx.Drawing.Remove("RENRITRO.ORB.Intelligence.Header");
                    Ctx.Drawing.Remove("RENRITRO.ORB.Intelligence.Detail");
                    Ctx.Drawing.Remove("RENRITRO.ORB.Intelligence.Progress");
                    _lastHudText = string.Empty;
                    return;
                }

                if (!IsAtLoadedDataTail())
                    return;

                (string header, string detail, string progress) = BuildHudLines();
                // The unit separator joins the three lines so different splits of the same text
                // give different keys.
                string signature = $"{header}\u001F{detail}\u001F{progress}";
                if (string.Equals(signature, _lastHudText, StringComparison.Ordinal))
                    return;

                Ctx.Drawing.Remove("RENRITRO.ORB.Intelligence");
                int fontSize = Math.Clamp(HudFontSize, 8, 24);
                int lineStep = Math.Max(18, (int)Math.Ceiling(fontSize * 1.35));
                var hudText = CreateBrush(System.Windows.Media.Color.FromRgb(229, 231, 235));
                Ctx.Drawing.HudText(
                    "RENRITRO.ORB.Intelligence.Header",
                    header,
                    ChartHudAnchor.TopLeft,
                    8,
                    Math.Max(0, HudTopOffset),
                    hudText,
                    System.Windows.Media.Brushes.Transparent,
                    System.Windows.Media.Brushes.Transparent,
                    ResolveHudFontFamily(),
                    fontSize,
                    1,
                    2,
                    null,
                    300);
                Ctx.Drawing.HudText(
                    "RENRITRO.ORB.Intelligence.Detail",
                    detail,
                    ChartHudAnchor.TopLeft,
                    8,
                    Math.Max(0, HudTopOffset) + lineStep,
                    hudText,
                    System.Windows.Media.Brushes.Transparent,
                    System.Windows.Media.Brushes.Transparent,
                    ResolveHudFontFamily(),
                    fontSize,
                    1,
                    2,
                    null,
                    300);
                if (string.IsNullOrWhiteSpace(progress))
                    Ctx.Drawing.Remove("RENRITRO.ORB.Intelligence.Progress");
                else
                    Ctx.Drawing.HudText(
                        "RENRITRO.ORB.Intelligence.Progress",
                        progress,
                        ChartHudAnchor.TopLeft,
                        8,
                        Math.Max(0, HudTopOffset) + lineStep * 2,
                        hudText,
                        System.Windows.Media.Brushes.Transparent,
                        System.Windows.Media.Brushes.Transparent,
                        ResolveHudFontFamily(),
                        fontSize,
                        1,
                        2,
                        null,
                        300);
                _lastHudText = signature;
            }
        }

        private string ResolveHudFontFamily()
        {
            if (!string.IsNullOrWhiteSpace(HudFontFamily))
                return HudFontFamily.Trim();

            // Segoe UI Semibold is the default for every ORB label. Bahnschrift is
            // available by changing HudFontFamily explicitly, not as a hidden fallback.
            return "Segoe UI Semibold";
        }

        /// <summary>
        /// Builds the header status and two detail lines. The status checks, in order: no range
        /// yet, building, active long or short (done once all targets are hit), last outside
        /// direction, then wait. Early returns cover an incomplete range, no evaluation yet, and
        /// nothing outside the range.
        /// </summary>
        private (string Header, string Detail, string Progress) BuildHudLines()
        {
            DateTime loadedTime = DateTime[0];
            DateTime candleBoundaryTime = ConvertToRangeTime(ResolveBarBoundaryTime(loadedTime));
            // An unset end time counts as not complete, so the HUD shows the start prompt before
            // any bar has set the window.
            bool todayComplete = _adjustedEndTime != default && candleBoundaryTime >= _adjustedEndTime;
            List<AdaptiveOrbTargetZone> trackedTargets;
            HashSet<int> hitIndexes;
            lock (_targetStateLock)
            {
                trackedTargets = _lockedTargets.ToList();
                hitIndexes = new HashSet<int>(_hitTargetIndexes);
            }
            bool allTargetsHit = trackedTargets.Count > 0 && hitIndexes.Count >= trackedTargets.Count;

            string status = !_rangeWasStarted
                ? todayComplete ? "NO RANGE" : "OPENING SOON"
                : _isInRange
                    ? "RANGE"
                    : _activeDirection > 0
                        ? allTargetsHit ? "LONG DONE" : "LONG"
                        : _activeDirection < 0
                            ? allTargetsHit ? "SHORT DONE" : "SHORT"
                            : _latestOutsideDirection > 0
                                ? "PENDING LONG"
                                : _latestOutsideDirection < 0
                                    ? "PENDING SHORT"
                                    : "WAIT";
            string header = $"ORB {status} | {ConfirmationModeText()}";
            if (!_rangeWasStarted)
            {
                string detail = todayComplete
                    ? "OR data incomplete"
                    : $"Starts {FormatConfiguredTime(StartHour, StartMinute)} {TimeBasisText()}";
                return (header, detail, string.Empty);
            }

            if (_isInRange)
            {
                string detail = $"Building opening range to {FormatConfiguredTime(EndHour, EndMinute)} " +
                    $"{TimeBasisText()}";
                return (header, detail, string.Empty);
            }

            if (!RangeIsReady())
                return (header, "Opening-range data incomplete", string.Empty);
            if (!_hasIntelligenceResult)
                return (header, "Waiting for breakout evaluation", string.Empty);
            if (_activeDirection == 0 && _latestOutsideDirection == 0)
                return (header,
                    "Market condition: " + FriendlyRegime(_latestResult.Regime),
                    "Waiting for a confirmed breakout");

            int evaluationDirection = _activeDirection != 0 ? _activeDirection : _latestOutsideDirection;
            double quality = _latestResult.BreakoutQualityScore;
            string qualityText = _activeDirection == 0
                ? $"Breakout quality: {FriendlyQuality(quality)} ({quality:0}; needs {_latestRequiredQuality:0})"
                : $"Breakout quality: {FriendlyQuality(quality)} ({quality:0})";
            string marketBias = "Bias: " + FriendlyMarketBias(_latestResult.CompositeBiasScore, evaluationDirection);
            string regime = _activeDirection == 0
                ? "Market condition: " + FriendlyRegime(_latestResult.Regime)
                : trackedTargets.Count == 0
                    ? "Targets: none available"
                : allTargetsHit
                        ? $"Targets: {trackedTargets.Count} of {trackedTargets.Count} hit | Complete"
                        : ((Func<string>)(() =>
                        {
                            // Safe from throwing: this branch runs only when fewer positions are
                            // hit than there are targets, so some position is unhit.
                            int nextTargetIndex = Enumerable.Range(0, trackedTargets.Count)
                                .First(index => !hitIndexes.Contains(index));
                            return $"Targets: {hitIndexes.Count} of {trackedTargets.Count} hit | " +
                                   $"Next: TP{nextTargetIndex + 1} {trackedTargets[nextTargetIndex].Price:0.#####}";
                        }))();
            return (
                header,
                $"{qualityText} | {marketBias}",
                regime);
        }

        /// <summary>
        /// Bands line up with the default thresholds: 48 is the default minimum quality and 64 the
        /// default counter-bias minimum.
        /// </summary>
        private static string FriendlyQuality(double score)
        {
            if (score >= 80d)
                return "Excellent";
            if (score >= 64d)
                return "Strong";
            if (score >= 48d)
                return "Valid";
            return "Weak";
        }

        /// <summary>
        /// Neutral below an absolute score of 0.5 or with no direction; otherwise Bullish when the
        /// bias sign matches the evaluation direction's sign and Bearish when it does not.
        /// </summary>
        private static string FriendlyMarketBias(double directionalBias, int evaluationDirection)
        {
            if (Math.Abs(directionalBias) < 0.5 || evaluationDirection == 0)
                return "Neutral";

            bool bullish = Math.Sign(directionalBias) * Math.Sign(evaluationDirection) > 0;
            return bullish ? "Bullish" : "Bearish";
        }

        private static string FormatConfiguredTime(int hour, int minute)
        {
            return $"{ClampHour(hour):00}:{ClampMinute(minute):00}";
        }

        private string TimeBasisText()
        {
            return TimeBasis switch
            {
                OpeningRangeTimeBasis.NewYork => "ET",
                OpeningRangeTimeBasis.Utc => "UTC",
                OpeningRangeTimeBasis.Local => "local",
                _ => "chart"
            };
        }

        /// <summary>
        /// The minute prefix appears only when a separate confirmation series is in use, for
        /// example "5m Close + ATR".
        /// </summary>
        private string ConfirmationModeText()
        {
            string timeframe = UsesLowerTimeframeConfirmation()
                ? $"{Math.Max(1, ConfirmationTimeframeMinutes)}m "
                : string.Empty;
            return BreakoutConfirmation switch
            {
                OrbBreakoutConfirmation.WickOutside => "Wick",
                OrbBreakoutConfirmation.CloseWithDisplacement => timeframe + "Close + ATR",
                _ => timeframe + "Close"
            };
        }

        private void DrawTrackedLine(string tag, int startBarsAgo, double price, System.Windows.Media.Color color, int width)
        {
            DrawTrackedLine(tag, startBarsAgo, ResolveDrawingEndBarsAgo(), price, color, width, System.Windows.Media.DashStyles.Solid);
        }

        private void DrawTrackedLine(string tag, int startBarsAgo, double price, System.Windows.Media.Color color, int width, System.Windows.Media.DashStyle dashStyle)
        {
            DrawTrackedLine(tag, startBarsAgo, ResolveDrawingEndBarsAgo(), price, color, width, dashStyle);
        }

        private void DrawTrackedLine(string tag, int startBarsAgo, int endBarsAgo, double price, System.Windows.Media.Color color, int width)
        {
            DrawTrackedLine(tag, startBarsAgo, endBarsAgo, price, color, width, System.Windows.Media.DashStyles.Solid);
        }

        /// <summary>
        /// Skips non-finite prices and records the tag for the session so archiving can remove the
        /// line later.
        /// </summary>
        private void DrawTrackedLine(
            string tag,
            int startBarsAgo,
            int endBarsAgo,
            double price,
            System.Windows.Media.Color color,
            int width,
            System.Windows.Media.DashStyle dashStyle)
        {
            if (!double.IsFinite(price)) return;
            Draw.Line(this, tag, startBarsAgo, price, endBarsAgo, price, CreateBrush(color), width, dashStyle, false);
            TrackTag(tag);
        }

        /// <summary>
        /// Same as the tracked line, but spans the whole chart horizontally at the price.
        /// </summary>
        private void DrawTrackedHorizontalLine(string tag, double price, System.Windows.Media.Color color, int width, System.Windows.Media.DashStyle dashStyle)
        {
            if (!double.IsFinite(price)) return;
            Draw.LineHorizontal(this, tag, price, CreateBrush(color), width, dashStyle, null, false, false);
            TrackTag(tag);
        }

        private int ResolveDrawingEndBarsAgo()
        {
            var bars = Ctx?.MarketData?.GetCandles(0);
            if (bars == null || CurrentBar < 0 || CurrentBar >= bars.Count)
                return 0;

            // CurrentBar is one bar earlier than the final loaded bar. Draw one
            // bar into the completed history, then stop. This avoids any
            // live-tick update being interpreted as a changed horizontal segment.
            return -1;
        }

        /// <summary>
        /// True at the last loaded primary candle, and also when no candle list is available, so
        /// drawing is never blocked by missing data.
        /// </summary>
        private bool IsAtLoadedDataTail()
        {
            var bars = Ctx?.MarketData?.GetCandles(0);
            return bars == null || bars.Count == 0 || CurrentBar >= bars.Count - 1;
        }

        private void TrackTag(string tag)
        {
            if (!string.IsNullOrWhiteSpace(tag))
                _currentDrawTags.Add(tag);
        }

        /// <summary>
        /// Tags embed the session date, so each session's drawings differ and can be archived or
        /// removed together.
        /// </summary>
        private string SessionTag(string suffix) => $"RENRITRO.ORB.{_currentSessionDate:yyyyMMdd}.{suffix}";

        /// <summary>
        /// Applies a fixed grey-blue background at the configured opacity, or clears it when the
        /// highlight is off.
        /// </summary>
        private void SetRangeHighlight()
        {
            if (!HighlightRange)
            {
                BackBrushAll = null;
                return;
            }

            var color = System.Windows.Media.Color.FromRgb(90, 100, 115);
            SolidColorBrush brush = CreateBrush(color, Math.Clamp(HighlightOpacity, 0, 100) / 100.0);
            BackBrushAll = brush;
        }

        /// <summary>
        /// Averages true ranges over up to AtrPeriod bars, fewer on early bars, with a floor of one
        /// tick. A bar with high 101 and low 100 after a close of 99 has true range 2. The
        /// range-width fallback is reached only before any bar has a predecessor.
        /// </summary>
        private double CalculateAtr()
        {
            int needed = Math.Min(Math.Max(2, AtrPeriod), CurrentBar);
            if (needed <= 0)
                return Math.Max(EffectiveTickSize(), _sessionHigh - _sessionLow);

            double sum = 0.0;
            for (int i = 0; i < needed; i++)
            {
                double previousClose = Close[i + 1];
                double trueRange = Math.Max(
                    High[i] - Low[i],
                    Math.Max(Math.Abs(High[i] - previousClose), Math.Abs(Low[i] - previousClose)));
                sum += trueRange;
            }
            return Math.Max(EffectiveTickSize(), sum / needed);
        }

        /// <summary>
        /// Net close change divided by the summed absolute bar-to-bar changes, from 0 for pure chop
        /// to 1 for a straight move. Five bars moving +1, +1, −1, +1, +1 give 3 / 5 = 0.6.
        /// </summary>
        private double CalculateTrendEfficiency()
        {
            int needed = Math.Min(Math.Max(5, TrendLookbackBars), CurrentBar);
            if (needed <= 1)
                return 0;

            double path = 0.0;
            for (int i = 0; i < needed; i++)
                path += Math.Abs(Close[i] - Close[i + 1]);
            if (path <= 0)
                return 0;

            return Math.Clamp(Math.Abs(Close[0] - Close[needed]) / path, 0.0, 1.0);
        }

        /// <summary>
        /// Current bar range divided by the average range of up to 19 prior bars; 1 when there is
        /// no history or the prior ranges average zero.
        /// </summary>
        private double CalculateRangeExpansion()
        {
            int count = Math.Min(20, CurrentBar + 1);
            if (count <= 1) return 1.0;
            double average = 0.0;
            for (int i = 1; i < count; i++)
                average += High[i] - Low[i];
            average /= (count - 1);
            return average <= 0 ? 1.0 : (High[0] - Low[0]) / average;
        }

        /// <summary>
        /// Current volume over the average of up to 19 prior volumes, with negatives treated as
        /// zero; 1 when there is no history or no prior volume.
        /// </summary>
        private double CalculateVolumeRatio()
        {
            int count = Math.Min(20, CurrentBar + 1);
            if (count <= 1) return 1.0;
            double average = 0.0;
            for (int i = 1; i < count; i++)
                average += Math.Max(0.0, Volume[i]);
            average /= (count - 1);
            return average <= 0 ? 1.0 : Math.Max(0.0, Volume[0]) / average;
        }

        /// <summary>
        /// Returns +1 or -1 only when the close has moved the same way over a short and a long
        /// lookback (10 and 40 bars at the default 20), and 0 when they disagree or either move is
        /// flat.
        /// </summary>
        private double CalculateMultiTimeframeDirection()
        {
            int shortBack = Math.Min(Math.Max(3, TrendLookbackBars / 2), CurrentBar);
            int longBack = Math.Min(Math.Max(5, TrendLookbackBars * 2), CurrentBar);
            if (shortBack <= 0 || longBack <= 0) return 0.0;

            int shortDirection = Math.Sign(Close[0] - Close[shortBack]);
            int longDirection = Math.Sign(Close[0] - Close[longBack]);
            return shortDirection == longDirection ? shortDirection : 0;
        }

        /// <summary>
        /// NaN before any bar has been accumulated for the session.
        /// </summary>
        private double CurrentSessionVwap()
        {
            return _sessionVolume > 0 ? _sessionPriceVolume / _sessionVolume : double.NaN;
        }

        /// <summary>
        /// Weighted population deviation from sqrt(E[x²] − E[x]²), clamped at zero so floating
        /// error cannot produce a negative variance.
        /// </summary>
        private double CurrentSessionStandardDeviation()
        {
            if (_sessionVolume <= 0)
                return double.NaN;
            double mean = _sessionPriceVolume / _sessionVolume;
            double variance = Math.Max(0.0, (_sessionPriceSquaredVolume / _sessionVolume) - (mean * mean));
            return Math.Sqrt(variance);
        }

        /// <summary>
        /// Volume-weighted typical price from the anchor bar to the current bar, capped at the
        /// structure lookback. Zero-volume bars are skipped, and the result is NaN when none of the
        /// bars has volume.
        /// </summary>
        private double CalculateAnchoredVwap(int anchorBar)
        {
            if (anchorBar < 0 || anchorBar > CurrentBar)
                return double.NaN;

            int lookback = Math.Min(CurrentBar - anchorBar, Math.Max(20, StructureLookbackBars));
            double priceVolume = 0.0;
            double totalVolume = 0.0;
            for (int i = lookback; i >= 0; i--)
            {
                double volume = Math.Max(0.0, Volume[i]);
                if (volume <= 0)
                    continue;
                priceVolume += ((High[i] + Low[i] + Close[i]) / 3.0) * volume;
                totalVolume += volume;
            }

            return totalVolume > 0 ? priceVolume / totalVolume : double.NaN;
        }

        /// <summary>
        /// These choose the price tested against targets on the primary bar: the close in Close
        /// mode, else the bar's extreme in the breakout direction.
        /// </summary>
        private double TargetSourceHigh()
        {
            return TargetCrossSource == OrbTargetCrossSource.Close ? Close[0] : High[0];
        }

        private double TargetSourceLow()
        {
            return TargetCrossSource == OrbTargetCrossSource.Close ? Close[0] : Low[0];
        }

        private bool Near(double left, double right)
        {
            return double.IsFinite(left) && double.IsFinite(right) && Math.Abs(left - right) <= EffectiveTickSize() * 2.0;
        }

        /// <summary>
        /// Ready means the range extremes form a valid positive high above its low.
        /// </summary>
        private bool RangeIsReady()
        {
            return ValidHighLow(_sessionHigh, _sessionLow);
        }

        /// <summary>
        /// Rejects non-finite values, the unset sentinels, a high not above the low, and
        /// non-positive lows, so a flat one-price range is never ready.
        /// </summary>
        private static bool ValidHighLow(double high, double low)
        {
            return double.IsFinite(high) && double.IsFinite(low) &&
                   high != double.MinValue && low != double.MaxValue &&
                   high > low && low > 0;
        }

        /// <summary>
        /// Uses the market data tick size, then the indicator's own, and finally a fixed 0.25.
        /// </summary>
        private double EffectiveTickSize()
        {
            return Ctx?.MarketData?.TickSize > 0 ? Ctx.MarketData.TickSize : (TickSize > 0 ? TickSize : 0.25);
        }

        /// <summary>
        /// Adds the chart bar duration to the open time to get the bar's end, or returns the open
        /// time when the duration is unknown.
        /// </summary>
        private DateTime ResolveBarBoundaryTime(DateTime barOpenTime)
        {
            TimeSpan? barDuration = Ctx?.MarketData?.GetCurrentBarDuration();
            return barDuration.HasValue && barDuration.Value > TimeSpan.Zero
                ? barOpenTime.Add(barDuration.Value)
                : barOpenTime;
        }

        /// <summary>
        /// Maps a bar time into the chosen clock. Chart returns it unchanged; Local and Utc convert
        /// according to DateTimeKind. New York treats unspecified times as being in the platform's
        /// configured zone, or the machine's zone if none is set. If the zone lookup or conversion
        /// throws, the time is returned unchanged.
        /// </summary>
        private DateTime ConvertToRangeTime(DateTime time)
        {
            if (TimeBasis == OpeningRangeTimeBasis.Chart)
                return time;

            if (TimeBasis == OpeningRangeTimeBasis.Local)
                return time.Kind != DateTimeKind.Utc ? time : time.ToLocalTime();

            if (TimeBasis == OpeningRangeTimeBasis.Utc)
                return time.Kind != DateTimeKind.Utc ? time.ToUniversalTime() : time;

            try
            {
                TimeZoneInfo newYork = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
                return time.Kind switch
                {
                    DateTimeKind.Utc => TimeZoneInfo.ConvertTimeFromUtc(time, newYork),
                    DateTimeKind.Local => TimeZoneInfo.ConvertTime(time, TimeZoneInfo.Local, newYork),
                    _ => TimeZoneInfo.ConvertTime(time, GalteVan.Core.Classes.SystemOptions.Instance?.TimeZone ?? TimeZoneInfo.Local, newYork)
                };
            }
            catch
            {
                return time;
            }
        }

        /// <summary>
        /// Same-day windows use the calendar date. Overnight windows assign times before the start
        /// to the previous day: with 18:00–02:00, a bar at 01:00 on Tuesday belongs to Monday's
        /// session.
        /// </summary>
        private static DateTime GetSessionDate(DateTime rangeTime, TimeSpan start, TimeSpan end, bool overnight)
        {
            if (!overnight)
                return rangeTime.Date;
            return rangeTime.TimeOfDay < start ? rangeTime.Date.AddDays(-1) : rangeTime.Date;
        }

        private static string FriendlyRegime(AdaptiveOrbRegime regime)
        {
            return regime switch
            {
                AdaptiveOrbRegime.OneSidedTrend => "Trend",
                AdaptiveOrbRegime.FalseBreakRotation => "Rotation",
                AdaptiveOrbRegime.Expansion => "Expansion",
                AdaptiveOrbRegime.ExhaustedReversal => "Mean revert",
                _ => "Mixed regime"
            };
        }

        /// <summary>
        /// Lists up to three source abbreviations in a fixed order, adding "+..." when more sources
        /// exist. Without recognised sources it uses the label cut to 24 characters, then
        /// "Structure".
        /// </summary>
        private static string CompactSourceLabel(AdaptiveOrbTargetZone target, int maximumSources = 3)
        {
            if (target == null)
                return string.Empty;
            if (target.IsFallback)
                return "ATR fallback";

            var labels = new List<string>();
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.PriorSession, "Prior");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.Overnight, "ON");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.PriorWeek, "Week");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.SwingPoint, "Swing");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.EqualHighLow, "EQ");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.ValueArea, "VA");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.Poc, "POC");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.Vwap, "VWAP");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.AnchoredVwap, "AVWAP");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.StandardDeviation, "SD");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.FairValueGap, "FVG");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.Range, "OR");
            AddSourceLabel(labels, target.Sources, AdaptiveOrbTargetSource.AtrProjection, "ATR");

            if (labels.Count > 0)
            {
                int limit = Math.Max(1, maximumSources);
                return string.Join("+", labels.Take(limit)) + (labels.Count > limit ? "+..." : string.Empty);
            }
            if (!string.IsNullOrWhiteSpace(target.Label))
                return target.Label.Length <= 24 ? target.Label : target.Label.Substring(0, 21) + "...";
            return "Structure";
        }

        private static void AddSourceLabel(
            ICollection<string> labels,
            AdaptiveOrbTargetSource sources,
            AdaptiveOrbTargetSource source,
            string label)
        {
            if ((sources & source) != 0)
                labels.Add(label);
        }

        /// <summary>
        /// Maps the engine's no-trade state to a code: 0 when there is no reason; 2 and 3 by
        /// regime; then 4, 5 or 6 by keyword in the reason; 7 for anything else.
        /// </summary>
        private static int ResolveNoTradeCode(AdaptiveOrbResult result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.NoTradeReason))
                return 0;
            if (result.Regime == AdaptiveOrbRegime.FalseBreakRotation)
                return 2;
            if (result.Regime == AdaptiveOrbRegime.ExhaustedReversal)
                return 3;
            if (result.NoTradeReason.Contains("displacement", StringComparison.OrdinalIgnoreCase))
                return 4;
            if (result.NoTradeReason.Contains("volume", StringComparison.OrdinalIgnoreCase))
                return 5;
            if (result.NoTradeReason.Contains("structural", StringComparison.OrdinalIgnoreCase))
                return 6;
            return 7;
        }

        private static int ClampHour(int value)
        {
            return Math.Max(0, Math.Min(23, value));
        }

        private static int ClampMinute(int value)
        {
            return Math.Max(0, Math.Min(59, value));
        }

        /// <summary>
        /// Freezes the brush, which WPF requires before a brush can be used outside the thread that
        /// created it.
        /// </summary>
        private static SolidColorBrush CreateBrush(System.Windows.Media.Color color, double opacity = 1.0)
        {
            var brush = new SolidColorBrush(color)
            {
                Opacity = Math.Clamp(opacity, 0.0, 1.0)
            };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A swing price paired with the CurrentBar index of its pivot, used for de-duplication and
        /// age pruning.
        /// </summary>
        private sealed class PriceLevel
        {
            public PriceLevel(double price, int barIndex)
            {
                Price = price;
                BarIndex = barIndex;
            }

            public double Price { get; }
            public int BarIndex { get; }
        }

        /// <summary>
        /// A gap between two prices, stored with the lower price first, with direction 1 for
        /// bullish and -1 for bearish and the bar that completed it.
        /// </summary>
        private sealed class GapZone
        {
            public GapZone(double lower, double upper, int direction, int barIndex)
            {
                Lower = Math.Min(lower, upper);
                Upper = Math.Max(lower, upper);
                Direction = direction;
                BarIndex = barIndex;
            }

            public double Lower { get; }
            public double Upper { get; }
            public int Direction { get; }
            public int BarIndex { get; }
        }
    }
}
