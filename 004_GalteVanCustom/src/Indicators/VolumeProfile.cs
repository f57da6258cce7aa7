/*
 * Builds a volume-at-price histogram over a window of recent candles and plots three lines: the
 * price bucket with the most volume, and the highest and lowest buckets among those that together
 * reach a set share of total volume. OnStateChanged sets the defaults and creates the three plots
 * at SetDefaults. At DataLoaded it binds a fresh series to each plot and allocates the dictionary.
 * Once enough bars exist, each OnBarUpdate rebuilds the dictionary and total in
 * BuildVolumeProfile, derives the three current levels from them, and writes those levels to index
 * 0 of the series. The levels read the shared dictionary, so the build has to run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows.Media;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Enums;
using GalteVan.Chart.Interfaces;
using GalteVan.Core;
using GalteVan.Core.Attributes;
using GalteVan.Core.CustomProperties;
using GalteVan.Core.Enums;
using Series = GalteVan.Core.DataCalc.Series<double>;

namespace GalteVan.Custom.Indicators
{
    public class VolumeProfile : Indicator
    {
        private const string IndicatorName = "Volume Profile";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";
        private const string Visuals = "Appearances";

        /// <summary>
        /// Sets both the size of the candle window and the warm-up: nothing is computed while
        /// CurrentBar is below this value.
        /// </summary>
        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Look Back Bars", GroupName = Parameters, Order = 1)]
        public int LookBackBars { get; set; }

        /// <summary>
        /// Share of the summed raw candle volume that the value area must reach; 70 means 70%.
        /// </summary>
        [GalteVanProperty]
        [Range(1d, 100d)]
        [Display(Name = "Value Area %", GroupName = Parameters, Order = 2)]
        public double ValueAreaPercent { get; set; }

        /// <summary>
        /// Bucket width in ticks; the width is TickSize times this, so a TickSize of 0.25 and a
        /// multiplier of 4 give 1.0.
        /// </summary>
        [GalteVanProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Tick Multiplier", GroupName = Parameters, Order = 3)]
        public int TickMultiplier { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show POC", GroupName = Visuals, Order = 10)]
        public bool ShowPOC { get; set; }

        [GalteVanProperty]
        [Display(Name = "Show VAH/VAL", GroupName = Visuals, Order = 11)]
        public bool ShowValueArea { get; set; }

        [GalteVanProperty]
        [Display(Name = "POC Color", GroupName = Visuals, Order = 20)]
        public Color POCColor { get; set; }

        [GalteVanProperty]
        [Display(Name = "VAH Color", GroupName = Visuals, Order = 21)]
        public Color VAHColor { get; set; }

        [GalteVanProperty]
        [Display(Name = "VAL Color", GroupName = Visuals, Order = 22)]
        public Color VALColor { get; set; }

        [GalteVanProperty]
        [Browsable(false)]
        [Display(Name = "Profile Color", GroupName = Visuals, Order = 23)]
        public Color ProfileColor { get; set; }

        private Series _pocSeries;
        private Series _vahSeries;
        private Series _valSeries;
        private Plot _pocPlot;
        private Plot _vahPlot;
        private Plot _valPlot;

        /// <summary>
        /// Keys are prices rounded to multiples of the bucket width; values are summed volume. The
        /// dictionary is cleared and refilled on every computed bar.
        /// </summary>
        private Dictionary<double, long> _volumeProfile;
        private double _currentPOC;
        private double _currentVAH;
        private double _currentVAL;
        /// <summary>
        /// Sum of each candle's whole volume. This is the base for the value-area target, not the
        /// sum of the dictionary values.
        /// </summary>
        private long _totalVolume;

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                SetDefaultParameterValues();
                CreatePlots();
            }
            else if (State == State.DataLoaded)
            {
                // The dictionary is created only here, so bar updates depend on DataLoaded having
                // run.
                AssignSeries();
                _volumeProfile = new Dictionary<double, long>();
            }
        }

        private void SetDefaultParameterValues()
        {
            Name = IndicatorName;
            Version = IndicatorVersion;
            LookBackBars = 100;
            ValueAreaPercent = 70;
            TickMultiplier = 1;
            ShowPOC = true;
            ShowValueArea = true;
            POCColor = Colors.Yellow;
            VAHColor = Colors.Cyan;
            VALColor = Colors.Cyan;
            ProfileColor = Colors.Gray;
        }

        private void CreatePlots()
        {
            _pocPlot = new Plot
            {
                Thickness = 2,
                Color = POCColor
            };
            _pocPlot.ChartType = PlotChartType.Line;
            _pocPlot.Name = "POC";
            AddPanePlot(_pocPlot);

            _vahPlot = new Plot
            {
                Thickness = 1,
                Color = VAHColor
            };
            _vahPlot.ChartType = PlotChartType.Line;
            _vahPlot.Name = "VAH";
            AddPanePlot(_vahPlot);

            _valPlot = new Plot
            {
                Thickness = 1,
                Color = VALColor
            };
            _valPlot.ChartType = PlotChartType.Line;
            _valPlot.Name = "VAL";
            AddPanePlot(_valPlot);
        }

        /// <summary>
        /// EnsurePlots runs first so the three plot fields are non-null before DataSource is set.
        /// ApplyAppearance then copies the current color properties, which may differ from those
        /// captured when CreatePlots ran.
        /// </summary>
        private void AssignSeries()
        {
            EnsurePlots();

            _pocSeries = new Series();
            AddSeries(_pocSeries);
            _vahSeries = new Series();
            AddSeries(_vahSeries);
            _valSeries = new Series();
            AddSeries(_valSeries);

            _pocPlot.DataSource = _pocSeries;
            _vahPlot.DataSource = _vahSeries;
            _valPlot.DataSource = _valSeries;
            ApplyAppearance();
        }

        /// <summary>
        /// Plot fields that are still null are looked up in Plots by name. If any of the three is
        /// still missing, CreatePlots builds and adds all three again, replacing any that were
        /// found.
        /// </summary>
        private void EnsurePlots()
        {
            if (_pocPlot == null)
            {
                var plot = Plots?.FirstOrDefault(plot => plot?.Name == "POC");
                if (plot != null)
                {
                    _pocPlot = plot;
                }
            }

            if (_vahPlot == null)
            {
                var plot = Plots?.FirstOrDefault(plot => plot?.Name == "VAH");
                if (plot != null)
                {
                    _vahPlot = plot;
                }
            }

            if (_valPlot == null)
            {
                var plot = Plots?.FirstOrDefault(plot => plot?.Name == "VAL");
                if (plot != null)
                {
                    _valPlot = plot;
                }
            }

            if (_pocPlot == null || _vahPlot == null || _valPlot == null)
            {
                CreatePlots();
            }
        }

        /// <summary>
        /// Runs on every bar as well, so color changes reach the plots without recreating them.
        /// </summary>
        private void ApplyAppearance()
        {
            if (_pocPlot != null)
            {
                _pocPlot.Color = POCColor;
                _pocPlot.Thickness = 2;
            }
            if (_vahPlot != null)
            {
                _vahPlot.Color = VAHColor;
                _vahPlot.Thickness = 1;
            }
            if (_valPlot != null)
            {
                _valPlot.Color = VALColor;
                _valPlot.Thickness = 1;
            }
        }

        public override void OnBarUpdate()
        {
            ApplyAppearance();

            // With LookBackBars at 100, the series get no values until CurrentBar reaches 100.
            if (CurrentBar < LookBackBars)
                return;

            BuildVolumeProfile();
            CalculateProfileLevels();

            // NaN hides a line for this bar, while the level itself is still computed and exposed
            // through the Current properties.
            _pocSeries[0] = ShowPOC ? _currentPOC : double.NaN;
            _vahSeries[0] = ShowValueArea ? _currentVAH : double.NaN;
            _valSeries[0] = ShowValueArea ? _currentVAL : double.NaN;
        }

        private void BuildVolumeProfile()
        {
            _volumeProfile.Clear();
            _totalVolume = 0;

            // A non-positive bucket width leaves the dictionary empty, so the level calculation
            // falls back to this bar's close, high and low.
            var priceLevel = TickSize * TickMultiplier;
            if (priceLevel <= 0) return;

            // The loop is bounded by both the window and CurrentBar. GetCandle maps i to candle
            // index CurrentBar - 1 - i.
            for (int i = 0; i < LookBackBars && i < CurrentBar; i++)
            {
                var candle = GetCandle(i);
                if (candle == null) continue;

                var volume = (long)candle.V;
                _totalVolume += volume;

                var priceRange = candle.H - candle.L;
                // A candle narrower than one bucket, including one with H equal to L, is treated
                // as exactly one bucket.
                if (priceRange < priceLevel) priceRange = priceLevel;

                // Distribute volume across price levels in the candle range
                var priceSteps = Math.Max(1, (int)(priceRange / priceLevel));
                // The step count is truncated and the share uses integer division. A range of 2.6
                // with width 1.0 gives 2 steps, and a volume of 1001 puts 500 on each step.
                var volumePerStep = volume / priceSteps;

                for (int step = 0; step < priceSteps; step++)
                {
                    // Steps start at the low and move up, so the part of the range above the last
                    // step gets no volume. With low 10.3 and width 1.0, the steps round to 10 and
                    // 11. Rounding to the bucket grid lets candles that share a price add to the
                    // same key.
                    var price = candle.L + step * priceLevel;
                    var roundedPrice = Math.Round(price / priceLevel) * priceLevel;
                    if (!_volumeProfile.ContainsKey(roundedPrice))
                        _volumeProfile[roundedPrice] = 0;

                    _volumeProfile[roundedPrice] += volumePerStep;
                }
            }
        }

        private void CalculateProfileLevels()
        {
            if (_volumeProfile.Count == 0)
            {
                // The empty-profile fallback uses the current bar's prices.
                _currentPOC = Close[0];
                _currentVAH = High[0];
                _currentVAL = Low[0];
                return;
            }

            // Find Point of Control (POC) - price level with highest volume
            var pocEntry = _volumeProfile.OrderByDescending(kvp => kvp.Value).FirstOrDefault();
            _currentPOC = pocEntry.Key;

            // Calculate Value Area (VAH and VAL)
            CalculateValueArea();
        }

        /// <summary>
        /// Levels are taken in order of falling volume until the running sum reaches the target,
        /// and need not be adjacent to the POC. With a total of 1000 at 70%, the target is 700;
        /// levels of 400, 250 and 100 take three entries (650, then 750). VAH and VAL are the max
        /// and min keys taken. A total of 0 returns early and keeps the previous values.
        /// </summary>
        private void CalculateValueArea()
        {
            if (_volumeProfile.Count == 0 || _totalVolume == 0) return;

            var sortedLevels = _volumeProfile.OrderByDescending(kvp => kvp.Value).ToList();
            // The product is truncated to a whole volume.
            var targetVolume = (long)(_totalVolume * (ValueAreaPercent / 100.0));
            var accumulatedVolume = 0L;
            var valueAreaLevels = new List<double>();

            foreach (var level in sortedLevels)
            {
                valueAreaLevels.Add(level.Key);
                accumulatedVolume += level.Value;

                if (accumulatedVolume >= targetVolume)
                    break;
            }

            if (valueAreaLevels.Count > 0)
            {
                _currentVAH = valueAreaLevels.Max();
                _currentVAL = valueAreaLevels.Min();
            }
            else
            {
                _currentVAH = _currentPOC;
                _currentVAL = _currentPOC;
            }
        }

        /// <summary>
        /// Returns null when there is no context or the index is out of range; the caller skips
        /// such candles.
        /// </summary>
        private ICandle GetCandle(int barsAgo)
        {
            if (DataCalcContext == null) return null;
            var index = CurrentBar - 1 - barsAgo;
            if (index < 0 || index >= DataCalcContext.Candles.Count) return null;
            return DataCalcContext.Candles[index];
        }

        /// <summary>
        /// This and the two series below are hidden from the property grid and from XML
        /// serialization, and stay null until DataLoaded.
        /// </summary>
        [Browsable(false)]
        [System.Xml.Serialization.XmlIgnore]
        public Series POC => _pocSeries;

        [Browsable(false)]
        [System.Xml.Serialization.XmlIgnore]
        public Series VAH => _vahSeries;

        [Browsable(false)]
        [System.Xml.Serialization.XmlIgnore]
        public Series VAL => _valSeries;

        /// <summary>
        /// These return the levels from the last computed bar, or 0 before any bar has been
        /// computed.
        /// </summary>
        [Browsable(false)]
        [System.Xml.Serialization.XmlIgnore]
        public double CurrentPOC => _currentPOC;

        [Browsable(false)]
        [System.Xml.Serialization.XmlIgnore]
        public double CurrentVAH => _currentVAH;

        [Browsable(false)]
        [System.Xml.Serialization.XmlIgnore]
        public double CurrentVAL => _currentVAL;

        /// <summary>
        /// Returns a copy, so callers cannot change the internal dictionary; it reflects the last
        /// build.
        /// </summary>
        public Dictionary<double, long> GetCurrentProfile()
        {
            return new Dictionary<double, long>(_volumeProfile);
        }

        public double GetVolumeAtPrice(double price)
        {
            var priceLevel = TickSize * TickMultiplier;
            if (priceLevel <= 0) return 0;

            // Rounds the same way as BuildVolumeProfile so a raw price maps to the same key;
            // returns 0 when there is no entry.
            var roundedPrice = Math.Round(price / priceLevel) * priceLevel;
            return _volumeProfile.ContainsKey(roundedPrice) ? _volumeProfile[roundedPrice] : 0;
        }
    }
}
