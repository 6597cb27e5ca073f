/*
 * What a pickup crate holds: credits or repair.
 */
namespace QuariRen.Core;

public enum CrateKind
{
    Credits = 0,
    Repair = 1,
}
