/*
 * Turns a map blueprint into per-cell walkability layers and answers movement and placement
 * queries against them. The constructor builds the static water and solid layers once and then
 * marks resource cells. After that, only the occupant ids and the vehicle-block counters change.
 * Reservations and releases bump Revision directly, while vehicle-block changes are staged and
 * bump Revision only through CommitVehicleBlocks. Every layer is a flat array indexed as cellZ *
 * GridWidth + cellX, and the walkability, occupancy and mutating calls all report false once
 * Invalidate has cleared IsValid.
 */
using System;

namespace QuariRen.Core;

public sealed class OccupancyGrid
{
    /// <summary>
    /// Union of solidMask and waterMask, composed once at construction; the walkability checks read
    /// this instead of the two masks.
    /// </summary>
    private readonly bool[] staticBlocked;
    private readonly bool[] solidMask;
    private readonly bool[] waterMask;
    /// <summary>
    /// Id of the occupant holding each cell, with 0 meaning free, which is why a reservation needs
    /// a positive id.
    /// </summary>
    private readonly long[] dynamicOccupants;
    /// <summary>
    /// Cells from ResourceFields; they bar reservations but are not consulted by any walkability
    /// check.
    /// </summary>
    private readonly bool[] resourceCells;
    /// <summary>
    /// Per-cell count of staged vehicle blocks, capped at 255; a cell blocks vehicles while its
    /// count is non-zero.
    /// </summary>
    private readonly byte[] vehicleBlocks;
    /// <summary>
    /// Set by each successful StageVehicleBlock and cleared only by a successful
    /// CommitVehicleBlocks.
    /// </summary>
    private bool vehicleBlocksDirty;

    public MatchStamp Stamp { get; }
    public MapBlueprint Blueprint { get; }
    /// <summary>
    /// Starts at 1 and rises on each successful reservation, release and vehicle-block commit, and
    /// on the first Invalidate, never passing CoreLimits.MaxExactInteger.
    /// </summary>
    public long Revision { get; private set; }
    public bool IsValid { get; private set; }

    public int GridWidth => Blueprint.GridWidth;
    public int GridHeight => Blueprint.GridHeight;
    public double GridSize => Blueprint.GridSize;
    public double MapWidth => Blueprint.MapWidth;
    public double MapHeight => Blueprint.MapHeight;

    public OccupancyGrid(MatchStamp stamp, MapBlueprint blueprint)
    {
        if (blueprint is null) throw new ArgumentNullException(nameof(blueprint));
        // The stamp must pass the uid check and have a positive epoch and generation; staging,
        // reserving and releasing later require a stamp equal to this one.
        if (!CoreLimits.MatchUid(stamp.MatchUid) || stamp.Epoch <= 0 || stamp.Generation <= 0)
            throw new ArgumentException("Invalid match stamp.", nameof(stamp));
        Stamp = stamp;
        Blueprint = blueprint;
        IsValid = true;
        Revision = 1;
        // Shared length of all six layers.
        var total = blueprint.GridWidth * blueprint.GridHeight;
        staticBlocked = new bool[total];
        solidMask = new bool[total];
        waterMask = new bool[total];
        dynamicOccupants = new long[total];
        resourceCells = new bool[total];
        vehicleBlocks = new byte[total];
        InitializeFromBlueprint(blueprint);
        // Resource cells are marked after the static raster, so they never change staticBlocked.
        foreach (var cell in blueprint.ResourceFields)
            resourceCells[(cell.CellZ * GridWidth) + cell.CellX] = true;
    }

