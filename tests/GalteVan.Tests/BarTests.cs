/*
 * Exercises the bar builders that turn one-minute candles or live ticks into derived series, and
 * the registry that names, parses and creates bar types. Helpers make candles at whole-minute
 * offsets from one fixed start and wrap an instrument, bar type and size into series parameters.
 * Each test feeds prices through BarSeriesBuilder, BarTypeProcessor or a DataCalcContext, then
 * checks closes, opens, volumes and closed flags. The custom-builder test changes static registry
 * state, so it clears that state in a finally block before checking that the type is gone.
 */
using System.Collections.ObjectModel;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.DataCalc;
using GalteVan.Core.DataCalc.Bars;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Model.Model;

namespace GalteVan.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another, so registering and clearing custom
/// builders cannot overlap another test here.
/// </summary>
[Collection("Session")]
public class BarTests
{
    /// <summary>
    /// Fixed UTC base, so every candle and tick time below is a known offset and the time
    /// assertions can compare exact values.
    /// </summary>
    private static readonly DateTime Start = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a closed candle that starts minute minutes after Start and ends one minute later,
    /// with volume 10 unless given.
    /// </summary>
    internal static Candle Bar(int minute, double o, double h, double l, double c, double v = 10) => new Candle
    {
        t = Start.AddMinutes(minute),
        ct = Start.AddMinutes(minute + 1),
        O = o, H = h, L = l, C = c, V = v, IsClosed = true
    };

    /// <summary>
    /// A flat candle whose open, high, low and close all equal price, so each input moves the
    /// builders by exactly one price.
    /// </summary>
    private static Candle Price(int minute, double price, double v = 10) => Bar(minute, price, price, price, price, v);

    /// <summary>
    /// tick becomes PriceIncrements and value becomes DataSeriesValue; the range, volume and
    /// classic Renko tests use that value as the bar size, so tick 0.25 with value 4 means 4 × 0.25
    /// = 1.0.
    /// </summary>
    private static DataSeriesParams Params(BarType barType, string tick = "1", string symbol = "TEST", int value = 1) => new DataSeriesParams
    {
        Instrument = new Instrument { Symbol = symbol, PriceIncrements = tick },
        BarType = barType,
        DataSeriesValue = value
    };

    private static double[] Closes(IEnumerable<ICandle> candles) => candles.Select(c => c.C).ToArray();

    [Fact]
    public void HeikenAshiBarsAverageThePricesAndChainTheOpen()
    {
        // The first Heiken Ashi bar has no earlier bar to chain from, so its open is built from
        // its own source bar; the second bar's open then uses the first bar's open and close.
        var bars = BarSeriesBuilder.BuildObservable(Params(BarType.HeikenAshi),
            new[] { Bar(0, 10, 14, 8, 12), Bar(1, 12, 16, 11, 15) });

        Assert.Equal(2, bars.Count);
        Assert.Equal(11, bars[0].O);      // (10 + 12) / 2
        Assert.Equal(11, bars[0].C);      // (10 + 14 + 8 + 12) / 4
        // High and low stay at the source's 14 and 8 because the averaged open and close both fall
        // inside that range.
        Assert.Equal(14, bars[0].H);
        Assert.Equal(8, bars[0].L);
        Assert.Equal(11, bars[1].O);      // (11 + 11) / 2
        Assert.Equal(13.5, bars[1].C);    // (12 + 16 + 11 + 15) / 4
        Assert.Equal(16, bars[1].H);
        Assert.Equal(11, bars[1].L);
    }

