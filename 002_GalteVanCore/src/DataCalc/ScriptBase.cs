using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using GalteVan.Chart.Classes;
using GalteVan.Chart.Controls;
using GalteVan.Chart.Interfaces;
using GalteVan.Core.Attributes;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.DataReaders.Csv.Map.HistoricalTickData;
using GalteVan.Core.DataProviders.Interfaces;
using GalteVan.Core.Enums;
using GalteVan.Core.Interfaces;
using GalteVan.Model.Model;

namespace GalteVan.Core.DataCalc
{
    /// <summary>
    /// What indicators and strategies share: the lifecycle (SetDefaults, then Configured and
    /// DataLoaded when the script is attached, then Historical and RealTime with its context, and
    /// Terminated), the price series of the bar being calculated, the series and plots a script
    /// adds, and the script-facing helpers (Ctx, Api, Draw). CurrentBar counts bars: it is 1 on the
    /// first bar, and [0] of any series is that bar.
    /// </summary>
    public abstract class ScriptBase : INotifyPropertyChanged
    {
        private DataCalcContext _dataCalcContext;
        private ISeries<double> _input;
        private readonly List<IBoundSeries> _series = new List<IBoundSeries>();
        private readonly List<DataSeriesParams> _requestedDataSeries = new List<DataSeriesParams>();
        private Dictionary<string, Type> _galteVanPropertyTypes;

        protected ScriptBase()
        {
            Guid = Guid.NewGuid();
            LocalId = Guid.ToString("N");
            Ctx = new ScriptContext(this);
            Api = new ScriptApiV2(this);
            Draw = new Draw();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; }

        public string Version { get; set; }

        public string DisplayName => string.IsNullOrWhiteSpace(Name) ? GetType().Name : Name;

        public Guid Guid { get; set; }

        public string LocalId { get; set; }

        public State State { get; private set; } = State.Undefined;

        public CalculateMode Calculate { get; set; }

        public bool IsOptimization { get; set; }

        public bool IsAutoscale { get; set; } = true;

        /// <summary>
        /// Background the chart paints behind the whole pane; null paints nothing.
        /// </summary>
        public System.Windows.Media.Brush BackBrushAll { get; set; }

        public ScriptBase Parent { get; private set; }

        public ScriptContext Ctx { get; }

        public ScriptApiV2 Api { get; }

        public Draw Draw { get; }

        /// <summary>
        /// Drawings by tag, as Draw and Ctx.Drawing left them for the chart.
        /// </summary>
        public Dictionary<string, DrawingObject> DrawObjects { get; } = new Dictionary<string, DrawingObject>(StringComparer.Ordinal);

        public ExpandableList<Plot> Plots { get; } = new ExpandableList<Plot>();

        public List<PaneControl> Panes { get; } = new List<PaneControl>();

        public IReadOnlyList<DataSeriesParams> RequestedDataSeries => _requestedDataSeries;

        public Series<double> Open { get; private set; }

        public Series<double> High { get; private set; }

        public Series<double> Low { get; private set; }

        public Series<double> Close { get; private set; }

        public Series<double> Volume { get; private set; }

        public Series<System.DateTime> DateTime { get; private set; }

        /// <summary>
        /// The series the script calculates on; the context's close prices unless set.
        /// </summary>
        public ISeries<double> Input => _input ?? Close;

        public int CurrentBar => _dataCalcContext?.CurrentBar ?? 0;

        public int BarsInProgress => _dataCalcContext?.BarsInProgress ?? 0;

        /// <summary>
        /// Bar numbers per series: [0] is CurrentBar, [n] the last bar of extra series n that is not
        /// later than the current bar.
        /// </summary>
        public BarSeries CurrentBars { get; private set; }

        public double TickSize => _dataCalcContext?.TickSize ?? 0;

        public Instrument Instrument => _dataCalcContext?.DataSeriesParams?.Instrument;

