/*
 * Returns configured custom indicators for an input series, reusing an existing instance when one
 * matches. Each indicator type has a pair of overloads. The shorter one forwards the host's
 * current Input to the longer one. The longer one scans DataCalcContext's cache for that type and
 * returns the first entry whose input and every listed parameter match. Otherwise it asks
 * DataCalcContext to create a new instance, copies the parameters onto it, calls ChangeState and
 * returns it. The options argument reaches creation but never takes part in the match.
 */
namespace GalteVan.Custom.Indicators
{
	public partial class Indicator : GalteVan.Core.DataCalc.IndicatorBase
	{
		/// <summary>
		/// Forwards to the explicit-input overload with the host's Input, so the series used is
		/// whatever Input refers to at the moment of the call; options passes through unchanged.
		/// </summary>
		public GalteVan.Custom.Indicators.ADXSuit ADXSuit(int period, GalteVan.Custom.Indicators.ADXSuit.MyView selectedView, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return ADXSuit(Input, period, selectedView, options);
		}

		/// <summary>
		/// The cache key here is input, period and selectedView. Two calls with period 14, the same
		/// view and the same input can get back one shared object, while period 14 and period 15
		/// give two separate instances.
		/// </summary>
		public GalteVan.Custom.Indicators.ADXSuit ADXSuit(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Custom.Indicators.ADXSuit.MyView selectedView, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Linear scan over the cached instances of this one type. The first match wins, so the
			// cost grows with the number of cached entries, and the enumeration order decides
			// which object comes back if several would match.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.ADXSuit>())
				if (cache.EqualsInput(input) && cache.Period == period && cache.SelectedView == selectedView)
					return cache;

			// Reached only when nothing in the cache matched. Because options is used here but
			// never compared above, a later call with equal parameters and different options may
			// be handed an instance created with these options.
			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.ADXSuit>(input, false, options);
			// Parameters are set after creation and before ChangeState, so the state change runs
			// with the requested values already on the instance.
			indicator.Period = period;
			indicator.SelectedView = selectedView;
			// Keep this after every property assignment; moving it earlier would let the state
			// change see the instance's initial values instead of period and selectedView.
			indicator.ChangeState();
			
			// Whether a later identical call finds this same object depends on what
			// DataCalcContext's cache holds, not on anything in this method.
			return indicator;
		}

		/// <summary>
		/// Same forwarding shape as above: the host's Input becomes the series, and options is
		/// handed on untouched.
		/// </summary>
		public GalteVan.Custom.Indicators.ATR ATR(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return ATR(Input, period, options);
		}

		public GalteVan.Custom.Indicators.ATR ATR(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Both EqualsInput and an equal period are required. Because && short-circuits, period
			// is compared only for entries already on the same input.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.ATR>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.ATR>(input, false, options);
			indicator.Period = period;
			// Called once, after Period is set, so the new instance never goes through ChangeState
			// with its initial period.
			indicator.ChangeState();
			
			return indicator;
		}

		/// <summary>
		/// This type takes no parameters besides options, so only the input series can decide
		/// reuse.
		/// </summary>
		public GalteVan.Custom.Indicators.BarBigTrade BarBigTrade(GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return BarBigTrade(Input, options);
		}

		public GalteVan.Custom.Indicators.BarBigTrade BarBigTrade(GalteVan.Chart.Interfaces.ISeries<double> input, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Input alone is the key: any cached instance on the same series is returned, whatever
			// options it was created with.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.BarBigTrade>())
				if (cache.EqualsInput(input))
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.BarBigTrade>(input, false, options);
			// ChangeState still runs even though there are no parameters to assign, so every newly
			// created indicator goes through the same step before it is returned.
			indicator.ChangeState();
			
			return indicator;
		}

		/// <summary>
		/// Forwards all ten display settings plus options, inserting the host's Input as the
		/// series.
		/// </summary>
		public GalteVan.Custom.Indicators.BarTimer BarTimer(GalteVan.Custom.Indicators.HorizontalAlignment horizontalPosition, GalteVan.Custom.Indicators.VerticalAlignment verticalPosition, int xOffset, int yOffset, bool showSeconds, int fontSize, System.Windows.Media.Color textColor, System.Windows.Media.Color backgroundColor, int opacity, bool showBackground, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return BarTimer(Input, horizontalPosition, verticalPosition, xOffset, yOffset, showSeconds, fontSize, textColor, backgroundColor, opacity, showBackground, options);
		}

