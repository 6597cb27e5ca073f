/*
 * Turns one player's client input into actions for the unit that player currently possesses.
 * Submit validates each input, orders it by sequence number per unit, clamps movement and pitch,
 * and stores it without touching the game. Each Step then replays that stored input for one frame.
 * It moves the unit through the order system in slices of at most 0.1 s, then fires, heals,
 * captures, lunges or bombs, depending on whether the unit is a ground vehicle, an air unit, a
 * support unit, a dog or plain infantry. Trigger edges, turret angles, heal focus and which unit
 * is firing all persist between calls, and StopFiring tells combat to idle that unit.
 */
using System;
using System.Collections.ObjectModel;
using QuariRen.Core;
using QuariRen.Definitions;

namespace QuariRen.Hosting
{
    /// <summary>
    /// One instance serves a single owner id. The constructor installs a range-bonus wrapper on the
    /// shared combat rules, so the driver should be created once per combat instance and owner.
    /// </summary>
    public sealed class PossessionDriver
    {
        // Eye heights above the body origin.
        public const double InfantryEyeHeight = 1.7;
        public const double VehicleEyeHeight = 2.2;
        public const double DogEyeHeight = 0.65;

        /// <summary>
        /// A null definition falls back to infantry height. The dog check is an exact ordinal id
        /// match and runs before the category test, so that id gets 0.65 even if its category were
        /// Vehicle. Any other Vehicle gets 2.2, and everything else 1.7.
        /// </summary>
        public static double EyeHeight(UnitDefinition def)
        {
            if (def == null) return InfantryEyeHeight;
            if (string.Equals(def.Id, "AttackDog", StringComparison.Ordinal))
            {
                return DogEyeHeight;
            }
            return def.Category == UnitCategory.Vehicle
                ? VehicleEyeHeight : InfantryEyeHeight;
        }

        // Each step is handed to the order system in sub-steps no larger than this,
        // so the per-frame displacement does not depend on frame length. Each chunk
        // goes through the same terrain/building clamp.
        public const double MaxSubStepSeconds = 0.1;
        /// <summary>
        /// Together with the 0.1 s slices, this caps movement at 0.8 s of travel per Step. With dt
        /// = 1.0, eight slices of 0.1 run and the last 0.2 s of motion is dropped.
        /// </summary>
        public const int MaxSubSteps = 8;

        // Pitch is the client's look angle; it is clamped rather than trusted.
        public const double MaxPitchRadians = 1.45;

        // Dog lunge: the largest single step toward an aimed target before biting.
        public const double LungeDistance = 4.0;
        // Perpendicular miss allowed for the healer's aim ray.
        public const double ActionTolerance = 1.6;

        /// <summary>
        /// These collaborators are fixed at construction. Owner is the player id whose possessed
        /// unit this driver controls and whose units count as friendly.
        /// </summary>
        private readonly MatchAuthority authority;
        private readonly UnitOrderSystem orders;
        private readonly CombatRules combat;
        private readonly PossessionRules possession;
        private readonly long owner;

        private readonly PossessionCollision collision; // null = no segment checks

        /// <summary>
        /// The last accepted input is replayed by every Step until a newer one replaces it or
        /// ReleaseIntent or Clear drops it. Held keys therefore keep acting even if the client
        /// sends nothing new.
        /// </summary>
        private bool hasInput;
        private PossessionInput input;
        private EntityKey inputUnit;
        /// <summary>
        /// Highest accepted sequence number for inputUnit. It is reset to long.MinValue on a unit
        /// change, release or Clear, so the next input is accepted with any sequence number except
        /// long.MinValue itself, because the comparison is &lt;=.
        /// </summary>
        private long lastSeq;
        /// <summary>
        /// Remembers which unit last started firing, so StopFiring can idle that unit even after
        /// possession moved to another one.
        /// </summary>
        private bool firing;
        private EntityKey firingUnit;
        public long ShotsFired { get; private set; }    // own fires only
        public long RejectedInputs { get; private set; }
        /// <summary>
        /// Counts exceptions swallowed from order, combat and capture calls, so one failing call
        /// cannot abort the rest of a Step.
        /// </summary>
        public long Faults { get; private set; }
        /// <summary>
        /// Read once from the default game definition. It is the maximum horizontal reach of a
        /// healer's aim ray.
        /// </summary>
        private double healRadius = GameDefinition.Default.HealRadius;
        /// <summary>
        /// Set by Submit on a fresh press of fire. It is consumed by TakeTrigger or by the vehicle
        /// fire path, and it is how semi-auto weapons fire exactly once per click.
        /// </summary>
        private bool pendingClick;
        // The unit the healer is aiming at while fire is held, and the healer itself.
        private EntityKey healFocus;
        /// <summary>
        /// Both keys are cleared and re-set by every healer step, so they only describe the latest
        /// step's aim.
        /// </summary>
        private EntityKey healFocusProvider;
        /// <summary>
        /// Bound by BindCapture. While it is null, an engineer's trigger is never consumed and no
        /// capture is attempted.
        /// </summary>
        private Func<EntityKey, EntityKey, bool> beginCapture;
        /// <summary>
        /// turretUnit and hasTurretState tell which vehicle the stored turret angles belong to. The
        /// angles are reseeded by EnsureTurret whenever the possessed vehicle changes.
        /// </summary>
        private EntityKey turretUnit;
        private bool hasTurretState;
        private double turretYaw;
        private double turretPitch;

        /// <summary>
        /// Counts lunge steps that the order system accepted, at most one per bite.
        /// </summary>
        public long Lunges { get; private set; }

        /// <summary>
        /// Replaces any earlier delegate. It is called with the engineer's key and the building's
        /// key, and its bool result is not used here.
        /// </summary>
        internal void BindCapture(Func<EntityKey, EntityKey, bool> begin) { beginCapture = begin; }
        /// <summary>
        /// Returns the focus only to the healer that set it. Any other provider, or a step without
        /// a hit, yields null.
        /// </summary>
        public EntityKey? HealFocusFor(EntityKey provider)
        {
            if (!healFocus.IsValid || !healFocusProvider.Equals(provider)) return null;
            return healFocus;
        }

