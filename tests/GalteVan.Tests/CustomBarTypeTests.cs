/*
 * Builds bars of each custom bar type through BarTypeProcessor and checks the OHLCV values, time
 * stamps and closed flags that come out. Some tests also check live tick updates, and the last two
 * cover the commission models. The constructor registers every type in BarTypes with
 * BarBuilderRegistry before each test. Params sets BarType.Custom together with the custom name,
 * and the processor uses that name to find the registered builder. Bar builds one-minute closed
 * candles by hand. Price and Prices turn a list of prices into flat candles one minute apart, so
 * array order is tick order. One test runs a backtest over stored minute bars with a per-contract
 * commission, and another prices a fixed trade with each commission model.
 */
using System.Collections.ObjectModel;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataCalc.Backtesting;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;
using GalteVan.Core.ViewModels.DataSeries;
using GalteVan.Custom.BarTypes;
using GalteVan.Custom.Commissions;
using GalteVan.Model.Model;

namespace GalteVan.Tests;

/// <summary>
/// The 004 bar types as the program uses them: registered from the custom assembly, then built
/// through the bar type processor by their custom name. The registry is process-wide, so these
/// share the Session collection with the other tests that change it.
/// </summary>
[Collection("Session")]
public class CustomBarTypeTests
{
    /// <summary>
    /// A fixed reference time at the top of an hour, so Start.AddMinutes(60) falls exactly on the
    /// next hour boundary in the hourly tests.
    /// </summary>
    private static readonly DateTime Start = new DateTime(2026, 3, 2, 9, 0, 0);   // a Monday

    // The custom assembly also holds indicators with WPF colour settings, whose types don't load on
    // Linux, so the bar types are registered one by one instead of through the whole assembly.
    private static readonly Type[] BarTypes =
    {
        typeof(HourBarsType), typeof(DayBarsType), typeof(WeekBarsType), typeof(MonthBarsType), typeof(YearsBarsType),
        typeof(MinuteBarsType), typeof(SecondBarsType), typeof(TickBarsType), typeof(KagiBarsType),
        typeof(LineBreakBarsType), typeof(PointAndFigureBarsType), typeof(HeikenAshiBarsType), typeof(RangeBarsType),
        typeof(RenkoBarsType), typeof(UniRenkoBarsType), typeof(VolumeBarsType)
    };

    /// <summary>
    /// xUnit creates a new instance for every test, so this loop registers the same types again
    /// before each one.
    /// </summary>
    public CustomBarTypeTests()
    {
        foreach (var type in BarTypes)
            BarBuilderRegistry.RegisterCustomBuilder(type);
    }

    /// <summary>
    /// Every test candle spans one minute (ct is t plus one minute) and is already closed. Volume
    /// defaults to 1, so in many expected tuples V equals the number of input candles merged into
    /// the bar.
    /// </summary>
    private static Candle Bar(DateTime t, double o, double h, double l, double c, double v = 1) => new Candle
    {
        t = t, ct = t.AddMinutes(1), O = o, H = h, L = l, C = c, V = v, IsClosed = true
    };

    /// <summary>
    /// A flat candle at one price, placed the given number of minutes after Start. For example,
    /// Price(3, 11) opens, peaks, bottoms and closes at 11, three minutes past the hour.
    /// </summary>
    private static Candle Price(int minute, double price, double v = 1) => Bar(Start.AddMinutes(minute), price, price, price, price, v);

    /// <summary>
    /// DataSeriesValue carries the size setting: ticks per bar, reversal ticks or lines back. tick
    /// is the instrument's price increment as text. The Kagi tests show the two combining into a
    /// price distance, for example 2 × 0.5 = 1.0.
    /// </summary>
    private static DataSeriesParams Params(BarType barType, string customName = null, int value = 1, string tick = "1") => new DataSeriesParams
    {
        Instrument = new Instrument { Symbol = "TEST", PriceIncrements = tick },
        BarType = barType,
        CustomBarTypeName = customName,
        DataSeriesValue = value
    };

