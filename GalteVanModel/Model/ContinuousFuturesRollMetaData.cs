namespace GalteVan.Model.Model
{
    /// <summary>
    /// One roll of a continuous futures series from one contract to the next, recorded per
    /// provider, test flag, root symbol, series, merge mode and policy version.
    /// </summary>
    public class ContinuousFuturesRollMetaData
    {
        public int Id { get; set; }

        public int DataProviderId { get; set; }

        public DataProvider? DataProvider { get; set; }

        public bool IsTest { get; set; }

        public string RootSymbol { get; set; }

        public string FromContract { get; set; }

        public string ToContract { get; set; }

        public string DataSeriesType { get; set; }

        public string DataSeriesValue { get; set; }

        public string MergeMode { get; set; }

        public int PolicyVersion { get; set; }

        public DateTime RollTimeUtc { get; set; }
    }
}