    [Fact]
    public void UniRenkoBricksCloseOnTrendAndReversalDistances()
    {
        var parameters = Params(BarType.UniRenko);
        parameters.RenkoTrendTicks = 2;
        parameters.RenkoReversalTicks = 4;
        parameters.RenkoOpenOffsetTicks = 1;
        var prices = new[] { 100.0, 101, 102, 103, 104, 103, 101, 100, 99.5 };

        // ProcessCandles returns the finished list directly, including the last brick that is
        // still open when the input ends.
        var bars = new BarTypeProcessor(parameters).ProcessCandles(prices.Select((p, i) => Price(i, p)));

        // Up bricks at 102 and 104; the reversal needs 4 ticks, so 103 and 101 do not close one and
        // 100 does. The brick still open holds two prices (100 and 99.5), so the flush publishes it.
        Assert.Equal(new[] { 102.0, 104, 100, 99.5 }, Closes(bars));
        Assert.True(bars[0].IsClosed && bars[1].IsClosed && bars[2].IsClosed);
        Assert.False(bars[3].IsClosed);
        Assert.Equal(101, bars[1].O);     // drawn one tick back from the previous close
        // The reversal brick opens at 103, one offset tick below the previous close of 104, and
        // spans 104 down to its 100 close.
        Assert.Equal(103, bars[2].O);
        Assert.Equal(104, bars[2].H);
        Assert.Equal(100, bars[2].L);
    }

    [Fact]
    public void RenritroRenkoTakesInstrumentDefaultsForNasdaqFutures()
    {
        // NQ with 0.25 ticks: 10 trend ticks (2.5 points), 30 reversal ticks; the stored 2/4/2 are
        // old defaults and give way to them.
        var parameters = Params(BarType.RENRITRORenko, "0.25", "NQH6");
        parameters.RenkoTrendTicks = 2;
        parameters.RenkoReversalTicks = 4;
        parameters.RenkoOpenOffsetTicks = 2;
        // Prices rise by 1 from 100 to 110 and then fall to 104. With 2.5-point trend bricks the
        // closes are 102.5, 105, 107.5 and 110, and the fall of 6 is less than the 30 × 0.25 = 7.5
        // needed to reverse.
        var prices = Enumerable.Range(0, 11).Select(i => 100.0 + i).Append(104);

        var bars = BarSeriesBuilder.BuildObservable(parameters, prices.Select((p, i) => Price(i, p)));

        // Only closed bricks are compared, because a brick left open at the end may also be in the
        // series.
        Assert.Equal(new[] { 102.5, 105, 107.5, 110 }, Closes(bars.Where(b => b.IsClosed)));
    }

    [Fact]
    public void ClassicRenkoEmitsWholeBricksAndCarriesVolumeIntoTheFirst()
    {
        var parameters = Params(BarType.ClassicRenko, "0.25", value: 4);   // bricks of 1.0
        var bars = BarSeriesBuilder.BuildObservable(parameters,
            new[] { Price(0, 100, 5), Price(1, 102.5, 7), Price(2, 99.9, 3) });

        // From the anchor at 100, 102.5 completes two whole bricks (101, 102) and the extra 0.5 is
        // not carried. 99.9 is 2.1 below 102, which gives two down bricks that open at the
        // previous close and close at 101 and 100.
        Assert.Equal(new[] { 101.0, 102, 101, 100 }, Closes(bars));
        Assert.Equal(new[] { 100.0, 101, 102, 101 }, bars.Select(b => b.O).ToArray());
        Assert.Equal(12, bars[0].V);   // the anchor's 5 and the move's 7
        // A move's volume goes only to the first brick it creates; the second brick from the 102.5
        // input gets 0.
        Assert.Equal(0, bars[1].V);
        Assert.Equal(3, bars[2].V);
    }

    [Fact]
    public void RangeBarsCloseWhenHighMinusLowReachesTheRange()
    {
        var parameters = Params(BarType.Range, "0.25", value: 4);   // range 1.0
        var bars = BarSeriesBuilder.BuildObservable(parameters,
            new[] { Price(0, 100), Price(1, 100.5), Price(2, 101), Price(3, 101.5) });
        // 100, 100.5 and 101 fill the first bar's 1.0 range. 101.5 starts a second bar that is
        // still 0.5 short, yet it is returned as well.
        Assert.Equal(2, bars.Count);
        Assert.Equal(101, bars[0].C);
        Assert.Equal(1, bars[0].H - bars[0].L);
        Assert.Equal(101, bars[1].O);   // the next bar opens at the close
        Assert.Equal(101.5, bars[1].C);
    }

