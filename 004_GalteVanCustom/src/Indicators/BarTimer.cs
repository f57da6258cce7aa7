/*
 * Draws a countdown of the time left in the active bar on the main price pane, and also reports it
 * as a single analysis event. OnBarUpdate, OnRender and GetRecentAnalysisEvents each check
 * IsLiveTimerReady and then refresh the shared fields _currentBarTime, _barPeriod and
 * _hasCurrentBar from the data context's candles. The remaining time is taken from the current
 * candle's time plus the inferred period, rolled forward past the clock, and measured against a
 * clock chosen to match that time's DateTimeKind. A one-second WPF dispatcher timer, started on
 * the Historical state and stopped by Clear, invalidates the chart so the text redraws between
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalteVan.Chart.Rendering;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using WpfApp = System.Windows.Application;
using WpfColors = System.Windows.Media.Colors;
using WpfDispatcherPriority = System.Windows.Threading.DispatcherPriority;
using WpfDispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace GalteVan.Custom.Indicators
{
    public class BarTimer : Indicator, IChartOverlayRenderer, IIndicatorAnalysisProvider
    {
        private const string IndicatorName = "Bar Timer";
        private const string IndicatorVersion = " 1.0";
        private const string Parameters = "Parameters";
        private const string Visuals = "Visuals";

        /// <summary>
        /// The t value of the candle picked by TryUpdateCurrentBarStateFromContext, treated as the
        /// bar's start; adding _barPeriod gives its close.
        /// </summary>
        private DateTime _currentBarTime;
        /// <summary>
        /// Kept across calls, so a later refresh that finds no positive gap reuses the last period
        /// found.
        /// </summary>
        private TimeSpan _barPeriod = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Gates drawing and the analysis event; callers set it false whenever readiness or the
        /// candle refresh fails.
        /// </summary>
        private bool _hasCurrentBar;
        /// <summary>
        /// Null until StartRenderTimer finds a WPF dispatcher, and reset to null by StopRenderTimer
        /// so a later start builds a new timer.
        /// </summary>
        private WpfDispatcherTimer? _renderTimer;

        /// <summary>
        /// Hidden from property grids; the text is drawn after the price series, on the price
        /// panel.
        /// </summary>
        [Browsable(false)]
        public ChartRenderPass RenderPass
        {
            get { return ChartRenderPass.OverlayAfterSeries; }
        }

        [Browsable(false)]
        public bool RenderOnPricePanel
        {
            get { return true; }
        }

        [GalteVanProperty]
        [Display(Name = "Horizontal Position", GroupName = Parameters, Order = 1)]
        public HorizontalAlignment HorizontalPosition { get; set; }

        [GalteVanProperty]
        [Display(Name = "Vertical Position", GroupName = Parameters, Order = 2)]
        public VerticalAlignment VerticalPosition { get; set; }

        /// <summary>
        /// Distance from the chosen edge; with Right alignment ResolveX raises values below 42 to
        /// 42.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "X Offset", GroupName = Parameters, Order = 3)]
        public int XOffset { get; set; }

        [GalteVanProperty]
        [Display(Name = "Y Offset", GroupName = Parameters, Order = 4)]
        public int YOffset { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Seconds", GroupName = Parameters, Order = 5)]
        public bool ShowSeconds { get; set; }

        [GalteVanProperty]
        [Display(Name = "Font Size", GroupName = Visuals, Order = 10)]
        public int FontSize { get; set; }

        [GalteVanProperty]
        [Display(Name = "Text Color", GroupName = Visuals, Order = 11)]
        public System.Windows.Media.Color TextColor { get; set; }

        [GalteVanProperty]
        [Display(Name = "Background Color", GroupName = Visuals, Order = 12)]
        public System.Windows.Media.Color BackgroundColor { get; set; }

        /// <summary>
        /// A percentage applied to the background only; OnRender clamps it to 0..100 and divides by
        /// 100.
        /// </summary>
        [GalteVanProperty]
        [Display(Name = "Opacity", GroupName = Visuals, Order = 13)]
        public int Opacity { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Background", GroupName = Visuals, Order = 14)]
        public bool ShowBackground { get; set; }

        public override void OnStateChanged()
        {
            // Defaults return early. Only the Historical state, the first one a running script
            // reaches, starts the render timer.
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;

                HorizontalPosition = HorizontalAlignment.Right;
                VerticalPosition = VerticalAlignment.Bottom;
                // Matches the 42 minimum that ResolveX enforces for right alignment.
                XOffset = 42;
                YOffset = 10;
                ShowSeconds = true;

                FontSize = 14;
                TextColor = System.Windows.Media.Colors.White;
                BackgroundColor = System.Windows.Media.Colors.Black;
                Opacity = 80;
                ShowBackground = true;
                return;
            }

            if (State == State.Historical)
            {
                StartRenderTimer();
            }
        }

        /// <summary>
        /// Only refreshes the bar state; drawing happens in OnRender, which refreshes again itself.
        /// </summary>
        public override void OnBarUpdate()
        {
            try
            {
                if (!IsLiveTimerReady())
                {
                    _hasCurrentBar = false;
                    return;
                }

                if (!TryUpdateCurrentBarStateFromContext())
                {
                    _hasCurrentBar = false;
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                // Index errors from candle access clear the bar instead of propagating out of the
                // bar update.
                _hasCurrentBar = false;
            }
            catch (IndexOutOfRangeException)
            {
                _hasCurrentBar = false;
            }
        }

        /// <summary>
        /// Runs on every chart redraw, including those forced each second by the render timer, so
        /// it re-reads the candles before drawing.
        /// </summary>
        public void OnRender(IChartRenderContext context)
        {
            if (context == null || !context.IsMainPane)
            {
                return;
            }

            if (!IsLiveTimerReady())
            {
                return;
            }

            if (!TryUpdateCurrentBarStateFromContext() || !_hasCurrentBar)
            {
                return;
            }

            var timeText = FormatTimeRemaining();
            // Box size grows with font size but has floors: at FontSize 14 with seconds the width
            // is 14*6.6 = 92.4 and the height is 26; without seconds 14*4.7 = 65.8 is raised to
            // 76.
            var width = Math.Max(76.0, FontSize * (ShowSeconds ? 6.6 : 4.7));
            var height = Math.Max(24, FontSize + 12);
            var x = ResolveX(context.Width, width);
            var y = ResolveY(context.Height, height);
            var rect = new ChartRect(x, y, width, height);

            // The background alpha is Opacity/100, e.g. 80 gives 0.8 and 150 is clamped to 1.0;
            // the text itself is drawn fully opaque.
            context.DrawText(timeText, rect, new ChartTextStyle
            {
                Paint = new ChartPaint(TextColor, 1),
                Background = ShowBackground
                    ? new ChartPaint(BackgroundColor, Math.Clamp(Opacity, 0, 100) / 100.0)
                    : ChartPaint.Transparent,
                Border = ChartPaint.Transparent,
                FontFamily = "Arial",
                FontSize = FontSize,
                HorizontalAlignment = ChartTextHorizontalAlignment.Center,
                VerticalAlignment = ChartTextVerticalAlignment.Center
            });
        }

        /// <summary>
        /// Stops the timer before base clearing, so the dispatcher no longer invalidates the chart
        /// for this indicator.
        /// </summary>
        public override void Clear()
        {
            StopRenderTimer();
            base.Clear();
        }

        /// <summary>
        /// Returns no events when not ready, when no bar is found, or on any exception; otherwise
        /// it returns one event whose Value is the remaining time in seconds and whose BarIndex is
        /// -1 if the context is null.
        /// </summary>
        public IReadOnlyList<IndicatorAnalysisEvent> GetRecentAnalysisEvents(int maxCount)
        {
            try
            {
                if (!IsLiveTimerReady() || !TryUpdateCurrentBarStateFromContext() || !_hasCurrentBar)
                {
                    return Array.Empty<IndicatorAnalysisEvent>();
                }

                var remaining = GetTimeRemaining();
                var context = GetDataCalcContext();

                return new[]
                {
                    new IndicatorAnalysisEvent
                    {
                        BarIndex = context?.LastCandleIndex ?? -1,
                        Time = _currentBarTime.Add(_barPeriod),
                        Kind = "Bar countdown",
                        Direction = "Neutral",
                        Label = "Time remaining",
                        Value = remaining.TotalSeconds,
                        Details = FormatTimeRemaining(remaining) + " remaining in the active bar"
                    }
                };
            }
            catch
            {
                return Array.Empty<IndicatorAnalysisEvent>();
            }
        }

        /// <summary>
        /// Reads the clock on every call, so two calls in one render can differ slightly.
        /// </summary>
        private string FormatTimeRemaining()
        {
            return FormatTimeRemaining(GetTimeRemaining());
        }

        /// <summary>
        /// Example: a bar at 10:00 with a 5-minute period closes at 10:05; at 10:03:20 this gives
        /// 1:40, and at 10:07 with no new candle the close rolls to 10:10, giving 3:00. The result
        /// is never negative.
        /// </summary>
        private TimeSpan GetTimeRemaining()
        {
            var barClose = _currentBarTime.Add(_barPeriod);
            var now = ResolveCurrentClock(_currentBarTime);
            var activeBarClose = AdvanceToActiveBarClose(barClose, _barPeriod, now);
            var timeRemaining = activeBarClose - now;
            if (timeRemaining < TimeSpan.Zero)
            {
                timeRemaining = TimeSpan.Zero;
            }

            return timeRemaining;
        }

        /// <summary>
        /// Hours come from TotalHours, so spans over a day keep counting, e.g. 1 day 2 h 3 min
        /// shows "26:03". Without seconds they are cut, not rounded: 4:59 left shows "00:04".
        /// </summary>
        private string FormatTimeRemaining(TimeSpan timeRemaining)
        {
            return ShowSeconds
                ? $"{(int)timeRemaining.TotalHours:D2}:{timeRemaining.Minutes:D2}:{timeRemaining.Seconds:D2}"
                : $"{(int)timeRemaining.TotalHours:D2}:{timeRemaining.Minutes:D2}";
        }

        /// <summary>
        /// Requires live data to be allowed, a connected connection, and the RealTime or Historical
        /// state; RealTime also needs a processed live tick, while Historical passes without one.
        /// </summary>
        private bool IsLiveTimerReady()
        {
            var context = GetDataCalcContext();
            if (context == null || !context.AllowLive)
            {
                return false;
            }

            if (context.Connection?.IsConnected != true)
            {
                return false;
            }

            if (context.State != State.RealTime && context.State != State.Historical)
            {
                return false;
            }

            return context.HasProcessedLiveTick || context.State == State.Historical;
        }

        /// <summary>
        /// Uses LastCandleIndex clamped into the list when LastCandle is set, otherwise the last
        /// element. A false return leaves the fields unchanged, and callers clear _hasCurrentBar.
        /// </summary>
        private bool TryUpdateCurrentBarStateFromContext()
        {
            var context = GetDataCalcContext();
            var candles = context?.Candles;
            if (context == null || candles == null || candles.Count == 0)
            {
                return false;
            }

            var currentBarIndex = context.LastCandle == null
                ? candles.Count - 1
                : Math.Clamp(context.LastCandleIndex, 0, candles.Count - 1);
            if (currentBarIndex < 0 || currentBarIndex >= candles.Count)
            {
                return false;
            }

            var lastCandle = candles[currentBarIndex];
            if (lastCandle == null)
            {
                return false;
            }

            _currentBarTime = lastCandle.t;

            // The period is inferred from the shorter of the last two candle gaps, e.g. 10:00 and
            // 10:05 give 5 minutes, so a session gap before the current bar is not taken as the
            // period. A zero or negative gap keeps the previous period, which starts at one minute.
            if (currentBarIndex > 0)
            {
                var previousCandle = candles[currentBarIndex - 1];
                if (previousCandle != null)
                {
                    var detectedPeriod = _currentBarTime - previousCandle.t;
                    if (currentBarIndex > 1)
                    {
                        var earlierCandle = candles[currentBarIndex - 2];
                        if (earlierCandle != null)
                        {
                            var earlierPeriod = previousCandle.t - earlierCandle.t;
                            // Example: candles at 09:55, 10:00 and 14:00 give a detected gap of 4
                            // hours but an earlier gap of 5 minutes, so the period becomes 5
                            // minutes.
                            if (earlierPeriod > TimeSpan.Zero && earlierPeriod < detectedPeriod)
                            {
                                detectedPeriod = earlierPeriod;
                            }
                        }
                    }

                    if (detectedPeriod > TimeSpan.Zero)
                    {
                        _barPeriod = detectedPeriod;
                    }
                }
            }

            _hasCurrentBar = true;
            return true;
        }

        /// <summary>
        /// Maps barsAgo to index CurrentBar - barsAgo - 1, e.g. CurrentBar 10 and barsAgo 0 read
        /// index 9. It returns false for negative barsAgo, CurrentBar of zero or less, an index
        /// outside the list, a null candle, or a list access exception.
        /// </summary>
        private bool TryGetBarTime(int barsAgo, out DateTime barTime)
        {
            barTime = default;
            var context = GetDataCalcContext();
            var candles = context?.Candles;
            if (context == null || candles == null || barsAgo < 0)
            {
                return false;
            }

            var currentBar = context.CurrentBar;
            var index = currentBar - barsAgo - 1;
            if (currentBar <= 0 || index < 0)
            {
                return false;
            }

            try
            {
                if (index >= candles.Count)
                {
                    return false;
                }

                var candle = candles[index];
                if (candle == null)
                {
                    return false;
                }

                barTime = candle.t;
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The offset is measured from the left, from the centre or from the right edge. Example:
        /// panel 800, width 92.4, Right with XOffset 10 raises the offset to 42, giving x = 665.6.
        /// The clamp keeps the box inside the panel, and x is 0 when the box is wider than the
        /// panel.
        /// </summary>
        private double ResolveX(double panelWidth, double width)
        {
            var right = HorizontalPosition == HorizontalAlignment.Right ? Math.Max(XOffset, 42) : XOffset;
            var x = HorizontalPosition switch
            {
                HorizontalAlignment.Left => right,
                HorizontalAlignment.Center => (panelWidth - width) / 2.0 + right,
                _ => panelWidth - width - right
            };

            return Math.Clamp(x, 0, Math.Max(0, panelWidth - width));
        }

        /// <summary>
        /// Unspecified times take whichever clock is nearer in hours: a bar at 14:00 with UTC at
        /// 14:02 and local time at 16:02 picks UTC. A tie picks local time.
        /// </summary>
        private static DateTime ResolveCurrentClock(DateTime barTime)
        {
            if (barTime.Kind == DateTimeKind.Utc)
            {
                return System.DateTime.UtcNow;
            }

            if (barTime.Kind == DateTimeKind.Local)
            {
                return System.DateTime.Now;
            }

            var localNow = System.DateTime.Now;
            var utcNow = System.DateTime.UtcNow;
            return Math.Abs((barTime - utcNow).TotalHours) < Math.Abs((barTime - localNow).TotalHours)
                ? utcNow
                : localNow;
        }

        /// <summary>
        /// Rolls a past close forward by whole periods until it lies strictly after now: close
        /// 10:05, period 5 minutes, now 10:12 gives floor(7/5)+1 = 2 periods, so 10:15; now exactly
        /// 10:10 also gives 10:15.
        /// </summary>
        private static DateTime AdvanceToActiveBarClose(DateTime closeTime, TimeSpan period, DateTime now)
        {
            if (period <= TimeSpan.Zero || closeTime > now)
            {
                return closeTime;
            }

            var elapsedBars = Math.Floor((now - closeTime).TotalSeconds / period.TotalSeconds) + 1;
            if (elapsedBars <= 0 || double.IsNaN(elapsedBars) || double.IsInfinity(elapsedBars))
            {
                return closeTime;
            }

            // Caps the period count so that bars * period.Ticks cannot overflow a long.
            var maxBars = long.MaxValue / Math.Max(1L, period.Ticks);
            var bars = (long)Math.Min(elapsedBars, maxBars);
            return closeTime.AddTicks(bars * period.Ticks);
        }

        /// <summary>
        /// Bottom is the default branch: panel 400, height 26 and YOffset 10 give y = 364. No
        /// minimum offset applies, unlike ResolveX.
        /// </summary>
        private double ResolveY(double panelHeight, double height)
        {
            var y = VerticalPosition switch
            {
                VerticalAlignment.Top => YOffset,
                VerticalAlignment.Center => (panelHeight - height) / 2.0 + YOffset,
                _ => panelHeight - height - YOffset
            };

            return Math.Clamp(y, 0, Math.Max(0, panelHeight - height));
        }

        private void StartRenderTimer()
        {
            // Prevents a second timer when Historical is reached again.
            if (_renderTimer != null)
            {
                return;
            }

            // Without a running WPF Application no timer is made, and the text only updates on
            // redraws from the chart itself.
            var dispatcher = WpfApp.Current?.Dispatcher;
            if (dispatcher == null)
            {
                return;
            }

            // Background priority lets the one-second ticks wait behind higher-priority dispatcher
            // work.
            _renderTimer = new WpfDispatcherTimer(WpfDispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _renderTimer.Tick += RenderTimer_OnTick;
            _renderTimer.Start();
        }

        private void StopRenderTimer()
        {
            if (_renderTimer == null)
            {
                return;
            }

            // Unsubscribing and nulling let StartRenderTimer create a fresh timer later.
            _renderTimer.Stop();
            _renderTimer.Tick -= RenderTimer_OnTick;
            _renderTimer = null;
        }

        /// <summary>
        /// Only asks the chart to redraw, and OnRender recomputes the text; when not ready it
        /// clears the bar flag and skips the redraw.
        /// </summary>
        private void RenderTimer_OnTick(object? sender, EventArgs e)
        {
            if (!IsLiveTimerReady())
            {
                _hasCurrentBar = false;
                return;
            }

            InvalidateChartVisual();
        }
    }
}
