/*
 * Decides whether a possessed unit may move along one straight ground step, checking against map
 * edges, non-walkable cells, blocking obstacles, building footprints and other units' hulls.
 * SegmentClear is the entry point: it samples the segment through StaticClear, which tests grid
 * cells under the unit's disc and falls back to exact obstacle and building rectangles, then
 * finishes with UnitsClear against nearby live ground units. The obstacle list is built once in
 * the constructor from the grid's blueprint and only read afterwards.
 */
namespace QuariRen.Hosting;

using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;

/// <summary>
/// Possessed ground unit vs static clearance, buildings, and unit hulls.
/// </summary>
internal sealed class PossessionCollision
{
    private readonly MatchAuthority authority;
    private readonly OccupancyGrid grid;
    private readonly BuildingRules buildings;
    private readonly UnitOrderSystem orders;
    private readonly Func<EntityKey, bool> ignoreUnit;
    /// <summary>
    /// Only blueprint obstacles whose BlocksNavigation is set, used for the exact
    /// disc-versus-rectangle test once a cell reports non-walkable terrain.
    /// </summary>
    private readonly List<ObstacleGeometry> solids = new();

    public PossessionCollision(
        MatchAuthority authority,
        OccupancyGrid grid,
        BuildingRules buildings,
        UnitOrderSystem orders,
        Func<EntityKey, bool> ignoreUnit)
    {
        this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
        this.grid = grid ?? throw new ArgumentNullException(nameof(grid));
        this.buildings = buildings ?? throw new ArgumentNullException(nameof(buildings));
        this.orders = orders ?? throw new ArgumentNullException(nameof(orders));
        // No null check here: a null ignoreUnit simply disables the per-unit skip in UnitsClear.
        this.ignoreUnit = ignoreUnit;

        foreach (var o in grid.Blueprint.Obstacles)
        {
            if (!o.BlocksNavigation)
            {
                continue;
            }

            solids.Add(o);
        }
    }

    /// <summary>
    /// Ground vehicle means Vehicle category and IsAir not true, so a null IsAir counts as ground.
    /// </summary>
    private static bool IsGroundVehicle(UnitDefinition? def)
    {
        return def is { Category: UnitCategory.Vehicle } && !(def.IsAir == true);
    }

    /// <summary>
    /// Returns false for null arguments, an invalid grid or a non-finite destination; otherwise
    /// static checks along the path, then unit hulls at the destination.
    /// </summary>
    public bool SegmentClear(EntityState mover, UnitDefinition def, WorldPosition from, WorldPosition to)
    {
        if (mover is null || def is null || !grid.IsValid || !to.IsFinite)
        {
            return false;
        }

        var r = PossessionCollisionConfig.UnitRadius(def);
        var vehicle = IsGroundVehicle(def);
        // If the start is already blocked, the sampled static checks below are skipped so a unit
        // wedged in geometry can still move out; only the unit test still applies.
        var wasClear = StaticClear(from, r, vehicle);

        var dx = to.X - from.X;
        var dz = to.Z - from.Z;
        var dist = Math.Sqrt(dx * dx + dz * dz);
        var step = 0.75;
        // Samples about every 0.75 units, clamped to 1..64 points: a 3-unit step gives 4 samples
        // at t=0.25..1, while a 60-unit step needs 80 and is capped at 64 (spacing about 0.94).
        // Height stays at from.Y.
        var n = Math.Max(1, Math.Min(64, (int)Math.Ceiling(dist / step)));
        for (var i = 1; i <= n; i++)
        {
            var t = (double)i / n;
            var p = new WorldPosition(from.X + dx * t, from.Y, from.Z + dz * t);
            if (wasClear && !StaticClear(p, r, vehicle))
            {
                return false;
            }
        }

        return UnitsClear(mover, vehicle, r, from, to);
    }

