/*
 * Kinds of combat readout event: a shot fired, a hit or a destruction.
 */
namespace QuariRen.Core;

public enum CombatReadoutKind
{
    Shot = 0,
    Hit = 1,
    Destroyed = 2,
}
