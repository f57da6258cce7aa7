using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Custom.Indicators;
using GalteVan.Model.Model;

namespace GalteVan.Tests;

/// <summary>
/// The custom indicators (GalteVan.Custom), each read by a script the way scripts get them: from
/// the Indicator.cs factories (or the V2 helpers on Api) on every bar, through the calculation
/// engine. VolumeProfile, BarBigTrade, NewsEcon, BarTimer and ORB_GalteVan hold WPF colour settings
/// and cannot be made where WPF is absent, so they are not here.
/// </summary>
public class IndicatorTests
{
    private static DataCalcContext Context(IEnumerable<ICandle> bars)
    {
        var context = new DataCalcContext(new DataSeriesParams
        {
            Instrument = new Instrument { Symbol = "ESH6", PriceIncrements = "0.25" },
            DataSeriesType = DataSeriesType.Minute,
            DataSeriesValue = 1
        });
        context.LoadCandles(bars);
        return context;
    }

    /// <summary>
    /// One-minute bars from 9:00 with these closes, each bar one point above and below its close.
    /// </summary>
    private static DataCalcContext Closes(double[] closes, double[] volumes = null) =>
        Context(closes.Select((close, i) => (ICandle)BarTests.Bar(i, close, close + 1, close - 1, close, volumes?[i] ?? 100)));

    /// <summary>
    /// A script that calls its reads on every bar and keeps what each gave.
    /// </summary>
    private sealed class Reader : Indicator
    {
        private readonly (string Name, Func<Reader, double> Read)[] _reads;

        public Reader((string, Func<Reader, double>)[] reads)
        {
            _reads = reads;
        }

        public Dictionary<string, List<double>> Values { get; } = new Dictionary<string, List<double>>();

        public override void OnBarUpdate()
        {
            foreach (var (name, read) in _reads)
            {
                if (!Values.TryGetValue(name, out var values))
                    Values[name] = values = new List<double>();
                values.Add(read(this));
            }
        }
    }

    private static Dictionary<string, List<double>> Run(DataCalcContext context, params (string, Func<Reader, double>)[] reads)
    {
        var reader = new Reader(reads);
        context.AddScript(reader);
        context.Calculate();
        return reader.Values;
    }

    private static void Expect(double[] expected, List<double> actual)
    {
        Assert.Equal(expected.Length, actual.Count);
        for (var i = 0; i < expected.Length; i++)
            Assert.True(Math.Abs(expected[i] - actual[i]) < 1e-9, $"bar {i + 1}: expected {expected[i]}, got {actual[i]}");
    }

    // Moving averages

    [Fact]
    public void MovingAveragesFollowARisingLine()
    {
        var context = Closes(new double[] { 1, 2, 3, 4, 5, 6 }, new double[] { 1, 1, 2, 2, 1, 1 });
        var values = Run(context,
            ("SMA", r => r.SMA(3)[0]),
            ("EMA", r => r.EMA(3).MA[0]),
            ("SMA of EMA", r => r.SMA(r.EMA(3), 3)[0]),
            ("WMA", r => r.WMA(3)[0]),
            ("HMA", r => r.HMA(4)[0]),
            ("TEMA", r => r.TEMA(3)[0]),
            ("TMA", r => r.TMA(5)[0]),
            ("VWMA", r => r.VWMA(3)[0]));

        // Until three bars exist the averages take the bars there are.
        Expect(new[] { 1, 1.5, 2, 3, 4, 5 }, values["SMA"]);
        // Smoothing 2 / (3 + 1) = 0.5: each bar goes half-way from the average to the close.
        Expect(new[] { 1, 1.5, 2.25, 3.125, 4.0625, 5.03125 }, values["EMA"]);
        Expect(new[] { 1, 1.25, (1 + 1.5 + 2.25) / 3, (1.5 + 2.25 + 3.125) / 3, (2.25 + 3.125 + 4.0625) / 3, (3.125 + 4.0625 + 5.03125) / 3 }, values["SMA of EMA"]);
        // Weights 1, 2, 3 (newest heaviest): on a line the WMA lags by 2/3.
        Expect(new[] { 1, 5d / 3, 14d / 6, 4 - 2d / 3, 5 - 2d / 3, 6 - 2d / 3 }, values["WMA"]);
        // Once WMA(4) has four bars, 2 × WMA(2) − WMA(4) runs 1/3 ahead of the line and its WMA(2)
        // brings it back onto the line: no lag.
        Expect(new[] { 1, 13d / 9, 23d / 9, 35d / 9, 5, 6 }, values["HMA"]);
        // EMA 1, 1.5, 2.25; EMA of that 1, 1.25, 1.75; once more 1, 1.125, 1.4375.
        Expect(new[] { 1, 1.875, 2.9375, 4, 5.03125, 6.0390625 }, values["TEMA"]);
        // SMA(3) of SMA(3): 1, 1.5, 2, 3, 4 averaged over three.
        Expect(new[] { 1, 1.25, 1.5, 6.5 / 3, 3, 4 }, values["TMA"]);
        // Closes 4, 5, 6 with volumes 2, 1, 1 give 19 / 4.
        Expect(new[] { 1, 1.5, 2.25, 3.2, 3.8, 4.75 }, values["VWMA"]);

        // Calls with the same input and settings get one cached instance; another input is another.
        Assert.Equal(2, context.GetIndicatorCache<SMA>().Count());
        Assert.Single(context.GetIndicatorCache<EMA>());
    }

