namespace GalteVan.Model.Model
{
    /// <summary>
    /// An instrument stored for one connection. Clone gives a memberwise copy: the copy shares the
    /// navigation objects and collections of the original.
    /// </summary>
    public class Instrument : ICloneable
    {
        public int Id { get; set; }

        public int ConnectionId { get; set; }

        public Connection? Connection { get; set; }

        public string? Symbol { get; set; }

        public string? LocalSymbol { get; set; }

        public string? Type { get; set; }

        public string? Product { get; set; }

        public string? Description { get; set; }

        public string? Country { get; set; }

        public string? Currency { get; set; }

        public string? Exchanges { get; set; }

        public string? TradingHours { get; set; }

        public string? PriceIncrements { get; set; }

        public double? Multiplier { get; set; }

        public string? DpId { get; set; }

        public string? ProviderData { get; set; }

        public ICollection<InstrumentInstrumentList> InstrumentInstrumentLists { get; set; } = new List<InstrumentInstrumentList>();

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
