/*
 * Declares the research lab's opening-range time-zone labels, its job, status, report-source and
 * discovery-status enums, and an interface that supplies indicator features per bar.
 */
using System.Collections.Generic;

namespace GalteVan.Core.ResearchLab
{
    public static class ResearchOpeningRangeTimeZones
    {
        /// <summary>
        /// These are const strings, so their text is copied into any referencing assembly, and
        /// changing one needs those assemblies rebuilt.
        /// </summary>
        public const string ChartTime = "Chart time";
        public const string NewYork = "New York";
        public const string Utc = "UTC";
        public const string Local = "Local";
    }

    public enum ResearchJobType
    {
        BuildDataset,
        ScanPatterns,
        MarketScan,
        PythonPrescan,
        CloudMlScan,
        StrategyImprovement,
        GenerateReport,
        RunBacktest,
        OptimizeStrategy,
        SendToRion
    }

    /// <summary>
    /// Pending is zero, so a job status left unset reads as Pending.
    /// </summary>
    public enum ResearchJobStatus
    {
        Pending,
        Running,
        Completed,
        Failed,
        Cancelled
    }

    public enum ResearchReportSource
    {
        LocalScanner,
        MarketScanner,
        PythonPrescanner,
        PythonCSharpComparison,
        GoldenMaster,
        CloudML,
        StrategyImprovement,
        Rion
    }

    public enum RionStrategyDiscoveryStatus
    {
        Draft,
        Researching,
        CandidateFound,
        Rejected,
        CodeGenerated,
        CompileFailed,
        Compiled,
        Backtesting,
        BacktestFailed,
        BacktestPassed,
        Optimizing,
        Optimized,
        Watchlist,
        Promoted,
        Archived
    }

    public interface IResearchFeatureProvider
    {
        /// <summary>
        /// Implementers return the features for the single bar selected by this index.
        /// </summary>
        IEnumerable<ResearchIndicatorFeature> GetResearchFeatures(int barIndex);
    }
}
