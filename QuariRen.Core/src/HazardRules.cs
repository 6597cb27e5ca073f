using System;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Fixed hazard tuning: the crusher roster, what can be crushed, the per-mode storm default and
    /// the storm, toxin and blast figures.
    /// </summary>
    public static class HazardConfig
    {
        // The heavy vehicles that leave tracks and drive over infantry. The decoy only looks like a
        // heavy tank and crushes nothing.
        static readonly HashSet<string> Crushers = new HashSet<string>(StringComparer.Ordinal)
        {
            "HeavyTank", "MediumTank", "APC", "Harvester", "MCV",
        };

        public const double StormRadius = 96.0;
        public const double StormSpeed = 3.0;
        public const double StrikeInterval = 2.0;
        public const double LightningDamage = 60.0;
        public const double StormChance = 0.25;
        public const double BlueValueMultiplier = 2.0;
        public const double ToxinPerSecond = 6.0;
        public const double BlastRadius = 16.0;
        public const double BlastDamage = 150.0;
        public const double BlastEdgeFactor = 0.25;
        public const string BlastWarhead = "Cannon";
        public const double ChainDelay = 0.25;

        public static bool IsCrusher(string definitionId)
        {
            return definitionId != null && Crushers.Contains(definitionId);
        }

        /// <summary>Ground infantry is crushable; vehicles and aircraft are not.</summary>
        public static bool IsCrushable(UnitDefinition unit)
        {
            return unit != null && unit.Category == UnitCategory.Infantry && unit.IsAir != true;
        }

        /// <summary>Storms roll by default only in a normal match; the lobby choice overrides it.</summary>
        public static bool StormDefaultEnabled(MatchKind kind)
        {
            return kind == MatchKind.Normal;
        }

        /// <summary>Explosive weapons detonate blue crystals; bullets, claws and flame do not.</summary>
        public static bool DetonatesCrystal(string weapon)
        {
            return GameplayConfig.IsStructureDamageWeapon(weapon) || weapon == "IonStrike" || weapon == "Nuke";
        }
    }

    public sealed class HazardRulesOptions
    {
        public bool IonStorms { get; }
        public bool Blitz { get; }
        public int Seed { get; }

        public HazardRulesOptions(bool ionStorms, bool blitz, int seed)
        {
            IonStorms = ionStorms;
            Blitz = blitz;
            Seed = seed;
        }

        // A Blitz match lasts minutes, so its storms come sooner and pass faster.
        public double FirstRollDelay { get { return Blitz ? 60.0 : 180.0; } }
        public double RollInterval { get { return Blitz ? 30.0 : 60.0; } }
        public double StormDuration { get { return Blitz ? 30.0 : 60.0; } }
    }

    /// <summary>
    /// Environmental hazards: ion storms that drift over the map striking what stands under them,
    /// toxic blue crystal, blue crystal that blows up under explosive fire, and heavy vehicles
    /// crushing infantry. Every harm goes through the combat hazard entry points.
    /// </summary>
    public sealed class HazardRules
    {
        private sealed class PendingBlast
        {
            public int Cell;
            public double At;
        }

        private readonly MatchAuthority authority;
        private readonly CombatRules combat;
        private readonly Func<int, int, bool> hasResourceCell;
        private readonly Func<int, int, bool> removeResourceCell;
        private readonly HashSet<int> blueCells;
        private readonly HazardRulesOptions options;
        private readonly MatchStamp stamp;
        private readonly MapRandomStream random;
        private readonly int gridWidth;
        private readonly int gridHeight;
        private readonly double cellSize;
        private readonly List<PendingBlast> blasts = new List<PendingBlast>();
        private Dictionary<EntityKey, WorldPosition> tracks = new Dictionary<EntityKey, WorldPosition>();
        private bool invalidated;
        private bool started;
        private bool active;
        private double startedAt;
        private double endsAt;
        private double nextRollAt;
        private double nextStrikeAt;
        private double lastNow = -1;
        private WorldPosition origin;
        private double headingX;
        private double headingZ;

        public Func<long, bool> IsAiOwner { get; set; }
        public Func<EntityKey, bool> IsIdle { get; set; }
        public Action<EntityKey, WorldPosition> RequestMove { get; set; }

        public HazardRules(MatchAuthority authority, CombatRules combat, Func<int, int, bool> hasResourceCell,
            Func<int, int, bool> removeResourceCell, IReadOnlyCollection<int> blueTiberiumCells, HazardRulesOptions options)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.combat = combat ?? throw new ArgumentNullException("combat");
            this.hasResourceCell = hasResourceCell ?? throw new ArgumentNullException("hasResourceCell");
            this.removeResourceCell = removeResourceCell ?? throw new ArgumentNullException("removeResourceCell");
            this.options = options ?? throw new ArgumentNullException("options");
            blueCells = new HashSet<int>(blueTiberiumCells ?? Array.Empty<int>());
            stamp = authority.State.Stamp;
            random = new MapRandomStream(unchecked((uint)options.Seed));
            gridWidth = authority.State.GridWidth;
            gridHeight = authority.State.GridHeight;
            // Cell keys are row-major over the match grid, the same grid BlueTiberium.Select used.
            cellSize = authority.State.MapWidth / gridWidth;
        }

        public bool IsValid { get { return !invalidated && authority.State.Stamp.Equals(stamp); } }
        public bool StormActive { get { return IsValid && active; } }
        private WorldPosition StormCenter { get; set; }

        private bool Running()
        {
            return IsValid && authority.IsCurrent(stamp);
        }

        public void Invalidate()
        {
            invalidated = true;
            active = false;
            blasts.Clear();
            tracks.Clear();
        }

        /// <summary>Arms the storm rolls from the match start; a second call changes nothing.</summary>
        public void Start(double now)
        {
            if (!IsValid || started || !CoreLimits.Finite(now)) return;
            started = true;
            nextRollAt = now + options.FirstRollDelay;
        }

        /// <summary>Blue crystal is worth more to a harvester; every other cell keeps its value.</summary>
        public double CellValueMultiplier(int cellX, int cellZ)
        {
            return IsValid && IsBlue(cellX, cellZ) ? HazardConfig.BlueValueMultiplier : 1.0;
        }

        private bool IsBlue(int cellX, int cellZ)
        {
            return cellX >= 0 && cellZ >= 0 && cellX < gridWidth && cellZ < gridHeight
                && blueCells.Contains(BlueTiberium.CellKey(cellX, cellZ, gridWidth));
        }

        private WorldPosition CellCenter(int cell)
        {
            return new WorldPosition((cell % gridWidth + 0.5) * cellSize, 0.0, (cell / gridWidth + 0.5) * cellSize);
        }

        private static double Flat(WorldPosition a, WorldPosition b)
        {
            double dx = a.X - b.X, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        // Live units with a known definition, in the snapshot's kind-then-id order.
        private IEnumerable<KeyValuePair<EntityState, UnitDefinition>> Units()
        {
            foreach (EntityState entity in authority.State.SnapshotEntities())
            {
                UnitDefinition unit;
                if (entity.Key.Kind != EntityKind.Unit || entity.HitPoints <= 0
                    || !UnitDefinitions.TryGet(entity.DefinitionId, out unit) || unit == null) continue;
                yield return new KeyValuePair<EntityState, UnitDefinition>(entity, unit);
            }
        }

        private int TeamOf(long owner)
        {
            RosterEntry roster;
            return authority.State.TryGetPlayer(owner, out roster) ? roster.Team : 0;
        }

        /// <summary>
        /// A crusher that moved since the last tick kills every crushable enemy under its
        /// footprint. A crusher standing still crushes nothing.
        /// </summary>
        public int CrushTick()
        {
            if (!Running()) return 0;
            var units = new List<KeyValuePair<EntityState, UnitDefinition>>(Units());
            var seen = new Dictionary<EntityKey, WorldPosition>();
            int crushed = 0;
            foreach (var crusher in units)
            {
                if (!HazardConfig.IsCrusher(crusher.Value.Id)) continue;
                EntityState body;
                if (!authority.State.TryGetEntity(crusher.Key.Key, out body) || body.HitPoints <= 0) continue;
                seen[body.Key] = body.Position;
                WorldPosition last;
                // The first sighting only records where the crusher stands.
                if (!tracks.TryGetValue(body.Key, out last) || Flat(last, body.Position) < 1e-6) continue;
                int team = TeamOf(body.Owner);
                if (team <= 0) continue;
                double reach = crusher.Value.Footprint * 0.5;
                foreach (var victim in units)
                {
                    EntityState live;
                    if (!HazardConfig.IsCrushable(victim.Value) || !authority.State.TryGetEntity(victim.Key.Key, out live)
                        || live.HitPoints <= 0) continue;
                    int victimTeam = TeamOf(live.Owner);
                    if (victimTeam <= 0 || victimTeam == team || Flat(live.Position, body.Position) > reach) continue;
                    if (combat.TryApplyHazardDamageHost(stamp, live.Key, live.HitPoints, "Crush", body.Position)) crushed++;
                }
            }
            tracks = seen;
            return crushed;
        }

        /// <summary>Infantry standing on blue crystal that still holds ore takes toxin damage.</summary>
        public int ToxicityTick(double dt, double now)
        {
            if (!Running() || blueCells.Count == 0 || !CoreLimits.Finite(dt) || dt <= 0 || !CoreLimits.Finite(now)) return 0;
            int hits = 0;
            foreach (var unit in Units())
            {
                if (unit.Value.Category != UnitCategory.Infantry || unit.Value.IsAir == true) continue;
                WorldPosition p = unit.Key.Position;
                int cellX = (int)Math.Floor(p.X / cellSize), cellZ = (int)Math.Floor(p.Z / cellSize);
                if (!IsBlue(cellX, cellZ) || !hasResourceCell(cellX, cellZ)) continue;
                if (combat.TryApplyHazardDamageHost(stamp, unit.Key.Key, HazardConfig.ToxinPerSecond * dt, "Toxin", p)) hits++;
            }
            return hits;
        }

        /// <summary>
        /// An explosive impact arms every blue crystal cell it lands in or whose centre its splash
        /// reaches. The blasts go off in BlastTick, outside the combat call that reported the
        /// impact.
        /// </summary>
        public int OnExplosiveImpact(WorldPosition center, string weapon, double splash, double now)
        {
            if (!Running() || blueCells.Count == 0 || !center.IsFinite || !CoreLimits.Finite(now)
                || !HazardConfig.DetonatesCrystal(weapon)) return 0;
            double reach = CoreLimits.Finite(splash) && splash > 0 ? splash : 0;
            int hitX = (int)Math.Floor(center.X / cellSize), hitZ = (int)Math.Floor(center.Z / cellSize);
            int armed = 0;
            foreach (int cell in blueCells)
            {
                bool under = cell % gridWidth == hitX && cell / gridWidth == hitZ;
                if ((under || Flat(CellCenter(cell), center) <= reach) && Arm(cell, now)) armed++;
            }
            return armed;
        }

        private bool Arm(int cell, double at)
        {
            foreach (PendingBlast pending in blasts) if (pending.Cell == cell) return false;
            if (!hasResourceCell(cell % gridWidth, cell / gridWidth)) return false;
            blasts.Add(new PendingBlast { Cell = cell, At = at });
            return true;
        }

        /// <summary>
        /// Sets off every armed blast that is due: the crystal is removed, the blast harms
        /// everything in its radius, and blue crystal within the radius goes off a moment later.
        /// </summary>
        public int BlastTick(double now)
        {
            if (!Running() || blasts.Count == 0 || !CoreLimits.Finite(now)) return 0;
            int fired = 0;
            var due = blasts.FindAll(b => b.At <= now);
            foreach (PendingBlast blast in due)
            {
                blasts.Remove(blast);
                int cellX = blast.Cell % gridWidth, cellZ = blast.Cell / gridWidth;
                // Crystal harvested away or already blown before its turn does nothing.
                if (!hasResourceCell(cellX, cellZ) || !removeResourceCell(cellX, cellZ)) continue;
                WorldPosition center = CellCenter(blast.Cell);
                combat.ApplyHazardBlastHost(stamp, center, HazardConfig.BlastRadius, HazardConfig.BlastDamage,
                    HazardConfig.BlastWarhead, "BlueBlast", HazardConfig.BlastEdgeFactor);
                fired++;
                foreach (int cell in blueCells)
                    if (Flat(CellCenter(cell), center) <= HazardConfig.BlastRadius) Arm(cell, now + HazardConfig.ChainDelay);
            }
            return fired;
        }

        /// <summary>
        /// Rolls for, moves and ends the ion storm. While it lasts lightning strikes one body
        /// standing under it every strike interval, and idle AI units walk out of it. Returns true
        /// on the tick the storm starts or ends.
        /// </summary>
        public bool StormTick(double now)
        {
            if (!Running() || !started || !CoreLimits.Finite(now) || now < lastNow) return false;
            lastNow = now;
            bool was = active;
            if (active && now >= endsAt)
            {
                active = false;
                nextRollAt = endsAt + options.RollInterval;
            }
            else if (!active && options.IonStorms && now >= nextRollAt)
            {
                nextRollAt = now + options.RollInterval;
                if (random.Fraction() < HazardConfig.StormChance) Begin(now);
            }
            if (active)
            {
                Drift(now);
                if (now >= nextStrikeAt) { nextStrikeAt = now + HazardConfig.StrikeInterval; Strike(); }
                Evacuate();
            }
            return active != was;
        }

        private void Begin(double now)
        {
            active = true;
            startedAt = now;
            endsAt = now + options.StormDuration;
            nextStrikeAt = now;
            origin = new WorldPosition(random.Fraction() * authority.State.MapWidth, 0.0,
                random.Fraction() * authority.State.MapHeight);
            double angle = random.Fraction() * 2.0 * Math.PI;
            headingX = Math.Cos(angle);
            headingZ = Math.Sin(angle);
            StormCenter = origin;
        }

        // The storm drifts along its heading and stops at the map edge.
        private void Drift(double now)
        {
            double travelled = HazardConfig.StormSpeed * (now - startedAt);
            StormCenter = new WorldPosition(
                Math.Max(0.0, Math.Min(authority.State.MapWidth, origin.X + headingX * travelled)), 0.0,
                Math.Max(0.0, Math.Min(authority.State.MapHeight, origin.Z + headingZ * travelled)));
        }

        private void Strike()
        {
            var under = new List<EntityState>();
            foreach (EntityState entity in authority.State.SnapshotEntities())
                if (entity.HitPoints > 0 && entity.Key.Kind != EntityKind.Resource
                    && Flat(entity.Position, StormCenter) <= HazardConfig.StormRadius) under.Add(entity);
            if (under.Count == 0) return;
            EntityState struck = under[random.Inclusive(0, under.Count - 1)];
            combat.TryApplyHazardDamageHost(stamp, struck.Key, HazardConfig.LightningDamage, "Lightning", struck.Position);
        }

        // An idle AI ground unit under the storm is sent just past its edge, straight away from
        // the centre, or towards the middle of the map where that way runs off the map.
        private void Evacuate()
        {
            Func<long, bool> isAi = IsAiOwner; Func<EntityKey, bool> isIdle = IsIdle;
            Action<EntityKey, WorldPosition> move = RequestMove;
            if (isAi == null || isIdle == null || move == null) return;
            double width = authority.State.MapWidth, height = authority.State.MapHeight;
            double reach = HazardConfig.StormRadius + 16.0;
            foreach (var unit in Units())
            {
                EntityState entity = unit.Key;
                double distance = Flat(entity.Position, StormCenter);
                if (unit.Value.IsAir == true || distance > HazardConfig.StormRadius || !isAi(entity.Owner)
                    || !isIdle(entity.Key)) continue;
                double x = StormCenter.X + (distance > 1e-6 ? (entity.Position.X - StormCenter.X) / distance : -headingX) * reach;
                double z = StormCenter.Z + (distance > 1e-6 ? (entity.Position.Z - StormCenter.Z) / distance : -headingZ) * reach;
                if (x < 0 || z < 0 || x > width || z > height)
                {
                    var middle = new WorldPosition(width / 2, 0.0, height / 2);
                    double toMiddle = Math.Max(1e-6, Flat(middle, StormCenter));
                    x = StormCenter.X + (middle.X - StormCenter.X) / toMiddle * reach;
                    z = StormCenter.Z + (middle.Z - StormCenter.Z) / toMiddle * reach;
                }
                move(entity.Key, new WorldPosition(Math.Max(0.0, Math.Min(width, x)), entity.Position.Y,
                    Math.Max(0.0, Math.Min(height, z))));
            }
        }

        public IonStormSnapshot SnapshotStorm()
        {
            // An invalid instance reports no storm rather than a stale one.
            return IsValid ? new IonStormSnapshot(stamp, active, startedAt, endsAt) : null;
        }
    }
}