    /// <summary>
    /// Builds historical bars. The processor is created for BarType.Custom, so it picks the builder
    /// by customName from the registry filled in the constructor.
    /// </summary>
    private static ObservableCollection<ICandle> Build(string customName, IEnumerable<ICandle> input, int value = 1, string tick = "1") =>
        new BarTypeProcessor(Params(BarType.Custom, customName, value, tick)).ProcessCandles(input);

    /// <summary>
    /// Index i of the array becomes minute i, so the order of the prices is the order of the ticks.
    /// </summary>
    private static ObservableCollection<ICandle> Prices(string customName, int value, string tick, params double[] prices) =>
        Build(customName, prices.Select((price, i) => (ICandle)Price(i, price)), value, tick);

    /// <summary>
    /// As a tuple, a whole bar's open, high, low, close and volume can be compared in one
    /// Assert.Equal.
    /// </summary>
    private static (double O, double H, double L, double C, double V) Ohlcv(ICandle bar) => (bar.O, bar.H, bar.L, bar.C, bar.V);

    [Fact]
    public void HourBarsMergeTheMinuteBarsOfEachClockHour()
    {
        // Minutes 0, 30 and 59 fall in the first clock hour, and minutes 60 and 75 in the second.
        // The first bar takes its open 10 from minute 0, its high 14 and low 8 across all three
        // bars, its close 9 from minute 59, and volume 5 + 7 + 1 = 13.
        var bars = Build("HourBarsType", new[]
        {
            Bar(Start, 10, 12, 9, 11, 5),
            Bar(Start.AddMinutes(30), 11, 14, 10, 13, 7),
            Bar(Start.AddMinutes(59), 13, 13, 8, 9, 1),
            Bar(Start.AddMinutes(60), 9, 10, 7, 8, 2),
            Bar(Start.AddMinutes(75), 8, 9, 6, 7, 3)
        });

        Assert.Equal(2, bars.Count);
        Assert.Equal((10.0, 14.0, 8.0, 9.0, 13.0), Ohlcv(bars[0]));
        Assert.Equal((9.0, 10.0, 6.0, 7.0, 5.0), Ohlcv(bars[1]));
        // Each bar is stamped with its hour; its close time is that of the last minute bar in it.
        Assert.Equal(new[] { Start, Start.AddHours(1) }, bars.Select(b => b.t));
        // The minute-59 bar closes at minute 60, and that is Start plus one hour.
        Assert.Equal(Start.AddHours(1), bars[0].ct);
        Assert.All(bars, bar => Assert.True(bar.IsClosed));
    }

    [Fact]
    public void DayWeekMonthAndYearBarsGroupByTheirPeriodStart()
    {
        // The 23:59 bar still belongs to the first day, so the first day bar takes its high 7 and
        // close 6 from it, with volume 2.
        var days = Build("DayBarsType", new[]
        {
            Bar(new DateTime(2026, 3, 2, 0, 0, 0), 5, 6, 4, 5),
            Bar(new DateTime(2026, 3, 2, 23, 59, 0), 5, 7, 5, 6),
            Bar(new DateTime(2026, 3, 3, 0, 0, 0), 6, 6, 3, 4)
        });
        Assert.Equal(new[] { new DateTime(2026, 3, 2), new DateTime(2026, 3, 3) }, days.Select(b => b.t));
        Assert.Equal((5.0, 7.0, 4.0, 6.0, 2.0), Ohlcv(days[0]));

        // Weeks start on Monday: Sunday 8 March still belongs to the week of Monday 2 March.
        var weeks = Build("WeekBarsType", new[]
        {
            Bar(new DateTime(2026, 3, 2), 1, 2, 1, 2),
            Bar(new DateTime(2026, 3, 8), 2, 3, 2, 3),
            Bar(new DateTime(2026, 3, 9), 3, 4, 3, 4)
        });
        // Each week's close comes from its last bar: 3 from the Sunday and 4 from the following
        // Monday.
        Assert.Equal(new[] { new DateTime(2026, 3, 2), new DateTime(2026, 3, 9) }, weeks.Select(b => b.t));
        Assert.Equal(new[] { 3.0, 4 }, weeks.Select(b => b.C));

        var months = Build("MonthBarsType", new[]
        {
            Bar(new DateTime(2026, 3, 1), 1, 2, 1, 2),
            Bar(new DateTime(2026, 3, 31), 2, 3, 2, 3),
            Bar(new DateTime(2026, 4, 1), 3, 4, 3, 4)
        });
        // The last day of one month and the first day of the next end up in two bars, each stamped
        // on day 1 of its month.
        Assert.Equal(new[] { new DateTime(2026, 3, 1), new DateTime(2026, 4, 1) }, months.Select(b => b.t));

        var years = Build("YearsBarsType", new[]
        {
            Bar(new DateTime(2025, 12, 1), 1, 2, 1, 2),
            Bar(new DateTime(2026, 1, 1), 2, 3, 2, 3),
            Bar(new DateTime(2026, 6, 1), 3, 5, 3, 4)
        });
        // The December bar forms a bar of its own year, stamped at the start of that year rather
        // than at the bar's own date.
        Assert.Equal(new[] { new DateTime(2025, 1, 1), new DateTime(2026, 1, 1) }, years.Select(b => b.t));
        // In the second year bar, the open 2 comes from the January bar, the high 5 and close 4
        // come from the later bar, and the volume is 2.
        Assert.Equal((2.0, 5.0, 2.0, 4.0, 2.0), Ohlcv(years[1]));
    }