    /// <summary>
    /// Fills the static layers in a fixed order so that later passes override earlier ones. Rivers
    /// set water, bridges then clear it, solids go to their own mask, and aprons clear water last.
    /// Because solids live in a separate mask, a bridge or apron never removes a solid obstacle.
    /// All passes draw on one budget of 16 million cells counted after clamping, and passing it
    /// throws before that obstacle is written.
    /// </summary>
    private void InitializeFromBlueprint(MapBlueprint blueprint)
    {
        int gridWidth = blueprint.GridWidth;
        int gridHeight = blueprint.GridHeight;
        double gridSize = blueprint.GridSize;
        long rasterizedCells = 0;
        const long RasterCellLimit = 16_000_000;

        // Build the static raster using the following order:
        // 1. Rasterize rivers, adding them to waterMask.
        for (int i = 0; i < blueprint.Obstacles.Count; i++)
        {
            var obs = blueprint.Obstacles[i];
            if (obs.Kind == ObstacleKind.River && obs.BlocksNavigation)
            {
                double halfW = obs.SizeX * 0.5;
                double halfD = obs.SizeZ * 0.5;
                // The range covers every cell the box touches, from the floor of the low edge to
                // the ceiling of the high edge minus one; with gridSize 2, center 5 and size 4,
                // edges 3 and 7 give cells 1 to 3.
                int minX = (int)Math.Floor((obs.CenterX - halfW) / gridSize);
                int maxX = (int)Math.Ceiling((obs.CenterX + halfW) / gridSize) - 1;
                int minZ = (int)Math.Floor((obs.CenterZ - halfD) / gridSize);
                int maxZ = (int)Math.Ceiling((obs.CenterZ + halfD) / gridSize) - 1;
                // A zero-size box on a cell edge gives max below min (center 4, gridSize 2 gives 2
                // and 1), so at least the cell at min is kept.
                if (maxX < minX) maxX = minX;
                if (maxZ < minZ) maxZ = minZ;

                // A box entirely outside the grid ends with min above max after clamping; it is
                // skipped and does not count toward the budget.
                int clampMinX = Math.Max(0, minX);
                int clampMaxX = Math.Min(gridWidth - 1, maxX);
                int clampMinZ = Math.Max(0, minZ);
                int clampMaxZ = Math.Min(gridHeight - 1, maxZ);

                if (clampMinX <= clampMaxX && clampMinZ <= clampMaxZ)
                {
                    // Counted in long so that a large clamped area cannot overflow int before the
                    // budget check.
                    long cells = (long)(clampMaxX - clampMinX + 1) * (clampMaxZ - clampMinZ + 1);
                    rasterizedCells += cells;
                    if (rasterizedCells > RasterCellLimit)
                        throw new InvalidOperationException("Raster cell budget exceeded during river pass.");

                    for (int cellZ = clampMinZ; cellZ <= clampMaxZ; cellZ++)
                    {
                        int row = cellZ * gridWidth;
                        for (int cellX = clampMinX; cellX <= clampMaxX; cellX++)
                        {
                            waterMask[row + cellX] = true;
                        }
                    }
                }
            }
        }

        // 2. Rasterize bridges, clearing waterMask in all bridge footprint cells.
        for (int i = 0; i < blueprint.Obstacles.Count; i++)
        {
            var obs = blueprint.Obstacles[i];
            // Bridges clear water whether or not BlocksNavigation is set, and because this pass
            // runs after every river, a bridge wins regardless of list order.
            if (obs.Kind == ObstacleKind.Bridge)
            {
                double halfW = obs.SizeX * 0.5;
                double halfD = obs.SizeZ * 0.5;
                int minX = (int)Math.Floor((obs.CenterX - halfW) / gridSize);
                int maxX = (int)Math.Ceiling((obs.CenterX + halfW) / gridSize) - 1;
                int minZ = (int)Math.Floor((obs.CenterZ - halfD) / gridSize);
                int maxZ = (int)Math.Ceiling((obs.CenterZ + halfD) / gridSize) - 1;
                if (maxX < minX) maxX = minX;
                if (maxZ < minZ) maxZ = minZ;

                int clampMinX = Math.Max(0, minX);
                int clampMaxX = Math.Min(gridWidth - 1, maxX);
                int clampMinZ = Math.Max(0, minZ);
                int clampMaxZ = Math.Min(gridHeight - 1, maxZ);

                if (clampMinX <= clampMaxX && clampMinZ <= clampMaxZ)
                {
                    long cells = (long)(clampMaxX - clampMinX + 1) * (clampMaxZ - clampMinZ + 1);
                    rasterizedCells += cells;
                    if (rasterizedCells > RasterCellLimit)
                        throw new InvalidOperationException("Raster cell budget exceeded during bridge pass.");

                    for (int cellZ = clampMinZ; cellZ <= clampMaxZ; cellZ++)
                    {
                        int row = cellZ * gridWidth;
                        for (int cellX = clampMinX; cellX <= clampMaxX; cellX++)
                        {
                            waterMask[row + cellX] = false;
                        }
                    }
                }
            }
        }

        // 3. Rasterize solid obstacles, adding them to solidMask.
        for (int i = 0; i < blueprint.Obstacles.Count; i++)
        {
            var obs = blueprint.Obstacles[i];
            // Ignore river and bridge kinds here since they are handled in the water passes above
            if (obs.Kind != ObstacleKind.River && obs.Kind != ObstacleKind.Bridge && obs.BlocksNavigation)
            {
                // Only this pass applies ClearancePadding, which widens each half-extent on both
                // sides.
                double pad = obs.ClearancePadding;
                double halfW = (obs.SizeX * 0.5) + pad;
                double halfD = (obs.SizeZ * 0.5) + pad;
                int minX = (int)Math.Floor((obs.CenterX - halfW) / gridSize);
                int maxX = (int)Math.Ceiling((obs.CenterX + halfW) / gridSize) - 1;
                int minZ = (int)Math.Floor((obs.CenterZ - halfD) / gridSize);
                int maxZ = (int)Math.Ceiling((obs.CenterZ + halfD) / gridSize) - 1;
                if (maxX < minX) maxX = minX;
                if (maxZ < minZ) maxZ = minZ;

                int clampMinX = Math.Max(0, minX);
                int clampMaxX = Math.Min(gridWidth - 1, maxX);
                int clampMinZ = Math.Max(0, minZ);
                int clampMaxZ = Math.Min(gridHeight - 1, maxZ);

                if (clampMinX <= clampMaxX && clampMinZ <= clampMaxZ)
                {
                    long cells = (long)(clampMaxX - clampMinX + 1) * (clampMaxZ - clampMinZ + 1);
                    rasterizedCells += cells;
                    if (rasterizedCells > RasterCellLimit)
                        throw new InvalidOperationException("Raster cell budget exceeded during solid obstacle pass.");

                    for (int cellZ = clampMinZ; cellZ <= clampMaxZ; cellZ++)
                    {
                        int row = cellZ * gridWidth;
                        for (int cellX = clampMinX; cellX <= clampMaxX; cellX++)
                        {
                            solidMask[row + cellX] = true;
                        }
                    }
                }
            }
        }

        // 4. Rasterize apron masks, clearing waterMask in all apron footprint cells.
        for (int i = 0; i < blueprint.BaseSites.Count; i++)
        {
            var site = blueprint.BaseSites[i];
            // The apron is a square of side ApronSize centered on the site; a negative size
            // reaches the same min/max fix-up below and covers one cell.
            if (site.ApronSize != 0d)
            {
                double halfApron = site.ApronSize * 0.5;
                int minX = (int)Math.Floor((site.Position.X - halfApron) / gridSize);
                int maxX = (int)Math.Ceiling((site.Position.X + halfApron) / gridSize) - 1;
                int minZ = (int)Math.Floor((site.Position.Z - halfApron) / gridSize);
                int maxZ = (int)Math.Ceiling((site.Position.Z + halfApron) / gridSize) - 1;
                if (maxX < minX) maxX = minX;
                if (maxZ < minZ) maxZ = minZ;

                int clampMinX = Math.Max(0, minX);
                int clampMaxX = Math.Min(gridWidth - 1, maxX);
                int clampMinZ = Math.Max(0, minZ);
                int clampMaxZ = Math.Min(gridHeight - 1, maxZ);

                if (clampMinX <= clampMaxX && clampMinZ <= clampMaxZ)
                {
                    long cells = (long)(clampMaxX - clampMinX + 1) * (clampMaxZ - clampMinZ + 1);
                    rasterizedCells += cells;
                    if (rasterizedCells > RasterCellLimit)
                        throw new InvalidOperationException("Raster cell budget exceeded during apron pass.");

                    for (int cellZ = clampMinZ; cellZ <= clampMaxZ; cellZ++)
                    {
                        int row = cellZ * gridWidth;
                        for (int cellX = clampMinX; cellX <= clampMaxX; cellX++)
                        {
                            // Aprons clear only water, so a solid obstacle inside an apron stays
                            // blocked.
                            waterMask[row + cellX] = false;
                        }
                    }
                }
            }
        }

        // 5. Compose staticBlocked as the union of solidMask and waterMask.
        int total = gridWidth * gridHeight;
        for (int i = 0; i < total; i++)
        {
            staticBlocked[i] = solidMask[i] || waterMask[i];
        }
    }

