/*
 * Upper and lower bounds for map data: grid dimension, base sites, obstacles, resource cells, grid
 * size, world size, string length and raster work.
 */
namespace QuariRen.Core;

public static class MapLimits
{
    public const int MaxGridDimension = 2048;
    public const int MaxBaseSites = 16;
    public const int MaxObstacles = 2048;
    public const int MaxResourceCells = 8192;
    public const double MinGridSize = 1.0;
    public const double MaxWorldDimension = 1e6;
    public const int MaxStringLength = 128;
    public const long MaxRasterWorkBudget = 16_000_000L;
}
