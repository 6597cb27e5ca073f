/*
 * Reasons a possession request is refused; None means there is no refusal.
 */
namespace QuariRen.Core;

public enum PossessionRefusal
{
    None = 0,
    InvalidEntity = 1,
    NotOwned = 2,
    Dead = 3,
    NotAUnit = 4,
    Garrisoned = 5,
    AlreadyPossessing = 6,
    Cooldown = 7,
    InactiveMatch = 8,
    Unsupported = 9,
}
