/*
 * Chooses after-run or runtime performance, with Description text; AfterRun is 0.
 */
using System.ComponentModel;

namespace GalteVan.Core.Enums;

public enum PerformanceMode
{
    [Description("After run")]
    AfterRun,
    [Description("Runtime")]
    Runtime
}
