using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Hosting
{
    /// <summary>One player's deterministic starting-base plan.</summary>
    internal sealed class StartingBasePlan
    {
        public long Owner;
        public int Team;
        /// <summary>Footprint top-left cells (construction yard, power plant, refinery).</summary>
        public int CyX, CyZ, PowerX, PowerZ, RefineryX, RefineryZ;
        public WorldPosition Exit;
    }

    /// <summary>Deterministic starting-base planning; the occupied grid is never mutated. Anchored on the team base
    /// site, the base footprints fit within a bounded search and jointly leave one connected approach region
    /// touching every player's exit and at least one ore field.</summary>
    internal static class StartingBasePlanner
    {
        private const int MaxSearchRadius = 24;

        /// <summary>Plans every participating roster entry with a team at the map's team base site.
        /// Returns <c>null</c> when some base cannot fit within the bounded search, so the caller skips placement for
        /// the match.</summary>
        public static List<StartingBasePlan> Plan(
            MapBlueprint blueprint, OccupancyGrid grid, IReadOnlyList<RosterEntry> participants)
        {
            var width = grid.GridWidth;
            var height = grid.GridHeight;
            var reserved = new HashSet<int>();
            var resources = new HashSet<int>();
            foreach (var field in blueprint.ResourceFields)
                resources.Add(field.CellZ * width + field.CellX);

            var cy = BuildingDefinitions.Get("ConstructionYard");
            var power = BuildingDefinitions.Get("PowerPlant");
            var refinery = BuildingDefinitions.Get("Refinery");

            var roster = new List<RosterEntry>();
            foreach (var entry in participants)
                if (entry != null && entry.Participating && entry.Team > 0) roster.Add(entry);
            // Sorting by owner fixes the planning order, so earlier owners claim cells first and
            // the same roster always yields the same plans.
            roster.Sort((a, b) => a.Owner.CompareTo(b.Owner));

            var plans = new List<StartingBasePlan>();
            foreach (var entry in roster)
            {
                BaseSite? site = null;
                foreach (var candidate in blueprint.BaseSites)
                    if (candidate.TeamId == entry.Team) { site = candidate; break; }
                // A team with no base site in the blueprint aborts planning for the whole match,
                // not just that player.
                if (site == null) return null;
                var position = site.Value.Position;
                // Clamping just inside the map keeps a site on the far edge from converting to a
                // cell one past the grid.
                if (!grid.WorldToCell(
                        System.Math.Min(position.X, grid.MapWidth - 1e-6), System.Math.Min(position.Z, grid.MapHeight - 1e-6),
                        out var anchorX, out var anchorZ))
                    return null;
                // The base grows inward, away from the nearest map edges: construction yard on the anchor block,
                // the power plant five cells inward along X, the refinery five cells inward along Z.
                int inward = position.X < grid.MapWidth / 2.0 ? 1 : -1;
                int inwardZ = position.Z < grid.MapHeight / 2.0 ? 1 : -1;
                int[] coords = null;
                HashSet<int> footprint = null;
                // Rings grow outward from the anchor, and only perimeter cells of each ring are
                // tried, so the first fit is the closest one. With a radius of 24 the search
                // covers a 49 by 49 cell square.
                for (int radius = 0; radius <= MaxSearchRadius && footprint == null; radius++)
                    for (int dx = -radius; dx <= radius && footprint == null; dx++)
                        for (int dz = -radius; dz <= radius && footprint == null; dz++)
                        {
                            // Skips interior offsets that an earlier, smaller ring already tested.
                            if (System.Math.Abs(dx) != radius && System.Math.Abs(dz) != radius) continue;
                            footprint = TryOrigin(
                                anchorX + dx, anchorZ + dz, inward, inwardZ, out coords, cy, power, refinery,
                                grid, reserved, resources, width);
                        }
                if (footprint == null) return null;
                // Reserving this base's cells makes later players' footprints, margins, exits and
                // the reachability search route around it.
                foreach (var cell in footprint) reserved.Add(cell);
                plans.Add(new StartingBasePlan
                {
                    Owner = entry.Owner, Team = entry.Team,
                    CyX = coords[0], CyZ = coords[1],
                    PowerX = coords[2], PowerZ = coords[3],
                    RefineryX = coords[4], RefineryZ = coords[5],
                });
            }
            // An empty roster yields null rather than an empty list.
            if (plans.Count == 0) return null;

            // Each exit is the first walkable cell found around the refinery footprint.
            foreach (var plan in plans)
            {
                bool found = false;
                // Scans the ring one cell outside the refinery, plus the footprint itself, which
                // is already reserved and so fails Clear. With a 3 by 3 refinery at (10,10), x and
                // z each run from 9 to 13.
                for (int x = plan.RefineryX - 1; x <= plan.RefineryX + refinery.FootprintX && !found; x++)
                for (int z = plan.RefineryZ - 1; z <= plan.RefineryZ + refinery.FootprintZ && !found; z++)
                {
                    if (!Clear(x, z, grid, reserved, resources, width)) continue;
                    WorldPosition exit = default;
                    if (!grid.CellToWorld(x, z, out exit)) continue;
                    plan.Exit = exit;
                    found = true;
                }
                if (!found) return null;
            }

            // One connected approach region (cardinal BFS over walkable cells) shared by every exit and ore field.
            grid.WorldToCell(plans[0].Exit.X, plans[0].Exit.Z, out var seedX, out var seedZ);
            var reachable = new HashSet<int> { seedZ * width + seedX };
            var queue = new Queue<int>();
            queue.Enqueue(seedZ * width + seedX);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                // Cells are keyed as z * width + x. For example, with a width of 64, cell 130
                // decodes to x = 2, z = 2.
                int cx = cell % width, cz = cell / width;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = cx + (dir == 0 ? 1 : dir == 1 ? -1 : 0);
                    int nz = cz + (dir == 2 ? 1 : dir == 3 ? -1 : 0);
                    if (nx < 0 || nz < 0 || nx >= width || nz >= height) continue;
                    if (!Clear(nx, nz, grid, reserved, resources, width)) continue;
                    if (reachable.Add(nz * width + nx)) queue.Enqueue(nz * width + nx);
                }
            }
            foreach (var plan in plans)
            {
                grid.WorldToCell(plan.Exit.X, plan.Exit.Z, out var ex, out var ez);
                if (!reachable.Contains(ez * width + ex)) return null;
            }
            // Only a field that still holds ore counts. Reaching a single such field is enough to
            // accept all plans.
            foreach (var field in blueprint.ResourceFields)
                if (field.Amount > 0 && reachable.Contains(field.CellZ * width + field.CellX))
                    return plans;
            return null; // no ore is reachable from any base
        }

        private static bool Clear(int x, int z, OccupancyGrid grid, HashSet<int> reserved, HashSet<int> resources, int width)
        {
            // Resource cells are not excluded here, so an exit or the reachability search may pass
            // through ore.
            return grid.IsInBounds(x, z) && grid.IsWalkable(x, z) && !reserved.Contains(z * width + x);
        }

        /// <summary>The footprint cells of the three blocks for one origin (construction yard, power plant, refinery),
        /// or null when any block or its one-cell margin touches a resource field, an unwalkable or previously reserved
        /// cell, or when blocks of the same base overlap.</summary>
        private static HashSet<int> TryOrigin(
            int x, int z, int dx, int dz, out int[] coords,
            BuildingDefinition cy, BuildingDefinition power, BuildingDefinition refinery,
            OccupancyGrid grid, HashSet<int> reserved, HashSet<int> resources, int width)
        {
            // Origins for the three blocks: the power plant is 5 cells along X and the refinery 5
            // cells along Z. For example, an origin of (20,30) moving inward +1/+1 gives (20,30),
            // (25,30) and (20,35).
            coords = new[] { x, z, x + 5 * dx, z, x, z + 5 * dz };
            var definitions = new[] { cy, power, refinery };
            var footprint = new HashSet<int>();
            for (int block = 0; block < 3; block++)
            {
                int bx = coords[block * 2], bz = coords[block * 2 + 1];
                var def = definitions[block];
                // Checks the footprint plus a one-cell margin on every side, so adjacent blocks
                // and bases are never flush against each other.
                for (int cx = bx - 1; cx <= bx + def.FootprintX; cx++)
                    for (int cz = bz - 1; cz <= bz + def.FootprintZ; cz++)
                    {
                        if (!Clear(cx, cz, grid, reserved, resources, width)) return null;
                        if (resources.Contains(cz * width + cx)) return null;
                    }
                for (int cx = bx; cx < bx + def.FootprintX; cx++)
                    for (int cz = bz; cz < bz + def.FootprintZ; cz++)
                        if (!footprint.Add(cz * width + cx)) return null;
            }
            return footprint;
        }
    }
}
