/*
 * Hosts SDK strategy and indicator objects inside the platform's strategy and indicator base
 * classes, forwarding state changes, bar and tick events to them. Each host attaches a runtime and
 * calls OnInitialize on first need, then OnDispose on termination, stop or clear, with an
 * _initialized flag guarding both steps. Strategies receive a context adapter that wraps the
 * host's orders, position, account or backtest risk figures, logging, price series and computed
 * indicators. Indicators receive input and output series adapters, and their output is copied into
 * a platform series after each update unless the SDK kept the default output. After a clone, a
 * host builds a fresh SDK object with copied parameters and clears the flag so the clone attaches
 * anew.
 */
using System;
using System.Reflection;
using GalteVan.Chart.Interfaces;
using GalteVan.Core;
using GalteVan.Core.Controllers;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Core.Market;

namespace GalteVan.Core.DataCalc.SdkRuntime
{
    /// <summary>
    /// The new() constraint lets the host build the SDK object itself, both at field initialization
    /// and again after cloning.
    /// </summary>
    public abstract class SdkStrategyHost<TSdkStrategy> : StrategyBase, ISdkRuntimeHost
        where TSdkStrategy : GalteVan.SDK.StrategyBase, new()
    {
        /// <summary>
        /// Replaced outright after cloning, so a reference obtained through Sdk before a clone
        /// still points at the previous instance.
        /// </summary>
        private TSdkStrategy _sdk = new TSdkStrategy();
        /// <summary>
        /// True from AttachRuntime and OnInitialize until OnDispose, so each of those runs once per
        /// cycle.
        /// </summary>
        private bool _initialized;

        protected TSdkStrategy Sdk => _sdk;

        public override void OnStateChanged()
        {
            // SetDefaults both names the host and initializes the SDK; the early return keeps the
            // termination check from running in the same call.
            if (State == State.SetDefaults)
            {
                ApplySdkMetadata();
                EnsureInitialized();
                return;
            }

            if (State == State.Terminated)
                DisposeSdk();
        }

        public override void OnBarUpdate()
        {
            EnsureInitialized();
            // The SDK receives the previous bar index, clamped at zero: CurrentBar 5 gives
            // OnBar(4), while CurrentBar 0 and 1 both give OnBar(0).
            _sdk.OnBar(Math.Max(0, CurrentBar - 1));
        }

        public override void OnTickUpdate(ICandle candle, ICandle tick)
        {
            EnsureInitialized();
            // When tick is null the candle is converted instead.
            _sdk.OnTick(SdkRuntimeConversions.ToSdkTick(tick ?? candle));
        }

        protected override void OnStrategyStopping()
        {
            // Disposal runs before the base stopping logic; a later event would initialize again,
            // because EnsureInitialized checks only the flag.
            DisposeSdk();
            base.OnStrategyStopping();
        }

        void ISdkRuntimeHost.ResetSdkRuntimeAfterClone()
        {
            // The old instance is kept only long enough to copy its parameters onto the new one;
            // clearing the flag makes the next event attach the new instance to this host.
            var previous = _sdk;
            _sdk = new TSdkStrategy();
            SdkRuntimeConversions.CopySdkParameters(previous, _sdk);
            _initialized = false;
        }

        private void EnsureInitialized()
        {
            if (_initialized)
                return;

            // The context adapter wraps this host, so the SDK's order, position, risk and log
            // calls all go through it.
            _sdk.AttachRuntime(new SdkContextAdapter(this));
            _sdk.OnInitialize();
            _initialized = true;
        }

        private void DisposeSdk()
        {
            if (!_initialized)
                return;

            _sdk.OnDispose();
            _initialized = false;
        }

        private void ApplySdkMetadata()
        {
            var display = typeof(TSdkStrategy).GetCustomAttribute<GalteVan.SDK.DisplayAttribute>();
            // A missing attribute or a blank Name falls back to the SDK class name.
            Name = string.IsNullOrWhiteSpace(display?.Name) ? typeof(TSdkStrategy).Name : display.Name;
            Version = "SDK 1.0";
        }
    }

