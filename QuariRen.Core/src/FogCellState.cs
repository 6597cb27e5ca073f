/*
 * The fog-of-war state of a grid cell, from never seen to visible now.
 */
namespace QuariRen.Core;

public enum FogCellState
{
    Unexplored = 0,
    Explored = 1,
    Visible = 2,
}
