/*
 * Top-level entity categories; numbering starts at 1, so the default zero matches none of them.
 */
namespace QuariRen.Core;

public enum EntityKind
{
    Unit = 1,
    Building = 2,
    Resource = 3,
}