    [Fact]
    public void SeriesSync1TakesAnotherSeriesBarForBar()
    {
        var context = Closes(new double[] { 1, 2, 3, 4, 5, 6 });
        var start = BarTests.Bar(0, 0, 0, 0, 0).t;
        context.AddExtraDataSeries(new DataSeriesParams { DataSeriesType = DataSeriesType.Minute, DataSeriesValue = 3 }, new ICandle[]
        {
            new Candle { t = start, ct = start.AddMinutes(3), O = 50, H = 50, L = 50, C = 50 },
            new Candle { t = start.AddMinutes(3), ct = start.AddMinutes(6), O = 60, H = 60, L = 60, C = 60 }
        });
        var threeMinuteCloses = new Series<double>(context, CandleProperty.Close, 0);

        var values = Run(context, ("sync", r => r.SeriesSync1(threeMinuteCloses)[0]));

        // The three-minute bars close with the third and sixth one-minute bars.
        Expect(new double[] { 0, 0, 50, 50, 50, 60 }, values["sync"]);
    }

    // Oscillators

    [Fact]
    public void OscillatorsOnRisesAndFalls()
    {
        var values = Run(Closes(new double[] { 10, 11, 10, 12, 12, 8, 14 }),
            ("RSI", r => r.RSI(2, 2)[0]),
            ("RSI avg", r => r.RSI(2, 2).Avg[0]),
            ("MACD", r => r.MACD(2, 3, 2)[0]),
            ("MACD avg", r => r.MACD(2, 3, 2).Avg[0]),
            ("MACD diff", r => r.MACD(2, 3, 2).Diff[0]),
            ("Momentum", r => r.Momentum(2)[0]),
            ("ROC", r => r.ROC(2)[0]),
            ("CCI", r => r.CCI(3)[0]),
            ("K", r => r.Stochastics(3, 2, 1, 20).K[0]),
            ("D", r => r.Stochastics(3, 2, 1, 20).D[0]),
            ("Stochastics signal", r => r.Stochastics(3, 2, 1, 20).Signal[0]),
            ("StochRSI", r => r.StochasticRSI(2)[0]),
            ("ADX", r => r.ADXSuit(2, ADXSuit.MyView.All)[0]),
            ("DI+", r => r.ADXSuit(2, ADXSuit.MyView.All).DIPlus[0]),
            ("DI-", r => r.ADXSuit(2, ADXSuit.MyView.All).DIMinus[0]),
            ("Leader", r => r.Leader(2, 3)[0]),
            ("Switch", r => r.VolatillitySwitch(3)[0]));

        // Wilder averages over 2: +1 then −1 give gain 0.5 and loss 0.5 (50); +2 then gain 1.25 and
        // loss 0.25 (RS 5, 83.3); the drop of 4 gives gain 0.3125 and loss 2.0625.
        Expect(new[] { 50, 100, 50, 250d / 3, 250d / 3, 100 - 100 / (1 + 0.3125 / 2.0625), 100 - 100 / (1 + 3.15625 / 1.03125) }, values["RSI"]);
        Expect(new[] { 50, 250d / 3, 550d / 9, 75.925925925925924, 80.864197530864189, 35.72666233484947, 62.157643663855296 }, values["RSI avg"]);
        // EMA(2) 10, 10.667, 10.222, 11.407 minus EMA(3) 10, 10.5, 10.25, 11.125.
        Expect(new[] { 0, 1d / 6, -1d / 36, 61d / 216, 0.23996913580246826, -0.5137602880658427, 0.5318715706447179 }, values["MACD"]);
        Expect(new[] { 0, 1d / 9, 1d / 54, 0.19444444444444364, 0.22479423868312673, -0.2675754458161862, 0.26538923182441654 }, values["MACD avg"]);
        Expect(new[] { 0, 1d / 18, -5d / 108, 0.08796296296296291, 0.01517489711934153, -0.24618484224965653, 0.26648233882030137 }, values["MACD diff"]);
        Expect(new double[] { 0, 1, 0, 1, 2, -4, 2 }, values["Momentum"]);
        Expect(new[] { 0, 10, 0, 100d / 11, 20, -100d / 3, 100d / 6 }, values["ROC"]);
        // Typical price = close: 10, 11, 10 have mean 10.333 and mean deviation 0.444.
        Expect(new double[] { 0, 200d / 3, -50, 100, 50, -100, 80 }, values["CCI"]);
        // 8 sits 1 above the 3-bar low of 7 in a range of 6; 14 sits 7 above 7 in a range of 8.
        Expect(new[] { 50, 200d / 3, 100d / 3, 75, 75, 50d / 3, 87.5 }, values["K"]);
        Expect(new[] { 50, 175d / 3, 50, 325d / 6, 75, 275d / 6, 625d / 12 }, values["D"]);
        Expect(new double[] { 0, 0, 0, 0, 0, 1, -1 }, values["Stochastics signal"]);
        // RSI(2) at the top (1) or bottom (0) of its last two values; 0 when both are equal.
        Expect(new double[] { 0, 1, 0, 1, 0, 0, 1 }, values["StochRSI"]);
        Expect(new[] { 0, 50, 125d / 3, 52.651515151515156, 58.14393939393939, 67.07196969696969, 58.81688372488934 }, values["ADX"]);
        Expect(new[] { 0, 25, 12.5, 45, 25, 7.758620689655173, 59.11764705882353 }, values["DI+"]);
        Expect(new[] { 0, 0, 25, 10, 50d / 9, 56.89655172413793, 19.41176470588235 }, values["DI-"]);
        Expect(new[] { 0, 5d / 36, -11d / 108, 0.21527777777777857, 0.05761316872428068, -0.6018304183813434, 0.6114754801097391 }, values["Leader"]);
        // Returns 0, 0.095, −0.095, 0.182, 0: the fifth bar's volatility is below the fourth's.
        Expect(new[] { 1, 1, 1, 1, 2d / 3, 1, 1 }, values["Switch"]);
    }

