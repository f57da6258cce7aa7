/*
 * NotSet is zero and so the default of each test enum; the other members have explicit values that
 * match the number in their T prefix.
 */
namespace GalteVan.Core.Tests.Enums
{
    public enum DataSeriesTestSettings
    {
        NotSet = 0,
        T01_NQ1MinAddDataSeriesCheck = 1,
    }

    public enum StrategySpeedSettings
    {
        NotSet = 0,
        T01_BlankExecution = 1,
        T02_SimpleMACrossOverStrategy = 2,
        T03_MACrossOverLimitOrderEntry =3,
        T04_SMACrossOverSLTPTest = 4,
    }

    public enum StrategyValueCheckSettings
    {
        NotSet = 0,
        /// <summary>
        /// Numbering restarts per enum, so SimpleMACrossOverStrategy is 2 in StrategySpeedSettings
        /// but 1 here.
        /// </summary>
        T01_SimpleMACrossOverStrategy = 1,
        T02_MACrossOverLimitOrderEntry = 2,
        T03_SMACrossOverSLTPTest = 3,
    }
}
