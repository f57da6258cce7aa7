/*
 * Continuous futures merge choices; SelectedContractOnly is the default 0.
 */
namespace GalteVan.Core.Enums;

public enum ContinuousFuturesMergeMode
{
    SelectedContractOnly,
    MergeNonBackAdjusted,
    MergeBackAdjusted,
}
