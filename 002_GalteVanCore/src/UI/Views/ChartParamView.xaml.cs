/*
 * A WPF control that edits a chart's data-series parameters and fills an instrument selector from
 * whatever instrument lists it can reach. When its DataContext is a ChartParamsViewModel, it
 * subscribes to that model's InstrumentLists and lists them with editing disabled. When its
 * DataContext is a DataSeriesParamsViewModel, it shows that series' instrument and calendar range,
 * enables editing, and looks for a parent ChartParamsViewModel on the hosting window. With no
 * parent it loads lists from available sources; with a parent it asks the parent to FetchData when
 * the collection is empty or a connected provider has no list yet. Two flags allow only one such
 * load at a time, and a collection change or a finished source load clears them.
 */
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
        /// <summary>
        /// The series being edited. It is set from DataContext, or later during a refresh. It
        /// supplies the current instrument to the selector and receives the user's picks.
        /// </summary>
        private DataSeriesParamsViewModel _chartSeriesParamsViewModel;

        /// <summary>
        /// The parent whose InstrumentLists currently has this view's CollectionChanged handler
        /// attached, so the handler can be detached before a new one is attached.
        /// </summary>
        private ChartParamsViewModel _subscribedParentViewModel;

        /// <summary>
        /// Defaults to false; the DataContextChanged handler sets it to true only for a
        /// DataSeriesParamsViewModel.
        /// </summary>
        public static readonly DependencyProperty IsControlEnabledProperty =
            DependencyProperty.Register("IsControlEnabled", typeof(bool), typeof(ChartParamView), new UIPropertyMetadata(false));

        public bool IsControlEnabled
        {
            get { return (bool)GetValue(IsControlEnabledProperty); }
            set { SetValue(IsControlEnabledProperty, value); }
        } 

        /// <summary>
        /// Set once FetchData has been requested, so refreshes don't fetch again. A collection
        /// change or the end of a source load resets it.
        /// </summary>
        private bool _instrumentFetchRequested;
        /// <summary>
        /// True while the no-parent source load runs, so repeated refreshes start only one such
        /// load.
        /// </summary>
        private bool _sourceLoadInFlight;

        public ChartParamView()
        {
            InitializeComponent();
            instrumentSelector.InstrumentSelected += InstrumentSelector_InstrumentSelected;
            DataContextChanged += ChartParamView_DataContextChanged;
            Loaded += ChartParamView_Loaded;
            Unloaded += ChartParamView_Unloaded;
        }

        /// <summary>
        /// Returns true at once unless the context is a series in CustomRange mode. Otherwise both
        /// pickers must yield a date and the view model must accept the pair. On any failure it
        /// returns false with focus on the failing picker, or on the end picker when the model
        /// rejects the range.
        /// </summary>
        public bool TryCommitPendingDateRange()
        {
            var viewModel = DataContext as DataSeriesParamsViewModel;
            if (viewModel == null || viewModel.SelectedTimeFrameBase != TimeFrameBase.CustomRange)
            {
                return true;
            }

            if (!TryReadCalendarDate(periodStartDatePicker, out var start) ||
                !TryReadCalendarDate(periodEndDatePicker, out var end))
            {
                return false;
            }

            if (!viewModel.TryCommitCalendarRange(start, end))
            {
                periodEndDatePicker.Focus();
                return false;
            }

            // Writes the committed dates back to the pickers so the controls show the values that
            // were committed.
            ShowCalendarRange(viewModel);
            return true;
        }

        /// <summary>
        /// Deconstructs the view model's CalendarRange tuple into the start and end pickers, in
        /// that order.
        /// </summary>
        private void ShowCalendarRange(DataSeriesParamsViewModel viewModel)
        {
            (periodStartDatePicker.SelectedDate, periodEndDatePicker.SelectedDate) = viewModel.CalendarRange;
        }

        /// <summary>
        /// Typed text wins over SelectedDate, so an edited but uncommitted picker is read as it
        /// appears on screen. Text that fails to parse in the current culture returns false and
        /// focuses the picker, without falling back to SelectedDate.
        /// </summary>
        private static bool TryReadCalendarDate(DatePicker datePicker, out System.DateTime value)
        {
            var text = datePicker.Text?.Trim();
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

            // Text was empty or only whitespace, so the picker's own selection is used if it has
            // one.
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
            // Passing null detaches the CollectionChanged handler, so the parent collection no
            // longer holds this unloaded view through the event.
            SubscribeToInstrumentLists(null);
        }

        private void ChartParamView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            LogController.PrintDebug($"ChartParamView DataContext changed to: {e.NewValue?.GetType().Name ?? "null"}");
            
            // A cleared context disables editing and shows the empty message.
            if (e.NewValue == null)
            {
                IsControlEnabled = false;
                instrumentSelector.SetEmptyMessage("No instruments available");
                return;
            }

            // The parent is the context itself, so its collection is listed directly and editing
            // stays off.
            if (DataContext is ChartParamsViewModel chartParamsViewModel)
            {
                SubscribeToInstrumentLists(chartParamsViewModel);

                LoadInstrumentSelector(chartParamsViewModel.InstrumentLists);
                IsControlEnabled = false;
            }
            else if (DataContext is DataSeriesParamsViewModel chartSeriesParams)
            {
                _chartSeriesParamsViewModel = chartSeriesParams;

                instrumentSelector.SetSelectedInstrument(_chartSeriesParamsViewModel.Instrument);
                ShowCalendarRange(chartSeriesParams);

                IsControlEnabled = true;
                // The series context is not the parent, so the refresh finds the parent through
                // the window's DataContext.
                RefreshInstrumentSelectorFromParent();
            }
        }

        private void InstrumentLists_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // CollectionChanged may be raised off the UI thread, so the call is re-posted to the
            // dispatcher with the same arguments.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => InstrumentLists_CollectionChanged(sender, e));
                return;
            }

            // The collection changed, so clearing the flag lets a later empty or incomplete
            // collection request another fetch.
            _instrumentFetchRequested = false;
            RefreshInstrumentSelectorFromParent();
        }

        /// <summary>
        /// Looks first at the control's own DataContext, then at the hosting window's. It returns
        /// null when the control has no window or neither context is a ChartParamsViewModel.
        /// </summary>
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
            // The same parent, including null twice, is a no-op. This keeps repeated refreshes
            // from attaching duplicate handlers.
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
            if (_chartSeriesParamsViewModel == null &&
                DataContext is DataSeriesParamsViewModel dataSeriesParamsViewModel)
            {
                _chartSeriesParamsViewModel = dataSeriesParamsViewModel;
            }

            var parentViewModel = GetParentChartParamsViewModel();
            if (parentViewModel == null)
            {
                QueueLoadInstrumentsFromAvailableSources();
                return;
            }

            SubscribeToInstrumentLists(parentViewModel);

            // An empty parent collection triggers only one FetchData until the collection changes
            // or a source load finishes. The CollectionChanged handler then refreshes the
            // selector; a fetch that found nothing raises no change, so its end shows the empty
            // message.
            if (parentViewModel.InstrumentLists == null || parentViewModel.InstrumentLists.Count == 0)
            {
                instrumentSelector.SetEmptyMessage("Loading instruments...");

                if (!_instrumentFetchRequested)
                {
                    _instrumentFetchRequested = true;
                    // The continuation runs after FetchData ends, so it re-posts to the
                    // dispatcher. If the collection is still empty, no CollectionChanged will
                    // follow, so the loading message is replaced here.
                    parentViewModel.FetchData().ContinueWith(_ => Dispatcher.BeginInvoke(() =>
                    {
                        if (parentViewModel.InstrumentLists.Count == 0)
                            instrumentSelector.SetEmptyMessage("No instruments available");
                    }));
                }

                return;
            }

            // Lists already exist, but a connected provider may lack one. In that case one fetch
            // is requested and the lists loaded so far are shown now.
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

        /// <summary>
        /// Drops null lists and lists with null or no instruments. For example, lists holding 5, 0
        /// and null Instruments leave one. The current instrument is passed along with the lists.
        /// </summary>
        private void LoadInstrumentSelector(IEnumerable<InstrumentListViewModel> instrumentLists)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(() => LoadInstrumentSelector(instrumentLists));
                return;
            }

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
            // A load is already running; its finally block clears the flag when it ends.
            if (_sourceLoadInFlight)
            {
                return;
            }

            _sourceLoadInFlight = true;
            instrumentSelector.SetEmptyMessage("Loading instruments...");

            // The task starts when the async method is called and is handed off without being
            // awaited here.
            GalteVan.Core.Controllers.TaskExtensions.FireAndForget(LoadInstrumentsFromAvailableSourcesAsync());
        }

        /// <summary>
        /// Asynchronously loads available instrument lists from multiple sources
        /// </summary>
        private async System.Threading.Tasks.Task LoadInstrumentsFromAvailableSourcesAsync()
        {
            // Errors are logged rather than rethrown. The finally block clears both flags, so a
            // later refresh can try again.
            try
            {
                LoadInstrumentSelector(ChartParamsViewModel.LoadAvailableInstrumentLists(_chartSeriesParamsViewModel?.Instrument));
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

        /// <summary>
        /// True when any connected connection that is not Rithmic has a name missing from the
        /// loaded list names. The comparison ignores case, so a connection named "alpha" matches a
        /// list named "Alpha", and no fetch is needed.
        /// </summary>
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

            return Session.Instance.ConfiguredConnections
                .OfType<ConnectionBase>()
                .Any(connection => connection.IsConnected &&
                                   connection is not Rithmic &&
                                   !loadedListNames.Contains(connection.Name));
        }

        private void InstrumentSelector_InstrumentSelected(object sender, InstrumentSelectedEventArgs e)
        {
            // With no series view model, the selection is ignored.
            _chartSeriesParamsViewModel?.SelectSymbol(e.Instrument);
        }
    }
}
