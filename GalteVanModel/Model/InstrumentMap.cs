namespace GalteVan.Model.Model
{
    /// <summary>
    /// Pairs a first and a second instrument.
    /// </summary>
    public class InstrumentMap
    {
        public int Id { get; set; }

        public int FirstInstrumentId { get; set; }

        public Instrument? FirstInstrument { get; set; }

        public int SecondInstrumentId { get; set; }

        public Instrument? SecondInstrument { get; set; }
    }
}
