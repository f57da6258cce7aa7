/*
 * Compilation states; Unknown is 0, so an unset value reads Unknown.
 */
namespace GalteVan.Core.Enums;

public enum CompileState
{
    Unknown,
    Compiled,
    Failed,
    Compiling,
}
