namespace GalteVan.Model.Model
{
    /// <summary>
    /// Describes a stored block of historical data: provider, symbol, series, data type and the
    /// covered period.
    /// </summary>
    public class HistoricalMetaData
    {
        public int Id { get; set; }

        public int DataProviderId { get; set; }

        public DataProvider? DataProvider { get; set; }

        public string? Symbol { get; set; }

        public string? DataType { get; set; }

        public string? DataSeriesType { get; set; }

        public int DataSeriesValue { get; set; }

        public DateTime PeriodStart { get; set; }

        public DateTime PeriodEnd { get; set; }

        public bool IsTest { get; set; }
    }
}
