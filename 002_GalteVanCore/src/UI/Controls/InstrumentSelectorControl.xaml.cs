using GalteVan.Core.ViewModels.Instruments;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalteVan.Core.UI.Controls
{
    public partial class InstrumentSelectorControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Width of the label column; the default is a 2-star GridLength, so the labels take a
        /// proportional share of the width rather than a fixed number of pixels.
        /// </summary>
        public static readonly DependencyProperty LabelColumnWidthProperty =
            DependencyProperty.Register(
                nameof(LabelColumnWidth),
                typeof(GridLength),
                typeof(InstrumentSelectorControl),
                new FrameworkPropertyMetadata(new GridLength(2, GridUnitType.Star)));

        /// <summary>
        /// Defaults to false, the standalone look; each change goes through the callback, which
        /// restyles the rows and controls at once.
        /// </summary>
        public static readonly DependencyProperty UsePropertyGridPresentationProperty =
            DependencyProperty.Register(
                nameof(UsePropertyGridPresentation),
                typeof(bool),
                typeof(InstrumentSelectorControl),
                new FrameworkPropertyMetadata(false, OnUsePropertyGridPresentationChanged));

        /// <summary>
        /// Maximum number of results shown while the query is blank.
        /// </summary>
        private const int EmptySearchResultLimit = 80;
        /// <summary>
        /// Maximum number of results shown once the query has text.
        /// </summary>
        private const int FilteredSearchResultLimit = 150;
        /// <summary>
        /// With a blank query, a type holding more than this many instruments shows no list at all.
        /// For example, 600 instruments and an empty box keep the popup closed, while 300 show the
        /// first 80 in default order.
        /// </summary>
        private const int LargeListSearchThreshold = 500;

        /// <summary>
        /// Every non-null list from the last load, including lists without instruments; Connections
        /// is filled from this and holds only the non-empty ones.
        /// </summary>
        private readonly List<InstrumentListViewModel> _instrumentLists = new List<InstrumentListViewModel>();
        /// <summary>
        /// Instruments of the selected type's group, and the only source the search filters.
        /// RefreshTypeInstruments rebuilds it.
        /// </summary>
        private readonly List<InstrumentViewModel> _typeInstruments = new List<InstrumentViewModel>();

        private InstrumentListViewModel _selectedConnection;
        private string _selectedInstrumentType;
        /// <summary>
        /// The chosen instrument as a model object; it is kept even when no loaded list contains
        /// it, so its symbol can still be shown.
        /// </summary>
        private Model.Model.Instrument _selectedInstrument;
        /// <summary>
        /// Set for the whole of LoadInstrumentLists; while it is true, no selection is cleared and
        /// no clear notification is raised.
        /// </summary>
        private bool _isLoadingInstrumentLists;
        /// <summary>
        /// Set by SetEmptyMessage so that a connection change during the reset does not clear the
        /// chosen instrument.
        /// </summary>
        private bool _suppressSelectionClearing;
        /// <summary>
        /// Set by SetSearchText so that programmatic text changes do not re-run the search or open
        /// the popup.
        /// </summary>
        private bool _suppressSearchTextChanged;
        private string _searchPlaceholder = "Search instruments...";
        /// <summary>
        /// Lazily filled groups for the selected connection; the SelectedConnection setter resets
        /// the cache so that the next read regroups the new connection.
        /// </summary>
        private IReadOnlyList<InstrumentMenuGroup> _selectedConnectionGroups = Array.Empty<InstrumentMenuGroup>();

        public InstrumentSelectorControl()
        {
            // Must run after InitializeComponent, because the rows, combo boxes and labels it
            // touches are null until then.
            InitializeComponent();
            ApplyPresentationMode();
        }

        public ObservableCollection<InstrumentListViewModel> Connections { get; } = new ObservableCollection<InstrumentListViewModel>();

        public ObservableCollection<string> InstrumentTypes { get; } = new ObservableCollection<string>();

        public ObservableCollection<InstrumentViewModel> SearchResults { get; } = new ObservableCollection<InstrumentViewModel>();

        public GridLength LabelColumnWidth
        {
            get => (GridLength)GetValue(LabelColumnWidthProperty);
            set => SetValue(LabelColumnWidthProperty, value);
        }

        public bool UsePropertyGridPresentation
        {
            get => (bool)GetValue(UsePropertyGridPresentationProperty);
            set => SetValue(UsePropertyGridPresentationProperty, value);
        }

        /// <summary>
        /// Static change callback for the dependency property; it forwards to the instance so the
        /// layout follows every change of the flag.
        /// </summary>
        private static void OnUsePropertyGridPresentationChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            if (dependencyObject is InstrumentSelectorControl control)
            {
                control.ApplyPresentationMode();
            }
        }

        /// <summary>
        /// Styles are looked up by key in this control's own Resources dictionary, not through
        /// FindResource, so those keys have to be defined there. Property-grid mode uses compact
        /// heights: rows of 26 instead of 30 or 32, and controls of 24 instead of 25.
        /// </summary>
        private void ApplyPresentationMode()
        {
            // The property callback can run before the named elements exist; in that case nothing
            // is applied and the constructor applies the mode later.
            if (ConnectionRow == null)
            {
                return;
            }

            bool propertyGrid = UsePropertyGridPresentation;
            string comboStyleKey = propertyGrid ? "InstrumentSelectorPropertyGridComboBoxStyle" : "InstrumentSelectorComboBoxStyle";
            string textStyleKey = propertyGrid ? "InstrumentSelectorPropertyGridTextBoxStyle" : "InstrumentSelectorTextBoxStyle";
            string labelStyleKey = propertyGrid ? "InstrumentSelectorPropertyGridFieldLabelStyle" : "InstrumentSelectorFieldLabelStyle";
            ConnectionRow.Height = new GridLength(propertyGrid ? 26 : 30);
            InstrumentTypeRow.Height = new GridLength(propertyGrid ? 26 : 30);
            InstrumentRow.Height = new GridLength(propertyGrid ? 26 : 32);
            ConnectionComboBox.Height = propertyGrid ? 24 : 25;
            InstrumentTypeComboBox.Height = propertyGrid ? 24 : 25;
            SearchTextBox.Height = propertyGrid ? 24 : 25;
            ConnectionComboBox.Style = (Style)Resources[comboStyleKey];
            InstrumentTypeComboBox.Style = (Style)Resources[comboStyleKey];
            SearchTextBox.Style = (Style)Resources[textStyleKey];
            ConnectionLabel.Style = (Style)Resources[labelStyleKey];
            InstrumentTypeLabel.Style = (Style)Resources[labelStyleKey];
            InstrumentLabel.Style = (Style)Resources[labelStyleKey];

            // The divider lines appear only in property-grid mode and are collapsed otherwise, so
            // they take no space.
            Visibility dividerVisibility = propertyGrid ? Visibility.Visible : Visibility.Collapsed;
            ConnectionDivider.Visibility = dividerVisibility;
            InstrumentTypeDivider.Visibility = dividerVisibility;
            InstrumentDivider.Visibility = dividerVisibility;
        }

        /// <summary>
        /// Raised with the picked view model, or with null when the chosen instrument is cleared
        /// because it no longer fits the connection or the type.
        /// </summary>
        public event EventHandler<InstrumentSelectedEventArgs> InstrumentSelected;

        /// <summary>
        /// Equality is by reference, so a different object that describes the same connection still
        /// counts as a change and triggers a full refresh.
        /// </summary>
        public InstrumentListViewModel SelectedConnection
        {
            get => _selectedConnection;
            set
            {
                if (ReferenceEquals(_selectedConnection, value))
                {
                    return;
                }

                _selectedConnection = value;
                OnPropertyChanged(nameof(SelectedConnection));
                // The group cache has to be invalidated before RefreshInstrumentTypes runs, or the
                // new connection would show the old connection's types.
                _selectedConnectionGroups = Array.Empty<InstrumentMenuGroup>();
                // The chosen instrument is dropped only when the new connection lacks it and
                // neither a load nor an empty-message reset is under way. In that case the text
                // and popup are cleared and listeners receive a null selection.
                if (!_isLoadingInstrumentLists && !_suppressSelectionClearing && _selectedInstrument != null && !ConnectionContainsInstrument(_selectedConnection, _selectedInstrument))
                {
                    _selectedInstrument = null;
                    SetSearchText(string.Empty);
                    ResultsPopup.IsOpen = false;
                    NotifyInstrumentCleared();
                }
                RefreshInstrumentTypes();
            }
        }

        /// <summary>
        /// Comparison ignores case, so setting "futures" while "Futures" is selected does nothing.
        /// </summary>
        public string SelectedInstrumentType
        {
            get => _selectedInstrumentType;
            set
            {
                if (string.Equals(_selectedInstrumentType, value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _selectedInstrumentType = value;
                OnPropertyChanged(nameof(SelectedInstrumentType));
                // The type's instruments are rebuilt before the outside-type check, so the check
                // tests the new group. The popup opens afterwards only if the search box has
                // keyboard focus.
                RefreshTypeInstruments();
                ClearSelectedInstrumentIfOutsideCurrentType();
                RefreshSearchResults(SearchTextBox.IsKeyboardFocusWithin);
            }
        }

        /// <summary>
        /// Set only from inside the control: per type in RefreshTypeInstruments, and to a caller's
        /// message in SetEmptyMessage.
        /// </summary>
        public string SearchPlaceholder
        {
            get => _searchPlaceholder;
            private set
            {
                if (_searchPlaceholder == value)
                {
                    return;
                }

                _searchPlaceholder = value;
                OnPropertyChanged(nameof(SearchPlaceholder));
            }
        }

        /// <summary>
        /// Replaces all lists. The loading flag blocks every clear path, so a reload itself never
        /// raises InstrumentSelected, and try/finally resets the flag even when a step throws.
        /// </summary>
        public void LoadInstrumentLists(IEnumerable<InstrumentListViewModel> instrumentLists, Model.Model.Instrument selectedInstrument)
        {
            _isLoadingInstrumentLists = true;
            try
            {
                // The instrument is stored before any connection is chosen, so
                // RefreshInstrumentTypes can pick the group that contains it.
                _selectedInstrument = selectedInstrument;
                _instrumentLists.Clear();
                if (instrumentLists != null)
                {
                    _instrumentLists.AddRange(instrumentLists.Where(list => list != null));
                }

                Connections.Clear();
                // Lists whose Instruments collection is null or empty are not offered as
                // connections.
                foreach (InstrumentListViewModel list in _instrumentLists.Where(list => list.Instruments != null && list.Instruments.Count > 0))
                {
                    Connections.Add(list);
                }

                // Connection choice on reload: first the previously selected connection if it has
                // a match, then the connection that holds the instrument, then the first one. With
                // no connections the selection becomes null.
                InstrumentListViewModel reloadedSelectedConnection = FindMatchingConnectionInReloadedList(SelectedConnection);
                if (reloadedSelectedConnection != null)
                {
                    SelectedConnection = reloadedSelectedConnection;
                }
                else
                {
                    InstrumentListViewModel instrumentConnection = FindConnectionForInstrument(selectedInstrument);
                    SelectedConnection = instrumentConnection ?? Connections.FirstOrDefault();
                }

                // The setter returns early when the same reference is assigned again, so the types
                // are rebuilt explicitly here to reflect the reloaded data.
                if (SelectedConnection != null)
                {
                    RefreshInstrumentTypes();
                }

                // The text is set last, so the box ends up showing the instrument's symbol, or
                // stays empty, whatever the steps before it did.
                ApplySelectedInstrumentText(selectedInstrument);
            }
            finally
            {
                _isLoadingInstrumentLists = false;
            }
        }

        /// <summary>
        /// Match order: the same reference, then the same Id when both Ids are non-zero (zero
        /// counts as unknown), then a case-insensitive name. For example, an old list with Id 0
        /// named "Main" matches a new list with Id 7 named "main".
        /// </summary>
        private InstrumentListViewModel FindMatchingConnectionInReloadedList(InstrumentListViewModel connection)
        {
            if (connection == null || Connections.Count == 0)
            {
                return null;
            }

            return Connections.FirstOrDefault(item =>
                ReferenceEquals(item, connection)
                || (item.Id != 0 && connection.Id != 0 && item.Id == connection.Id)
                || string.Equals(item.Name, connection.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Moves to the connection that holds the instrument, if any; otherwise the current
        /// connection stays. Then the type and the text are synced. The instrument is not reported
        /// through InstrumentSelected here.
        /// </summary>
        public void SetSelectedInstrument(Model.Model.Instrument selectedInstrument)
        {
            _selectedInstrument = selectedInstrument;
            InstrumentListViewModel instrumentConnection = FindConnectionForInstrument(selectedInstrument);
            if (instrumentConnection != null)
            {
                SelectedConnection = instrumentConnection;
            }

            ApplySelectedInstrumentType(selectedInstrument);
            ApplySelectedInstrumentText(selectedInstrument);
        }

        /// <summary>
        /// Empties connections, types, results and type instruments, and shows the message as the
        /// placeholder. The backing fields are written directly, so the setters' refresh and clear
        /// logic is skipped. The chosen instrument is kept and its symbol stays in the box.
        /// </summary>
        public void SetEmptyMessage(string message)
        {
            _suppressSelectionClearing = true;
            try
            {
                Connections.Clear();
                InstrumentTypes.Clear();
                SearchResults.Clear();
                _typeInstruments.Clear();
                _selectedConnection = null;
                _selectedInstrumentType = null;
                OnPropertyChanged(nameof(SelectedConnection));
                OnPropertyChanged(nameof(SelectedInstrumentType));
                SearchPlaceholder = message;
                SetSearchText(_selectedInstrument?.Symbol ?? string.Empty);
            }
            finally
            {
                _suppressSelectionClearing = false;
            }
        }

        /// <summary>
        /// Rebuilds the type headers in group order, then picks a type: the group holding the
        /// chosen instrument, else the previous type if still present, else the first header, which
        /// is null when there are none.
        /// </summary>
        private void RefreshInstrumentTypes()
        {
            string previousType = SelectedInstrumentType;
            InstrumentTypes.Clear();
            if (SelectedConnection?.Instruments != null)
            {
                foreach (InstrumentMenuGroup group in GetSelectedConnectionGroups())
                {
                    InstrumentTypes.Add(group.Header);
                }
            }

            ApplySelectedInstrumentType(_selectedInstrument);
            if (string.Equals(SelectedInstrumentType, previousType, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(previousType) && InstrumentTypes.Any(type => string.Equals(type, previousType, StringComparison.OrdinalIgnoreCase)))
            {
                SelectedInstrumentType = InstrumentTypes.First(type => string.Equals(type, previousType, StringComparison.OrdinalIgnoreCase));
            }
            else if (SelectedInstrumentType == null || !InstrumentTypes.Contains(SelectedInstrumentType))
            {
                SelectedInstrumentType = InstrumentTypes.FirstOrDefault();
            }

            // Runs even when the type did not change, because the same header may now belong to
            // different groups. The false argument keeps the popup closed.
            RefreshTypeInstruments();
            RefreshSearchResults(false);
        }

        /// <summary>
        /// Headers are matched ignoring case. The early return for no connection or no type leaves
        /// the placeholder as it was.
        /// </summary>
        private void RefreshTypeInstruments()
        {
            _typeInstruments.Clear();
            if (SelectedConnection?.Instruments == null || string.IsNullOrWhiteSpace(SelectedInstrumentType))
            {
                return;
            }

            InstrumentMenuGroup selectedGroup = GetSelectedConnectionGroups().FirstOrDefault(item =>
                string.Equals(item.Header, SelectedInstrumentType, StringComparison.OrdinalIgnoreCase));
            if (selectedGroup?.Instruments != null)
            {
                _typeInstruments.AddRange(selectedGroup.Instruments);
            }

            // For example, a type "Futures" gives the placeholder "Search Futures...", and an
            // empty group gives "No instruments available".
            SearchPlaceholder = _typeInstruments.Count == 0 ? "No instruments available" : $"Search {SelectedInstrumentType}...";
        }

        /// <summary>
        /// Reads the query straight from the text box. For example, a blank query over 300
        /// instruments lists the first 80 in default rank order, and any text lists up to 150
        /// matches.
        /// </summary>
        private void RefreshSearchResults(bool openPopup)
        {
            SearchResults.Clear();
            string query = SearchTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(query) && _typeInstruments.Count > LargeListSearchThreshold)
            {
                ResultsPopup.IsOpen = false;
                return;
            }

            int limit = string.IsNullOrWhiteSpace(query) ? EmptySearchResultLimit : FilteredSearchResultLimit;
            // ToList finishes the lazy filtering and sorting before SearchResults is changed.
            foreach (InstrumentViewModel match in GetMatches(_typeInstruments, query).Take(limit).ToList())
            {
                SearchResults.Add(match);
            }

            // The popup is shown only when the caller asks for it and something matched; a refresh
            // with false always closes it.
            ResultsPopup.IsOpen = openPopup && SearchResults.Count > 0;
        }

        /// <summary>
        /// A null argument, such as Enter with no results, does nothing. The text is set through
        /// SetSearchText, so it does not re-run the search.
        /// </summary>
        private void SelectInstrument(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                return;
            }

            _selectedInstrument = instrument.DataModel;
            ApplySelectedInstrumentText(_selectedInstrument);
            ResultsPopup.IsOpen = false;
            InstrumentSelected?.Invoke(this, new InstrumentSelectedEventArgs(instrument));
        }

        /// <summary>
        /// The first group containing the instrument decides the type. If that header is not in
        /// InstrumentTypes (an exact-case check), the type stays as it was and no later group is
        /// tried.
        /// </summary>
        private void ApplySelectedInstrumentType(Model.Model.Instrument selectedInstrument)
        {
            if (selectedInstrument == null || SelectedConnection?.Instruments == null)
            {
                return;
            }

            foreach (InstrumentMenuGroup group in GetSelectedConnectionGroups())
            {
                if (group.Instruments.Any(instrument => MatchesInstrument(instrument, selectedInstrument)))
                {
                    if (InstrumentTypes.Contains(group.Header))
                    {
                        SelectedInstrumentType = group.Header;
                    }

                    return;
                }
            }
        }

        private void ApplySelectedInstrumentText(Model.Model.Instrument selectedInstrument)
        {
            SetSearchText(selectedInstrument?.Symbol ?? string.Empty);
        }

        /// <summary>
        /// Skipped during a load, with nothing chosen, or with no type chosen. Otherwise the
        /// instrument is dropped when the type's instruments lack it, and listeners receive null.
        /// </summary>
        private void ClearSelectedInstrumentIfOutsideCurrentType()
        {
            if (_isLoadingInstrumentLists || _selectedInstrument == null || string.IsNullOrWhiteSpace(SelectedInstrumentType))
            {
                return;
            }

            if (_typeInstruments.Any(instrument => MatchesInstrument(instrument, _selectedInstrument)))
            {
                return;
            }

            _selectedInstrument = null;
            SetSearchText(string.Empty);
            ResultsPopup.IsOpen = false;
            NotifyInstrumentCleared();
        }

        /// <summary>
        /// During a load, listeners receive no clear notification.
        /// </summary>
        private void NotifyInstrumentCleared()
        {
            if (_isLoadingInstrumentLists)
            {
                return;
            }

            InstrumentSelected?.Invoke(this, new InstrumentSelectedEventArgs(null));
        }

        /// <summary>
        /// The flag keeps the TextChanged handler from refreshing the results. The caret is moved
        /// to the end so that further typing appends.
        /// </summary>
        private void SetSearchText(string value)
        {
            _suppressSearchTextChanged = true;
            SearchTextBox.Text = value ?? string.Empty;
            SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
            _suppressSearchTextChanged = false;
        }

        /// <summary>
        /// Searches only Connections, so lists without instruments are never returned; the first
        /// list that matches wins.
        /// </summary>
        private InstrumentListViewModel FindConnectionForInstrument(Model.Model.Instrument selectedInstrument)
        {
            if (selectedInstrument == null)
            {
                return null;
            }

            return Connections.FirstOrDefault(list => list.Instruments?.Any(instrument => MatchesInstrument(instrument, selectedInstrument)) == true);
        }

        /// <summary>
        /// Decides whether a listed instrument is the same as a model instrument, checking in order
        /// of strength. Equal non-zero Ids match at once, but different Ids are not a rejection and
        /// fall through. If both sides have provider keys, only an overlap counts, even when the
        /// symbols are equal. Only when one side has no keys are symbol and exchanges compared,
        /// with a null exchanges value treated as empty. For example, Ids 0 and 12 on the same
        /// connection, with DpId "BTC-PERP" against LocalSymbol "btcperp", both normalize to
        /// "BTCPERP" and match.
        /// </summary>
        private static bool MatchesInstrument(InstrumentViewModel instrument, Model.Model.Instrument selectedInstrument)
        {
            if (instrument == null || selectedInstrument == null)
            {
                return false;
            }

            if (instrument.Id != 0 && selectedInstrument.Id != 0 && instrument.Id == selectedInstrument.Id)
            {
                return true;
            }

            // Instruments from different connections never match, unless their Ids matched above.
            if (instrument.ConnectionId != selectedInstrument.ConnectionId)
            {
                return false;
            }

            HashSet<string> instrumentIdentityKeys = GetProviderIdentityKeys(instrument).ToHashSet(StringComparer.OrdinalIgnoreCase);
            HashSet<string> selectedIdentityKeys = GetProviderIdentityKeys(selectedInstrument).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (instrumentIdentityKeys.Count > 0 && selectedIdentityKeys.Count > 0)
            {
                return instrumentIdentityKeys.Overlaps(selectedIdentityKeys);
            }

            if (string.Equals(instrument.Symbol, selectedInstrument.Symbol, StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(
                    instrument.Exchanges ?? string.Empty,
                    selectedInstrument.Exchanges ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// Gets the keys from a listed instrument's fields; a null instrument yields no keys.
        /// </summary>
        private static IEnumerable<string> GetProviderIdentityKeys(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                yield break;
            }

            foreach (string key in GetProviderIdentityKeys(instrument.DpId, instrument.LocalSymbol, instrument.Symbol))
            {
                yield return key;
            }
        }

        /// <summary>
        /// Gets the same keys from a model instrument, so both sides of MatchesInstrument are
        /// normalized alike.
        /// </summary>
        private static IEnumerable<string> GetProviderIdentityKeys(Model.Model.Instrument instrument)
        {
            if (instrument == null)
            {
                yield break;
            }

            foreach (string key in GetProviderIdentityKeys(instrument.DpId, instrument.LocalSymbol, instrument.Symbol))
            {
                yield return key;
            }
        }

        /// <summary>
        /// Yields the normalized DpId and LocalSymbol, skipping blanks and any value equal to the
        /// normalized display symbol, so the keys hold only identifiers that differ from the plain
        /// symbol. For example, a DpId of "ETH-USD" with Symbol "ETHUSD" gives no key, and a
        /// repeated value is collapsed by the caller's HashSet.
        /// </summary>
        private static IEnumerable<string> GetProviderIdentityKeys(string dpId, string localSymbol, string displaySymbol)
        {
            string normalizedDisplay = NormalizeIdentitySymbol(displaySymbol);
            foreach (string candidate in new[] { dpId, localSymbol })
            {
                string normalized = NormalizeIdentitySymbol(candidate);
                if (!string.IsNullOrWhiteSpace(normalized) && !string.Equals(normalized, normalizedDisplay, StringComparison.OrdinalIgnoreCase))
                {
                    yield return normalized;
                }
            }
        }

        /// <summary>
        /// Removes hyphens, trims and upper-cases invariantly, so " btc-usd " becomes "BTCUSD".
        /// Blank input gives an empty string.
        /// </summary>
        private static string NormalizeIdentitySymbol(string symbol)
        {
            return string.IsNullOrWhiteSpace(symbol)
                ? string.Empty
                : symbol
                    .Replace("-", string.Empty)
                    .Trim()
                    .ToUpperInvariant();
        }

        /// <summary>
        /// A null connection or a null instrument list counts as not containing the instrument.
        /// </summary>
        private static bool ConnectionContainsInstrument(InstrumentListViewModel connection, Model.Model.Instrument selectedInstrument)
        {
            return connection?.Instruments?.Any(instrument => MatchesInstrument(instrument, selectedInstrument)) == true;
        }

        /// <summary>
        /// With a blank query, every instrument is returned in default order: perpetuals (0), then
        /// others (5), then dated contracts (20), then by quote rank and symbol. Otherwise the
        /// query is split on the separators, and every token has to match some field (AND across
        /// tokens, OR across fields). The result is lazy; the caller's Take and ToList run it.
        /// </summary>
        private static IEnumerable<InstrumentViewModel> GetMatches(IEnumerable<InstrumentViewModel> instruments, string query)
        {
            IEnumerable<InstrumentViewModel> items = instruments ?? Enumerable.Empty<InstrumentViewModel>();
            if (string.IsNullOrWhiteSpace(query))
            {
                return items
                    .OrderBy(GetDefaultInstrumentRank)
                    .ThenBy(GetQuoteRank)
                    .ThenBy(instrument => instrument.Symbol, StringComparer.CurrentCultureIgnoreCase);
            }

            // A query made only of separators, such as "-", yields no tokens; All then accepts
            // every instrument, and GetSymbolRank gives all of them 99.
            string[] tokens = query
                .Split(new[] { ' ', ',', ';', ':', '/', '\\', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .Where(token => token.Length > 0)
                .ToArray();

            return items
                .Where(instrument => tokens.All(token => MatchesSearch(instrument, token)))
                .OrderBy(instrument => GetSymbolRank(instrument, query))
                .ThenBy(GetQuoteRank)
                .ThenBy(instrument => instrument.Symbol, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// The groups are computed once per connection and reused until the SelectedConnection
        /// setter resets the cache. An empty result is not kept, since the cache is reused only
        /// when it holds groups.
        /// </summary>
        private IReadOnlyList<InstrumentMenuGroup> GetSelectedConnectionGroups()
        {
            if (_selectedConnectionGroups.Count > 0)
            {
                return _selectedConnectionGroups;
            }

            if (SelectedConnection?.Instruments == null || SelectedConnection.Instruments.Count == 0)
            {
                _selectedConnectionGroups = Array.Empty<InstrumentMenuGroup>();
                return _selectedConnectionGroups;
            }

            _selectedConnectionGroups = InstrumentMenuGrouper.GroupForMenu(SelectedConnection.Instruments);
            return _selectedConnectionGroups;
        }

        /// <summary>
        /// A token matches when it, or its alias, is a case-insensitive substring of any of the
        /// eight listed fields.
        /// </summary>
        private static bool MatchesSearch(InstrumentViewModel instrument, string token)
        {
            return GetSearchTokens(token).Any(searchToken =>
                Contains(instrument.Symbol, searchToken)
                || Contains(instrument.LocalSymbol, searchToken)
                || Contains(instrument.DpId, searchToken)
                || Contains(instrument.Exchanges, searchToken)
                || Contains(instrument.Product, searchToken)
                || Contains(instrument.Type, searchToken)
                || Contains(instrument.Currency, searchToken)
                || Contains(instrument.Description, searchToken));
        }

        /// <summary>
        /// Yields the token itself and, for BTC or XBT in any case, the other spelling, so either
        /// name finds instruments listed under both. A blank token yields nothing.
        /// </summary>
        private static IEnumerable<string> GetSearchTokens(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                yield break;
            }

            yield return token;
            if (string.Equals(token, "BTC", StringComparison.OrdinalIgnoreCase))
            {
                yield return "XBT";
            }
            else if (string.Equals(token, "XBT", StringComparison.OrdinalIgnoreCase))
            {
                yield return "BTC";
            }
        }

        /// <summary>
        /// A null or blank field never matches. The comparison uses the current culture and ignores
        /// case.
        /// </summary>
        private static bool Contains(string value, string token)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.IndexOf(token, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lower ranks sort first. An exact symbol gives 0, an exact product 1, a description
        /// starting with the token and "/" gives 2, a symbol prefix with a USDT or USDC quote 3,
        /// any other symbol prefix 4, and everything else 10. Dated delivery contracts add 20.
        /// Tokens include aliases, so for the query "btc" the symbol "XBTUSDTM" ranks 3. A dated
        /// contract whose symbol equals the query ranks 20, behind any perpetual that matches by
        /// prefix.
        /// </summary>
        private static int GetSymbolRank(InstrumentViewModel instrument, string query)
        {
            if (instrument == null || string.IsNullOrWhiteSpace(query))
            {
                return 99;
            }

            string[] tokens = query
                .Split(new[] { ' ', ',', ';', ':', '/', '\\', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(GetSearchTokens)
                .Select(token => token.Trim())
                .Where(token => token.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (tokens.Length == 0)
            {
                return 99;
            }

            int datedDeliveryPenalty = IsLikelyDatedDeliveryInstrument(instrument) ? 20 : 0;
            if (tokens.Any(token => string.Equals(instrument.Symbol, token, StringComparison.CurrentCultureIgnoreCase)))
            {
                return 0 + datedDeliveryPenalty;
            }

            if (tokens.Any(token => string.Equals(instrument.Product, token, StringComparison.CurrentCultureIgnoreCase)))
            {
                return 1 + datedDeliveryPenalty;
            }

            if (tokens.Any(token => !string.IsNullOrWhiteSpace(instrument.Description)
                && instrument.Description.StartsWith(token + "/", StringComparison.CurrentCultureIgnoreCase)))
            {
                return 2 + datedDeliveryPenalty;
            }

            if (tokens.Any(token => !string.IsNullOrWhiteSpace(instrument.Symbol)
                && instrument.Symbol.StartsWith(token, StringComparison.CurrentCultureIgnoreCase))
                && GetQuoteRank(instrument) <= 1)
            {
                return 3 + datedDeliveryPenalty;
            }

            if (tokens.Any(token => !string.IsNullOrWhiteSpace(instrument.Symbol)
                && instrument.Symbol.StartsWith(token, StringComparison.CurrentCultureIgnoreCase)))
            {
                return 4 + datedDeliveryPenalty;
            }

            return 10 + datedDeliveryPenalty;
        }

        /// <summary>
        /// Ordering used for a blank query: 0 for likely perpetuals, 20 for likely dated contracts,
        /// 5 for the rest, and 99 for null.
        /// </summary>
        private static int GetDefaultInstrumentRank(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                return 99;
            }

            if (IsLikelyPerpetualInstrument(instrument))
            {
                return 0;
            }

            if (IsLikelyDatedDeliveryInstrument(instrument))
            {
                return 20;
            }

            return 5;
        }

        private static bool IsLikelyPerpetualSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol))
            {
                return false;
            }

            // Only these three suffixes mark a perpetual; checks are case-insensitive.
            return symbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase)
                || symbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase)
                || symbol.EndsWith("USDM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True if any of DpId, LocalSymbol or Symbol has a perpetual suffix.
        /// </summary>
        private static bool IsLikelyPerpetualInstrument(InstrumentViewModel instrument)
        {
            return GetProviderSymbols(instrument).Any(IsLikelyPerpetualSymbol);
        }

        /// <summary>
        /// A symbol is dated when it is not a perpetual, is at least four characters long, ends in
        /// two digits, and has one of the listed month-code letters just before them. The symbol is
        /// upper-cased first, so lowercase letters count. "ETHUSD" fails because its last two
        /// characters are not digits.
        /// </summary>
        private static bool IsLikelyDatedDeliverySymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol) || IsLikelyPerpetualSymbol(symbol))
            {
                return false;
            }

            string normalized = symbol.Trim().ToUpperInvariant();
            if (normalized.Length < 4)
            {
                return false;
            }

            char monthCode = normalized[normalized.Length - 3];
            char yearTens = normalized[normalized.Length - 2];
            char yearOnes = normalized[normalized.Length - 1];
            return char.IsDigit(yearTens)
                && char.IsDigit(yearOnes)
                && "FGHJKMNQUVXZ".IndexOf(monthCode) >= 0;
        }

        /// <summary>
        /// True if any provider symbol looks dated, so a dated LocalSymbol marks the instrument
        /// even when its display Symbol does not.
        /// </summary>
        private static bool IsLikelyDatedDeliveryInstrument(InstrumentViewModel instrument)
        {
            return GetProviderSymbols(instrument).Any(IsLikelyDatedDeliverySymbol);
        }

        /// <summary>
        /// Yields DpId, LocalSymbol and Symbol in that order, skipping blank ones.
        /// </summary>
        private static IEnumerable<string> GetProviderSymbols(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                yield break;
            }

            if (!string.IsNullOrWhiteSpace(instrument.DpId))
            {
                yield return instrument.DpId;
            }

            if (!string.IsNullOrWhiteSpace(instrument.LocalSymbol))
            {
                yield return instrument.LocalSymbol;
            }

            if (!string.IsNullOrWhiteSpace(instrument.Symbol))
            {
                yield return instrument.Symbol;
            }
        }

        /// <summary>
        /// Ranks the quote currency: USDT 0, USDC 1, USD 2. The Currency field is checked first.
        /// Any other value, blank or not (for example "EUR"), falls through to the symbol suffix,
        /// and 9 means neither source was recognized. For example, Currency "USD" with Symbol
        /// "BTCUSDT" gives 2.
        /// </summary>
        private static int GetQuoteRank(InstrumentViewModel instrument)
        {
            string currency = instrument?.Currency?.Trim();
            if (string.Equals(currency, "USDT", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (string.Equals(currency, "USDC", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            if (string.Equals(currency, "USD", StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            string symbol = instrument?.Symbol ?? string.Empty;
            if (symbol.EndsWith("USDTM", StringComparison.OrdinalIgnoreCase)
                || symbol.EndsWith("USDT", StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }

            if (symbol.EndsWith("USDCM", StringComparison.OrdinalIgnoreCase)
                || symbol.EndsWith("USDC", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            return symbol.EndsWith("USDM", StringComparison.OrdinalIgnoreCase)
                || symbol.EndsWith("USD", StringComparison.OrdinalIgnoreCase)
                ? 2
                : 9;
        }

        /// <summary>
        /// Only typing by the user re-runs the search; the popup opens only while the box has
        /// focus.
        /// </summary>
        private void SearchTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSearchTextChanged)
            {
                return;
            }

            RefreshSearchResults(SearchTextBox.IsKeyboardFocusWithin);
        }

        /// <summary>
        /// Focusing the box shows results right away, even with a blank query, unless the type
        /// exceeds the large-list threshold.
        /// </summary>
        private void SearchTextBox_OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            RefreshSearchResults(true);
        }

        /// <summary>
        /// Escape closes the popup, Enter picks the top result, and Down with results moves focus
        /// into the list on its first item. Other keys pass through to the text box.
        /// </summary>
        private void SearchTextBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ResultsPopup.IsOpen = false;
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                SelectInstrument(SearchResults.FirstOrDefault());
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down && SearchResults.Count > 0)
            {
                ResultsPopup.IsOpen = true;
                ResultsListBox.Focus();
                ResultsListBox.SelectedIndex = 0;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Preview handler: it walks up from the clicked element to its ListBoxItem, so clicks on
        /// inner text still resolve. Clicks that find no item, such as on empty space, are left to
        /// the list.
        /// </summary>
        private void ResultsListBox_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            InstrumentViewModel instrument = FindVisualParent<ListBoxItem>(e.OriginalSource as DependencyObject)?.DataContext as InstrumentViewModel;
            if (instrument != null)
            {
                SelectInstrument(instrument);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Escape closes the popup and returns focus to the search box. Enter picks the highlighted
        /// item and does nothing when none is selected.
        /// </summary>
        private void ResultsListBox_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ResultsPopup.IsOpen = false;
                SearchTextBox.Focus();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                InstrumentViewModel instrument = ResultsListBox.SelectedItem as InstrumentViewModel;
                if (instrument != null)
                {
                    SelectInstrument(instrument);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree and returns the first element of type T, which may be the
        /// starting element itself, or null when the root is reached.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T parent)
                {
                    return parent;
                }

                child = VisualTreeHelper.GetParent(child);
            }

            return null;
        }
    }

    public partial class InstrumentSelectorControl
    {
        /// <summary>
        /// Notification plumbing for SelectedConnection, SelectedInstrumentType and
        /// SearchPlaceholder, which are plain fields rather than dependency properties.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers in this class pass the property name explicitly; CallerMemberName supplies it
        /// only when the argument is left out.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
