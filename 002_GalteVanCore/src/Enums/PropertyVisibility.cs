/*
 * Where a property applies; Everywhere is 0, and NotSetted is the last member, 6.
 */
namespace GalteVan.Core.Enums;

public enum PropertyVisibility
{
    Everywhere,
    Validator,
    ShortValidator,
    Strategies,
    Optimizer,
    Instrument,
    NotSetted
}
