namespace GalteVan.Model.Model.ServerApi
{
    /// <summary>
    /// A strategy listed by the platform API server; Symbol and TimeFrame are the keys the
    /// strategies endpoint filters on, Id the key of its strategy info and period uploads.
    /// </summary>
    public class Strategy
    {
        public int Id { get; set; }

        public string? Symbol { get; set; }

        public string? TimeFrame { get; set; }
    }
}