    [Fact]
    public void LineAngleCountsTicksPerBar()
    {
        // Tick 0.25, two bars back: a quarter a bar is 45°, 0.35 over two bars atan(0.7) = 35°, a tenth
        // a bar atan(0.4) = 21.8°, a fall of a quarter a bar −45°.
        var values = Run(Closes(new double[] { 10, 10.25, 10.5, 10.6, 10.7, 10.4, 10.2 }),
            ("angle", r => r.LineAngle(2, 30)[0]),
            ("signal", r => r.LineAngle(2, 30).Signal[0]));

        var small = Math.Atan(0.4) * 180 / Math.PI;
        Expect(new[] { 0, 45, 45, Math.Atan(0.7) * 180 / Math.PI, small, -small, -45 }, values["angle"]);
        Expect(new double[] { 0, 1, 1, 1, 0, 0, -1 }, values["signal"]);
    }

    // Bands and channels

    /// <summary>
    /// A rise to 13, a gap down (10.5 to a high of 9.5) and a fall.
    /// </summary>
    private static DataCalcContext RiseGapAndFall() => Context(new ICandle[]
    {
        BarTests.Bar(0, 10, 11, 9, 10),
        BarTests.Bar(1, 11.5, 12, 10, 11.5),
        BarTests.Bar(2, 12.5, 13, 11, 12.5),
        BarTests.Bar(3, 10.5, 12.5, 10, 10.5),
        BarTests.Bar(4, 9, 9.5, 8, 9),
        BarTests.Bar(5, 8, 10, 7, 8)
    });

