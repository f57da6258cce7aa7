namespace GalteVan.Model.Model
{
    /// <summary>
    /// A market-data or broker provider. The seeded rows have fixed Ids that connections and stored
    /// metadata point at.
    /// </summary>
    public class DataProvider
    {
        public int Id { get; set; }

        public string? Code { get; set; }

        public string? Name { get; set; }

        public ICollection<Connection> Connections { get; set; } = new List<Connection>();
    }
}
