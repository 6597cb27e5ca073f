/*
 * Maintains up to eight timed toxin zones, each tied to the team of the owner who placed it, and
 * damages enemy ground entities inside them through CombatRules on every Tick. AddZone appends a
 * zone that lasts 45 in the same time units as now, evicting the oldest zone when full. Tick drops
 * expired zones, then walks a sorted copy of the entity snapshot so damage is applied in a fixed
 * order. Snapshot exposes copies of the live zones, and Invalidate or a stamp change makes every
 * method inert.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuariRen.Core
{
    /// <summary>
    /// Read-only copy of one zone handed to callers, so they cannot alter the internal zone list.
    /// </summary>
    public sealed class ScudZoneSnapshot
    {
        public int Id { get; }
        public int Team { get; }
        public WorldPosition Center { get; }
        public double Radius { get; }
        public double StartedAt { get; }
        public double EndsAt { get; }

        public ScudZoneSnapshot(int id, int team, WorldPosition center, double radius, double startedAt, double endsAt)
        {
            Id = id;
            Team = team;
            Center = center;
            Radius = radius;
            StartedAt = startedAt;
            EndsAt = endsAt;
        }
    }

    public sealed class ScudRules
    {
        /// <summary>
        /// Mutable internal record; only ScudRules touches it, and Snapshot copies it out.
        /// </summary>
        private sealed class Zone
        {
            public int Id;
            public int Team;
            public WorldPosition Center;
            public double Radius;
            public double StartedAt;
            public double EndsAt;
        }

        private readonly MatchAuthority authority;
        private readonly CombatRules combat;
        private readonly MatchStamp stamp;
        private readonly List<Zone> zones = new List<Zone>();
        /// <summary>
        /// Keys already damaged in the current Tick, so an entity inside several overlapping zones
        /// is hit once, by the first zone in list order.
        /// </summary>
        private readonly HashSet<EntityKey> hitThisTick = new HashSet<EntityKey>();
        /// <summary>
        /// Ids start at 1 and only increase, including across evictions.
        /// </summary>
        private int nextId = 1;
        private bool invalidated;

        /// <summary>
        /// Cumulative count of successful damage applications since construction; Invalidate does
        /// not reset it.
        /// </summary>
        public long ZoneHits { get; private set; }
        public int Count { get { return zones.Count; } }

        public ScudRules(MatchAuthority authority, CombatRules combat)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.combat = combat ?? throw new ArgumentNullException("combat");
            stamp = authority.State.Stamp;
        }

        public bool IsValid { get { return !invalidated && authority.State.Stamp.Equals(stamp); } }

        /// <summary>
        /// This class does not subscribe to IdentityInvalidated, so only this call or a stamp
        /// change stops it; zones are cleared, ZoneHits is kept.
        /// </summary>
        public void Invalidate()
        {
            invalidated = true;
            zones.Clear();
        }

        private bool Running()
        {
            return IsValid && authority.IsCurrent(stamp);
        }

        public bool AddZone(long owner, WorldPosition center, double radius, double now)
        {
            // Rejects a non-finite center, radius or time, a radius of zero or less, and any owner
            // without a positive team.
            if (!Running() || !center.IsFinite || !CoreLimits.Finite(radius) || radius <= 0d
                || !CoreLimits.Finite(now))
            {
                return false;
            }
            RosterEntry roster;
            if (!authority.State.TryGetPlayer(owner, out roster) || roster.Team <= 0)
            {
                return false;
            }
            // Example: with 8 zones, adding a ninth removes zones[0], the oldest, and the count
            // stays 8. A zone added at now = 100 expires on the first Tick with now >= 145.
            if (zones.Count >= 8)
            {
                zones.RemoveAt(0);
            }
            zones.Add(new Zone
            {
                Id = nextId++,
                Team = roster.Team,
                Center = center,
                Radius = radius,
                StartedAt = now,
                EndsAt = now + 45d,
            });
            return true;
        }

        public int Tick(double dt, double now)
        {
            // Requires dt > 0 strictly; returns the number of successful damage applications made
            // by this call.
            if (!Running() || !CoreLimits.Finite(dt) || dt <= 0d || !CoreLimits.Finite(now))
            {
                return 0;
            }
            for (int i = zones.Count - 1; i >= 0; i--)
            {
                if (now >= zones[i].EndsAt)
                {
                    zones.RemoveAt(i);
                }
            }
            if (zones.Count == 0)
            {
                return 0;
            }

            hitThisTick.Clear();
            int hits = 0;
            // Copied and sorted by kind, then id, so the iteration order, and therefore which zone
            // hits first, does not depend on snapshot order.
            var entities = new List<EntityState>(authority.State.SnapshotEntities());
            entities.Sort(delegate(EntityState a, EntityState b)
            {
                return a.Key.Kind == b.Key.Kind ? a.Key.Id.CompareTo(b.Key.Id) : a.Key.Kind.CompareTo(b.Key.Kind);
            });
            foreach (Zone zone in zones)
            {
                double radiusSq = zone.Radius * zone.Radius;
                foreach (EntityState entity in entities)
                {
                    // Skips dead entities, owner 0, resources, and anything already hit in this
                    // tick.
                    if (entity.HitPoints <= 0d || entity.Owner == 0 || entity.Key.Kind == EntityKind.Resource
                        || hitThisTick.Contains(entity.Key))
                    {
                        continue;
                    }
                    RosterEntry roster;
                    // Entities on the zone's own team, or whose owner has no positive team, are
                    // spared.
                    if (!authority.State.TryGetPlayer(entity.Owner, out roster) || roster.Team <= 0 || roster.Team == zone.Team)
                    {
                        continue;
                    }
                    // Distance is measured in the X/Z plane only, so height is ignored; a point
                    // exactly on the rim counts as inside.
                    double dx = entity.Position.X - zone.Center.X;
                    double dz = entity.Position.Z - zone.Center.Z;
                    if (dx * dx + dz * dz > radiusSq)
                    {
                        continue;
                    }

                    double factor = FactorFor(entity);
                    if (factor <= 0d)
                    {
                        continue;
                    }
                    // Marked before the damage call, so even a refused application stops later
                    // zones from trying this entity in the same tick.
                    hitThisTick.Add(entity.Key);
                    // Damage scales with dt: infantry at dt 0.5 takes 22 * 1.0 * 0.5 = 11, and a
                    // building takes 22 * 0.25 * 0.5 = 2.75.
                    if (combat.TryApplyHazardDamageHost(stamp, entity.Key, 22d * factor * dt, "Toxin", zone.Center))
                    {
                        hits++;
                        ZoneHits++;
                    }
                }
            }
            return hits;
        }

        /// <summary>
        /// Buildings get 0.25 and air units 0; other units get 1.0 if Infantry and 0.6 otherwise.
        /// Unknown definitions and all other kinds get 0, which Tick treats as immune.
        /// </summary>
        public static double FactorFor(EntityState entity)
        {
            if (entity.Key.Kind == EntityKind.Building)
            {
                return 0.25;
            }
            QuariRen.Definitions.UnitDefinition unit;
            if (entity.Key.Kind != EntityKind.Unit
                || !QuariRen.Definitions.UnitDefinitions.TryGet(entity.DefinitionId, out unit)
                || unit == null)
            {
                return 0d;
            }
            if (unit.IsAir == true)
            {
                return 0d;
            }
            return unit.Category != QuariRen.Definitions.UnitCategory.Infantry ? 0.6 : 1.0;
        }

        public ReadOnlyCollection<ScudZoneSnapshot> Snapshot()
        {
            // Returns an empty collection while invalid; otherwise it returns the zones in
            // insertion order.
            var values = new List<ScudZoneSnapshot>(zones.Count);
            if (IsValid)
            {
                foreach (Zone zone in zones)
                {
                    values.Add(new ScudZoneSnapshot(zone.Id, zone.Team, zone.Center, zone.Radius,
                        zone.StartedAt, zone.EndsAt));
                }
            }
            return values.AsReadOnly();
        }
    }
}