        public IConnection Connection => _dataCalcContext?.Connection;

        public string ConnectionName => Connection?.Name ?? string.Empty;

        protected DataCalcContext DataCalcContext => _dataCalcContext;

        internal DataCalcContext DataCalcContextInternal => _dataCalcContext;

        /// <summary>
        /// Names and types of the [GalteVanProperty] settings of this script's class. The attribute is
        /// read without the inherited-attribute walk, which would load the types of every property
        /// (WPF's Brush of BackBrushAll among them).
        /// </summary>
        public IReadOnlyDictionary<string, Type> GalteVanPropertyTypes =>
            _galteVanPropertyTypes ??= GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.GetCustomAttribute<GalteVanPropertyAttribute>(false) != null)
                .ToDictionary(property => property.Name, property => property.PropertyType);

        public virtual void OnStateChanged()
        {
        }

        public virtual void OnBarUpdate()
        {
        }

        public virtual void OnTickUpdate(ICandle candle, ICandle tick)
        {
        }

        public DataCalcContext GetDataCalcContext() => _dataCalcContext;

        internal DataCalcContext GetScriptDataCalcContext() => _dataCalcContext;

        /// <summary>
        /// Attaches the script to a context: its price series read that context's bars, the series
        /// it added follow the context's bar, and an input that was its own close follows too.
        /// </summary>
        public void SetDataCalcContext(DataCalcContext dataCalcContext)
        {
            if (ReferenceEquals(_dataCalcContext, dataCalcContext))
                return;

            var oldClose = Close;
            _dataCalcContext = dataCalcContext;
            Open = new Series<double>(dataCalcContext, CandleProperty.Open, -1) { Name = "Open" };
            High = new Series<double>(dataCalcContext, CandleProperty.High, -1) { Name = "High" };
            Low = new Series<double>(dataCalcContext, CandleProperty.Low, -1) { Name = "Low" };
            Close = new Series<double>(dataCalcContext, CandleProperty.Close, -1) { Name = "Close" };
            Volume = new Series<double>(dataCalcContext, CandleProperty.Volume, -1) { Name = "Volume" };
            DateTime = new Series<System.DateTime>(dataCalcContext, CandleProperty.DateTime, -1) { Name = "DateTime" };
            CurrentBars = dataCalcContext == null ? null : new BarSeries(dataCalcContext);
            if (oldClose != null && ReferenceEquals(_input, oldClose))
                _input = Close;

            foreach (var series in _series)
                series.DataCalcContext = dataCalcContext;
        }

        public void SetInput(ISeries<double> input)
        {
            _input = input;
        }

        public bool EqualsInput(ISeries<double> input) => ReferenceEquals(Input, input);

