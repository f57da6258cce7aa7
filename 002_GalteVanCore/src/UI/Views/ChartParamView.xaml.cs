using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Collections.Generic;
using GalteVan.Core.ViewModels.DataSeries;
using GalteVan.Core.ViewModels.Instruments;
using GalteVan.Core.Enums;
using GalteVan.Core.UI.Controls;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Common;
using GalteVan.Core.DataProviders.Rithmic;
using System.Collections.ObjectModel;

namespace GalteVan.Core.UI.Views
{
    /// <summary>
    /// Interaction logic for ChartParamView.xaml
    /// </summary>
    public partial class ChartParamView : UserControl
    {
        private const int MaxRithmicChartSelectorInstruments = 500;

        private DataSeriesParamsViewModel _chartSeriesParamsViewModel;

        private ChartParamsViewModel _subscribedParentViewModel;

        public static readonly DependencyProperty IsControlEnabledProperty =
            DependencyProperty.Register("IsControlEnabled", typeof(bool), typeof(ChartParamView), new UIPropertyMetadata(false));

        public bool IsControlEnabled
        {
            get { return (bool)GetValue(IsControlEnabledProperty); }
            set { SetValue(IsControlEnabledProperty, value); }
        } 

        private bool _instrumentFetchRequested;
        private bool _sourceLoadInFlight;

        public ChartParamView()
        {
            InitializeComponent();
            instrumentSelector.InstrumentSelected += InstrumentSelector_InstrumentSelected;
            DataContextChanged += ChartParamView_DataContextChanged;
            Loaded += ChartParamView_Loaded;
            Unloaded += ChartParamView_Unloaded;
        }

        public bool TryCommitPendingDateRange()
        {
            var viewModel = DataContext as DataSeriesParamsViewModel;
            // When no custom range is being edited there is nothing to commit, so true is
            // returned.
            if (viewModel == null || viewModel.SelectedTimeFrameBase != TimeFrameBase.CustomRange)
            {
                return true;
            }

            // Typed text takes precedence over the picker's SelectedDate, because the text may not
            // have been committed to it yet.
            if (!TryReadCalendarDate(periodStartDatePicker, out var start) ||
                !TryReadCalendarDate(periodEndDatePicker, out var end))
            {
                return false;
            }

            // A start date after the end date is rejected, and focus moves to the end date. Equal
            // dates are allowed and give a one-day range.
            if (start.Date > end.Date)
            {
                periodEndDatePicker.Focus();
                return false;
            }

            // Writes the parsed dates back to the pickers so the controls show the values that
            // were committed.
            periodStartDatePicker.SelectedDate = start.Date;
            periodEndDatePicker.SelectedDate = end.Date;

            var range = DataSeriesParamsViewModel.NormalizeInclusiveCalendarRange(start, end);
            viewModel.PeriodStart = range.StartUtc;
            viewModel.PeriodEnd = range.EndUtc;
            return true;
        }

        private static bool TryReadCalendarDate(DatePicker datePicker, out System.DateTime value)
        {
            var text = datePicker.Text?.Trim();
            // Unparsable text fails with focus on that picker instead of falling back to
            // SelectedDate. An empty picker also fails.
            if (!string.IsNullOrEmpty(text))
            {
                if (System.DateTime.TryParse(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                    out value))
                {
                    return true;
                }

                datePicker.Focus();
                return false;
            }

            if (datePicker.SelectedDate.HasValue)
            {
                value = datePicker.SelectedDate.Value;
                return true;
            }

            datePicker.Focus();
            value = default;
            return false;
        }

        private void ChartParamView_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshInstrumentSelectorFromParent();
        }

        private void ChartParamView_Unloaded(object sender, RoutedEventArgs e)
        {
            SubscribeToInstrumentLists(null);
        }

        private void ChartParamView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            LogController.PrintDebug($"ChartParamView DataContext changed to: {e.NewValue?.GetType().Name ?? "null"}");
            
            if (e.NewValue == null)
            {
                // Without a view model the selector shows the empty message and editing is turned
                // off.
                IsControlEnabled = false;
                instrumentSelector.SetEmptyMessage("No instruments available");
                return;
            }