    public abstract class SdkIndicatorHost<TSdkIndicator> : IndicatorBase, ISdkRuntimeHost
        where TSdkIndicator : GalteVan.SDK.IndicatorBase, new()
    {
        private TSdkIndicator _sdk = new TSdkIndicator();
        private bool _initialized;
        /// <summary>
        /// Platform series that receives the indicator's values; recreated and registered again on
        /// each initialization.
        /// </summary>
        private Series<double> _outputSeries;
        /// <summary>
        /// Wraps _outputSeries and is handed to the SDK as its output; kept so later updates can
        /// tell whether the SDK replaced Output.
        /// </summary>
        private SdkFloatSeriesAdapter _defaultOutput;

        protected TSdkIndicator Sdk => _sdk;

        public override void OnStateChanged()
        {
            if (State == State.SetDefaults)
            {
                ApplySdkMetadata();
                EnsureInitialized();
                return;
            }

            if (State == State.Terminated)
                DisposeSdk();
        }

        public override void OnBarUpdate()
        {
            EnsureInitialized();
            _sdk.OnBar(Math.Max(0, CurrentBar - 1));
            // While the SDK still exposes the default adapter its writes already reach
            // _outputSeries; otherwise the current value of its own series is copied in, or 0 when
            // Output is null.
            if (!ReferenceEquals(_sdk.Output, _defaultOutput))
                _outputSeries[0] = _sdk.Output?[0] ?? 0f;
        }

        public override void OnTickUpdate(ICandle candle, ICandle tick)
        {
            EnsureInitialized();
            _sdk.OnTick(SdkRuntimeConversions.ToSdkTick(tick ?? candle));
            if (!ReferenceEquals(_sdk.Output, _defaultOutput))
                _outputSeries[0] = _sdk.Output?[0] ?? 0f;
        }

        public override void Clear()
        {
            // Disposal precedes the base clear, so the next update re-initializes and adds a new
            // output series.
            DisposeSdk();
            base.Clear();
        }

        void ISdkRuntimeHost.ResetSdkRuntimeAfterClone()
        {
            var previous = _sdk;
            _sdk = new TSdkIndicator();
            SdkRuntimeConversions.CopySdkParameters(previous, _sdk);
            _initialized = false;
            // Nulled so EnsureInitialized creates a new series and adapter for the clone rather
            // than reusing the source's.
            _outputSeries = null;
            _defaultOutput = null;
        }

        private void EnsureInitialized()
        {
            if (_initialized)
                return;

            _outputSeries = new Series<double> { Name = typeof(TSdkIndicator).Name };
            AddSeries(_outputSeries);
            _defaultOutput = new SdkFloatSeriesAdapter(_outputSeries);
            // The SDK reads the host's Input through one adapter and writes through the default
            // output adapter.
            _sdk.AttachRuntime(new SdkFloatSeriesAdapter(Input), _defaultOutput);
            _sdk.OnInitialize();
            _initialized = true;
        }

        private void DisposeSdk()
        {
            if (!_initialized)
                return;

            _sdk.OnDispose();
            _initialized = false;
        }

        private void ApplySdkMetadata()
        {
            var display = typeof(TSdkIndicator).GetCustomAttribute<GalteVan.SDK.DisplayAttribute>();
            Name = string.IsNullOrWhiteSpace(display?.Name) ? typeof(TSdkIndicator).Name : display.Name;
            Version = "SDK 1.0";
        }
    }

    internal sealed class SdkContextAdapter : GalteVan.SDK.IContext
    {
        private readonly StrategyBase _host;

