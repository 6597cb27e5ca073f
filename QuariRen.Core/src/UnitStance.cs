/*
 * Unit engagement stances: aggressive, hold or stand ground.
 */
namespace QuariRen.Core;

public enum UnitStance
{
    Aggressive = 0,
    Hold = 1,
    Standground = 2,
}
