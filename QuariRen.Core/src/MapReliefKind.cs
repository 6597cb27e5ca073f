/*
 * Terrain relief shapes that a map can contain.
 */
namespace QuariRen.Core;

public enum MapReliefKind
{
    Hill = 0,
    Mound = 1,
    Dune = 2,
    Ridge = 3,
    Spire = 4,
    Rocks = 5,
}