    [Fact]
    public void BandsAndChannelsAroundTheCloses()
    {
        var values = Run(RiseGapAndFall(),
            ("middle", r => r.BollingerBands(3, 2)[0]),
            ("upper", r => r.BollingerBands(3, 2).Upper[0]),
            ("lower", r => r.BollingerBands(3, 2).Lower[0]),
            ("stdev", r => r.StDev(3)[0]),
            ("channel", r => r.PriceChannel(3, PriceChannel.DataType.HighLow)[0]),
            ("channel upper", r => r.PriceChannel(3, PriceChannel.DataType.HighLow).Upper[0]),
            ("channel lower", r => r.PriceChannel(3, PriceChannel.DataType.HighLow).Lower[0]),
            ("close channel upper", r => r.PriceChannel(3, PriceChannel.DataType.Input).Upper[0]),
            ("max", r => r.Max(3)[0]),
            ("min", r => r.Min(3)[0]),
            ("typical", r => r.Typical()[0]));

        // Closes 12.5, 10.5, 9: mean 32 / 3, population deviation sqrt(37 / 18).
        var deviation = Math.Sqrt((Math.Pow(12.5 - 32d / 3, 2) + Math.Pow(10.5 - 32d / 3, 2) + Math.Pow(9 - 32d / 3, 2)) / 3);
        Assert.Equal(32d / 3, values["middle"][4], 9);
        Assert.Equal(32d / 3 + 2 * deviation, values["upper"][4], 9);
        Assert.Equal(32d / 3 - 2 * deviation, values["lower"][4], 9);
        Expect(new[] { 0, 0.75, Math.Sqrt(19d / 18), Math.Sqrt(2d / 3), Math.Sqrt(37d / 18), Math.Sqrt(19d / 18) }, values["stdev"]);
        Expect(new[] { 10, 10.5, 11, 11.5, 10.5, 9.75 }, values["channel"]);
        Expect(new double[] { 11, 12, 13, 13, 13, 12.5 }, values["channel upper"]);
        Expect(new double[] { 9, 9, 9, 10, 8, 7 }, values["channel lower"]);
        Expect(new[] { 10, 11.5, 12.5, 12.5, 12.5, 10.5 }, values["close channel upper"]);
        Expect(new[] { 10, 11.5, 12.5, 12.5, 12.5, 10.5 }, values["max"]);
        Expect(new double[] { 10, 10, 10, 10.5, 9, 8 }, values["min"]);
        Expect(new[] { 10, 33.5 / 3, 36.5 / 3, 11, 26.5 / 3, 25d / 3 }, values["typical"]);
    }

    [Fact]
    public void AverageTrueRangeAndParabolicStop()
    {
        var values = Run(RiseGapAndFall(),
            ("ATR", r => r.ATR(3)[0]),
            ("true range", r => r.ATR(3).TrueRange[0]),
            ("SAR", r => r.ParabolicSAR(0.02, 0.2, 0.02)[0]));

        // The gap bar's range of 1.5 stretches to 2.5 from the previous close of 10.5.
        Expect(new[] { 2, 2, 2, 2.5, 2.5, 3 }, values["true range"]);
        // The mean of the first three, then Wilder's (2 × previous + true range) / 3.
        Expect(new[] { 2, 2, 2, 6.5 / 3, (13d / 3 + 2.5) / 3, ((13d / 3 + 2.5) * 2 / 3 + 3) / 3 }, values["ATR"]);
        // The stop stays under the first bar's low of 9 while the rise adds 0.02 to AF with each high;
        // on bar 4 it moves 0.06 of the way to 13; the low of 8 crosses it and the stop jumps to 13,
        // then moves 0.02 of the way to the new low of 8.
        Expect(new[] { 9, 9, 9, 9.24, 13, 12.9 }, values["SAR"]);
    }