		public GalteVan.Custom.Indicators.BarTimer BarTimer(GalteVan.Chart.Interfaces.ISeries<double> input, GalteVan.Custom.Indicators.HorizontalAlignment horizontalPosition, GalteVan.Custom.Indicators.VerticalAlignment verticalPosition, int xOffset, int yOffset, bool showSeconds, int fontSize, System.Windows.Media.Color textColor, System.Windows.Media.Color backgroundColor, int opacity, bool showBackground, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Every one of the ten settings must match, the two colors included through the ==
			// operator on Color. Changing only opacity, say from 80 to 90, yields a second
			// instance rather than altering the cached one.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.BarTimer>())
				if (cache.EqualsInput(input) && cache.HorizontalPosition == horizontalPosition && cache.VerticalPosition == verticalPosition && cache.XOffset == xOffset && cache.YOffset == yOffset && cache.ShowSeconds == showSeconds && cache.FontSize == fontSize && cache.TextColor == textColor && cache.BackgroundColor == backgroundColor && cache.Opacity == opacity && cache.ShowBackground == showBackground)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.BarTimer>(input, false, options);
			// Settings are copied in the same set as the comparison above. A setting added to one
			// place but not the other would let the cache return instances carrying a value
			// different from the one requested.
			indicator.HorizontalPosition = horizontalPosition;
			indicator.VerticalPosition = verticalPosition;
			indicator.XOffset = xOffset;
			indicator.YOffset = yOffset;
			indicator.ShowSeconds = showSeconds;
			indicator.FontSize = fontSize;
			indicator.TextColor = textColor;
			indicator.BackgroundColor = backgroundColor;
			indicator.Opacity = opacity;
			indicator.ShowBackground = showBackground;
			// Runs only after all ten assignments, so alignment, offsets, font and colors are in
			// place when the state changes.
			indicator.ChangeState();
			
			return indicator;
		}

		/// <summary>
		/// Host's Input is used as the series; both band parameters and options pass straight
		/// through.
		/// </summary>
		public GalteVan.Custom.Indicators.BollingerBands BollingerBands(int period, double stDevMultiplier, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return BollingerBands(Input, period, stDevMultiplier, options);
		}

		public GalteVan.Custom.Indicators.BollingerBands BollingerBands(GalteVan.Chart.Interfaces.ISeries<double> input, int period, double stDevMultiplier, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// stDevMultiplier is a double compared with ==, so reuse needs exact equality: 2.0
			// matches 2.0, but a computed 2.0000000001 creates a separate instance.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.BollingerBands>())
				if (cache.EqualsInput(input) && cache.Period == period && cache.StDevMultiplier == stDevMultiplier)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.BollingerBands>(input, false, options);
			indicator.Period = period;
			// Both Period and StDevMultiplier are assigned before ChangeState, matching the two
			// values checked in the cache test.
			indicator.StDevMultiplier = stDevMultiplier;
			indicator.ChangeState();
			
			return indicator;
		}

		/// <summary>
		/// Single-parameter forwarder on the host's Input, same shape as the other period-only
		/// indicators in this class.
		/// </summary>
		public GalteVan.Custom.Indicators.CCI CCI(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return CCI(Input, period, options);
		}

		public GalteVan.Custom.Indicators.CCI CCI(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Key is input plus period; a call with a different period on the same series never
			// reuses this type's existing entry.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.CCI>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.CCI>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.EMA EMA(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return EMA(Input, period, options);
		}

