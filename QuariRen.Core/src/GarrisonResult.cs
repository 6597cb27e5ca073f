/*
 * The outcome of entering or repairing a garrisonable structure, or why it failed.
 */
namespace QuariRen.Core;

public enum GarrisonResult
{
    Entered = 0,
    Repaired = 1,
    NotFound = 2,
    OutOfReach = 3,
    Ruined = 4,
    AlreadyIntact = 5,
    Full = 6,
    EnemyHeld = 7,
    NotEligible = 8,
    Inactive = 9,
}