    // Volume

    [Fact]
    public void VolumeIndicatorsAndSessionVwap()
    {
        // Session start 9:02: the 9:00 and 9:01 bars close the previous day's session.
        var values = Run(Closes(new double[] { 10, 14, 12, 13, 16 }, new double[] { 1, 3, 2, 2, 4 }),
            ("VWAP", r => r.VWAP(0, 9, 2).VWAPVal[0]),
            ("VWAP 2", r => r.VWAP(2, 9, 2)[0]),
            ("volume", r => r.VolumeInd()[0]),
            ("volume EMA", r => r.VolumeEma(3)[0]));

        Expect(new[] { 10, 13, 12, 12.5, 14.25 }, values["VWAP"]);
        Expect(new double[] { 10, 13, 12, 12.5, 15 }, values["VWAP 2"]);
        Expect(new double[] { 1, 3, 2, 2, 4 }, values["volume"]);
        Expect(new double[] { 1, 2, 2, 2, 3 }, values["volume EMA"]);
    }

    // V2

    [Fact]
    public void V2IndicatorsThroughTheScriptApi()
    {
        var context = Context(new ICandle[]
        {
            BarTests.Bar(0, 10, 11, 9, 10, 1),
            BarTests.Bar(1, 11.5, 12, 10, 11.5, 3),
            BarTests.Bar(2, 12.5, 13, 11, 12.5, 2),
            BarTests.Bar(3, 10.5, 12.5, 10, 10.5, 2),
            BarTests.Bar(4, 9, 9.5, 8, 9, 4)
        });
        var values = Run(context,
            ("ATR", r => r.Api.ATR(3).ATRValue[0]),
            ("true range", r => r.Api.ATR(3).TrueRange[0]),
            ("EMA", r => r.Api.EMA(3).MA[0]),
            ("VWAP", r => r.Api.VWAP(2, 9, 2).VWAPVal[0]),
            ("SMA", r => r.Api.SMA(3)[0]),
            ("RSI", r => r.Api.RSI(2)[0]),
            ("base RSI", r => r.RSI(2, 3)[0]),
            ("BB upper", r => r.Api.BollingerBands(3, 2).Upper[0]),
            ("base BB upper", r => r.BollingerBands(3, 2).Upper[0]));

        Expect(new[] { 2, 2, 2, 6.5 / 3, (13d / 3 + 2.5) / 3 }, values["ATR"]);
        Expect(new[] { 2, 2, 2, 2.5, 2.5 }, values["true range"]);
        Expect(new[] { 10, 10.75, 11.625, 11.0625, 10.03125 }, values["EMA"]);
        // The session VWAP starts again at 9:02 and ignores the period: typical prices 36.5 / 3, 11
        // and 26.5 / 3 with volumes 2, 2 and 4.
        Expect(new[] { 10, (10 + 33.5) / 4, 36.5 / 3, (73d / 3 + 22) / 4, (73d / 3 + 22 + 106d / 3) / 8 }, values["VWAP"]);
        Expect(new[] { 10, 10.75, 34d / 3, 34.5 / 3, 32d / 3 }, values["SMA"]);
        // The V2 classes that only inherit calculate as their base, as instances of their own.
        Assert.Equal(values["base RSI"], values["RSI"]);
        Assert.Equal(values["base BB upper"], values["BB upper"]);
        Assert.Single(context.GetIndicatorCache<V2RSI>());
        Assert.Single(context.GetIndicatorCache<RSI>());
        Assert.Single(context.GetIndicatorCache<V2ATR>());
        Assert.Empty(context.GetIndicatorCache<ATR>());
    }
}
