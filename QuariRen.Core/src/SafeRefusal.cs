/*
 * Refusal reasons returned by a command handler's Validate; None means there is no refusal.
 */
namespace QuariRen.Core;

public enum SafeRefusal
{
    None = 0,
    InsufficientCredits = 1,
    MissingPrerequisites = 2,
    InvalidPlacement = 3,
    ProducerUnavailable = 4,
    AbilityCharging = 5,
    LowPower = 6,
    UnitLimit = 7,
    BuildingLimit = 8,
}