    public bool IsInBounds(int cellX, int cellZ)
    {
        return cellX >= 0 && cellZ >= 0 && cellX < Blueprint.GridWidth && cellZ < Blueprint.GridHeight;
    }

    public bool IsStaticWalkable(int cellX, int cellZ)
    {
        if (!IsValid || !IsInBounds(cellX, cellZ)) return false;
        return !staticBlocked[(cellZ * Blueprint.GridWidth) + cellX];
    }

    /// <summary>
    /// True for an in-range cell whose static block includes water, even if a solid also covers it.
    /// </summary>
    public bool IsWaterBlocked(int cellX, int cellZ)
    {
        if (!IsValid || !IsInBounds(cellX, cellZ)) return false;
        int index = (cellZ * Blueprint.GridWidth) + cellX;
        return staticBlocked[index] && waterMask[index];
    }

    /// <summary>
    /// Combines static blocking with dynamic occupancy; resource cells and vehicle blocks play no
    /// part here.
    /// </summary>
    public bool IsWalkable(int cellX, int cellZ)
    {
        if (!IsValid || !IsInBounds(cellX, cellZ)) return false;
        int index = (cellZ * Blueprint.GridWidth) + cellX;
        return !staticBlocked[index] && dynamicOccupants[index] == 0;
    }