            if (DataContext is ChartParamsViewModel chartParamsViewModel)
            {
                SubscribeToInstrumentLists(chartParamsViewModel);

                LoadInstrumentSelector(chartParamsViewModel.InstrumentLists);
                // The parent chart view model only lists instruments, so editing stays off.
                // Editing is enabled only for a data series view model.
                IsControlEnabled = false;
            }
            else if (DataContext is DataSeriesParamsViewModel chartSeriesParams)
            {
                _chartSeriesParamsViewModel = chartSeriesParams;

                instrumentSelector.SetSelectedInstrument(_chartSeriesParamsViewModel.Instrument);

                IsControlEnabled = true;
                RefreshInstrumentSelectorFromParent();
            }
        }

        private void InstrumentLists_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Change notifications can be raised off the UI thread, so the handler is re-posted to
            // the dispatcher before it touches the controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => InstrumentLists_CollectionChanged(sender, e));
                return;
            }

            // Clearing the flag lets the next refresh request another fetch if the lists still
            // look incomplete.
            _instrumentFetchRequested = false;
            RefreshInstrumentSelectorFromParent();
        }

        private ChartParamsViewModel GetParentChartParamsViewModel()
        {
            if (DataContext is ChartParamsViewModel viewModel)
            {
                return viewModel;
            }

            var window = Window.GetWindow(this);
            return window?.DataContext as ChartParamsViewModel;
        }

        private void SubscribeToInstrumentLists(ChartParamsViewModel parentViewModel)
        {
            // Passing null, as Unloaded does, removes the handler from the previous parent so the
            // collection no longer keeps this view alive. Re-subscribing to the same parent is a
            // no-op, which avoids attaching the handler twice.
            if (ReferenceEquals(_subscribedParentViewModel, parentViewModel))
            {
                return;
            }

            if (_subscribedParentViewModel?.InstrumentLists != null)
            {
                _subscribedParentViewModel.InstrumentLists.CollectionChanged -= InstrumentLists_CollectionChanged;
            }

            _subscribedParentViewModel = parentViewModel;

            if (_subscribedParentViewModel?.InstrumentLists != null)
            {
                _subscribedParentViewModel.InstrumentLists.CollectionChanged += InstrumentLists_CollectionChanged;
            }
        }

        private void RefreshInstrumentSelectorFromParent()
        {
            // Picks up the series view model when Loaded fires before DataContextChanged has
            // stored it.
            if (_chartSeriesParamsViewModel == null &&
                DataContext is DataSeriesParamsViewModel dataSeriesParamsViewModel)
            {
                _chartSeriesParamsViewModel = dataSeriesParamsViewModel;
            }

            var parentViewModel = GetParentChartParamsViewModel();
            // With no parent view model to fetch through, the lists are built directly from the
            // database and connections.
            if (parentViewModel == null)
            {
                QueueLoadInstrumentsFromAvailableSources();
                return;
            }

            SubscribeToInstrumentLists(parentViewModel);

            // An empty parent collection triggers only one FetchData until the collection changes
            // or a source load finishes. The CollectionChanged handler then refreshes the
            // selector.
            if (parentViewModel.InstrumentLists == null || parentViewModel.InstrumentLists.Count == 0)
            {
                instrumentSelector.SetEmptyMessage("Loading instruments...");

                if (!_instrumentFetchRequested)
                {
                    _instrumentFetchRequested = true;
                    parentViewModel.FetchData();
                }

                return;
            }

            // FetchData runs alongside the load, so the lists already present are still shown
            // while the missing provider lists arrive.
            if (ShouldLoadConnectedProviderLists(parentViewModel) && !_instrumentFetchRequested)
            {
                _instrumentFetchRequested = true;
                parentViewModel.FetchData();
            }

            LoadInstrumentSelector(parentViewModel.InstrumentLists);
        }

        public void CreateInstrumentMenu(IEnumerable<InstrumentListViewModel> instrumentLists)
        {
            LoadInstrumentSelector(instrumentLists);
        }

        private void LoadInstrumentSelector(IEnumerable<InstrumentListViewModel> instrumentLists)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => LoadInstrumentSelector(instrumentLists));
                return;
            }

            // Null lists and lists with no instruments are dropped before the selector is filled.
            var providerLists = (instrumentLists ?? Enumerable.Empty<InstrumentListViewModel>())
                .Where(list => list?.Instruments?.Count > 0)
                .ToArray();
            if (providerLists.Length == 0)
            {
                instrumentSelector.SetEmptyMessage("No instruments available");
                return;
            }

            instrumentSelector.LoadInstrumentLists(providerLists, _chartSeriesParamsViewModel?.Instrument);
        }

        private void QueueLoadInstrumentsFromAvailableSources()
        {
            // Stops overlapping loads when Loaded and a DataContext change both land here. The
            // finally block clears the flag so a later refresh can load again.
            if (_sourceLoadInFlight)
            {
                return;
            }

            _sourceLoadInFlight = true;
            instrumentSelector.SetEmptyMessage("Loading instruments...");

            GalteVan.Core.Controllers.TaskExtensions.FireAndForget(LoadInstrumentsFromAvailableSourcesAsync());
        }

        /// <summary>
        /// Asynchronously loads available instrument lists from multiple sources
        /// </summary>
        private async System.Threading.Tasks.Task LoadInstrumentsFromAvailableSourcesAsync()
        {
            try
            {
                // This runs synchronously on the calling thread even though the method is async.
                // LoadInstrumentSelector marshals to the UI thread if needed.
                LoadInstrumentSelector(LoadAvailableInstrumentLists(_chartSeriesParamsViewModel?.Instrument));
            }
            catch (System.Exception ex)
            {
                LogController.Print("Error loading instruments for instrument parameters: " + ex.Message, true);
            }
            finally
            {
                _sourceLoadInFlight = false;
                _instrumentFetchRequested = false;
            }
        }

        public static List<InstrumentListViewModel> LoadAvailableInstrumentLists(Model.Model.Instrument currentInstrument)
        {
            LogController.PrintDebug("Loading instrument lists from available sources...");

            var result = new List<InstrumentListViewModel>();

            // 1. First try to load from database configured connections.
            try
            {
                // Database lists named after a configured connection are skipped here. Those
                // connections get their list from LoadLocalConnectionInstrumentLists instead, so
                // the local connection version wins.
                var dbInstrumentLists = Session.Instance.GetInstrumentLists()?
                    .Where(list => !IsProviderMirrorList(list))
                    .ToList();
                if (dbInstrumentLists != null)
                {
                    result.AddRange(dbInstrumentLists);
                    // Curated lists replace any same-named list already in the result. Later
                    // sources added through AddInstrumentListIfAvailable never replace an existing
                    // name; they are simply skipped.
                    foreach (var curatedList in BuildCuratedConnectionLists(dbInstrumentLists))
                    {
                        AddOrReplaceInstrumentList(result, curatedList);
                    }
                }

                LogController.PrintDebug($"Found {dbInstrumentLists?.Count ?? 0} instrument lists in database");
            }
            catch (System.Exception ex)
            {
                LogController.Print("Error loading instruments from database: " + ex.Message, true);
            }

            // 2. Then load from configured connections.
            foreach (var list in LoadLocalConnectionInstrumentLists(currentInstrument))
            {
                AddInstrumentListIfAvailable(result, list);
            }

            AddInstrumentListIfAvailable(result, LoadBacktestInstrumentList());

            return result;
        }

        private static InstrumentListViewModel LoadBacktestInstrumentList()
        {
            try
            {
                var connection = Session.Instance.EnsureBacktestConnection();
                using var context = Session.Instance.DbContextFactory.GetContext();
                // Only candle metadata with provider id 5 and a non-blank symbol counts as
                // imported backtest data. The symbols are distinct and sorted, which sets the
                // order of the Backtest list.
                var importedSymbols = context.HistoricalMetaDatas
                    .Where(metadata =>
                        metadata.DataProviderId == 5 &&
                        metadata.DataType == "Candle" &&
                        !string.IsNullOrWhiteSpace(metadata.Symbol))
                    .Select(metadata => metadata.Symbol)
                    .Distinct()
                    .OrderBy(symbol => symbol)
                    .ToList();

                if (importedSymbols.Count == 0)
                {
                    return null;
                }

                var importedSymbolSet = importedSymbols.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                // AsEnumerable pulls the instrument table into memory so that the case-insensitive
                // set and grouping run on the client. When several rows share a symbol, the first
                // in the group is used.
                var instrumentsBySymbol = context.Instruments.AsEnumerable()
                    .Where(instrument => !string.IsNullOrWhiteSpace(instrument.Symbol) &&
                                         importedSymbolSet.Contains(instrument.Symbol))
                    .GroupBy(instrument => instrument.Symbol, System.StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), System.StringComparer.OrdinalIgnoreCase);

                var list = new InstrumentListViewModel
                {
                    Name = "Backtest",
                    Instruments = new ObservableCollection<InstrumentViewModel>()
                };

                foreach (var symbol in importedSymbols)
                {
                    // A stored instrument with the same symbol, matched case-insensitively,
                    // supplies the details. An imported symbol with no stored row gets a minimal
                    // future built from the symbol alone.
                    var instrument = instrumentsBySymbol.TryGetValue(symbol, out var existing)
                        ? (Model.Model.Instrument)existing.Clone()
                        : new Model.Model.Instrument
                        {
                            Symbol = symbol,
                            LocalSymbol = symbol,
                            Type = "Future",
                            Product = symbol,
                            Description = $"{symbol} imported candle data"
                        };

                    // The list entries are detached copies tied to the backtest connection. Id is
                    // reset to 0 and the navigation property cleared, so they are not linked to
                    // the stored rows they were cloned from.
                    instrument.Id = 0;
                    instrument.ConnectionId = connection.Id;
                    instrument.Connection = null;
                    list.Instruments.Add(new InstrumentViewModel(instrument));
                }

                return list;
            }
            catch (System.Exception ex)
            {
                LogController.Print("Error loading Backtest instruments: " + ex.Message, true);
                return null;
            }
        }

        private static void AddInstrumentListIfAvailable(
            ICollection<InstrumentListViewModel> instrumentLists,
            InstrumentListViewModel instrumentList)
        {
            if (instrumentList?.Instruments == null || instrumentList.Instruments.Count == 0)
            {
                return;
            }

            if (instrumentLists.Any(list => string.Equals(list.Name, instrumentList.Name, System.StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            instrumentLists.Add(instrumentList);
        }

        private static void AddOrReplaceInstrumentList(
            IList<InstrumentListViewModel> instrumentLists,
            InstrumentListViewModel instrumentList)
        {
            if (instrumentList?.Instruments == null || instrumentList.Instruments.Count == 0)
            {
                return;
            }

            for (var i = instrumentLists.Count - 1; i >= 0; i--)
            {
                if (string.Equals(instrumentLists[i]?.Name, instrumentList.Name, System.StringComparison.OrdinalIgnoreCase))
                {
                    instrumentLists.RemoveAt(i);
                }
            }

            instrumentLists.Add(instrumentList);
        }

        private static IEnumerable<InstrumentListViewModel> LoadLocalConnectionInstrumentLists(
            Model.Model.Instrument currentInstrument)
        {
            using var context = Session.Instance.DbContextFactory.GetContext();

            var instrumentsByConnection = context.Instruments
                .Where(instrument => instrument.ConnectionId > 0)
                .OrderBy(instrument => instrument.Symbol)
                .ToList()
                .GroupBy(instrument => instrument.ConnectionId)
                .OrderBy(group => group.Key);

            foreach (var group in instrumentsByConnection)
            {
                if (Session.Instance.GetConnection(group.Key) is not ConnectionBase connection)
                {
                    continue;
                }

                var selectedInstrument = currentInstrument?.ConnectionId == group.Key ? currentInstrument : null;
                var instruments = SelectInstrumentsForConnectionSelector(connection, group, selectedInstrument);
                if (instruments.Count == 0)
                {
                    continue;
                }

                var list = new InstrumentListViewModel
                {
                    Name = connection.Name,
                    Instruments = new ObservableCollection<InstrumentViewModel>(
                        instruments.Select(instrument => new InstrumentViewModel(instrument)))
                };
                if (list.Instruments.Count <= 0)
                {
                    continue;
                }

                yield return list;
            }
        }

        private static IEnumerable<InstrumentListViewModel> BuildCuratedConnectionLists(
            IEnumerable<InstrumentListViewModel> databaseLists)
        {
            // A Rithmic connection whose instruments already appear in a saved database list is
            // treated as curated by the user and gets no generated list.
            var curatedConnectionIds = databaseLists?
                .SelectMany(list => list?.Instruments ?? Enumerable.Empty<InstrumentViewModel>())
                .Where(instrument => instrument?.DataModel != null && instrument.ConnectionId > 0)
                .Select(instrument => instrument.ConnectionId)
                .ToHashSet() ?? new HashSet<int>();

            var rithmicConnections = Session.Instance.ConfiguredConnections
                .OfType<Rithmic>()
                .Where(connection => !curatedConnectionIds.Contains(connection.Id) && UsesRithmicMarketData(connection))
                .ToList();
            if (rithmicConnections.Count == 0)
            {
                yield break;
            }

            using var context = Session.Instance.DbContextFactory.GetContext();
            var rithmicConnectionIds = rithmicConnections.Select(connection => connection.Id).ToHashSet();
            var groups = context.Instruments
                .Where(instrument => rithmicConnectionIds.Contains(instrument.ConnectionId))
                .OrderBy(instrument => instrument.Symbol)
                .AsEnumerable()
                .GroupBy(instrument => instrument.ConnectionId);

            foreach (var group in groups)
            {
                var connection = rithmicConnections.FirstOrDefault(item => item.Id == group.Key);
                if (connection == null)
                {
                    continue;
                }

                var instruments = SelectInstrumentsForConnectionSelector(connection, group, null);
                if (instruments.Count == 0)
                {
                    continue;
                }

                yield return new InstrumentListViewModel
                {
                    Name = connection.Name,
                    Instruments = new ObservableCollection<InstrumentViewModel>(
                        instruments.Select(instrument => new InstrumentViewModel(instrument)))
                };
            }
        }

        private static List<Model.Model.Instrument> SelectInstrumentsForConnectionSelector(
            ConnectionBase connection,
            IEnumerable<Model.Model.Instrument> instruments,
            Model.Model.Instrument selectedInstrument)
        {
            // Rows whose symbols share an identity key are collapsed to one, compared
            // case-insensitively, with InstrumentProviderIdentity choosing which row survives.
            // Null rows and blank symbols are dropped first.
            var uniqueInstruments = (instruments ?? Enumerable.Empty<Model.Model.Instrument>())
                .Where(instrument => instrument != null && !string.IsNullOrWhiteSpace(instrument.Symbol))
                .GroupBy(GetInstrumentIdentity, System.StringComparer.OrdinalIgnoreCase)
                .Select(InstrumentProviderIdentity.SelectPreferred)
                .ToList();

            // Only Rithmic connections are capped. Every other connection, and any Rithmic one at
            // or under 500 unique instruments, returns its full de-duplicated list sorted by
            // symbol.
            if (connection is not Rithmic || uniqueInstruments.Count <= MaxRithmicChartSelectorInstruments)
            {
                return uniqueInstruments.OrderBy(instrument => instrument.Symbol).ToList();
            }

            var selectedIdentity = GetInstrumentIdentity(selectedInstrument);
            // Over the cap, the 500 highest-Id instruments are kept, then re-sorted by symbol
            // below. Example: 800 unique Rithmic instruments leave 500 in the list.
            var selectorInstruments = uniqueInstruments
                .OrderByDescending(instrument => instrument.Id)
                .Take(MaxRithmicChartSelectorInstruments)
                .ToList();

            // Keeps the chart's current instrument choosable even when the cap dropped it. If the
            // cap is full, the last kept entry, the lowest Id taken, gives way so the count stays
            // at 500.
            if (!string.IsNullOrWhiteSpace(selectedIdentity) &&
                selectorInstruments.All(instrument =>
                    !string.Equals(GetInstrumentIdentity(instrument), selectedIdentity, System.StringComparison.OrdinalIgnoreCase)))
            {
                var selected = uniqueInstruments.FirstOrDefault(instrument =>
                    string.Equals(GetInstrumentIdentity(instrument), selectedIdentity, System.StringComparison.OrdinalIgnoreCase));
                if (selected != null)
                {
                    if (selectorInstruments.Count >= MaxRithmicChartSelectorInstruments)
                    {
                        selectorInstruments.RemoveAt(selectorInstruments.Count - 1);
                    }

                    selectorInstruments.Add(selected);
                }
            }

            return selectorInstruments.OrderBy(instrument => instrument.Symbol).ToList();
        }

        private static string GetInstrumentIdentity(Model.Model.Instrument instrument)
        {
            return InstrumentProviderIdentity.GetKey(instrument);
        }

        private static bool IsProviderMirrorList(InstrumentListViewModel instrumentList)
        {
            if (instrumentList == null || string.IsNullOrWhiteSpace(instrumentList.Name))
            {
                return false;
            }

            // Prefer the local connection instrument list for chart selection.
            return Session.Instance.ConfiguredConnections.Any(connection =>
                string.Equals(connection?.Name, instrumentList.Name, System.StringComparison.OrdinalIgnoreCase));
        }

        private static bool UsesRithmicMarketData(Rithmic connection)
        {
            var options = connection?.Options as RithmicConnectionOptions;
            // When the options are missing or of another type, market data counts as enabled.
            return options?.EnableMarketData ?? true;
        }

        private static bool ShouldLoadConnectedProviderLists(ChartParamsViewModel parentViewModel)
        {
            if (parentViewModel?.InstrumentLists == null)
            {
                return false;
            }

            var loadedListNames = parentViewModel.InstrumentLists
                .Where(list => !string.IsNullOrWhiteSpace(list?.Name))
                .Select(list => list.Name)
                .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

            // Requests a fetch when a connected, non-Rithmic connection has no list of its name
            // loaded yet. Rithmic connections are left out of this check.
            return Session.Instance.ConfiguredConnections
                .OfType<ConnectionBase>()
                .Any(connection => connection.IsConnected &&
                                   connection is not Rithmic &&
                                   !loadedListNames.Contains(connection.Name));
        }

        private void InstrumentSelector_InstrumentSelected(object sender, InstrumentSelectedEventArgs e)
        {
            _chartSeriesParamsViewModel?.SelectSymbol(e.Instrument);
        }
    }
}