    [Fact]
    public void VolumeBarsSplitATradeOverTheThreshold()
    {
        var parameters = Params(BarType.Volume, value: 1000);
        var bars = BarSeriesBuilder.BuildObservable(parameters,
            new[] { Price(0, 10, 700), Price(1, 11, 500), Price(2, 12, 900) });

        // 700 + 500 passes 1000, so 300 of the second trade completes bar one and 200 starts bar
        // two. 800 of the 900 then completes bar two and 100 is left over.
        Assert.Equal(new[] { 1000.0, 1000, 100 }, bars.Select(b => b.V).ToArray());
        Assert.Equal(11, bars[0].C);
        Assert.Equal(11, bars[1].O);
        Assert.Equal(12, bars[1].C);
    }

    [Fact]
    public void RangeAndVolumeBarsKeepABarThatOneInputOpensAndCloses()
    {
        // Range 1.0: each price after the first opens a bar and fills its range at once.
        var range = BarSeriesBuilder.BuildObservable(Params(BarType.Range, "0.25", value: 4),
            new[] { Price(0, 100), Price(1, 101), Price(2, 102), Price(3, 103) });
        Assert.Equal(new[] { 101.0, 102, 103 }, Closes(range));
        Assert.All(range, bar => Assert.True(bar.IsClosed));

        var volume = BarSeriesBuilder.BuildObservable(Params(BarType.Volume, value: 250), new[] { Price(0, 10, 600) });
        // A single 600-lot input is cut into 250, 250 and a remainder of 100.
        Assert.Equal(new[] { 250.0, 250, 100 }, volume.Select(b => b.V).ToArray());
    }

    [Fact]
    public void TimeBarsPassThrough()
    {
        var source = new[] { Bar(0, 1, 2, 0.5, 1.5), Bar(1, 1.5, 3, 1, 2) };
        // Time bars need no rebuilding, so the same candle objects come back.
        var bars = new BarTypeProcessor(Params(BarType.Time)).ProcessCandles(new ObservableCollection<ICandle>(source));

        Assert.Same(source[0], bars[0]);
        Assert.Same(source[1], bars[1]);
        // HasPreparedLiveBuilder reports false for time bars.
        Assert.False(new BarTypeProcessor(Params(BarType.Time)).HasPreparedLiveBuilder);
    }

    [Fact]
    public async Task LiveTicksUpdateTimeBarsAndCloseThemForOnBarClose()
    {
        var parameters = Params(BarType.Time);
        var context = new DataCalcContext(parameters);
        context.LoadCandles(new[] { Bar(0, 10, 11, 9, 10.5), Bar(1, 10.5, 12, 10, 11) });
        var recorder = new CloseRecorder();
        context.AddScript(recorder);
        context.Calculate();

        // Three ticks fall in the minute that starts at Start + 2 and one in the next minute. That
        // last tick begins the fourth bar, which closes the third.
        context.AddLiveTicks(new ICandle[]
        {
            Tick(Start.AddMinutes(2).AddSeconds(5), 11.5, 2),
            Tick(Start.AddMinutes(2).AddSeconds(30), 13, 3),
            Tick(Start.AddMinutes(2).AddSeconds(50), 12, 1),
            Tick(Start.AddMinutes(3).AddSeconds(1), 12.5, 4)
        });
        await context.ProcessTicks(CancellationToken.None);

        Assert.Equal(4, context.Candles.Count);
        var third = context.Candles[2];
        // The open is the first tick and the close is the last; volume 6 is 2 + 3 + 1.
        Assert.Equal((11.5, 13.0, 11.5, 12.0, 6.0), (third.O, third.H, third.L, third.C, third.V));
        // The bar starts on the minute even though its first tick came 5 seconds in.
        Assert.Equal(Start.AddMinutes(2), third.t);
        Assert.True(third.IsClosed);
        Assert.Equal(12.5, context.Candles[3].C);
        // History gave 10.5 and 11; the closed live bar is calculated once, with its last price.
        Assert.Equal(new[] { 10.5, 11, 12 }, recorder.Closes);
        // OnTickUpdate runs for every live tick, including the one that opens the fourth bar.
        Assert.Equal(4, recorder.Ticks);
        Assert.Equal(State.RealTime, recorder.State);
    }

