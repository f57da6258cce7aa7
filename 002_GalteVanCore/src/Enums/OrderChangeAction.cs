/*
 * Kind of change applied to an order: add, update or remove.
 */
namespace GalteVan.Core.Enums;

public enum OrderChangeAction
{
    Add,
    Update,
    Remove,
}
