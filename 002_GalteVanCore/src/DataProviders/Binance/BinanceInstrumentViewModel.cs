/*
 * Wraps a Binance instrument model for data binding: most settable properties forward to the model
 * and raise PropertyChanged only when the new value differs. The read-only strings are worked out
 * from the model on each read, from market-type descriptions, the tick size and the instrument's
 * filter array. The view command opens a modal instrument window bound to this object. The
 * constructor assigns DataModel first, because the forwarding properties dereference it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using GalteVan.Chart.Annotations;
using GalteVan.Core.Classes;
using GalteVan.Core.Controllers;
using GalteVan.Core.DataProviders.Binance.Enums;
using GalteVan.Core.DataProviders.Binance.Models;
using GalteVan.Core.Helpers;
using GalteVan.Core.UI.Windows;

namespace GalteVan.Core.DataProviders.Binance
{
    public class BinanceInstrumentViewModel : INotifyPropertyChanged
    {
        private string _connectionName;
        private BinanceInstrument _dataModel;
        private bool _isReadOnly;
        public BinanceInstrumentViewModel(BinanceInstrument dataModel)
        {
            DataModel = dataModel;
            ViewCommand = new OperationCommand(View);
            ViewObject = DataModel;
            IsReadOnly = true;
        }
        public BinanceInstrument DataModel
        {
            get => _dataModel;
            set
            {
                if (_dataModel != value)
                {
                    _dataModel = value;
                    OnPropertyChanged(nameof(DataModel));
                }
            }
        }

        public object ViewObject { get; set; }

        public string Symbol
        {
            get => DataModel.Symbol;
            set
            {
                if (DataModel.Symbol != value)
                {
                    DataModel.Symbol = value;
                    OnPropertyChanged(nameof(Symbol));
                }
            }
        }
        public MarketType Type
        {
            get => DataModel.Type;
            set
            {
                if (DataModel.Type != value)
                {
                    DataModel.Type = value;
                    OnPropertyChanged(nameof(Type));
                }
            }
        }

        public Filter[] Filters
        {
            get => DataModel.Filters;
            set
            {
                // Arrays are compared by reference, so assigning a new array with the same
                // contents still notifies, while changing elements in place does not.
                if (DataModel.Filters != value)
                {
                    DataModel.Filters = value;
                    OnPropertyChanged(nameof(Filters));
                }
            }
        }

        public double TickSize
        {
            get => DataModel.TickSize;
            set
            {
                // Exact double comparison: any difference in the stored value, however small,
                // counts as a change.
                if (DataModel.TickSize != value)
                {
                    DataModel.TickSize = value;
                    OnPropertyChanged(nameof(TickSize));
                }
            }
        }

        public string ConnectionName
        {
            get => _connectionName;
            set
            {
                if (_connectionName != value)
                {
                    _connectionName = value;
                    OnPropertyChanged(nameof(ConnectionName));
                }
            }
        }

        public bool IsReadOnly
        {
            get => _isReadOnly;
            set
            {
                if (_isReadOnly != value)
                {
                    _isReadOnly = value;
                    OnPropertyChanged(nameof(IsReadOnly));
                }
            }
        }

        public ICommand ViewCommand { get; set; }

        /// <summary>
        /// SystemType and Exchanges both return the description of the market type. Like the other
        /// computed strings they are worked out on each read, and no setter raises a change
        /// notification for them.
        /// </summary>
        public string SystemType => EnumHelper.Description(Type);
        public string Exchanges => EnumHelper.Description(Type);
        public string Base => DataModel.BaseAsset;
        public string Quote => DataModel.QuoteAsset;
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator, so a tick size of 0.01 always
        /// shows as "0.01" whatever the user's locale.
        /// </summary>
        public string PriceIncrement => TickSize.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Takes MinQty from a LOT_SIZE filter, and looks for a MARKET_LOT_SIZE filter only when no
        /// LOT_SIZE filter exists.
        /// </summary>
        public string MinLotSize => GetFilterValue("LOT_SIZE", "MARKET_LOT_SIZE", filter => filter.MinQty);
        /// <summary>
        /// Searches every filter, whatever its type, and uses the first one whose MinNotional is
        /// positive.
        /// </summary>
        public string Notional => GetFirstPositiveFilterValue(filter => filter.MinNotional);
        public string Multiplier => "1";
        public string MaxLeverage => string.Empty;

        public event PropertyChangedEventHandler PropertyChanged;

        private void View(object obj) => ViewAsync(obj).FireAndForget();

        /// <summary>
        /// The method contains no await, so ShowDialog runs synchronously on the caller and blocks
        /// until the window closes.
        /// </summary>
        private async Task ViewAsync(object obj) => new InstrumentWindow(this).ShowDialog();

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Filter types are matched without regard to case. If a primary filter exists but its
        /// value is zero or less, the result is empty and the fallback is not tried; for example,
        /// LOT_SIZE with MinQty 0.001 gives "0.001".
        /// </summary>
        private string GetFilterValue(string primaryFilterType, string fallbackFilterType, System.Func<Filter, double> selector)
        {
            // When Filters is null, both lookups give null, so the method returns an empty string.
            var filter = Filters?.FirstOrDefault(x => string.Equals(x.FilterType, primaryFilterType, System.StringComparison.OrdinalIgnoreCase))
                ?? Filters?.FirstOrDefault(x => string.Equals(x.FilterType, fallbackFilterType, System.StringComparison.OrdinalIgnoreCase));

            if (filter == null)
                return string.Empty;

            var value = selector(filter);
            return value > 0d ? value.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        private string GetFirstPositiveFilterValue(System.Func<Filter, double> selector)
        {
            // The selector runs once while searching and once more to format the value; with null
            // or empty Filters the result is an empty string.
            var filter = Filters?.FirstOrDefault(x => selector(x) > 0d);
            return filter == null ? string.Empty : selector(filter).ToString(CultureInfo.InvariantCulture);
        }
    }
}