    public bool IsVehicleWalkable(int cellX, int cellZ)
    {
        // IsWalkable runs first and rejects out-of-range cells, which keeps the vehicleBlocks
        // index valid through short-circuiting.
        return IsWalkable(cellX, cellZ) &&
               vehicleBlocks[(cellZ * Blueprint.GridWidth) + cellX] == 0;
    }

    public bool IsWalkableFor(int cellX, int cellZ, bool vehicle)
    {
        return vehicle
            ? IsVehicleWalkable(cellX, cellZ)
            : IsWalkable(cellX, cellZ);
    }

    public bool IsVehicleBlocked(int cellX, int cellZ)
    {
        return IsValid &&
               IsInBounds(cellX, cellZ) &&
               vehicleBlocks[(cellZ * Blueprint.GridWidth) + cellX] != 0;
    }

    /// <summary>
    /// Moves the cell's counter by one, so overlapping blockers stack and a cell clears only after
    /// as many unblocks as blocks. It fails without change on a stamp mismatch, an out-of-range
    /// cell, a counter already at 255, or an unblock at 0. The queries see the change at once; only
    /// Revision waits for CommitVehicleBlocks.
    /// </summary>
    public bool StageVehicleBlock(
        MatchStamp stamp,
        int cellX,
        int cellZ,
        bool blocked)
    {
        if (!IsValid ||
            !stamp.Equals(Stamp) ||
            !IsInBounds(cellX, cellZ))
        {
            return false;
        }

        int index = (cellZ * Blueprint.GridWidth) + cellX;
        if (blocked)
        {
            if (vehicleBlocks[index] == byte.MaxValue) return false;
            vehicleBlocks[index]++;
        }
        else
        {
            if (vehicleBlocks[index] == 0) return false;
            vehicleBlocks[index]--;
        }

        vehicleBlocksDirty = true;
        return true;
    }

