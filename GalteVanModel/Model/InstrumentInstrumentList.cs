namespace GalteVan.Model.Model
{
    /// <summary>
    /// Join row between an instrument and an instrument list.
    /// </summary>
    public class InstrumentInstrumentList
    {
        public int Id { get; set; }

        public int InstrumentId { get; set; }

        public Instrument? Instrument { get; set; }

        public int InstrumentListId { get; set; }

        public InstrumentList? InstrumentList { get; set; }
    }
}
