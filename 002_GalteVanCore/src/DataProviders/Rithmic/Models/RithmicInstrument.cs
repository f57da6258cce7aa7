using System;
using GalteVan.Model.Model.Interfaces;

namespace GalteVan.Core.DataProviders.Rithmic.Models
{
    /// <summary>
    /// Plain data holder. Unset strings are null, TickSize is 0 and Multiplier is null.
    /// </summary>
    public class RithmicInstrument : IInstrument
    {
        /// <summary>
        /// Exchange is the exchange of the instrument.
        /// </summary>
        public string Exchange { get; set; }
        
        /// <summary>
        /// Name is the name of the instrument.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// ProductType is the type of product (Futures, Options, etc.),
        /// </summary>

        public string ProductType { get; set; }
        
        /// <summary>
        /// TickSize is the minimum price increment of the instrument.
        /// </summary>
        public double TickSize { get; set; }
        public string DpId { get; set; }
        
        /// <summary>
        /// Type is the type of instrument (Index, Equity, Futures, etc.).
        /// </summary>
        public string Type { get; set; }
        
        /// <summary>
        /// Symbol is the symbol of the instrument aligned with the exchange's format.
        /// </summary>

        public string Symbol { get; set; }
        public string Description { get; set; }
        public string Country { get; set; }
        public string Exchanges { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Nullable so that an unknown multiplier stays distinct from 0.
        /// </summary>
        public double? Multiplier { get; set; }
        public string Product { get; set; }
        public string PriceIncrements { get; set; }
        public string TradingHours { get; set; }
        /// <summary>
        /// Renders as "Exchange:Symbol", for example "CME:ES". A null part prints as empty, giving
        /// ":ES".
        /// </summary>
        public override string ToString() => $"{Exchange}:{Symbol}";
    }
}