    /// <summary>
    /// Publishes all staged vehicle changes as a single Revision bump, however many were staged. On
    /// failure the dirty flag stays set, so a later commit can still publish them.
    /// </summary>
    public bool CommitVehicleBlocks()
    {
        if (!vehicleBlocksDirty ||
            !IsValid ||
            Revision >= CoreLimits.MaxExactInteger)
        {
            return false;
        }

        vehicleBlocksDirty = false;
        Revision++;
        return true;
    }

    /// <summary>
    /// A free cell reports false with occupantId 0, so free is never mistaken for an owner.
    /// </summary>
    public bool TryGetOccupant(int cellX, int cellZ, out long occupantId)
    {
        occupantId = 0;
        if (!IsValid || !IsInBounds(cellX, cellZ)) return false;
        occupantId = dynamicOccupants[(cellZ * Blueprint.GridWidth) + cellX];
        return occupantId != 0;
    }

    /// <summary>
    /// Claims a widthCells by heightCells rectangle for one occupant, all or nothing. A first pass
    /// rejects if any cell is statically blocked, a resource cell, vehicle-blocked or already
    /// occupied (even by the same id). Only after that does a second pass write the id. For
    /// example, minCellX 3 with widthCells 2 covers columns 3 and 4.
    /// </summary>
    public bool TryReserveFootprint(MatchStamp stamp, int minCellX, int minCellZ, int widthCells, int heightCells, long occupantId)
    {
        if (!IsValid || !stamp.Equals(Stamp) || !CoreLimits.PositiveId(occupantId)) return false;
        if (widthCells <= 0 || heightCells <= 0 || minCellX < 0 || minCellZ < 0) return false;
        // Checked before any write so that a successful reservation can always increment Revision.
        if (Revision >= CoreLimits.MaxExactInteger) return false;
        int gridWidth = Blueprint.GridWidth;
        int gridHeight = Blueprint.GridHeight;
        // Comparing against gridWidth - minCellX avoids computing minCellX + widthCells; a start
        // past the edge makes the difference negative and is rejected too.
        if (widthCells > gridWidth - minCellX || heightCells > gridHeight - minCellZ)
            return false;
        int maxCellX = minCellX + widthCells - 1;
        int maxCellZ = minCellZ + heightCells - 1;

        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
        {
            int row = (cellZ * gridWidth);
            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
            {
                int index = row + cellX;
                if (staticBlocked[index] ||
                    resourceCells[index] ||
                    dynamicOccupants[index] != 0 ||
                    vehicleBlocks[index] != 0)
                {
                    return false;
                }
            }
        }

        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
        {
            int row = (cellZ * gridWidth);
            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
            {
                dynamicOccupants[row + cellX] = occupantId;
            }
        }

        Revision++;
        return true;
    }

    /// <summary>
    /// Releases only when every cell of the rectangle holds exactly occupantId; a partial or
    /// mismatched rectangle leaves the grid untouched.
    /// </summary>
    public bool TryReleaseFootprint(MatchStamp stamp, int minCellX, int minCellZ, int widthCells, int heightCells, long occupantId)
    {
        if (!IsValid || !stamp.Equals(Stamp) || !CoreLimits.PositiveId(occupantId)) return false;
        if (widthCells <= 0 || heightCells <= 0 || minCellX < 0 || minCellZ < 0) return false;
        if (Revision >= CoreLimits.MaxExactInteger) return false;
        int gridWidth = Blueprint.GridWidth;
        int gridHeight = Blueprint.GridHeight;
        if (widthCells > gridWidth - minCellX || heightCells > gridHeight - minCellZ)
            return false;
        int maxCellX = minCellX + widthCells - 1;
        int maxCellZ = minCellZ + heightCells - 1;

        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
        {
            int row = (cellZ * gridWidth);
            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
            {
                if (dynamicOccupants[row + cellX] != occupantId) return false;
            }
        }

        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
        {
            int row = (cellZ * gridWidth);
            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
            {
                dynamicOccupants[row + cellX] = 0;
            }
        }

        Revision++;
        return true;
    }

