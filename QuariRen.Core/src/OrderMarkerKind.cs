/*
 * Byte-backed kinds of order marker, one for each order category.
 */
namespace QuariRen.Core;

public enum OrderMarkerKind : byte
{
    Move = 0,
    AttackMove = 1,
    Attack = 2,
    Structure = 3,
    AttackStructure = 4,
    Repair = 5,
    Capture = 6,
}
