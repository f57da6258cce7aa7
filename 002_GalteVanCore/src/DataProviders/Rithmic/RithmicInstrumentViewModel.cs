using System.Text.Json;
using System.Text.Json.Serialization;
using GalteVan.Core.ViewModels;
using GalteVan.Core.DataProviders.Rithmic.Models;

namespace GalteVan.Core.DataProviders.Rithmic
{
    /// <summary>
    /// ViewModel for RithmicInstrument with UI-friendly property bindings
    /// </summary>
    public class RithmicInstrumentViewModel : ViewModelBase
    {
        /// <summary>
        /// Every field property reads and writes through this instance. When it is null, getters
        /// return null (0 for TickSize) and setters do nothing.
        /// </summary>
        private RithmicInstrument _instrument;

        /// <summary>
        /// Default constructor
        /// </summary>
        public RithmicInstrumentViewModel()
        {
            // Starts with an empty instrument so the setters take effect straight away.
            _instrument = new RithmicInstrument();
        }

        /// <summary>
        /// Constructor with instrument
        /// </summary>
        /// <param name="instrument">The instrument to wrap</param>
        public RithmicInstrumentViewModel(RithmicInstrument instrument)
        {
            // The instance is kept by reference, so edits through this view model change the
            // caller's object. Null is accepted.
            _instrument = instrument;
        }

        /// <summary>
        /// Gets or sets the underlying instrument
        /// </summary>
        public RithmicInstrument Instrument
        {
            get => _instrument;
            set
            {
                _instrument = value;
                // Only the Instrument change is raised here. Bindings to Symbol, Name and the
                // other wrapped fields are not notified by the swap.
                OnPropertyChanged(nameof(Instrument));
            }
        }

        /// <summary>
        /// Gets or sets the exchange
        /// </summary>
        public string Exchange
        {
            get => _instrument?.Exchange;
            set
            {
                // Assigning an equal value raises no notification. Without an instrument, the
                // value is dropped silently.
                if (_instrument != null && _instrument.Exchange != value)
                {
                    _instrument.Exchange = value;
                    OnPropertyChanged(nameof(Exchange));
                }
            }
        }

        /// <summary>
        /// Gets or sets the symbol code
        /// </summary>
        public string Symbol
        {
            get => _instrument?.Symbol;
            set
            {
                if (_instrument != null && _instrument.Symbol != value)
                {
                    _instrument.Symbol = value;
                    OnPropertyChanged(nameof(Symbol));
                }
            }
        }

        /// <summary>
        /// Gets or sets the name of the instrument
        /// </summary>
        public string Name
        {
            get => _instrument?.Name;
            set
            {
                if (_instrument != null && _instrument.Name != value)
                {
                    _instrument.Name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Gets or sets the product type
        /// </summary>
        public string ProductType
        {
            get => _instrument?.ProductType;
            set
            {
                if (_instrument != null && _instrument.ProductType != value)
                {
                    _instrument.ProductType = value;
                    OnPropertyChanged(nameof(ProductType));
                }
            }
        }

        /// <summary>
        /// Gets or sets the tick size (price increment)
        /// </summary>
        public double TickSize
        {
            // A missing instrument reads as a tick size of 0, never as an error.
            get => _instrument?.TickSize ?? 0;
            set
            {
                // This is an exact double comparison, so any difference in the stored bits counts
                // as a change.
                if (_instrument != null && _instrument.TickSize != value)
                {
                    _instrument.TickSize = value;
                    OnPropertyChanged(nameof(TickSize));
                }
            }
        }

        /// <summary>
        /// Gets or sets the description text
        /// </summary>
        public string Description
        {
            get => _instrument?.Description;
            set
            {
                if (_instrument != null && _instrument.Description != value)
                {
                    _instrument.Description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }
        }

        /// <summary>
        /// Gets a formatted contract display
        /// </summary>
        public string Contract => !string.IsNullOrWhiteSpace(_instrument?.Name) ? _instrument.Name : (_instrument?.Description ?? _instrument?.Symbol);

        /// <summary>
        /// Gets the product display
        /// </summary>
        public string Product => _instrument?.Product ?? string.Empty;
    }
}
