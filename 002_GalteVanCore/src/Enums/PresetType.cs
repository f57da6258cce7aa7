/*
 * Kinds of saved presets, numbered 0 to 4 in order; Chart is 0.
 */
namespace GalteVan.Core.Enums;

public enum PresetType
{
    Chart,
    ValidatorInstrumentList,
    OptimizerTest,
    OptimizerStrategy,
    Strategy,
}
