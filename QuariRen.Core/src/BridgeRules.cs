/*
 * Tracks the health, collapse, blocking and repair of bridge decks read from a map blueprint,
 * bound to the match stamp captured at construction. Hits from OnImpact and ApplyHit only go into
 * a bounded queue, and Tick applies them in a batch. A bridge that reaches zero HP collapses:
 * ground units on it are killed through KillUnit, and its grid cells are reserved so nothing can
 * path over the gap. TryRepair spends a live Engineer to release those cells and restore partial
 * HP. Every visible change bumps a revision counter, which Snapshot uses to decide when to rebuild
 * its cached read-only list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    /// <summary>Server-authoritative bridge deck state. Queue hits until the tick boundary, then commit.</summary>
    public sealed class BridgeRules
    {
        private const double BridgeHp = 2500;
        private const double BridgeRepairHp = 1250;
        /// <summary>
        /// Compared against squared distances to anchors, so it equals BridgeRepairRadius squared
        /// (5 × 5).
        /// </summary>
        private const double BridgeRepairRadius2 = 25;
        private const double BridgeRepairRadius = 5;
        private const double BridgeDamageMultiplier = 0.5;
        /// <summary>
        /// Hits beyond this many within one tick are counted in DroppedHits instead of being
        /// queued.
        /// </summary>
        private const int MaxPendingBridgeHits = 256;
        /// <summary>
        /// Touch stops incrementing once revision reaches this value.
        /// </summary>
        private const long MaxRevision = 9007199254740991L;

        private readonly MatchAuthority authority;
        private readonly OccupancyGrid grid;
        private readonly MatchStamp stamp;
        private readonly List<Bridge> bridges = new List<Bridge>();
        private readonly List<Hit> pending = new List<Hit>();
        /// <summary>
        /// Reused by Snapshot while cachedRevision still equals revision.
        /// </summary>
        private ReadOnlyCollection<BridgeSnapshot> cachedSnapshot;
        private long cachedRevision;
        private bool invalidated;
        private long revision = 1;

        public Func<EntityKey, WorldPosition, bool> KillUnit { get; set; }
        public Action<int, bool> StateChanged { get; set; }
        public long Collapses { get; private set; }
        public long Repairs { get; private set; }
        public long DroppedHits { get; private set; }
        public int Count => bridges.Count;
        public long Revision => revision;
        public bool IsValid => !invalidated && authority.State.Stamp.Equals(stamp);

        public BridgeRules(MatchAuthority authority, MapBlueprint blueprint, OccupancyGrid grid)
        {
            this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
            this.grid = grid ?? throw new ArgumentNullException(nameof(grid));
            this.stamp = authority.State.Stamp;
            // A null blueprint or obstacle list leaves the bridge list empty, and every query then
            // reports no bridge.
            if (blueprint?.Obstacles == null) return;
            double cellSize = blueprint.GridSize;
            for (int i = 0; i < blueprint.Obstacles.Count; i++)
            {
                ObstacleGeometry o = blueprint.Obstacles[i];
                // Obstacles that are not bridges, or that have non-finite centres or non-positive
                // sizes, are skipped. Their list positions still count, because Index records the
                // obstacle's position in the blueprint, not in bridges.
                if (o.Kind != ObstacleKind.Bridge || !CoreLimits.Finite(o.CenterX) || !CoreLimits.Finite(o.CenterZ)
                    || o.SizeX <= 0 || o.SizeZ <= 0) continue;
                Bridge b = new Bridge
                {
                    Index = i,
                    X = o.CenterX,
                    Z = o.CenterZ,
                    SizeX = o.SizeX,
                    SizeZ = o.SizeZ,
                    Hp = BridgeHp,
                    OccupantId = 9007199254740479L + bridges.Count
                };
                // Every cell the deck rectangle touches, the same cells OccupancyGrid opened over
                // the water. With cellSize 2 and a deck spanning 3.5..8.5 on X, x0 = floor(1.75) =
                // 1 and x1 = ceil(4.25) - 1 = 4, covering cells 1 through 4, though only the
                // centres of cells 2 and 3 lie on the deck.
                int x0 = (int)Math.Floor((o.CenterX - o.SizeX * 0.5) / cellSize);
                int x1 = (int)Math.Ceiling((o.CenterX + o.SizeX * 0.5) / cellSize) - 1;
                int z0 = (int)Math.Floor((o.CenterZ - o.SizeZ * 0.5) / cellSize);
                int z1 = (int)Math.Ceiling((o.CenterZ + o.SizeZ * 0.5) / cellSize) - 1;
                // After clamping, a deck lying wholly outside the grid gives x1 < x0, and CellsX
                // or CellsZ becomes 0, so TryBlock does nothing for it.
                x0 = Math.Max(0, x0); z0 = Math.Max(0, z0);
                x1 = Math.Min(blueprint.GridWidth - 1, x1);
                z1 = Math.Min(blueprint.GridHeight - 1, z1);
                b.CellX = x0;
                b.CellZ = z0;
                b.CellsX = Math.Max(0, x1 - x0 + 1);
                b.CellsZ = Math.Max(0, z1 - z0 + 1);
                // Anchors sit 8 units past each end of the longer axis, and a square deck counts
                // as running along Z. With centre Z 50, SizeZ 20 and SizeX 6, offset = 18 and the
                // anchors land at Z 32 and Z 68 on the centre X, then get clamped to stay at least
                // 1 unit inside the map.
                bool alongZ = o.SizeZ >= o.SizeX;
                double offset = (alongZ ? o.SizeZ : o.SizeX) * 0.5 + 8;
                foreach (int sign in new[] { -1, 1 })
                {
                    double ax = alongZ ? o.CenterX : o.CenterX + sign * offset;
                    double az = alongZ ? o.CenterZ + sign * offset : o.CenterZ;
                    ax = Math.Max(1, Math.Min(blueprint.MapWidth - 1, ax));
                    az = Math.Max(1, Math.Min(blueprint.MapHeight - 1, az));
                    b.Anchors.Add(new WorldPosition(ax, 0, az));
                }
                bridges.Add(b);
            }
        }

        /// <summary>
        /// Clearing the queue drops hits not yet applied. The revision bump makes Snapshot rebuild
        /// instead of returning a list cached before invalidation.
        /// </summary>
        public void Invalidate() { invalidated = true; pending.Clear(); Touch(); }
        private void Touch() { if (revision < MaxRevision) revision++; }

        /// <summary>
        /// Queuing needs only IsValid, but applying hits and repairing also require the authority
        /// to still treat this stamp as current.
        /// </summary>
        private bool Running() => IsValid && authority.IsCurrent(stamp);

        /// <summary>
        /// Looks up by blueprint obstacle index with a linear scan; returns null for an unknown
        /// index.
        /// </summary>
        private Bridge Find(int index)
        {
            for (int i = 0; i < bridges.Count; i++) if (bridges[i].Index == index) return bridges[i];
            return null;
        }

        /// <summary>Rectangle distance in the authored bridge XZ plane.</summary>
        private static double RectDistance(Bridge b, double x, double z)
        {
            // Returns 0 for any point inside or on the deck edge. For a deck centred at X 10 with
            // SizeX 4, a point at X 15 gives dx = 5 − 2 = 3.
            double dx = Math.Max(0, Math.Abs(x - b.X) - b.SizeX * 0.5);
            double dz = Math.Max(0, Math.Abs(z - b.Z) - b.SizeZ * 0.5);
            return Math.Sqrt(dx * dx + dz * dz);
        }

        public bool TryFindBridge(WorldPosition p, double tolerance, out int index)
        {
            index = -1;
            double best = double.MaxValue;
            if (!p.IsFinite) return false;
            for (int i = 0; i < bridges.Count; i++)
            {
                Bridge b = bridges[i];
                // Any deck within tolerance of its edge qualifies, and a negative tolerance is
                // treated as 0. The closest deck centre then wins, and because the comparison is
                // strict, the earliest bridge wins a tie.
                if (RectDistance(b, p.X, p.Z) > Math.Max(0, tolerance)) continue;
                double d = (p.X - b.X) * (p.X - b.X) + (p.Z - b.Z) * (p.Z - b.Z);
                if (d < best) { best = d; index = b.Index; }
            }
            return index >= 0;
        }

        public bool IsDestroyed(int index) { Bridge b = Find(index); return b != null && b.Destroyed; }

        public double DistanceToDeck(int index, WorldPosition p)
        {
            Bridge b = Find(index);
            return b == null || !p.IsFinite ? double.PositiveInfinity : RectDistance(b, p.X, p.Z);
        }

        /// <summary>Return a point on the bridge deck closest to the source, or false when that index is absent.</summary>
        public bool TryGetAimPoint(int index, WorldPosition from, out WorldPosition aim)
        {
            aim = default;
            Bridge b = Find(index);
            if (b == null || !from.IsFinite) return false;
            // Clamps the source onto the deck shrunk by 1 unit on each side, so the aim point
            // stays inside the edge. Destroyed bridges still return an aim point.
            double x = Math.Max(b.X - b.SizeX * 0.5 + 1, Math.Min(b.X + b.SizeX * 0.5 - 1, from.X));
            double z = Math.Max(b.Z - b.SizeZ * 0.5 + 1, Math.Min(b.Z + b.SizeZ * 0.5 - 1, from.Z));
            aim = new WorldPosition(x, 1.2, z);
            return true;
        }

        /// <summary>Return the closest anchor of the requested bridge and ignore other bridges.</summary>
        public bool TryGetNearestAnchor(int index, WorldPosition from, out WorldPosition anchor)
        {
            anchor = default;
            Bridge b = Find(index);
            if (b == null || b.Anchors.Count == 0 || !from.IsFinite) return false;
            double best = double.MaxValue;
            foreach (WorldPosition candidate in b.Anchors)
            {
                double d = (candidate.X - from.X) * (candidate.X - from.X)
                    + (candidate.Z - from.Z) * (candidate.Z - from.Z);
                // Strict comparison keeps the first anchor when two are equally distant. The
                // result is true whenever the bridge has anchors.
                if (d >= best) continue;
                best = d; anchor = candidate;
            }
            return true;
        }

        /// <summary>Reach covers both an anchor and the deck edge.</summary>
        public bool InRepairReach(int index, WorldPosition p)
        {
            Bridge b = Find(index);
            if (b == null || !p.IsFinite) return false;
            foreach (WorldPosition anchor in b.Anchors)
            {
                double dx = anchor.X - p.X, dz = anchor.Z - p.Z;
                // A point within 5 units of either anchor, or within 5 units of the deck
                // rectangle, is in reach.
                if (dx * dx + dz * dz <= BridgeRepairRadius2) return true;
            }
            return RectDistance(b, p.X, p.Z) <= BridgeRepairRadius;
        }

        public bool IsOnDeck(WorldPosition p)
        {
            if (!p.IsFinite) return false;
            // Counts destroyed and intact decks alike. IsDeckBlocked is the variant limited to
            // collapsed ones.
            for (int i = 0; i < bridges.Count; i++) if (RectDistance(bridges[i], p.X, p.Z) <= 0) return true;
            return false;
        }

        public bool IsDeckBlocked(WorldPosition p)
        {
            if (!p.IsFinite) return false;
            for (int i = 0; i < bridges.Count; i++)
            {
                Bridge b = bridges[i];
                if (b.Destroyed && RectDistance(b, p.X, p.Z) <= 0) return true;
            }
            return false;
        }

        /// <summary>Queue splash damage to every live bridge in range. It applies at the next tick boundary.</summary>
        public void OnImpact(WorldPosition center, string weapon, double splash, double rawDamage)
        {
            if (!IsValid || !center.IsFinite || bridges.Count == 0 || !MapControlConfig.IsBridgeDamageWeapon(weapon)
                || !CoreLimits.Finite(rawDamage) || rawDamage <= 0) return;
            // Splash radius is at least 2, and a non-finite splash falls back to that minimum.
            double r = Math.Max(2, CoreLimits.Finite(splash) ? splash : 0);
            // Damage is scaled against the "Building" armour class and then halved. If that
            // calculation returns 80 for a raw 100, each bridge in range is queued a 40-point hit.
            double damage = QuariRen.Definitions.DamageDefinitions.CalculateDamage(
                rawDamage, weapon, "Building") * BridgeDamageMultiplier;
            if (!CoreLimits.Finite(damage) || damage <= 0) return;
            for (int i = 0; i < bridges.Count; i++)
            {
                Bridge b = bridges[i];
                // Every live deck whose rectangle lies within r of the impact gets its own queued
                // hit of the same size.
                if (b.Destroyed || RectDistance(b, center.X, center.Z) > r) continue;
                Enqueue(new Hit { Bridge = b.Index, Damage = damage });
            }
        }

        /// <summary>Queue a direct bridge hit by stable bridge index.</summary>
        public void ApplyHit(int index, double damage)
        {
            if (!IsValid || !CoreLimits.Finite(damage) || damage <= 0) return;
            Bridge b = Find(index);
            if (b == null || b.Destroyed) return;
            // Unlike OnImpact, a direct hit is queued as given, without the armour calculation or
            // BridgeDamageMultiplier.
            Enqueue(new Hit { Bridge = index, Damage = damage });
        }

        private void Enqueue(Hit hit)
        {
            if (pending.Count >= MaxPendingBridgeHits) { DroppedHits++; return; }
            pending.Add(hit);
        }

        /// <summary>Resolve queued hits, collapses, and footprint blocks.</summary>
        public void Tick()
        {
            // Hits queued while the stamp is no longer current are discarded, not carried into a
            // later tick.
            if (!Running()) { pending.Clear(); return; }
            if (pending.Count > 0)
            {
                // The queue is copied and cleared before applying hits because Collapse calls
                // KillUnit and StateChanged. Any hits those callbacks queue land in the fresh list
                // and wait for the next tick.
                Hit[] hits = pending.ToArray();
                pending.Clear();
                foreach (Hit hit in hits)
                {
                    Bridge b = Find(hit.Bridge);
                    // A bridge that collapsed earlier in this batch ignores the remaining hits
                    // aimed at it.
                    if (b == null || b.Destroyed) continue;
                    b.Hp = Math.Max(0, b.Hp - hit.Damage);
                    Touch();
                    if (b.Hp <= 0) Collapse(b);
                }
            }
            // Retries blocking for collapsed bridges whose cells could not all be reserved
            // earlier, for example because a cell was occupied at collapse time.
            foreach (Bridge b in bridges)
            {
                if (!b.Destroyed || b.Blocked) continue;
                TryBlock(b);
            }
        }

        private void Collapse(Bridge b)
        {
            b.Destroyed = true;
            b.Hp = 0;
            Collapses++;
            Func<EntityKey, WorldPosition, bool> kill = KillUnit;
            if (kill != null)
            {
                var snapshot = authority.State.SnapshotEntities();
                foreach (EntityState e in snapshot)
                {
                    // Only live units within 0.5 units of the deck are killed. Units whose
                    // definition is marked air survive, and units with no known definition are
                    // killed.
                    if (e.Key.Kind != EntityKind.Unit || e.HitPoints <= 0
                        || RectDistance(b, e.Position.X, e.Position.Z) > 0.5) continue;
                    if (QuariRen.Definitions.UnitDefinitions.TryGet(e.DefinitionId, out QuariRen.Definitions.UnitDefinition def)
                        && def.IsAir == true) continue;
                    // An exception from the kill callback is swallowed so the remaining units on
                    // the deck are still processed.
                    try { kill(e.Key, new WorldPosition(b.X, 0, b.Z)); } catch { }
                }
            }
            // Blocking runs after the kills so the freed cells of dead units can be reserved in
            // the same pass.
            TryBlock(b);
            Touch();
            Notify(b, true);
        }

        private void TryBlock(Bridge b)
        {
            // The loop takes each cell as a 1×1 footprint owned by this bridge's OccupantId. Cells
            // that are not statically walkable, such as water, or that are already reserved, are
            // skipped without counting as failures.
            if (b.Blocked || b.CellsX <= 0 || b.CellsZ <= 0) return;
            int w = grid.GridWidth;
            bool all = true, changed = false;
            for (int z = b.CellZ; z < b.CellZ + b.CellsZ; z++)
            for (int x = b.CellX; x < b.CellX + b.CellsX; x++)
            {
                int cell = z * w + x;
                if (b.Reserved.Contains(cell) || !grid.IsStaticWalkable(x, z)) continue;
                if (grid.TryReserveFootprint(stamp, x, z, 1, 1, b.OccupantId)) { b.Reserved.Add(cell); changed = true; }
                else all = false;
            }
            if (all) b.Blocked = true;
            // Listeners hear destroyed = true whenever new cells were reserved or blocking
            // completed.
            if (changed || all) { Touch(); Notify(b, true); }
        }

        private bool Unblock(Bridge b)
        {
            int w = grid.GridWidth;
            bool all = true;
            // Walks backwards so RemoveAt does not shift indices not yet visited. Cells whose
            // release fails stay in Reserved and make the method return false.
            for (int i = b.Reserved.Count - 1; i >= 0; i--)
            {
                int cell = b.Reserved[i];
                // Reserved stores flattened indices (z × width + x), which are split back into
                // coordinates here.
                if (grid.TryReleaseFootprint(stamp, cell % w, cell / w, 1, 1, b.OccupantId)) b.Reserved.RemoveAt(i);
                else all = false;
            }
            // Blocked is cleared even on partial release, so a following TryBlock re-reserves any
            // released cells.
            b.Blocked = false;
            return all;
        }

        private void Notify(Bridge b, bool destroyed)
        {
            Action<int, bool> fn = StateChanged;
            if (fn == null) return;
            // Listener exceptions are swallowed so a failing subscriber cannot interrupt a
            // collapse or repair.
            try { fn(b.Index, destroyed); } catch { }
        }

        public BridgeResult CanRepair(EntityState unit, int index)
        {
            // The order of these checks decides which reason is reported. Repaired here only means
            // a repair is allowed.
            if (!Running()) return BridgeResult.Inactive;
            Bridge b = Find(index);
            if (b == null || unit == null) return BridgeResult.NotFound;
            // The Engineer check matches the definition id exactly and is case-sensitive.
            if (unit.Key.Kind != EntityKind.Unit || unit.DefinitionId != "Engineer" || unit.HitPoints <= 0) return BridgeResult.NotEngineer;
            if (!b.Destroyed) return BridgeResult.NotDestroyed;
            return BridgeResult.Repaired;
        }

        /// <summary>Consume one explicit live Engineer and restore the destroyed bridge at the given index.</summary>
        public BridgeResult TryRepair(EntityKey engineerKey, int index)
        {
            if (!authority.State.TryGetEntity(engineerKey, out EntityState unit)) return BridgeResult.NotEngineer;
            BridgeResult pre = CanRepair(unit, index);
            if (pre != BridgeResult.Repaired) return pre;
            Bridge b = Find(index);
            // Reach is checked against the engineer's current position before any grid cells are
            // touched.
            if (!InRepairReach(index, unit.Position)) return BridgeResult.OutOfReach;
            // If some cells could not be released, TryBlock re-reserves the ones that were, so the
            // collapsed deck stays impassable.
            if (!Unblock(b)) { TryBlock(b); return BridgeResult.Blocked; }
            // The engineer is removed only after the cells are freed. If removal fails, the deck
            // is blocked again and nothing is restored.
            if (!authority.RemoveEntity(engineerKey))
            {
                TryBlock(b);
                return BridgeResult.NotEngineer;
            }
            b.Destroyed = false;
            // A repaired bridge comes back with half of full HP (1250 of 2500).
            b.Hp = BridgeRepairHp;
            Repairs++;
            Touch();
            Notify(b, false);
            return BridgeResult.Repaired;
        }

        public ReadOnlyCollection<BridgeSnapshot> Snapshot()
        {
            // Every state change goes through Touch, so an unchanged revision means the cached
            // list is still accurate.
            if (cachedSnapshot != null && cachedRevision == revision) return cachedSnapshot;
            List<BridgeSnapshot> snap = new List<BridgeSnapshot>(bridges.Count);
            foreach (Bridge b in bridges)
                snap.Add(new BridgeSnapshot(b.Index, new WorldPosition(b.X, 0, b.Z), b.SizeX, b.SizeZ,
                    b.Hp, BridgeHp, b.Destroyed, b.Anchors));
            cachedSnapshot = snap.AsReadOnly();
            cachedRevision = revision;
            return cachedSnapshot;
        }

        private struct Hit { public int Bridge; public double Damage; }
        private sealed class Bridge
        {
            /// <summary>
            /// Index is the blueprint obstacle position, and the Cell fields describe the clamped
            /// grid rectangle the deck covers.
            /// </summary>
            public int Index, CellX, CellZ, CellsX, CellsZ;
            public double X, Z, SizeX, SizeZ, Hp;
            public bool Destroyed, Blocked;
            public long OccupantId;
            public readonly List<WorldPosition> Anchors = new List<WorldPosition>();
            /// <summary>
            /// Grid cells currently reserved by this bridge, as flattened z × width + x indices.
            /// </summary>
            public readonly List<int> Reserved = new List<int>();
        }
    }
}
