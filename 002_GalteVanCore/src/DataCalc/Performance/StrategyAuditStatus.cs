/*
 * Outcome levels a strategy audit can report: Passed, Warning, Failed.
 */
namespace GalteVan.Core.DataCalc.Performance
{
    public enum StrategyAuditStatus
    {
        Passed,
        Warning,
        Failed
    }
}
