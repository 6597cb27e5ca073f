/*
 * Computes ground paths over an occupancy grid in bounded work slices. Each request is a coroutine
 * that first tries a straight segment, then borrows a flow field: a breadth-first parent map
 * toward one goal cell, built by its own coroutine and cached by goal cell, hull radius and
 * vehicle flag. ProcessWork steps fields and requests round-robin, and finished paths are reduced
 * to corners and shortened by line-of-sight checks before being stored as results that stay until
 * taken. Public entries compare grid revision and validity with what was last seen and invalidate
 * all work on any change. Static helpers answer single-segment queries without queuing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    public sealed class Navigation
    {
        public const double DefaultArrivalTolerance = 2.0;
        /// <summary>
        /// MaxRequests bounds pending requests plus untaken results together, and MaxCachedFields
        /// bounds live fields, finished or not.
        /// </summary>
        public const int MaxRequests = 64, MaxCachedFields = 6, MaxGridCells = 262144, MaxWaypoints = 4096, MaxWorkPerSlice = 65536, MaxSegmentChecks = 65536;
        /// <summary>
        /// Parent holds -1 for unreached cells and the goal's own index for the goal; Users counts
        /// requests holding the field, and Used is a stamp from useCounter for least-recently-used
        /// eviction.
        /// </summary>
        private sealed class Field { public int Goal; public double Radius; public bool Vehicle; public int[] Parent; public bool[] Walkable; public IEnumerator<int> Work; public bool Ready; public int Users; public long Used; }
        /// <summary>
        /// FieldGoal is the cell whose field is borrowed; Shared marks a borrowed goal that differs
        /// from Goal; Waiting tells the scheduler the request is blocked on a field.
        /// </summary>
        private sealed class Request { public long Id, Started; public WorldPosition From, Goal, FieldGoal; public double Radius; public bool Air, Shared, Waiting, Vehicle; public Field Field; public IEnumerator<int> Work; }

        private readonly OccupancyGrid grid;
        private readonly List<Field> fields = new List<Field>();
        private readonly List<Request> pending = new List<Request>();
        private readonly Dictionary<long, NavigationResult> results = new Dictionary<long, NavigationResult>();
        public MatchStamp Stamp { get { return grid.Stamp; } }
        public OccupancyGrid Occupancy { get { return grid; } }
        /// <summary>
        /// revision is the grid revision last seen; the counters feed Metrics.
        /// </summary>
        private long revision, nextId = 1, slices, operations, schedulingVisits, fieldsBuilt, cacheHits, invalidations, useCounter;
        private int cursor, lastWork;
        private bool observedValidity = true;

        public Navigation(OccupancyGrid occupancy)
        {
            grid = occupancy ?? throw new ArgumentNullException("occupancy");
            // The cell product is taken in long so oversized dimensions cannot overflow past the
            // budget check.
            if (!grid.IsValid || (long)grid.GridWidth * grid.GridHeight > MaxGridCells) throw new ArgumentException("Invalid grid or navigation cell budget exceeded.");
            revision = grid.Revision;
        }
        public NavigationMetrics Metrics { get { Synchronize(); return new NavigationMetrics(operations, schedulingVisits, slices, fieldsBuilt, cacheHits, invalidations, lastWork, pending.Count, results.Count, fields.Count); } }
        private bool PositionValid(WorldPosition p) { int x, z; return SpatialBody.ValidPosition(p) && grid.WorldToCell(p.X, p.Z, out x, out z); }
        /// <summary>
        /// The hull may not exceed four cells or 1024; with grid size 2 the limit is 8.
        /// </summary>
        private bool RadiusValid(double radius) { return CoreLimits.Finite(radius) && radius >= 0.0 && radius <= Math.Min(1024.0, grid.GridSize * 4.0); }
        private void Synchronize() { if (revision != grid.Revision || grid.IsValid != observedValidity) { Invalidate(); revision = grid.Revision; } }
        public void Invalidate()
        {
            // Pending requests get an Invalidated result, so callers polling them still receive an
            // answer.
            foreach (Request r in pending) { (r.Work as IDisposable)?.Dispose(); results[r.Id] = NewResult(r, NavigationStatus.Invalidated, Array.Empty<WorldPosition>()); }
            pending.Clear();
            foreach (Field f in fields) (f.Work as IDisposable)?.Dispose();
            fields.Clear();
            cursor = 0;
            // Results already stored, completed ones included, are downgraded to Invalidated while
            // keeping their stamp, revision and latency; they still count against MaxRequests
            // until taken.
            foreach (long id in new List<long>(results.Keys)) { NavigationResult r = results[id]; results[id] = new NavigationResult(id, r.Stamp, r.OccupancyRevision, NavigationStatus.Invalidated, Array.Empty<WorldPosition>(), r.LatencySlices); }
            invalidations++; revision = grid.Revision; observedValidity = grid.IsValid;
        }
        public bool TryRequest(MatchStamp stamp, WorldPosition from, WorldPosition goal, double hullRadius, bool isAir, out long requestId, WorldPosition? sharedGoal = null, bool isVehicle = false)
        {
            requestId = 0; Synchronize();
            // Ids stop at 2^53 - 1, the largest integer a double holds exactly.
            if (!grid.IsValid || !stamp.Equals(Stamp) || !PositionValid(from) || !PositionValid(goal) || (sharedGoal.HasValue && !PositionValid(sharedGoal.Value)) || !RadiusValid(hullRadius) || pending.Count + results.Count >= MaxRequests || nextId > 9007199254740991L) return false;
            requestId = nextId++;
            // Air requests never use the vehicle flag, and a shared goal equal to the real goal is
            // treated as unshared; Started is the slice count, later giving latency in slices.
            Request r = new Request { Id = requestId, From = from, Goal = goal, Radius = hullRadius, Air = isAir, Vehicle = isVehicle && !isAir, FieldGoal = sharedGoal ?? goal, Shared = sharedGoal.HasValue && !sharedGoal.Value.Equals(goal), Started = slices };
            r.Work = BuildPath(r); pending.Add(r); return true;
        }
        private Field AcquireField(Request request)
        {
            // The cell index of FieldGoal is the cache key; the position was validated when the
            // request was made.
            int x, z; grid.WorldToCell(request.FieldGoal.X, request.FieldGoal.Z, out x, out z); int key = z * grid.GridWidth + x;
            Field f = null;
            // Radius must match exactly, so a slightly different hull builds a separate field.
            foreach (Field existing in fields) if (existing.Goal == key && existing.Radius.Equals(request.Radius) && existing.Vehicle == request.Vehicle) { f = existing; cacheHits++; break; }
            if (f == null)
            {
                if (fields.Count == MaxCachedFields)
                {
                    Field candidate = null;
                    // The least recently used field with no users is evicted; if every field is in
                    // use, null makes the request wait and retry.
                    foreach (Field existing in fields) if (existing.Users == 0 && (candidate == null || existing.Used < candidate.Used)) candidate = existing;
                    if (candidate == null) return null;
                    (candidate.Work as IDisposable)?.Dispose();
                    fields.Remove(candidate);
                }
                int cells = grid.GridWidth * grid.GridHeight;
                // Each field allocates one parent and one walkability slot per grid cell, which
                // MaxGridCells keeps bounded.
                f = new Field { Goal = key, Radius = request.Radius, Vehicle = request.Vehicle, Parent = new int[cells], Walkable = new bool[cells] };
                f.Work = BuildField(f); fields.Add(f);
            }
            f.Users++; f.Used = ++useCounter; return f;
        }
        /// <summary>
        /// A taken or never-issued id reports Unknown.
        /// </summary>
        public NavigationStatus GetStatus(long requestId) { Synchronize(); NavigationResult r; if (results.TryGetValue(requestId, out r)) return r.Status; foreach (Request request in pending) if (request.Id == requestId) return NavigationStatus.Pending; return NavigationStatus.Unknown; }
        public bool TryTakeResult(long requestId, out NavigationResult result) { Synchronize(); if (!results.TryGetValue(requestId, out result)) return false; results.Remove(requestId); return true; }
        /// <summary>
        /// A cancelled request leaves a Cancelled result that occupies a request slot until taken.
        /// </summary>
        public bool Cancel(long requestId) { Synchronize(); for (int i = 0; i < pending.Count; i++) if (pending[i].Id == requestId) { Request request = pending[i]; results[request.Id] = NewResult(request, NavigationStatus.Cancelled, Array.Empty<WorldPosition>()); Release(request); pending.RemoveAt(i); return true; } return false; }
        private void Release(Request request) { (request.Work as IDisposable)?.Dispose(); ReleaseField(request); }
        /// <summary>
        /// A field left without users is dropped only if unfinished; finished fields stay cached
        /// for reuse until evicted.
        /// </summary>
        private void ReleaseField(Request request) { if (request.Field == null) return; request.Field.Users--; if (request.Field.Users == 0 && !request.Field.Ready) { (request.Field.Work as IDisposable)?.Dispose(); fields.Remove(request.Field); } request.Field = null; }
        /// <summary>
        /// Same condition AcquireField uses to find room, letting a waiting request be skipped
        /// until an acquire could succeed.
        /// </summary>
        private bool FieldSlotAvailable() { if (fields.Count < MaxCachedFields) return true; foreach (Field f in fields) if (f.Users == 0) return true; return false; }
        public int ProcessWork(int maxOperations = 2048)
        {
            if (maxOperations < 0 || maxOperations > MaxWorkPerSlice) throw new ArgumentOutOfRangeException("maxOperations");
            // lastWork is reset even when nothing runs, so Metrics reports the latest call.
            Synchronize(); lastWork = 0;
            if (!grid.IsValid || maxOperations == 0) return 0;
            // Slices count only calls that may do work, so latency is measured in working slices.
            slices++;
            while (lastWork < maxOperations && pending.Count > 0)
            {
                int total = fields.Count + pending.Count; bool progressed = false;
                // Each pass starts at cursor and performs one step on the first runnable item,
                // then restarts, so work rotates fairly. Indexes below fields.Count are fields,
                // the rest pending requests; the total is recomputed because steps can add or
                // remove items.
                for (int visited = 0; visited < total; visited++)
                {
                    if (cursor >= total) cursor = 0;
                    int index = cursor++; schedulingVisits++;
                    // A waiting request is skipped while its field is unfinished or, with no field
                    // yet, while no slot is free.
                    if (index < fields.Count) { Field f = fields[index]; if (f.Ready) continue; lastWork++; progressed = true; if (!f.Work.MoveNext()) { f.Ready = true; f.Work.Dispose(); f.Work = null; fieldsBuilt++; } }
                    else { int at = index - fields.Count; Request r = pending[at]; if (r.Waiting && (r.Field != null ? !r.Field.Ready : !FieldSlotAvailable())) continue; lastWork++; progressed = true; if (!r.Work.MoveNext()) { Release(r); pending.RemoveAt(at); } }
                    if (progressed) break;
                }
                // A full pass with nothing runnable ends the slice early, for example when all
                // requests wait on fields that cannot be built.
                if (!progressed) break;
            }
            // Each yield counts as one operation.
            operations += lastWork; return lastWork;
        }
        /// <summary>
        /// Index decomposes as x = index % width, z = index / width; height is replaced by y.
        /// </summary>
        private WorldPosition Center(int index, double y = 0) { WorldPosition p; grid.CellToWorld(index % grid.GridWidth, index / grid.GridWidth, out p); return new WorldPosition(p.X, y, p.Z); }
        private IEnumerator<int> BuildField(Field field)
        {
            // Phase one marks each cell walkable by probing a zero-length segment at its center
            // with the field's hull radius.
            for (int i = 0; i < field.Parent.Length; i++) field.Parent[i] = -1;
            for (int i = 0; i < field.Parent.Length; i++)
            {
                SegmentProbe cell = new SegmentProbe(grid, Center(i), Center(i), field.Radius, false, field.Vehicle);
                while (!cell.Complete) { cell.Step(); yield return 0; }
                field.Walkable[i] = cell.Clear; yield return 0;
            }
            // An unwalkable goal leaves every Parent at -1, so the field finishes but no start
            // cell can reach it.
            if (!field.Walkable[field.Goal]) yield break;
            Queue<int> queue = new Queue<int>();
            // Breadth-first search from the goal over four neighbours stores, for each reached
            // cell, the neighbour one step nearer the goal.
            queue.Enqueue(field.Goal); field.Parent[field.Goal] = field.Goal;
            while (queue.Count > 0)
            {
                int index = queue.Dequeue(), x = index % grid.GridWidth, z = index / grid.GridWidth;
                for (int direction = 0; direction < 4; direction++)
                {
                    int nx = x + (direction == 0 ? 1 : direction == 1 ? -1 : 0), nz = z + (direction == 2 ? 1 : direction == 3 ? -1 : 0);
                    if (grid.IsInBounds(nx, nz)) { int at = nz * grid.GridWidth + nx; if (field.Walkable[at] && field.Parent[at] == -1) { field.Parent[at] = index; queue.Enqueue(at); } }
                    // Yielding per neighbour check keeps each step's work bounded.
                    yield return 0;
                }
            }
        }
        private NavigationResult NewResult(Request request, NavigationStatus status, WorldPosition[] points) { return new NavigationResult(request.Id, Stamp, revision, status, points, slices - request.Started); }
        private IEnumerator<int> BuildPath(Request request)
        {
            // Air requests fly straight to the goal with no checks.
            if (request.Air) { results[request.Id] = NewResult(request, NavigationStatus.Complete, new[] { request.Goal }); yield break; }
            SegmentProbe direct = new SegmentProbe(grid, request.From, request.Goal, request.Radius, false, request.Vehicle);
            while (!direct.Complete) { direct.Step(); yield return 0; }
            // A clear straight segment needs no field and yields a one-point path.
            if (direct.Clear) { results[request.Id] = NewResult(request, NavigationStatus.Complete, new[] { request.Goal }); yield break; }
            int startX, startZ; grid.WorldToCell(request.From.X, request.From.Z, out startX, out startZ); int at = startZ * grid.GridWidth + startX;
            while (true)
            {
                // When no field can be acquired the request yields and retries on its next step.
                if (request.Field == null) { request.Field = AcquireField(request); if (request.Field == null) { request.Waiting = true; yield return 0; request.Waiting = false; continue; } }
                while (!request.Field.Ready) { request.Waiting = true; yield return 0; request.Waiting = false; }
                Field field = request.Field;
                SegmentProbe start = new SegmentProbe(grid, request.From, Center(at, request.From.Y), request.Radius, false, request.Vehicle);
                while (!start.Complete) { start.Step(); yield return 0; }
                // The start cell center must be reachable from the exact start position.
                if (!start.Clear) { results[request.Id] = NewResult(request, NavigationStatus.NoPath, Array.Empty<WorldPosition>()); yield break; }
                SegmentProbe finish = new SegmentProbe(grid, Center(field.Goal, request.Goal.Y), request.Goal, request.Radius, false, request.Vehicle);
                while (!finish.Complete) { finish.Step(); yield return 0; }
                // Success needs the start cell reached by the field and a clear segment from the
                // goal cell center to the exact goal.
                if (field.Parent[at] >= 0 && finish.Clear) break;
                if (!request.Shared) { results[request.Id] = NewResult(request, NavigationStatus.NoPath, Array.Empty<WorldPosition>()); yield break; }
                // A failed shared goal falls back once to a field built for the request's own
                // goal.
                ReleaseField(request); request.Shared = false; request.FieldGoal = request.Goal; yield return 0;
            }
            Field success = request.Field;
            List<WorldPosition> path = new List<WorldPosition>();
            // The start cell center is added only when the start is not already there.
            if (!request.From.Equals(Center(at, request.From.Y))) path.Add(Center(at, request.From.Y));
            while (at != success.Goal)
            {
                // One slot is kept for the final goal, so the limit counts it.
                if (path.Count >= MaxWaypoints - 1) { results[request.Id] = NewResult(request, NavigationStatus.PathLimit, Array.Empty<WorldPosition>()); yield break; }
                at = success.Parent[at];
                path.Add(Center(at, request.From.Y)); yield return 0;
            }
            // The exact goal ends the cell path unless it is already the last point.
            if (path.Count == 0 || !path[path.Count - 1].Equals(request.Goal)) path.Add(request.Goal);
            List<WorldPosition> corners = new List<WorldPosition>();
            WorldPosition previousPoint = request.From;
            for (int i = 0; i < path.Count; i++)
            {
                WorldPosition p = path[i];
                // Points equal to the last kept point are skipped.
                if (p.Equals(previousPoint)) { yield return 0; continue; }
                if (i + 1 < path.Count)
                {
                    WorldPosition n = path[i + 1];
                    double ax = p.X - previousPoint.X, az = p.Z - previousPoint.Z, bx = n.X - p.X, bz = n.Z - p.Z;
                    // A point is dropped when the next step continues in the same direction, for
                    // example (1,0) between last kept (0,0) and next (2,0): cross product 0, dot
                    // product 1. The last kept point stays the reference, so long straight runs
                    // collapse to their end.
                    if (Math.Abs(ax * bz - az * bx) < 1e-9 && ax * bx + az * bz > 0) { yield return 0; continue; }
                }
                corners.Add(p); previousPoint = p; yield return 0;
            }
            // Shortcut probing shares a budget of 256 steps across the whole path.
            int shortcutWork = 0;
            List<WorldPosition> smooth = new List<WorldPosition>();
            WorldPosition anchor = request.From;
            int previous = -1;
            bool exhausted = false;
            for (int i = 0; i < corners.Count; i++)
            {
                SegmentProbe combined = new SegmentProbe(grid, anchor, corners[i], request.Radius, false, request.Vehicle);
                // From the current anchor each corner is probed; when one is blocked, the previous
                // corner becomes the new anchor.
                while (!combined.Complete && shortcutWork < 256) { combined.Step(); shortcutWork++; yield return 0; }
                // Running out of budget abandons smoothing and keeps every corner.
                if (!combined.Complete) { exhausted = true; break; }
                if (!combined.Clear)
                {
                    // If the first corner is blocked from the start, no path is reported.
                    if (previous < 0) { results[request.Id] = NewResult(request, NavigationStatus.NoPath, Array.Empty<WorldPosition>()); yield break; }
                    anchor = corners[previous]; smooth.Add(anchor);
                }
                previous = i; yield return 0;
            }
            if (exhausted) smooth = corners;
            // The goal always ends the result; anchors before it are the kept corners.
            if (smooth.Count == 0 || !smooth[smooth.Count - 1].Equals(request.Goal)) smooth.Add(request.Goal);
            results[request.Id] = NewResult(request, NavigationStatus.Complete, smooth.ToArray());
        }
        /// <summary>
        /// Checks a segment swept by a square hull of half-width radius against the grid, one cell
        /// per Step over the cells bounding the segment, so callers can bound the work.
        /// </summary>
        private sealed class SegmentProbe
        {
            private readonly OccupancyGrid grid; private readonly WorldPosition a, b; private readonly double radius; private readonly bool vehicle; private readonly int minX, maxX, maxZ;
            public bool Complete { get; private set; }
            public bool Clear { get; private set; } = true;
            private int x, z;
            public SegmentProbe(OccupancyGrid grid, WorldPosition a, WorldPosition b, double radius, bool air, bool vehicle = false)
            {
                this.grid = grid; this.a = a; this.b = b; this.radius = radius; this.vehicle = vehicle;
                int cellX, cellZ;
                // Endpoints that are invalid or off the grid finish the probe as blocked.
                if (!SpatialBody.ValidPosition(a) || !SpatialBody.ValidPosition(b) || !grid.WorldToCell(a.X, a.Z, out cellX, out cellZ) || !grid.WorldToCell(b.X, b.Z, out cellX, out cellZ)) { Clear = false; Complete = true; return; }
                if (air) { Complete = true; return; }
                // A swept box reaching past the map edges counts as blocked.
                if (Math.Min(a.X, b.X) - radius < 0 || Math.Min(a.Z, b.Z) - radius < 0 || Math.Max(a.X, b.X) + radius > grid.MapWidth || Math.Max(a.Z, b.Z) + radius > grid.MapHeight) { Clear = false; Complete = true; return; }
                // Bounds cover every cell the swept box can touch; with size 4, radius 1 and X
                // from 5 to 9, columns run from ceil(4/4) - 1 = 0 to floor(10/4) = 2.
                double size = grid.GridSize; minX = Math.Max(0, (int)Math.Ceiling((Math.Min(a.X, b.X) - radius) / size) - 1); this.x = minX; z = Math.Max(0, (int)Math.Ceiling((Math.Min(a.Z, b.Z) - radius) / size) - 1); maxX = Math.Min(grid.GridWidth - 1, (int)Math.Floor((Math.Max(a.X, b.X) + radius) / size)); maxZ = Math.Min(grid.GridHeight - 1, (int)Math.Floor((Math.Max(a.Z, b.Z) + radius) / size));
            }
            public void Step()
            {
                if (Complete) return;
                double s = grid.GridSize;
                // Each cell is grown by the radius and tested against the segment; only a touched
                // cell that is not walkable blocks it.
                if (Touches(a, b, x * s - radius, (x + 1) * s + radius, z * s - radius, (z + 1) * s + radius) && !grid.IsWalkableFor(x, z, vehicle)) { Clear = false; Complete = true; return; }
                // Cells are visited row by row; passing the last row completes the probe as clear.
                if (++x > maxX) { x = minX; z++; }
                if (z > maxZ) Complete = true;
            }
            private static bool Touches(WorldPosition a, WorldPosition b, double minX, double maxX, double minZ, double maxZ)
            {
                // Clips the segment parameter range 0 to 1 against the X slab, then the Z slab; a
                // non-empty remainder means the segment touches the box.
                double low = 0, high = 1; return Slab(a.X, b.X - a.X, minX, maxX, ref low, ref high) && Slab(a.Z, b.Z - a.Z, minZ, maxZ, ref low, ref high);
            }
            private static bool Slab(double start, double delta, double min, double max, ref double low, ref double high)
            {
                // A segment parallel to the slab touches only if its start lies inside, edges
                // included.
                if (delta == 0) return start >= min && start <= max;
                double a = (min - start) / delta, b = (max - start) / delta;
                if (a > b) { double swap = a; a = b; b = swap; }
                low = Math.Max(low, a); high = Math.Min(high, b); return low <= high;
            }
        }
        public static bool CanTraverse(OccupancyGrid occupancy, MatchStamp stamp, WorldPosition from, WorldPosition to, double hullRadius, bool isAir, out int checks, int maxChecks = MaxSegmentChecks, bool isVehicle = false)
        {
            checks = 0;
            // Uses the same hull limit as requests, and refuses a check budget outside 1 to
            // MaxSegmentChecks.
            if (occupancy == null || !occupancy.IsValid || !stamp.Equals(occupancy.Stamp) || maxChecks < 1 || maxChecks > MaxSegmentChecks || !CoreLimits.Finite(hullRadius) || hullRadius < 0 || hullRadius > Math.Min(1024.0, occupancy.GridSize * 4)) return false;
            SegmentProbe probe = new SegmentProbe(occupancy, from, to, hullRadius, isAir, isVehicle && !isAir);
            while (!probe.Complete && checks < maxChecks) { probe.Step(); checks++; }
            // A probe that runs out of checks counts as not traversable.
            return probe.Complete && probe.Clear;
        }
        /// <summary>
        /// Uses horizontal distance only, edges included: with threshold 2, offsets 1.2 and 1.6
        /// give 4.0 and count as arrived.
        /// </summary>
        public static bool HasArrived(WorldPosition from, WorldPosition goal, double threshold) { if (!SpatialBody.ValidPosition(from) || !SpatialBody.ValidPosition(goal) || !CoreLimits.Finite(threshold) || threshold < 0 || threshold > 1000000.0) return false; double dx = from.X - goal.X, dz = from.Z - goal.Z; return dx * dx + dz * dz <= threshold * threshold; }
        public static bool TryAdvance(OccupancyGrid occupancy, MatchStamp stamp, WorldPosition from, WorldPosition goal, double distance, double hullRadius, bool isAir, out WorldPosition next, bool isVehicle = false)
        {
            next = from; if (!SpatialBody.ValidPosition(from) || !SpatialBody.ValidPosition(goal) || !CoreLimits.Finite(distance) || distance < 0 || distance > 1000000.0) return false;
            double dx = goal.X - from.X, dz = goal.Z - from.Z, dist = Math.Sqrt(dx * dx + dz * dz);
            if (!CoreLimits.Finite(dist)) return false;
            // The step is capped at the goal; from (0,0) toward (6,8), distance 5 gives ratio 0.5
            // and candidate (3,4), keeping the start height.
            double ratio = dist == 0 ? 0 : Math.Min(1, distance / dist);
            WorldPosition candidate = new WorldPosition(from.X + dx * ratio, from.Y, from.Z + dz * ratio);
            // If the step segment is blocked or the check budget runs out, next stays at from and
            // false is returned.
            int checks; if (!CanTraverse(occupancy, stamp, from, candidate, hullRadius, isAir, out checks, MaxSegmentChecks, isVehicle)) return false;
            next = candidate; return true;
        }
    }
}