    [Fact]
    public async Task LiveTicksGoThroughTheBarTypesBuilder()
    {
        var context = new DataCalcContext(Params(BarType.Range, "0.25", value: 4));
        context.LoadCandles(new[] { Price(0, 100), Price(1, 100.5) });
        context.Calculate();
        // Two prices 0.5 apart are less than the 1.0 range, so history leaves one open bar.
        Assert.Single(context.Candles);

        context.AddLiveTicks(new ICandle[] { Tick(Start.AddMinutes(2), 101.25, 1), Tick(Start.AddMinutes(3), 101.5, 1) });
        await context.ProcessTicks(CancellationToken.None);

        // The history's open range bar (100 .. 100.5) goes on with the first tick and closes at
        // 101.25; the next bar starts there and is published with the second tick.
        Assert.Equal(2, context.Candles.Count);
        Assert.True(context.Candles[0].IsClosed);
        Assert.Equal((100.0, 101.25, 100.0, 101.25), (context.Candles[0].O, context.Candles[0].H, context.Candles[0].L, context.Candles[0].C));
        Assert.Equal((101.25, 101.5), (context.Candles[1].O, context.Candles[1].C));
    }

    [Fact]
    public void BuiltInBarTypesAreListedWithSelectionKeys()
    {
        var descriptors = BarBuilderRegistry.GetDescriptors();

        Assert.Equal(
            new[] { "Time", "Heiken Ashi", "UniRenko", "Range", "Volume", "Classic Renko", "RENRITRO Renko" },
            descriptors.Take(7).Select(d => d.DisplayName).ToArray());
        // Built-in keys are "builtin:" followed by the bar type's enum name.
        Assert.Equal("builtin:Range", descriptors[3].Key);
        Assert.True(descriptors[3].Metadata.UsesDataSeriesValueAsBarValue);
        // UniRenko declares that it needs trade ticks as its source.
        Assert.Equal(BarSourceRequirement.TradeTicks, descriptors[2].Metadata.SourceRequirement);
        // MarketTick and TradeTicks compare equal, so either name selects the same requirement.
        Assert.Equal(BarSourceRequirement.MarketTick, BarSourceRequirement.TradeTicks);
        // Lookup by series parameters finds the descriptor for that bar type.
        Assert.Equal("Volume", BarBuilderRegistry.FindDescriptor(Params(BarType.Volume))!.DisplayName);
    }

    [Theory]
    [InlineData("builtin:Range", true, BarType.Range, null)]
    [InlineData("BUILTIN:Volume", true, BarType.Volume, null)]
    [InlineData("builtin:range", false, BarType.Time, null)]
    [InlineData("builtin:Custom", false, BarType.Custom, null)]
    [InlineData("custom:MyBars", true, BarType.Custom, "MyBars")]
    [InlineData("custom:", false, BarType.Custom, "")]
    [InlineData("HeikenAshi", true, BarType.HeikenAshi, null)]
    [InlineData("", false, BarType.Time, null)]
    public void SelectionKeysParse(string key, bool ok, BarType expectedType, string? expectedName)
    {
        // The "builtin:" prefix is matched without regard to case, but the type name after it is
        // not. Custom is rejected as a built-in, and "custom:" needs a non-empty name. On failure
        // the out type is Time, except that an empty custom name still reports Custom with an
        // empty name.
        Assert.Equal(ok, BarBuilderRegistry.TryParseSelectionKey(key, out var barType, out var name));
        Assert.Equal(expectedType, barType);
        Assert.Equal(expectedName, name);
    }

