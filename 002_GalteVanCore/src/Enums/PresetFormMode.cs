/*
 * Preset form modes: Save is 0, Load is 1 and Export is fixed at 3, so 2 is unused.
 */
namespace GalteVan.Core.Enums;

public enum PresetFormMode
{
    Save,
    Load,
    Export = 3
}
