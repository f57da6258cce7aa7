namespace GalteVan.Model.Model
{
    /// <summary>
    /// A named list of instruments; the instruments are linked through InstrumentInstrumentList rows.
    /// </summary>
    public class InstrumentList
    {
        public int Id { get; set; }

        public string? Name { get; set; }

        public ICollection<InstrumentInstrumentList> InstrumentInstrumentLists { get; set; } = new List<InstrumentInstrumentList>();
    }
}