        /// <summary>
        /// Collision is optional. Without it, the infantry, vehicle and lunge steps pass no segment
        /// veto of their own, and only the order system's own clamps apply.
        /// </summary>
        internal PossessionDriver(MatchAuthority authority, UnitOrderSystem orders, CombatRules combat,
            PossessionRules possession, long owner, PossessionCollision collision = null)
        {
            this.collision = collision;
            this.authority = authority ?? throw new ArgumentNullException("authority");
            this.orders = orders ?? throw new ArgumentNullException("orders");
            this.combat = combat ?? throw new ArgumentNullException("combat");
            this.possession = possession ?? throw new ArgumentNullException("possession");
            this.owner = owner;
            // Possessed range bonus: fighters=1.2, gunships=1.3.
            var bonus = this.combat.PossessedRangeBonus;
            this.combat.PossessedRangeBonus = key =>
            {
                EntityState e;
                UnitDefinition d;
                if (this.possession.IsPossessed(key) && this.authority.State.TryGetEntity(key, out e)
                    && FactionCatalog.TryUnitFor(this.authority.State, e.Owner, e.DefinitionId, out d))
                {
                    if (PossessionVehicleConfig.HasGunshipRangeBonus(d)) return 1.3;
                    if (PossessionVehicleConfig.HasFighterRangeBonus(d)) return 1.2;
                }
                return bonus != null ? bonus(key) : 1.0;
            };
        }

        /// <summary>
        /// Returns false and counts a rejection for invalid or stale input. Otherwise it stores a
        /// normalized copy. Example: seq 5 is accepted, then seq 5 again is rejected. Switching to
        /// another unit with seq 1 is accepted, because the sequence space resets.
        /// </summary>
        internal bool Submit(PossessionInput next)
        {
            if (!Validate(next))
            {
                RejectedInputs++;
                return false;
            }
            if (!hasInput || !inputUnit.Equals(next.Unit))
            {
                // A new possession token starts its own sequence space; switching units cannot be
                // blocked by the previous possessed unit's higher sequence number.
                lastSeq = long.MinValue;
            }
            // Duplicate or out-of-order packets for the same unit are dropped here, after the
            // reset above has had its chance.
            if (next.Seq <= lastSeq)
            {
                RejectedInputs++;
                return false;
            }

            // Example for infantry: stick (1, 1) has length 1.414 and becomes (0.707, 0.707). A
            // partial push such as (0.3, 0) is kept, so analog input still means partial speed.
            // Vehicles and airplanes instead clamp each axis: (3, -2) becomes (1, -1) and (1, 1)
            // stays (1, 1).
            double mx = next.MoveX;
            double mz = next.MoveZ;
            double len = Math.Sqrt(mx * mx + mz * mz);
            if (IsVehicleUnit(next.Unit) || IsAirplaneUnit(next.Unit))
            {
                // Tank keys are individual throttle/turn channels; airplanes fly with
                // W/S speed and A/D turn. Do not renormalize; clamp each channel.
                mx = Math.Max(-1.0, Math.Min(1.0, mx));
                mz = Math.Max(-1.0, Math.Min(1.0, mz));
            }
            else if (len > 1.0)
            {
                mx /= len;
                mz /= len;
            }

            // Pitch is clamped to ±1.45 rad and yaw is wrapped into [-π, π] before storing. Pitch
            // is only checked for being finite in Validate, because this clamp bounds it.
            double pitch = Math.Max(-MaxPitchRadians, Math.Min(MaxPitchRadians, next.PitchRadians));
            // This compares against the previous stored input, so it must run before input is
            // overwritten. Fire true, true, true sets pendingClick only on the first submit. Fire
            // false then true sets it again.
            bool sameUnitIntent = hasInput && inputUnit.Equals(next.Unit);
            // A unit switch also discards a click still pending from the previous unit.
            if (!sameUnitIntent) pendingClick = false;
            if (next.Fire)
            {
                // Initial press, new click after a release, or unit switch.
                if (!sameUnitIntent || !input.Fire) pendingClick = true;
            }
            input = new PossessionInput(next.Unit, next.Seq, mx, mz,
                NormalizeAngle(next.YawRadians), pitch, next.Fire, next.SemiAuto);
            inputUnit = next.Unit;
            lastSeq = next.Seq;
            hasInput = true;
            // Submit never calls Step or any engine/combat path.
            return true;
        }

        /// <summary>
        /// Rejects NaN or infinite values, and magnitudes above 1e6 for move and yaw. It also
        /// rejects input naming a unit other than this owner's currently possessed unit, and a unit
        /// that is missing, owned by someone else or has no hit points left.
        /// </summary>
        private bool Validate(PossessionInput next)
        {
            if (!CoreLimits.Finite(next.MoveX) || !CoreLimits.Finite(next.MoveZ) ||
                !CoreLimits.Finite(next.YawRadians) || !CoreLimits.Finite(next.PitchRadians)) return false;
            if (Math.Abs(next.MoveX) > 1000000.0 || Math.Abs(next.MoveZ) > 1000000.0 ||
                Math.Abs(next.YawRadians) > 1000000.0) return false;
            EntityKey active;
            if (!possession.TryGetPossessed(owner, out active) || !active.Equals(next.Unit)) return false;
            EntityState entity;
            return authority.State.TryGetEntity(next.Unit, out entity) && entity.Owner == owner &&
                entity.HitPoints > 0.0;
        }

        /// <summary>
        /// Because hasInput becomes false, the next Submit restarts the sequence space and treats a
        /// held fire button as a new click.
        /// </summary>
        internal void ReleaseIntent()
        {
            hasInput = false;
            pendingClick = false;
            StopFiring();
        }