    [Fact]
    public void CalendarBarsCloseOnAnyChangeOfPeriodAndSkipInvalidPrices()
    {
        // The input is out of order on purpose. Minute 65 lies in the next hour, then minutes 50
        // and 55 go back into the first hour.
        var bars = Build("HourBarsType", new[]
        {
            Bar(Start.AddMinutes(10), 10, 11, 9, 10),
            Bar(Start.AddMinutes(20), 10, 50, 0, 0),            // no valid close: skipped
            Bar(Start.AddMinutes(65), 10, 12, 10, 12),
            Bar(Start.AddMinutes(50), 12, 12, 11, 11),          // back in time: a new bar all the same
            Bar(Start.AddMinutes(55), 11, 11, 9, double.NaN)
        });

        // The result is three bars. The minute-20 candle is dropped, minute 65 opens a second bar,
        // and the step back to minute 50 opens a third bar stamped Start again.
        Assert.Equal(new[] { Start, Start.AddHours(1), Start }, bars.Select(b => b.t));
        Assert.Equal((10.0, 11.0, 9.0, 10.0, 1.0), Ohlcv(bars[0]));
        // The minute-55 candle has a NaN close and is skipped like the zero close, so the third
        // bar holds only the minute-50 candle, with volume 1.
        Assert.Equal((12.0, 12.0, 11.0, 11.0, 1.0), Ohlcv(bars[2]));
    }

    [Fact]
    public void MinuteAndSecondBarsPassEachBarThroughAsItsOwnBar()
    {
        // Both type names run against the same input and the same expectations.
        foreach (var name in new[] { "MinuteBarsType", "SecondBarsType" })
        {
            // Two bars share minute 1. The third has zero volume and, once the next line runs, no
            // close time.
            var input = new[] { Bar(Start, 10, 12, 9, 11, 5), Bar(Start.AddMinutes(1), 11, 11, 10, 10, 3), Bar(Start.AddMinutes(1), 10, 10, 10, 10, 0) };
            input[2].ct = default;
            var bars = Build(name, input);

            Assert.Equal(input.Select(Ohlcv), bars.Select(Ohlcv));
            // Each output bar is a new object, not the input candle passed along.
            Assert.All(bars.Zip(input), pair => Assert.NotSame(pair.Second, pair.First));
            // A bar without a close time gets its open time.
            Assert.Equal(Start.AddMinutes(1), bars[2].ct);

            // Live, a tick becomes one flat bar of its own.
            var processor = new BarTypeProcessor(Params(BarType.Custom, name));
            // PreparedBuilder is the builder the processor resolved. ProcessTick returns a list of
            // updates, and for these types it must hold exactly one.
            var update = Assert.Single(processor.PreparedBuilder.ProcessTick(new MarketTick { Time = Start, Price = 12.5, Volume = 4 }));
            Assert.Equal(BarUpdateType.Add, update.Type);
            // Open, high, low and close all take the tick price, and the volume is the tick
            // volume.
            Assert.Equal((12.5, 12.5, 12.5, 12.5, 4.0), Ohlcv(update.Candle!));
        }
    }