        public SdkContextAdapter(StrategyBase host)
        {
            _host = host;
            Orders = new SdkOrdersAdapter(host);
            Position = new SdkPositionAdapter(host);
            Risk = new SdkRiskAdapter(host);
            Log = new SdkLogAdapter(host);
            Indicators = new SdkIndicatorsAdapter(host);
            Plotter = new SdkPlotterAdapter(host);
            // Each price series adapter wraps the host series object read here at construction.
            Open = new SdkFloatSeriesAdapter(host.Open);
            High = new SdkFloatSeriesAdapter(host.High);
            Low = new SdkFloatSeriesAdapter(host.Low);
            Close = new SdkFloatSeriesAdapter(host.Close);
            Volume = new SdkFloatSeriesAdapter(host.Volume);
            Time = new SdkSeriesAdapter<DateTime>(host.DateTime);
        }

        public GalteVan.SDK.IOrders Orders { get; }
        public GalteVan.SDK.IPosition Position { get; }
        public GalteVan.SDK.IRisk Risk { get; }
        public GalteVan.SDK.ILog Log { get; }
        public GalteVan.SDK.IIndicators Indicators { get; }
        public GalteVan.SDK.IPlotter Plotter { get; }
        public GalteVan.SDK.ISeries<float> Open { get; }
        public GalteVan.SDK.ISeries<float> High { get; }
        public GalteVan.SDK.ISeries<float> Low { get; }
        public GalteVan.SDK.ISeries<float> Close { get; }
        public GalteVan.SDK.ISeries<float> Volume { get; }
        public GalteVan.SDK.ISeries<DateTime> Time { get; }
    }

    internal sealed class SdkOrdersAdapter : GalteVan.SDK.IOrders
    {
        private readonly StrategyBase _host;

        public SdkOrdersAdapter(StrategyBase host)
        {
            _host = host;
        }

        /// <summary>
        /// Market orders pass price 0, which Submit never places in either price field.
        /// </summary>
        public GalteVan.SDK.OrderId BuyMarket(float qty) => Submit(true, OrderType.Market, 0f, qty);
        public GalteVan.SDK.OrderId SellMarket(float qty) => Submit(false, OrderType.Market, 0f, qty);
        public GalteVan.SDK.OrderId BuyLimit(float price, float qty) => Submit(true, OrderType.Limit, price, qty);
        public GalteVan.SDK.OrderId SellLimit(float price, float qty) => Submit(false, OrderType.Limit, price, qty);
        public GalteVan.SDK.OrderId BuyStop(float price, float qty) => Submit(true, OrderType.StopMarket, price, qty);
        public GalteVan.SDK.OrderId SellStop(float price, float qty) => Submit(false, OrderType.StopMarket, price, qty);

        public void CancelOrder(GalteVan.SDK.OrderId orderId)
        {
            // Blank ids, such as the empty id Submit returns when no order is produced, are
            // ignored.
            if (!string.IsNullOrWhiteSpace(orderId.Value))
                _host.Ctx.Orders.Cancel(orderId.Value);
        }

        public void CancelAllOrders()
        {
            _host.Ctx.Orders.CancelStrategyWorking();
        }

        private GalteVan.SDK.OrderId Submit(bool buy, OrderType type, float price, float qty)
        {
            // NaN, infinities, zero and negative quantities all throw before anything is
            // submitted.
            if (!float.IsFinite(qty) || qty <= 0f)
                throw new ArgumentOutOfRangeException(nameof(qty), "Order quantity must be greater than zero.");

            var currentPosition = _host.LastPosition;
            // A buy against a short becomes BuyToCover and a sell against a long becomes Sell;
            // with no position or a matching one, buys are Buy and sells SellShort.
            var action = buy
                ? currentPosition?.MarketPosition == MarketPosition.Short
                    ? OrderAction.BuyToCover
                    : OrderAction.Buy
                : currentPosition?.MarketPosition == MarketPosition.Long
                    ? OrderAction.Sell
                    : OrderAction.SellShort;
            // Only the field matching the order type gets the price: BuyStop(101, 2) sends limit 0
            // and stop 101.
            var limitPrice = type == OrderType.Limit ? price : 0f;
            var stopPrice = type == OrderType.StopMarket ? price : 0f;
            var order = _host.SubmitOrder(0, action, type, qty, limitPrice, stopPrice, label: $"SDK {action}");
            // A null order yields an id with an empty value.
            return new GalteVan.SDK.OrderId(order?.Guid ?? string.Empty);
        }
    }

