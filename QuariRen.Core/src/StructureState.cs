/*
 * Whether a structure stands intact or lies in ruin; ruin is zero.
 */
namespace QuariRen.Core;

public enum StructureState
{
    Ruin = 0,
    Intact = 1,
}
