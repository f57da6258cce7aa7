/*
 * Kind of change applied to a position: add, update or remove.
 */
namespace GalteVan.Core.Enums;

public enum PositionChangeAction
{
    Add,
    Update,
    Remove,
}