        /// <summary>
        /// Resets all per-possession state but keeps the counters. Unlike ReleaseIntent, it clears
        /// firing directly without calling StopFiring, so combat receives no IdleHost call from
        /// here.
        /// </summary>
        internal void Clear()
        {
            hasInput = false;
            input = default(PossessionInput);
            inputUnit = default(EntityKey);
            lastSeq = long.MinValue;
            firing = false;
            firingUnit = default(EntityKey);
            turretUnit = default(EntityKey);
            hasTurretState = false;
            pendingClick = false;
            healFocus = default(EntityKey);
            healFocusProvider = default(EntityKey);
        }

        // Consumes one fire trigger. Held fire triggers every step unless SemiAuto,
        // where only a click triggers, once; releasing the button cancels an unused click.
        private bool TakeTrigger()
        {
            if (!input.Fire)
            {
                pendingClick = false;
                return false;
            }
            if (!input.SemiAuto) return true;
            if (!pendingClick) return false;
            pendingClick = false;
            return true;
        }

        // Unit aim direction from yaw/pitch (positive pitch = looking up).
        private static WorldPosition AimDirection(double yaw, double pitch)
        {
            double cosPitch = Math.Cos(pitch);
            return new WorldPosition(
                Math.Sin(yaw) * cosPitch,
                Math.Sin(pitch),
                Math.Cos(yaw) * cosPitch);
        }

        // Nearest living, accepted entity ahead along the aim ray within `maxRange`
        // (horizontal) whose perpendicular miss is within `tolerance`. No terrain test.
        private EntityState NearestAlongRay(EntityState self, WorldPosition origin,
            WorldPosition dir, double maxRange, Func<EntityState, bool> accept,
            Func<EntityState, double> tolerance, Func<EntityState, double> centreY)
        {
            EntityState best = null;
            double bestT = double.MaxValue;
            ReadOnlyCollection<EntityState> all = authority.State.SnapshotEntities();
            for (int i = 0; i < all.Count && i < 16384; i++)
            {
                EntityState entity = all[i];
                if (entity.HitPoints <= 0.0 || entity.Key.Equals(self.Key) ||
                    entity.Key.Kind == EntityKind.Resource) continue;
                if (!accept(entity)) continue;
                double ex = entity.Position.X - self.Position.X;
                double ez = entity.Position.Z - self.Position.Z;
                if (ex * ex + ez * ez > maxRange * maxRange) continue;  // horizontal reach
                double dx = entity.Position.X - origin.X;
                double dy = centreY(entity) - origin.Y;
                double dz = entity.Position.Z - origin.Z;
                double t = dx * dir.X + dy * dir.Y + dz * dir.Z;
                if (t <= 0.0) continue;
                double px = dx * dx + dy * dy + dz * dz - t * t;
                double tol = tolerance(entity);
                if (px > tol * tol) continue;
                if (best == null || t < bestT) { best = entity; bestT = t; }
            }
            return best;
        }

        /// <summary>
        /// Half the larger footprint side in world units. For a 4×2 footprint this gives 2 ×
        /// GridSize. An unknown definition gives 0.
        /// </summary>
        private static double BuildingReach(EntityState e)
        {
            BuildingDefinition def;
            if (!BuildingDefinitions.TryGet(e.DefinitionId, out def)) return 0;
            return Math.Max(def.FootprintX, def.FootprintZ) * GameDefinition.Default.GridSize * 0.5;
        }

        // Healer/Engineer "fire" actions. A healer holding fire focuses the nearest own
        // ground infantry along the aim ray from its eye; an engineer's trigger aims at
        // the nearest enemy building and, if close enough, begins its capture.
        private void SupportAction(EntityKey key, EntityState entity, UnitDefinition def)
        {
            WorldPosition origin = new WorldPosition(entity.Position.X,
                entity.Position.Y + EyeHeight(def), entity.Position.Z);
            WorldPosition dir = AimDirection(input.YawRadians, input.PitchRadians);
            if (def.Heals == true)
            {
                // The focus is re-aimed every step and only held while fire is held.
                healFocus = default(EntityKey);
                healFocusProvider = default(EntityKey);
                if (!input.Fire) return;
                // Candidates are this owner's own ground infantry. The ray reaches healRadius
                // horizontally, misses by up to 1.6 are allowed, and each target's centre is taken
                // as 1 unit above its origin.
                EntityState res = NearestAlongRay(entity, origin, dir, healRadius,
                    e => e.Key.Kind == EntityKind.Unit && e.Owner == owner &&
                         UnitDefinitions.TryGet(e.DefinitionId, out UnitDefinition eDef) &&
                         eDef.Category == UnitCategory.Infantry && eDef.IsAir != true,
                    e => 1.6, e => e.Position.Y + 1.0);
                if (res != null) { healFocus = res.Key; healFocusProvider = key; }
                return;
            }
            // Because of short-circuit order, the trigger is only consumed when a capture delegate
            // is bound. An unbound engineer keeps its pending click.
            if (entity.DefinitionId == "Engineer" && beginCapture != null && TakeTrigger())
            {
                // Any building not owned by this player is a candidate, up to 64 units away. The
                // miss tolerance is at least 3.5, or the building's half size if that is larger.
                EntityState site = NearestAlongRay(entity, origin, dir, 64.0,
                    e => e.Key.Kind == EntityKind.Building && e.Owner != owner,
                    e => Math.Max(3.5, BuildingReach(e)), e => e.Position.Y + 1.5);
                if (site == null) return; // miss: nothing to capture
                // Capture needs the engineer's horizontal distance to be within 10 plus the
                // building's half size. With a half size of 6, a building hit at 40 units does
                // nothing, while one at 15 starts a capture.
                double reach = 10.0 + BuildingReach(site);
                double dxw = site.Position.X - entity.Position.X;
                double dzw = site.Position.Z - entity.Position.Z;
                if (dxw * dxw + dzw * dzw > reach * reach) return;
                try { beginCapture(key, site.Key); }
                catch { Faults++; }
            }
        }

