namespace GalteVan.Model.Model
{
    /// <summary>
    /// One Name/Value option of a connection.
    /// </summary>
    public class ConnectionOption
    {
        public int Id { get; set; }

        public int ConnectionId { get; set; }

        public Connection? Connection { get; set; }

        public string? Name { get; set; }

        public string? Value { get; set; }
    }
}