    [Fact]
    public void TickBarsCloseAfterTheSetNumberOfTicks()
    {
        // Three ticks a bar; the tick at 0 is no price and does not count.
        var bars = Prices("TickBarsType", 3, "1", 10, 12, 0, 11, 13, 9, 10, 14);

        // Ticks 10, 12 and 11 form the first bar (high 12, low 10, close 11), ticks 13, 9 and 10
        // the second, and 14 alone forms the third, with volume 1.
        Assert.Equal(new[] { (10.0, 12.0, 10.0, 11.0, 3.0), (13.0, 13.0, 9.0, 10.0, 3.0), (14.0, 14.0, 14.0, 14.0, 1.0) }, bars.Select(Ohlcv));
        // The last bar is closed by the flush at the end of the input.
        Assert.All(bars, bar => Assert.True(bar.IsClosed));
    }

    [Fact]
    public void TickBarsOfOneTickKeepEveryTick()
    {
        // With a size of one, every valid price becomes a bar of its own: eight prices give eight
        // bars.
        var bars = Prices("TickBarsType", 1, "1", 10, 11, 12, 13, 14, 15, 16, 17);

        Assert.Equal(new[] { 10.0, 11, 12, 13, 14, 15, 16, 17 }, bars.Select(b => b.C));
        Assert.All(bars, bar => Assert.True(bar.IsClosed));
    }

    [Fact]
    public void TickBarsAddThenUpdateLiveAndReplaceOnTheClosingTick()
    {
        // Two ticks per bar, fed live one tick at a time instead of through ProcessCandles.
        var builder = new BarTypeProcessor(Params(BarType.Custom, "TickBarsType", 2)).PreparedBuilder;
        var first = builder.ProcessTick(new MarketTick { Time = Start, Price = 10, Volume = 1 });
        var second = builder.ProcessTick(new MarketTick { Time = Start.AddSeconds(1), Price = 11, Volume = 1 });
        var third = builder.ProcessTick(new MarketTick { Time = Start.AddSeconds(2), Price = 9, Volume = 1 });

        // The first tick starts a bar (Add). The second completes it, so the open bar is replaced
        // by its closed form (ReplaceLast). The third tick starts the next bar.
        Assert.Equal(BarUpdateType.Add, Assert.Single(first).Type);
        var close = Assert.Single(second);
        Assert.Equal(BarUpdateType.ReplaceLast, close.Type);
        Assert.True(close.Candle!.IsClosed);
        Assert.Equal(BarUpdateType.Add, Assert.Single(third).Type);
        // Flush closes the one-tick bar that is still open at the end.
        Assert.True(Assert.Single(builder.Flush()).Candle!.IsClosed);
    }

    [Fact]
    public void KagiLinesReverseOnlyByTheReversalSize()
    {
        // Two ticks of 0.5: a line turns when price comes back 1.0 from its extreme.
        var bars = Prices("KagiBarsType", 2, "0.5", 10, 10, 11, 12, 11.5, 11, 10.5, 11.5);

        // Trace: 10, 10, 11 and 12 rise to an extreme of 12. 11 is a full 1.0 back from 12, so a
        // down line opens at 12 and runs to 10.5. Then 11.5 is 1.0 above 10.5 and turns the line
        // up again.
        Assert.Equal(new[]
        {
            (10.0, 12.0, 10.0, 12.0, 5.0),     // 11.5 only pulls back 0.5 and adds its volume
            (12.0, 12.0, 10.5, 10.5, 2.0),     // opens at the previous extreme
            (10.5, 11.5, 10.5, 11.5, 1.0)
        }, bars.Select(Ohlcv));
        // The last line is closed by the flush at the end of the input, like the others.
        Assert.All(bars, bar => Assert.True(bar.IsClosed));
    }