        // Dog attack: on a trigger with an aimed target, lunge straight toward it
        // (at most LungeDistance, stopping short of its range, halving the step if
        // blocked) and then bite along the line to the target.
        private void DogAttack(EntityKey key, EntityState entity, UnitDefinition def)
        {
            if (!TakeTrigger())
            {
                if (!input.Fire) StopFiring();
                return;
            }
            var stamp = authority.State.Stamp;
            WorldPosition origin = new WorldPosition(entity.Position.X,
                entity.Position.Y + EyeHeight(def), entity.Position.Z);
            WorldPosition dir = AimDirection(input.YawRadians, input.PitchRadians);
            EntityKey t;
            EntityState target;
            // If combat reports an aimed target that still exists, the dog lunges toward it before
            // biting. Otherwise the bite goes along the original aim ray from the eye.
            if (combat.TryFindAimedTarget(stamp, key, origin, dir, out t, 4.0) &&
                authority.State.TryGetEntity(t, out target))
            {
                double tdx = target.Position.X - entity.Position.X;
                double tdz = target.Position.Z - entity.Position.Z;
                double dist = Math.Sqrt(tdx * tdx + tdz * tdz);
                // The dog aims to stop at 60% of its range, but never closer than 1 unit. With
                // range 2 and the target 6 away, the stop distance is 1.2 and the lunge is min(4,
                // 4.8) = 4. With the target 3 away, the lunge is 1.8.
                double desired = Math.Max(1.0, def.Range * 0.6);
                double step = Math.Max(0.0, Math.Min(LungeDistance, dist - desired));
                if (step > 0.001)
                {
                    // Adding π turns the bearing into a body heading whose forward vector (-sin,
                    // -cos) points at the target, so the dog faces what it lunges at.
                    double fwd = NormalizeAngle(Math.Atan2(tdx, tdz) + Math.PI);
                    var mover = entity;
                    // Up to four attempts while the step exceeds 0.25, halving after each refusal:
                    // 4, 2, 1, 0.5. A 0.4 step gets only one try, because 0.2 ends the loop.
                    for (int i = 0; i < 4 && step > 0.25; i++, step *= 0.5)
                    {
                        try
                        {
                            WorldPosition landed;
                            if (orders.TryStepGround(entity, def, tdx, tdz, step, fwd, out landed,
                                // Straight line only: the lunge must not be
                                // deflected along walls or buildings.
                                (from, to) =>
                        {
                            // The cross product of the proposed segment with the target direction
                            // measures sideways drift. The allowance scales with both lengths:
                            // with dist 5 and a 2-unit segment, only 1e-5 is allowed, so any slide
                            // along a wall is refused.
                            double ax = to.X - from.X, az = to.Z - from.Z;
                            if (Math.Abs(ax * tdz - az * tdx) > 1e-6 * Math.Max(1.0, dist) *
                                Math.Max(1.0, Math.Sqrt(ax * ax + az * az))) return false;
                            return collision == null || collision.SegmentClear(mover, def, from, to);
                        }))
                            { Lunges++; break; }
                        }
                        catch { Faults++; break; }
                    }
                    // The position is re-read after the lunge, so the bite starts from where the
                    // dog actually ended up.
                    authority.State.TryGetEntity(key, out entity);
                    // Re-aim the bite from where the dog actually stopped toward the target.
                    origin = new WorldPosition(entity.Position.X,
                        entity.Position.Y + EyeHeight(def), entity.Position.Z);
                    // This direction is not normalized. It points at a spot 1 unit above the
                    // target's origin and is passed straight to combat.
                    dir = new WorldPosition(target.Position.X - origin.X,
                        target.Position.Y + 1.0 - origin.Y, target.Position.Z - origin.Z);
                }
            }
            // Firing is marked before the call, so a later release idles this unit even if the
            // shot itself failed.
            firing = true; firingUnit = key;
            try
            {
                CombatFireReceipt r;
                if (combat.TryFireAimed(stamp, key, origin, dir, out r) && r != null) ShotsFired += r.Shots;
            }
            catch { Faults++; }
        }

        /// <summary>
        /// The definition is looked up through the faction catalog on every call. A missing entity
        /// or an unknown definition counts as not a vehicle.
        /// </summary>
        private bool IsVehicleUnit(EntityKey key)
        {
            EntityState e;
            UnitDefinition def;
            return authority.State.TryGetEntity(key, out e) &&
                FactionCatalog.TryUnitFor(authority.State, e.Owner, e.DefinitionId, out def) &&
                PossessionVehicleConfig.IsGroundVehicle(def);
        }

        private bool IsAirplaneUnit(EntityKey key)
        {
            EntityState e;
            UnitDefinition def;
            return authority.State.TryGetEntity(key, out e) &&
                FactionCatalog.TryUnitFor(authority.State, e.Owner, e.DefinitionId, out def) &&
                PossessionVehicleConfig.IsAirplane(def);
        }

        // Turret yaw/pitch of the possessed ground vehicle, if one is possessed.
        public bool TryGetTurret(out EntityKey unit, out double yawRadians, out double pitchRadians)
        {
            unit = default(EntityKey);
            yawRadians = 0;
            pitchRadians = 0;
            EntityKey active;
            EntityState e;
            UnitDefinition def;
            if (!possession.TryGetPossessed(owner, out active) ||
                !authority.State.TryGetEntity(active, out e) ||
                !FactionCatalog.TryUnitFor(authority.State, e.Owner, e.DefinitionId, out def) ||
                !PossessionVehicleConfig.IsGroundVehicle(def)) return false;
            EnsureTurret(active, e, def);
            unit = active;
            yawRadians = turretYaw;
            pitchRadians = turretPitch;
            return true;
        }