    /// <summary>
    /// Tests whether a straight move from a to b stays on cells that are both statically walkable
    /// and unoccupied. Both endpoints are resolved and checked together with their edge neighbors
    /// first. A segment within one cell then passes, an axis-aligned segment steps along a single
    /// row or column, and any other segment walks every cell the line crosses.
    /// </summary>
    public bool IsSegmentWalkable(WorldPosition a, WorldPosition b)
    {
        if (!IsValid || !a.IsFinite || !b.IsFinite) return false;
        if (!WorldToCell(a.X, a.Z, out int startCellX, out int startCellZ)) return false;
        if (!WorldToCell(b.X, b.Z, out int endCellX, out int endCellZ)) return false;
        if (!EndpointWalkable(a, startCellX, startCellZ) ||
            !EndpointWalkable(b, endCellX, endCellZ)) return false;
        if (startCellX == endCellX && startCellZ == endCellZ) return true;
        double deltaX = b.X - a.X;
        double deltaZ = b.Z - a.Z;
        int stepX = deltaX > 0d ? 1 : (deltaX < 0d ? -1 : 0);
        int stepZ = deltaZ > 0d ? 1 : (deltaZ < 0d ? -1 : 0);

        // Axis-aligned moving endpoints must also check the boundary between
        // their former and current footprints. Otherwise a unit can sweep
        // along a blocked cell seam, including a hub cell occupied by
        // another tank, and still be reported as passing the whole segment.
        if (stepX == 0)
        {
            // When a.X lies exactly on a vertical cell edge, the column to its left is also swept;
            // with GridSize 2 and a.X 4, start column 2 and column 1 are both checked.
            bool crossesXBoundary = a.X / GridSize == Math.Floor(a.X / GridSize);
            // stepZ is non-zero here: stepX is 0, so the cells differ only in Z, and the loop
            // visits start to end inclusive.
            for (int cellZ = startCellZ; ; cellZ += stepZ)
            {
                if (!IsWalkable(startCellX, cellZ) ||
                    (crossesXBoundary &&
                     startCellX > 0 &&
                     !IsWalkable(startCellX - 1, cellZ)))
                {
                    return false;
                }
                if (cellZ == endCellZ) break;
            }
            return true;
        }
        if (stepZ == 0)
        {
            // Same edge rule as the column case, applied to the row below when a.Z lies exactly on
            // a horizontal edge.
            bool crossesZBoundary = a.Z / GridSize == Math.Floor(a.Z / GridSize);
            for (int cellX = startCellX; ; cellX += stepX)
            {
                if (!IsWalkable(cellX, startCellZ) ||
                    (crossesZBoundary &&
                     startCellZ > 0 &&
                     !IsWalkable(cellX, startCellZ - 1)))
                {
                    return false;
                }
                if (cellX == endCellX) break;
            }
            return true;
        }

        // Exact Amanatides-Woo grid traversal with axis tie-breaking so that a corner crossing
        // cannot pass through a blocked diagonal neighbour.
        double originCellX = a.X / GridSize;
        double originCellZ = a.Z / GridSize;
        double targetCellX = b.X / GridSize;
        double targetCellZ = b.Z / GridSize;
        double directionX = targetCellX - originCellX;
        double directionZ = targetCellZ - originCellZ;
        double nextBoundaryX = stepX > 0 ? startCellX + 1.0 : startCellX;
        double nextBoundaryZ = stepZ > 0 ? startCellZ + 1.0 : startCellZ;
        double nextCrossingX = (nextBoundaryX - originCellX) / directionX;
        double nextCrossingZ = (nextBoundaryZ - originCellZ) / directionZ;
        double parameterStepX = Math.Abs(1.0 / directionX);
        double parameterStepZ = Math.Abs(1.0 / directionZ);
        int currentCellX = startCellX;
        int currentCellZ = startCellZ;
        // A straight line crosses at most GridWidth + GridHeight edges, so going past twice that
        // ends the walk as not walkable.
        int maximumTraversalSteps = 2 * (Blueprint.GridWidth + Blueprint.GridHeight);
        int traversalSteps = 0;
        while (currentCellX != endCellX || currentCellZ != endCellZ)
        {
            if (++traversalSteps > maximumTraversalSteps) return false;
            double boundaryDelta = nextCrossingX - nextCrossingZ;
            // Within 1e-12 the line meets a cell corner, and both side cells must be walkable
            // before the diagonal step; otherwise the path could slip between two blocked diagonal
            // neighbors.
            if (Math.Abs(boundaryDelta) <= 1e-12)
            {
                int nextX = currentCellX + stepX;
                int nextZ = currentCellZ + stepZ;
                if (!IsWalkable(nextX, currentCellZ) || !IsWalkable(currentCellX, nextZ)) return false;
                currentCellX = nextX; currentCellZ = nextZ;
                nextCrossingX += parameterStepX; nextCrossingZ += parameterStepZ;
                if (!IsWalkable(currentCellX, currentCellZ)) return false;
            }
            else if (boundaryDelta < 0)
            {
                // The X edge comes first, so the walk advances one column.
                currentCellX += stepX; nextCrossingX += parameterStepX;
                if (!IsWalkable(currentCellX, currentCellZ)) return false;
            }
            else
            {
                // The Z edge comes first, so the walk advances one row.
                currentCellZ += stepZ; nextCrossingZ += parameterStepZ;
                if (!IsWalkable(currentCellX, currentCellZ)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A point exactly on a cell edge touches the cells on both sides. Besides its own cell, it
    /// checks the lower-X neighbor on an X edge, the lower-Z neighbor on a Z edge, and the diagonal
    /// on a corner. WorldToCell floors, so such a point always resolves to the higher cell, and the
    /// other side is always at -1.
    /// </summary>
    private bool EndpointWalkable(WorldPosition point, int cellX, int cellZ)
    {
        if (!IsWalkable(cellX, cellZ)) return false;
        bool onXBoundary = point.X / GridSize == Math.Floor(point.X / GridSize);
        bool onZBoundary = point.Z / GridSize == Math.Floor(point.Z / GridSize);
        if (onXBoundary && cellX > 0 && !IsWalkable(cellX - 1, cellZ)) return false;
        if (onZBoundary && cellZ > 0 && !IsWalkable(cellX, cellZ - 1)) return false;
        if (onXBoundary && onZBoundary && cellX > 0 && cellZ > 0 && !IsWalkable(cellX - 1, cellZ - 1))
            return false;
        return true;
    }

    /// <summary>
    /// Rejects non-finite values and points outside [0, MapWidth) by [0, MapHeight), then floors by
    /// GridSize, so x 5.9 with GridSize 2 gives cell 2. The second range check also rejects cells
    /// beyond GridWidth or GridHeight when the map extent is larger than the grid.
    /// </summary>
    public bool WorldToCell(double worldX, double worldZ, out int cellX, out int cellZ)
    {
        cellX = -1;
        cellZ = -1;
        if (!CoreLimits.Finite(worldX) || !CoreLimits.Finite(worldZ)) return false;
        if (worldX < 0d || worldZ < 0d || worldX >= MapWidth || worldZ >= MapHeight) return false;

        int targetCellX = (int)Math.Floor(worldX / GridSize);
        int targetCellZ = (int)Math.Floor(worldZ / GridSize);
        if (targetCellX < 0 || targetCellZ < 0 || targetCellX >= GridWidth || targetCellZ >= GridHeight) return false;

        cellX = targetCellX;
        cellZ = targetCellZ;
        return true;
    }

    /// <summary>
    /// Returns the cell center at height 0; with GridSize 2, cell 2 maps to 5.
    /// </summary>
    public bool CellToWorld(
        int cellX,
        int cellZ,
        out WorldPosition center)
    {
        if (!IsInBounds(cellX, cellZ))
        {
            center = default;
            return false;
        }

        center = new WorldPosition(
            (cellX + 0.5) * GridSize,
            0,
            (cellZ + 0.5) * GridSize);
        return true;
    }

    /// <summary>
    /// One-way: IsValid never returns to true, and Revision bumps only on the first call, and only
    /// while below the cap.
    /// </summary>
    public void Invalidate()
    {
        if (IsValid)
        {
            IsValid = false;
            if (Revision < CoreLimits.MaxExactInteger) Revision++;
        }
    }
}