    [Fact]
    public void SelectionKeysRoundTrip()
    {
        foreach (var descriptor in BarBuilderRegistry.GetDescriptors().Take(7))
        {
            // Each built-in key parses back to its own bar type.
            Assert.True(BarBuilderRegistry.TryParseSelectionKey(descriptor.Key, out var barType, out _));
            Assert.Equal(descriptor.BarType, barType);
        }

        Assert.Equal("custom:MyBars", BarBuilderRegistry.GetSelectionKey(BarType.Custom, "MyBars"));
    }

    [Fact]
    public void CustomBarTypesRegisterBuildAndClear()
    {
        try
        {
            // Registration reads the type's Name and DisplayName to form the key
            // "custom:EveryOther" and its label.
            Assert.True(BarBuilderRegistry.RegisterCustomBuilder(typeof(EveryOtherBarType)));
            var descriptor = BarBuilderRegistry.GetDescriptors().Single(d => d.Key == "custom:EveryOther");
            Assert.Equal("custom:EveryOther", descriptor.Key);
            Assert.Equal("Every other bar", descriptor.DisplayName);

            Assert.True(BarBuilderRegistry.TryParseSelectionKey(descriptor.Key, out var barType, out var name));
            var parameters = Params(barType);
            // The name is upper-cased to check that creation finds the custom type without regard
            // to the case of CustomBarTypeName.
            parameters.CustomBarTypeName = name!.ToUpperInvariant();
            // Of prices 10 to 14, the builder keeps the 1st, 3rd and 5th, giving 10, 12 and 14.
            var bars = BarSeriesBuilder.BuildObservable(parameters, Enumerable.Range(0, 5).Select(i => Price(i, 10 + i)));
            Assert.Equal(new[] { 10.0, 12, 14 }, Closes(bars));

            Assert.False(BarBuilderRegistry.IsNativeTickBarsCustomName("Tick-Bar"));
            Assert.True(BarBuilderRegistry.IsNativeTickBarsCustomName("Tick_Bars Type"));
        }
        finally
        {
            // Clearing in finally keeps a failed assertion from leaving the custom type registered
            // for later tests.
            BarBuilderRegistry.ClearCustomBuilders();
        }

        Assert.DoesNotContain(BarBuilderRegistry.GetDescriptors(), d => d.Key == "custom:EveryOther");
        var unknown = Params(BarType.Custom);
        unknown.CustomBarTypeName = "EveryOther";
        // Once cleared, asking for the name builds nothing and throws NotSupportedException.
        Assert.Throws<NotSupportedException>(() => BarBuilderRegistry.Create(unknown));
    }

    /// <summary>
    /// A single-price live tick that starts and ends at the same time and is left open, unlike the
    /// history candles.
    /// </summary>
    internal static Candle Tick(DateTime time, double price, double volume) => new Candle
    {
        t = time, ct = time, O = price, H = price, L = price, C = price, V = volume
    };

    /// <summary>
    /// Records the current close on each bar calculation and counts tick callbacks, so the live
    /// test can tell bar updates apart from tick updates.
    /// </summary>
    private sealed class CloseRecorder : IndicatorBase
    {
        public List<double> Closes { get; } = new();

        public int Ticks { get; private set; }

        public override void OnBarUpdate() => Closes.Add(Close[0]);

        public override void OnTickUpdate(ICandle candle, ICandle tick) => Ticks++;
    }

    public sealed class EveryOtherBarType : BarTypeBase
    {
        /// <summary>
        /// Counts the base bars seen since the last Reset.
        /// </summary>
        private int _count;

        public override string Name => "EveryOther";

        public override string DisplayName => "Every other bar";

        /// <summary>
        /// Zeroing the count means a rebuild keeps the first bar again, whatever an earlier run
        /// left.
        /// </summary>
        public override void Reset(BarBuilderContext context) => _count = 0;

        /// <summary>
        /// The test uses the count before it is incremented, so inputs 0, 2 and 4 each become a bar
        /// and inputs 1 and 3 produce nothing.
        /// </summary>
        public override IReadOnlyList<BarUpdate> ProcessBaseBar(ICandle candle) =>
            _count++ % 2 == 0 ? new[] { BarUpdate.Add(candle) } : Array.Empty<BarUpdate>();
    }
}
