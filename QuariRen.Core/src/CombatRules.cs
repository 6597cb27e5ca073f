/*
 * Resolves combat on the host. It validates target and fire requests, advances a per-attacker
 * weapon clock that turns elapsed time into shot credits, and applies direct, splash, bomb,
 * structure, hazard, blast and area damage to entity hit points. Most public entries first pass
 * Running, which resets all per-match state whenever the authority's stamp has moved on, and then
 * resolve keys through Live and Eligible against the authority's entity snapshots. Damage goes
 * through ApplyHealthDamage, which updates the authority, removes destroyed bodies, awards veteran
 * rank and queues readouts into a bounded queue that callers drain. Delayed bomb rounds are
 * scheduled on the ImpactClock and recheck the stamp they were issued under when they land, and a
 * hook that throws is counted as a lifecycle fault instead of propagating.
 */
using System;
using System.Collections.Generic;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    // Host-authored combat. Every query validates the current match stamp and
    // resolves shooter and target through the authority's copied snapshots;
    // Clients cannot choose targets, damage amounts, rank, or events.
    public sealed class CombatRules : IDisposable
    {
        /// <summary>
        /// Cap on queued readouts: Emit drops the oldest entry once this many are waiting. It is
        /// also the largest budget DrainReadouts accepts.
        /// </summary>
        public const int MaxReadouts = 256;
        /// <summary>
        /// TryFindTarget refuses an entire candidate list longer than this. The snapshot-scanning
        /// searches instead stop after this many bodies pass their cheap filters.
        /// </summary>
        public const int MaxAcquireCandidates = 256;
        /// <summary>
        /// One weapon clock per attacker, created lazily on the first fire request. The map is
        /// capped at 16384 entries (dead keys are pruned first), an entry is dropped when its
        /// entity is destroyed, and Reset clears it.
        /// </summary>
        readonly Dictionary<EntityKey, WeaponState> clocks = new Dictionary<EntityKey, WeaponState>();
        /// <summary>
        /// Kill count and rank per unit, with the same 16384 cap and pruning as the clocks. It is
        /// cleared on Reset and on the unit's destruction.
        /// </summary>
        readonly Dictionary<EntityKey, Veteran> veterans = new Dictionary<EntityKey, Veteran>();
        readonly Queue<CombatReadout> readouts = new Queue<CombatReadout>();
        /// <summary>
        /// Source of the match stamp, roster and entity snapshots. In this class it is the only
        /// route for writing hit points (TryUpdateEntity) and removing bodies (RemoveEntity).
        /// </summary>
        readonly MatchAuthority authority;
        readonly ICombatPolicy policy;
        /// <summary>
        /// Validated in the constructor. It is the firing height of air attackers and the endpoint
        /// height used in bomb flight-time calculations.
        /// </summary>
        readonly double airHeight;
        readonly double gridSize;
        /// <summary>
        /// The stamp this instance's clocks, veterans and readouts belong to. It is compared with
        /// the authority's stamp in Running, Rank and DrainReadouts, and any mismatch triggers
        /// Reset.
        /// </summary>
        MatchStamp stamp;
        bool disposed;
        /// <summary>
        /// AimToleranceUnit is also the target height for ground bodies when a bomb's time of
        /// flight is computed.
        /// </summary>
        public const double AimToleranceUnit = 1.6;
        public const double AimToleranceAir = 3.0;
        public const double AimToleranceBuilding = 3.5;
        /// <summary>
        /// These heights become a body's aim height in the air-to-ground cone fallback when its
        /// stored Y is not positive.
        /// </summary>
        public const double AimUnitCenterHeight = 1.0;
        public const double AimBuildingCenterHeight = 1.5;
        /// <summary>
        /// Added to the weapon's reach for the coarse planar cull in TryFindAimedTarget, so bodies
        /// a little beyond range still reach the precise ray test.
        /// </summary>
        const double AimPrefilterSlack = 32.0;
        /// <summary>
        /// Built over the same authority. It holds scheduled bomb impacts, its own running state
        /// gates every call through Running, and Dispose disposes it.
        /// </summary>
        public ImpactClock Impacts { get; }
        public double AirAimHeight { get { return airHeight; } }
        public long DroppedReadouts { get; private set; }
        /// <summary>
        /// Incremented whenever a hook or policy callback throws, and when a structure damage
        /// callback throws. Reset returns it to zero.
        /// </summary>
        public long LifecycleFaults { get; private set; }

        /// <summary>
        /// Binds this instance to one authority for its lifetime. It captures the current stamp and
        /// subscribes Reset to IdentityInvalidated, and Dispose removes that subscription. A null
        /// authority throws; a null policy is accepted, but then TryWeapon finds no weapon for any
        /// entity.
        /// </summary>
        public CombatRules(
			MatchAuthority authority,
			ICombatPolicy policy,
			double? airCruiseHeight = null)
        {
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.policy = policy;
            // A null argument takes the game default. An explicit value must be finite and within
            // 0 to 1,000,000, so 0.0 is accepted while a negative value, NaN or 1e7 throws.
            airHeight = airCruiseHeight ?? GameDefinition.Default.AirCruiseHeight;
			// A building's hit radius throughout this class is its larger footprint side times
			// this grid size times 0.5.
			gridSize = GameDefinition.Default.GridSize;
			if (!CoreLimits.Finite(airHeight)
			    || airHeight < 0.0
			    || airHeight > 1000000.0)
                throw new ArgumentOutOfRangeException("airCruiseHeight");
            // The stamp is captured before the Reset subscription, so the first Running call
            // matches it without resetting.
            stamp = authority.State.Stamp;
            Impacts = new ImpactClock(authority);
            authority.IdentityInvalidated += Reset;
        }

        /// <summary>
        /// Discards every piece of per-match state: clocks, veterans, queued readouts and both
        /// counters. It then adopts the authority's current stamp. Bombs already on the impact
        /// clock are left alone and recheck their issue-time stamp when they land.
        /// </summary>
        void Reset()
        {
            clocks.Clear();
            veterans.Clear();
            readouts.Clear();
            DroppedReadouts = 0;
            LifecycleFaults = 0;
            stamp = authority.State.Stamp;
        }

        /// <summary>
        /// Gate for host operations. It first resynchronises with the authority, resetting on a
        /// stamp change, and then requires that this instance is not disposed, that the caller's
        /// expected stamp equals the current one, and that the impact clock is running. The impact
        /// clock also supplies now.
        /// </summary>
        bool Running(MatchStamp expected, out double now)
        {
            if (!stamp.Equals(authority.State.Stamp))
                Reset();
            // Assigned before the short-circuit chain so the out value is defined when an earlier
            // check fails.
            now = 0.0;
            return !disposed && expected.Equals(stamp)
			    && Impacts.Running(out now);
        }

        /// <summary>
        /// Owner 0 succeeds with team 0, meaning an unowned body. A non-zero owner must be a
        /// participating roster entry. Team 0 differs from every positive team, so unowned bodies
        /// count as enemies of each side, which is why shooters must separately have team &gt; 0.
        /// </summary>
        bool Team(long owner, out int team)
        {
            team = 0;
            if (owner == 0) return true;
            if (!authority.State.TryGetPlayer(owner, out RosterEntry player)
                || !player.Participating)
                return false;
            team = player.Team;
            return true;
        }

        /// <summary>
        /// A key is live only when it is valid, belongs to this match's uid, exists in the
        /// authority, has positive hit points, is not a resource and sits at a valid position. The
        /// entity is re-read on each call, so callers use it to refresh their view after any
        /// mutation.
        /// </summary>
        bool Live(EntityKey key, out EntityState entity)
        {
            entity = null;
            return key.IsValid && key.MatchUid == stamp.MatchUid
                && authority.State.TryGetEntity(key, out entity)
                && entity.HitPoints > 0
                && key.Kind != EntityKind.Resource
                && SpatialBody.ValidPosition(entity.Position);
        }

        /// <summary>
        /// Weapon parameters copied from a unit definition or a defense building definition. As a
        /// readonly value, the copy a bomb closure captures keeps the numbers computed when the
        /// round was fired.
        /// </summary>
        readonly struct Weapon
        {
            public readonly double Damage, Rate, Range, MinRange, Splash;
            public readonly string Type;
            public readonly bool CanHitAir, AirOnly, Defense;
            public readonly ArmorType? Only;

            public Weapon(UnitDefinition u)
            {
                Damage = u.Damage;
                Rate = u.AttackRate;
                Range = u.Range;
                // Absent values become 0, which disables the minimum-range check and the splash
                // pass in Apply.
                MinRange = u.MinRange ?? 0.0;
                Splash = u.Splash ?? 0.0;
                // Kept as the weapon-type name because DamageDefinitions and readouts key on it.
                // The name "Bomb" selects the delayed impact path.
                Type = u.WeaponType.ToString();
                CanHitAir = u.CanHitAir == true;
                AirOnly = false;
                Defense = false;
                Only = u.TargetsOnly;
            }

            // A defense's shot interval lengthens as its power readiness drops.
            public Weapon(BuildingDefinition b, double power)
            {
                Damage = b.DefenseDamage ?? 0.0;
                // Example: with a base rate of 2.0, full power 1.0 gives 2.0, power 0.5 gives 4.0,
                // and any power at or below 0.25 (including 0) clamps to 0.25 and gives 8.0.
                Rate = (b.DefenseRate ?? 1.0) / Math.Max(power, 0.25);
                Range = b.DefenseRange ?? 0.0;
                MinRange = 0.0; Splash = 0.0;
                Type = (b.DefenseWeapon ?? WeaponType.Cannon).ToString();
                CanHitAir = b.DefenseCanHitAir == true;
                AirOnly = b.DefenseTargetsOnlyAir == true;
                // Marks a building defense, so Eligible rejects every building target for it.
                Defense = true;
                Only = null;
            }
        }

        /// <summary>
        /// Last is the time of the previous clock update. Remaining is the time until the next shot
        /// credit and may go negative while engaged, which banks owed rounds. Engaged records
        /// whether the previous update had an eligible target.
        /// </summary>
        sealed class WeaponState
        {
            public double Last;
            public double Remaining;
            public bool Engaged;
        }

        /// <summary>
        /// Rank rises from 0 to 1 at two confirmed kills and from 1 to 2 at five. Each rank adds
        /// 25% to outgoing damage through the rank multiplier.
        /// </summary>
        sealed class Veteran
        {
            public int Kills;
            public int Rank;
        }

        /// <summary>
        /// Yields a weapon only when the policy reports an enabled operation whose energy
        /// multiplier is finite and within 0 to 1. A null policy, or one whose lookup throws,
        /// yields none. Units use the owner's unit catalogue and buildings qualify only as
        /// defenses. A zero damage or rate rejects the weapon, so non-combat bodies stop here.
        /// </summary>
        bool TryWeapon(EntityState entity, out Weapon weapon)
        {
            weapon = default(Weapon);
            if (policy == null) return false;
            CombatOperation operation;
            try
            {
                if (!policy.TryGetOperation(entity, out operation)) return false;
            }
            catch { return false; }
            if (!operation.Enabled || !CoreLimits.Finite(operation.EnergyMultiplier)
                || operation.EnergyMultiplier < 0.0
                || operation.EnergyMultiplier > 1.0)
                return false;
            // Owner-local catalogues: another side may overlap an id exactly.
            if (entity.Key.Kind == EntityKind.Unit
                && FactionCatalog.TryUnitFor(authority.State, entity.Owner,
                    entity.DefinitionId, out UnitDefinition unit))
            {
                weapon = new Weapon(unit);
            }
            else if (entity.Key.Kind == EntityKind.Building
                && FactionCatalog.TryBuildingFor(authority.State, entity.Owner,
                    entity.DefinitionId, out BuildingDefinition def)
                && def.IsDefense == true)
            {
                // Power modifies only an actual defense's rate.
                weapon = new Weapon(def, operation.EnergyMultiplier);
            }
            else return false;
            return weapon.Damage > 0.0 && weapon.Rate > 0.0;
        }

        /// <summary>
        /// Visibility is the policy's per-team verdict. A null policy or a throwing call counts as
        /// not visible.
        /// </summary>
        bool Visible(int team, EntityState target)
        {
            try
            {
                return policy != null && policy.IsVisible(team, target);
            }
            catch { return false; }
        }

        /// <summary>
        /// The attacker needs a positive team, and the target needs a different team (team 0 counts
        /// as different) that the attacker's team can see. Units are checked against air
        /// capability, AirOnly and TargetsOnly. Buildings are only open to non-defense weapons and
        /// never to mines. Any other kind, or an unknown definition, is rejected.
        /// </summary>
        bool Eligible(EntityState attacker, Weapon weapon, EntityState target,
            bool requireRange)
        {
            if (!Team(attacker.Owner, out int team) || team <= 0
                || !Team(target.Owner, out int other) || team == other
                || !Visible(team, target))
                return false;
            string armor;
            double hitRadius = 0;
            if (target.Key.Kind == EntityKind.Unit
                && UnitDefinitions.TryGet(target.DefinitionId,
                    out UnitDefinition unit))
            {
                // Example: a target whose definition has IsAir true is refused by a weapon whose
                // CanHitAir is false.
                if (unit.IsAir == true && !weapon.CanHitAir) return false;
                if ((weapon.AirOnly && unit.IsAir != true)
                    || (weapon.Only.HasValue && weapon.Only.Value != unit.ArmorType))
                    return false;
                armor = unit.ArmorType.ToString();
            }
            else if (!weapon.Defense && target.Key.Kind == EntityKind.Building
                && BuildingDefinitions.TryGet(target.DefinitionId,
                    out BuildingDefinition building))
            {
                // Mines are automatic triggers, never an attack order target.
                if (building.IsMine == true
                    || (weapon.Only.HasValue
                        && weapon.Only.Value != ArmorType.Building))
                    return false;
                armor = building.ArmorType.ToString();
                // Example: a 3 by 2 footprint with a grid size of 2 gives a hit radius of 3 × 2 ×
                // 0.5 = 3.
                hitRadius = Math.Max(building.FootprintX,
                    building.FootprintZ) * gridSize * 0.5;
            }
            else return false;
            // A zero or negative multiplier for this weapon and armor pair means the weapon cannot
            // hurt the target, so it is never chosen.
            if (DamageDefinitions.GetMultiplier(weapon.Type, armor) <= 0.0)
                return false;
            double distance = Distance(attacker.Position, target.Position);
            // Distances are planar. The minimum range is measured to the target's center, while
            // the maximum is widened by the building hit radius. Example: range 10, range factor
            // 1.2 and hit radius 3 reach out to 15.
            return !requireRange
                || (distance >= weapon.MinRange
                    && distance <= weapon.Range * RangeFactor(attacker.Key)
                        + hitRadius);
        }

        // Shared eligibility without the range check.
        public bool CanTarget(MatchStamp expected, EntityKey attackerKey,
            EntityKey targetKey)
        {
            // Accepts an order target that may still be out of reach. Running runs first so a
            // stale stamp resets state before any key lookup.
            return Running(expected, out _)
                && Live(attackerKey, out EntityState attacker)
                && Live(targetKey, out EntityState target)
                && TryWeapon(attacker, out Weapon weapon)
                && Eligible(attacker, weapon, target, false);
        }

        // The only route a Client attack uses after its seat is admitted.
        public bool ValidateTargetForActor(ActorContext actor,
            MatchStamp expected, EntityKey attackerKey, EntityKey targetKey)
        {
            // The attacker is looked up again because CanTarget's out values stay inside it. The
            // ownership check then ties the attacker to the admitted actor.
            return authority.Admitted(actor)
                && CanTarget(expected, attackerKey, targetKey)
                && Live(attackerKey, out EntityState attacker)
                && attacker.Owner == actor.Owner;
        }

        /// <summary>
        /// The same chain as CanTarget, but Eligible also enforces minimum and maximum range.
        /// </summary>
        public bool CanAttack(MatchStamp expected, EntityKey attackerKey,
            EntityKey targetKey)
        {
            return Running(expected, out _)
                && Live(attackerKey, out EntityState attacker)
                && Live(targetKey, out EntityState target)
                && TryWeapon(attacker, out Weapon weapon)
                && Eligible(attacker, weapon, target, true);
        }

        /// <summary>
        /// Chooses among caller-supplied candidates. An oversized list is refused as a whole rather
        /// than truncated.
        /// </summary>
        public bool TryFindTarget(MatchStamp expected, EntityKey attackerKey,
            IReadOnlyList<EntityKey> candidates, out EntityKey targetKey)
        {
            targetKey = default(EntityKey);
            if (!Running(expected, out _) || candidates == null
                || candidates.Count > MaxAcquireCandidates
                || !Live(attackerKey, out EntityState attacker)
                || !TryWeapon(attacker, out Weapon weapon))
                return false;
            EntityState best = null;
            double bestDistance = double.MaxValue;
            bool bestPriority = false;
            var seen = new HashSet<EntityKey>();
            foreach (EntityKey key in candidates)
            {
                // Repeated keys and stale candidates cannot starve the finite
                // candidate window or keep a missing target selected.
                if (!seen.Add(key) || !Live(key, out EntityState target)
                    || !Eligible(attacker, weapon, target, true)) continue;
                // Get is used without a guard here because Eligible has already resolved this
                // definition.
                bool air = target.Key.Kind == EntityKind.Unit
                    && UnitDefinitions.Get(target.DefinitionId).IsAir == true;
                double targetRadius = target.Key.Kind == EntityKind.Building
                    ? Math.Max(BuildingDefinitions.Get(target.DefinitionId)
                        .FootprintX,
                        BuildingDefinitions.Get(target.DefinitionId)
                        .FootprintZ) * gridSize * 0.5
                    : 0.0;
                // The distance is measured to a building's footprint edge and clamped at 0.
                // Example: a building 8 away with a hit radius of 3 scores 5.
                double distance = Math.Max(0.0,
                    Distance(attacker.Position, target.Position) - targetRadius);
                // Anti-air prefers an air target over any ground one.
                bool antiAir = attacker.DefinitionId == "AntiAir";
                // Because && binds tighter than ||, an anti-air attacker first replaces a ground
                // best with any air target and then compares only air targets by distance. Other
                // attackers take the nearest candidate, and ties go to the lower key. Example:
                // holding ground at 3, an air target at 9 wins; a later ground target at 1 loses.
                bool better = best == null
                    || (antiAir && air && !bestPriority)
                    || (!(antiAir && bestPriority) || air)
                        && (distance < bestDistance
                            || (distance == bestDistance
                                && SpatialIndex.CompareKeys(key, best.Key) < 0));
                if (better)
                {
                    best = target;
                    bestDistance = distance;
                    bestPriority = air;
                }
            }
            if (best == null) return false;
            targetKey = best.Key;
            return true;
        }

        /// <summary>
        /// Besides admission and ownership, this uses the same host path, so a player's fire
        /// request can bank up to eight rounds like the host's.
        /// </summary>
        public bool TryFireForActor(ActorContext actor, MatchStamp expected,
            EntityKey attackerKey, EntityKey targetKey,
            out CombatFireReceipt receipt)
        {
            receipt = null;
            return authority.Admitted(actor)
                && Running(expected, out _)
                && Live(attackerKey, out EntityState attacker)
                && attacker.Owner == actor.Owner
                && TryFireHost(expected, attackerKey, targetKey, out receipt);
        }

        public bool TryFireHost(MatchStamp expected, EntityKey attackerKey,
            EntityKey targetKey, out CombatFireReceipt receipt)
        {
			// Up to eight credits per call, so a long gap between calls catches up with at most
			// eight rounds.
			return FireHost(expected, attackerKey, targetKey, 8, out receipt);
        }

        // Host: a single aimed shot at the nearest enemy the aim ray crosses.
        // A miss idles the attacker's clock immediately rather than waiting
        // for the prune.
        public bool TryFireAimed(MatchStamp expected, EntityKey attackerKey,
            WorldPosition aimOrigin, WorldPosition aimDirection,
            out CombatFireReceipt receipt)
        {
            // A single credit per call. The search runs with no extra reach, so the ordinary range
            // check applies.
            receipt = null;
            if (!TryFindAimedTarget(expected, attackerKey,
                aimOrigin, aimDirection, out EntityKey targetKey, 0.0))
            {
                IdleHost(expected, attackerKey);
                return false;
            }
            return FireHost(expected, attackerKey, targetKey, 1, out receipt);
        }

        // Host-only target eligibility for an explicit fire request. No shot,
        // damage, combat-state, or readout mutation occurs during the search.
        public bool TryFindAimedTarget(MatchStamp expected,
            EntityKey attackerKey, WorldPosition aimOrigin,
            WorldPosition aimDirection, out EntityKey targetKey,
            double extraRange = 0.0)
        {
            // Rejects non-finite input and any extra reach outside 0 to 16 before touching any
            // state.
            targetKey = default(EntityKey);
            if (!aimOrigin.IsFinite || !aimDirection.IsFinite
                || !CoreLimits.Finite(extraRange) || extraRange < 0.0
                || extraRange > 16.0)
                return false;
            // Finite by validation, vector magnitude overflow is rejected.
            double mag = Math.Sqrt(
                aimDirection.X * aimDirection.X
                + aimDirection.Y * aimDirection.Y
                + aimDirection.Z * aimDirection.Z);
            // Example: a direction of (0, 0, 0) has magnitude 0 and is refused rather than divided
            // by.
            if (!CoreLimits.Finite(mag) || mag < 0.000001) return false;
            // Normalising makes every t in the ray tests a distance along the beam.
            double dx = aimDirection.X / mag;
            double dy = aimDirection.Y / mag;
            double dz = aimDirection.Z / mag;
            if (!Running(expected, out _)
                || !Live(attackerKey, out EntityState attacker)
                || !TryWeapon(attacker, out Weapon weapon)
                || !Team(attacker.Owner, out int team) || team <= 0)
                return false;
            // A coarse prefilter only; the accepted ray is the stricter beam.
            double prefilterRange = weapon.Range * RangeFactor(attacker.Key)
                + AimPrefilterSlack + extraRange;
            EntityState searched = null;
            double searchedT = double.MaxValue;
            int considered = 0;
            System.Collections.ObjectModel.ReadOnlyCollection<EntityState>
                live = authority.State.SnapshotEntities();
            // The scan stops after 16384 snapshot entries.
            for (int index = 0; index < live.Count && index < 16384; index++)
            {
                EntityState body = live[index];
                // Only the cheap checks run before the count: alive, not a resource, not the
                // attacker, on a hostile side and inside the cull radius.
                if (body.HitPoints <= 0 || body.Key.Kind == EntityKind.Resource
                    || body.Key.Equals(attacker.Key)
                    || !Team(body.Owner, out int otherTeam)
                    || otherTeam == team
                    || Distance(attacker.Position, body.Position) > prefilterRange)
                    continue;
                // Counts bodies that passed the cull. At the 257th the scan ends, so hostiles late
                // in snapshot order are not considered.
                if (++considered > MaxAcquireCandidates) break;
                if (!Live(body.Key, out EntityState target)) continue;
                // With no extra reach, Eligible enforces range itself. With extra reach the check
                // is skipped here and the widened test below applies.
                if (!Eligible(attacker, weapon, target, extraRange <= 0.0)) continue;
                if (extraRange > 0.0)
                {
                    // A widened reach still honours the minimum range.
                    double reachRadius = target.Key.Kind == EntityKind.Building
                        && BuildingDefinitions.TryGet(target.DefinitionId,
                            out BuildingDefinition reachDefinition)
                        ? Math.Max(reachDefinition.FootprintX,
                            reachDefinition.FootprintZ) * gridSize * 0.5
                        : 0.0;
                    double reachDistance = Distance(attacker.Position,
                        target.Position);
                    // Example: range 10, factor 1, hit radius 2 and extra reach 4 accept up to 16.
                    // A body closer than the minimum range is still refused.
                    if (reachDistance < weapon.MinRange
                        || reachDistance > weapon.Range * RangeFactor(attacker.Key)
                            + reachRadius + extraRange)
                        continue;
                }
                {
                    // The building's own volume, widened by the aim assist at
                    // its planar distance from the aim origin.
                    if (target.Key.Kind == EntityKind.Building)
                    {
                        BuildingDefinition definition;
                        if (!BuildingDefinitions.TryGet(target.DefinitionId,
                            out definition)) continue;
                        AimVolumeConfig.BuildingVolume(definition, target.Position,
                            gridSize, out double minX, out double maxX, out double minY,
                            out double maxY, out double minZ, out double maxZ);
                        // The margin grows with planar distance from the aim origin. Example: with
                        // a tangent of 0.05, a building 20 away gains 1 unit on every side of its
                        // box.
                        double margin = Math.Sqrt(
                            (target.Position.X - aimOrigin.X)
                            * (target.Position.X - aimOrigin.X)
                            + (target.Position.Z - aimOrigin.Z)
                            * (target.Position.Z - aimOrigin.Z))
                            * AimVolumeConfig.AimAssistTan;
                        if (!AimVolumeConfig.RayBox(aimOrigin, dx, dy, dz,
                            minX - margin, maxX + margin, minY - margin, maxY + margin,
                            minZ - margin, maxZ + margin, out double bt))
                            continue;
                        // The earliest entry along the beam wins. Ties go to the lower key, so the
                        // choice does not depend on snapshot order.
                        if (searched == null || bt < searchedT
                            || (bt == searchedT && SpatialIndex.CompareKeys(
                                target.Key, searched.Key) < 0))
                        {
                            searched = target;
                            searchedT = bt;
                        }
                        continue;
                    }
                    UnitDefinitions.TryGet(target.DefinitionId, out UnitDefinition
                        targetDefinition); double yLow, yTop, assistFloor;
                    // A unit's target volume is a vertical segment from yLow to yTop, and
                    // assistFloor is its minimum horizontal tolerance.
                    AimVolumeConfig.UnitVolume(targetDefinition, target.Position,
                        airHeight, out yLow, out yTop, out assistFloor);
                    // Gives the distance t along the beam to the segment and how far the beam
                    // passes beside it horizontally.
                    AimVolumeConfig.RayToVerticalSegment(aimOrigin, dx, dy, dz,
                        target.Position.X, yLow, yTop, target.Position.Z,
                        out double t, out double horizontalLead);
                    // A segment at or behind the aim origin cannot be hit.
                    if (t <= 0)
                        continue;
                    // The tolerance grows with distance but never drops below the floor. Example:
                    // floor 1 and tangent 0.05 allow 2 at t = 40 and still 1 at t = 10.
                    if (horizontalLead > Math.Max(
                        assistFloor, t * AimVolumeConfig.AimAssistTan))
                        continue;
                    // Units and buildings compete on the same distance along the beam, so the
                    // first body the beam reaches is chosen.
                    if (searched == null || t < searchedT
                        || (t == searchedT && SpatialIndex.CompareKeys(
                        target.Key, searched.Key) < 0))
                    {
                        searched = target;
                        searchedT = t;
                    }
                }
            }
            if (searched == null) return false;
            targetKey = searched.Key;
            return true;
        }

        // Host: fire at the point an impact marker fell at, provided a live
        // enemy still stands within the request's (bounded) radius.
        // Targets the single nearest such enemy; splash around that unit's
        // own position is `Apply`'s job, shared with the direct aim and
        // order-target paths. No fallback, same rules as `TryFireAimed`.
        public bool TryFireAtPoint(MatchStamp expected, EntityKey attackerKey,
            WorldPosition impactPoint, double radius,
            out CombatFireReceipt receipt)
        {
            // Same pattern as TryFireAimed: a failed search idles the clock, and a success fires a
            // single credit.
            receipt = null;
            if (!TryFindNearPoint(expected, attackerKey,
                impactPoint, radius, out EntityKey targetKey))
            {
                IdleHost(expected, attackerKey);
                return false;
            }
            return FireHost(expected, attackerKey, targetKey, 1, out receipt);
        }

        // Host: a single shot at the enemy nearest the ground point the aim
        // beam meets. No fallback, same rules as `TryFireAimed`.
        public bool TryFireAirToGround(MatchStamp expected,
            EntityKey attackerKey, WorldPosition aimOrigin,
            WorldPosition aimDirection, out CombatFireReceipt receipt)
        {
            receipt = null;
            if (!TryFindAirToGroundTarget(expected, attackerKey,
                aimOrigin, aimDirection, out EntityKey targetKey))
            {
                IdleHost(expected, attackerKey);
                return false;
            }
            return FireHost(expected, attackerKey, targetKey, 1, out receipt);
        }

        // Host-only: the enemy nearest the ground point the aim beam runs
        // into, else the enemy nearest the beam itself. No fallback hit, same
        // as TryFindAimedTarget.
        public bool TryFindAirToGroundTarget(MatchStamp expected,
            EntityKey attackerKey, WorldPosition aimOrigin,
            WorldPosition aimDirection, out EntityKey targetKey)
        {
            // Two stages: first the hostile nearest the beam's ground point within an assist
            // radius, and only if none qualifies, the hostile closest to the beam inside a narrow
            // cone.
            targetKey = default(EntityKey);
            if (!aimOrigin.IsFinite || !aimDirection.IsFinite)
                return false;
            // A ray that does not point down never lands on the ground.
            if (aimDirection.Y >= -0.0001)
                return false;
            if (!Running(expected, out _)
                || !Live(attackerKey, out EntityState attacker)
                || !TryWeapon(attacker, out Weapon weapon)
                || !Team(attacker.Owner, out int team) || team <= 0)
                return false;
            // Among units, only a helicopter aims at the ground.
            if (UnitDefinitions.TryGet(attacker.DefinitionId, out UnitDefinition
                attackerDefinition)
                && !PossessionVehicleConfig.IsHelicopter(attackerDefinition))
                return false;
            // Solves for the ground plane y = 0. With an unnormalised direction, t scales with its
            // length. Example: origin height 30 and direction (0, −1, 1) give t = 30, a ground
            // point 30 ahead in Z.
            double t = (0 - aimOrigin.Y) / aimDirection.Y;
            if (t <= 0 || !CoreLimits.Finite(t))
                return false;
            double groundX = aimOrigin.X + aimDirection.X * t;
            double groundZ = aimOrigin.Z + aimDirection.Z * t;
            WorldPosition ground = new WorldPosition(groundX, 0.0, groundZ);
            if (!ground.IsFinite)
                return false;
            // No slack is added here, unlike the aimed search.
            double prefilterRange = weapon.Range * RangeFactor(attacker.Key);
            System.Collections.ObjectModel.ReadOnlyCollection<EntityState>
                live = authority.State.SnapshotEntities();
            // Within the hit area of the ray's own ground point: target
            // acquisition, never a movement destination.
            if (Distance(attacker.Position, ground)
                <= prefilterRange + gridSize * 0.5)
            {
                // The assist grows with the beam's length to the ground
                // point, with a fixed floor.
                double groundDistance = Math.Sqrt(
                    (groundX - aimOrigin.X) * (groundX - aimOrigin.X)
                    + aimOrigin.Y * aimOrigin.Y
                    + (groundZ - aimOrigin.Z) * (groundZ - aimOrigin.Z));
                // Example: a beam 50 long with a tangent of 0.1 gives an assist radius of 5. Short
                // beams keep the floor of 4.
                double assistRadius = Math.Max(
                    4.0,
                    groundDistance
                        * AimVolumeConfig.AirToGroundAimAssistTan);
                EntityState best = null;
                double bestDistance = double.MaxValue;
                int considered = 0;
                for (int index = 0; index < live.Count && index < 16384;
                    index++)
                {
                    EntityState body = live[index];
                    if (body.HitPoints <= 0 || body.Key.Kind == EntityKind.Resource
                        || body.Key.Equals(attacker.Key)
                        || !Team(body.Owner, out int otherTeam)
                        || otherTeam == team)
                        continue;
                    // Base hit tolerance: a building uses its footprint radius, infantry 2.0,
                    // other units 1.2 and unresolved bodies 1.0. The assist radius replaces it
                    // whenever it is larger.
                    double hitRange = 1.0;
                    double bodyHitRadius = 0.0;
                    if (body.Key.Kind == EntityKind.Building
                        && BuildingDefinitions.TryGet(body.DefinitionId,
                            out BuildingDefinition bodyDefinition))
                    {
                        bodyHitRadius = Math.Max(
                            bodyDefinition.FootprintX, bodyDefinition.FootprintZ)
                                * gridSize * 0.5;
                        hitRange = bodyHitRadius;
                    }
                    else if (body.Key.Kind == EntityKind.Unit
                        && UnitDefinitions.TryGet(body.DefinitionId,
                            out UnitDefinition bodyUnitDefinition))
                        hitRange = bodyUnitDefinition.ArmorType == ArmorType.Infantry
                            ? 2.0
                            : 1.2;
                    // Distance from the ground point to a building's edge, or to a unit's center,
                    // clamped at 0.
                    double dist = Math.Max(0.0,
                        Distance(body.Position, ground) - bodyHitRadius);
                    if (dist > Math.Max(hitRange, assistRadius)) continue;
                    if (++considered > MaxAcquireCandidates) break;
                    if (!Live(body.Key, out EntityState target)) continue;
                    // Range is still checked from the attacker, so a body near the ground point
                    // but beyond the weapon's reach is skipped.
                    if (!Eligible(attacker, weapon, target, true)) continue;
                    if (best == null || dist < bestDistance
                        || (dist == bestDistance
                            && SpatialIndex.CompareKeys(target.Key, best.Key) < 0))
                    {
                        best = target;
                        bestDistance = dist;
                    }
                }
                // Planar containment wins over a diagonal aim that skims the
                // AABB edge: a hit area is a strictly stronger assist than the
                // same target merely grazed by the line.
                if (best != null)
                {
                    targetKey = best.Key;
                    return true;
                }
            }
            // Otherwise: the enemy nearest the ray within a narrow cone.
            double mag = Math.Sqrt(
                aimDirection.X * aimDirection.X
                + aimDirection.Y * aimDirection.Y
                + aimDirection.Z * aimDirection.Z);
            if (mag < 0.000001)
                return false;
            double dx = aimDirection.X / mag, dy = aimDirection.Y / mag,
                dz = aimDirection.Z / mag;
            // Bearing measured with Atan2(x, z), so 0 points along +Z. The candidate bearing uses
            // the same convention.
            double aimYaw = Math.Atan2(dx, dz);
            // A cone half-width of 5 degrees around the beam's bearing.
            double halfPitch = 5.0 * Math.PI / 180.0;
            EntityState rayBest = null;
            double rayBestDistance = double.MaxValue;
            int rayConsidered = 0;
            for (int index = 0; index < live.Count && index < 16384; index++)
            {
                EntityState body = live[index];
                if (body.HitPoints <= 0
                    || body.Key.Kind == EntityKind.Resource
                    || body.Key.Equals(attacker.Key)
                    || !Team(body.Owner, out int otherTeam)
                    || otherTeam == team)
                    continue;
                if (!Live(body.Key, out EntityState target)) continue;
                if (!Eligible(attacker, weapon, target, true)) continue;
                double ex = body.Position.X - aimOrigin.X;
                double ez = body.Position.Z - aimOrigin.Z;
                // The difference is wrapped into −π to π before taking its magnitude, so bearings
                // on either side of the seam compare correctly.
                double angularOffset = Math.Abs(NormalizeAngle(
                    Math.Atan2(ex, ez) - aimYaw));
                double bodyHitRadius = 0.0;
                if (body.Key.Kind == EntityKind.Building
                    && BuildingDefinitions.TryGet(body.DefinitionId,
                        out BuildingDefinition bodyDefinition))
                    bodyHitRadius = Math.Max(bodyDefinition.FootprintX,
                        bodyDefinition.FootprintZ) * gridSize * 0.5;
                double planarDist = Math.Sqrt(ex * ex + ez * ez);
                // A building widens the cone by the angle its radius subtends. Example: radius 3
                // at 30 away adds atan(0.1), about 5.7 degrees, for roughly 10.7 degrees in all.
                double pitch = planarDist > 0.0001
                    ? Math.Atan2(bodyHitRadius, planarDist)
                    : 0.0;
                if (angularOffset > halfPitch + pitch) continue;
                double yPosition = body.Position.Y > 0.0 ? body.Position.Y
                    : body.Key.Kind == EntityKind.Building
                    ? AimBuildingCenterHeight : AimUnitCenterHeight;
                double ey = yPosition - aimOrigin.Y;
                // The projection onto the normalised beam. Bodies at or behind the origin are
                // dropped before they are counted.
                double rayT = ex * dx + ey * dy + ez * dz;
                if (rayT <= 0) continue;
                // In this loop, Live and Eligible run before counting, so only bodies that passed
                // them and lie inside the cone use up the 256 slots.
                if (++rayConsidered > MaxAcquireCandidates) break;
                double distSq = ex * ex + ey * ey + ez * ez;
                // The perpendicular distance from the beam by Pythagoras, clamped at 0 against
                // rounding.
                double offsetFromRay = Math.Sqrt(Math.Max(0.0, distSq
                    - rayT * rayT));
                // The smallest perpendicular offset wins rather than the nearest body along the
                // beam. Ties go to the lower key.
                if (rayBest == null || offsetFromRay < rayBestDistance
                    || (offsetFromRay == rayBestDistance
                        && SpatialIndex.CompareKeys(target.Key, rayBest.Key) < 0))
                {
                    rayBest = target;
                    rayBestDistance = offsetFromRay;
                }
            }
            if (rayBest == null) return false;
            targetKey = rayBest.Key;
            return true;
        }

        // Host-only eligibility for an impact-marker relay shot, same split as
        // `TryFindAimedTarget`: no shot, damage, combat-state, or readout
        // mutation during the search itself.
        public bool TryFindNearPoint(MatchStamp expected, EntityKey attackerKey,
            WorldPosition impactPoint, double radius, out EntityKey targetKey)
        {
            // The radius must be finite and within 0 to 256. A radius of 0 still accepts a
            // building whose footprint covers the point.
            targetKey = default(EntityKey);
            if (!impactPoint.IsFinite || !CoreLimits.Finite(radius)
                || radius < 0.0 || radius > 256.0) return false;
            if (!Running(expected, out _)
                || !Live(attackerKey, out EntityState attacker)
                || !TryWeapon(attacker, out Weapon weapon)
                || !Team(attacker.Owner, out int team) || team <= 0)
                return false;
            EntityState searched = null;
            double searchedDistance = double.MaxValue;
            int considered = 0;
            System.Collections.ObjectModel.ReadOnlyCollection<EntityState>
                live = authority.State.SnapshotEntities();
            for (int index = 0; index < live.Count && index < 16384; index++)
            {
                EntityState body = live[index];
                if (body.HitPoints <= 0 || body.Key.Kind == EntityKind.Resource
                    || body.Key.Equals(attacker.Key)
                    || !Team(body.Owner, out int otherTeam)
                    || otherTeam == team)
                    continue;
                double hitRadius = 0.0;
                if (body.Key.Kind == EntityKind.Building
                    && BuildingDefinitions.TryGet(body.DefinitionId,
                        out BuildingDefinition bodyDefinition))
                    hitRadius = Math.Max(bodyDefinition.FootprintX,
                        bodyDefinition.FootprintZ) * gridSize * 0.5;
                double dist = Math.Max(0.0,
                    Distance(body.Position, impactPoint) - hitRadius);
                // Bodies beyond the radius are dropped before counting, so only bodies near the
                // point use up the 256 slots.
                if (dist > radius) continue;
                if (++considered > MaxAcquireCandidates) break;
                if (!Live(body.Key, out EntityState target)) continue;
                if (!Eligible(attacker, weapon, target, true)) continue;
                if (searched == null || dist < searchedDistance
                    || (dist == searchedDistance
                        && SpatialIndex.CompareKeys(target.Key, searched.Key) < 0))
                {
                    searched = target;
                    searchedDistance = dist;
                }
            }
            if (searched == null) return false;
            targetKey = searched.Key;
            return true;
        }

        // Advances the attacker's weapon clock and fires up to `maxCredits`
        // rounds at a target that stays live and eligible for each round.
        bool FireHost(MatchStamp expected, EntityKey attackerKey,
            EntityKey targetKey, int maxCredits, out CombatFireReceipt receipt)
        {
            // Eligibility is computed before the clock update, so even a refused target advances
            // and disengages the clock. Every credit then revalidates both bodies before its
            // round.
            receipt = null;
            if (!Running(expected, out double now)
                || !Live(attackerKey, out EntityState attacker)
                || !TryWeapon(attacker, out Weapon weapon))
                return false;
            bool eligible = Live(targetKey, out EntityState target)
                && Eligible(attacker, weapon, target, true);
            // A bomb is refused while 256 or more impacts are pending, before any clock state
            // changes.
            if (weapon.Type == "Bomb" && Impacts.Pending >= 256) return false;
            if (!clocks.TryGetValue(attackerKey, out WeaponState clock))
            {
                // When the map is full, dead keys are pruned first. If it is still full, the
                // request is refused rather than the map growing.
                if (clocks.Count >= 16384) Prune();
                if (clocks.Count >= 16384) return false;
                // A new clock starts at now with Remaining 0 and is not engaged, so the first
                // eligible call earns one credit at once.
                clock = new WeaponState { Last = now };
                clocks.Add(attackerKey, clock);
            }
            double elapsed = now - clock.Last;
            clock.Last = now;
            // Debt carries over only while engaged on both updates; otherwise it clamps at 0.
            // Example: Remaining 0.5, elapsed 2 and interval 1 give −1.5 and then two credits,
            // leaving 0.5. Disengaged, the clock clamps to 0 and earns one credit.
            clock.Remaining = clock.Engaged && eligible
                ? clock.Remaining - elapsed
                : Math.Max(0.0, clock.Remaining - elapsed);
            clock.Engaged = eligible;
            if (!eligible) return false;
            int credits = 0;
            // The hook can shorten the interval to as little as half of it, never lengthen it.
            double interval = weapon.Rate * IntervalFactor(attackerKey);
            // Credits stop at maxCredits. If debt remains, the next line resets Remaining to one
            // full interval and the excess is discarded.
            while (clock.Remaining <= 0.000000001 && credits < maxCredits)
            {
                credits++;
                clock.Remaining += interval;
            }
            if (clock.Remaining <= 0.0) clock.Remaining = interval;
            int fired = 0;
            var tickets = new List<ImpactTicket>();
            // A round that kills or invalidates the target ends the burst. The clock has already
            // consumed every credit.
            for (int shot = 0; shot < credits; shot++)
            {
                if (!Live(attackerKey, out attacker)
                    || !Live(targetKey, out target)
                    || !Eligible(attacker, weapon, target, true)
                    || !FireOne(attacker, target, weapon, now,
                        out ImpactTicket ticket))
                    break;
                // Only bombs produce a ticket.
                if (ticket != null) tickets.Add(ticket);
                fired++;
            }
            if (fired == 0) return false;
            // ShotsFired is raised once per request with the rounds actually fired.
            NotifyShotsFired(attackerKey, fired);
            receipt = new CombatFireReceipt(fired, tickets);
            return true;
        }

        // Host: a unit's burst at a structure point whose damage the caller
        // applies. Host-only, accepted-stamp-checked: no shot, damage, clock,
        // queue, or readout side effect precedes the acceptance result.
        public bool TryFireAtStructureHost(MatchStamp expected,
            EntityKey attackerKey, WorldPosition aim, double reach,
            System.Action<double> applyDamage, out int shots)
        {
            shots = 0;
            Weapon weapon;
            if (applyDamage == null || !aim.IsFinite || !CoreLimits.Finite(reach)
                || reach < 0
                || !Running(expected, out double now)
                || !Live(attackerKey, out EntityState attacker)
                || attacker.Key.Kind != EntityKind.Unit
                || !TryWeapon(attacker, out weapon))
                return false;
            // Restricted to units with a real weapon able to hurt buildings.
            if (!CanFireAtStructure(attacker, weapon))
                return false;
            // Measured from the attacker to the aim point, with the caller's reach widening the
            // maximum.
            double bandDistance = Distance(attacker.Position, aim);
            bool eligible = bandDistance >= weapon.MinRange
                && bandDistance <= weapon.Range * RangeFactor(attacker.Key)
                    + reach;
            // Bombs decline while the impact queue is saturated.
            if (weapon.Type == "Bomb" && Impacts.Pending >= 256) return false;
            if (!clocks.TryGetValue(attackerKey, out WeaponState clock))
            {
                if (clocks.Count >= 16384) Prune();
                if (clocks.Count >= 16384) return false;
                clock = new WeaponState { Last = now };
                clocks.Add(attackerKey, clock);
            }
            double elapsed = now - clock.Last;
            clock.Last = now;
            clock.Remaining = clock.Engaged && eligible
                ? clock.Remaining - elapsed
                : Math.Max(0.0, clock.Remaining - elapsed);
            clock.Engaged = eligible;
            if (!eligible) return false;
            int credits = 0;
            // The interval here is the bare weapon rate, and a call can fire up to eight credits.
            double interval = weapon.Rate;
            while (clock.Remaining <= 0.000000001 && credits < 8)
            {
                credits++;
                clock.Remaining += interval;
            }
            if (clock.Remaining <= 0.0) clock.Remaining = interval;
            if (!Team(attacker.Owner, out _)) return false;
            // Example: rank 2 gives 1 + 0.25 × 2 = 1.5 times damage.
            double station = 1.0 + 0.25 * Rank(attacker.Key);
            double damage = DamageDefinitions.CalculateDamage(
                weapon.Damage, weapon.Type, "Building") * station;
            if (!CoreLimits.Finite(damage) || damage <= 0.0) return false;
            // An air attacker fires from its cruise height.
            double originHeight = attackerKey.Kind == EntityKind.Unit
                && UnitDefinitions.TryGet(attacker.DefinitionId,
                    out UnitDefinition attackDef)
                && attackDef.IsAir == true
                    ? airHeight
                    : attacker.Position.Y;
            var origin = new WorldPosition(
                attacker.Position.X, originHeight, attacker.Position.Z);
            // Every credit's impact/damage carries the issue-time accepted
            // stamp: a shot that outlives its match fails its own generation
            // check instead of damaging whatever now owns the same ids.
            MatchStamp releasedStamp = stamp;
            for (int shot = 0; shot < credits; shot++)
            {
                double? detonation = null;
                if (weapon.Type == "Bomb")
                {
                    // Bounded time of flight from the cruise height toward
                    // the structure's point.
                    double slantDistance = Distance(origin, aim);
                    // Flight time is the 3D length over 40.0, floored at 0.08. Example: planar 30
                    // with a cruise height of 20 gives √(900 + 18.4²) ≈ 35.2, about 0.88.
                    detonation = clock.Last + Math.Max(0.08,
                        Math.Sqrt(slantDistance * slantDistance
                            + (airHeight - AimToleranceUnit)
                            * (airHeight - AimToleranceUnit)) / 40.0);
                    // A refused schedule ends the burst, and the shots already counted stand.
                    if (!Impacts.TrySchedule(stamp, detonation.Value,
                        () => StructureHit(releasedStamp, attackerKey, origin,
                            aim, weapon.Type, damage, applyDamage),
                        out _))
                        break;
                }
                // The Shot readout carries no target key and zero damage. Its Hit readout comes
                // from StructureHit.
                Emit(new CombatReadout(stamp, CombatReadoutKind.Shot,
                    attacker.Key, default(EntityKey), origin, aim,
                    weapon.Type, 0.0, detonation));
                if (weapon.Type != "Bomb")
                    StructureHit(releasedStamp, attackerKey, origin, aim,
                        weapon.Type, damage, applyDamage);
                shots++;
            }
            return shots > 0;
        }

        bool CanFireAtStructure(EntityState attacker, Weapon weapon)
        {
            if (weapon.AirOnly || (weapon.Only.HasValue
                && weapon.Only.Value != ArmorType.Building))
                return false;
            // Only genuine weapons; shared with the cold availability check.
            if (Harmless(attacker)) return false;
            // Healers and repairers never strike structures.
            if (UnitDefinitions.TryGet(attacker.DefinitionId,
                out UnitDefinition definition)
                && (definition.Heals == true || definition.Repairs == true))
                return false;
            return DamageDefinitions.GetMultiplier(weapon.Type, "Building") > 0.0;
        }

        // Asks the live host question: an enabled armed unit able to strike
        // a structure, not a cached verdict.
        public bool CanFireAtStructure(MatchStamp expected, EntityKey attackerKey)
        {
            return Running(expected, out _)
                && Live(attackerKey, out EntityState attacker)
                && attacker.Key.Kind == EntityKind.Unit
                && TryWeapon(attacker, out Weapon weapon)
                && CanFireAtStructure(attacker, weapon);
        }

        // Acceptance-checked: a structure shot queued before the match stamp
        // changed declines without damaging whatever later owns the same ids.
        void StructureHit(MatchStamp acceptedStamp, EntityKey attackerKey,
            WorldPosition origin, WorldPosition aim, string weaponType,
            double damage, System.Action<double> applyDamage)
        {
            // A shot whose stamp is no longer current lands silently, with no impact notice, no
            // callback and no readout.
            if (!Running(acceptedStamp, out _)) return;
            // The caller applies the computed damage; a throwing callback
            // counts as a lifecycle fault and reports no hit.
            NotifyExplosiveImpact(aim, weaponType, 0.0);
            try
            {
                applyDamage(damage);
            }
            catch
            {
                LifecycleFaults++;
                return;
            }
            Emit(new CombatReadout(stamp, CombatReadoutKind.Hit,
                attackerKey, default(EntityKey), origin, aim, weaponType,
                damage, null));
        }

        // Decay the attacker's clock with no credit and disengage it.
        // Returns false only when the match stamp is not running.
        public bool IdleHost(MatchStamp expected, EntityKey attackerKey)
        {
            // An attacker with no clock has nothing to decay and still returns true. Clamping at 0
            // stops idle time from banking rounds.
            if (!Running(expected, out double now)) return false;
            if (clocks.TryGetValue(attackerKey, out WeaponState clock))
            {
                clock.Remaining = Math.Max(0.0,
					clock.Remaining - (now - clock.Last));
				clock.Last = now;
                clock.Engaged = false;
            }
            return true;
        }

        // One direct round between already-accepted participants. A bomb
        // schedules its impact at `now + travel` on the impact clock; other
        // weapons apply at once.
        bool FireOne(EntityState attacker, EntityState target, Weapon weapon,
			double now, out ImpactTicket ticket)
        {
            // Returns false only when the attacker's team is gone or a bomb cannot be scheduled.
            // In both cases no readout is emitted.
            ticket = null;
            if (!Team(attacker.Owner, out int team)) return false;
            // The rank multiplier is captured with the accepted stamp so a
            // delayed round keeps the rank it was fired with.
            double rankMultiplier = 1.0 + 0.25 * Rank(attacker.Key);
            // The closure captures these copies, so a delayed round applies against the bodies as
            // they were when it was released.
            EntityState releasedAttacker = attacker;
            EntityState releasedTarget = target;
            MatchStamp releasedStamp = stamp;
            double? detonation = null;
            if (weapon.Type == "Bomb")
            {
                // Flight time from the cruise height to the target's height
                // (cruise height for air, the unit aim tolerance otherwise).
                double ox = airHeight;
                double ty = target.Key.Kind == EntityKind.Unit
                    && UnitDefinitions.Get(target.DefinitionId).IsAir == true
                    ? airHeight : AimToleranceUnit;
                double dx = Distance(attacker.Position, target.Position);
                // Example: planar 30 from an air height of 20 to a ground target at 1.6 gives
                // √(900 + 338.56) / 40 ≈ 0.88, floored at 0.08.
                double travel = Math.Max(0.08, Math.Sqrt(
                    dx * dx + (ox - ty) * (ox - ty)) / 40.0);
                detonation = now + travel;
                if (!Impacts.TrySchedule(stamp, detonation.Value,
                    () => Apply(releasedStamp, releasedAttacker, releasedTarget,
                        team, weapon, rankMultiplier, true), out ticket))
                    return false;
            }
            // A flying body is reported at its cruise height.
            double originHeight = attacker.Key.Kind == EntityKind.Unit
                && UnitDefinitions.TryGet(attacker.DefinitionId,
                    out UnitDefinition attackerDef)
                && attackerDef.IsAir == true
                    ? airHeight : attacker.Position.Y;
            double aimHeight = target.Key.Kind == EntityKind.Unit
                && UnitDefinitions.TryGet(target.DefinitionId,
                    out UnitDefinition targetDef)
                && targetDef.IsAir == true
                    ? airHeight : target.Position.Y;
            var origin = new WorldPosition(
                attacker.Position.X, originHeight, attacker.Position.Z);
            var aim = new WorldPosition(target.Position.X, aimHeight,
                target.Position.Z);
            // The Shot readout is queued before any direct damage, so it precedes its own Hit and
            // Destroyed readouts.
            Emit(new CombatReadout(stamp, CombatReadoutKind.Shot, attacker.Key,
                target.Key, origin, aim, weapon.Type, 0.0, detonation));
            if (weapon.Type != "Bomb")
                Apply(releasedStamp, releasedAttacker, releasedTarget, team,
                    weapon, rankMultiplier, false);
            return true;
        }

        /// <summary>
        /// Lands one round: it rechecks the issue stamp and the harmless hook, reports ground
        /// impacts, hits the primary target if it is still a hostile, then splashes hostile bodies
        /// around the release position.
        /// </summary>
        void Apply(MatchStamp acceptedStamp, EntityState attacker,
            EntityState target, int team, Weapon weapon,
            double rankMultiplier, bool delayed)
        {
            if (!Running(acceptedStamp, out _)) return;
            // A harmless ability is never a weapon, even for a queued
            // delayed round.
            if (Harmless(attacker)) return;
			// An air target is never a ground impact.
			if (!(target.Key.Kind == EntityKind.Unit
			    && UnitDefinitions.TryGet(target.DefinitionId,
			        out UnitDefinition aimTarget)
			    && aimTarget.IsAir == true))
            {
                NotifyExplosiveImpact(target.Position, weapon.Type,
                    weapon.Splash);
                NotifyImpactObserved(target.Position, weapon.Type,
                    weapon.Splash, weapon.Damage * rankMultiplier, target.Key);
            }
            // A delayed round hits only if the target has stayed within the splash radius of where
            // it was at release. With no splash, any movement at all makes it miss.
            if (Live(target.Key, out EntityState victim)
                && Team(victim.Owner, out int victimTeam) && victimTeam != team
                // The body may have moved during delayed flight. A direct shot
                // must not follow it beyond the splash radius.
                && (!delayed
                    || Distance(victim.Position, target.Position)
                        <= weapon.Splash))
                Damage(attacker, victim, team, weapon, rankMultiplier, 1.0, false);
            if (weapon.Splash <= 0.0) return;
            // The primary target is not excluded here, so if it is within the radius it takes a
            // splash share on top of its direct hit. The falloff is 0.6 × (1 − d / splash);
            // example: splash 4 at distance 1 gives 0.45.
            foreach (EntityState body in authority.State.SnapshotEntities())
            {
                if (body.Key.Equals(attacker.Key) || body.HitPoints <= 0
                    || body.Key.Kind == EntityKind.Resource
                    || !Team(body.Owner, out int bodyTeam)
                    || bodyTeam == team)
                    continue;
                double distance = Distance(body.Position, target.Position);
                if (distance > weapon.Splash) continue;
                // Delayed rounds use the rank captured at release. Direct rounds read the current
                // rank, which the primary hit's kill may just have raised.
                Damage(attacker, body, team, weapon,
                    delayed ? rankMultiplier : 1.0 + 0.25 * Rank(attacker.Key),
                    0.6 * (1.0 - distance / weapon.Splash), true);
            }
        }

        /// <summary>
        /// Resolves the victim's armor (units without a definition fall back to light vehicle) and
        /// scales the damage by rank, the falloff factor and the damage hook.
        /// </summary>
        void Damage(EntityState attacker, EntityState victim, int team,
            Weapon weapon, double rankMultiplier, double factor, bool splash)
        {
            if (!Live(victim.Key, out victim)) return;
            string armor;
            if (victim.Key.Kind == EntityKind.Unit)
                armor = UnitDefinitions.TryGet(victim.DefinitionId,
                    out UnitDefinition definition)
                    ? definition.ArmorType.ToString()
                    : ArmorType.LightVehicle.ToString();
            else armor = ArmorType.Building.ToString();
            // Example: a base of 40 with rank multiplier 1.25, falloff 0.6 and hook factor 1 gives
            // 30 times the armor-adjusted ratio.
            double damage = DamageDefinitions.CalculateDamage(weapon.Damage,
                weapon.Type, armor)
                * rankMultiplier * factor * DamageFactor(attacker, victim, weapon.Type);
            if (!CoreLimits.Finite(damage) || damage <= 0.0) return;
            ApplyHealthDamage(victim, attacker.Key, attacker.Position,
                weapon.Type, damage, attacker, team);
        }

        /// <summary>
        /// The single writer of hit points. It updates the authority, reports the hit, and on death
        /// removes the body, clears its clock and rank, runs the policy, awards the kill and
        /// reports the destruction.
        /// </summary>
        void ApplyHealthDamage(EntityState victim, EntityKey attackerKey,
			WorldPosition origin, string weapon, double damage,
			EntityState rankedAttacker = null, int attackerTeam = 0)
        {
            if (!Live(victim.Key, out victim)) return;
            // Example: 30 hit points hit for 50 report 30 applied and drop to 0.
            double applied = Math.Min(victim.HitPoints, damage);
            double after = Math.Max(0, victim.HitPoints - damage);
            // If the authority refuses the update, nothing is reported and there are no death
            // consequences.
            if (!authority.TryUpdateEntity(victim.Key, victim.Owner, victim.Position,
                    victim.HeadingRadians, after, victim.ResourceAmount))
                return;
            // The hit is reported before any destruction.
            Emit(new CombatReadout(stamp, CombatReadoutKind.Hit, attackerKey,
                victim.Key, origin, victim.Position, weapon, applied, null));
            if (after > 0.0) return;
            // Captured before removal so the policy receives the destroyed body.
            authority.State.TryGetEntity(victim.Key, out EntityState
                destroyedBody);
            if (!authority.RemoveEntity(victim.Key)) return;
			clocks.Remove(victim.Key);
			veterans.Remove(victim.Key);
            // Policy-owned destruction consequences; a throwing policy never
            // unwinds the damage result.
            try { policy.OnDestroyed(destroyedBody, attackerKey); }
            catch { LifecycleFaults++; }
			// Veteran: confirmed kill by a ranked attacker. Killing a Decoy
			// grants nothing.
			if (rankedAttacker != null && victim.Key.Kind == EntityKind.Unit
                && !SupplyConfig.IsDecoy(victim.DefinitionId))
				AwardKill(rankedAttacker, attackerTeam);
			Emit(new CombatReadout(stamp, CombatReadoutKind.Destroyed,
                attackerKey, victim.Key, origin, victim.Position,
				victim.Key.Kind == EntityKind.Unit
				    && SupplyConfig.IsDecoy(victim.DefinitionId)
					? "DecoyPop" : weapon, applied, null));
        }

        /// <summary>
        /// Counts a confirmed kill for a unit that is still alive and still has the same owner and
        /// team as when it fired.
        /// </summary>
        void AwardKill(EntityState attacker, int team)
        {
            // Only a still-live unit of the same owner and team earns rank.
            if (attacker.Key.Kind != EntityKind.Unit
                || !Live(attacker.Key, out EntityState ranked)
                || ranked.Owner != attacker.Owner
                || !Team(ranked.Owner, out int rankedTeam)
                || rankedTeam != team) return;
            if (!veterans.TryGetValue(attacker.Key, out Veteran veteran))
            {
                if (veterans.Count >= 16384) Prune();
                if (veterans.Count >= 16384) return;
                veterans.Add(attacker.Key, veteran = new Veteran());
            }
            // The kill count saturates at int.MaxValue instead of overflowing.
            if (veteran.Kills < int.MaxValue) veteran.Kills++;
            // Each kill raises rank by at most one step. Example: the second kill lifts rank 0 to
            // 1, and the fifth lifts 1 to 2.
            if (veteran.Rank == 0 && veteran.Kills >= 2)
                veteran.Rank = 1;
            else if (veteran.Rank == 1 && veteran.Kills >= 5)
                veteran.Rank = 2;
        }

        /// <summary>
        /// Clamped to 0.5 to 1 by IntervalFactor. It is applied by FireHost but not in the
        /// structure path.
        /// </summary>
        public Func<EntityKey, double> FireIntervalMultiplier { get; set; }
        // Raised once per host fire request with the number of shots it
        // actually fired.
        public Action<EntityKey, int> ShotsFired { get; set; }
        /// <summary>
        /// When this returns true, FireOne's rounds still go out, but Apply lands no damage from
        /// them. It also blocks structure shots.
        /// </summary>
        public Func<EntityState, bool> HarmlessAttacker { get; set; }

        /// <summary>
        /// Example: 0.3 becomes 0.5, 1.7 becomes 1.0, and NaN or a throwing hook gives 1.0.
        /// </summary>
        double IntervalFactor(EntityKey attacker)
        {
            Func<EntityKey, double> hook = FireIntervalMultiplier;
            if (hook == null) return 1.0;
            double factor;
            try { factor = hook(attacker); }
            catch { LifecycleFaults++; return 1.0; }
            if (!CoreLimits.Finite(factor)) return 1.0;
            return Math.Max(0.5, Math.Min(1.0, factor));
        }

        void NotifyShotsFired(EntityKey attacker, int shots)
        {
            Action<EntityKey, int> hook = ShotsFired;
            if (hook == null) return;
            try { hook(attacker, shots); }
            catch { LifecycleFaults++; }
        }

        bool Harmless(EntityState attacker)
        {
            Func<EntityState, bool> hook = HarmlessAttacker;
            if (hook == null || attacker == null) return false;
            try { return hook(attacker); }
            catch { LifecycleFaults++; return false; }
        }

        // Cannon shell blast: area damage to enemy ground units and
        // buildings, applied once at the hit, falling off linearly to
        // edgeFactor at the radius. Returns bodies damaged.
        public int ApplySupplyBlastHost(MatchStamp expected, long owner,
            WorldPosition center, double radius, double rawDamage,
            double edgeFactor)
        {
            // Radius must be in (0, 64], damage positive, edgeFactor in [0, 1], and the owner must
            // be a participating player on a positive team.
            if (!Running(expected, out _) || !center.IsFinite
                || !CoreLimits.Finite(radius) || radius <= 0
                || radius > 64.0 || !CoreLimits.Finite(rawDamage)
                || rawDamage <= 0
                || !CoreLimits.Finite(edgeFactor) || edgeFactor < 0
                || edgeFactor > 1
                || owner == 0
                || !Team(owner, out int team) || team <= 0)
                return 0;
            NotifyExplosiveImpact(center, "Cannon", radius);
            int hit = 0;
            // Deterministic order: by kind, then id.
            var ordered = new List<EntityState>(authority.State.SnapshotEntities());
            // Sorting a copy by kind and then id fixes the damage order regardless of snapshot
            // order.
            ordered.Sort((a, b) => a.Key.Kind != b.Key.Kind
                ? a.Key.Kind.CompareTo(b.Key.Kind) : a.Key.Id.CompareTo(b.Key.Id));
            foreach (EntityState body in ordered)
            {
                // Skips the owner's team and any team-0 body, so unowned bodies are spared.
                if (body.HitPoints <= 0
                    || body.Key.Kind == EntityKind.Resource
                    || !Team(body.Owner, out int other)
                    || other == team || other <= 0)
                    continue;
                string armor;
                if (body.Key.Kind == EntityKind.Unit)
                {
                    if (!UnitDefinitions.TryGet(body.DefinitionId, out
                        UnitDefinition target)) continue;
                    if (target.IsAir == true) continue;
                    armor = target.ArmorType.ToString();
                }
                else armor = "Building";
                double distance = Distance(body.Position, center);
                if (distance > radius) continue;
                // Falloff: full rawDamage at center, edgeFactor at the radius.
                double damage = DamageDefinitions.CalculateDamage(
                    rawDamage, "Cannon", armor)
                    * (1.0 - (1.0 - edgeFactor) * (distance / radius));
                if (!CoreLimits.Finite(damage) || damage <= 0) continue;
                // No attacker key is passed, so kills credit no one.
                ApplyHealthDamage(body, default(EntityKey), center,
                    "SupplyBlast", damage);
                hit++;
            }
            // One marker readout at the blast center.
            Emit(new CombatReadout(stamp, CombatReadoutKind.Hit,
                default(EntityKey), default(EntityKey), center, center,
                "SupplyBlast", 0.0, null));
            return hit;
        }

        // Host-only damage multiplier (attacker, victim, weapon), clamped
        // to [0,1].
        public Func<EntityState, EntityState, string, double> DamageModifier
        { get; set; }
        /// <summary>
        /// Combined with PossessedRangeBonus in RangeFactor. The product is clamped to 1 to 2.
        /// </summary>
        public Func<EntityKey, double> RangeMultiplier { get; set; }
        // Range bonus for the attacker's current possession, multiplied in
        // only when computing that shot's own range.
        public Func<EntityKey, double> PossessedRangeBonus { get; set; }
        // Every landed ground impact, for host-side observers. Strictly
        // observational.
        public Action<WorldPosition, string, double, double, EntityKey> ImpactObserved
        { get; set; }

        /// <summary>
        /// Clamping to 0 to 1 means the hook can only reduce damage. NaN or a throwing hook gives
        /// 1.
        /// </summary>
        double DamageFactor(EntityState attacker, EntityState victim,
            string weapon)
        {
            Func<EntityState, EntityState, string, double> hook = DamageModifier;
            if (hook == null) return 1.0;
            double extra;
            try { extra = hook(attacker, victim, weapon); }
            catch { LifecycleFaults++; return 1.0; }
            if (!CoreLimits.Finite(extra)) return 1.0;
            return Math.Max(0.0, Math.Min(1.0, extra));
        }

        /// <summary>
        /// The base multiplier comes from the hook (1 when absent or throwing), a positive finite
        /// bonus multiplies in, and the result is clamped. Example: 1.5 × 1.5 = 2.25 becomes 2.0,
        /// and 0.8 alone becomes 1.0.
        /// </summary>
        double RangeFactor(EntityKey attacker)
        {
            Func<EntityKey, double> hook = RangeMultiplier;
            double factor = 1.0;
            if (hook != null)
            {
                try { factor = hook(attacker); }
                catch { LifecycleFaults++; factor = 1.0; }
            }
            Func<EntityKey, double> crew = PossessedRangeBonus;
            if (crew != null)
            {
                try
                {
                    double bonus = crew(attacker);
                    if (CoreLimits.Finite(bonus) && bonus > 0.0)
                        factor *= bonus;
                }
                catch { LifecycleFaults++; }
            }
            if (!CoreLimits.Finite(factor)) return 1.0;
            return Math.Max(1.0, Math.Min(2.0, factor));
        }

        void NotifyImpactObserved(WorldPosition center, string weapon,
            double splash, double rawDamage, EntityKey target)
        {
            Action<WorldPosition, string, double, double, EntityKey> hook
                = ImpactObserved;
            // Non-finite centers are not reported.
            if (hook == null || !center.IsFinite) return;
            try { hook(center, weapon, splash, rawDamage, target); }
            catch { LifecycleFaults++; }
        }

        // Fires for every accepted explosive impact at a valid center,
        // including one that hits nothing.
        public Action<WorldPosition, string, double> ExplosiveImpact
        { get; set; }

        void NotifyExplosiveImpact(WorldPosition center, string weapon,
            double splash)
        {
            Action<WorldPosition, string, double> hook = ExplosiveImpact;
            if (hook == null || !center.IsFinite) return;
            try { hook(center, weapon, splash); }
            catch { LifecycleFaults++; }
        }

        // The allowlist of environmental hazard weapons.
        static bool IsHazardWeapon(string weapon)
        {
            // Only these five names are accepted by the hazard entries.
            return weapon == "Crush" || weapon == "Toxin"
                || weapon == "Lightning" || weapon == "BlueBlast"
                || weapon == "BridgeCollapse";
        }

        // One positive hazard quantum against a live existing body, for an
        // allowlisted hazard weapon only.
        public bool TryApplyHazardDamageHost(MatchStamp expected,
            EntityKey victimKey, double damage, string weapon,
            WorldPosition origin)
        {
            // The target may be of any side, including unowned bodies. Only resources and dead
            // bodies are excluded.
            if (!Running(expected, out _) || !IsHazardWeapon(weapon)
                || !CoreLimits.Finite(damage) || damage <= 0
                || !origin.IsFinite || !Live(victimKey, out EntityState
                    victim) || victim.Key.Kind == EntityKind.Resource)
                return false;
            ApplyHealthDamage(victim, default(EntityKey), origin,
                weapon, damage);
            return true;
        }

        // One hazard area effect on every body in the radius, with the same
        // distance-proportional falloff ApplySupplyBlastHost uses.
        public int ApplyHazardBlastHost(MatchStamp expected,
            WorldPosition center, double radius, double rawDamage,
            string armorWarhead, string weapon, double edgeFactor)
        {
            // No team filter applies, so every living non-resource body in the radius is hit, air
            // units included. The armor multiplier uses armorWarhead, while readouts use the
            // weapon name.
            if (!Running(expected, out _) || !IsHazardWeapon(weapon)
                || !center.IsFinite || !CoreLimits.Finite(radius)
                || radius <= 0 || !CoreLimits.Finite(rawDamage)
                || rawDamage <= 0)
                return 0;
            int hit = 0;
            var ordered = new List<EntityState>(authority.State
                .SnapshotEntities());
            ordered.Sort((a, b) => a.Key.Kind != b.Key.Kind
                ? a.Key.Kind.CompareTo(b.Key.Kind) : a.Key.Id.CompareTo(
                    b.Key.Id));
            foreach (EntityState body in ordered)
            {
                if (body.HitPoints <= 0
                    || body.Key.Kind == EntityKind.Resource)
                    continue;
                double distance = Distance(body.Position, center);
                if (distance > radius) continue;
                string bodyArmor = body.Key.Kind == EntityKind.Unit
                    ? UnitDefinitions.TryGet(body.DefinitionId,
                        out UnitDefinition unit)
                        ? unit.ArmorType.ToString()
                        : ArmorType.LightVehicle.ToString()
                    : ArmorType.Building.ToString();
                // Example: radius 8, edgeFactor 0.5 and distance 4 give 1 − 0.5 × 0.5 = 0.75.
                double falloff = 1.0 - (1.0 - edgeFactor)
                    * (distance / radius);
                double damage = DamageDefinitions.CalculateDamage(
                    rawDamage, armorWarhead, bodyArmor) * falloff;
                if (!CoreLimits.Finite(damage) || damage <= 0) continue;
                ApplyHealthDamage(body, default(EntityKey), center,
                    weapon, damage);
                hit++;
            }
            Emit(new CombatReadout(stamp, CombatReadoutKind.Hit,
                default(EntityKey), default(EntityKey), center, center,
                weapon, 0.0, null));
            return hit;
        }

        // Area fire: fixed host damage to every enemy body in the disk,
        // never the owner's own team.
        public bool TryApplyAreaDamageHost(MatchStamp expected, long owner,
            WorldPosition center, double radius, double rawDamage,
            string weapon)
        {
            // The return value reports acceptance, not whether anything was hit.
            if (!Running(expected, out _))
                return false;
            if (!CoreLimits.Finite(radius) || radius <= 0
                || radius > 1000000.0)
                return false;
            if (!CoreLimits.Finite(rawDamage) || rawDamage <= 0)
                return false;
            // The center must lie inside the map's bounds on X and Z.
            if (!center.IsFinite || center.X < 0 || center.Z < 0
                || center.X > authority.State.MapWidth
                || center.Z > authority.State.MapHeight)
                return false;
            // Only these two named weapons are accepted here.
            if (weapon != "IonStrike" && weapon != "Nuke")
                return false;
            if (owner == 0 || !Team(owner, out int attackerTeam)
                || attackerTeam <= 0)
                return false;
            NotifyExplosiveImpact(center, weapon, radius);
            // Fixed damage over the disk, no falloff.
            double radiusSq = radius * radius;
            var live = authority.State.SnapshotEntities();
            // This scan has no entry cap, unlike the target searches.
            for (int index = 0; index < live.Count; index++)
            {
                EntityState body = live[index];
                if (body.HitPoints <= 0
                    || body.Key.Kind == EntityKind.Resource)
                    continue;
                if (!Team(body.Owner, out int bodyTeam)
                    || bodyTeam == attackerTeam)
                    continue;
                double deltaX = body.Position.X - center.X;
                double deltaZ = body.Position.Z - center.Z;
                // Squared distances avoid a square root for each body.
                if (deltaX * deltaX + deltaZ * deltaZ > radiusSq) continue;
                // Raw damage is applied unchanged: no armor multiplier and no falloff.
                ApplyHealthDamage(body, default(EntityKey), center, weapon,
                    rawDamage);
            }
            return true;
        }

        /// <summary>
        /// Resynchronises with the authority first, so a rank from a finished match reads as 0. A
        /// key that is not live also reports 0.
        /// </summary>
        public int Rank(EntityKey key)
        {
            if (!stamp.Equals(authority.State.Stamp)) Reset();
            return Live(key, out _) && veterans.TryGetValue(key, out Veteran v)
                ? v.Rank
                : 0;
        }

        /// <summary>
        /// Snapshots the keys before removing so the dictionaries are not changed during
        /// enumeration.
        /// </summary>
        void Prune()
        {
            foreach (EntityKey key in new List<EntityKey>(clocks.Keys))
                if (!Live(key, out _)) clocks.Remove(key);
            foreach (EntityKey key in new List<EntityKey>(veterans.Keys))
                if (!Live(key, out _)) veterans.Remove(key);
        }

        /// <summary>
        /// When full, the oldest readout is discarded and counted, so a reader that falls behind
        /// loses history rather than new events.
        /// </summary>
        void Emit(CombatReadout value)
        {
            if (readouts.Count >= MaxReadouts)
            {
                readouts.Dequeue();
                DroppedReadouts++;
            }
            readouts.Enqueue(value);
        }

        // Drains up to `budget` queued readouts; the queue itself is bounded
        // at MaxReadouts by `Emit`.
        public System.Collections.Generic.IReadOnlyList<CombatReadout>
            DrainReadouts(int budget = 64)
        {
            // A request outside the documented contract is a programming
            // fault, not a capacity signal.
            if (budget < 1 || budget > MaxReadouts)
                throw new ArgumentOutOfRangeException("budget");
            // A stamp change clears stale readouts before anything is returned.
            if (!stamp.Equals(authority.State.Stamp)) Reset();
            var result = new List<CombatReadout>();
            while (result.Count < budget && readouts.Count > 0)
                result.Add(readouts.Dequeue());
            return result.AsReadOnly();
        }

        /// <summary>
        /// Planar distance on X and Z. Height never affects any range in this class.
        /// </summary>
        static double Distance(WorldPosition a, WorldPosition b)
        {
            double dx = a.X - b.X, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        // Wrap only the candidate's angular difference; never normalize an
        // absolute bearing by itself (that would reverse the beam direction).
        static double NormalizeAngle(double radians)
        {
            double half = Math.PI;
            const double full = Math.PI * 2.0;
            radians %= full;
            if (radians > half) radians -= full;
            else if (radians < -half) radians += full;
            return radians;
        }

        // A completed mine scans for an enemy ground unit within its
        // catalogued radius and detonates once against the first such unit
        // found in snapshot order; the detonation also consumes the mine.
        internal bool TryTriggerMineHost(MatchStamp expected,
            BuildingRules buildings, EntityKey mine)
        {
            if (!Running(expected, out _)) return false;
            // The building rules must be valid and share both this match's stamp and this
            // authority.
            if (buildings == null || !buildings.IsValid
                || !buildings.Stamp.Equals(stamp)
                || !ReferenceEquals(buildings.Authority, authority))
                return false;
            if (!Live(mine, out EntityState mineState)
                || mine.Kind != EntityKind.Building) return false;
            if (!buildings.TryGetBuildingSnapshot(mine, out var ms)
                || !ms.IsBuilt) return false;
            if (!BuildingDefinitions.TryGet(mineState.DefinitionId,
                out BuildingDefinition mineDef)
                || mineDef.IsMine != true) return false;
            // Catalogue values are optional, with defaults of radius 10 and damage 200.
            double radius = mineDef.MineRadius ?? 10.0;
            double damage = mineDef.MineDamage ?? 200.0;
            if (!CoreLimits.Finite(radius) || radius <= 0
                || !CoreLimits.Finite(damage) || damage <= 0)
                return false;
            // An unowned mine gets team 0 and triggers on units of any positive team.
            if (!Team(mineState.Owner, out int mineTeam)) return false;
            EntityState triggered = null;
            var live = authority.State.SnapshotEntities();
            for (int index = 0; index < live.Count && index < 16384; index++)
            {
                EntityState body = live[index];
                // Only living ground units of another team can trigger a mine. Air units pass
                // over.
                if (body.Key.Kind != EntityKind.Unit || body.HitPoints <= 0
                    || !Live(body.Key, out EntityState candidate)
                    || !UnitDefinitions.TryGet(candidate.DefinitionId,
                        out UnitDefinition def)
                    || def.IsAir == true
                    || !Team(candidate.Owner, out int other)
                    || other == mineTeam)
                    continue;
                if (Distance(mineState.Position, candidate.Position)
                    <= radius)
                {
                    triggered = candidate;
                    break;
                }
            }
            if (triggered == null) return false;
            // The mine is recorded as the attacker key, but with no ranked attacker no one gains a
            // kill.
            ApplyHealthDamage(triggered, mine,
                mineState.Position, "Bomb", damage);
            // The mine consumes itself by taking damage equal to its remaining hit points, which
            // removes it through the normal destruction path.
            if (Live(mine, out mineState))
                ApplyHealthDamage(mineState, default(EntityKey),
                    mineState.Position, "Bomb", mineState.HitPoints);
            return true;
        }

        /// <summary>
        /// Idempotent. It clears state, marks the instance disposed so Running refuses every later
        /// call, disposes the impact clock and unsubscribes from the authority.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            Reset();
            disposed = true;
            Impacts.Dispose();
            authority.IdentityInvalidated -= Reset;
        }
    }
}