        public void SetParent(ScriptBase parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Moves the script on by one phase: a new script runs SetDefaults; a script with defaults
        /// is configured, gets its data (DataLoaded) and, when its context is already calculating,
        /// catches up with the bars the context has reached.
        /// </summary>
        public void ChangeState()
        {
            if (State == State.Undefined)
            {
                SetState(State.SetDefaults);
                return;
            }

            if (State != State.SetDefaults)
                return;

            SetState(State.Configured);
            SetState(State.DataLoaded);
            _dataCalcContext?.CatchUp(this);
        }

        /// <summary>
        /// Ends the script: Terminated is raised once and drawings, plots data and series values
        /// are dropped.
        /// </summary>
        public virtual void Clear()
        {
            if (State != State.Terminated && State != State.Undefined)
                SetState(State.Terminated);

            DrawObjects.Clear();
            foreach (var series in _series)
                series.Clear();
        }

        internal void SetState(State state)
        {
            if (State == state)
                return;

            State = state;
            _dataCalcContext?.RunScript(this, OnStateChanged);
            if (_dataCalcContext == null)
                OnStateChanged();
        }

        public void AddSeries<T>(Series<T> series)
        {
            if (series == null)
                throw new ArgumentNullException(nameof(series));
            if (_series.Contains(series))
                return;

            _series.Add(series);
            series.DataCalcContext = _dataCalcContext;
        }

        internal IEnumerable<IBoundSeries> AddedSeries => _series;

        public void AddPanePlot(Plot plot)
        {
            if (plot != null && !Plots.Contains(plot))
                Plots.Add(plot);
        }

        public void AddPanePlot(PaneControl pane, Plot plot)
        {
            if (pane == null)
            {
                AddPanePlot(plot);
                return;
            }

            if (plot != null && !pane.Plots.Contains(plot))
                pane.Plots.Add(plot);
        }

        public PaneControl AddPane(string name)
        {
            var pane = new PaneControl(name);
            Panes.Add(pane);
            return pane;
        }

        /// <summary>
        /// Asks the context for another series of the same instrument (or the named one); its bars
        /// become series index 1, 2, … in the order they are requested. A name is resolved as the
        /// Backtest window resolves its symbol: the session's and the stored instruments, else the
        /// symbol as it is named (imported data is stored by symbol); a name that is none of these
        /// and has no imported data is logged.
        /// </summary>
        public void AddDataSeries(DataSeriesType dataSeriesType, int dataSeriesValue, string instrumentName)
        {
            var main = _dataCalcContext?.DataSeriesParams;
            var instrument = main?.Instrument;
            if (!string.IsNullOrWhiteSpace(instrumentName) &&
                !string.Equals(instrumentName.Trim(), instrument?.Symbol, StringComparison.OrdinalIgnoreCase))
            {
                var symbol = instrumentName.Trim();
                instrument = Session.Instance.GetInstrument(symbol).GetAwaiter().GetResult();
                if (instrument == null && !HistoricalTickDataImporter.HasExistingImportData("Historical Data", symbol, true, true, _dataCalcContext?.Connection?.Client?.IsTestMode == true))
                    Log($"AddDataSeries: instrument {symbol} was found neither among the instruments nor in the imported data.");
                instrument ??= new Instrument { Symbol = symbol };
            }

            var parameters = new DataSeriesParams
            {
                Instrument = instrument,
                DataSeriesType = dataSeriesType,
                DataSeriesValue = dataSeriesValue,
                PeriodStart = main?.PeriodStart ?? default,
                PeriodEnd = main?.PeriodEnd ?? default
            };
            _requestedDataSeries.Add(parameters);
            _dataCalcContext?.RequestDataSeries(parameters);
        }

        public void Print(object message)
        {
            LogController.Print(message?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Like Print, with the script's name in front so the log shows who wrote it.
        /// </summary>
        public void Log(object message)
        {
            LogController.Print($"{DisplayName}: {message}");
        }

        /// <summary>
        /// Empties the log list that Print writes to (the scripts' output).
        /// </summary>
        public void ClearDebug()
        {
            LogController.Clear();
        }

        public object GetGalteVanPropertyValue(string name)
        {
            if (string.IsNullOrEmpty(name) || !GalteVanPropertyTypes.ContainsKey(name))
                return null;

            return GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(this);
        }

        /// <summary>
        /// Takes an edited setting: a [GalteVanProperty] setting that was given another value gets it
        /// and PropertyChanged is raised; anything else is left as it is.
        /// </summary>
        public void CheckGalteVanProperty(string propertyName, object value)
        {
            if (string.IsNullOrEmpty(propertyName) || !GalteVanPropertyTypes.ContainsKey(propertyName))
                return;

            var property = GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
                return;

            if (property.CanWrite && !Equals(property.GetValue(this), value))
                property.SetValue(this, value);
            OnPropertyChanged(propertyName);
        }

        public void InvalidateChartVisual() => _dataCalcContext?.RequestChartRefresh(this, false);

        public void InvalidateChart() => _dataCalcContext?.RequestChartRefresh(this, false);

        public override string ToString() => DisplayName;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
