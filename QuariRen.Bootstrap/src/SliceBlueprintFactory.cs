/*
 * Generates the temperate map blueprint deterministically from a seed: two bases mirrored through
 * the map centre, rocks placed in mirrored pairs, ore fields grown by random walks, and an air
 * cruise height raised to clear the rocks. All randomness comes from one Random seeded with the
 * seed, so the order of rng draws fixes the layout, and reordering any draw changes the map a
 * given seed produces. Rocks mark grid cells in a blocked set that field growth then avoids, so
 * rocks must be placed before fields; a shared taken set keeps fields from overlapping. Grid cells
 * are keyed as z * gridWidth + x.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using System.Globalization;

namespace QuariRen.Bootstrap
{
    /// <summary>
    /// Temperate slice: two symmetric bases, mirrored rock blocks, ore fields,
    /// and air clearance above the blockers.
    /// </summary>
    public static class SliceBlueprintFactory
    {
        /// <summary>
        /// Algorithm and revision are recorded in the blueprint's provenance together with the
        /// seed.
        /// </summary>
        public const string Algorithm = "CC.Bootstrap.SliceBlueprintFactory";
        public const string AlgorithmRevision = "1";
        public const double SpawnMargin = 96;
        public const double SpawnAngleRadians = 3.9269908169872414;
        public const double RockHeight = 14;

        public static MapBlueprint CreateTemperate(int seed)
        {
            // A negative seed is rejected; zero is accepted.
            if (seed < 0) throw new ArgumentOutOfRangeException(nameof(seed));
            var definition = GameDefinition.Default;
            double width = definition.MapWidth, height = definition.MapHeight;
            double gridSize = definition.GridSize;
            // Floor drops any partial cell at the edge; for example, a width of 1000 with a grid
            // size of 24 gives 41 columns.
            int gridWidth = (int)Math.Floor(width / gridSize);
            int gridHeight = (int)Math.Floor(height / gridSize);
            var rng = new Random(seed);

            // Two opposite base positions derived from the authored spawn angle.
            double centreX = width / 2, centreZ = height / 2;
            // The radius is 36% of the shorter side. Base B is A reflected through the centre
            // before clamping, and clamping keeps both bases at least SpawnMargin from every edge.
            // For example, a 1000-wide map gives a radius of 360.
            double radius = Math.Min(width, height) * 0.36;
            double ax = Clamp(centreX + Math.Cos(SpawnAngleRadians) * radius, SpawnMargin, width  - SpawnMargin);
            double az = Clamp(centreZ + Math.Sin(SpawnAngleRadians) * radius, SpawnMargin, height - SpawnMargin);
            double bx = Clamp(centreX - Math.Cos(SpawnAngleRadians) * radius, SpawnMargin, width  - SpawnMargin);
            double bz = Clamp(centreZ - Math.Sin(SpawnAngleRadians) * radius, SpawnMargin, height - SpawnMargin);
            var spawns = new[] { new WorldPosition(ax, 0, az), new WorldPosition(bx, 0, bz) };

            // Base plate - one apron per base.
            double apron = BiomeDefinitions.BaseApronSize;
            var baseSites = new List<BaseSite>
            {
                new BaseSite(1, spawns[0], apron),
                new BaseSite(2, spawns[1], apron)
            };

            var obstacles = new List<ObstacleGeometry>();
            var blocked = new HashSet<int>();

            // 8 rock blocks, mirrored through the map centre; never inside a
            // spawn's safe zone.
            for (int r = 0; r < 8; r++)
            {
                // x is drawn only from the left part of the map, up to width/2 - 60, so the
                // mirrored copy lands on the right. Random.Next excludes its upper bound, which is
                // why 1 is added.
                int x = rng.Next(80, (int)Math.Floor(width / 2) - 60 + 1);
                int z = rng.Next(80, (int)height - 80 + 1);
                // A candidate within 130 of a spawn skips the iteration before the sizes are
                // drawn, so at most 16 rocks are placed.
                if (DistanceToSpawns(spawns, x, z) <= 130) continue;
                // Both sides are drawn from 18 to 32 inclusive, and the mirrored copy reuses them.
                int sx = rng.Next(18, 33), sz = rng.Next(18, 33);
                TryAddRock(obstacles, blocked, spawns, "rock_" + r + "_a", x, z, sx, sz, gridSize, gridWidth, gridHeight);
                // TryAddRock may reject either copy on its own, so a pair can end up as a single
                // rock.
                TryAddRock(obstacles, blocked, spawns, "rock_" + r + "_b", width - x, height - z, sx, sz, gridSize, gridWidth, gridHeight);
            }

            // Ore fields: two near each base, then two either side of the map centre.
            var resources = new List<ResourceFieldCell>();
            var taken = new HashSet<int>();
            var resourceDefinition = ResourceDefinitions.Default;
            int fieldCellCount = resourceDefinition.TiberiumFieldCellCount;
            foreach (var spawn in spawns)
            {
                // dx and dz are the signs of the direction from the spawn toward the centre.
                int dx = centreX - spawn.X >= 0 ? 1 : -1, dz = centreZ - spawn.Z >= 0 ? 1 : -1;
                // Tangent offsets spread the two fields around each base.
                int tangentX = -dz, tangentZ = dx;
                double gold1X = spawn.X + tangentX * 70 + dx * 70, gold1Z = spawn.Z + tangentZ * 70 + dz * 70;
                Field(resources, taken, blocked, spawns, rng, (int)Math.Floor(gold1X / gridSize), (int)Math.Floor(gold1Z / gridSize), fieldCellCount, resourceDefinition.TiberiumPerCell, gridSize, gridWidth, gridHeight);
                double gold2X = spawn.X - tangentX * 75 + dx * 40, gold2Z = spawn.Z - tangentZ * 75 + dz * 40;
                Field(resources, taken, blocked, spawns, rng, (int)Math.Floor(gold2X / gridSize), (int)Math.Floor(gold2Z / gridSize), fieldCellCount, resourceDefinition.TiberiumPerCell, gridSize, gridWidth, gridHeight);
            }
            int mx = (int)Math.Floor(centreX / gridSize), mz = (int)Math.Floor(centreZ / gridSize);
            // Each centre field gets 1.5 times the cell count, floored (10 becomes 15), and the
            // two start 8 cells either side of the centre cell.
            int centreFieldCellCount = (int)Math.Floor(fieldCellCount * 1.5);
            Field(resources, taken, blocked, spawns, rng, mx - 8, mz, centreFieldCellCount, resourceDefinition.TiberiumPerCell, gridSize, gridWidth, gridHeight);
            Field(resources, taken, blocked, spawns, rng, mx + 8, mz, centreFieldCellCount, resourceDefinition.TiberiumPerCell, gridSize, gridWidth, gridHeight);

            // Air cruise clears the rock height whenever any rock was placed.
            double airCruiseHeight = Math.Max(definition.AirCruiseHeight,
                (obstacles.Count > 0 ? RockHeight : 0) + definition.AirRockClearance);

            return new MapBlueprint("PlayableSlice-Temperate", "temperate", 3L.ToString(CultureInfo.InvariantCulture), "1.1.0", width, height, gridSize,
                airCruiseHeight, baseSites, obstacles, resources,
                new BlueprintProvenance(Algorithm, AlgorithmRevision, "temperate-slice", seed), null);
        }

        private static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;

        /// <summary>
        /// Returns the Euclidean distance to the nearest spawn, or double.MaxValue when there are
        /// no spawns.
        /// </summary>
        private static double DistanceToSpawns(WorldPosition[] spawns, double x, double z)
        {
            double nearest = double.MaxValue;
            foreach (var spawn in spawns)
                nearest = Math.Min(nearest, Math.Sqrt((x - spawn.X) * (x - spawn.X) + (z - spawn.Z) * (z - spawn.Z)));
            return nearest;
        }

        private static void TryAddRock(List<ObstacleGeometry> obstacles, ISet<int> blocked, WorldPosition[] spawns,
            string name, double x, double z, int sx, int sz, double gridSize, int gridWidth, int gridHeight)
        {
            // The rock is rejected when its centre lies within an axis-aligned box around any
            // spawn, 80 units plus half the rock's size on each axis.
            foreach (var spawn in spawns)
                if (Math.Abs(x - spawn.X) <= 80 + sx / 2.0 && Math.Abs(z - spawn.Z) <= 80 + sz / 2.0) return;
            obstacles.Add(new ObstacleGeometry(ObstacleKind.Rock, name, x, z, sx, sz, RockHeight, 0, true));
            // The blocked range starts one extra cell below the rock's lower bounds, and Ceiling
            // can include the next cell at the upper end; the loops clamp the range to the grid.
            int minX = (int)Math.Floor((x - sx * 0.5) / gridSize) - 1, maxX = (int)Math.Ceiling((x + sx * 0.5) / gridSize);
            int minZ = (int)Math.Floor((z - sz * 0.5) / gridSize) - 1, maxZ = (int)Math.Ceiling((z + sz * 0.5) / gridSize);
            for (int cz = Math.Max(0, minZ); cz <= Math.Min(gridHeight - 1, maxZ); cz++)
                for (int cx = Math.Max(0, minX); cx <= Math.Min(gridWidth - 1, maxX); cx++)
                    blocked.Add(cz * gridWidth + cx);
        }

        private static void Field(List<ResourceFieldCell> resources, ISet<int> taken, ISet<int> blocked,
            WorldPosition[] spawns, Random rng, int startX, int startZ, int cellCount, double perCell,
            double gridSize, int gridWidth, int gridHeight)
        {
            // Grows a field by a random walk from the start cell. The guard caps the walk at
            // cellCount * 14 steps, so a field can end up with fewer cells than asked for; steps
            // taken off the grid still count.
            int added = 0, guard = 0, x = startX, z = startZ;
            while (added < cellCount && guard++ < cellCount * 14)
            {
                if (x >= 0 && z >= 0 && x < gridWidth && z < gridHeight)
                {
                    int key = z * gridWidth + x;
                    double cx = (x + 0.5) * gridSize, cz = (z + 0.5) * gridSize;
                    // A cell is accepted only when it is free of rocks and other fields and its
                    // centre is more than 55 units from every spawn.
                    if (!blocked.Contains(key) && !taken.Contains(key) && DistanceToSpawns(spawns, cx, cz) > 55)
                    {
                        taken.Add(key);
                        resources.Add(new ResourceFieldCell(x, z, perCell, perCell));
                        added++;
                    }
                }
                // Next(1, 5) returns 1 to 4, giving four equally likely directions for the next
                // step.
                switch (rng.Next(1, 5)) { case 1: x++; break; case 2: x--; break; case 3: z++; break; default: z--; break; }
            }
        }
    }
}
