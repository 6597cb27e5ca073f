/*
 * Runs tactical resupply for trucks and decoys that live in the match's entity table, keeping only
 * the extra per-truck data here: pool, cargo, deploy state, timers and a hit-point probe. Every
 * cached value belongs to one match stamp; a changed stamp or the IdentityInvalidated event clears
 * it all. Each Tick scans entities, tracks living trucks, finishes transitions and decoy charges,
 * refills pools, drops vanished trucks and rebuilds the aura buffs and heals. Combat code then
 * reads FireIntervalMultiplier and reports shots, which drain the providing truck's pool. Ability
 * and unload commands are validated, then committed; destroyed trucks queue blasts for
 * TryDequeueBlast.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Definitions;

namespace QuariRen.Core
{
    /// <summary>
    /// Tactical resupply (19.04). `Tick(dt, now)` is the only clock. Trucks and decoys are
    /// ordinary `EntityState`s; this class owns only the per-truck state the entity table
    /// doesn't carry (Rule 19.04.H), exposed by key order.
    /// </summary>
    public sealed class SupplyRules
    {
        /// <summary>
        /// Track returns null once this many trucks are held, so any further truck gets no pool,
        /// aura, charge or cargo until others are removed.
        /// </summary>
        private const int MaxTrucks = 16384;
        /// <summary>
        /// OnUnitDestroyed drops new blasts once this many are waiting undrained in the queue.
        /// </summary>
        private const int MaxBlasts = 64;
        private const int MaxCargo = 3;
        /// <summary>
        /// A new Truck starts with a full pool, and a destroyed truck that was never tracked is
        /// given this pool when its blast is sized.
        /// </summary>
        private const double PoolMax = 1000.0;
        private const double PoolRefillRadius = 40.0;
        /// <summary>
        /// Refill multiplies these per-second rates by the tick's dt; at a depot with dt 0.5 a pool
        /// gains 25 × 0.5 = 12.5 units.
        /// </summary>
        private const double PoolDepotRate = 25.0;
        private const double PoolRuralIdleSeconds = 10.0;
        private const double PoolRuralRegenRate = 3.0;
        private const double PoolPerShot = 2.0;
        /// <summary>
        /// Fraction of the target's maximum hit points restored per second by a deployed truck.
        /// </summary>
        private const double DeployedHealPerSecond = 0.005;
        private const double DecoyCost = 75.0;
        private const double DecoyChargeSeconds = 6.0;
        private const double TransitionSeconds = 2.0;
        private const double PackRadius = 14.0;
        private const int DecoySlots = 12;
        private const double DecoySpawnDistance = 9.0;
        private const string Depot = "WarFactory";
        private const string Refinery = "Refinery";
        private const string DeployAbility = "SupplyDeploy";
        private const string DecoyAbility = "LoadDecoy";
        private const string DecoyUnit = "Decoy";

        private readonly MatchAuthority authority;
        /// <summary>
        /// Host callbacks: canSpend only checks credits during validation, while trySpend charges
        /// them when a decoy is committed.
        /// </summary>
        private readonly Func<long, double, bool> trySpend;
        private readonly Func<long, double, bool> canSpend;
        /// <summary>
        /// Called once per Refill; exceptions are caught there and counted in Faults.
        /// </summary>
        private readonly Func<IReadOnlyList<BuildingSnapshot>> buildings;
        /// <summary>
        /// Match identity the cached tables belong to; public reads compare it with the authority's
        /// stamp and treat a mismatch as "no data".
        /// </summary>
        private MatchStamp stamp;
        /// <summary>
        /// Last clock value seen, set by Tick and CommitAbility; used for combat and charge
        /// timestamps.
        /// </summary>
        private double now;

        /// <summary>Closure faults caught at the call site rather than escaping into the
        /// match loop — shell faults surfaced rather than swallowed.</summary>
        public long Faults { get; private set; }

        /// <summary>
        /// Buffs are cleared and rebuilt each tick, keyed by the receiving unit; each Buff names
        /// the truck whose pool pays for it.
        /// </summary>
        private readonly Dictionary<EntityKey, Truck> trucks = new Dictionary<EntityKey, Truck>();
        private readonly Dictionary<EntityKey, Buff> buffs = new Dictionary<EntityKey, Buff>();
        private readonly Queue<SupplyBlast> blasts = new Queue<SupplyBlast>();

        public SupplyRules(
            MatchAuthority authority,
            Func<long, double, bool> canSpend,
            Func<long, double, bool> trySpend,
            Func<IReadOnlyList<BuildingSnapshot>> buildings)
        {
            this.authority = authority ?? throw new ArgumentNullException(nameof(authority));
            this.canSpend = canSpend ?? throw new ArgumentNullException(nameof(canSpend));
            this.trySpend = trySpend ?? throw new ArgumentNullException(nameof(trySpend));
            this.buildings = buildings ?? throw new ArgumentNullException(nameof(buildings));
            // Captures the current stamp so the first Current() call does not reset an empty
            // state.
            stamp = authority.State.Stamp;
            authority.IdentityInvalidated += Reset;
        }

        // =====================================================================
        //  ATTACH / DETACH / RELOAD
        // =====================================================================

        private void Reset()
        {
            // Drops all trucks, buffs and queued blasts and rewinds the clock, so nothing from an
            // old match identity survives.
            trucks.Clear();
            buffs.Clear();
            blasts.Clear();
            stamp = authority.State.Stamp;
            now = 0.0;
        }

        /// <summary>
        /// Resets when the stamp has moved, then reports whether the match is running; the reset
        /// happens even when the phase is not Running.
        /// </summary>
        private bool Current()
        {
            if (!stamp.Equals(authority.State.Stamp))
            {
                Reset();
            }
            return authority.State.Phase == MatchPhase.Running;
        }

        /// <summary>
        /// Fails for owner 0, unknown or non-participating players, and team numbers of 0 or less,
        /// so such units neither give nor receive aura.
        /// </summary>
        private bool TeamOf(long owner, out int team)
        {
            team = 0;
            if (owner == 0L || !authority.State.TryGetPlayer(owner, out RosterEntry entry) || !entry.Participating)
            {
                return false;
            }
            team = entry.Team;
            return team > 0;
        }

        /// <summary>
        /// Planar distance on X and Z only; height is ignored.
        /// </summary>
        private static double Distance(WorldPosition a, WorldPosition b)
        {
            double dx = a.X - b.X;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Creates tracking on first sight and refreshes Owner on every call, so an ownership
        /// change in the entity table carries over.
        /// </summary>
        private Truck Track(EntityState entity)
        {
            if (!trucks.TryGetValue(entity.Key, out Truck truck))
            {
                if (trucks.Count >= MaxTrucks)
                {
                    return null;
                }
                truck = new Truck { Key = entity.Key, Owner = entity.Owner, LastHp = entity.HitPoints };
                trucks.Add(entity.Key, truck);
            }
            truck.Owner = entity.Owner;
            return truck;
        }

        /// <summary>
        /// Aura reach is 24 when deployed and 12 in every other state, including both transition
        /// states.
        /// </summary>
        private static double RadiusOf(Truck truck) =>
            truck.State == SupplyDeployState.Deployed ? 24.0 : 12.0;

        /// <summary>
        /// Attack-speed factor; FireIntervalMultiplier turns it into 1 / rate.
        /// </summary>
        private static double RateOf(Truck truck) =>
            truck.State == SupplyDeployState.Deployed ? 1.35 : 1.2;

        // =====================================================================
        //  PER-TICK
        // =====================================================================

        /// <summary>The single clock.</summary>
        public void Tick(double dt, double nowSeconds)
        {
            // Rejects a stopped match, non-finite or negative dt, and non-finite time before
            // anything changes, so now keeps its last value.
            if (!Current() || !CoreLimits.Finite(dt) || dt < 0.0 || !CoreLimits.Finite(nowSeconds))
            {
                return;
            }
            now = nowSeconds;
            // One snapshot serves both the truck scan and the aura pass, so both work from the
            // same tick-start hit points.
            ReadOnlyCollection<EntityState> entities = authority.State.SnapshotEntities();
            // Holds only trucks tracked during this scan; they are a subset of the table's keys,
            // so equal counts below mean nothing needs removing.
            HashSet<EntityKey> alive = new HashSet<EntityKey>();
            foreach (EntityState entity in entities)
            {
                if (entity.Key.Kind != EntityKind.Unit || entity.HitPoints <= 0.0 ||
                    !SupplyConfig.IsTruck(entity.DefinitionId))
                {
                    continue;
                }
                Truck truck = Track(entity);
                if (truck == null)
                {
                    continue;
                }
                alive.Add(entity.Key);
                // Any hit-point drop since the last reading counts as combat and restarts the idle
                // timer for rural regen; the small tolerance ignores rounding noise.
                if (truck.LastHp >= 0.0 && entity.HitPoints < truck.LastHp - 1e-9)
                {
                    truck.LastCombatAt = now;
                }
                truck.LastHp = entity.HitPoints;

                // Transitions end when their time is reached: Deploying becomes Deployed and
                // Undeploying becomes Mobile.
                if (truck.State == SupplyDeployState.Deploying || truck.State == SupplyDeployState.Undeploying)
                {
                    if (now >= truck.TransitionEndsAt - 1e-9)
                    {
                        truck.State = truck.State == SupplyDeployState.Deploying
                            ? SupplyDeployState.Deployed : SupplyDeployState.Mobile;
                    }
                }
                // A finished charge is cleared even when cargo is already full, in which case the
                // decoy is lost rather than added.
                if (truck.ChargeEndsAt.HasValue && now >= truck.ChargeEndsAt.Value - 1e-9)
                {
                    truck.ChargeEndsAt = null;
                    if (truck.Cargo < MaxCargo)
                    {
                        truck.Cargo++;
                    }
                }
                // Refill runs after state updates, so a truck's pool is topped up before this
                // tick's aura check sees it.
                Refill(truck, entity, dt);
            }
            // A truck that vanished without a removal hook is swept here rather than
            // lingering as a ghost aura.
            if (alive.Count != trucks.Count)
            {
                // Keys are gathered first because a dictionary cannot be changed while its keys
                // are enumerated.
                List<EntityKey> gone = new List<EntityKey>();
                foreach (EntityKey key in trucks.Keys)
                {
                    if (!alive.Contains(key))
                    {
                        gone.Add(key);
                    }
                }
                foreach (EntityKey key in gone)
                {
                    trucks.Remove(key);
                }
            }
            // Runs even when no truck was found, because that call is what clears the previous
            // tick's buffs.
            RebuildAura(entities, dt);
        }

        /// <summary>Pool refill (19.04.H): 25 u/s inside 40 of a completed own War Factory or
        /// Refinery — the point where the truck sits, its own radius stretching the practical
        /// reach — and 3 u/s after ten seconds out of combat anywhere else; otherwise nothing.</summary>
        private void Refill(Truck truck, EntityState entity, double dt)
        {
            // A full pool skips the building query entirely.
            if (truck.Pool >= PoolMax)
            {
                return;
            }
            bool nearHealthy = false;
            IReadOnlyList<BuildingSnapshot> roster = null;
            // A throwing building source is counted as a fault and treated as no buildings, so
            // only the rural rate can apply.
            try
            {
                roster = buildings();
            }
            catch
            {
                Faults++;
            }
            if (roster != null)
            {
                // World units per grid cell; for example a map width of 1024 over a grid width of
                // 128 gives 8. The fallback of 8 covers a zero grid width.
                double scale = authority.State.GridWidth > 0
                    ? authority.State.MapWidth / authority.State.GridWidth : 8.0;
                foreach (BuildingSnapshot building in roster)
                {
                    if (building.Owner != truck.Owner || !building.IsBuilt)
                    {
                        continue;
                    }
                    if (building.DefinitionId != Depot &&
                        building.DefinitionId != Refinery)
                    {
                        continue;
                    }
                    // With GridX 10, FootprintX 4 and scale 8, the centre lies at (10 + 2) × 8 =
                    // 96; a 4×3 footprint gives half = 16, so the reach is 40 + 16 = 56.
                    double centreX = (building.GridX + building.FootprintX * 0.5) * scale;
                    double centreZ = (building.GridZ + building.FootprintZ * 0.5) * scale;
                    double half = Math.Max(building.FootprintX, building.FootprintZ) * scale * 0.5;
                    if (Distance(entity.Position, new WorldPosition(centreX, 0.0, centreZ)) <=
                        PoolRefillRadius + half)
                    {
                        nearHealthy = true;
                        break;
                    }
                }
            }
            // Depot proximity wins; otherwise regen starts once ten seconds have passed since the
            // last damage taken or shot paid for. A new truck's LastCombatAt is negative infinity,
            // so it regenerates at once.
            double rate = nearHealthy ? PoolDepotRate
                : now - truck.LastCombatAt >= PoolRuralIdleSeconds ? PoolRuralRegenRate
                : 0.0;
            truck.Pool = Math.Min(PoolMax, truck.Pool + rate * dt);
        }

        private void RebuildAura(IReadOnlyList<EntityState> entities, double dt)
        {
            // Buffs never outlive one tick; a truck that stops qualifying loses its buffs on the
            // next rebuild.
            buffs.Clear();
            if (trucks.Count == 0)
            {
                return;
            }
            // Deterministic order (key) so two deployed trucks over one target resolve the
            // same way every time.
            List<(Truck truck, EntityState state, int team)> providers = new List<(Truck, EntityState, int)>();
            foreach (Truck truck in trucks.Values)
            {
                // Only trucks with pool left, a live entity and a valid team provide aura; an
                // empty pool grants nothing and heals nothing.
                if (truck.Pool <= 0.0 || !authority.State.TryGetEntity(truck.Key, out EntityState state) ||
                    state.HitPoints <= 0.0 || !TeamOf(state.Owner, out int team))
                {
                    continue;
                }
                providers.Add((truck, state, team));
            }
            if (providers.Count == 0)
            {
                return;
            }
            // Provider order by Id decides ties below: with equal rates the first, lower-Id truck
            // keeps the buff.
            providers.Sort((a, b) => a.truck.Key.Id.CompareTo(b.truck.Key.Id));

            foreach (EntityState unit in entities)
            {
                // Receivers must be living, defined, non-air units of a valid team; trucks and
                // decoys that meet this can be buffed too.
                if (unit.Key.Kind != EntityKind.Unit || unit.HitPoints <= 0.0 ||
                    !UnitDefinitions.TryGet(unit.DefinitionId, out UnitDefinition definition) ||
                    definition == null || definition.IsAir == true || !TeamOf(unit.Owner, out int team))
                {
                    continue;
                }
                Buff best = default;
                bool any = false;
                bool healDone = false;
                foreach ((Truck truck, EntityState state, int providerTeam) in providers)
                {
                    if (providerTeam != team || Distance(state.Position, unit.Position) > RadiusOf(truck))
                    {
                        continue;
                    }
                    double rate = RateOf(truck);
                    // The strongest rate wins, so a deployed truck (1.35) overrides a mobile one
                    // (1.2) when both reach the unit.
                    if (!any || rate > best.Rate)
                    {
                        best = new Buff(rate, truck.Key);
                        any = true;
                    }
                    // One heal per unit per tick regardless of how many trucks overlap it.
                    if (!healDone && truck.State == SupplyDeployState.Deployed &&
                        !SupplyConfig.IsDecoy(unit.DefinitionId) && unit.HitPoints < unit.MaxHitPoints)
                    {
                        // Heals from tick-start hit points; with MaxHitPoints 200 and dt 0.1 this
                        // adds 200 × 0.005 × 0.1 = 0.1, capped at the maximum.
                        double healed = Math.Min(unit.MaxHitPoints, unit.HitPoints + unit.MaxHitPoints * DeployedHealPerSecond * dt);
                        // healDone is set only on a successful update, so a refused write lets the
                        // next overlapping deployed truck try.
                        if (authority.TryUpdateEntity(unit.Key, unit.Owner, unit.Position, unit.HeadingRadians, healed, unit.ResourceAmount))
                        {
                            healDone = true;
                        }
                    }
                }
                if (any)
                {
                    buffs[unit.Key] = best;
                }
            }
            // Resync the damage probe with each truck's hit points after this tick's heals.
            foreach (Truck truck in trucks.Values)
            {
                // Without this, a heal on a truck would raise its hit points above LastHp and
                // later damage that stayed above the old value would not count as combat.
                if (authority.State.TryGetEntity(truck.Key, out EntityState state))
                {
                    truck.LastHp = state.HitPoints;
                }
            }
        }

        /// <summary>The interval multiplier the aura grants `attacker` right now (1 when
        /// unbuffed).</summary>
        public double FireIntervalMultiplier(EntityKey attacker)
        {
            // The buff comes from the last rebuild, but the provider's pool is rechecked now, so a
            // pool emptied by shots mid-tick ends the bonus at once.
            if (!stamp.Equals(authority.State.Stamp) || !buffs.TryGetValue(attacker, out Buff buff) ||
                !trucks.TryGetValue(buff.Provider, out Truck truck) || truck.Pool <= 0.0)
            {
                return 1.0;
            }
            // A rate of 1.35 gives 1 / 1.35 ≈ 0.741, so the attacker's fire interval shrinks to
            // about 74 percent.
            return 1.0 / buff.Rate;
        }

        /// <summary>shots * 2 (19.04.I) — charged to the provider, whose combat clock moves too.</summary>
        public void OnShotsFired(EntityKey attacker, int shots)
        {
            if (shots <= 0 || !stamp.Equals(authority.State.Stamp) ||
                !buffs.TryGetValue(attacker, out Buff buff) || !trucks.TryGetValue(buff.Provider, out Truck truck))
            {
                return;
            }
            // Three shots cost 3 × 2 = 6 units, clamped at zero; the shots are still allowed when
            // the pool had less.
            truck.Pool = Math.Max(0.0, truck.Pool - PoolPerShot * shots);
            // Paying for shots also blocks this truck's rural regen for the next ten seconds.
            truck.LastCombatAt = now;
        }

        /// <summary>A decoy never shoots.</summary>
        public static bool IsHarmless(EntityState attacker) =>
            attacker != null && attacker.Key.Kind == EntityKind.Unit && SupplyConfig.IsDecoy(attacker.DefinitionId);

        /// <summary>A truck that is not mobile, or any decoy, holds its ground.</summary>
        public bool IsImmobile(EntityKey unit)
        {
            // A stale stamp reports every unit as mobile.
            if (!stamp.Equals(authority.State.Stamp))
            {
                return false;
            }
            if (trucks.TryGetValue(unit, out Truck truck))
            {
                // A truck is held in place during both transitions as well as while deployed.
                return truck.State != SupplyDeployState.Mobile;
            }
            // Untracked units count as immobile only if the live entity is a decoy.
            return unit.Kind == EntityKind.Unit && authority.State.TryGetEntity(unit, out EntityState state) &&
                SupplyConfig.IsDecoy(state.DefinitionId);
        }

        /// <summary>
        /// A null unit is allowed to fire; only decoys are refused.
        /// </summary>
        public static bool MayFire(EntityState unit) =>
            unit == null || !SupplyConfig.IsDecoy(unit.DefinitionId);

        /// <summary>
        /// Reports membership from the last rebuild without a stamp check.
        /// </summary>
        public bool IsBuffed(EntityKey unit) => buffs.ContainsKey(unit);

        // =====================================================================
        //  DESTRUCTION / REMOVAL
        // =====================================================================

        /// <summary>A destroyed truck queues a blast scaled by the pool it still carried.</summary>
        public void OnUnitDestroyed(EntityState destroyed)
        {
            // Non-units are ignored before the stamp check, so they never trigger a reset.
            if (destroyed == null || destroyed.Key.Kind != EntityKind.Unit)
            {
                return;
            }
            if (!stamp.Equals(authority.State.Stamp))
            {
                Reset();
            }
            if (!SupplyConfig.IsTruck(destroyed.DefinitionId))
            {
                return;
            }
            // Blast size uses the pool at death; an untracked truck counts as carrying a full pool
            // of 1000.
            double pool = trucks.TryGetValue(destroyed.Key, out Truck truck) ? truck.Pool : PoolMax;
            trucks.Remove(destroyed.Key);
            if (blasts.Count < MaxBlasts)
            {
                blasts.Enqueue(new SupplyBlast(destroyed.Owner, destroyed.Position,
                    SupplyConfig.BlastRadius(pool), SupplyConfig.BlastDamage(pool)));
            }
        }

        public void OnUnitRemoved(EntityKey key)
        {
            // Clears both tables for the key; a removal here queues no blast.
            trucks.Remove(key);
            buffs.Remove(key);
        }

        public bool TryDequeueBlast(out SupplyBlast blast)
        {
            // Blasts come out first in, first out; each is returned once.
            if (blasts.Count > 0)
            {
                blast = blasts.Dequeue();
                return true;
            }
            blast = default;
            return false;
        }

        // =====================================================================
        //  ABILITIES
        // =====================================================================

        public static bool IsSupplyAbility(string ability) =>
            string.IsNullOrEmpty(ability) || ability == DeployAbility || ability == DecoyAbility;

        /// <summary>
        /// Yields lazily, so each loop re-reads the entity table; Track also starts tracking any
        /// qualifying truck in the selection.
        /// </summary>
        private IEnumerable<(EntityState state, Truck truck)> OwnTrucks(CommandExecution execution)
        {
            foreach (EntityKey key in execution.OwnedSelection)
            {
                if (!authority.State.TryGetEntity(key, out EntityState state) || state.HitPoints <= 0.0 ||
                    state.Owner != execution.Actor.Owner || !SupplyConfig.IsTruck(state.DefinitionId))
                {
                    continue;
                }
                Truck truck = Track(state);
                if (truck != null)
                {
                    yield return (state, truck);
                }
            }
        }

        public SafeRefusal ValidateAbility(CommandExecution execution)
        {
            // A null execution, stopped match or unadmitted actor all give the same generic
            // refusal.
            if (execution == null || !Current() || !authority.Admitted(execution.Actor))
            {
                return SafeRefusal.MissingPrerequisites;
            }
            string ability = execution.Request.Payload.Ability;
            // A null or empty ability passes and is treated by CommitAbility as a deploy toggle.
            if (!IsSupplyAbility(ability))
            {
                return SafeRefusal.MissingPrerequisites;
            }
            int total = 0;
            int full = 0;
            int charging = 0;
            foreach (var (_, truck) in OwnTrucks(execution))
            {
                total++;
                // The && binds first: a truck is full at cargo 3, or at cargo 2 with a charge
                // running, since that charge will fill it.
                if (truck.Cargo >= MaxCargo || truck.ChargeEndsAt.HasValue && truck.Cargo + 1 >= MaxCargo)
                {
                    full++;
                }
                else if (truck.ChargeEndsAt.HasValue)
                {
                    charging++;
                }
            }
            // A selection with no living own trucks refuses every supply ability.
            if (total == 0)
            {
                return SafeRefusal.MissingPrerequisites;
            }
            if (ability == DecoyAbility)
            {
                // Refusal order: all full gives UnitLimit, all full-or-charging gives
                // AbilityCharging, and only then are credits checked.
                if (full == total)
                {
                    return SafeRefusal.UnitLimit;
                }
                if (full + charging == total)
                {
                    return SafeRefusal.AbilityCharging;
                }
                if (!canSpend(execution.Actor.Owner, DecoyCost))
                {
                    return SafeRefusal.InsufficientCredits;
                }
            }
            return SafeRefusal.None;
        }

        /// <summary>Loads one decoy on the first free truck, or toggles deployment of the
        /// selection in the direction set by its first settled truck. Returns the trucks that
        /// started deploying.</summary>
        public List<EntityKey> CommitAbility(CommandExecution execution)
        {
            List<EntityKey> deploying = new List<EntityKey>();
            // Re-validates against current state and needs the authority's clock; either failing
            // leaves every truck untouched.
            if (ValidateAbility(execution) != SafeRefusal.None || !authority.TryNow(out double at))
            {
                return deploying;
            }
            now = at;
            if (execution.Request.Payload.Ability == DecoyAbility)
            {
                // At most one decoy per command: the first truck with no charge and room is tried,
                // and the loop ends whether or not the spend succeeds.
                foreach (var (_, truck) in OwnTrucks(execution))
                {
                    if (truck.ChargeEndsAt.HasValue || truck.Cargo >= MaxCargo)
                    {
                        continue;
                    }
                    if (trySpend(execution.Actor.Owner, DecoyCost))
                    {
                        truck.ChargeEndsAt = at + DecoyChargeSeconds;
                    }
                    break;
                }
                return deploying;
            }
            // Direction comes from the first settled truck: Mobile means deploy all, Deployed
            // means undeploy all; trucks in transition are skipped.
            bool? deploy = null;
            foreach (var (_, truck) in OwnTrucks(execution))
            {
                if (truck.State == SupplyDeployState.Deploying || truck.State == SupplyDeployState.Undeploying)
                {
                    continue;
                }
                if (!deploy.HasValue)
                {
                    deploy = truck.State == SupplyDeployState.Mobile;
                }
                // Trucks already in the chosen end state are left alone; only trucks that start
                // deploying are returned.
                if (deploy.Value && truck.State == SupplyDeployState.Mobile)
                {
                    truck.State = SupplyDeployState.Deploying;
                    truck.TransitionEndsAt = at + TransitionSeconds;
                    deploying.Add(truck.Key);
                }
                else if (!deploy.Value && truck.State == SupplyDeployState.Deployed)
                {
                    truck.State = SupplyDeployState.Undeploying;
                    truck.TransitionEndsAt = at + TransitionSeconds;
                }
            }
            return deploying;
        }

        // =====================================================================
        //  UNLOAD / PACK
        // =====================================================================

        public bool HandlesUnload(CommandExecution execution)
        {
            if (execution == null)
            {
                return false;
            }
            // Claims the unload command when its target is a living-table truck or decoy,
            // regardless of owner or hit points.
            EntityKey target = execution.Request.Payload.Target;
            if (authority.State.TryGetEntity(target, out EntityState state) && state.Key.Kind == EntityKind.Unit)
            {
                return SupplyConfig.IsTruck(state.DefinitionId) || SupplyConfig.IsDecoy(state.DefinitionId);
            }
            return false;
        }

        public SafeRefusal ValidateUnload(CommandExecution execution, Func<WorldPosition, bool> spawnLegal)
        {
            if (execution == null || !Current() || !authority.Admitted(execution.Actor))
            {
                return SafeRefusal.MissingPrerequisites;
            }
            EntityKey target = execution.Request.Payload.Target;
            // Target must exist, be alive and belong to the acting player.
            if (!authority.State.TryGetEntity(target, out EntityState state) || state.HitPoints <= 0.0 ||
                state.Owner != execution.Actor.Owner)
            {
                return SafeRefusal.MissingPrerequisites;
            }
            if (SupplyConfig.IsTruck(state.DefinitionId))
            {
                // Validation can start tracking the truck; a truck at the tracking cap or with no
                // cargo is refused.
                Truck truck = Track(state);
                return truck == null || truck.Cargo <= 0 ? SafeRefusal.MissingPrerequisites : SafeRefusal.None;
            }
            if (SupplyConfig.IsDecoy(state.DefinitionId))
            {
                return FindPackTruck(state) == null ? SafeRefusal.MissingPrerequisites : SafeRefusal.None;
            }
            return SafeRefusal.MissingPrerequisites;
        }

        /// <summary>The nearest own truck with room within pack range of the decoy (ties by key),
        /// falling back to trucks not tracked yet.</summary>
        private Truck FindPackTruck(EntityState decoy)
        {
            Truck best = null;
            double bestDistance = double.MaxValue;
            foreach (Truck truck in trucks.Values)
            {
                // Cargo plus an in-progress charge must stay below 3, so the charging decoy keeps
                // its slot.
                if (truck.Owner != decoy.Owner || truck.Cargo + (truck.ChargeEndsAt.HasValue ? 1 : 0) >= MaxCargo ||
                    !authority.State.TryGetEntity(truck.Key, out EntityState state) || state.HitPoints <= 0.0)
                {
                    continue;
                }
                double distance = Distance(state.Position, decoy.Position);
                if (distance > PackRadius)
                {
                    continue;
                }
                // Ties keep the lower Id; a tie cannot replace best while best is still null.
                if (distance < bestDistance || distance == bestDistance && best != null && truck.Key.Id < best.Key.Id)
                {
                    best = truck;
                    bestDistance = distance;
                }
            }
            if (best == null)
            {
                // The fallback runs only when no tracked truck qualified and starts tracking the
                // chosen truck, whose fresh cargo is 0.
                foreach (EntityState entity in authority.State.SnapshotEntities())
                {
                    if (entity.Key.Kind != EntityKind.Unit || entity.HitPoints <= 0.0 || entity.Owner != decoy.Owner ||
                        !SupplyConfig.IsTruck(entity.DefinitionId) || trucks.ContainsKey(entity.Key))
                    {
                        continue;
                    }
                    double distance = Distance(entity.Position, decoy.Position);
                    if (distance <= PackRadius && distance < bestDistance)
                    {
                        best = Track(entity);
                        bestDistance = distance;
                    }
                }
            }
            return best;
        }

        /// <summary>Packs a decoy back onto a nearby truck, or drops a truck's cargo as decoys
        /// in a ring behind it. Returns the packed decoy or the spawned decoys.</summary>
        public List<EntityKey> CommitUnload(CommandExecution execution, Func<WorldPosition, bool> spawnLegal, out bool packed)
        {
            packed = false;
            List<EntityKey> result = new List<EntityKey>();
            // Re-validates first; spawnLegal is consulted only during placement below.
            if (ValidateUnload(execution, spawnLegal) != SafeRefusal.None)
            {
                return result;
            }
            EntityKey target = execution.Request.Payload.Target;
            if (!authority.State.TryGetEntity(target, out EntityState state))
            {
                return result;
            }
            if (SupplyConfig.IsDecoy(state.DefinitionId))
            {
                Truck packer = FindPackTruck(state);
                // Cargo is credited only after the authority removes the decoy entity.
                if (packer == null || !authority.RemoveEntity(state.Key))
                {
                    return result;
                }
                packer.Cargo = Math.Min(MaxCargo, packer.Cargo + 1);
                packed = true;
                result.Add(state.Key);
                return result;
            }
            Truck truck = Track(state);
            if (truck == null)
            {
                return result;
            }
            // The decoy definition comes from the owner's faction; without one nothing spawns.
            if (!FactionCatalog.TryUnitFor(authority.State, state.Owner, DecoyUnit, out UnitDefinition definition))
            {
                return result;
            }
            int cargo = truck.Cargo;
            // Up to 12 ring slots are tried until every cargo item is placed; illegal slots are
            // skipped, so some cargo can stay aboard.
            for (int slot = 0, placed = 0; slot < DecoySlots && placed < cargo; slot++)
            {
                // Slot 0 sits directly behind the truck (heading + π) and each next slot turns by
                // 2π / 12, i.e. 30 degrees, at 9 units out.
                double angle = state.HeadingRadians + Math.PI + slot / (double)DecoySlots * Math.PI * 2.0;
                WorldPosition position = new WorldPosition(
                    state.Position.X + Math.Sin(angle) * DecoySpawnDistance, 0.0,
                    state.Position.Z + Math.Cos(angle) * DecoySpawnDistance);
                bool legal;
                try
                {
                    // A throwing legality check counts as a fault and marks that slot illegal.
                    legal = spawnLegal(position);
                }
                catch
                {
                    Faults++;
                    legal = false;
                }
                if (!legal)
                {
                    continue;
                }
                // A refused spawn ends the loop; cargo decreases only for decoys actually added.
                if (!authority.TryAddEntity(EntityKind.Unit, DecoyUnit, state.Owner, position,
                    definition.Hp, definition.Hp, 0.0, out EntityKey spawned))
                {
                    break;
                }
                truck.Cargo--;
                placed++;
                result.Add(spawned);
            }
            return result;
        }

        // =====================================================================
        //  SNAPSHOTS
        // =====================================================================

        public ReadOnlyCollection<SupplyTruckSnapshot> Snapshot()
        {
            // A stale stamp returns an empty list; otherwise the result is sorted by truck Id
            // regardless of dictionary order.
            List<SupplyTruckSnapshot> list = new List<SupplyTruckSnapshot>(trucks.Count);
            if (!stamp.Equals(authority.State.Stamp))
            {
                return list.AsReadOnly();
            }
            foreach (Truck truck in trucks.Values)
            {
                list.Add(new SupplyTruckSnapshot(truck.Key, truck.Owner, truck.State, truck.TransitionEndsAt,
                    truck.Pool, truck.Cargo, truck.ChargeEndsAt, RadiusOf(truck)));
            }
            list.Sort((a, b) => a.Truck.Id.CompareTo(b.Truck.Id));
            return list.AsReadOnly();
        }

        public bool TryGet(EntityKey truck, out SupplyTruckSnapshot snapshot)
        {
            snapshot = null;
            // Single-truck lookup that fails on a stale stamp or an untracked key.
            if (!stamp.Equals(authority.State.Stamp) || !trucks.TryGetValue(truck, out Truck tracked))
            {
                return false;
            }
            snapshot = new SupplyTruckSnapshot(tracked.Key, tracked.Owner, tracked.State, tracked.TransitionEndsAt,
                tracked.Pool, tracked.Cargo, tracked.ChargeEndsAt, RadiusOf(tracked));
            return true;
        }

        /// <summary>
        /// Counts living truck entities straight from the entity table, including trucks not
        /// tracked here.
        /// </summary>
        public int CountTrucks(long owner)
        {
            int count = 0;
            foreach (EntityState entity in authority.State.SnapshotEntities())
            {
                if (entity.Key.Kind == EntityKind.Unit && entity.HitPoints > 0.0 && entity.Owner == owner &&
                    SupplyConfig.IsTruck(entity.DefinitionId))
                {
                    count++;
                }
            }
            return count;
        }

        public void SetPoolHost(EntityKey truck, double pool)
        {
            // Clamps the host-supplied pool to 0..1000; untracked keys are ignored.
            if (trucks.TryGetValue(truck, out Truck tracked))
            {
                tracked.Pool = Math.Max(0.0, Math.Min(PoolMax, pool));
            }
        }

        /// <summary>
        /// Mutable per-truck record. LastHp of -1 marks "no reading" for the damage probe, and
        /// LastCombatAt starts at negative infinity so regen is not delayed.
        /// </summary>
        private sealed class Truck
        {
            public EntityKey Key;
            public long Owner;
            public SupplyDeployState State;
            public double TransitionEndsAt;
            public int Cargo;
            public double? ChargeEndsAt;
            public double Pool = PoolMax;
            public double LastCombatAt = double.NegativeInfinity;
            public double LastHp = -1.0;
        }

        /// <summary>
        /// Aura result for one unit: the fire-rate factor and the truck whose pool pays for the
        /// shots.
        /// </summary>
        private readonly struct Buff
        {
            public readonly double Rate;
            public readonly EntityKey Provider;

            public Buff(double rate, EntityKey provider)
            {
                Rate = rate;
                Provider = provider;
            }
        }
    }
}