        /// <summary>
        /// Reseeds only when the vehicle changes. Yaw starts at heading - π, the hull's forward in
        /// aim terms. Pitch starts at 0° clamped into the limits, which are given in degrees:
        /// limits -10..20 give 0, and limits 5..30 give 5°, about 0.087 rad.
        /// </summary>
        private void EnsureTurret(EntityKey key, EntityState e, UnitDefinition def)
        {
            if (hasTurretState && turretUnit.Equals(key)) return;
            turretUnit = key;
            hasTurretState = true;
            turretYaw = NormalizeAngle(e.HeadingRadians - Math.PI);
            double lo, hi;
            PossessionVehicleConfig.PitchLimits(def, out lo, out hi);
            turretPitch = Math.Max(lo, Math.Min(hi, 0.0)) * Math.PI / 180.0;
        }

        /// <summary>
        /// Moves at most maxStep along the shorter way round. Example: current 3.0, target -3.0,
        /// maxStep 0.1. The difference wraps to 0.283, so the result is 3.1 rather than a long
        /// swing backwards. A difference of exactly π goes in the positive direction.
        /// </summary>
        private static double StepAngle(double current, double target, double maxStep)
        {
            double d = NormalizeAngle(target - current);
            if (Math.Abs(d) <= maxStep) return NormalizeAngle(target);
            return NormalizeAngle(current + Math.Sign(d) * maxStep);
        }

        // Possessed ground vehicle. W/S moves along the BODY heading and A/D turns
        // the body about its centre; the request is split at 100 ms and driven
        // through the existing terrain/building/map-clamped engine step.
        private void StepVehicle(EntityKey key, EntityState entity, UnitDefinition def, double dt)
        {
            EnsureTurret(key, entity, def);

            // Turn and throttle are already clamped by Submit; clamping again keeps this path
            // bounded on its own.
            double turn = Math.Max(-1.0, Math.Min(1.0, input.MoveX));
            double throttle = Math.Max(-1.0, Math.Min(1.0, input.MoveZ));

            double hullTurnRate = PossessionVehicleConfig.HullTurnRate(def) * Math.PI / 180.0;
            // Reversing drives at 60% speed. For example, speed 10, multiplier 1 and throttle -0.5
            // give 3 units per second.
            double speed = def.Speed * orders.SpeedMultiplierFor(key) *
                Math.Abs(throttle) * (throttle < 0.0 ? 0.6 : 1.0);
            double hullRemaining = dt;
            try
            {
                for (int i = 0; i < MaxSubSteps && hullRemaining > 1e-9; i++)
                {
                    double hullSlice = Math.Min(MaxSubStepSeconds, hullRemaining);
                    hullRemaining -= hullSlice;
                    if (!authority.State.TryGetEntity(key, out entity)) break;
                    // The turn is applied per slice to the freshly read heading, so the hull turns
                    // only for the time actually stepped, at most 0.8 s per Step.
                    double nextHeading = NormalizeAngle(entity.HeadingRadians +
                        turn * hullTurnRate * hullSlice);
                    // Forward direction derived from the new heading.
                    double fwdX = -Math.Sin(nextHeading);
                    double fwdZ = -Math.Cos(nextHeading);
                    // Reverse flips the displacement but keeps nextHeading, so the tank backs up
                    // while still facing forward.
                    double sign = throttle < 0.0 ? -1.0 : 1.0;
                    EntityState mover = entity;
                    Func<WorldPosition, WorldPosition, bool> veto = collision == null ? (Func<WorldPosition, WorldPosition, bool>)null
                        : (from, to) => collision.SegmentClear(mover, def, from, to);
                    WorldPosition landed;
                    orders.TryStepGround(entity, def, fwdX * sign, fwdZ * sign,
                        speed * hullSlice, nextHeading, out landed, veto);
                }
            }
            catch { Faults++; }
            // The turret logic below works from the position and heading after the move.
            if (!authority.State.TryGetEntity(key, out entity)) return;

            double minPitch, maxPitch;
            PossessionVehicleConfig.PitchLimits(def, out minPitch, out maxPitch);
            double pitch = Math.Max(minPitch * Math.PI / 180.0, Math.Min(maxPitch * Math.PI / 180.0, input.PitchRadians));
            // One traverse budget, from a rate in degrees per second, limits both yaw and pitch
            // this step. At 30°/s and dt 0.1, each may move 3°.
            double traverse = PossessionVehicleConfig.TurretTraverseRate(def) * Math.PI / 180.0 * dt;
            if (PossessionVehicleConfig.HasTurret(def))
                turretYaw = StepAngle(turretYaw, input.YawRadians, traverse);
            else turretYaw = NormalizeAngle(entity.HeadingRadians - Math.PI);
            turretPitch = StepAngle(turretPitch, pitch, traverse);
            if (!input.Fire)
            {
                pendingClick = false;
                StopFiring();
                return;
            }
            // Semi-auto weapons fire once per click; holding does not repeat.
            if (input.SemiAuto && !pendingClick) return;
            const double TurretAlignTolerance = 3.0 * Math.PI / 180.0;
            // Fires only when the turret is within 3° of the aim in yaw (turreted vehicles only)
            // and of the clamped pitch. The click is not consumed while the turret slews, so a
            // held click fires once it aligns. Releasing before then drops it.
            if ((PossessionVehicleConfig.HasTurret(def) && Math.Abs(NormalizeAngle(turretYaw - input.YawRadians)) > TurretAlignTolerance) ||
                Math.Abs(turretPitch - pitch) > TurretAlignTolerance)
            {
                StopFiring(); return;
            }
            pendingClick = false;

            firing = true; firingUnit = key;
            try
            {
                CombatFireReceipt r;
                bool authorized;
                if (PossessionVehicleConfig.IsBallistic(def))
                {
                    // Ballistic weapons fire at the ground point their turret pitch reaches.
                    double impactDist = PossessionVehicleConfig.BallisticImpactDistance(def, turretPitch);
                    WorldPosition impact = new WorldPosition(
                        entity.Position.X + Math.Sin(turretYaw) * impactDist,
                        entity.Position.Y,
                        entity.Position.Z + Math.Cos(turretYaw) * impactDist);
                    double tol = Math.Max(6.0, def.Splash.GetValueOrDefault());
                    authorized = combat.TryFireAtPoint(authority.State.Stamp, key, impact, tol, out r);
                }
                else
                {
                    // Direct fire leaves from vehicle eye height along the turret angles, using
                    // the same yaw and pitch formula as AimDirection.
                    double cosAim = Math.Cos(turretPitch);
                    WorldPosition origin = new WorldPosition(entity.Position.X,
                        entity.Position.Y + VehicleEyeHeight, entity.Position.Z);
                    WorldPosition dir = new WorldPosition(
                        Math.Sin(turretYaw) * cosAim, Math.Sin(turretPitch), Math.Cos(turretYaw) * cosAim);
                    authorized = combat.TryFireAimed(authority.State.Stamp, key, origin, dir, out r);
                }
                if (authorized && r != null) ShotsFired += r.Shots;
            }
            catch { Faults++; }
        }

