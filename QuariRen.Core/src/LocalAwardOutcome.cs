/*
 * The match result used when granting local awards.
 */
namespace QuariRen.Core;

public enum LocalAwardOutcome
{
    Win = 0,
    Loss = 1,
    Draw = 2,
    Forfeit = 3,
}
