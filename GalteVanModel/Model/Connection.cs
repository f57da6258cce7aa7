namespace GalteVan.Model.Model
{
    /// <summary>
    /// A configured connection to one data provider, with its options and its stored instruments.
    /// </summary>
    public class Connection
    {
        public int Id { get; set; }

        public int DataProviderId { get; set; }

        public DataProvider? DataProvider { get; set; }

        public string? Name { get; set; }

        public ICollection<ConnectionOption> Options { get; set; } = new List<ConnectionOption>();

        public ICollection<Instrument> Instruments { get; set; } = new List<Instrument>();
    }
}