    private bool StaticClear(WorldPosition p, double r, bool vehicle)
    {
        // The whole disc must lie inside the map rectangle; touching an edge exactly is still
        // allowed.
        if (p.X - r < 0 || p.Z - r < 0 || p.X + r > grid.MapWidth || p.Z + r > grid.MapHeight)
        {
            return false;
        }

        // Cell range covers the disc's bounding box, e.g. with cell size 2, X=5 and r=1 the
        // columns are 2 and 3.
        var g = grid.GridSize;
        var minGx = (int)Math.Floor((p.X - r) / g);
        var maxGx = (int)Math.Floor((p.X + r) / g);
        var minGz = (int)Math.Floor((p.Z - r) / g);
        var maxGz = (int)Math.Floor((p.Z + r) / g);

        // Obstacle rectangles are scanned at most once per call, however many non-walkable cells
        // the disc touches.
        var solidScanned = false;
        for (var gz = minGz; gz <= maxGz; gz++)
        {
            for (var gx = minGx; gx <= maxGx; gx++)
            {
                if (!grid.IsInBounds(gx, gz))
                {
                    return false;
                }

                var cellMinX = gx * g;
                var cellMaxX = (gx + 1) * g;
                var cellMinZ = gz * g;
                var cellMaxZ = (gz + 1) * g;
                if (!PossessionCollisionConfig.DiscOverlapsRect(p.X, p.Z, r, cellMinX, cellMaxX, cellMinZ, cellMaxZ))
                {
                    continue;
                }

                // A non-walkable cell blocks at once only for water; otherwise the disc must
                // actually overlap a blocking obstacle, so coarse cell marking alone does not stop
                // the unit.
                if (!grid.IsStaticWalkable(gx, gz))
                {
                    if (grid.IsWaterBlocked(gx, gz))
                    {
                        return false;
                    }

                    if (!solidScanned)
                    {
                        solidScanned = true;
                        if (HitsSolid(p, r))
                        {
                            return false;
                        }
                    }
                }

                // An occupied cell blocks only if the disc overlaps that building's footprint
                // rectangle.
                if (grid.TryGetOccupant(gx, gz, out var id) && HitsOccupant(id, p, r))
                {
                    return false;
                }

                // Vehicle-blocked cells stop vehicles only; infantry passes them.
                if (vehicle && grid.IsVehicleBlocked(gx, gz))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private bool HitsSolid(WorldPosition p, double r)
    {
        for (var i = 0; i < solids.Count; i++)
        {
            var o = solids[i];
            var hw = o.SizeX * 0.5;
            var hd = o.SizeZ * 0.5;
            if (PossessionCollisionConfig.DiscOverlapsRect(
                p.X,
                p.Z,
                r,
                o.CenterX - hw,
                o.CenterX + hw,
                o.CenterZ - hd,
                o.CenterZ + hd))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The occupant id is treated as a building id within the current match.
    /// </summary>
    private bool HitsOccupant(long occupant, WorldPosition p, double r)
    {
        var key = new EntityKey(authority.State.Stamp.MatchUid, EntityKind.Building, occupant);
        // An occupant with no building snapshot counts as a hit.
        if (!buildings.TryGetBuildingSnapshot(key, out var b) || b is null)
        {
            return true;
        }

        PossessionCollisionConfig.BuildingRect(
            b.GridX,
            b.GridZ,
            b.FootprintX,
            b.FootprintZ,
            grid.GridSize,
            out var minX,
            out var maxX,
            out var minZ,
            out var maxZ);
        return PossessionCollisionConfig.DiscOverlapsRect(p.X, p.Z, r, minX, maxX, minZ, maxZ);
    }

    /// <summary>
    /// Blocks only when the destination overlaps another ground unit's hull and the step moves
    /// closer to it, so overlapping units can still separate.
    /// </summary>
    private bool UnitsClear(EntityState mover, bool moverVehicle, double r, WorldPosition from, WorldPosition to)
    {
        // Searches around the destination with the mover's radius plus 5; a null result means no
        // units block.
        var q = orders.QueryUnits(to, r + 4.0 + 1.0);
        if (q is null)
        {
            return true;
        }

        foreach (var b in q.Candidates)
        {
            if (b.IsAir)
            {
                continue;
            }

            if (b.Key.Kind != EntityKind.Unit)
            {
                continue;
            }

            if (b.Key.Equals(mover.Key))
            {
                continue;
            }

            if (!authority.State.TryGetEntity(b.Key, out var other) || other.HitPoints <= 0)
            {
                continue;
            }

            if (!UnitDefinitions.TryGet(other.DefinitionId, out var od) || od.IsAir == true)
            {
                continue;
            }

            var otherVehicle = IsGroundVehicle(od);
            if (moverVehicle && !otherVehicle)
            {
                continue; // vehicles may roll over infantry
            }

            if (ignoreUnit is not null)
            {
                // An exception from the ignore callback skips that unit rather than failing the
                // move.
                try
                {
                    if (ignoreUnit(other.Key))
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }
            }

            var need = r + PossessionCollisionConfig.UnitRadius(od);
            var dToX = to.X - other.Position.X;
            var dToZ = to.Z - other.Position.Z;
            var dTo = Math.Sqrt(dToX * dToX + dToZ * dToZ);
            if (dTo >= need)
            {
                continue;
            }

            var dFromX = from.X - other.Position.X;
            var dFromZ = from.Z - other.Position.Z;
            var dFrom = Math.Sqrt(dFromX * dFromX + dFromZ * dFromZ);
            // Example: combined radii 1.0, start distance 0.8, destination distance 0.9 is allowed
            // because it moves apart; 0.8 to 0.7 is refused. The small epsilon keeps sideways
            // moves at equal distance from counting as approaching.
            if (dTo < dFrom - 1e-9)
            {
                return false;
            }
        }

        return true;
    }
}