    [Fact]
    public void KagiLineTurnsOnARetraceOfExactlyTheReversalSize()
    {
        // Ten ticks of 0.01: 10.5 back to 10.4 is a retrace of the full 0.1.
        var bars = Prices("KagiBarsType", 10, "0.01", 10, 10.5, 10.4);

        Assert.Equal(new[] { (10.0, 10.5), (10.5, 10.4) }, bars.Select(b => (b.O, b.C)));
    }

    [Fact]
    public void LineBreakAddsALineOnlyBeyondTheLastLines()
    {
        // The same closes are built twice, once with three lines back and once with one.
        double[] closes = { 10, 11, 12, 11.5, 10, 9, 12.5 };

        // Three lines back: 11.5 and 10 stay inside the bodies 10–12 (the edge counts as inside).
        var three = Prices("LineBreakBarsType", 3, "1", closes);
        // The first line is flat at 10, then 11 and 12 each add a rising line. 9 goes below the
        // lowest of the last three lines, and 12.5 goes above the highest.
        Assert.Equal(new[] { 10.0, 11, 12, 9, 12.5 }, three.Select(b => b.C));
        // Each line opens at the previous line's close, so the opens are the closes shifted by
        // one, starting at 10.
        Assert.Equal(new[] { 10.0, 10, 11, 12, 9 }, three.Select(b => b.O));
        // The down line runs from 12 to 9. Its high and low are the body ends, and its volume 1
        // shows that the inside prices 11.5 and 10 added no volume to it.
        Assert.Equal((12.0, 12.0, 9.0, 9.0, 1.0), Ohlcv(three[3]));

        // One line back: 10 already breaks below the 11–12 line.
        var one = Prices("LineBreakBarsType", 1, "1", closes);
        // With one line back, every close beyond the last line adds a line, so 10 and 9 are each a
        // down line before 12.5 turns up.
        Assert.Equal(new[] { 10.0, 11, 12, 10, 9, 12.5 }, one.Select(b => b.C));
    }

    [Fact]
    public void PointAndFigureColumnsMoveInWholeBoxesAndReverseByTheReversalBoxes()
    {
        // Boxes are one tick of 1, and the three-box reversal is set through RenkoReversalTicks.
        var parameters = Params(BarType.Custom, "PointAndFigureBarsType", 1, "1");
        parameters.RenkoReversalTicks = 3;
        var prices = new[] { 100, 100.5, 101, 103.7, 101.5, 99.9, 101.2 };
        var bars = new BarTypeProcessor(parameters).ProcessCandles(prices.Select((p, i) => (ICandle)Price(i, p)));

        // 103.7 reaches only the box at 103; 101.5 is no reversal of three boxes, 99.9 is; 101.2
        // is not one back up from 100.
        Assert.Equal(new[] { (100.0, 103.0, 100.0, 103.0, 5.0), (103.0, 103.0, 100.0, 100.0, 2.0) }, bars.Select(Ohlcv));

        // The same parameters object is reused with a reversal of just one box.
        parameters.RenkoReversalTicks = 1;
        var quick = new BarTypeProcessor(parameters).ProcessCandles(prices.Select((p, i) => (ICandle)Price(i, p)));
        // One box is enough here. 101.5 and 99.9 drive a down column from 103 to the box at 100,
        // and 101.2 turns it up to the box at 101.
        Assert.Equal(new[] { 103.0, 100, 101 }, quick.Select(b => b.C));
    }

