/*
 * Picks up to two clusters of resource cells from a map blueprint and returns their cell keys in
 * sorted order. Each cluster is seeded at the resource cell farthest from every base site, and
 * later seeds must keep a minimum distance from earlier ones. Each seed then grows outward through
 * adjacent resource cells. Ties are broken by cell key, so the same blueprint always gives the
 * same selection.
 */
using System;
using System.Collections.Generic;

namespace QuariRen.Core
{
    public static class BlueTiberium
    {
        /// <summary>
        /// Row-major key; for example, x 3, z 2 and width 10 give 23. Select and Grow recover x and
        /// z with % and /, which works for 0 ≤ x &lt; width.
        /// </summary>
        public static int CellKey(int cellX, int cellZ, int gridWidth)
        {
            return cellZ * gridWidth + cellX;
        }

        public static IReadOnlyCollection<int> Select(MapBlueprint blueprint)
        {
            var result = new SortedSet<int>();
            if (blueprint == null || blueprint.ResourceFields == null || blueprint.ResourceFields.Count == 0)
                return result;

            int gw = blueprint.GridWidth;
            double gs = blueprint.GridSize;

            // Duplicate fields at the same cell collapse into one key.
            var cells = new HashSet<int>();
            foreach (var f in blueprint.ResourceFields)
                cells.Add(CellKey(f.CellX, f.CellZ, gw));

            var seedCandidates = new List<KeyValuePair<int, double>>(cells.Count);
            foreach (var key in cells)
            {
                // This is the cell centre in world units; for example, key 23 with width 10 and
                // size 4 gives wx 14 and wz 10.
                double wx = (key % gw + 0.5) * gs;
                double wz = (key / gw + 0.5) * gs;
                // Holds the squared distance to the nearest base site.
                double d = double.MaxValue;
                if (blueprint.BaseSites != null)
                {
                    foreach (var bs in blueprint.BaseSites)
                    {
                        double dx = wx - bs.Position.X;
                        double dy = wz - bs.Position.Z;
                        d = Math.Min(d, dx * dx + dy * dy);
                    }
                }
                // With no base sites, every distance is zero, so the ordering falls back to
                // ascending key.
                if (blueprint.BaseSites == null || blueprint.BaseSites.Count == 0) d = 0.0;
                seedCandidates.Add(new KeyValuePair<int, double>(key, d));
            }

            // Sorts from the farthest distance to the nearest, with equal distances in ascending
            // key order.
            seedCandidates.Sort(delegate(KeyValuePair<int, double> a, KeyValuePair<int, double> b)
            {
                if (a.Value == b.Value) return a.Key.CompareTo(b.Key);
                return b.Value.CompareTo(a.Value);
            });

            var seeds = new List<int>();
            // A separation of 48 world units is squared so it can be compared with the squared
            // offsets between seed cells.
            double minSeparation = 48.0 * 48.0;

            for (int i = 0; i < seedCandidates.Count && seeds.Count < 2; i++)
            {
                var seed = seedCandidates[i].Key;
                // Cells already taken into an earlier seed's cluster cannot start a new one.
                if (result.Contains(seed)) continue;
                bool far = true;
                foreach (var existing in seeds)
                {
                    double dx = (seed % gw - existing % gw) * gs;
                    double dz = (seed / gw - existing / gw) * gs;
                    if (dx * dx + dz * dz < minSeparation) { far = false; break; }
                }
                if (!far) continue;
                seeds.Add(seed);
                Grow(seed, cells, result, gw, blueprint.GridHeight);
            }

            return result;
        }

        /// <summary>
        /// This is a breadth-first walk over 4-connected resource cells inside the grid bounds. It
        /// stops after six cells are newly added to the result. Cells that are already present do
        /// not count toward the six but are still expanded.
        /// </summary>
        static void Grow(int seed, HashSet<int> cells, SortedSet<int> result, int gw, int gh)
        {
            var queue = new Queue<int>();
            var visited = new HashSet<int>();
            visited.Add(seed);
            queue.Enqueue(seed);
            int grown = 0;

            while (queue.Count > 0 && grown < 6)
            {
                var key = queue.Dequeue();
                if (result.Add(key)) grown++;

                int cx = key % gw;
                int cz = key / gw;
                for (int dir = 0; dir < 4; dir++)
                {
                    int nx = cx + (dir == 0 ? 1 : dir == 1 ? -1 : 0);
                    int nz = cz + (dir == 2 ? 1 : dir == 3 ? -1 : 0);
                    if (nx < 0 || nz < 0 || nx >= gw || nz >= gh) continue;
                    int nkey = CellKey(nx, nz, gw);
                    if (!cells.Contains(nkey)) continue;
                    if (!visited.Add(nkey)) continue;
                    queue.Enqueue(nkey);
                }
            }
        }
    }
}