        // Possessed air unit. Helicopters move in the input direction and face the
        // aim; airplanes keep flying forward, W/S setting speed and A/D turning.
        // Both are steered back toward the map centre near the edges.
        private void StepAir(EntityKey key, EntityState entity, UnitDefinition def, double dt)
        {
            bool helicopter = PossessionVehicleConfig.IsHelicopter(def);
            double mapW = authority.State.MapWidth, mapH = authority.State.MapHeight;
            const double EdgeSoftness = 40.0;
            // Fallback aim height for units without a live altitude.
            double airH = combat != null ? combat.AirAimHeight : GameDefinition.Default.AirCruiseHeight;

            if (helicopter)
            {
                // The body heading is the aim yaw plus π, so the helicopter faces where the camera
                // looks while it strafes with the stick.
                double desiredHead = NormalizeAngle(input.YawRadians + Math.PI);
                double legX = input.MoveX, legZ = input.MoveZ;
                double legMag = Math.Sqrt(legX * legX + legZ * legZ);
                double legSpeed = legMag > 0.0001
                    ? def.Speed * orders.SpeedMultiplierFor(key) * Math.Min(1.0, legMag) : 0.0;
                WorldPosition hp = entity.Position;
                // Inside the 40-unit band, steering applies if the nose points away from the
                // centre or the unit is within 16 units of an edge. The heading then turns toward
                // the centre at 90°/s. Example on a 200×200 map at x = 10, z = 100: the vector to
                // the centre is (90, 0), awaySteer is -π/2, and its forward (1, 0) points at the
                // centre.
                if (hp.X < EdgeSoftness || hp.X > mapW - EdgeSoftness ||
                    hp.Z < EdgeSoftness || hp.Z > mapH - EdgeSoftness)
                {
                    double toCX = mapW * 0.5 - hp.X, toCZ = mapH * 0.5 - hp.Z;
                    double awaySteer = NormalizeAngle(Math.Atan2(-toCX, -toCZ));
                    double bfx = -Math.Sin(desiredHead), bfz = -Math.Cos(desiredHead);
                    if (bfx * toCX + bfz * toCZ < 0.0 ||
                        hp.X < 16.0 || hp.X > mapW - 16.0 || hp.Z < 16.0 || hp.Z > mapH - 16.0)
                    {
                        desiredHead = StepAngle(desiredHead, awaySteer, Math.PI / 2.0 * dt);
                        // A movement leg pointing away from the centre is replaced by the unit
                        // vector toward it, so the helicopter cannot be driven off the map.
                        if (legMag > 0.0001 && legX * toCX + legZ * toCZ < 0.0)
                        {
                            double inv = Math.Sqrt(toCX * toCX + toCZ * toCZ);
                            if (inv > 1e-4) { legX = toCX / inv; legZ = toCZ / inv; }
                        }
                    }
                }
                try
                {
                    // The helicopter's movement is sliced like ground movement but passes no
                    // collision veto.
                    if (legSpeed > 0.0001)
                    {
                        double remaining = dt;
                        for (int i = 0; i < MaxSubSteps && remaining > 1e-9; i++)
                        {
                            double slice = Math.Min(MaxSubStepSeconds, remaining);
                            remaining -= slice;
                            if (!authority.State.TryGetEntity(key, out entity)) break;
                            WorldPosition helped;
                            orders.TryStepGround(entity, def, legX, legZ,
                                legSpeed * slice, desiredHead, out helped);
                        }
                    }
                    else
                    {
                        // Released keys stop movement; only the heading is updated.
                        WorldPosition helped;
                        // A zero-length step only updates the heading.
                        orders.TryStepGround(entity, def, 0.0, 0.0, 0.0, desiredHead, out helped);
                    }
                }
                catch { Faults++; }
                if (!authority.State.TryGetEntity(key, out entity)) return;
                if (!TakeTrigger())
                {
                    if (!input.Fire) StopFiring();
                    return;
                }
                double heliPitch = input.PitchRadians;
                double heliYaw = input.YawRadians;
                double hcp = Math.Cos(heliPitch);
                // The ray starts at the live altitude plus eye height. When Y is not positive, the
                // fallback air aim height is used instead.
                double historyAirH = entity.Position.Y > 0.0 ? entity.Position.Y + EyeHeight(def)
                    : airH + EyeHeight(def);
                WorldPosition ho = new WorldPosition(entity.Position.X,
                    historyAirH, entity.Position.Z);
                WorldPosition hd = new WorldPosition(Math.Sin(heliYaw) * hcp,
                    Math.Sin(heliPitch), Math.Cos(heliYaw) * hcp);
                firing = true; firingUnit = key;
                try
                {
                    bool heliAuthorized = false;
                    CombatFireReceipt hr = null;
                    // Looking down tries air-to-ground fire first. If that is not authorized, it
                    // falls back to ordinary aimed fire along the same ray.
                    if (hd.Y < -1e-4)
                        heliAuthorized = combat.TryFireAirToGround(authority.State.Stamp, key, ho, hd, out hr);
                    if (!heliAuthorized)
                        heliAuthorized = combat.TryFireAimed(authority.State.Stamp, key, ho, hd, out hr);
                    if (heliAuthorized && hr != null) ShotsFired += hr.Shots;
                }
                catch { Faults++; }
            }
            else
            {
                double fthr = Math.Max(-1.0, Math.Min(1.0, input.MoveZ));
                // Throttle never reaches zero: S gives 0.6, no key gives 0.8 and W gives 1.0 of
                // the scaled speed.
                double throt = 0.6 + 0.4 * Math.Max(0.0, Math.Min(1.0, (fthr + 1.0) * 0.5));
                double aspeed = def.Speed * orders.SpeedMultiplierFor(key) * throt;

                double turnRate = PossessionVehicleConfig.AirTurnRate(def) * Math.PI / 180.0;
                double steerA = Math.Max(-1.0, Math.Min(1.0, input.MoveX));
                double airHead = entity.HeadingRadians;
                double targetHead = NormalizeAngle(input.YawRadians + Math.PI);
                // A/D turns at the full rate. Without them, the heading eases toward the
                // aim-derived heading at the same rate.
                if (Math.Abs(steerA) > 0.01)
                    airHead = NormalizeAngle(airHead + steerA * turnRate * dt);
                else airHead = StepAngle(airHead, targetHead, turnRate * dt);

                WorldPosition ap = entity.Position;
                if (ap.X < EdgeSoftness || ap.X > mapW - EdgeSoftness ||
                    ap.Z < EdgeSoftness || ap.Z > mapH - EdgeSoftness)
                {
                    double toCX = mapW * 0.5 - ap.X, toCZ = mapH * 0.5 - ap.Z;
                    double awaySteer = NormalizeAngle(Math.Atan2(-toCX, -toCZ));
                    double bfx = -Math.Sin(airHead), bfz = -Math.Cos(airHead);
                    // Same centre steering as for the helicopter, with a 20-unit hard margin. The
                    // turn budget here is twice the turn rate when that rate is positive.
                    if (bfx * toCX + bfz * toCZ < 0.0 ||
                        ap.X < 20.0 || ap.X > mapW - 20.0 || ap.Z < 20.0 || ap.Z > mapH - 20.0)
                    {
                        airHead = StepAngle(airHead, awaySteer, Math.Max(turnRate, turnRate * 2.0) * dt);
                    }
                }

                try
                {
                    double remaining = dt;
                    // The heading is computed once per Step, so every slice flies straight along
                    // it.
                    for (int i = 0; i < MaxSubSteps && remaining > 1e-9; i++)
                    {
                        double slice = Math.Min(MaxSubStepSeconds, remaining);
                        remaining -= slice;
                        if (!authority.State.TryGetEntity(key, out entity)) break;
                        double fx = -Math.Sin(airHead);
                        double fz = -Math.Cos(airHead);
                        WorldPosition landed;
                        orders.TryStepGround(entity, def, fx, fz,
                            aspeed * slice, airHead, out landed);
                    }
                }
                catch { Faults++; }
                if (!authority.State.TryGetEntity(key, out entity)) return;

                if (PossessionVehicleConfig.IsBomber(def))
                {
                    // Bombers drop straight down: held fire drops every step, a
                    // one-shot drops exactly once per trigger.
                    if (!TakeTrigger())
                    {
                        if (!input.Fire) StopFiring();
                        return;
                    }
                    firing = true; firingUnit = key;
                    // The bomb point is at ground level (Y = 0) directly below the plane. The hit
                    // tolerance is the larger of 6 and the splash.
                    WorldPosition bo = new WorldPosition(entity.Position.X, 0.0, entity.Position.Z);
                    double bomberHit = Math.Max(6.0, def.Splash.GetValueOrDefault());
                    try
                    {
                        CombatFireReceipt r;
                        if (combat.TryFireAtPoint(authority.State.Stamp, key, bo,
                            bomberHit, out r) && r != null) ShotsFired += r.Shots;
                    }
                    catch { Faults++; }
                }
                else
                {
                    if (!TakeTrigger())
                    {
                        if (!input.Fire) StopFiring();
                        return;
                    }
                    firing = true; firingUnit = key;
                    double plnPitch = input.PitchRadians;
                    double plnYaw = input.YawRadians;
                    double plnCos = Math.Cos(plnPitch);
                    // The ray starts at the unit's live altitude when it has one.
                    double curAirH = entity.Position.Y > 0.0 ? entity.Position.Y + EyeHeight(def)
                        : airH + EyeHeight(def);
                    WorldPosition po = new WorldPosition(entity.Position.X,
                        curAirH, entity.Position.Z);
                    WorldPosition pd = new WorldPosition(Math.Sin(plnYaw) * plnCos,
                        Math.Sin(plnPitch), Math.Cos(plnYaw) * plnCos);
                    try
                    {
                        // Fighters get 1.2× reach here. The target must be an air unit of another
                        // team, with both players found in the roster, within a 3-unit miss
                        // tolerance. When there is no target or the shot is not authorized, the
                        // host is idled.
                        double reach = def.Range * (PossessionVehicleConfig.HasFighterRangeBonus(def) ? 1.2 : 1.0);
                        EntityState best = NearestAlongRay(entity, po, pd, reach,
                            e => e.Key.Kind == EntityKind.Unit && e.Owner != owner &&
                                 UnitDefinitions.TryGet(e.DefinitionId, out UnitDefinition eDef) &&
                                 eDef.IsAir == true &&
                                 authority.State.TryGetPlayer(e.Owner, out RosterEntry eOwner) &&
                                 authority.State.TryGetPlayer(owner, out RosterEntry me) &&
                                 eOwner.Team != me.Team,
                            e => 3.0, e => e.Position.Y > 0.0 ? e.Position.Y : airH);
                        CombatFireReceipt fr;
                        if (best != null && combat.TryFireHost(authority.State.Stamp, key, best.Key, out fr) && fr != null)
                            ShotsFired += fr.Shots;
                        else combat.IdleHost(authority.State.Stamp, key);
                    }
                    catch { Faults++; }
                }
            }
        }