    internal sealed class SdkPositionAdapter : GalteVan.SDK.IPosition
    {
        private readonly StrategyBase _host;

        public SdkPositionAdapter(StrategyBase host)
        {
            _host = host;
        }

        /// <summary>
        /// With no position every figure reads as 0.
        /// </summary>
        public float Quantity => (float)(_host.LastPosition?.Quantity ?? 0);
        public float AveragePrice => (float)(_host.LastPosition?.AverageEntryPrice ?? 0);
        public float UnrealizedPnL => (float)(_host.LastPosition?.Unrealized ?? 0);
        /// <summary>
        /// No position counts as flat, since Quantity is then 0; long and short additionally
        /// require a positive quantity.
        /// </summary>
        public bool IsFlat => _host.LastPosition?.MarketPosition == MarketPosition.Flat || Quantity == 0f;
        public bool IsLong => _host.LastPosition?.MarketPosition == MarketPosition.Long && Quantity > 0f;
        public bool IsShort => _host.LastPosition?.MarketPosition == MarketPosition.Short && Quantity > 0f;
    }

    internal sealed class SdkRiskAdapter : GalteVan.SDK.IRisk
    {
        private readonly StrategyBase _host;

        public SdkRiskAdapter(StrategyBase host)
        {
            _host = host;
        }

        /// <summary>
        /// Historical state reads backtest figures; otherwise the account's, or 0 when there is no
        /// account.
        /// </summary>
        public float AccountBalance => (float)(_host.State == State.Historical
            ? _host.BacktestEquity
            : _host.Account?.Equity ?? 0);
        public float AvailableMargin => (float)(_host.State == State.Historical
            ? _host.BacktestFreeMargin
            : _host.Account?.ExcessMargin ?? 0);
        public float UsedMargin => (float)(_host.State == State.Historical
            ? _host.BacktestUsedMargin
            : _host.Account?.UsedMargin ?? 0);
        public float MaxPositionSize
        {
            get
            {
                // A missing, non-finite or non-positive close yields 0, so no division by zero
                // occurs.
                var close = _host.Close?[0] ?? 0;
                if (!double.IsFinite(close) || close <= 0)
                    return 0f;
                var margin = _host.State == State.Historical
                    ? _host.BacktestFreeMargin
                    : _host.Account?.BuyingPower ?? 0;
                // Size is margin over price: margin 10000 at close 250 gives 40; negative margin
                // clamps to 0.
                return (float)Math.Max(0, margin / close);
            }
        }

        public bool CheckRisk(float orderSize)
        {
            // NaN, non-positive sizes and sizes above MaxPositionSize fail.
            return float.IsFinite(orderSize) && orderSize > 0f && orderSize <= MaxPositionSize;
        }
    }

    internal sealed class SdkLogAdapter : GalteVan.SDK.ILog
    {
        private readonly StrategyBase _host;

        public SdkLogAdapter(StrategyBase host)
        {
            _host = host;
        }

        public void Info(string message) => _host.Log(message);
        public void Warn(string message) => _host.Log("Warning: " + message);
        /// <summary>
        /// Errors go to the global log controller flagged true, while Info and Warn go through the
        /// host's log.
        /// </summary>
        public void Error(string message) => LogController.Print("SDK strategy error: " + message, true);
        /// <summary>
        /// A null debug message is printed as empty.
        /// </summary>
        public void Debug(string message) => LogController.PrintDebug(message ?? string.Empty);
    }

    internal sealed class SdkIndicatorsAdapter : GalteVan.SDK.IIndicators
    {
        private readonly StrategyBase _host;

        public SdkIndicatorsAdapter(StrategyBase host)
        {
            _host = host;
        }

