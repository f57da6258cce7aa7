/*
 * Marks large trades on the price chart as circles, and fast one-direction runs of trades across
 * several price levels ("sweeps") as bars. Tick updates are filtered, rounded to the tick grid and
 * classified as buy or sell. They then go either straight into per-bar single markers or into one
 * open sweep candidate, which later becomes a sweep marker or is replayed as single markers. Bar
 * updates can also add markers from a bar's volume. All markers live in one shared list that
 * rendering, alerts and the analysis-event query read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Windows.Media;
using System.Xml.Serialization;
using GalteVan.Chart.Interfaces;
using GalteVan.Chart.Rendering;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;

namespace GalteVan.Custom.Indicators
{
    public class BarBigTrade : Indicator, IChartOverlayRenderer, IIndicatorAnalysisProvider
    {
        private const string IndicatorName = "BarBigTrade";
        private const string IndicatorVersion = "1.0";
        private const string SinglePrintGroup = "01. Single Print";
        private const string SweepGroup = "02. Sweep Events";
        private const string DisplayGroup = "03. Display";
        private const string ColorGroup = "04. Colors";
        private const string AlertGroup = "05. Alerts";
        /// <summary>
        /// Upper bound for the two volume Range attributes, given as text because the attributes
        /// are declared with typeof(long).
        /// </summary>
        private const string MaxConfigurableVolumeText = "1000000000000";

        /// <summary>
        /// Every marker, single and sweep, in creation order; OnRender and GetRecentAnalysisEvents
        /// copy it before reading.
        /// </summary>
        private readonly List<BarBigTradeMarker> _markers = new List<BarBigTradeMarker>();
        /// <summary>
        /// Single markers only, keyed by bar index, so a later trade at the same bar and price can
        /// merge into an existing marker; sweep markers are never stored here and so never pair
        /// with singles.
        /// </summary>
        private readonly Dictionary<int, List<BarBigTradeMarker>> _singleMarkersByBar = new Dictionary<int, List<BarBigTradeMarker>>();
        private Series<double> _signalSeries;
        /// <summary>
        /// Bar index last given a fallback marker; it stops OnBarUpdate from adding a second
        /// fallback marker for the same completed bar.
        /// </summary>
        private int _lastFallbackBar = -1;
        /// <summary>
        /// The sweep run currently being built; null when none is open. Only one candidate exists
        /// at a time.
        /// </summary>
        private SweepCandidate _activeSweep;
        /// <summary>
        /// Rounded price of the previous accepted trade, read by ClassifyTrade before it is
        /// overwritten; 0 means no trade yet.
        /// </summary>
        private double _lastTradePrice;

        [GalteVanProperty]
        [Range(typeof(long), "1", MaxConfigurableVolumeText)]
        [Display(Name = "Single Print Min Volume", GroupName = SinglePrintGroup, Order = 1)]
        public long MinVolume { get; set; }

        [GalteVanProperty]
        [Display(Name = "Use Bar Volume Fallback", GroupName = SinglePrintGroup, Order = 2)]
        public bool UseBarVolumeFallback { get; set; }

        [GalteVanProperty]
        [Display(Name = "Enable Sweep Markers", GroupName = SweepGroup, Order = 1)]
        public bool EnableSweepDetection { get; set; }

        [GalteVanProperty]
        [Range(typeof(long), "1", MaxConfigurableVolumeText)]
        [Display(Name = "Sweep Min Total Volume", GroupName = SweepGroup, Order = 2)]
        public long SweepMinVolume { get; set; }

        [GalteVanProperty]
        [Range(50, 5000)]
        [Display(Name = "Sweep Time Window (ms)", GroupName = SweepGroup, Order = 3)]
        public int SweepWindowMs { get; set; }

        [GalteVanProperty]
        [Range(2, 20)]
        [Display(Name = "Sweep Min Price Levels", GroupName = SweepGroup, Order = 4)]
        public int SweepMinLevels { get; set; }

        [GalteVanProperty]
        [Range(1.0, 5.0)]
        [Display(Name = "Min Size Multiplier", GroupName = DisplayGroup, Order = 1)]
        public double MinSizeMultiplier { get; set; }

        [GalteVanProperty]
        [Range(1.0, 8.0)]
        [Display(Name = "Max Size Multiplier", GroupName = DisplayGroup, Order = 2)]
        public double MaxSizeMultiplier { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show Volume Text", GroupName = DisplayGroup, Order = 3)]
        public bool ShowVolumeText { get; set; }

        [GalteVanProperty]
        [Range(8, 32)]
        [Display(Name = "Text Size", GroupName = DisplayGroup, Order = 4)]
        public int TextSize { get; set; }

        [GalteVanProperty]
        [Range(0, 100)]
        [Display(Name = "Marker Opacity", GroupName = DisplayGroup, Order = 5)]
        public int MarkerOpacity { get; set; }

        [GalteVanProperty]
        [Range(0, 20)]
        [Display(Name = "Marker Offset Ticks", GroupName = DisplayGroup, Order = 6)]
        public int MarkerOffsetTicks { get; set; }

        [GalteVanProperty]
        [Display(Name = "Buy Color", GroupName = ColorGroup, Order = 1)]
        public Color BuyColor { get; set; }

        [GalteVanProperty]
        [Display(Name = "Sell Color", GroupName = ColorGroup, Order = 2)]
        public Color SellColor { get; set; }

        [GalteVanProperty]
        [Display(Name = "Text Color", GroupName = ColorGroup, Order = 3)]
        public Color TextColor { get; set; }

        [GalteVanProperty]
        [Display(Name = "Enable Single Print Alert", GroupName = AlertGroup, Order = 1)]
        public bool AlertSingleBarBigTrade { get; set; }

        [GalteVanProperty]
        [Display(Name = "Enable Sweep Alert", GroupName = AlertGroup, Order = 2)]
        public bool AlertSweepBarBigTrade { get; set; }

        [GalteVanProperty]
        [Display(Name = "Single Print Sound File", GroupName = AlertGroup, Order = 3)]
        public string SingleBarBigTradeSoundFile { get; set; }

        [GalteVanProperty]
        [Display(Name = "Sweep Sound File", GroupName = AlertGroup, Order = 4)]
        public string SweepBarBigTradeSoundFile { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> Signals
        {
            get { return _signalSeries; }
        }

        [Browsable(false)]
        [XmlIgnore]
        public ChartRenderPass RenderPass
        {
            get { return ChartRenderPass.AfterSeries; }
        }

        [Browsable(false)]
        [XmlIgnore]
        public bool RenderOnPricePanel
        {
            get { return true; }
        }

        public override void OnStateChanged()
        {
            // SetDefaults fills in parameter values, DataLoaded creates the output series, and
            // Terminated closes any open sweep candidate so its trades still become markers and
            // alerts.
            if (State == GalteVan.Core.Enums.State.SetDefaults)
            {
                SetDefaultParameterValues();
                return;
            }

            if (State == GalteVan.Core.Enums.State.DataLoaded)
            {
                _signalSeries = new Series<double>();
                AddSeries(_signalSeries);
                return;
            }

            if (State == GalteVan.Core.Enums.State.Terminated)
            {
                FinalizeActiveSweepCandidate();
            }
        }

        private void SetDefaultParameterValues()
        {
            Name = IndicatorName;
            Version = IndicatorVersion;
            IsAutoscale = false;
            MinVolume = 30;
            UseBarVolumeFallback = false;
            EnableSweepDetection = false;
            SweepMinVolume = 30;
            SweepWindowMs = 300;
            SweepMinLevels = 5;
            MinSizeMultiplier = 1.0;
            MaxSizeMultiplier = 2.0;
            ShowVolumeText = true;
            TextSize = 11;
            MarkerOpacity = 45;
            MarkerOffsetTicks = 0;
            BuyColor = Colors.DarkCyan;
            SellColor = Colors.Crimson;
            TextColor = Colors.White;
            AlertSingleBarBigTrade = false;
            AlertSweepBarBigTrade = false;
            SingleBarBigTradeSoundFile = string.Empty;
            SweepBarBigTradeSoundFile = string.Empty;
        }

        public override void OnBarUpdate()
        {
            if (_signalSeries != null)
            {
                // Reset to 0 on each bar update; the marker methods overwrite it with a marker's
                // volume when one is added or merged.
                _signalSeries[0] = 0;
            }

            // Fallback markers are built from bar volume only when the option is on and at least
            // one earlier bar exists.
            if (!UseBarVolumeFallback || CurrentBar < 1)
            {
                return;
            }

            // The marker is filed under the previous bar index, the same index OnTickUpdate uses
            // for trades.
            var completedBarIndex = CurrentBar - 1;
            if (_lastFallbackBar == completedBarIndex)
            {
                return;
            }

            // _lastFallbackBar is set only after the volume check passes, so a bar below MinVolume
            // is checked again on later updates.
            var volume = SafeVolume(Volume[0]);
            if (volume < MinVolume)
            {
                return;
            }

            _lastFallbackBar = completedBarIndex;

            // Side comes from the bar body: a close at or above the open counts as buying, so a
            // flat bar is a buy.
            var isBuy = Close[0] >= Open[0];
            var price = Close[0];
            AddOrMergeSingleMarker(completedBarIndex, price, isBuy, volume, true);
        }

        public override void OnTickUpdate(ICandle candle, ICandle tick)
        {
            if (tick == null || CurrentBar < 1)
            {
                return;
            }

            if (!IsTradeTick(tick))
            {
                return;
            }

            var totalVolume = SafeVolume(tick.V);
            if (totalVolume <= 0)
            {
                return;
            }

            // Rounding to the tick grid lets repeated trades at one level compare equal; with
            // TickSize 0.25, 100.13 / 0.25 = 400.52 rounds to 401, giving 100.25.
            var tradePrice = RoundToTickSize(tick.C);
            if (tradePrice <= 0)
            {
                return;
            }

            var isBuy = ClassifyTrade(tradePrice, candle, tick);
            // Trades are attributed to CurrentBar - 1, clamped at 0, matching the index used by
            // the bar-volume fallback.
            var barIndex = Math.Max(0, CurrentBar - 1);

            // With sweep detection on, every trade goes through the candidate and large singles
            // come out only when the candidate closes; with it off, trades at or above MinVolume
            // become singles at once.
            if (EnableSweepDetection)
            {
                ProcessSweepTick(barIndex, tradePrice, isBuy, totalVolume, tick.t);
            }
            else if (totalVolume >= MinVolume)
            {
                AddOrMergeSingleMarker(barIndex, tradePrice, isBuy, totalVolume, false);
            }

            // Updated after classification so the next trade compares against this one.
            _lastTradePrice = tradePrice;
        }

        private bool IsTradeTick(ICandle tick)
        {
            if (tick == null)
            {
                return false;
            }

            // A non-aggregated tick with positive price and volume counts as a trade; otherwise
            // the tick is accepted only when open, high, low and close are all equal, that is, a
            // single-price print.
            if (!tick.IsAggVolume && tick.C > 0 && tick.V > 0)
            {
                return true;
            }

            return AreClose(tick.O, tick.H) && AreClose(tick.O, tick.L) && AreClose(tick.O, tick.C);
        }

        /// <summary>
        /// Returns true for buy. Uses the tick rule first: a move up from the last trade price is a
        /// buy, a move down a sell. For example, 100.25 then 100.50 gives buy. On an unchanged or
        /// first price it falls back to the candle's body direction, then to the tick's own close
        /// versus open.
        /// </summary>
        private bool ClassifyTrade(double price, ICandle candle, ICandle tick)
        {
            if (_lastTradePrice > 0 && !AreClose(price, _lastTradePrice))
            {
                return price > _lastTradePrice;
            }

            if (candle != null && !AreClose(candle.C, candle.O))
            {
                return candle.C >= candle.O;
            }

            return tick.C >= tick.O;
        }

        /// <summary>
        /// Each trade either opens a candidate, extends the open one, or closes it and opens a new
        /// one starting with this trade, so no trade is dropped.
        /// </summary>
        private void ProcessSweepTick(int barIndex, double price, bool isBuy, long volume, DateTime eventTime)
        {
            if (_activeSweep == null)
            {
                StartNewSweepCandidate(barIndex, price, isBuy, volume, eventTime);
                return;
            }

            if (ShouldContinueSweep(_activeSweep, price, isBuy, eventTime))
            {
                ExtendSweepCandidate(_activeSweep, barIndex, price, volume, eventTime);
                return;
            }

            FinalizeActiveSweepCandidate();
            StartNewSweepCandidate(barIndex, price, isBuy, volume, eventTime);
        }

        private void StartNewSweepCandidate(int barIndex, double price, bool isBuy, long volume, DateTime eventTime)
        {
            _activeSweep = new SweepCandidate
            {
                IsBuy = isBuy,
                StartTime = eventTime,
                LastTime = eventTime,
                StartBarIndex = barIndex,
                LastBarIndex = barIndex,
                StartPrice = price,
                LastPrice = price,
                TotalVolume = volume,
                PriceLevels = new HashSet<double>(),
                PendingSingles = new List<PendingSinglePrint>()
            };

            // The starting price counts as the first distinct level toward SweepMinLevels.
            _activeSweep.PriceLevels.Add(price);
            TryAddPendingSingle(_activeSweep, barIndex, price, isBuy, volume);
        }

        /// <summary>
        /// The candidate keeps its original side; only time, bar, last price, volume and the level
        /// set move forward.
        /// </summary>
        private void ExtendSweepCandidate(SweepCandidate candidate, int barIndex, double price, long volume, DateTime eventTime)
        {
            candidate.LastTime = eventTime;
            candidate.LastBarIndex = barIndex;
            candidate.LastPrice = price;
            candidate.TotalVolume += volume;
            // PriceLevels is a set, so repeated trades at one rounded price add volume but not
            // levels.
            candidate.PriceLevels.Add(price);
            TryAddPendingSingle(candidate, barIndex, price, candidate.IsBuy, volume);
        }

        /// <summary>
        /// A run continues only on the same side, within SweepWindowMs of the previous trade (not
        /// of the first), and without stepping back: buys must not fall, sells must not rise. With
        /// a 300 ms window, trades at 0, 200 and 450 ms all continue, since each gap is at most
        /// 300.
        /// </summary>
        private bool ShouldContinueSweep(SweepCandidate candidate, double price, bool isBuy, DateTime eventTime)
        {
            if (candidate == null || candidate.IsBuy != isBuy)
            {
                return false;
            }

            if (eventTime.Subtract(candidate.LastTime).TotalMilliseconds > SweepWindowMs)
            {
                return false;
            }

            if (candidate.IsBuy && price < candidate.LastPrice)
            {
                return false;
            }

            if (!candidate.IsBuy && price > candidate.LastPrice)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only trades that would qualify as singles on their own are held, so a failed sweep
        /// yields the same singles as running with sweep detection off.
        /// </summary>
        private void TryAddPendingSingle(SweepCandidate candidate, int barIndex, double price, bool isBuy, long volume)
        {
            if (candidate == null || volume < MinVolume)
            {
                return;
            }

            candidate.PendingSingles.Add(new PendingSinglePrint
            {
                BarIndex = barIndex,
                Price = price,
                IsBuy = isBuy,
                Volume = volume
            });
        }

        /// <summary>
        /// A qualified run becomes one sweep marker and its held singles are discarded; an
        /// unqualified run releases its held singles as ordinary single markers. Either way the
        /// candidate is cleared.
        /// </summary>
        private void FinalizeActiveSweepCandidate()
        {
            if (_activeSweep == null)
            {
                return;
            }

            if (IsQualifiedSweep(_activeSweep))
            {
                AddSweepMarker(_activeSweep);
            }
            else
            {
                foreach (var pending in _activeSweep.PendingSingles)
                {
                    AddOrMergeSingleMarker(pending.BarIndex, pending.Price, pending.IsBuy, pending.Volume, false);
                }
            }

            _activeSweep = null;
        }

        /// <summary>
        /// Both thresholds must hold. With defaults of 30 volume and 5 levels, a run of 40
        /// contracts over 4 distinct prices fails on levels.
        /// </summary>
        private bool IsQualifiedSweep(SweepCandidate candidate)
        {
            return candidate != null &&
                   candidate.TotalVolume >= SweepMinVolume &&
                   candidate.PriceLevels != null &&
                   candidate.PriceLevels.Count >= SweepMinLevels;
        }

        /// <summary>
        /// Merges by bar, price and side. A same-side match at the same price gets the volume added
        /// in place and returns without a new alert. An opposite-side marker at that price is
        /// flagged, as is the new marker, so the two can be drawn apart.
        /// </summary>
        private void AddOrMergeSingleMarker(int barIndex, double price, bool isBuy, long volume, bool fallbackBarVolume)
        {
            if (!_singleMarkersByBar.TryGetValue(barIndex, out var markersAtBar))
            {
                markersAtBar = new List<BarBigTradeMarker>();
                _singleMarkersByBar[barIndex] = markersAtBar;
            }

            var hasOppositePair = false;

            foreach (var marker in markersAtBar)
            {
                if (!AreClose(marker.Price, price))
                {
                    continue;
                }

                // Returns on the first same-side match; opposite-side markers earlier in the list
                // have already been flagged by this point.
                if (marker.IsBuy == isBuy)
                {
                    marker.TotalVolume += volume;

                    if (_signalSeries != null)
                    {
                        _signalSeries[0] = marker.TotalVolume;
                    }

                    InvalidateChart();
                    return;
                }

                marker.HasOppositePair = true;
                hasOppositePair = true;
            }

            var newMarker = new BarBigTradeMarker
            {
                Id = _markers.Count + 1,
                BarIndex = barIndex,
                Price = price,
                StartPrice = price,
                EndPrice = price,
                IsBuy = isBuy,
                IsSweep = false,
                HasOppositePair = hasOppositePair,
                TotalVolume = volume,
                ScaleBaseVolume = MinVolume,
                IsFallbackBarVolume = fallbackBarVolume
            };

            markersAtBar.Add(newMarker);
            _markers.Add(newMarker);

            if (_signalSeries != null)
            {
                _signalSeries[0] = newMarker.TotalVolume;
            }

            InvalidateChart();
            // Alerts fire only for new markers, not for merges into an existing one.
            TriggerSingleBarBigTradeAlert(newMarker);
        }

        private void AddSweepMarker(SweepCandidate candidate)
        {
            if (candidate == null)
            {
                return;
            }

            var marker = new BarBigTradeMarker
            {
                Id = _markers.Count + 1,
                BarIndex = candidate.LastBarIndex,
                Price = candidate.LastPrice,
                StartPrice = candidate.StartPrice,
                EndPrice = candidate.LastPrice,
                IsBuy = candidate.IsBuy,
                IsSweep = true,
                HasOppositePair = false,
                TotalVolume = candidate.TotalVolume,
                ScaleBaseVolume = Math.Max(MinVolume, SweepMinVolume)
            };

            _markers.Add(marker);

            if (_signalSeries != null)
            {
                _signalSeries[0] = marker.TotalVolume;
            }

            InvalidateChart();
            TriggerSweepBarBigTradeAlert(marker);
        }

        public IReadOnlyList<IndicatorAnalysisEvent> GetRecentAnalysisEvents(int maxCount)
        {
            // The requested count is clamped to 1..100, and the last entries of the
            // creation-ordered list are returned, oldest first.
            var count = Math.Clamp(maxCount, 1, 100);
            BarBigTradeMarker[] markers;

            try
            {
                // Works on a copy of the list; if copying throws, an empty result is returned.
                markers = _markers.ToArray();
            }
            catch
            {
                return Array.Empty<IndicatorAnalysisEvent>();
            }

            return markers
                .TakeLast(count)
                .Select(marker => new IndicatorAnalysisEvent
                {
                    BarIndex = marker.BarIndex,
                    Kind = marker.IsSweep ? "Sweep" : "Single print",
                    Direction = marker.IsBuy ? "Buy" : "Sell",
                    Label = (marker.IsBuy ? "Buy " : "Sell ") + (marker.IsSweep ? "sweep" : "big trade"),
                    Price = marker.Price,
                    EndPrice = marker.EndPrice,
                    Value = marker.TotalVolume,
                    Details = BuildAnalysisDetails(marker)
                })
                .ToList();
        }

        /// <summary>
        /// Builds a comma-joined note listing the sweep's price span when it has one, an
        /// opposite-side pair, and a fallback origin; a plain single print gives an empty string.
        /// </summary>
        private string BuildAnalysisDetails(BarBigTradeMarker marker)
        {
            var details = new List<string>();
            if (marker.IsSweep && !AreClose(marker.StartPrice, marker.EndPrice))
            {
                details.Add("range " + marker.StartPrice.ToString(CultureInfo.InvariantCulture) + "-" + marker.EndPrice.ToString(CultureInfo.InvariantCulture));
            }
            if (marker.HasOppositePair)
            {
                details.Add("opposite-side trade at the same price");
            }
            if (marker.IsFallbackBarVolume)
            {
                details.Add("bar-volume fallback");
            }

            return string.Join(", ", details);
        }

        public void OnRender(IChartRenderContext context)
        {
            // Draws only on the main pane and only markers whose bar index lies inside the visible
            // range; it works on a copy of the marker list and skips drawing when copying throws.
            if (context == null || !context.IsMainPane || _markers.Count == 0)
            {
                return;
            }

            BarBigTradeMarker[] markers;
            try
            {
                markers = _markers.ToArray();
            }
            catch
            {
                return;
            }

            foreach (var marker in markers)
            {
                if (marker == null ||
                    marker.BarIndex < context.VisibleFromIndex ||
                    marker.BarIndex > context.VisibleToIndex)
                {
                    continue;
                }

                if (marker.IsSweep)
                {
                    DrawSweepMarker(context, marker);
                }
                else
                {
                    DrawSingleMarker(context, marker);
                }
            }
        }

        private void DrawSingleMarker(IChartRenderContext context, BarBigTradeMarker marker)
        {
            var x = context.GetXByBarIndex(marker.BarIndex);
            var y = context.GetYByPrice(GetMarkerPrice(marker));

            // Pushes paired buy and sell circles apart: buys to the right and sells to the left by
            // 25% of candle width but at least 5 pixels. A width of 12 gives 5, a width of 40
            // gives 10.
            if (marker.HasOppositePair)
            {
                x += marker.IsBuy ? Math.Max(5, context.CandleWidth * 0.25) : -Math.Max(5, context.CandleWidth * 0.25);
            }

            var diameter = GetMarkerDiameter(marker.TotalVolume, marker.ScaleBaseVolume, context.CandleWidth);
            var radius = diameter * 0.5;
            var fill = new ChartPaint(marker.IsBuy ? BuyColor : SellColor, GetNormalizedOpacity(MarkerOpacity));
            var stroke = new ChartStroke(new ChartPaint(marker.IsBuy ? BuyColor : SellColor, 1));

            context.DrawCircle(new ChartPoint(x, y), radius, fill, stroke);

            if (!ShowVolumeText)
            {
                return;
            }

            // The label box is at least 34 by 18 pixels and centred on the circle, so short labels
            // stay readable on small markers.
            var textWidth = Math.Max(diameter + 10, 34);
            var textHeight = Math.Max(diameter + 4, 18);
            context.DrawText(GetMarkerLabel(marker), new ChartRect(x - textWidth * 0.5, y - textHeight * 0.5, textWidth, textHeight), CreateTextStyle());
        }

        private void DrawSweepMarker(IChartRenderContext context, BarBigTradeMarker marker)
        {
            var x = context.GetXByBarIndex(marker.BarIndex);
            // The rectangle spans the sweep's start and end prices directly, so MarkerOffsetTicks
            // affects single circles only.
            var startY = context.GetYByPrice(marker.StartPrice);
            var endY = context.GetYByPrice(marker.EndPrice);
            var top = Math.Min(startY, endY);
            var bottom = Math.Max(startY, endY);
            var height = bottom - top;
            var tickHeight = GetTickVisualHeight(context, marker.Price);
            var minimumHeight = Math.Max(1, tickHeight);

            // A sweep whose span is smaller than one tick on screen is widened around its centre
            // to one tick's height.
            if (height < minimumHeight)
            {
                var center = (top + bottom) * 0.5;
                top = center - (minimumHeight * 0.5);
                bottom = center + (minimumHeight * 0.5);
                height = bottom - top;
            }

            // Width is never narrower than a candle, even when the volume scale gives a smaller
            // diameter.
            var width = Math.Max(context.CandleWidth, GetMarkerDiameter(marker.TotalVolume, marker.ScaleBaseVolume, context.CandleWidth));
            var fill = new ChartPaint(marker.IsBuy ? BuyColor : SellColor, GetNormalizedOpacity(MarkerOpacity));
            var stroke = new ChartStroke(new ChartPaint(marker.IsBuy ? BuyColor : SellColor, 1));
            var rect = new ChartRect(x - (width * 0.5), top, width, height);

            context.DrawRectangle(rect, fill, stroke);

            if (!ShowVolumeText)
            {
                return;
            }

            var textWidth = Math.Max(width + 10, 34);
            // The label is anchored to the top of the rectangle and is at least 18 pixels tall.
            var textHeight = Math.Max(height, 18);
            context.DrawText(GetMarkerLabel(marker), new ChartRect(x - (textWidth * 0.5), top, textWidth, textHeight), CreateTextStyle());
        }

        private ChartTextStyle CreateTextStyle()
        {
            return new ChartTextStyle
            {
                Paint = new ChartPaint(TextColor, 1),
                Background = ChartPaint.Transparent,
                Border = ChartPaint.Transparent,
                FontFamily = "Verdana",
                FontSize = TextSize,
                HorizontalAlignment = ChartTextHorizontalAlignment.Center,
                VerticalAlignment = ChartTextVerticalAlignment.Center
            };
        }

        /// <summary>
        /// Pixel height of one tick at this price, with a floor of 1. The render context's tick
        /// size is preferred and the indicator's is used if that is not positive.
        /// </summary>
        private double GetTickVisualHeight(IChartRenderContext context, double price)
        {
            var tickSize = context.TickSize > 0 ? context.TickSize : TickSize;
            if (tickSize <= 0)
            {
                return 1;
            }

            return Math.Max(1, Math.Abs(context.GetYByPrice(price + tickSize) - context.GetYByPrice(price)));
        }

        /// <summary>
        /// Diameter is the candle width times volume divided by the base volume, clamped between
        /// the min and max multipliers of candle width; the max is forced to be at least the min.
        /// With width 8 and base 30, volume 90 gives 24, clamped to 16 under the 1.0 and 2.0
        /// defaults, while volume 15 gives 4 and is raised to 8.
        /// </summary>
        private double GetMarkerDiameter(long totalVolume, long scaleBaseVolume, double candleWidth)
        {
            var baseVolume = scaleBaseVolume > 0 ? scaleBaseVolume : MinVolume;
            if (baseVolume <= 0)
            {
                return Math.Max(1, candleWidth);
            }

            var minMultiplier = Math.Max(1, MinSizeMultiplier);
            var maxMultiplier = Math.Max(minMultiplier, MaxSizeMultiplier);
            var proportionalDiameter = candleWidth * (totalVolume / (double)baseVolume);
            var minDiameter = Math.Max(1, candleWidth * minMultiplier);
            var maxDiameter = Math.Max(minDiameter, candleWidth * maxMultiplier);
            return Math.Clamp(proportionalDiameter, minDiameter, maxDiameter);
        }

        private double GetMarkerPrice(BarBigTradeMarker marker)
        {
            var price = marker.Price;
            var offset = TickSize > 0 ? TickSize * MarkerOffsetTicks : 0;

            if (marker.IsSweep)
            {
                // A sweep is anchored at its extreme in its own direction: the highest price for
                // buys, the lowest for sells.
                price = marker.IsBuy ? Math.Max(marker.StartPrice, marker.EndPrice) : Math.Min(marker.StartPrice, marker.EndPrice);
            }

            if (offset > 0)
            {
                // The offset moves buys up and sells down by MarkerOffsetTicks ticks.
                price += marker.IsBuy ? offset : -offset;
            }

            return price;
        }

        private string GetMarkerLabel(BarBigTradeMarker marker)
        {
            // Prefix "S " marks a sweep and "B " a bar-volume fallback; single prints carry only
            // the volume.
            return (marker.IsSweep ? "S " : marker.IsFallbackBarVolume ? "B " : "") + FormatVolume(marker.TotalVolume);
        }

        private void TriggerSingleBarBigTradeAlert(BarBigTradeMarker marker)
        {
            if (!AlertSingleBarBigTrade)
            {
                return;
            }

            Print($"BarBigTrade single {(marker.IsBuy ? "buy" : "sell")} {marker.TotalVolume} @ {marker.Price}");
            PlaySoundFile(SingleBarBigTradeSoundFile);
        }

        private void TriggerSweepBarBigTradeAlert(BarBigTradeMarker marker)
        {
            if (!AlertSweepBarBigTrade)
            {
                return;
            }

            Print($"BarBigTrade sweep {(marker.IsBuy ? "buy" : "sell")} {marker.TotalVolume} @ {marker.Price}");
            PlaySoundFile(SweepBarBigTradeSoundFile);
        }

        private void PlaySoundFile(string path)
        {
            // An empty or blank path means the alert has no sound.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Failures such as a missing or unreadable file are printed instead of thrown, so the
            // tick handler keeps running.
            try
            {
                using (var player = new SoundPlayer(path))
                {
                    player.Play();
                }
            }
            catch (Exception ex)
            {
                Print("BarBigTrade alert sound error: " + ex.Message);
            }
        }

        /// <summary>
        /// Non-finite or non-positive volume becomes 0, which callers treat as "no trade". Other
        /// values are rounded with Math.Round's default midpoint-to-even rule, so 2.5 becomes 2.
        /// </summary>
        private long SafeVolume(double volume)
        {
            if (double.IsNaN(volume) || double.IsInfinity(volume) || volume <= 0)
            {
                return 0;
            }

            return (long)Math.Round(volume);
        }

        private double RoundToTickSize(double price)
        {
            if (TickSize <= 0)
            {
                return price;
            }

            // With TickSize 0.25, a price of 100.13 becomes 100.25.
            return Math.Round(price / TickSize) * TickSize;
        }

        private bool AreClose(double left, double right)
        {
            // Tolerance is one ten-thousandth of a tick, for example 0.000025 at TickSize 0.25,
            // with a fixed tiny value when TickSize is not positive.
            var epsilon = TickSize > 0 ? TickSize * 0.0001 : 0.0000001;
            return Math.Abs(left - right) <= epsilon;
        }

        /// <summary>
        /// Maps the 0..100 opacity setting to 0..1, clamping outside values; 45 gives 0.45.
        /// </summary>
        private double GetNormalizedOpacity(int opacity)
        {
            if (opacity < 0)
            {
                return 0;
            }

            if (opacity > 100)
            {
                return 1;
            }

            return opacity / 100.0;
        }

        /// <summary>
        /// Frozen brushes are read-only and can be used across threads.
        /// </summary>
        private Brush CreateBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Shortens with one optional decimal: 1500 gives "1.5K", 2000000 gives "2M", and 950 stays
        /// "950".
        /// </summary>
        private string FormatVolume(long volume)
        {
            var absoluteVolume = Math.Abs((double)volume);
            if (absoluteVolume >= 1000000)
            {
                return (volume / 1000000.0).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            }

            if (absoluteVolume >= 1000)
            {
                return (volume / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            }

            return volume.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// One drawn marker. Price is a single's trade price or a sweep's last price. StartPrice
        /// and EndPrice are equal for singles. TotalVolume can grow by merging, and ScaleBaseVolume
        /// is the divisor used for sizing.
        /// </summary>
        private sealed class BarBigTradeMarker
        {
            public int Id { get; set; }
            public int BarIndex { get; set; }
            public double Price { get; set; }
            public double StartPrice { get; set; }
            public double EndPrice { get; set; }
            public bool IsBuy { get; set; }
            public bool IsSweep { get; set; }
            public bool HasOppositePair { get; set; }
            public bool IsFallbackBarVolume { get; set; }
            public long TotalVolume { get; set; }
            public long ScaleBaseVolume { get; set; }
        }

        /// <summary>
        /// A trade at or above MinVolume held back while a sweep candidate is open, to be released
        /// as a single marker if the sweep fails.
        /// </summary>
        private sealed class PendingSinglePrint
        {
            public int BarIndex { get; set; }
            public double Price { get; set; }
            public bool IsBuy { get; set; }
            public long Volume { get; set; }
        }

        /// <summary>
        /// The state of one open run of same-side trades. PriceLevels holds the distinct rounded
        /// prices, and TotalVolume sums every trade in the run, including those below MinVolume.
        /// </summary>
        private sealed class SweepCandidate
        {
            public bool IsBuy { get; set; }
            public DateTime StartTime { get; set; }
            public DateTime LastTime { get; set; }
            public int StartBarIndex { get; set; }
            public int LastBarIndex { get; set; }
            public double StartPrice { get; set; }
            public double LastPrice { get; set; }
            public long TotalVolume { get; set; }
            public HashSet<double> PriceLevels { get; set; }
            public List<PendingSinglePrint> PendingSingles { get; set; }
        }
    }
}