    [Fact]
    public void DelegatingBarTypesBuildTheSameBarsAsTheirCoreBuilders()
    {
        // The prices rise, fall below the start, then rise past the earlier high, so each builder
        // has moves in both directions.
        var prices = new[] { 100, 100.5, 101, 101.5, 103, 102, 100, 99, 99.5, 101, 103.5 };
        // Each candle spans 0.5 above and below its price and has volume 3, so range and volume
        // builders get real highs, lows and volumes to split.
        var input = prices.Select((p, i) => (ICandle)Bar(Start.AddMinutes(i), p, p + 0.5, p - 0.5, p, 3)).ToList();
        var pairs = new (string Custom, BarType Core)[]
        {
            ("HeikenAshiBarsType", BarType.HeikenAshi),
            ("RangeBarsType", BarType.Range),
            ("RenkoBarsType", BarType.ClassicRenko),
            ("UniRenkoBarsType", BarType.UniRenko),
            ("VolumeBarsType", BarType.Volume)
        };

        foreach (var (custom, core) in pairs)
        {
            // Both sides get identical settings (value 4, increment 0.5 and the three Renko tick
            // counts), so only the way the builder is found differs.
            DataSeriesParams Settings(BarType barType, string name)
            {
                var parameters = Params(barType, name, 4, "0.5");
                parameters.RenkoTrendTicks = 2;
                parameters.RenkoReversalTicks = 4;
                parameters.RenkoOpenOffsetTicks = 1;
                return parameters;
            }

            var expected = new BarTypeProcessor(Settings(core, null)).ProcessCandles(input);
            var actual = new BarTypeProcessor(Settings(BarType.Custom, custom)).ProcessCandles(input);

            // Requires more than one bar, so an empty or single-bar result cannot pass on both
            // sides by chance. The custom name is the failure message.
            Assert.True(expected.Count > 1, custom);
            // Time stamps, OHLCV and closed flags must match bar for bar.
            Assert.Equal(expected.Select(b => (b.t, Ohlcv(b), b.IsClosed)), actual.Select(b => (b.t, Ohlcv(b), b.IsClosed)));
            // The custom builder's descriptor must also report the same source requirement as the
            // core builder's.
            Assert.Equal(BarBuilderRegistry.FindDescriptor(Settings(core, null))!.Metadata.SourceRequirement,
                BarBuilderRegistry.FindDescriptor(Settings(BarType.Custom, custom))!.Metadata.SourceRequirement);
        }
    }

    [Fact]
    public async Task BacktestChargesThePerContractCommissionOnEachClosedTrade()
    {
        var day = new DateTime(2025, 3, 12, 10, 0, 0);
        // NewSymbol gives a symbol used only by this test, and the finally block deletes its
        // stored data even when an assertion fails.
        string symbol = TestStore.NewSymbol("CM");
        try
        {
            // Fifteen minute bars with these closes are written as stored historical data for that
            // day.
            TestStore.WriteMinuteBars("Historical Data", symbol, TestStore.Closes(day, 10, 10, 10, 10, 12, 14, 15, 13, 11, 9, 10, 12, 14, 15, 15));
            var series = new DataSeriesParamsViewModel { Symbol = symbol, Instrument = TestStore.Stock(symbol), HistoricalFillModel = HistoricalFillModel.OhlcStopFirst };

            // Runs the SmaCross strategy from BacktestRunTests over that single day, with 2.5
            // charged per contract.
            var result = await new BacktestRunner { Commission = new PerContract { Commission = 2.5 } }
                .RunAsync(new BacktestRunTests.SmaCross(), series, day.Date, day.Date);

            // Long 12 → 11 and short 11 → 12, one contract each: a point lost and 2.5 charged.
            Assert.Equal(new[] { (2.5, -3.5), (2.5, -3.5) }, result.Trades.Select(t => (t.Commission, t.Profit)));
        }
        finally
        {
            TestStore.Delete(symbol);
        }
    }

    [Fact]
    public void CommissionsChargePerContractPerTradeAndPerTradePercent()
    {
        var trade = new Trade { EntryQuantity = 10, ExitQuantity = 5, EntryPrice = 100, ExitPrice = 110 };

        // Per-contract commission is charged on the exited quantity: 5 × 2.5 = 12.5, not 10 × 2.5.
        Assert.Equal(12.5, new PerContract { Commission = 2.5 }.GetCommission(trade));
        // The per-trade commission is a flat amount, whatever the trade's size or prices.
        Assert.Equal(7, new PerTrade { Commission = 7 }.GetCommission(trade));
        // 0.04 % of 5 × 100 and of 5 × 110: both legs are charged on the exited size.
        Assert.Equal(0.42, new PerTradePercent().GetCommission(trade), 10);
    }
}
