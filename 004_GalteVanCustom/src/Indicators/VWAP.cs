/*
 * Computes a volume-weighted average price that resets at a user-set session start. Each bar walks
 * back from itself, summing volume × typical price and volume, until it reaches a bar of another
 * session or the Period limit, then divides the two sums. SessionDate maps any time to the date of
 * the session it belongs to, so the walk can compare bars by session.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using GalteVan.Chart.Classes;
using GalteVan.Core.Attributes;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;

namespace GalteVan.Custom.Indicators
{
    /// <summary>
    /// Volume-weighted average of the bars' typical price (high + low + close) / 3 since the
    /// session start (SessionStartHour:SessionStartMin; bars before it belong to the previous day's
    /// session), over at most the last Period bars; a Period of 0 or less takes the whole session.
    /// Without volume it is the bar's typical price.
    /// </summary>
    public class VWAP : Indicator
    {
        private const string IndicatorName = "VWAP";
        private const string IndicatorVersion = "1.0";
        private const string Parameters = "Parameters";

        private Plot _plot;

        [GalteVanProperty]
        [Range(0, int.MaxValue)]
        [Display(Name = "Period (0 = session)", GroupName = Parameters, Order = 1)]
        public int Period { get; set; }

        [GalteVanProperty]
        [Range(0, 23)]
        [Display(Name = "Session Start Hour", GroupName = Parameters, Order = 2)]
        public int SessionStartHour { get; set; }

        [GalteVanProperty]
        [Range(0, 59)]
        [Display(Name = "Session Start Minute", GroupName = Parameters, Order = 3)]
        public int SessionStartMin { get; set; }

        [Browsable(false)]
        [XmlIgnore]
        public Series<double> VWAPVal { get; private set; }

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                Name = IndicatorName;
                Version = IndicatorVersion;
                Period = 0;
                SessionStartHour = 0;
                SessionStartMin = 0;
                _plot = IndicatorOutput.AddPlot(this, "VWAP");
            }
            else if (State == State.DataLoaded)
            {
                VWAPVal = IndicatorOutput.AddSeries(this, _plot);
            }
        }

        public override void OnBarUpdate()
        {
            // Rebuilt on every bar from the two settings, so every bar is compared with the same
            // session boundary.
            TimeSpan sessionStart = new TimeSpan(SessionStartHour, SessionStartMin, 0);
            System.DateTime session = SessionDate(DateTime[0], sessionStart);
            // With Period 0 or less there is no cap beyond the bars loaded. Period 5 on the third
            // bar still gives 3, so i never passes the oldest bar.
            int count = Period > 0 ? Math.Min(Period, CurrentBar) : CurrentBar;
            double typicalVolume = 0;
            double volume = 0;
            // The loop stops at the first bar whose session differs, so bars from an earlier
            // session never count even when Period would reach them.
            for (int i = 0; i < count && SessionDate(DateTime[i], sessionStart) == session; i++)
            {
                typicalVolume += Volume[i] * (High[i] + Low[i] + Close[i]) / 3.0;
                volume += Volume[i];
            }

            // Zero total volume would divide by zero, so the current bar's typical price is used.
            // Example: volumes 100 and 300 at typical prices 10 and 12 give (1000 + 3600) / 400 =
            // 11.5.
            VWAPVal[0] = volume > 0 ? typicalVolume / volume : (High[0] + Low[0] + Close[0]) / 3.0;
        }

        private static System.DateTime SessionDate(System.DateTime time, TimeSpan sessionStart)
        {
            // With a start of 18:00, a bar at 02:00 belongs to the previous day's session and a
            // bar at 18:00 to its own date. A start of 00:00 gives every bar its own date.
            return time.TimeOfDay < sessionStart ? time.Date.AddDays(-1) : time.Date;
        }
    }
}
