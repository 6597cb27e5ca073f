/*
 * The outcome of a bridge repair attempt: repaired, or the reason it was not.
 */
namespace QuariRen.Core;

public enum BridgeResult
{
    Repaired = 0,
    NotFound = 1,
    NotDestroyed = 2,
    NotEngineer = 3,
    OutOfReach = 4,
    Inactive = 5,
    Blocked = 6,
}
