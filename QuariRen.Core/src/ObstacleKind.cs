/*
 * Map obstacle categories; values start at 1, so zero matches none of them.
 */
namespace QuariRen.Core;

public enum ObstacleKind
{
    Rock = 1,
    River = 2,
    Bridge = 3,
    Custom = 4,
}
