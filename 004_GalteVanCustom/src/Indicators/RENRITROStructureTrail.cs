/*
 * Choices for a structure trail: how a break is tested and when the trail resets.
 */
namespace GalteVan.Custom.Indicators;

public enum RENRITROStructureTrailBreakMode
{
    Close,
    Wick,
    CloseWithDisplacement
}

public enum RENRITROStructureTrailResetMode
{
    ChangeOfCharacter,
    EveryBreak
}