		/// <summary>
		/// Cached per input and period, so calls with period 10 and period 20 on one series live
		/// side by side as two instances.
		/// </summary>
		public GalteVan.Custom.Indicators.EMA EMA(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.EMA>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.EMA>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.HMA HMA(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return HMA(Input, period, options);
		}

		/// <summary>
		/// Period is the only parameter compared besides the input series; options is ignored in
		/// the match.
		/// </summary>
		public GalteVan.Custom.Indicators.HMA HMA(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.HMA>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.HMA>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		/// <summary>
		/// Forwards fast and slow in the same positions, with the host's Input inserted first.
		/// </summary>
		public GalteVan.Custom.Indicators.Leader Leader(int fast, int slow, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return Leader(Input, fast, slow, options);
		}

		public GalteVan.Custom.Indicators.Leader Leader(GalteVan.Chart.Interfaces.ISeries<double> input, int fast, int slow, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// fast and slow are each compared with their own property, so argument order matters:
			// fast 5 with slow 20 and fast 20 with slow 5 are different instances.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.Leader>())
				if (cache.EqualsInput(input) && cache.Fast == fast && cache.Slow == slow)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.Leader>(input, false, options);
			indicator.Fast = fast;
			indicator.Slow = slow;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.LineAngle LineAngle(int lookBackBars, int entryAngle, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return LineAngle(Input, lookBackBars, entryAngle, options);
		}

		public GalteVan.Custom.Indicators.LineAngle LineAngle(GalteVan.Chart.Interfaces.ISeries<double> input, int lookBackBars, int entryAngle, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Both lookBackBars and entryAngle are ints compared exactly; either one differing
			// sends the call on to creation.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.LineAngle>())
				if (cache.EqualsInput(input) && cache.LookBackBars == lookBackBars && cache.EntryAngle == entryAngle)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.LineAngle>(input, false, options);
			indicator.LookBackBars = lookBackBars;
			indicator.EntryAngle = entryAngle;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.MACD MACD(int fastPeriod, int slowPeriod, int smoothPeriod, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return MACD(Input, fastPeriod, slowPeriod, smoothPeriod, options);
		}

		public GalteVan.Custom.Indicators.MACD MACD(GalteVan.Chart.Interfaces.ISeries<double> input, int fastPeriod, int slowPeriod, int smoothPeriod, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// All three periods must match; a difference in smoothPeriod alone is enough to create
			// another instance.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.MACD>())
				if (cache.EqualsInput(input) && cache.FastPeriod == fastPeriod && cache.SlowPeriod == slowPeriod && cache.SmoothPeriod == smoothPeriod)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.MACD>(input, false, options);
			indicator.FastPeriod = fastPeriod;
			indicator.SlowPeriod = slowPeriod;
			indicator.SmoothPeriod = smoothPeriod;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.Max Max(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return Max(Input, period, options);
		}

		/// <summary>
		/// GetIndicatorCache is typed per indicator, so this scan sees only this type's instances;
		/// a Max and a Min on the same input and period never share an object.
		/// </summary>
		public GalteVan.Custom.Indicators.Max Max(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.Max>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.Max>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.Min Min(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return Min(Input, period, options);
		}

		public GalteVan.Custom.Indicators.Min Min(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Same key as Max, input plus period, searched in this type's own cache.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.Min>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.Min>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.Momentum Momentum(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return Momentum(Input, period, options);
		}

		public GalteVan.Custom.Indicators.Momentum Momentum(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Key is input and period only; options is passed to creation below but not compared.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.Momentum>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.Momentum>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.ParabolicSAR ParabolicSAR(double acceleration, double accelerationMax, double accelerationStep, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return ParabolicSAR(Input, acceleration, accelerationMax, accelerationStep, options);
		}

		public GalteVan.Custom.Indicators.ParabolicSAR ParabolicSAR(GalteVan.Chart.Interfaces.ISeries<double> input, double acceleration, double accelerationMax, double accelerationStep, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// All three acceleration values are doubles compared with ==. A cached instance built
			// with 0.02, 0.2 and 0.02 matches only when all three arguments are exactly those
			// values.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.ParabolicSAR>())
				if (cache.EqualsInput(input) && cache.Acceleration == acceleration && cache.AccelerationMax == accelerationMax && cache.AccelerationStep == accelerationStep)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.ParabolicSAR>(input, false, options);
			indicator.Acceleration = acceleration;
			indicator.AccelerationMax = accelerationMax;
			indicator.AccelerationStep = accelerationStep;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.PriceChannel PriceChannel(int period, GalteVan.Custom.Indicators.PriceChannel.DataType myDataType, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return PriceChannel(Input, period, myDataType, options);
		}

		public GalteVan.Custom.Indicators.PriceChannel PriceChannel(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Custom.Indicators.PriceChannel.DataType myDataType, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// myDataType is compared with == alongside period, so the same period with another
			// DataType value gives a separate instance.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.PriceChannel>())
				if (cache.EqualsInput(input) && cache.Period == period && cache.MyDataType == myDataType)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.PriceChannel>(input, false, options);
			indicator.Period = period;
			indicator.MyDataType = myDataType;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.ROC ROC(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return ROC(Input, period, options);
		}

		public GalteVan.Custom.Indicators.ROC ROC(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Same input-plus-period key as the other single-period indicators.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.ROC>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.ROC>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.RSI RSI(int period, int smooth, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return RSI(Input, period, smooth, options);
		}

		public GalteVan.Custom.Indicators.RSI RSI(GalteVan.Chart.Interfaces.ISeries<double> input, int period, int smooth, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Both period and smooth must match; period 14 with smooth 3 and period 14 with smooth
			// 1 are separate instances.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.RSI>())
				if (cache.EqualsInput(input) && cache.Period == period && cache.Smooth == smooth)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.RSI>(input, false, options);
			indicator.Period = period;
			indicator.Smooth = smooth;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.SeriesSync1 SeriesSync1(GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return SeriesSync1(Input, options);
		}

		public GalteVan.Custom.Indicators.SeriesSync1 SeriesSync1(GalteVan.Chart.Interfaces.ISeries<double> input, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// No parameters, so any cached instance on the same input is returned.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.SeriesSync1>())
				if (cache.EqualsInput(input))
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.SeriesSync1>(input, false, options);
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.SMA SMA(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return SMA(Input, period, options);
		}

		public GalteVan.Custom.Indicators.SMA SMA(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Reuse depends only on the input series and period.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.SMA>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.SMA>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.StDev StDev(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return StDev(Input, period, options);
		}

		public GalteVan.Custom.Indicators.StDev StDev(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Cache key is input and period; the new instance gets Period before ChangeState.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.StDev>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.StDev>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.Stochastics Stochastics(int periodK, int periodD, int smooth, int threshold, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return Stochastics(Input, periodK, periodD, smooth, threshold, options);
		}

		public GalteVan.Custom.Indicators.Stochastics Stochastics(GalteVan.Chart.Interfaces.ISeries<double> input, int periodK, int periodD, int smooth, int threshold, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Four ints make up the key besides input, threshold included, so changing only
			// threshold creates a second instance.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.Stochastics>())
				if (cache.EqualsInput(input) && cache.PeriodK == periodK && cache.PeriodD == periodD && cache.Smooth == smooth && cache.Threshold == threshold)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.Stochastics>(input, false, options);
			indicator.PeriodK = periodK;
			indicator.PeriodD = periodD;
			indicator.Smooth = smooth;
			indicator.Threshold = threshold;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.StochasticRSI StochasticRSI(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return StochasticRSI(Input, period, options);
		}

		public GalteVan.Custom.Indicators.StochasticRSI StochasticRSI(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Single period key, searched only among this type's cached instances.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.StochasticRSI>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.StochasticRSI>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.TEMA TEMA(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return TEMA(Input, period, options);
		}

		public GalteVan.Custom.Indicators.TEMA TEMA(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Same input-plus-period match; the first matching entry in enumeration order is
			// returned.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.TEMA>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.TEMA>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.TMA TMA(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return TMA(Input, period, options);
		}

		public GalteVan.Custom.Indicators.TMA TMA(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Period and input decide reuse; options is not part of the comparison.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.TMA>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.TMA>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.Typical Typical(GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return Typical(Input, options);
		}

		public GalteVan.Custom.Indicators.Typical Typical(GalteVan.Chart.Interfaces.ISeries<double> input, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Input is the only key, since this type takes no parameters.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.Typical>())
				if (cache.EqualsInput(input))
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.Typical>(input, false, options);
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.VolatillitySwitch VolatillitySwitch(int lookBack, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return VolatillitySwitch(Input, lookBack, options);
		}

		public GalteVan.Custom.Indicators.VolatillitySwitch VolatillitySwitch(GalteVan.Chart.Interfaces.ISeries<double> input, int lookBack, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// lookBack is the only compared parameter besides the input series.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.VolatillitySwitch>())
				if (cache.EqualsInput(input) && cache.LookBack == lookBack)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.VolatillitySwitch>(input, false, options);
			indicator.LookBack = lookBack;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.VolumeEma VolumeEma(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return VolumeEma(Input, period, options);
		}

		public GalteVan.Custom.Indicators.VolumeEma VolumeEma(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Input and period form the key; a different period on the same series makes a new
			// instance.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.VolumeEma>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.VolumeEma>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.VolumeInd VolumeInd(GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return VolumeInd(Input, options);
		}

		public GalteVan.Custom.Indicators.VolumeInd VolumeInd(GalteVan.Chart.Interfaces.ISeries<double> input, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Parameterless type, so the first cached instance on the same input is returned.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.VolumeInd>())
				if (cache.EqualsInput(input))
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.VolumeInd>(input, false, options);
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.VolumeProfile VolumeProfile(int lookBackBars, double valueAreaPercent, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return VolumeProfile(Input, lookBackBars, valueAreaPercent, options);
		}

		public GalteVan.Custom.Indicators.VolumeProfile VolumeProfile(GalteVan.Chart.Interfaces.ISeries<double> input, int lookBackBars, double valueAreaPercent, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// valueAreaPercent is a double compared exactly, so 70 and 70.0 match, but a value
			// computed as 69.99999 does not.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.VolumeProfile>())
				if (cache.EqualsInput(input) && cache.LookBackBars == lookBackBars && cache.ValueAreaPercent == valueAreaPercent)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.VolumeProfile>(input, false, options);
			indicator.LookBackBars = lookBackBars;
			indicator.ValueAreaPercent = valueAreaPercent;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.VWAP VWAP(int period, int sessionStartHour, int sessionStartMin, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return VWAP(Input, period, sessionStartHour, sessionStartMin, options);
		}

		public GalteVan.Custom.Indicators.VWAP VWAP(GalteVan.Chart.Interfaces.ISeries<double> input, int period, int sessionStartHour, int sessionStartMin, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// All three ints must match; the session start hour and minute are stored as given,
			// with no checks made in this method.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.VWAP>())
				if (cache.EqualsInput(input) && cache.Period == period && cache.SessionStartHour == sessionStartHour && cache.SessionStartMin == sessionStartMin)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.VWAP>(input, false, options);
			indicator.Period = period;
			indicator.SessionStartHour = sessionStartHour;
			indicator.SessionStartMin = sessionStartMin;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.VWMA VWMA(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return VWMA(Input, period, options);
		}

		public GalteVan.Custom.Indicators.VWMA VWMA(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Input and period are the whole key for reuse here.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.VWMA>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.VWMA>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		public GalteVan.Custom.Indicators.WMA WMA(int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			return WMA(Input, period, options);
		}

		public GalteVan.Custom.Indicators.WMA WMA(GalteVan.Chart.Interfaces.ISeries<double> input, int period, GalteVan.Core.DataCalc.ScriptOptions options = null)
		{
			// Same input-plus-period match as the other single-period indicators above.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.WMA>())
				if (cache.EqualsInput(input) && cache.Period == period)
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.WMA>(input, false, options);
			indicator.Period = period;
			indicator.ChangeState();
			
			return indicator;
		}

		/// <summary>
		/// Input has type ISeries&lt;double&gt;, so this call resolves to the input-only overload,
		/// not the one taking options.
		/// </summary>
		public GalteVan.Custom.Indicators.NewsEcon NewsEcon()
		{
			return NewsEcon(Input);
		}

		/// <summary>
		/// Forwards options together with the host's Input to the two-argument overload.
		/// </summary>
		public GalteVan.Custom.Indicators.NewsEcon NewsEcon(GalteVan.Core.DataCalc.ScriptOptions options)
		{
			return NewsEcon(Input, options);
		}

		/// <summary>
		/// On this path no options exist at all; creation below receives null explicitly.
		/// </summary>
		public GalteVan.Custom.Indicators.NewsEcon NewsEcon(GalteVan.Chart.Interfaces.ISeries<double> input)
		{
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.NewsEcon>())
				if (cache.EqualsInput(input))
					return cache;

			// Passes null as options, which the other overloads reach only when a caller leaves
			// options at its default.
			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.NewsEcon>(input, false, null);
			indicator.ChangeState();
			
			return indicator;
		}

		/// <summary>
		/// Same body as the input-only overload except that options is forwarded to creation.
		/// </summary>
		public GalteVan.Custom.Indicators.NewsEcon NewsEcon(GalteVan.Chart.Interfaces.ISeries<double> input, GalteVan.Core.DataCalc.ScriptOptions options)
		{
			// options is not compared, so an instance created earlier through the input-only
			// overload with null options is returned here as well.
			foreach (var cache in DataCalcContext.GetIndicatorCache<GalteVan.Custom.Indicators.NewsEcon>())
				if (cache.EqualsInput(input))
					return cache;

			var indicator = DataCalcContext.CreateIndicator<GalteVan.Custom.Indicators.NewsEcon>(input, false, options);
			indicator.ChangeState();
			
			return indicator;
		}
	}
}
