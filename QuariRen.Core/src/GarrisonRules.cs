/*
 * Builds one garrisonable structure from each blueprint custom obstacle whose name parses as a
 * garrison landmark, and starts all of them as ruins with HP and slot counts derived from the
 * footprint. An engineer repairs a ruin by being consumed. Eligible units can then enter an intact
 * structure and are placed on a ring of slots, with the occupantOf map mirroring each structure's
 * occupant list. The combat hooks only read state or queue hits. Tick first drops dead occupants
 * and then applies the queued hits, evicting occupants on flame and on collapse. State changes
 * call Touch so that Snapshot can reuse its cached list, and everything stops acting once the
 * object is invalidated or the authority's stamp differs from the one captured at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    // Garrison lifecycle for the landmark structures of a map blueprint: repair, entry,
    // exit, damage, collapse and the bounded snapshot of all structures.
    public sealed class GarrisonRules
    {
        /// <summary>
        /// Mutable record for one structure. Index is the obstacle's position in the blueprint and
        /// serves as the external id that Find looks up; it is not the position in the structures
        /// list.
        /// </summary>
        private sealed class Structure
        {
            internal int Index;
            internal LandmarkRole Role;
            internal double X, Z, SizeX, SizeZ, Height;
            internal double MaxHp, Hp;
            internal StructureState State;
            /// <summary>
            /// The player whose unit entered the structure while it was empty. It is reset to 0
            /// when the structure is emptied, evicted, repaired or collapses.
            /// </summary>
            internal long OccupantOwner;
            internal int Slots;
            /// <summary>
            /// Kept sorted by Id after each entry, and removals keep that order. The position in
            /// this list is the slot number that SlotPosition uses.
            /// </summary>
            internal readonly List<EntityKey> Occupants = new List<EntityKey>();
        }

        // A structure-damaging impact recorded by OnImpact and applied in Tick, so nothing
        // is evicted or repaired from inside a hook.
        private struct Hit
        {
            /// <summary>
            /// Blueprint index of the structure, resolved again through Find when the hit is
            /// applied.
            /// </summary>
            public int Structure;
            public double Damage;   // damage after the Building armour factor
            public bool Flame;      // occupant-only; never damages the structure
        }

        private readonly MatchAuthority authority;
        /// <summary>
        /// Maps a proposed exit point to a usable one. The constructor substitutes the identity
        /// function when null is passed.
        /// </summary>
        private readonly Func<WorldPosition, WorldPosition> sanitizeExit;
        /// <summary>
        /// Captured at construction. IsValid and Running compare it with the authority's current
        /// stamp, so a new match state retires this object.
        /// </summary>
        private readonly MatchStamp stamp;
        private readonly List<Structure> structures = new List<Structure>();
        /// <summary>
        /// Reverse map from unit to structure. Every change to a structure's Occupants list must be
        /// mirrored here, and Evict, OnUnitRemoved and Invalidate keep the two in step.
        /// </summary>
        private readonly Dictionary<EntityKey, Structure> occupantOf = new Dictionary<EntityKey, Structure>();
        /// <summary>
        /// Impacts queued by OnImpact and applied in Tick; Enqueue bounds the queue at 256 entries.
        /// </summary>
        private readonly List<Hit> pending = new List<Hit>();
        private ReadOnlyCollection<GarrisonStructureSnapshot> cachedSnapshot;
        private long cachedRevision;
        private long revision = 1;
        /// <summary>
        /// Only ever set to true; no code path clears it again.
        /// </summary>
        private bool invalidated;

        // Raised with the units that were moved out of a structure.
        public Action<IReadOnlyList<EntityKey>> Evicted { get; set; }

        public long Repairs { get; private set; }
        public long Collapses { get; private set; }
        public long FlameClears { get; private set; }
        /// <summary>
        /// Counts hits that Enqueue refused because the queue was full.
        /// </summary>
        public long DroppedHits { get; private set; }

        public int StructureCount { get { return structures.Count; } }
        public int OccupantCount { get { return occupantOf.Count; } }

        // Monotonic; lets the owner cache its snapshot.
        public long Revision { get { return revision; } }
        /// <summary>
        /// Does not check authority.IsCurrent; Running adds that test for the actions that change
        /// state.
        /// </summary>
        public bool IsValid { get { return !invalidated && authority.State.Stamp.Equals(stamp); } }

        public GarrisonRules(MatchAuthority authority, MapBlueprint blueprint,
                             Func<WorldPosition, WorldPosition> sanitizeExit)
        {
            if (authority == null) throw new ArgumentNullException("authority");
            this.authority = authority;
            this.sanitizeExit = sanitizeExit ?? delegate(WorldPosition p) { return p; };
            this.stamp = authority.State.Stamp;
            // Only garrison roles are modelled; every other landmark is skipped.
            if (blueprint == null || blueprint.Obstacles == null) return;
            for (int i = 0; i < blueprint.Obstacles.Count; i++)
            {
                ObstacleGeometry o = blueprint.Obstacles[i];
                // Only Custom obstacles can carry a landmark name, so every other kind is skipped.
                if (o.Kind != ObstacleKind.Custom) continue;
                LandmarkRole role; int n; LandmarkArchetype a; int cx, cz;
                if (!MapFeatureLayout.TryParseLandmark(o.Name, out n, out a, out role, out cx, out cz)) continue;
                if (!GameplayConfig.IsGarrisonRole(role)) continue;
                if (!CoreLimits.Finite(o.CenterX) || !CoreLimits.Finite(o.CenterZ)) continue;
                // A footprint with non-positive size is skipped before HpFor and SlotsFor see it.
                if (o.SizeX <= 0 || o.SizeZ <= 0) continue;
                // Each structure starts as a Ruin with 0 HP, so an engineer must repair it before
                // any unit can enter.
                structures.Add(new Structure
                {
                    Index = i, Role = role,
                    X = o.CenterX, Z = o.CenterZ, SizeX = o.SizeX, SizeZ = o.SizeZ, Height = o.Height,
                    MaxHp = GameplayConfig.HpFor(o.SizeX, o.SizeZ), Hp = 0,
                    State = StructureState.Ruin, OccupantOwner = 0,
                    Slots = GameplayConfig.SlotsFor(o.SizeX, o.SizeZ)
                });
            }
        }

        // Retires every remembered relation.
        public void Invalidate()
        {
            // Clears all occupancy without moving units or raising Evicted. The structures
            // themselves remain, so Snapshot still lists them, with no occupants.
            invalidated = true;
            pending.Clear();
            occupantOf.Clear();
            for (int i = 0; i < structures.Count; i++)
                structures[i].Occupants.Clear();
            Touch();
        }

        /// <summary>
        /// The revision saturates at 2^53−1 instead of overflowing.
        /// </summary>
        private void Touch() { if (revision < 9007199254740991L) revision++; }

        private bool Running() { return IsValid && authority.IsCurrent(stamp); }

        // Team of a participating player; 0 when there is none.
        private int TeamOf(long owner)
        {
            RosterEntry e;
            return owner == 0 || !authority.State.TryGetPlayer(owner, out e) || !e.Participating || e.Team <= 0
                ? 0 : e.Team;
        }

        /// <summary>
        /// Linear search by blueprint index; returns null when no structure has that index.
        /// </summary>
        private Structure Find(int index)
        {
            for (int i = 0; i < structures.Count; i++)
                if (structures[i].Index == index) return structures[i];
            return null;
        }

        /// <summary>
        /// Distance from a point to the axis-aligned footprint, or 0 when the point is inside it.
        /// For example, a 10×6 structure centred at (0,0) and the point (8,0) give dx = max(0, 8−5)
        /// = 3 and dz = max(0, 0−3) = 0, so the distance is 3.
        /// </summary>
        private static double RectDistance(Structure s, double x, double z)
        {
            double dx = Math.Max(0, Math.Abs(x - s.X) - s.SizeX * 0.5);
            double dz = Math.Max(0, Math.Abs(z - s.Z) - s.SizeZ * 0.5);
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Candidates are the structures whose footprint lies within the tolerance, and a negative
        /// tolerance counts as 0. Among them the closest centre by squared distance wins, and on a
        /// tie the earlier list entry is kept because the comparison is strict.
        /// </summary>
        public bool TryFindStructure(WorldPosition p, double tolerance, out int index)
        {
            index = -1;
            double best = double.MaxValue;
            if (!p.IsFinite) return false;
            for (int i = 0; i < structures.Count; i++)
            {
                double d = RectDistance(structures[i], p.X, p.Z);
                if (d > Math.Max(0, tolerance)) continue;
                double cx = p.X - structures[i].X, cz = p.Z - structures[i].Z;
                double dd = cx * cx + cz * cz;
                if (dd < best) { best = dd; index = structures[i].Index; }
            }
            return index >= 0;
        }

        public bool TryGetCenter(int index, out WorldPosition center)
        {
            Structure s = Find(index);
            // The centre is reported at height 0.
            center = s == null ? default(WorldPosition) : new WorldPosition(s.X, 0, s.Z);
            return s != null;
        }

        public bool InReach(int index, WorldPosition p)
        {
            Structure s = Find(index);
            // Reach is a fixed 14 units measured from the footprint edge, not from the centre.
            return s != null && p.IsFinite && RectDistance(s, p.X, p.Z) <= 14;
        }

        public bool IsGarrisoned(EntityKey unit) { return occupantOf.ContainsKey(unit); }

        public bool TryGetStructureOf(EntityKey unit, out int index)
        {
            Structure s;
            index = occupantOf.TryGetValue(unit, out s) ? s.Index : -1;
            return index >= 0;
        }

        // The per-unit result for a garrison command against a unit.
        public GarrisonResult CanUse(EntityState unit, int index)
        {
            if (!Running()) return GarrisonResult.Inactive;
            Structure s = Find(index);
            if (s == null || unit == null) return GarrisonResult.NotFound;
            int team = TeamOf(unit.Owner);
            if (team <= 0 || unit.Key.Kind != EntityKind.Unit || unit.HitPoints <= 0)
                return GarrisonResult.NotEligible;
            if (unit.DefinitionId == "Engineer")
                return s.State == StructureState.Ruin ? GarrisonResult.Repaired : GarrisonResult.AlreadyIntact;
            if (!GameplayConfig.CanGarrison(unit.DefinitionId) || occupantOf.ContainsKey(unit.Key))
                return GarrisonResult.NotEligible;
            if (s.State == StructureState.Ruin) return GarrisonResult.Ruined;
            if (s.Occupants.Count > 0 && TeamOf(s.OccupantOwner) != team) return GarrisonResult.EnemyHeld;
            if (s.Occupants.Count >= s.Slots) return GarrisonResult.Full;
            return GarrisonResult.Entered;
        }

        // An engineer's act: consumes exactly one live Engineer. Fail-closed.
        public GarrisonResult TryRepair(EntityKey engineerKey, int index)
        {
            if (!Running()) return GarrisonResult.Inactive;
            EntityState e;
            if (!authority.State.TryGetEntity(engineerKey, out e) || e.DefinitionId != "Engineer")
                return GarrisonResult.NotEligible;
            Structure s = Find(index);
            if (s == null) return GarrisonResult.NotFound;
            if (s.State != StructureState.Ruin) return GarrisonResult.AlreadyIntact;
            if (TeamOf(e.Owner) <= 0 || e.HitPoints <= 0) return GarrisonResult.NotEligible;
            if (!InReach(index, e.Position)) return GarrisonResult.OutOfReach;
            if (!authority.RemoveEntity(engineerKey)) return GarrisonResult.NotEligible;
            s.State = StructureState.Intact;
            s.Hp = s.MaxHp;
            s.OccupantOwner = 0;
            Repairs++;
            Touch();
            return GarrisonResult.Repaired;
        }

        /// <summary>
        /// Reuses CanUse. An engineer's Repaired preview becomes NotEligible because engineers
        /// cannot enter. The unit is first moved to the next free slot; if that update fails,
        /// nothing is recorded. After the sort, Reslot moves every occupant to its final slot.
        /// </summary>
        public GarrisonResult TryEnter(EntityKey unitKey, int index)
        {
            EntityState u;
            if (!authority.State.TryGetEntity(unitKey, out u)) return GarrisonResult.NotEligible;
            GarrisonResult r = CanUse(u, index);
            if (r != GarrisonResult.Entered) return r == GarrisonResult.Repaired ? GarrisonResult.NotEligible : r;
            Structure s = Find(index);
            if (!InReach(index, u.Position)) return GarrisonResult.OutOfReach;
            WorldPosition pos = SlotPosition(s, s.Occupants.Count, u.Position.Y);
            if (!authority.TryUpdateEntity(u.Key, u.Owner, pos, u.HeadingRadians, u.HitPoints, u.ResourceAmount))
                return GarrisonResult.NotEligible;
            if (s.Occupants.Count == 0) s.OccupantOwner = u.Owner;
            s.Occupants.Add(u.Key);
            // Deterministic slot layout: slots are recomputed from sorted keys, so the same
            // occupant set always renders at the same points.
            s.Occupants.Sort(delegate(EntityKey a, EntityKey b) { return a.Id.CompareTo(b.Id); });
            occupantOf[u.Key] = s;
            Reslot(s);
            Touch();
            return GarrisonResult.Entered;
        }

        // Slot ring around the structure centre: deterministic and inside the footprint.
        private static WorldPosition SlotPosition(Structure s, int slot, double y)
        {
            double hx = Math.Max(0.5, s.SizeX * 0.5 - 1);   // 1 unit inset from the edge
            double hz = Math.Max(0.5, s.SizeZ * 0.5 - 1);
            double perimeter = 4 * (hx + hz);
            double d = (slot + 0.5) / Math.Max(1, s.Slots) * perimeter;
            double lx, lz;
            if (d < 2 * hx) { lx = -hx + d; lz = -hz; }
            else if ((d -= 2 * hx) < 2 * hz) { lx = hx; lz = -hz + d; }
            else if ((d -= 2 * hz) < 2 * hx) { lx = hx - d; lz = hz; }
            else { d -= 2 * hx; lx = -hx; lz = hz - d; }
            return new WorldPosition(s.X + lx, y, s.Z + lz);
        }

        /// <summary>
        /// Skips occupants that are missing or dead, moves a unit only when its position differs,
        /// and ignores a failed update.
        /// </summary>
        private void Reslot(Structure s)
        {
            for (int i = 0; i < s.Occupants.Count; i++)
            {
                EntityState e;
                if (!authority.State.TryGetEntity(s.Occupants[i], out e) || e.HitPoints <= 0) continue;
                WorldPosition pos = SlotPosition(s, i, e.Position.Y);
                if (pos.Equals(e.Position)) continue;
                authority.TryUpdateEntity(e.Key, e.Owner, pos, e.HeadingRadians, e.HitPoints, e.ResourceAmount);
            }
        }

        // Ejects each occupant to a sanitized exit, applying the exit HP cap as a ceiling
        // (never a heal: a unit already below the cap keeps its HP).
        private List<EntityKey> Evict(Structure s, double? hpCapFraction)
        {
            List<EntityKey> moved = new List<EntityKey>();
            for (int i = 0; i < s.Occupants.Count; i++)
            {
                EntityKey key = s.Occupants[i];
                occupantOf.Remove(key);
                EntityState e;
                if (!authority.State.TryGetEntity(key, out e) || e.HitPoints <= 0) continue;
                double hp = e.HitPoints;
                if (hpCapFraction.HasValue)
                {
                    UnitDefinition d;
                    if (FactionCatalog.TryUnitFor(authority.State, e.Owner, e.DefinitionId, out d))
                        hp = Math.Max(1, Math.Min(hp, d.Hp * hpCapFraction.Value));   // never kills, never revives
                }
                // Structure edge, offset in the unit's outward direction; if the sanitizer
                // fails, the structure edge is the result.
                double dx = e.Position.X - s.X, dz = e.Position.Z - s.Z;
                double len = Math.Sqrt(dx * dx + dz * dz);
                if (len < 0.000001) { dx = 0; dz = -1; len = 1; }
                double m = Math.Max(s.SizeX, s.SizeZ) * 0.5 + 4;
                WorldPosition outer = new WorldPosition(s.X + dx / len * m, e.Position.Y, s.Z + dz / len * m);
                WorldPosition exit;
                // If the sanitizer throws or returns a non-finite point, the raw edge point is
                // used instead.
                try { exit = sanitizeExit(outer); } catch { exit = outer; }
                if (!exit.IsFinite) exit = outer;
                if (authority.TryUpdateEntity(key, e.Owner, exit, e.HeadingRadians, hp, e.ResourceAmount))
                    moved.Add(key);
            }
            s.Occupants.Clear();
            s.OccupantOwner = 0;
            Touch();
            if (moved.Count > 0)
            {
                // Raised only when at least one unit moved. Exceptions from the handler are
                // swallowed so that the eviction still completes.
                try { if (Evicted != null) Evicted(moved); } catch { }
            }
            return moved;
        }

        // Explicit exit. Deterministic iteration over sorted structure indices; only the
        // owner's own occupants are ejected.
        public int ExitSelection(long owner, IEnumerable<EntityKey> selection)
        {
            if (!Running() || selection == null) return 0;
            SortedSet<int> touched = new SortedSet<int>();
            foreach (EntityKey key in selection)
            {
                Structure s;
                EntityState e;
                if (occupantOf.TryGetValue(key, out s) && authority.State.TryGetEntity(key, out e) && e.Owner == owner)
                    touched.Add(s.Index);
            }
            int total = 0;
            foreach (int i in touched) total += Evict(Find(i), null).Count;
            return total;
        }

        // ---- payoff hooks -----

        public double DamageMultiplier(EntityState attacker, EntityState victim, string weapon)
        {
            // Only a garrisoned victim gets the reduced multiplier; every other victim takes
            // normal damage.
            if (victim == null || occupantOf.Count == 0 || !occupantOf.ContainsKey(victim.Key)) return 1.0;
            // Flame hits occupants at full damage; every other weapon takes x0.25.
            return weapon == "Flame" ? 1.0 : 0.25;
        }

        public double RangeMultiplier(EntityKey attacker)
        {
            return occupantOf.ContainsKey(attacker) ? 1.20 : 1.0;   // +20%
        }

        // Flame routes to the occupants only and never damages the structure.
        public void OnImpact(WorldPosition center, string weapon, double splash, double rawDamage, EntityKey target)
        {
            if (!IsValid || !center.IsFinite || structures.Count == 0) return;
            if (weapon == "Flame")
            {
                // Direct flame hits an occupant; area flame burns the whole block.
                Structure owner0;
                // A direct flame hit on a garrisoned target queues a single hit for that target's
                // structure and skips the area search.
                if (occupantOf.TryGetValue(target, out owner0))
                {
                    Enqueue(new Hit { Structure = owner0.Index, Flame = true });
                    return;
                }
                // A non-finite splash counts as 0, and the radius never drops below 2.
                double flameSplash = Math.Max(2, CoreLimits.Finite(splash) ? splash : 0);
                for (int i = 0; i < structures.Count; i++)
                {
                    if (structures[i].Occupants.Count == 0) continue;
                    if (RectDistance(structures[i], center.X, center.Z) > flameSplash) continue;
                    Enqueue(new Hit { Structure = structures[i].Index, Flame = true });
                }
                return;
            }
            // Only structure-damage weapons damage the structure, at the Building armour factor.
            if (!GameplayConfig.IsStructureDamageWeapon(weapon)) return;
            if (!CoreLimits.Finite(rawDamage) || rawDamage <= 0) return;
            double splashR = Math.Max(2, CoreLimits.Finite(splash) ? splash : 0);
            double dmg = DamageDefinitions.CalculateDamage(
                rawDamage, weapon, "Building");
            if (!CoreLimits.Finite(dmg) || dmg <= 0) return;
            for (int i = 0; i < structures.Count; i++)
            {
                Structure s = structures[i];
                if (s.State != StructureState.Intact) continue;
                if (RectDistance(s, center.X, center.Z) > splashR) continue;
                Enqueue(new Hit { Structure = s.Index, Damage = dmg });
            }
        }

        /// <summary>
        /// At 256 queued hits, further hits are counted and discarded.
        /// </summary>
        private void Enqueue(Hit hit)
        {
            if (pending.Count >= 256) { DroppedHits++; return; }
            pending.Add(hit);
        }

        // ---- maintenance ---------------------------------------------------

        public void OnUnitRemoved(EntityKey key)
        {
            Structure s;
            if (!occupantOf.TryGetValue(key, out s)) return;
            occupantOf.Remove(key);
            s.Occupants.Remove(key);
            if (s.Occupants.Count == 0) s.OccupantOwner = 0;
            else if (IsValid) Reslot(s);
            Touch();
        }

        // One forward maintenance pass: occupant deaths, then recorded impacts. No recursion,
        // no clock dependency. Skipped outright while not running.
        public void Tick()
        {
            // While not running, the queued hits are discarded rather than kept.
            if (!Running()) { pending.Clear(); return; }
            if (occupantOf.Count > 0)
            {
                List<EntityKey> dead = null;
                foreach (KeyValuePair<EntityKey, Structure> p in occupantOf)
                {
                    EntityState e;
                    if (!authority.State.TryGetEntity(p.Key, out e) || e.HitPoints <= 0)
                    {
                        if (dead == null) dead = new List<EntityKey>();
                        dead.Add(p.Key);
                    }
                }
                if (dead != null)
                {
                    dead.Sort(delegate(EntityKey a, EntityKey b) { return a.Id.CompareTo(b.Id); });
                    for (int i = 0; i < dead.Count; i++) OnUnitRemoved(dead[i]);
                }
            }
            if (pending.Count == 0) return;
            List<Hit> hits = new List<Hit>(pending);
            pending.Clear();
            for (int i = 0; i < hits.Count; i++)
            {
                Hit hit = hits[i];
                Structure s = Find(hit.Structure);
                if (s == null) continue;
                if (hit.Flame)
                {
                    // A flame hit on a structure that has already emptied does nothing.
                    if (s.Occupants.Count > 0) { FlameClears++; Evict(s, null); }
                    continue;
                }
                // A later hit in the same pass skips a structure that has already collapsed.
                if (s.State != StructureState.Intact || s.Hp <= 0) continue;
                s.Hp = Math.Max(0, s.Hp - hit.Damage);
                Touch();
                if (s.Hp <= 0)
                {
                    // Capped 25% eviction, then into the ruin state.
                    Collapses++;
                    // The 0.25 cap limits each surviving occupant to a quarter of its definition
                    // HP.
                    if (s.Occupants.Count > 0) Evict(s, 0.25);
                    s.State = StructureState.Ruin;
                    s.Hp = 0;
                    s.OccupantOwner = 0;
                    Touch();
                }
            }
        }

        // ---- state export ----------------------------------------------------

        public ReadOnlyCollection<GarrisonStructureSnapshot> Snapshot()
        {
            if (cachedSnapshot != null && cachedRevision == revision) return cachedSnapshot;
            List<GarrisonStructureSnapshot> list = new List<GarrisonStructureSnapshot>(structures.Count);
            for (int i = 0; i < structures.Count; i++)
            {
                Structure s = structures[i];
                list.Add(new GarrisonStructureSnapshot(s.Index, s.Role,
                    new WorldPosition(s.X, 0, s.Z), s.SizeX, s.SizeZ, s.Height,
                    s.State, s.Hp, s.MaxHp, s.OccupantOwner, TeamOf(s.OccupantOwner),
                    s.Occupants, s.Slots));
            }
            cachedSnapshot = list.AsReadOnly();
            cachedRevision = revision;
            return cachedSnapshot;
        }
    }
}
