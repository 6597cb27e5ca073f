/*
 * Turns a map blueprint plus walkable and water grids into a list of road polylines in world X/Z
 * coordinates. Build first snaps bases, flood-filled resource clusters, a map-centre hub and
 * optional waypoints onto accessible cells, then decides which node pairs to join. It routes each
 * pair over the grid with A* and straightens and rounds the result. All road searches share one
 * set of per-cell arrays, which a search stamp resets instead of clearing them. The order in which
 * pairs are added decides which roads survive the road cap and the shared expansion budget.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Host-side, deterministic procedural road network description. Assembles an
    /// off-road organic network that reads as if constructed without imposing
    /// strict Manhattan / railway architectures.
    ///
    /// Rules & Scope:
    /// 1. Base-to-hub corridors: each base spawn is joined to a hub snapped near the map centre.
    /// 2. Base-to-resource corridors: each base is connected to its two closest resource clusters.
    /// 3. Resource-to-base corridors: each resource cluster is joined to its closest base.
    /// 4. Extra waypoints are each joined to their closest network node.
    /// At most MaxRoads roads are built.
    /// 
    /// Pathfinding runs an 8-neighbour A* search with an octile heuristic over walkable cells,
    /// with a higher step cost next to shores and a small turn penalty (straighter but
    /// visibly wandering), then two Chaikin corner-cutting passes (each road capped at 512 points).
    /// Water cells are always avoided.
    /// </summary>
    public static class MapRoadNetwork
    {
        /// <summary>
        /// Cap on the number of edges TryAddEdge accepts. Edges past this count are dropped
        /// silently in whatever step they arise, so later steps (cluster-to-base, waypoints) are
        /// the first to lose roads.
        /// </summary>
        public const int MaxRoads = 48;
        /// <summary>
        /// A road whose smoothed point count exceeds this is cut down to this many points. Its
        /// final point is still set to the goal cell centre.
        /// </summary>
        public const int MaxPointsPerRoad = 512;
        public const int MaxExpandedNodes = 200000; // Up to 200,000 expanded nodes across all road searches

        /// <summary>
        /// Diagonal step length in tile units, used both as the diagonal move cost and inside the
        /// octile heuristic.
        /// </summary>
        private const float Sqrt2 = 1.41421356f;

        /// <param name="extraWaypoints">Optional world-space (X,Z) control points. Each snaps to the
        /// nearest walkable cell within six tiles and is joined by a road to the closest base,
        /// resource cluster or hub. Roads never rasterise onto water cells.</param>
        public static List<Vector2[]> Build(MapBlueprint blueprint, bool[] walkable, bool[] water,
                                            IReadOnlyList<Vector2> extraWaypoints)
        {
            // The blueprint supplies grid size, tile size, map extent, bases and resource fields,
            // so nothing can be built without it; water may be null and then counts as no water at
            // all.
            if (blueprint == null)
            {
                throw new ArgumentNullException(nameof(blueprint));
            }

            if (walkable == null)
            {
                throw new ArgumentNullException(nameof(walkable));
            }

            int gridWidth = blueprint.GridWidth;
            int gridHeight = blueprint.GridHeight;
            int totalTiles = gridWidth * gridHeight;

            // Every grid lookup indexes cells as z * gridWidth + x, so both masks must cover
            // exactly gridWidth * gridHeight cells.
            if (walkable.Length != totalTiles)
            {
                throw new ArgumentException("Walkable array length does not match grid dimensions.", nameof(walkable));
            }

            if (water != null && water.Length != totalTiles)
            {
                throw new ArgumentException("Water array length does not match grid dimensions.", nameof(water));
            }

            // tileSize (double) and gridSizeFloat hold the same tile edge length; the double is
            // used to build cell-centre positions and the float to map world positions back to
            // cells.
            double tileSize = blueprint.GridSize;
            float gridSizeFloat = (float)tileSize;

            // Precompute shore-proximity penalty (8-neighbor off-grid or inaccessible neighbor).
            var shoreDistMask = new bool[totalTiles];
            // A cell gets flagged as shore when it is accessible and at least one of its eight
            // neighbours is off the grid or inaccessible. Entering a flagged cell costs four times
            // the normal step during the search, which pushes roads away from coastlines and map
            // edges. Inaccessible cells keep false because the search never enters them.
            for (int z = 0; z < gridHeight; z++)
            {
                int rowOffset = z * gridWidth;
                for (int x = 0; x < gridWidth; x++)
                {
                    int idx = rowOffset + x;
                    if (!IsCellAccessible(idx, walkable, water))
                    {
                        continue;
                    }

                    bool isShoreCell = false;
                    for (int d = 0; d < 8; d++)
                    {
                        int nx = x + DirX[d];
                        int nz = z + DirZ[d];
                        if (nx < 0 || nx >= gridWidth || nz < 0 || nz >= gridHeight ||
                            !IsCellAccessible(nz * gridWidth + nx, walkable, water))
                        {
                            isShoreCell = true;
                            break;
                        }
                    }

                    shoreDistMask[idx] = isShoreCell;
                }
            }

            // Node discovery & Joining logic
            int pointIdCounter = 0;

            // Each candidate takes the next value of pointIdCounter even when snapping fails, so
            // every node id is unique across bases, clusters, hub and waypoints. TryAddEdge relies
            // on that uniqueness for its de-duplication key.
            var baseNodes = new List<Node>();
            if (blueprint.BaseSites != null)
            {
                for (int i = 0; i < blueprint.BaseSites.Count; i++)
                {
                    BaseSite site = blueprint.BaseSites[i];
                    // Vector2.y carries the world Z coordinate throughout this class.
                    Vector2 worldPos = new Vector2((float)site.Position.X, (float)site.Position.Z);
                    if (TrySnapPoint(worldPos, pointIdCounter++, out Node node, walkable, water, gridWidth, gridHeight, gridSizeFloat, tileSize))
                    {
                        baseNodes.Add(node);
                    }
                }
            }

            var resourceClusterNodes = new List<Node>();
            if (blueprint.ResourceFields != null && blueprint.ResourceFields.Count > 0)
            {
                // Listing a resource cell more than once collapses to one entry here, so it counts
                // once in its cluster's centroid.
                var resourceCellsSet = new HashSet<int>();
                for (int i = 0; i < blueprint.ResourceFields.Count; i++)
                {
                    ResourceFieldCell field = blueprint.ResourceFields[i];
                    resourceCellsSet.Add(field.CellZ * gridWidth + field.CellX);
                }

                var queue = new Queue<int>();
                for (int i = 0; i < blueprint.ResourceFields.Count; i++)
                {
                    ResourceFieldCell seedField = blueprint.ResourceFields[i];
                    int seedIdx = seedField.CellZ * gridWidth + seedField.CellX;

                    // A seed starts a new cluster only if an earlier flood has not already taken
                    // it. The breadth-first flood then removes every 8-connected resource cell it
                    // reaches, so each cell lands in exactly one cluster.
                    if (resourceCellsSet.Remove(seedIdx))
                    {
                        queue.Enqueue(seedIdx);

                        double clusterSumX = 0.0;
                        double clusterSumZ = 0.0;
                        int clusterCount = 0;

                        while (queue.Count > 0)
                        {
                            int currentIdx = queue.Dequeue();
                            int cx = currentIdx % gridWidth;
                            int cz = currentIdx / gridWidth;
                            clusterSumX += cx;
                            clusterSumZ += cz;
                            clusterCount++;

                            for (int d = 0; d < 8; d++)
                            {
                                int nx = cx + DirX[d];
                                int nz = cz + DirZ[d];
                                if (nx >= 0 && nx < gridWidth && nz >= 0 && nz < gridHeight)
                                {
                                    int nIdx = nz * gridWidth + nx;
                                    if (resourceCellsSet.Remove(nIdx))
                                    {
                                        queue.Enqueue(nIdx);
                                    }
                                }
                            }
                        }

                        // The centroid is the mean cell coordinate shifted to the cell centre.
                        // Example: cells (2,3), (3,3), (4,4) give a mean of (3, 3.333), so the
                        // centre lies at (3.5, 3.833) times tileSize. That point need not be a
                        // resource cell or walkable, so it is snapped like any other node.
                        float meanWorldX = (float)(((clusterSumX / clusterCount) + 0.5) * tileSize);
                        float meanWorldZ = (float)(((clusterSumZ / clusterCount) + 0.5) * tileSize);
                        var clusterCenter = new Vector2(meanWorldX, meanWorldZ);

                        if (TrySnapPoint(clusterCenter, pointIdCounter++, out Node clusterNode, walkable, water, gridWidth, gridHeight, gridSizeFloat, tileSize))
                        {
                            resourceClusterNodes.Add(clusterNode);
                        }
                    }
                }
            }

            // The hub target is the centre of the map's world extent. If no accessible cell lies
            // within six tiles of it, hasCenter is false and both the hub links and the hub as a
            // waypoint target are skipped.
            Vector2 centerTarget = new Vector2((float)(blueprint.MapWidth * 0.5), (float)(blueprint.MapHeight * 0.5));
            bool hasCenter = TrySnapPoint(centerTarget, pointIdCounter++, out Node hubNode, walkable, water, gridWidth, gridHeight, gridSizeFloat, tileSize);

            // Extra waypoints, each later joined to its closest network node.
            var baseWaypointNodes = new List<Node>();
            if (extraWaypoints != null)
            {
                for (int i = 0; i < extraWaypoints.Count; i++)
                {
                    if (TrySnapPoint(extraWaypoints[i], pointIdCounter++, out Node waypointNode,
                                     walkable, water, gridWidth, gridHeight, gridSizeFloat, tileSize))
                    {
                        baseWaypointNodes.Add(waypointNode);
                    }
                }
            }

            // Waypoints are not in allNodes, so a waypoint can attach only to a base, a cluster or
            // the hub, never to another waypoint. The extra slot of capacity is for the hub.
            var allNodes = new List<Node>(baseNodes.Count + resourceClusterNodes.Count + 1);
            allNodes.AddRange(baseNodes);
            allNodes.AddRange(resourceClusterNodes);
            if (hasCenter)
            {
                allNodes.Add(hubNode);
            }

            // Edge logic
            var edges = new List<Edge>(MaxRoads);
            // Holds one key per unordered node pair so that a pair found by several steps
            // (typically in both B and B2) gets only one road.
            var seenPairs = new HashSet<long>();

            // Step A: Add Base -> Center segments
            if (hasCenter)
            {
                for (int i = 0; i < baseNodes.Count; i++)
                {
                    TryAddEdge(baseNodes[i], hubNode, edges, seenPairs);
                }
            }

            // Step B: Add Base -> two closest resource clusters
            for (int i = 0; i < baseNodes.Count; i++)
            {
                Node baseNode = baseNodes[i];
                // Runs a single pass that keeps the best and second-best squared distances. When a
                // new best appears, the old best moves down to second place along with its flag,
                // so hasTwo becomes true only once two clusters have been seen. A cluster exactly
                // as far as the current best goes to the second slot.
                Node closestClusterOne = default;
                Node closestClusterTwo = default;
                float bestDistSqr = float.MaxValue;
                float secondBestDistSqr = float.MaxValue;
                bool hasOne = false;
                bool hasTwo = false;

                for (int j = 0; j < resourceClusterNodes.Count; j++)
                {
                    Node clusterNode = resourceClusterNodes[j];
                    float distSqr = (baseNode.Pos - clusterNode.Pos).sqrMagnitude;

                    if (distSqr < bestDistSqr)
                    {
                        secondBestDistSqr = bestDistSqr;
                        closestClusterTwo = closestClusterOne;
                        hasTwo = hasOne;

                        bestDistSqr = distSqr;
                        closestClusterOne = clusterNode;
                        hasOne = true;
                    }
                    else if (distSqr < secondBestDistSqr)
                    {
                        secondBestDistSqr = distSqr;
                        closestClusterTwo = clusterNode;
                        hasTwo = true;
                    }
                }

                if (hasOne)
                {
                    TryAddEdge(baseNode, closestClusterOne, edges, seenPairs);
                }

                if (hasTwo)
                {
                    TryAddEdge(baseNode, closestClusterTwo, edges, seenPairs);
                }
            }

            // Step B2: Join each resource cluster to its closest base.
            for (int i = 0; i < resourceClusterNodes.Count; i++)
            {
                Node clusterNode = resourceClusterNodes[i];
                Node closestBase = default;
                float bestDistSqr = float.MaxValue;
                bool hasBase = false;

                // The first base with the strictly smallest squared distance wins a tie. With no
                // bases, hasBase stays false and the cluster gets no road here.
                for (int j = 0; j < baseNodes.Count; j++)
                {
                    float distSqr = (clusterNode.Pos - baseNodes[j].Pos).sqrMagnitude;
                    if (distSqr < bestDistSqr)
                    {
                        bestDistSqr = distSqr;
                        closestBase = baseNodes[j];
                        hasBase = true;
                    }
                }

                if (hasBase)
                {
                    TryAddEdge(clusterNode, closestBase, edges, seenPairs);
                }
            }

            // Step C: Attach each extra waypoint to its closest network node.
            for (int i = 0; i < baseWaypointNodes.Count; i++)
            {
                Node waypointNode = baseWaypointNodes[i];
                Node closestNetworkNode = default;
                float bestDistSqr = float.MaxValue;
                bool hasNetworkNode = false;

                // The closest candidate is judged by straight-line world distance, not by path
                // length around water.
                for (int j = 0; j < allNodes.Count; j++)
                {
                    float distSqr = (waypointNode.Pos - allNodes[j].Pos).sqrMagnitude;
                    if (distSqr < bestDistSqr)
                    {
                        bestDistSqr = distSqr;
                        closestNetworkNode = allNodes[j];
                        hasNetworkNode = true;
                    }
                }

                if (hasNetworkNode)
                {
                    TryAddEdge(waypointNode, closestNetworkNode, edges, seenPairs);
                }
            }

            // Path expansion
            int expandedNodes = totalTiles;
            // The arrays are indexed by cell and allocated once for all searches. The heap is
            // 1-based (slot 0 unused), hence one extra entry. heapPos holds a cell's heap slot,
            // with 0 meaning not currently open. stamp records which search last touched a cell,
            // so values from earlier searches count as unvisited without any clearing.
            var heap = new int[expandedNodes + 1];
            var heapPos = new int[expandedNodes];
            var dist = new float[expandedNodes];
            var fScore = new float[expandedNodes];
            var parent = new int[expandedNodes];
            var parentDir = new sbyte[expandedNodes];
            var stamp = new int[expandedNodes];

            int searchId = 0;
            int expandedTotal = 0;

            // Edges whose search fails, or that never run, add nothing. Entries in the result
            // therefore do not line up one-to-one with edges.
            var roadPaths = new List<Vector2[]>(edges.Count);

            // Octile distance heuristic
            float OctileDist(int x1, int z1, int x2, int z2)
            {
                // Octile distance counts the shared span as diagonal moves and the rest as
                // straight ones. Example: dx = 5, dz = 2 gives 3 + 1.414 * 2 ≈ 5.83. No step costs
                // less than this, because the shore multiplier is at least 1 and the turn penalty
                // is never negative.
                int dx = Math.Abs(x1 - x2);
                int dz = Math.Abs(z1 - z2);
                return dx > dz ? (dx - dz + Sqrt2 * dz) : (dz - dx + Sqrt2 * dx);
            }

            for (int e = 0; e < edges.Count; e++)
            {
                // expandedTotal is never reset between edges. Once the budget is spent, this edge
                // and every later one get no road, so edges added earlier in the steps above have
                // priority.
                if (expandedTotal >= MaxExpandedNodes)
                {
                    break;
                }

                Edge edge = edges[e];
                int startIdx = edge.From.CellZ * gridWidth + edge.From.CellX;
                int goalIdx = edge.To.CellZ * gridWidth + edge.To.CellX;

                // Two distinct nodes can snap to the same cell, which would give a zero-length
                // road.
                if (startIdx == goalIdx)
                {
                    continue;
                }

                // Raising searchId makes every stamp from earlier searches stale, which starts
                // this search on a logically empty grid.
                searchId++;
                int heapCount = 1;
                heap[1] = startIdx;
                heapPos[startIdx] = 1;
                stamp[startIdx] = searchId;
                dist[startIdx] = 0f;
                // parentDir of -1 on the start cell means the first step from it never pays a turn
                // penalty.
                fScore[startIdx] = OctileDist(edge.From.CellX, edge.From.CellZ, edge.To.CellX, edge.To.CellZ);
                parent[startIdx] = -1;
                parentDir[startIdx] = -1;

                bool found = false;

                while (heapCount > 0)
                {
                    // A search cut off here leaves found false, so the partial path is discarded
                    // instead of emitted.
                    if (expandedTotal >= MaxExpandedNodes)
                    {
                        break;
                    }

                    // Pops the root: the cell moves to closed (heapPos 0), and the last heap entry
                    // fills the root and sinks to restore heap order. A closed cell is never
                    // reopened, because the update branch below requires heapPos > 0.
                    int u = heap[1];
                    heapPos[u] = 0;
                    heap[1] = heap[heapCount--];
                    if (heapCount > 0)
                    {
                        heapPos[heap[1]] = 1;
                        SiftDownHeap(1, heap, heapPos, fScore, dist, heapCount);
                    }

                    expandedTotal++;

                    // The goal test runs on pop, not on push, so the goal is accepted only once it
                    // has the lowest f-score in the open list.
                    if (u == goalIdx)
                    {
                        found = true;
                        break;
                    }

                    int currentX = u % gridWidth;
                    int currentZ = u / gridWidth;
                    int uParentDir = parentDir[u];

                    // Directions 0 to 3 are the four orthogonal moves and 4 to 7 the diagonals;
                    // the step cost and the corner-cut check below both rely on that split.
                    for (int dir = 0; dir < 8; dir++)
                    {
                        int nx = currentX + DirX[dir];
                        int nz = currentZ + DirZ[dir];

                        if (nx < 0 || nx >= gridWidth || nz < 0 || nz >= gridHeight)
                        {
                            continue;
                        }

                        int neighborIdx = nz * gridWidth + nx;
                        if (!IsCellAccessible(neighborIdx, walkable, water))
                        {
                            continue;
                        }

                        // Corner-cut check for diagonals
                        if (dir >= 4)
                        {
                            // A diagonal is allowed only when both orthogonal cells it passes
                            // between are accessible, so roads never squeeze diagonally between
                            // two blocked cells.
                            if (!IsCellAccessible(currentZ * gridWidth + nx, walkable, water) ||
                                !IsCellAccessible(nz * gridWidth + currentX, walkable, water))
                            {
                                continue;
                            }
                        }

                        // Worked cost: a diagonal step into a shore cell that also changes
                        // direction costs 1.414 * 4 + 0.4 ≈ 6.06, while a straight step into an
                        // inland cell in the same direction costs 1. The penalty depends only on
                        // the direction u was entered from.
                        float stepCostBase = dir < 4 ? 1.0f : Sqrt2;
                        float marchMultiplier = shoreDistMask[neighborIdx] ? 4.0f : 1.0f;
                        float turnPenalty = (uParentDir >= 0 && uParentDir != dir) ? 0.4f : 0.0f;
                        float stepCost = stepCostBase * marchMultiplier + turnPenalty;

                        float tentativeDist = dist[u] + stepCost;
                        int neighborStamp = stamp[neighborIdx];

                        // A stale stamp means this search has not touched the neighbour yet, so
                        // all of its fields are overwritten before it is pushed.
                        if (neighborStamp != searchId)
                        {
                            stamp[neighborIdx] = searchId;
                            dist[neighborIdx] = tentativeDist;
                            fScore[neighborIdx] = tentativeDist + OctileDist(nx, nz, edge.To.CellX, edge.To.CellZ);
                            parent[neighborIdx] = u;
                            parentDir[neighborIdx] = (sbyte)dir;

                            heap[++heapCount] = neighborIdx;
                            heapPos[neighborIdx] = heapCount;
                            SiftUpHeap(heapCount, heap, heapPos, fScore, dist);
                        }
                        else if (heapPos[neighborIdx] > 0 && tentativeDist < dist[neighborIdx])
                        {
                            dist[neighborIdx] = tentativeDist;
                            fScore[neighborIdx] = tentativeDist + OctileDist(nx, nz, edge.To.CellX, edge.To.CellZ);
                            parent[neighborIdx] = u;
                            parentDir[neighborIdx] = (sbyte)dir;
                            SiftUpHeap(heapPos[neighborIdx], heap, heapPos, fScore, dist);
                        }
                    }
                }

                if (found)
                {
                    // Reconstruct path
                    var pathCells = new List<int>();
                    // Following parent links from the goal stops at the start, whose parent is -1.
                    // The reverse then yields start-to-goal order.
                    int cell = goalIdx;
                    while (cell != -1)
                    {
                        pathCells.Add(cell);
                        cell = parent[cell];
                    }

                    pathCells.Reverse();

                    var worldPath = new List<Vector2>(pathCells.Count);
                    for (int i = 0; i < pathCells.Count; i++)
                    {
                        int idx = pathCells[i];
                        // Each cell index becomes its cell-centre world position, using the same
                        // +0.5 offset as snapped nodes, so the path's ends match the node
                        // positions exactly.
                        float wx = (float)(((idx % gridWidth) + 0.5) * tileSize);
                        float wz = (float)(((idx / gridWidth) + 0.5) * tileSize);
                        worldPath.Add(new Vector2(wx, wz));
                    }

                    // Collinear vertex removal
                    var simplifiedPath = new List<Vector2>(worldPath.Count);
                    if (worldPath.Count <= 2)
                    {
                        simplifiedPath.AddRange(worldPath);
                    }
                    else
                    {
                        simplifiedPath.Add(worldPath[0]);
                        for (int i = 1; i < worldPath.Count - 1; i++)
                        {
                            // Each vertex is compared against the last vertex kept, not the raw
                            // predecessor, so a long straight run collapses to its two ends. A
                            // vertex is kept when the direction turns (non-zero cross product) or
                            // reverses (dot ≤ 0). Example: kept (0.5,0.5), then (1.5,0.5), then
                            // (2.5,0.5) gives cross 0 and dot 1, so (1.5,0.5) is dropped.
                            Vector2 prev = simplifiedPath[simplifiedPath.Count - 1];
                            Vector2 curr = worldPath[i];
                            Vector2 next = worldPath[i + 1];

                            float cross = (curr.x - prev.x) * (next.y - curr.y) - (curr.y - prev.y) * (next.x - curr.x);
                            float dot = (curr.x - prev.x) * (next.x - curr.x) + (curr.y - prev.y) * (next.y - curr.y);
                            if (Mathf.Abs(cross) >= 0.0001f || dot <= 0.0f)
                            {
                                simplifiedPath.Add(curr);
                            }
                        }

                        simplifiedPath.Add(worldPath[worldPath.Count - 1]);
                    }

                    // Corner smoothing (Chaikin cutting passes)
                    const int smoothingPasses = 2;
                    var currentPath = simplifiedPath;
                    for (int pass = 0; pass < smoothingPasses; pass++)
                    {
                        // A straight two-point road is left as is. After one pass there are at
                        // least six points, so the second pass always runs once the first has.
                        if (currentPath.Count < 3)
                        {
                            break;
                        }

                        // Each pass keeps both endpoints and replaces every segment with points at
                        // one quarter and three quarters along it, so n points become 2n. Example:
                        // 3 points become 6, then 12. Corners are rounded off while the road still
                        // starts and ends on its node cells.
                        var smoothed = new List<Vector2>(currentPath.Count * 2);
                        smoothed.Add(currentPath[0]);

                        for (int i = 0; i < currentPath.Count - 1; i++)
                        {
                            Vector2 pi = currentPath[i];
                            Vector2 piPlus = currentPath[i + 1];

                            smoothed.Add(new Vector2(0.75f * pi.x + 0.25f * piPlus.x, 0.75f * pi.y + 0.25f * piPlus.y));
                            smoothed.Add(new Vector2(0.25f * pi.x + 0.75f * piPlus.x, 0.25f * pi.y + 0.75f * piPlus.y));
                        }

                        smoothed.Add(currentPath[currentPath.Count - 1]);
                        currentPath = smoothed;
                    }

                    if (currentPath.Count > MaxPointsPerRoad)
                    {
                        // The goal is saved before truncation and written over the last kept
                        // point, so a capped road still ends at its destination node.
                        Vector2 terminalGoal = currentPath[currentPath.Count - 1];
                        currentPath.RemoveRange(MaxPointsPerRoad, currentPath.Count - MaxPointsPerRoad);
                        currentPath[MaxPointsPerRoad - 1] = terminalGoal;
                    }

                    roadPaths.Add(currentPath.ToArray());
                }
            }

            return roadPaths;
        }

        /// <summary>
        /// The orthogonal moves come first (+X, +Z, -X, -Z), then the diagonals. The A* code relies
        /// on this order, with dir &lt; 4 meaning a unit step.
        /// </summary>
        private static readonly int[] DirX = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] DirZ = { 0, 1, 0, -1, 1, 1, -1, -1 };

        private static bool IsCellAccessible(int idx, bool[] walkable, bool[] water)
        {
            // A null water array means no cell is water. Callers must pass an index already
            // checked against the grid bounds.
            return walkable[idx] && (water == null || !water[idx]);
        }

        private static bool TrySnapPoint(Vector2 worldPos, int id, out Node snappedNode,
                                         bool[] walkable, bool[] water, int gridWidth, int gridHeight, float gridSize,
                                         double tileSize)
        {
            // Positions outside the grid are clamped to the nearest edge cell before the search,
            // so off-map inputs can still snap.
            int centerX = Mathf.Clamp(Mathf.FloorToInt(worldPos.x / gridSize), 0, gridWidth - 1);
            int centerZ = Mathf.Clamp(Mathf.FloorToInt(worldPos.y / gridSize), 0, gridHeight - 1);

            // Search spiral ring out to 6 tiles radius
            for (int radius = 0; radius <= 6; radius++)
            {
                // Rings are checked outward by Chebyshev radius, and the first ring holding any
                // accessible cell wins even when a farther ring has a cell at a smaller Euclidean
                // offset. Within a ring the smallest squared offset wins. On a tie, the cell found
                // first in the row-by-row scan (dz, then dx, ascending) is kept.
                int bestX = -1;
                int bestZ = -1;
                int bestDistSqr = int.MaxValue;

                for (int dz = -radius; dz <= radius; dz++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        // Only evaluate boundary cells of the spiral ring
                        if (Math.Abs(dx) != radius && Math.Abs(dz) != radius)
                        {
                            continue;
                        }

                        int x = centerX + dx;
                        int z = centerZ + dz;

                        if (x < 0 || x >= gridWidth || z < 0 || z >= gridHeight)
                        {
                            continue;
                        }

                        int idx = z * gridWidth + x;
                        if (!IsCellAccessible(idx, walkable, water))
                        {
                            continue;
                        }

                        int distSqr = dx * dx + dz * dz;
                        if (distSqr < bestDistSqr)
                        {
                            bestDistSqr = distSqr;
                            bestX = x;
                            bestZ = z;
                        }
                    }
                }

                if (bestX >= 0)
                {
                    // The node position is the cell centre, not the raw input, so roads start
                    // exactly on the snapped cell.
                    var pos = new Vector2((float)((bestX + 0.5) * tileSize), (float)((bestZ + 0.5) * tileSize));
                    snappedNode = new Node(id, pos, bestX, bestZ);
                    return true;
                }
            }

            // If no accessible cell lies within radius 6, the caller drops this point entirely.
            snappedNode = default;
            return false;
        }

        private static void TryAddEdge(in Node a, in Node b, List<Edge> edges, HashSet<long> seenPairs)
        {
            // Rejects edges past the road cap, edges joining a node to itself, and edges whose two
            // nodes snapped to the same cell.
            if (edges.Count >= MaxRoads || a.Id == b.Id || (a.CellX == b.CellX && a.CellZ == b.CellZ))
            {
                return;
            }

            // The smaller id fills the high 32 bits and the larger id the low 32 bits, so (a,b)
            // and (b,a) give the same key. Example: ids 3 and 7 give (3 << 32) | 7. The uint cast
            // stops a negative int from sign-extending into the high half.
            long key = a.Id < b.Id
                ? ((long)a.Id << 32) | (uint)b.Id
                : ((long)b.Id << 32) | (uint)a.Id;

            // HashSet.Add returns false for a key already present, so an edge is kept only the
            // first time its pair appears.
            if (seenPairs.Add(key))
            {
                edges.Add(new Edge(a, b));
            }
        }

        private static bool HeapElementLessThan(int a, int b, float[] fScore, float[] dist)
        {
            // Orders open cells by f-score, and on equal f-scores by the smaller cell index. This
            // gives a fixed pop order, so the same inputs always produce the same roads.
            return fScore[a] < fScore[b] || (fScore[a] == fScore[b] && a < b);
        }

        /// <summary>
        /// Moves the entry at slot i toward the root. Parents that rank after it shift down a slot,
        /// and the entry is written once at its final slot. heapPos is updated for every entry
        /// moved so that later updates can find them.
        /// </summary>
        private static void SiftUpHeap(int i, int[] heap, int[] heapPos, float[] fScore, float[] dist)
        {
            int v = heap[i];
            while (i > 1)
            {
                int parent = i >> 1;
                if (!HeapElementLessThan(v, heap[parent], fScore, dist))
                {
                    break;
                }

                heap[i] = heap[parent];
                heapPos[heap[parent]] = i;
                i = parent;
            }

            heap[i] = v;
            heapPos[v] = i;
        }

        private static void SiftDownHeap(int i, int[] heap, int[] heapPos, float[] fScore, float[] dist, int heapCount)
        {
            // Moves the entry at slot i toward the leaves by swapping with the smaller child,
            // which is found with the same ordering rule. It stops when no child ranks before it
            // or no child lies within heapCount.
            int v = heap[i];
            while (true)
            {
                int left = i << 1;
                if (left > heapCount)
                {
                    break;
                }

                int right = left + 1;
                int smallest = left;
                if (right <= heapCount && HeapElementLessThan(heap[right], heap[left], fScore, dist))
                {
                    smallest = right;
                }

                if (!HeapElementLessThan(heap[smallest], v, fScore, dist))
                {
                    break;
                }

                heap[i] = heap[smallest];
                heapPos[heap[smallest]] = i;
                i = smallest;
            }

            heap[i] = v;
            heapPos[v] = i;
        }

        /// <summary>
        /// Holds a snapped network point: a unique id for de-duplication, a world position at a
        /// cell centre for distance comparisons, and the integer cell coordinates used as search
        /// start and goal.
        /// </summary>
        private readonly struct Node
        {
            public readonly int Id;
            public readonly Vector2 Pos;
            public readonly int CellX;
            public readonly int CellZ;

            public Node(int id, Vector2 pos, int cx, int cz)
            {
                Id = id;
                Pos = pos;
                CellX = cx;
                CellZ = cz;
            }
        }

        /// <summary>
        /// Holds an ordered pair of nodes. The search runs from From to To, so each road's points
        /// go from From's cell to To's cell.
        /// </summary>
        private readonly struct Edge
        {
            public readonly Node From;
            public readonly Node To;

            public Edge(Node from, Node to)
            {
                From = from;
                To = to;
            }
        }
    }
}