        /// <summary>
        /// Invalid or non-positive dt, or a match that is not running, leaves all state untouched.
        /// Lost possession or a dead, foreign or missing unit clears the state. Input for a
        /// different unit only stops firing. An unknown definition returns without stopping
        /// anything.
        /// </summary>
        internal void Step(double dt)
        {
            // Advances the possessed unit by dt: move, then fire or act.
            EntityKey key; UnitDefinition def;
            if (!CoreLimits.Finite(dt) || dt <= 0.0) return;
            if (authority.State.Phase != MatchPhase.Running) return;
            if (!possession.TryGetPossessed(owner, out key)) { Clear(); return; }
            // No input for the possessed unit yet: stop firing.
            if (!hasInput || !inputUnit.Equals(key)) { StopFiring(); return; }
            EntityState entity;
            if (!authority.State.TryGetEntity(key, out entity) || entity.Owner != owner ||
                entity.HitPoints <= 0.0) { Clear(); return; }
            if (!FactionCatalog.TryUnitFor(authority.State, entity.Owner, entity.DefinitionId, out def)) return;

            // Possessed ground vehicles follow the client's tank-style controls.
            if (PossessionVehicleConfig.IsGroundVehicle(def)) { StepVehicle(key, entity, def, dt); return; }
            // Helicopters and airplanes have their own flight controls.
            if (def.IsAir == true) { StepAir(key, entity, def, dt); return; }

            // 1. Move. MoveX/MoveZ are per-axis throttle in [-1, 1]; the LENGTH carries
            // speed, the direction is relative to the camera forward axis given by `yaw`.
            double yaw = NormalizeAngle(input.YawRadians + Math.PI);
            double mag = Math.Sqrt(input.MoveX * input.MoveX + input.MoveZ * input.MoveZ);
            try
            {
                if (mag > 0.0001 && def.IsAir != true)
                {
                    // Speed scales with stick length, at most 1 for infantry. Example: speed 5,
                    // length 0.5, dt 0.25 gives slices of 0.1, 0.1 and 0.05, moving 0.25, 0.25 and
                    // 0.125.
                    double speed = def.Speed * orders.SpeedMultiplierFor(key) * mag;
                    double remaining = dt;
                    for (int i = 0; i < MaxSubSteps && remaining > 1e-9; i++)
                    {
                        double slice = Math.Min(MaxSubStepSeconds, remaining);
                        remaining -= slice;
                        if (!authority.State.TryGetEntity(key, out entity)) break;
                        // The entity is re-read every slice so each chunk starts where
                        // the previous one landed.
                        var mover = entity;
                        Func<WorldPosition, WorldPosition, bool> veto = collision == null ? (Func<WorldPosition, WorldPosition, bool>)null
                            : (from, to) => collision.SegmentClear(mover, def, from, to);
                        WorldPosition landed;
                        orders.TryStepGround(entity, def, input.MoveX, input.MoveZ, speed * slice, yaw, out landed, veto);
                    }
                }
                else if (authority.State.TryGetEntity(key, out entity))
                {
                    WorldPosition landed;
                    orders.TryStepGround(entity, def, 0, 0, 0, yaw, out landed);
                }
            }
            catch { Faults++; }
            if (!authority.State.TryGetEntity(key, out entity)) return;

            // 2. Healers and engineers act instead of firing.
            if (def.WeaponType == WeaponType.None || def.Heals == true || def.Repairs == true)
                SupportAction(key, entity, def);
            // Dog: lunge and bite.
            else if (def.WeaponType == WeaponType.Claws) DogAttack(key, entity, def);
            else
            {
                // 3. Fire along the aim ray.
                if (!TakeTrigger())
                {
                    if (!input.Fire) StopFiring();
                    return;
                }
                double aimPitch = input.PitchRadians;
                double aimYaw = input.YawRadians;
                double cosPitch = Math.Cos(aimPitch);
                WorldPosition origin = new WorldPosition(entity.Position.X,
                    entity.Position.Y + EyeHeight(def), entity.Position.Z);
                WorldPosition dir = new WorldPosition(Math.Sin(aimYaw) * cosPitch,
                    Math.Sin(aimPitch), Math.Cos(aimYaw) * cosPitch);
                // Firing is marked before the shot, so a later release idles this unit even if the
                // fire call threw.
                firing = true; firingUnit = key;
                try
                {
                    CombatFireReceipt r;
                    if (combat.TryFireAimed(authority.State.Stamp, key, origin, dir, out r) && r != null) ShotsFired += r.Shots;
                }
                catch { Faults++; }
            }
        }

        /// <summary>
        /// Does nothing when not firing. Otherwise it idles the unit that last fired, which may
        /// differ from the unit possessed now.
        /// </summary>
        private void StopFiring()
        {
            if (!firing) return;
            firing = false;
            try { combat.IdleHost(authority.State.Stamp, firingUnit); }
            catch { Faults++; }
            firingUnit = default(EntityKey);
        }

        // Wraps an angle into [-pi, pi].
        private static double NormalizeAngle(double radians)
        {
            const double Period = 2.0 * Math.PI;
            radians %= Period;
            if (radians > Math.PI) radians -= Period;
            else if (radians < -Math.PI) radians += Period;
            return radians;
        }
    }
}