        /// <summary>
        /// Indicator series are computed on each read with no caching, so one EMA value costs a
        /// loop over every available bar before barsAgo.
        /// </summary>
        public GalteVan.SDK.ISeries<float> EMA(GalteVan.SDK.ISeries<float> input, int length)
        {
            ValidateLength(length);
            return new SdkComputedSeries(
                () => Math.Max(0, _host.CurrentBar),
                barsAgo => CalculateEma(input, length, barsAgo, Math.Max(0, _host.CurrentBar)));
        }

        public GalteVan.SDK.ISeries<float> SMA(GalteVan.SDK.ISeries<float> input, int length)
        {
            ValidateLength(length);
            return new SdkComputedSeries(
                () => Math.Max(0, _host.CurrentBar),
                barsAgo =>
                {
                    // Early bars average fewer values: CurrentBar 3, barsAgo 0, length 5 gives
                    // count 3 and averages input[0] to input[2].
                    var available = Math.Max(0, _host.CurrentBar - barsAgo);
                    var count = Math.Min(length, available);
                    if (count == 0)
                        return 0f;
                    double sum = 0;
                    for (var i = 0; i < count; i++)
                        sum += input[barsAgo + i];
                    return (float)(sum / count);
                });
        }

        public GalteVan.SDK.ISeries<float> RSI(GalteVan.SDK.ISeries<float> input, int length)
        {
            ValidateLength(length);
            return new SdkComputedSeries(
                () => Math.Max(0, _host.CurrentBar),
                barsAgo =>
                {
                    // Each step needs a pair of bars, so one fewer value is usable; with none, the
                    // neutral 50 is returned.
                    var count = Math.Min(length, Math.Max(0, _host.CurrentBar - barsAgo - 1));
                    if (count == 0)
                        return 50f;
                    double gains = 0;
                    double losses = 0;
                    for (var i = 0; i < count; i++)
                    {
                        var delta = input[barsAgo + i] - input[barsAgo + i + 1];
                        if (delta >= 0)
                            gains += delta;
                        else
                            losses -= delta;
                    }
                    // No losses gives 100 if there were gains and 50 if prices were unchanged.
                    if (losses == 0)
                        return gains == 0 ? 50f : 100f;
                    // Plain sums, not smoothed averages: deltas +2 and -1 give rs 2 and RSI 100 -
                    // 100/3 ≈ 66.67.
                    var rs = gains / losses;
                    return (float)(100 - 100 / (1 + rs));
                });
        }

        public GalteVan.SDK.ISeries<float> MACD(GalteVan.SDK.ISeries<float> input, int fast, int slow, int signal)
        {
            ValidateLength(fast);
            ValidateLength(slow);
            ValidateLength(signal);
            return new SdkComputedSeries(
                () => Math.Max(0, _host.CurrentBar),
                barsAgo => CalculateEma(input, fast, barsAgo, Math.Max(0, _host.CurrentBar)) -
                           CalculateEma(input, slow, barsAgo, Math.Max(0, _host.CurrentBar)));
        }

        private static float CalculateEma(GalteVan.SDK.ISeries<float> input, int length, int barsAgo, int currentBar)
        {
            // The EMA is seeded with the oldest available value and stepped forward to barsAgo, so
            // every earlier bar affects the result regardless of length.
            var available = Math.Max(0, currentBar - barsAgo);
            if (available == 0)
                return 0f;
            var seedAgo = barsAgo + available - 1;
            double result = input[seedAgo];
            // Length 3 gives alpha 0.5; with CurrentBar 3, barsAgo 0 and values 10, 12, 14 from
            // oldest, the result goes 10, 11, 12.5.
            var alpha = 2.0 / (length + 1.0);
            for (var target = seedAgo - 1; target >= barsAgo; target--)
                result = input[target] * alpha + result * (1 - alpha);
            return (float)result;
        }

        private static void ValidateLength(int length)
        {
            // Validation happens when the series is requested, not when its values are read.
            if (length <= 0)
                throw new ArgumentOutOfRangeException(nameof(length), "Indicator length must be greater than zero.");
        }
    }
}
