/*
 * Turns server combat readouts, ability cues and support snapshots into timed visual effects:
 * pooled primitive shapes, prefab effects and optional projectile visuals. Present binds to a
 * match stamp and syncs a local server clock. For each new projection object it rebuilds an entity
 * lookup and replays readouts: origin and impact points come from the anchor resolver first and
 * the readout's own coordinates second, and each readout then takes the hazard, destroyed or shot
 * path. Abilities claim slots in a fixed strike table so repeated cues draw once, and support
 * recipients are kept in a tracker array. Tick advances the clock, expires strikes, emits repair
 * and heal sparks, then ticks every effect backend on the same clock.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Replays the authoritative combat readouts the server already exports, plus ability
    /// strike cues (ion/nuke/airdrop) and support sparks, as pooled primitive and prefab effects.
    /// Reports shots taken to <see cref="ShotObserver"/> and shakes to <see cref="ShakeObserver"/>.
    /// </summary>
    public sealed class ImpactEffects : IDisposable
    {
        /// <summary>
        /// Readouts past this count in one new projection are not drawn and are added to
        /// IgnoredReadouts. For example, 70 readouts gives 64 presented and 6 ignored.
        /// </summary>
        public const int MaxReadoutsPerPresent = 64;
        /// <summary>
        /// Ability entries past this index in one Present call are skipped without being counted.
        /// The same value also caps the smoke-puff loops of the nuke launch and fall.
        /// </summary>
        public const int MaxAbilityPerPresent = 16;
        /// <summary>
        /// Caps the support trackers. Qualifying recipients past this count in one call are not
        /// tracked at all.
        /// </summary>
        public const int MaxSupportRecipients = 32;
        /// <summary>
        /// Size of the strike table. When every slot is busy, a new cue is counted in
        /// DroppedStrikes and draws nothing.
        /// </summary>
        public const int MaxActiveStrikes = 8;

        /// <summary>
        /// One spark per recipient every 1/14 s, which is about 0.071 s, or roughly 14 sparks a
        /// second.
        /// </summary>
        const double SparkInterval = 1.0 / 14.0;
        /// <summary>
        /// Each airdrop crate starts this much later than the one before. With 4 crates the last
        /// one starts 0.75 s after the cue.
        /// </summary>
        const double AirdropOffsetInterval = 0.25;
        /// <summary>
        /// Horizontal radius of the ring the crates land on, around the cue position.
        /// </summary>
        const float AirdropRadius = 10f;
        /// <summary>
        /// The parachute stops this far above the crate's landing point. It also stays this far
        /// above the crate for the whole fall, since both start 4 apart (90 vs 86).
        /// </summary>
        const float AirdropParachuteHeight = 4f;

        readonly EffectPool _pool;
        PrefabFxPool _fx;
        readonly ImpactAnchorResolver _anchors;
        /// <summary>
        /// Height that air units are drawn at. When an anchor for an air unit reports less than
        /// half of it (16 with the default of 32), the point is lifted to this value.
        /// </summary>
        readonly float _airRenderHeight;

        public bool BeaconAssetFallback => true;

        public PrefabFxPool PrefabFx => _fx;

        // Optional projectile visuals. Null = the prefab/primitive ladder renders everything.
        CombatProjectileVisuals _projectiles;
        public CombatProjectileVisuals Projectiles => _projectiles;

        /// <summary>Binds the optional projectile visuals. Null = primitive fallback.</summary>
        public void BindProjectiles(CombatProjectileVisuals projectiles)
        {
            // Replaces any earlier projectile visuals reference. With null, tracers and bombs fall
            // back to pool primitives and scheduled shakes are skipped.
            _projectiles = projectiles;
            // Projectile shakes route through the shake observer.
            if (_projectiles != null)
            {
                // The lambda reads ShakeObserver each time it fires, so a later assignment to
                // ShakeObserver takes effect without binding again.
                _projectiles.ShakeSink = (p, a) =>
                {
                    try { ShakeObserver?.Invoke(p, a); }
                    catch { /* shake presentation exceptions are swallowed */ }
                };
            }
        }

        public bool HasPrefabFx => _fx != null;

        /// <summary>
        /// With no pool bound, TryFx always returns false, so every effect uses its primitive
        /// fallback.
        /// </summary>
        public void BindFx(PrefabFxPool pool)
        {
            _fx = pool;
        }

        /// <summary>
        /// Records one drawn ability cue. While InUse is set, a cue with the same kind and cue id
        /// whose start time is within 1 ms is treated as a repeat and not drawn again. Tick frees
        /// the slot once the clock reaches EndTime.
        /// </summary>
        struct StrikeSlot
        {
            public bool InUse;
            public CommandKind Kind;
            public string CueId;
            public double StartedAt;
            public double ImpactAt;
            public double EndTime;
            public WorldPosition Position;
        }

        readonly StrikeSlot[] _strikes = new StrikeSlot[MaxActiveStrikes];

        /// <summary>
        /// Spark schedule for one support recipient. NextSparkTime and RngState carry over between
        /// Present calls, so a recipient that keeps being reported keeps a steady, deterministic
        /// spark rhythm.
        /// </summary>
        struct SupportTracker
        {
            public bool InUse;
            public EntityKey Recipient;
            public bool IsRepairing;
            public bool IsHealing;
            public double NextSparkTime;
            public uint RngState;
        }

        readonly SupportTracker[] _supportRecipients = new SupportTracker[MaxSupportRecipients];
        /// <summary>
        /// Rebuilt from scratch in each PresentSupport call and then copied over
        /// _supportRecipients. Recipients that are no longer reported drop out, while surviving
        /// ones keep their timing.
        /// </summary>
        readonly SupportTracker[] _supportScratch = new SupportTracker[MaxSupportRecipients];

        bool _isBound;
        MatchStamp _boundStamp;
        /// <summary>
        /// Local estimate of server time. Every effect start and end time is an absolute value on
        /// this clock, so Tick moves it forward and Present nudges it toward the server.
        /// </summary>
        double _serverNow;
        long _presentedProjections;
        long _ignoredReadouts;
        long _droppedStrikes;
        bool _isDisposed;
        /// <summary>
        /// Compared by reference only. Presenting the same projection object again does not replay
        /// its readouts.
        /// </summary>
        ViewProjection _lastPresentedProjection;

        readonly Dictionary<EntityKey, ViewEntityDto> _entityLookup;
        /// <summary>
        /// Fixed seed, so bolt shapes follow the same sequence on every run. All bolts share this
        /// one generator, so the order of calls decides each shape.
        /// </summary>
        readonly System.Random _boltRandom = new System.Random(4325);
        /// <summary>
        /// Nine bolt points: a sky start, seven jittered interior nodes and the ground strike
        /// point.
        /// </summary>
        readonly Vector3[] _boltPoints = new Vector3[9];

        public EffectPool Pool => _pool;
        public bool IsBound => _isBound;
        public MatchStamp BoundStamp => _boundStamp;
        public double ServerNow => _serverNow;
        /// <summary>
        /// Counts every Present call that gets past the null and disposed check, including repeats
        /// of the same projection.
        /// </summary>
        public long PresentedProjections => _presentedProjections;
        /// <summary>
        /// Counts readouts that were not drawn: those over the per-call cap, nulls, non-finite
        /// coordinates, and readouts with neither an origin nor an impact point.
        /// </summary>
        public long IgnoredReadouts => _ignoredReadouts;
        public long DroppedStrikes => _droppedStrikes;

        /// <summary>
        /// Called with the attacker key for each Shot readout whose origin resolved. Exceptions it
        /// throws are swallowed.
        /// </summary>
        public Action<EntityKey> ShotObserver { get; set; }
        /// <summary>
        /// Receives a world point and a strength. The cues in this class pass values from 0.2
        /// (lightning) up to 1.0 (nuke). Exceptions are swallowed at each call site.
        /// </summary>
        public Action<Vector3, float> ShakeObserver { get; set; }

        /// <summary>
        /// Only the effect pool is required. Without an anchor resolver, every position comes from
        /// readout or entity coordinates.
        /// </summary>
        public ImpactEffects(EffectPool pool, ImpactAnchorResolver anchors = null, float airRenderHeight = 32f)
        {
            _pool = pool ?? throw new ArgumentNullException(nameof(pool));
            _anchors = anchors;
            _airRenderHeight = airRenderHeight;
            _entityLookup = new Dictionary<EntityKey, ViewEntityDto>(256);
        }

        /// <summary>
        /// Abilities and support are processed on every call, while readouts are processed only
        /// when the view is a different object from the last one.
        /// </summary>
        public void Present(ViewProjection view, IReadOnlyList<AbilityReadout> abilities = null, IReadOnlyList<SupportSnapshot> support = null)
        {
            // After Dispose, or with no view, the call does nothing at all, and no counters
            // change.
            if (_isDisposed || view == null) return;

            // A new match stamp, or the first call after a reset, wipes every strike, tracker,
            // pooled effect and prefab effect before binding to the new stamp.
            if (!_isBound || !view.Stamp.Equals(_boundStamp))
            {
                ResetMatchLifecycle();
                _isBound = true;
                _boundStamp = view.Stamp;
            }

            // The clock only moves forward to server time, except that it is pulled back when it
            // runs more than 0.25 s ahead. For example, local 10.4 with server 10.0 becomes 10.25,
            // and local 10.2 with server 10.0 stays 10.2. After a reset the clock is 0, so a
            // positive server time is taken directly.
            if (!_isBound) _serverNow = view.ServerTime;
            else if (view.ServerTime > _serverNow) _serverNow = view.ServerTime;
            else if (_serverNow - view.ServerTime > 0.25) _serverNow = view.ServerTime + 0.25;

            // The reference is stored before processing, so the next call with this same object
            // skips the readouts below.
            bool isNewProjection = !ReferenceEquals(_lastPresentedProjection, view);
            _lastPresentedProjection = view;

            _presentedProjections++;

            if (isNewProjection)
            {
                // The lookup holds only the latest new projection's entities. If a key appears
                // twice, the later entity wins.
                _entityLookup.Clear();
                if (view.Entities != null)
                {
                    for (int i = 0; i < view.Entities.Count; i++)
                    {
                        var entity = view.Entities[i];
                        if (entity != null) _entityLookup[entity.Key] = entity;
                    }
                }

                if (view.Readouts != null)
                {
                    int count = view.Readouts.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // Once the cap is hit, every remaining readout, null or not, is counted as
                        // ignored in one step.
                        if (i >= MaxReadoutsPerPresent)
                        {
                            _ignoredReadouts += count - i;
                            break;
                        }
                        var readout = view.Readouts[i];
                        if (readout == null) { _ignoredReadouts++; continue; }
                        PresentReadout(readout);
                    }
                }
            }

            if (abilities != null)
            {
                int count = abilities.Count;
                // Null entries are skipped but still count toward the 16-entry limit.
                for (int i = 0; i < count && i < MaxAbilityPerPresent; i++)
                {
                    var ability = abilities[i];
                    if (ability != null) PresentAbility(ability);
                }
            }

            // Called even when support is null. A null list empties every tracker, which stops all
            // sparks.
            PresentSupport(support);
        }

        /// <summary>
        /// Launch-height rule: ground sources fire from turret height above the ground,
        /// air sources from their render height.
        /// </summary>
        public static float ProjectileStartHeight(bool isAir, float airRenderHeight, double originY = 0)
        {
            // For a ground source, the launch point is the origin Y, clamped at 0, plus 1.6 for
            // turret height. For example, Y = -2 gives 1.6 and Y = 3 gives 4.6. For an air source,
            // SliceMath.RenderHeight decides the height.
            return isAir
                ? SliceMath.RenderHeight(originY, true, airRenderHeight)
                : (float)Math.Max(originY, 0) + 1.6f;
        }

        /// <summary>
        /// Resolves a start point and an impact point, checks that both are finite, then hands off
        /// in order to the hazard handler, the Destroyed handler, or the Shot handler. Any bail-out
        /// before the hazard step adds one to IgnoredReadouts.
        /// </summary>
        void PresentReadout(ProjectedReadoutDto readout)
        {
            // First guess at whether the attacker flies, taken from its unit definition when the
            // attacker is in the lookup.
            bool isAttackerAir = false;
            if (readout.HasAttacker && readout.Attacker.HasValue && _entityLookup.TryGetValue(readout.Attacker.Value, out var atkEnt))
            {
                if (atkEnt != null && UnitDefinitions.TryGet(atkEnt.DefinitionId, out var atkDef))
                    isAttackerAir = atkDef.IsAir == true;
            }
            // Weapon-name fallbacks. A Bomb readout always counts as an air attacker. AARockets
            // count as air unless the attacker is known and its DefinitionId is "AntiAir", and
            // this check needs an attacker key.
            if (!isAttackerAir && !string.IsNullOrEmpty(readout.Weapon))
            {
                if (string.Equals(readout.Weapon, "Bomb", StringComparison.OrdinalIgnoreCase))
                {
                    isAttackerAir = true;
                }
                else if (string.Equals(readout.Weapon, "AARockets", StringComparison.OrdinalIgnoreCase) &&
                         readout.HasAttacker && readout.Attacker.HasValue)
                {
                    if (!_entityLookup.TryGetValue(readout.Attacker.Value, out var aatkEnt) ||
                        aatkEnt == null || aatkEnt.DefinitionId != "AntiAir")
                    {
                        isAttackerAir = true;
                    }
                }
            }

            bool hasOrigin = false;
            Vector3 originPos = Vector3.zero;

            // The anchor resolver is preferred over readout coordinates. The second argument is
            // true for an attacker lookup and false for a target lookup.
            if (readout.HasAttacker && readout.Attacker.HasValue && _anchors != null)
            {
                if (_anchors(readout.Attacker.Value, true, out var anchorPos))
                {
                    originPos = anchorPos;
                    // Anchors for air units may report a low point, so those below half of the air
                    // height are raised to the full air height. With the default of 32, a y of 10
                    // becomes 32 and a y of 20 is kept.
                    if (isAttackerAir && originPos.y < _airRenderHeight * 0.5f)
                    {
                        originPos.y = _airRenderHeight;
                    }
                    hasOrigin = true;
                }
            }

            // Used only when no anchor resolved. A non-finite origin drops the whole readout, not
            // just the origin.
            if (!hasOrigin && readout.HasOrigin && readout.Origin.HasValue)
            {
                var origin = readout.Origin.Value;
                if (!origin.IsFinite)
                {
                    _ignoredReadouts++;
                    return;
                }

                // Raises the raw origin to launch height with the same rule the public
                // ProjectileStartHeight helper applies.
                float originY = ProjectileStartHeight(isAttackerAir, _airRenderHeight, origin.Y);
                originPos = new Vector3((float)origin.X, originY, (float)origin.Z);
                hasOrigin = true;
            }

            // A bomb's impact never uses the target anchor. It always lands at the readout
            // position, on the ground.
            bool isBomb = string.Equals(readout.Weapon, "Bomb", StringComparison.OrdinalIgnoreCase);
            bool hasImpactPos = false;
            Vector3 impactPos = Vector3.zero;

            bool isTargetAir = false;
            if (readout.HasTarget && readout.Target.HasValue && _entityLookup.TryGetValue(readout.Target.Value, out var tgtEnt))
            {
                if (tgtEnt != null && UnitDefinitions.TryGet(tgtEnt.DefinitionId, out var tgtDef))
                    isTargetAir = tgtDef.IsAir == true;
            }
            // AARockets always treat their target as airborne, even when the target is not in the
            // lookup.
            if (!isTargetAir && string.Equals(readout.Weapon, "AARockets", StringComparison.OrdinalIgnoreCase))
            {
                isTargetAir = true;
            }

            if (!isBomb && readout.HasTarget && readout.Target.HasValue && _anchors != null)
            {
                if (_anchors(readout.Target.Value, false, out var anchorPos))
                {
                    impactPos = anchorPos;
                    if (isTargetAir && impactPos.y < _airRenderHeight * 0.5f)
                    {
                        impactPos.y = _airRenderHeight;
                    }
                    hasImpactPos = true;
                }
            }

            // Fallback to the readout position when no target anchor resolved. A non-finite
            // position drops the readout.
            if (!hasImpactPos && readout.HasPosition && readout.Position.HasValue)
            {
                var pos = readout.Position.Value;
                if (!pos.IsFinite)
                {
                    _ignoredReadouts++;
                    return;
                }

                // Bomb impacts sit at ground level (Y clamped at 0) with no 1.6 lift. Other
                // weapons lift the point to turret height, or to air height for airborne targets.
                if (isBomb)
                {
                    impactPos = new Vector3((float)pos.X, (float)Math.Max(pos.Y, 0), (float)pos.Z);
                    hasImpactPos = true;
                }
                else
                {
                    float impactY = isTargetAir
                        ? SliceMath.RenderHeight(pos.Y, true, _airRenderHeight)
                        : (float)Math.Max(pos.Y, 0) + 1.6f;
                    impactPos = new Vector3((float)pos.X, impactY, (float)pos.Z);
                    hasImpactPos = true;
                }
            }

            // Anchor results are checked here too, since the earlier finiteness checks only cover
            // readout coordinates.
            if (hasOrigin && (!CoreLimits.Finite(originPos.x) || !CoreLimits.Finite(originPos.y) || !CoreLimits.Finite(originPos.z)))
            {
                _ignoredReadouts++; return;
            }
            if (hasImpactPos && (!CoreLimits.Finite(impactPos.x) || !CoreLimits.Finite(impactPos.y) || !CoreLimits.Finite(impactPos.z)))
            {
                _ignoredReadouts++; return;
            }
            // With neither point there is nothing to place, so the readout is counted as ignored.
            if (!hasOrigin && !hasImpactPos) { _ignoredReadouts++; return; }

            // Hazard weapons own their own cues.
            if (TryPresentHazard(readout, impactPos, hasImpactPos)) return;

            if (readout.Kind == CombatReadoutKind.Destroyed)
            {
                // Destroyed needs a place to explode. With only an origin, it returns without
                // counting the readout as ignored.
                if (!hasImpactPos) return;

                Vector3 destructionPoint = impactPos;
                // The shake strength comes from what was destroyed. Unknown targets, and units
                // without a wreck entry, do not shake.
                if (ShakeObserver != null && ShakeForDestroyed(readout, out float dv))
                {
                    try { ShakeObserver(destructionPoint, dv); }
                    catch { /* shake presentation exceptions are swallowed */ }
                }

                string destroyedFx = DestroyedFxId(readout);
                // Fallback when no prefab effect is spawned: a fire burst, plus a grey smoke
                // sphere that rises 4 units and grows while fading over 1.2 s.
                if (!TryFx(destroyedFx, destructionPoint, Quaternion.identity))
                {
                    SpawnExplosion(destructionPoint, 8f, ColorFire, 0.45f, _serverNow);
                    _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, _serverNow, _serverNow + 1.2,
                        destructionPoint, destructionPoint + new Vector3(0, 4.0f, 0), EffectMotion.Linear, 0f, Quaternion.identity,
                        new Vector3(2f, 2f, 2f), new Vector3(6f, 6f, 6f),
                        new Color(0.2353f, 0.2353f, 0.2353f, 0.7f), new Color(0.2353f, 0.2353f, 0.2353f, 0f));
                }
                return;
            }

            // Readout kinds other than Shot and Destroyed (for example Hit) produce no
            // visuals unless a hazard claimed them above.
            if (readout.Kind != CombatReadoutKind.Shot) return;

            // Attacker shot: reported for attacker-anchored Shot readouts.
            if (hasOrigin && readout.HasAttacker && readout.Attacker.HasValue && ShotObserver != null)
            {
                try { ShotObserver(readout.Attacker.Value); }
                catch { /* presenter exceptions are swallowed */ }
            }

            var attackerDefinition = AttackerDefinition(readout);
            // Maps the raw weapon name, per attacker definition, to the visual weapon used by
            // every switch below. A null weapon is passed as an empty string.
            string weaponName = WeaponFxMap.VisualWeapon(attackerDefinition, readout.Weapon ?? string.Empty);
            Color weaponColor = GetWeaponColor(weaponName);

            // With only an origin, just the muzzle effect is drawn.
            if (hasOrigin && !hasImpactPos)
            {
                SpawnMuzzle(weaponName, originPos, Quaternion.identity, weaponColor);
                return;
            }

            if (!hasOrigin && hasImpactPos)
            {
                // A bomb seen only at impact explodes at ImpactAt, clamped so it is never in the
                // past, or at once when there is no ImpactAt.
                if (string.Equals(weaponName, "Bomb", StringComparison.OrdinalIgnoreCase))
                {
                    double at = readout.ImpactAt.HasValue
                        ? Math.Max(_serverNow, readout.ImpactAt.Value)
                        : _serverNow;
                    if (!TryFxDelayed(WeaponFxMap.Impact(weaponName), impactPos, Quaternion.identity, at))
                    {
                        SpawnExplosion(impactPos, 14f, ColorFire, 0.5f, at);
                    }

                    // The bomb shake is scheduled only through projectile visuals. Without them
                    // the bomb causes no shake.
                    _projectiles?.ScheduleShake(impactPos, 0.30f, at);
                    return;
                }

                SpawnImpactOnly(weaponName, impactPos, weaponColor);
                return;
            }

            // With both points resolved, the full per-weapon effect is drawn.
            SpawnFullShotEffect(weaponName, originPos, impactPos, weaponColor, readout);
        }

        /// <summary>
        /// Draws one shot from p1 to p2, choosing the effect set by an exact, case-sensitive match
        /// on the visual weapon name. Names that match no case get a thin tracer and a small
        /// impact.
        /// </summary>
        void SpawnFullShotEffect(string weapon, Vector3 p1, Vector3 p2, Color weaponColor,
            ProjectedReadoutDto readout)
        {
            Vector3 delta = p2 - p1;
            // A near-zero direction would give LookRotation a zero vector, so identity is used in
            // that case.
            Quaternion launchRotation = delta.sqrMagnitude > 0.000001f
                ? Quaternion.LookRotation(delta)
                : Quaternion.identity;

            switch (weapon)
            {
                case "Bullets":
                    SpawnMuzzle(weapon, p1, launchRotation, weaponColor);
                    SpawnShell(weapon, p1, launchRotation);
                    // Bullets prefer the projectile tracer. The primitive cube tracer is drawn
                    // only when that call is unavailable or returns false.
                    if (_projectiles == null || !_projectiles.Tracer(p1, p2, _serverNow))
                    {
                        // primitive fallback when the projectile field is absent or declines.
                        SpawnTracer(p1, p2, weaponColor, 0.08f, 0.05f);
                    }
                    SpawnImpactFx(weapon, p2, launchRotation, 1.8f, weaponColor, 0.14f);
                    break;

                case "Cannon":
                    SpawnMuzzle(weapon, p1, launchRotation, weaponColor);
                    SpawnShell(weapon, p1, launchRotation);
                    SpawnTracer(p1, p2, weaponColor, 0.16f, 0.06f);
                    SpawnImpactFx(weapon, p2, launchRotation, 6f, ColorFire, 0.3f);
                    break;

                case "Rockets":
                case "AARockets":
                    SpawnMuzzle(weapon, p1, launchRotation, weaponColor);
                    float distance = Vector3.Distance(p1, p2);
                    // Rockets fly at about 60 units a second with a 0.08 s minimum. A 30 unit shot
                    // takes 0.5 s, and a 3 unit shot takes 0.08 s.
                    double travel = Math.Max(0.08, distance / 60.0);

                    Vector3 rocketDir = p2 - p1;
                    // Turns the cylinder's up axis along the flight line, so the rocket body
                    // points at the target.
                    Quaternion rocketRot = rocketDir.sqrMagnitude > 0.000001f
                        ? Quaternion.FromToRotation(Vector3.up, rocketDir.normalized)
                        : Quaternion.identity;

                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.Normal, _serverNow, _serverNow + travel,
                        p1, p2, EffectMotion.Linear, 0f, rocketRot,
                        new Vector3(0.6f, 1.8f, 0.6f), new Vector3(0.6f, 1.8f, 0.6f),
                        weaponColor, weaponColor);

                    _pool.Spawn(EffectShape.Sphere, EffectPriority.High, _serverNow, _serverNow + travel,
                        p1, p2, EffectMotion.Linear, 0f, Quaternion.identity,
                        new Vector3(0.8f, 0.8f, 0.8f), new Vector3(0.8f, 0.8f, 0.8f),
                        new Color(1f, 0.7f, 0.2f, 1f), new Color(1f, 0.4f, 0.1f, 0.8f));

                    Color trailCol = new Color(0.7f, 0.7f, 0.7f, 0.75f);
                    Color trailEndCol = new Color(0.45f, 0.45f, 0.45f, 0f);
                    // One smoke droplet every 0.03 s, with at least 8 and at most 30. A 0.5 s
                    // flight gives 16 droplets. A 0.08 s flight still gives 8, and those past the
                    // end of the flight have a progress above 1, which Vector3.Lerp clamps to p2.
                    int trailSteps = Mathf.Clamp((int)(travel / 0.03), 8, 30);

                    for (int i = 0; i < trailSteps; i++)
                    {
                        double stepDelay = _serverNow + i * 0.03;
                        float progress = (float)((stepDelay - _serverNow) / travel);
                        Vector3 dropletPos = Vector3.Lerp(p1, p2, progress);

                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, stepDelay, stepDelay + 0.6,
                            dropletPos, dropletPos, EffectMotion.Static, 0f, Quaternion.identity,
                            new Vector3(0.6f, 0.6f, 0.6f), new Vector3(2.2f, 2.2f, 2.2f),
                            trailCol, trailEndCol);
                    }

                    // The impact is scheduled for the moment the rocket arrives, not for now.
                    SpawnImpactAt(weapon, p2, launchRotation, _serverNow + travel, 7f, ColorFire, 0.35f);
                    break;

                case "Grenade":
                    var grenadeRot = launchRotation;

                    // The grenade flies at about 45 units a second, clamped to 0.35–1.0 s, and its
                    // arc height is a quarter of the distance, clamped to 6–20. For example, 40
                    // units gives about 0.89 s with an arc of 10.
                    double flightDuration = Mathf.Clamp(Vector3.Distance(p1, p2) / 45f, 0.35f, 1.0f);
                    float grenadeArcHeight = Mathf.Clamp(Vector3.Distance(p1, p2) * 0.25f, 6f, 20f);

                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.Normal, _serverNow, _serverNow + flightDuration,
                        p1, p2, EffectMotion.Arc, grenadeArcHeight, grenadeRot,
                        new Vector3(0.18f, 0.35f, 0.18f), new Vector3(0.18f, 0.35f, 0.18f),
                        new Color(0.2157f, 0.2549f, 0.1765f, 1f), new Color(0.2157f, 0.2549f, 0.1765f, 1f));

                    SpawnImpactAt(weapon, p2, grenadeRot, _serverNow + flightDuration, 7f, ColorFire, 0.35f);
                    break;

                case "Flame":
                    // Flame uses TryFx directly rather than SpawnMuzzle, so there is no muzzle
                    // light, and the puff cloud below is drawn only when no prefab muzzle effect
                    // spawns.
                    if (!TryFx(WeaponFxMap.Muzzle(weapon), p1, launchRotation))
                    {
                        Vector3 fd = p2 - p1;
                        float fdMag = fd.magnitude;
                        if (fdMag >= 0.2f)
                        {
                            Vector3 flameDir = fd.normalized;
                            // One puff per 2.5 units, clamped to 3–14. For example, 20 units gives
                            // 8 puffs, released 0.018 s apart and larger the farther they are from
                            // p1.
                            int flamePuffs = Mathf.Clamp(Mathf.FloorToInt(fdMag / 2.5f), 3, 14);
                            for (int f = 1; f <= flamePuffs; f++)
                            {
                                double cloudTime = _serverNow + f * 0.018;
                                float progress = (float)f / flamePuffs;
                                Vector3 cloudPos = p1 + flameDir * (progress * fdMag);

                                float puffSize = 0.8f + progress * 1.8f;
                                float expandSize = 1.4f + progress * 2.6f;

                                _pool.Spawn(EffectShape.Sphere, EffectPriority.Normal, cloudTime, cloudTime + 0.3,
                                    cloudPos, cloudPos + flameDir * 0.8f, EffectMotion.Linear, 0f, Quaternion.identity,
                                    new Vector3(puffSize, puffSize, puffSize), new Vector3(expandSize, expandSize, expandSize),
                                    new Color(1f, 0.72f, 0.18f, 0.9f), new Color(1f, 0.28f, 0.04f, 0f));

                                SpawnExplosion(cloudPos, 2.5f + progress * 2.5f, ColorFire, 0.2f, cloudTime);
                            }
                        }
                    }
                    break;

                case "Claws":
                    SpawnTracer(p1, p2, weaponColor, 0.06f, 0.05f);
                    SpawnImpactFx(weapon, p2, launchRotation, 1.4f, new Color(1f, 0.3529f, 0.3529f), 0.1f);
                    break;

                case "Bomb":
                    // Without an ImpactAt, the bomb explodes immediately with no falling body.
                    if (!readout.ImpactAt.HasValue)
                    {
                        SpawnImpactFx(weapon, p2, launchRotation, 14f, ColorFire, 0.5f);
                        break;
                    }

                    double impactAt = readout.ImpactAt.Value;
                    // The impact time has already passed, so the explosion and the shake happen
                    // now.
                    if (_serverNow >= impactAt)
                    {
                        SpawnImpactFx(weapon, p2, launchRotation, 14f, ColorFire, 0.5f);
                        _projectiles?.ScheduleShake(p2, 0.30f, _serverNow);
                        break;
                    }

                    // At this point the clock is earlier than impactAt, so the drop starts now and
                    // runs p1→p2 over the time left.
                    double dropStart = Math.Min(_serverNow, impactAt);
                    double dropTravel = impactAt - dropStart;
                    // Points the cylinder's up axis back toward the release point.
                    var bombRot = Quaternion.FromToRotation(Vector3.up, p1 - p2);
                    Color bombBodyCol = new Color(0.3333f, 0.3725f, 0.2745f, 1f);
                    var bombScale = new Vector3(1.4f, 2.8f, 1.4f);

                    // The projectile field draws the falling bomb; the primitive cylinder is
                    // the fallback when the field is absent or declines.
                    if (_projectiles == null || !_projectiles.Bomb(p1, p2, dropStart, impactAt))
                    {
                        _pool.Spawn(EffectShape.Cylinder, EffectPriority.Normal, dropStart, impactAt,
                            p1, p2, EffectMotion.Linear, 0f, bombRot,
                            bombScale, bombScale, bombBodyCol, bombBodyCol);
                    }

                    // Drop-wake smoke fires regardless of which body is drawn.
                    int dropSmokePuffs = Mathf.Clamp((int)(dropTravel / 0.06), 6, 24);
                    Color dropWakeCol = new Color(0.55f, 0.55f, 0.55f, 0.65f);
                    Color dropWakeEnd = new Color(0.3f, 0.3f, 0.3f, 0f);
                    for (int i = 0; i < dropSmokePuffs; i++)
                    {
                        double wakeTime = dropStart + i * (dropTravel / dropSmokePuffs);
                        // Math.Max keeps the divisor above zero for very short drops.
                        float progress = (float)((wakeTime - dropStart) / Math.Max(0.01, dropTravel));
                        Vector3 wakePos = Vector3.Lerp(p1, p2, progress);

                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, wakeTime, wakeTime + 0.5,
                            wakePos, wakePos, EffectMotion.Static, 0f, Quaternion.identity,
                            new Vector3(0.8f, 0.8f, 0.8f), new Vector3(2.2f, 2.2f, 2.2f),
                            dropWakeCol, dropWakeEnd);
                    }

                    SpawnImpactAt(weapon, p2, launchRotation, impactAt, 14f, ColorFire, 0.5f);
                    _projectiles?.ScheduleShake(p2, 0.30f, impactAt);
                    break;

                default:
                    SpawnTracer(p1, p2, weaponColor, 0.05f, 0.04f);
                    SpawnImpactFx(weapon, p2, launchRotation, 2f, weaponColor, 0.12f);
                    break;
            }
        }

        // ── Hazard cues ──

        static readonly Color ColorSquish = new Color(0.42f, 0.08f, 0.06f, 0.9f);
        static readonly Color ColorToxin = new Color(0.35f, 0.95f, 0.35f, 0.55f);
        static readonly Color ColorBlueBlast = new Color(0.35f, 0.7f, 1f, 1f);
        static readonly Color ColorBolt = new Color(0.85f, 0.92f, 1f, 1f);
        static readonly Color ColorDecoySpark = new Color(0.6f, 0.9f, 1f, 1f);
        static readonly Color ColorBoltCore = new Color(0.75f, 1f, 0.9f, 1f);

        /// <summary>
        /// Hazard weapons own their cue. Returns true when the readout belongs to a hazard
        /// and is handled here (or intentionally silent).
        /// </summary>
        bool TryPresentHazard(ProjectedReadoutDto readout, Vector3 p2, bool hasP2)
        {
            switch (readout.Weapon)
            {
                case "Crush":
                    if (readout.Kind == CombatReadoutKind.Destroyed && hasP2)
                    {
                        // The crush mark sits 1.4 below the impact point, which is close to ground
                        // level for a ground-lifted impact, and is drawn as a flat disc that
                        // spreads and fades.
                        Vector3 mark = new Vector3(p2.x, Mathf.Max(0f, p2.y - 1.4f), p2.z);
                        SpawnExplosion(mark, 2.2f, ColorSquish, 0.22f, _serverNow);
                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, _serverNow, _serverNow + 0.6,
                            mark, mark, EffectMotion.Static, 0f, Quaternion.identity,
                            new Vector3(1.2f, 0.15f, 1.2f), new Vector3(2.6f, 0.05f, 2.6f),
                            ColorSquish, new Color(ColorSquish.r, ColorSquish.g, ColorSquish.b, 0f));
                    }
                    return true; // crush readouts are always handled here
                case "Toxin":
                    if (readout.Kind == CombatReadoutKind.Hit && hasP2)
                    {
                        // A small green puff that rises 1.2 units and fades over 0.5 s.
                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, _serverNow, _serverNow + 0.5,
                            p2, p2 + new Vector3(0f, 1.2f, 0f), EffectMotion.Linear, 0f, Quaternion.identity,
                            new Vector3(0.3f, 0.3f, 0.3f), new Vector3(0.9f, 0.9f, 0.9f),
                            ColorToxin, new Color(ColorToxin.r, ColorToxin.g, ColorToxin.b, 0f));
                    }
                    // Toxin claims only Hit readouts. Its other kinds fall through to the
                    // normal path.
                    return readout.Kind == CombatReadoutKind.Hit;
                case "BlueBlast":
                    // Only zero-damage Hit readouts draw the blast, but every Hit readout is
                    // claimed, so damaging ones stay silent.
                    if (readout.Kind == CombatReadoutKind.Hit && readout.Damage <= 0 && hasP2)
                    {
                        // Undoes the 1.6 ground lift, then raises the point 0.5, so the blast ring
                        // sits just above ground.
                        var c = new Vector3(p2.x, Mathf.Max(0f, p2.y - 1.6f) + 0.5f, p2.z);
                        SpawnExplosion(c, 16f, ColorBlueBlast, 0.55f, _serverNow);
                        _pool.Spawn(EffectShape.Cylinder, EffectPriority.Normal, _serverNow, _serverNow + 0.7,
                            c, c, EffectMotion.Static, 0f, Quaternion.identity,
                            new Vector3(2f, 0.2f, 2f), new Vector3(32f, 0.1f, 32f),
                            ColorBlueBlast, new Color(ColorBlueBlast.r, ColorBlueBlast.g, ColorBlueBlast.b, 0f));
                        try { ShakeObserver?.Invoke(c, 0.3f); } catch { }
                    }
                    return readout.Kind == CombatReadoutKind.Hit;
                case "SupplyBlast":
                    // Unlike BlueBlast, a SupplyBlast that deals damage is not claimed and falls
                    // through to the normal Hit handling.
                    if (readout.Kind == CombatReadoutKind.Hit && readout.Damage <= 0 && hasP2)
                    {
                        var c = new Vector3(p2.x, Mathf.Max(0f, p2.y - 1.6f) + 0.5f, p2.z);
                        // Prefab explosion at 1.6× scale. The primitive fireball is the fallback
                        // when the prefab does not spawn.
                        if (!TryFx("explosion.large", c, Quaternion.identity, 1.6f))
                            SpawnExplosion(c, 18f, ColorFire, 0.7f, _serverNow);
                        _pool.Spawn(EffectShape.Cylinder, EffectPriority.Normal, _serverNow, _serverNow + 0.8,
                            c, c, EffectMotion.Static, 0f, Quaternion.identity,
                            new Vector3(3f, 0.2f, 3f), new Vector3(44f, 0.1f, 44f),
                            ColorFire, new Color(ColorFire.r, ColorFire.g, ColorFire.b, 0f));
                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, _serverNow, _serverNow + 2.4,
                            c, c + new Vector3(0f, 14f, 0f), EffectMotion.Linear, 0f, Quaternion.identity,
                            new Vector3(5f, 5f, 5f), new Vector3(16f, 16f, 16f),
                            new Color(0.2f, 0.2f, 0.2f, 0.75f), new Color(0.2f, 0.2f, 0.2f, 0f));
                        try { ShakeObserver?.Invoke(c, 0.5f); } catch { }
                        return true;
                    }
                    return false;
                // Every DecoyPop readout is claimed. Only Destroyed readouts that have an impact
                // point draw the pop, the collapsing smoke and the sparks.
                case "DecoyPop":
                    if (readout.Kind == CombatReadoutKind.Destroyed && hasP2)
                    {
                        var c = new Vector3(p2.x, Mathf.Max(0.6f, p2.y), p2.z);
                        SpawnExplosion(c, 2.5f, ColorDecoySpark, 0.18f, _serverNow);
                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, _serverNow, _serverNow + 1.4,
                            c + new Vector3(0f, 1.5f, 0f), c, EffectMotion.Linear, 0f, Quaternion.identity,
                            new Vector3(5f, 3f, 7f), new Vector3(6.5f, 0.3f, 8f),
                            new Color(0.55f, 0.6f, 0.62f, 0.7f), new Color(0.55f, 0.6f, 0.62f, 0f));
                        for (int s = 0; s < 4; s++)
                        {
                            // Four sparks 90° apart, rotated by 0.4 rad, each reaching 3 units out
                            // and 1.8 up.
                            float a = s * MathF.PI * 0.5f + 0.4f;
                            var spark = c + new Vector3(Mathf.Cos(a) * 3f, 1.8f, Mathf.Sin(a) * 3f);
                            SpawnTracer(c + Vector3.up, spark, ColorDecoySpark, 0.06f, 0.18f);
                        }
                    }
                    return true;
                case "Lightning":
                    if (readout.Kind == CombatReadoutKind.Hit && hasP2)
                    {
                        // The bolt is drawn from the sky down to the impact point, with a pale
                        // flash and a light shake.
                        SpawnJaggedBolt(p2);
                        SpawnExplosion(p2, 6f, ColorBolt, 0.25f, _serverNow);
                        try { ShakeObserver?.Invoke(p2, 0.2f); } catch { }
                    }
                    return readout.Kind == CombatReadoutKind.Hit;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a 9-point bolt from 70 units above the strike point, with two three-segment
        /// forks. Every random draw comes from the shared seeded generator.
        /// </summary>
        void SpawnJaggedBolt(Vector3 ground)
        {
            // Sky → strike plus two forks, each segment a high-priority thin cube that
            // collapses in width — reads as a bolt, no mesh needed.
            _boltPoints[0] = ground + new Vector3(Rand(-6f, 6f), 70f, Rand(-6f, 6f));
            for (int i = 1; i < 8; i++)
            {
                float t = i / 8f;
                var node = Vector3.Lerp(_boltPoints[0], ground, t);
                // Sideways jitter shrinks toward the ground: about 4.16 at node 1 and about 2.14
                // at node 7.
                float jitter = 4.5f * (1f - t * 0.6f);
                _boltPoints[i] = node + new Vector3(Rand(-jitter, jitter), Rand(-2f, 2f), Rand(-jitter, jitter));
            }
            _boltPoints[8] = ground;
            for (int i = 0; i < 8; i++)
            {
                // Main bolt segments last 0.2 s. Fork segments are thinner and last 0.14 s.
                SpawnBoltSegment(_boltPoints[i], _boltPoints[i + 1], 0.55f, 0.2);
            }
            for (int f = 0; f < 2; f++)
            {
                // Forks branch from nodes 2 and 4. Each fork takes three steps that drop 5–9 units
                // and wander up to 7 sideways.
                var fork = _boltPoints[2 + f * 2];
                for (int i = 0; i < 3; i++)
                {
                    var end = fork + new Vector3(Rand(-7f, 7f), -Rand(5f, 9f), Rand(-7f, 7f));
                    SpawnBoltSegment(fork, end, 0.30f, 0.14);
                    fork = end;
                }
            }
            // Flickers along the lower bolt.
            for (int i = 0; i < 5; i++)
            {
                // Flickers sit around nodes 7, 6, 5, 4 and 7 again. They start 0.12–0.28 s after
                // the strike and shrink as they fade.
                var flick = _boltPoints[7 - (i % 4)] + new Vector3(Rand(-1.5f, 1.5f), Rand(-1f, 1f), Rand(-1.5f, 1.5f));
                double t = _serverNow + 0.12 + 0.04 * i;
                _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, t, t + 0.09, flick, flick,
                    EffectMotion.Static, 0f, Quaternion.identity,
                    new Vector3(0.9f, 0.9f, 0.9f), new Vector3(0.2f, 0.2f, 0.2f),
                    ColorBoltCore, new Color(ColorBoltCore.r, ColorBoltCore.g, ColorBoltCore.b, 0f));
            }
        }

        /// <summary>
        /// One bolt segment is a cube centred at the midpoint, with its y axis along the segment
        /// and y scale equal to its length. Its width narrows to 35% as it fades. Segments shorter
        /// than 0.01 are skipped to avoid dividing by a near-zero length.
        /// </summary>
        void SpawnBoltSegment(Vector3 a, Vector3 b, float width, double duration)
        {
            var delta = b - a;
            float len = delta.magnitude;
            if (len < 0.01f) return;
            var mid = (a + b) * 0.5f;
            var rot = Quaternion.FromToRotation(Vector3.up, delta / len);
            _pool.Spawn(EffectShape.Cube, EffectPriority.High, _serverNow, _serverNow + duration,
                mid, mid, EffectMotion.Static, 0f, rot,
                new Vector3(width, len, width), new Vector3(width * 0.35f, len, width * 0.35f),
                ColorBolt, new Color(ColorBoltCore.r, ColorBoltCore.g, ColorBoltCore.b, 0f));
        }

        float Rand(float lo, float hi)
        {
            // Uniform value from lo up to, but not including, hi.
            return lo + (float)_boltRandom.NextDouble() * (hi - lo);
        }

        /// <summary>Attacks without an origin: impact flash only (no tracer).</summary>
        void SpawnImpactOnly(string weapon, Vector3 p2, Color weaponColor)
        {
            // When no prefab impact spawns, the fallback sizes match the impacts of the full-shot
            // path. The name match is exact and case-sensitive.
            if (TryFx(WeaponFxMap.Impact(weapon), p2, Quaternion.identity)) return;
            switch (weapon)
            {
                case "Bullets": SpawnExplosion(p2, 1.8f, weaponColor, 0.14f, _serverNow); break;
                case "Cannon": SpawnExplosion(p2, 6f, ColorFire, 0.3f, _serverNow); break;
                case "Rockets": case "Grenade": case "AARockets":
                    SpawnExplosion(p2, 7f, ColorFire, 0.35f, _serverNow); break;
                case "Flame": SpawnExplosion(p2, 4f, ColorFire, 0.25f, _serverNow); break;
                case "Claws": SpawnExplosion(p2, 1.4f, new Color(1f, 0.3529f, 0.3529f), 0.1f, _serverNow); break;
                case "Bomb": SpawnExplosion(p2, 14f, ColorFire, 0.5f, _serverNow); break;
                default: SpawnExplosion(p2, 2f, weaponColor, 0.12f, _serverNow); break;
            }
        }

        /// <summary>
        /// Draws one ability cue and claims a strike slot for it. Stale, already-drawn or unslotted
        /// cues return early, and a cue id with no branch below still takes a slot until its
        /// ImpactAt.
        /// </summary>
        void PresentAbility(AbilityReadout ability)
        {
            // Cues stamped for a different match than the bound one are ignored.
            if (!ability.Stamp.Equals(_boundStamp)) return;
            // Landing cues draw nothing, since each airdrop crate's landing puff is scheduled when
            // its drop cue is drawn.
            if (string.Equals(ability.CueId, "AirdropLanded", StringComparison.OrdinalIgnoreCase)) return;

            // Beacon, launch and drop cues that arrive more than 0.5 s after their ImpactAt are
            // skipped. For example, ImpactAt 20 at clock 20.6 is skipped, and at 20.4 it is drawn.
            if ((string.Equals(ability.CueId, "IonBeacon", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(ability.CueId, "NukeLaunch", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(ability.CueId, "AirdropDrop", StringComparison.OrdinalIgnoreCase)) &&
                _serverNow > ability.ImpactAt + 0.5)
            {
                return;
            }

            for (int i = 0; i < MaxActiveStrikes; i++)
            {
                // The dedupe test compares cue ids case-insensitively and start times within 1 ms,
                // so a cue that repeats across Present calls is drawn once.
                if (_strikes[i].InUse &&
                    _strikes[i].Kind == ability.Kind &&
                    string.Equals(_strikes[i].CueId, ability.CueId, StringComparison.OrdinalIgnoreCase) &&
                    Math.Abs(_strikes[i].StartedAt - ability.StartedAt) < 0.001)
                {
                    return;
                }
            }

            int slot = -1;
            for (int i = 0; i < MaxActiveStrikes; i++)
            {
                if (!_strikes[i].InUse) { slot = i; break; }
            }
            if (slot < 0)
            {
                _droppedStrikes++;
                return;
            }

            Vector3 primaryPos = new Vector3((float)ability.Position.X, (float)ability.Position.Y, (float)ability.Position.Z);
            // Default slot lifetime, used for cue ids that no branch below handles.
            double endTime = ability.ImpactAt;

            if (string.Equals(ability.CueId, "IonBeacon", StringComparison.OrdinalIgnoreCase))
            {
                endTime = ability.ImpactAt;
                // A beacon whose impact time has passed draws nothing but still takes a slot.
                if (endTime > _serverNow)
                {
                    // Searchlight beam + target ring until impact.
                    Color beamCol = new Color(0.2353f, 0.8627f, 1f, 0.65f);
                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, endTime,
                        primaryPos + new Vector3(0f, 170f, 0f), primaryPos + new Vector3(0f, 170f, 0f),
                        EffectMotion.Static, 0f, Quaternion.identity,
                        new Vector3(0.9f, 170f, 0.9f), new Vector3(0.9f, 170f, 0.9f),
                        beamCol, beamCol, 18f);
                    Color ringCol = new Color(0.2353f, 0.8627f, 1f, 0.55f);
                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, endTime,
                        new Vector3(primaryPos.x, primaryPos.y + 0.20f, primaryPos.z),
                        new Vector3(primaryPos.x, primaryPos.y + 0.20f, primaryPos.z),
                        EffectMotion.Static, 0f, Quaternion.identity,
                        new Vector3(16f, 0.15f, 16f), new Vector3(16f, 0.15f, 16f),
                        ringCol, ringCol, 18f);
                }
            }
            else if (string.Equals(ability.CueId, "IonStrike", StringComparison.OrdinalIgnoreCase))
            {
                // The ion strike holds its slot 2.5 s. It shakes at 0.8, draws two collapsing
                // columns, a flash and a spreading ground ring.
                endTime = _serverNow + 2.5;
                try { ShakeObserver?.Invoke(primaryPos, 0.8f); } catch { }

                var topPos = primaryPos + new Vector3(0f, 180f, 0f);
                _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, _serverNow + 2.4,
                    topPos, topPos, EffectMotion.EaseIn, 0f, Quaternion.identity,
                    new Vector3(14f, 180f, 14f), new Vector3(0.6f, 180f, 0.6f),
                    new Color(0.9412f, 1f, 1f, 0.95f), new Color(0.9412f, 1f, 1f, 0f));

                _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, _serverNow + 2.2,
                    topPos, topPos, EffectMotion.EaseIn, 0f, Quaternion.identity,
                    new Vector3(24f, 180f, 24f), new Vector3(2f, 180f, 2f),
                    new Color(0.1569f, 0.7451f, 1f, 0.7f), new Color(0.1569f, 0.7451f, 1f, 0f));

                _pool.Spawn(EffectShape.Sphere, EffectPriority.High, _serverNow, _serverNow + 0.7,
                    primaryPos + new Vector3(0f, 2f, 0f), primaryPos + new Vector3(0f, 2f, 0f), EffectMotion.EaseOut, 0f, Quaternion.identity,
                    new Vector3(12f, 12f, 12f), new Vector3(50f, 50f, 50f),
                    new Color(1f, 1f, 1f, 0.95f), new Color(1f, 1f, 1f, 0f));

                _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, _serverNow + 2.0,
                    new Vector3(primaryPos.x, primaryPos.y + 0.2f, primaryPos.z), new Vector3(primaryPos.x, primaryPos.y + 0.2f, primaryPos.z), EffectMotion.EaseOut, 0f, Quaternion.identity,
                    new Vector3(12f, 0.2f, 12f), new Vector3(90f, 0.2f, 90f),
                    new Color(0.3137f, 0.8627f, 1f, 0.8f), new Color(0.3137f, 0.8627f, 1f, 0f));
            }
            else if (string.Equals(ability.CueId, "NukeLaunch", StringComparison.OrdinalIgnoreCase))
            {
                // The flight time between launch and impact. It decides when the silent part of
                // the fall ends.
                double timeSlack = ability.ImpactAt - ability.StartedAt;
                endTime = ability.ImpactAt;

                bool isActiveStrike = false;
                Vector3 launchOrigin = Vector3.zero;
                if (ability.LaunchOrigin.HasValue)
                {
                    var originPos = ability.LaunchOrigin.Value;
                    launchOrigin = new Vector3((float)originPos.X, (float)originPos.Y, (float)originPos.Z);
                    float hDist = Mathf.Sqrt((launchOrigin.x - primaryPos.x) * (launchOrigin.x - primaryPos.x) +
                                             (launchOrigin.z - primaryPos.z) * (launchOrigin.z - primaryPos.z));
                    // A launch origin more than 12 units away horizontally marks an active strike
                    // with launch visuals. Without an origin, or within 12 units, only the target
                    // markers and the fall are drawn.
                    if (hDist > 12f) isActiveStrike = true;
                }

                if (isActiveStrike)
                {
                    // Active strike: launch flash, wake ring and a missile rising from the launch origin.
                    _pool.Spawn(EffectShape.Sphere, EffectPriority.Normal, ability.StartedAt, ability.StartedAt + 0.85,
                        launchOrigin + new Vector3(0f, 3f, 0f), launchOrigin + new Vector3(0f, 3f, 0f), EffectMotion.Static, 0f, Quaternion.identity,
                        new Vector3(12f, 12f, 12f), new Vector3(34f, 34f, 34f),
                        new Color(1f, 0.6667f, 0.1569f, 0.9f), new Color(1f, 0.6667f, 0.1569f, 0f));

                    // Eight smoke puffs spread out 45° apart from the launch pad.
                    for (int i = 0; i < 8; i++)
                    {
                        float angle = i * Mathf.PI * 2f / 8f;
                        var outDir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                        var wStart = launchOrigin + new Vector3(0f, 1.2f, 0f) + outDir * 3.0f;
                        var wEnd = launchOrigin + new Vector3(0f, 2.5f, 0f) + outDir * 20.0f;
                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, ability.StartedAt, ability.StartedAt + 2.0,
                            wStart, wEnd, EffectMotion.Linear, 0f, Quaternion.identity,
                            new Vector3(4f, 4f, 4f), new Vector3(14f, 14f, 14f),
                            new Color(0.7451f, 0.7255f, 0.7059f, 0.7f), new Color(0.7451f, 0.7255f, 0.7059f, 0f));
                    }

                    var nozzleStart = launchOrigin + new Vector3(0f, 4f, 0f);
                    var nozzleEnd = launchOrigin + new Vector3(0f, 344f, 0f);
                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, ability.StartedAt, ability.StartedAt + 2.65,
                        nozzleStart, nozzleEnd, EffectMotion.Accelerate, 0f, Quaternion.identity,
                        new Vector3(4.8f, 5.5f, 4.8f), new Vector3(4.8f, 5.5f, 4.8f),
                        Color.white, Color.white);

                    _pool.Spawn(EffectShape.Sphere, EffectPriority.High, ability.StartedAt, ability.StartedAt + 2.65,
                        nozzleStart + new Vector3(0f, 5.5f, 0f), nozzleEnd + new Vector3(0f, 5.5f, 0f), EffectMotion.Accelerate, 0f, Quaternion.identity,
                        new Vector3(4.8f, 4.8f, 4.8f), new Vector3(4.8f, 4.8f, 4.8f),
                        new Color(1f, 0.1f, 0.1f, 1f), new Color(1f, 0.1f, 0.1f, 1f));

                    // One exhaust puff every 0.1 s, limited by the 2.65 s climb and by
                    // MaxAbilityPerPresent. With 16, puffs cover only the first 1.5 s. Height is 4
                    // + 340·frac^2.4, so p = 10 sits at about 36.7.
                    for (int p = 0; p < MaxAbilityPerPresent; p++)
                    {
                        double time = ability.StartedAt + p * 0.1;
                        if (time >= ability.StartedAt + 2.65) break;
                        float frac = (float)(p * 0.1 / 2.65);
                        float accelDist = Mathf.Pow(frac, 2.4f);
                        var puffPos = launchOrigin + new Vector3(0f, 4f + 340f * accelDist, 0f);

                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, time, time + 0.4,
                            puffPos, puffPos, EffectMotion.Static, 0f, Quaternion.identity,
                            new Vector3(3f, 3f, 3f), new Vector3(6f, 6f, 6f),
                            new Color(1f, 0.6f, 0.2f, 0.8f), new Color(0.5f, 0.5f, 0.5f, 0f));
                    }
                }

                // Two ground rings and a thin red column mark the target until impact, but only
                // while the impact is still ahead of the clock.
                if (ability.ImpactAt > _serverNow)
                {
                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, ability.ImpactAt,
                        new Vector3(primaryPos.x, primaryPos.y + 0.2f, primaryPos.z), new Vector3(primaryPos.x, primaryPos.y + 0.2f, primaryPos.z), EffectMotion.Static, 0f, Quaternion.identity,
                        new Vector3(36f, 0.15f, 36f), new Vector3(36f, 0.15f, 36f),
                        new Color(1f, 0.1176f, 0.1176f, 0.7f), new Color(1f, 0.1176f, 0.1176f, 0.7f), 14f);

                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, ability.ImpactAt,
                        new Vector3(primaryPos.x, primaryPos.y + 0.25f, primaryPos.z), new Vector3(primaryPos.x, primaryPos.y + 0.25f, primaryPos.z), EffectMotion.Static, 0f, Quaternion.identity,
                        new Vector3(18f, 0.15f, 18f), new Vector3(18f, 0.15f, 18f),
                        new Color(1f, 0.3529f, 0.0784f, 0.7f), new Color(1f, 0.3529f, 0.0784f, 0.7f), 14f);

                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, ability.ImpactAt,
                        new Vector3(primaryPos.x, primaryPos.y + 160f, primaryPos.z), new Vector3(primaryPos.x, primaryPos.y + 160f, primaryPos.z), EffectMotion.Static, 0f, Quaternion.identity,
                        new Vector3(0.6f, 160f, 0.6f), new Vector3(0.6f, 160f, 0.6f),
                        new Color(1f, 0.1f, 0.1f, 0.45f), new Color(1f, 0.1f, 0.1f, 0.45f));
                }

                // An active strike stays out of sight for max(0.6, flight − 1.5) s before falling.
                // A 6 s flight falls over its last 1.5 s, and a 1.8 s flight falls after 0.6 s.
                // Without a launch, the fall fills the whole flight.
                double silentFall = isActiveStrike ? Math.Max(0.6, timeSlack - 1.5) : 0.0;
                double fallStart = ability.StartedAt + silentFall;
                double fallEnd = ability.ImpactAt;
                if (fallEnd > fallStart)
                {
                    var start = new Vector3(primaryPos.x, 350f, primaryPos.z);
                    var end = new Vector3(primaryPos.x, primaryPos.y + 12f, primaryPos.z);
                    _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, fallStart, fallEnd,
                        start, end, EffectMotion.EaseIn, 0f, Quaternion.identity,
                        new Vector3(4.8f, 5.5f, 4.8f), new Vector3(4.8f, 5.5f, 4.8f),
                        Color.white, Color.white);

                    _pool.Spawn(EffectShape.Sphere, EffectPriority.High, fallStart, fallEnd,
                        start - new Vector3(0f, 5.5f, 0f), end - new Vector3(0f, 5.5f, 0f), EffectMotion.EaseIn, 0f, Quaternion.identity,
                        new Vector3(4.8f, 4.8f, 4.8f), new Vector3(4.8f, 4.8f, 4.8f),
                        new Color(1f, 0.1f, 0.1f, 1f), new Color(1f, 0.1f, 0.1f, 1f));

                    double fallDuration = fallEnd - fallStart;
                    // One trail puff per 0.1 s of fall, at most 16. For example, a 1.5 s fall
                    // gives 15 puffs.
                    int steps = Mathf.Min(MaxAbilityPerPresent, (int)(fallDuration / 0.1));
                    for (int p = 0; p < steps; p++)
                    {
                        double time = fallStart + p * 0.1;
                        float frac = (float)(p * 0.1 / fallDuration);
                        // Puff heights follow the square of elapsed fraction, so they bunch near
                        // the top and spread out as the warhead falls.
                        float accelFrac = frac * frac;
                        var puffPos = Vector3.Lerp(start, end, accelFrac) + new Vector3(0f, 7f, 0f);

                        _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, time, time + 0.3,
                            puffPos, puffPos, EffectMotion.Static, 0f, Quaternion.identity,
                            new Vector3(3f, 3f, 3f), new Vector3(5f, 5f, 5f),
                            new Color(1f, 0.5f, 0.1f, 0.8f), new Color(0.4f, 0.4f, 0.4f, 0f));
                    }
                }
            }
            else if (string.Equals(ability.CueId, "Nuke", StringComparison.OrdinalIgnoreCase))
            {
                // The detonation holds its slot 4.5 s and shakes at full strength. The primitive
                // flash, fireball, stem, cap and shock rings are drawn on every tier.
                endTime = _serverNow + 4.5;
                try { ShakeObserver?.Invoke(primaryPos, 1.0f); } catch { }

                // Prefab blast core is skipped on the Low tier.
                if (RenderQualityController.CurrentTier != GraphicsQuality.Low)
                {
                    TryFx("explosion.huge", primaryPos, Quaternion.identity, 2.5f);
                }
                // Smoke is scheduled 0.6 s after the detonation, at 2× scale.
                TryFxDelayed("smoke.huge", primaryPos, Quaternion.identity, _serverNow + 0.6, 2f);

                _pool.Spawn(EffectShape.Sphere, EffectPriority.High, _serverNow, _serverNow + 0.5,
                    primaryPos + new Vector3(0f, 5f, 0f), primaryPos + new Vector3(0f, 5f, 0f), EffectMotion.Static, 0f, Quaternion.identity,
                    new Vector3(12f, 12f, 12f), new Vector3(75f, 75f, 75f),
                    new Color(1f, 1f, 0.9412f, 0.95f), new Color(1f, 1f, 0.9412f, 0f));

                _pool.Spawn(EffectShape.Sphere, EffectPriority.High, _serverNow, _serverNow + 3.0,
                    primaryPos + new Vector3(0f, 10f, 0f), primaryPos + new Vector3(0f, 26f, 0f), EffectMotion.Linear, 0f, Quaternion.identity,
                    new Vector3(14f, 14f, 14f), new Vector3(90f, 90f, 90f),
                    new Color(1f, 0.5098f, 0.1176f, 0.9f), new Color(0.7451f, 0.2353f, 0.0784f, 0f));

                _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow + 0.2, _serverNow + 3.8,
                    new Vector3(primaryPos.x, primaryPos.y + 6f, primaryPos.z), new Vector3(primaryPos.x, primaryPos.y + 34f, primaryPos.z), EffectMotion.Linear, 0f, Quaternion.identity,
                    new Vector3(18f, 6f, 18f), new Vector3(24f, 34f, 24f),
                    new Color(0.7059f, 0.3529f, 0.1176f, 0.85f), new Color(0.2549f, 0.2157f, 0.1961f, 0f));

                _pool.Spawn(EffectShape.Sphere, EffectPriority.High, _serverNow + 0.6, _serverNow + 4.4,
                    primaryPos + new Vector3(0f, 48f, 0f), primaryPos + new Vector3(0f, 66f, 0f), EffectMotion.Linear, 0f, Quaternion.identity,
                    new Vector3(22f, 10f, 22f), new Vector3(80f, 30f, 80f),
                    new Color(1f, 0.4314f, 0.1176f, 0.9f), new Color(0.1765f, 0.1569f, 0.1569f, 0f));

                _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow, _serverNow + 2.4,
                    new Vector3(primaryPos.x, primaryPos.y + 0.2f, primaryPos.z), new Vector3(primaryPos.x, primaryPos.y + 0.2f, primaryPos.z), EffectMotion.EaseOut, 0f, Quaternion.identity,
                    new Vector3(16f, 0.2f, 16f), new Vector3(130f, 0.2f, 130f),
                    new Color(1f, 0.7843f, 0.3529f, 0.8f), new Color(1f, 0.7843f, 0.3529f, 0f));

                _pool.Spawn(EffectShape.Cylinder, EffectPriority.High, _serverNow + 0.35, _serverNow + 3.55,
                    new Vector3(primaryPos.x, primaryPos.y + 0.25f, primaryPos.z), new Vector3(primaryPos.x, primaryPos.y + 0.25f, primaryPos.z), EffectMotion.EaseOut, 0f, Quaternion.identity,
                    new Vector3(12f, 0.2f, 12f), new Vector3(150f, 0.2f, 150f),
                    new Color(1f, 0.3922f, 0.1176f, 0.7f), new Color(1f, 0.3922f, 0.1176f, 0f));
            }
            else if (string.Equals(ability.CueId, "AirdropDrop", StringComparison.OrdinalIgnoreCase))
            {
                // The crate count comes from the game definition, or 4 when there is none, clamped
                // to 1–8. The fall time is ImpactAt − StartedAt, with the definition's delay (or
                // 1.8) used when that is not positive.
                int count = Mathf.Clamp(GameDefinition.Default != null ? GameDefinition.Default.AirdropCount : 4, 1, 8);
                double delay = ability.ImpactAt - ability.StartedAt;
                if (delay <= 0) delay = GameDefinition.Default != null ? GameDefinition.Default.AirdropDelay : 1.8;

                // The slot lasts until the last crate lands plus 0.5 s. With 4 crates and a 1.8 s
                // fall that is StartedAt + 0.75 + 1.8 + 0.5 = StartedAt + 3.05.
                endTime = ability.StartedAt + (count - 1) * AirdropOffsetInterval + delay + 0.5;

                Color parachuteCol = new Color(0.902f, 0.902f, 0.9216f, 0.95f);
                Color dropCrateCol = new Color(0.47058f, 0.509803f, 0.352941f, 1f);

                for (int k = 1; k <= count; k++)
                {
                    double start = ability.StartedAt + (k - 1) * AirdropOffsetInterval;
                    double end = start + delay;

                    // k starts at 1, so crates sit at k/count of a full turn. With 4 crates that
                    // is 90°, 180°, 270° and 360°.
                    float angle = k / (float)count * Mathf.PI * 2f;
                    var targetOffset = primaryPos + new Vector3(Mathf.Cos(angle) * AirdropRadius, 0.5f, Mathf.Sin(angle) * AirdropRadius);

                    _pool.Spawn(EffectShape.Sphere, EffectPriority.Normal, start, end,
                        targetOffset + new Vector3(0f, 90f, 0f), targetOffset + new Vector3(0f, AirdropParachuteHeight, 0f),
                        EffectMotion.Linear, 0f, Quaternion.identity,
                        new Vector3(10f, 1.2f, 10f), new Vector3(10f, 1.2f, 10f),
                        parachuteCol, parachuteCol);

                    _pool.Spawn(EffectShape.Cube, EffectPriority.Normal, start, end,
                        targetOffset + new Vector3(0f, 86f, 0f), targetOffset, EffectMotion.Linear, 0f, Quaternion.identity,
                        new Vector3(3f, 3f, 3f), new Vector3(3f, 3f, 3f),
                        dropCrateCol, dropCrateCol);

                    // A landing puff fires at each crate's own landing time.
                    SpawnExplosion(targetOffset, 4f, new Color(0.7843f, 0.7843f, 0.7843f), 0.2f, end);
                }
            }

            // The slot is written only after drawing, and it stores the raw cue position for every
            // cue kind.
            _strikes[slot] = new StrikeSlot
            {
                InUse = true,
                Kind = ability.Kind,
                CueId = ability.CueId,
                StartedAt = ability.StartedAt,
                ImpactAt = ability.ImpactAt,
                EndTime = endTime,
                Position = ability.Position
            };
        }

        /// <summary>
        /// Rebuilds the support trackers from this call's snapshots, carrying spark timing and
        /// random state over for recipients that were already tracked.
        /// </summary>
        void PresentSupport(IReadOnlyList<SupportSnapshot> support)
        {
            // Starts from an empty scratch array, so any recipient not re-added below stops
            // sparking.
            for (int i = 0; i < MaxSupportRecipients; i++) _supportScratch[i] = default;

            if (support != null)
            {
                int added = 0;
                int count = support.Count;
                for (int i = 0; i < count && added < MaxSupportRecipients; i++)
                {
                    var snap = support[i];
                    if (snap == null) continue;
                    if (!snap.IsRepairing && !snap.IsHealing) continue;
                    // A recipient must be in the current entity lookup, which comes from the
                    // latest new projection.
                    if (!_entityLookup.ContainsKey(snap.Recipient)) continue;

                    bool duplicate = false;
                    // When a recipient appears more than once, the first snapshot wins and later
                    // ones are skipped.
                    for (int j = 0; j < added; j++)
                    {
                        if (_supportScratch[j].Recipient.Equals(snap.Recipient))
                        {
                            duplicate = true;
                            break;
                        }
                    }
                    if (duplicate) continue;

                    int existingSlot = -1;
                    for (int j = 0; j < MaxSupportRecipients; j++)
                    {
                        if (_supportRecipients[j].InUse && _supportRecipients[j].Recipient.Equals(snap.Recipient))
                        {
                            existingSlot = j;
                            break;
                        }
                    }

                    // A new recipient sparks on the next Tick. Its random state is seeded from its
                    // key's hash mixed with a constant, so each recipient gets its own spark
                    // pattern.
                    _supportScratch[added] = new SupportTracker
                    {
                        InUse = true,
                        Recipient = snap.Recipient,
                        IsRepairing = snap.IsRepairing,
                        IsHealing = snap.IsHealing,
                        NextSparkTime = existingSlot >= 0 ? _supportRecipients[existingSlot].NextSparkTime : _serverNow,
                        RngState = existingSlot >= 0 ? _supportRecipients[existingSlot].RngState : (uint)(snap.Recipient.GetHashCode() ^ unchecked((int)0x55AA55AAU))
                    };
                    added++;
                }
            }

            // Copies every slot, including empty ones, so trackers not re-added here become
            // unused.
            for (int i = 0; i < MaxSupportRecipients; i++)
            {
                _supportRecipients[i] = _supportScratch[i];
            }
        }

        /// <summary>
        /// Advances the local clock, frees strikes whose end time has passed, emits due support
        /// sparks, then ticks the pool, prefab effects and projectile visuals.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (_isDisposed) return;

            // The step is clamped to 0–0.25 s. NaN passes through Mathf.Clamp unchanged, so the
            // next line turns it into 0.
            float dt = Mathf.Clamp(deltaTime, 0f, 0.25f);
            if (float.IsNaN(dt) || float.IsInfinity(dt)) dt = 0f;
            _serverNow += dt;

            for (int i = 0; i < MaxActiveStrikes; i++)
            {
                // A freed slot lets the same cue be drawn again if it is presented again.
                if (_strikes[i].InUse && _serverNow >= _strikes[i].EndTime)
                {
                    _strikes[i].InUse = false;
                }
            }

            for (int i = 0; i < MaxSupportRecipients; i++)
            {
                if (!_supportRecipients[i].InUse) continue;

                var recipientKey = _supportRecipients[i].Recipient;
                Vector3 basePos;

                // The spark source is the recipient's anchor if it resolves. Otherwise it is 1
                // unit above the recipient's body height from the lookup. A recipient found in
                // neither place stops being tracked.
                if (_anchors != null && _anchors(recipientKey, false, out var stablePos))
                {
                    basePos = stablePos;
                }
                else if (_entityLookup.TryGetValue(recipientKey, out var entity))
                {
                    bool isAir = false;
                    if (UnitDefinitions.TryGet(entity.DefinitionId, out var def))
                    {
                        isAir = def.IsAir == true;
                    }
                    float renderY = isAir
                        ? SliceMath.RenderHeight(entity.Position.Y, true, _airRenderHeight)
                        : (float)Math.Max(entity.Position.Y, 0) + 1.6f;
                    basePos = new Vector3((float)entity.Position.X, renderY + 1.0f, (float)entity.Position.Z);
                }
                else
                {
                    _supportRecipients[i].InUse = false;
                    continue;
                }

                // Repair sparks are cyan and fade toward yellow, while heal-only sparks are green
                // throughout.
                bool isRepairing = _supportRecipients[i].IsRepairing;

                // Emits one spark for each interval that has come due. A 0.25 s step can produce
                // three or four sparks for one recipient.
                while (_serverNow >= _supportRecipients[i].NextSparkTime)
                {
                    uint state = _supportRecipients[i].RngState;
                    // Each spark advances a 32-bit linear congruential generator four times,
                    // wrapping modulo 2^32. Each step reads different bits: the low byte sets
                    // duration (0.3–0.6 s), bits 8–23 set angle, bits 16–23 set distance (2–5),
                    // and the top byte sets height (±1).
                    state = state * 1664525u + 1013904223u;
                    float durFrac = (state & 0xFF) / 255f;
                    float dur = 0.3f + durFrac * 0.3f;

                    state = state * 1664525u + 1013904223u;
                    float angleFrac = ((state >> 8) & 0xFFFF) / 65535f;
                    float angle = angleFrac * Mathf.PI * 2f;

                    state = state * 1664525u + 1013904223u;
                    float distFrac = ((state >> 16) & 0xFF) / 255f;
                    float dist = 2.0f + distFrac * 3.0f;

                    state = state * 1664525u + 1013904223u;
                    float heightFrac = ((state >> 24) & 0xFF) / 255f;
                    float heightOffset = (heightFrac - 0.5f) * 2.0f;

                    _supportRecipients[i].RngState = state;

                    var sparkEnd = basePos + new Vector3(Mathf.Cos(angle) * dist, heightOffset, Mathf.Sin(angle) * dist);

                    Color sparkCol = isRepairing
                        ? new Color(0.43137f, 0.9412f, 1f, 0.9f)
                        : new Color(0.47058f, 1f, 0.54901f, 0.9f);
                    Color sparkEndCol = isRepairing
                        ? new Color(1f, 0.9412f, 0.5686f, 0f)
                        : new Color(0.47058f, 1f, 0.54901f, 0f);

                    // Each spark flies outward from the recipient and shrinks to nothing.
                    _pool.Spawn(EffectShape.Sphere, EffectPriority.Low, _serverNow, _serverNow + dur,
                        basePos, sparkEnd, EffectMotion.Linear, 0f, Quaternion.identity,
                        new Vector3(0.35f, 0.35f, 0.35f), Vector3.zero,
                        sparkCol, sparkEndCol);

                    // The interval is added to the scheduled time rather than to now, so the
                    // average rate holds steady across uneven frames.
                    _supportRecipients[i].NextSparkTime += SparkInterval;

                    // When the schedule lags more than 0.2 s behind, it jumps to now, so a long
                    // pause causes a short burst instead of a flood of sparks.
                    if (_supportRecipients[i].NextSparkTime < _serverNow - 0.2)
                    {
                        _supportRecipients[i].NextSparkTime = _serverNow;
                    }
                }
            }

            // The pool and projectile visuals get the absolute clock, while the prefab pool gets
            // the clamped frame step.
            _pool.Tick(_serverNow);
            if (_fx != null) _fx.Tick(dt);
            _projectiles?.Tick(_serverNow);
        }

        /// <summary>
        /// Clears the binding, the clock, the entity lookup, strikes and trackers, and every live
        /// effect. Present calls this on a stamp change, and the next Present binds again.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            _isBound = false;
            _boundStamp = default;
            _serverNow = 0;
            _lastPresentedProjection = null;
            _entityLookup.Clear();

            for (int i = 0; i < MaxActiveStrikes; i++) _strikes[i] = default;
            for (int i = 0; i < MaxSupportRecipients; i++)
            {
                _supportRecipients[i] = default;
                _supportScratch[i] = default;
            }

            _pool.ResetMatchLifecycle();
            _fx?.Clear();
            _projectiles?.Clear();
        }

        /// <summary>
        /// Runs once. After it, Present and Tick return immediately. It also disposes the effect
        /// pool passed to the constructor.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            ResetMatchLifecycle();
            _isDisposed = true;
            if (_fx != null)
            {
                _fx.Dispose();
                _fx = null;
            }
            _projectiles?.Dispose();
            _projectiles = null;
            _pool.Dispose();
        }

        /// <summary>
        /// Shake strength for an authoritative Destroyed readout: building collapse 0.4,
        /// unit with a wreck prefab 0.25. Nuke/ionstrike shakes come from the ability cues.
        /// </summary>
        bool ShakeForDestroyed(ProjectedReadoutDto readout, out float trauma)
        {
            trauma = 0f;
            if (!readout.HasTarget || !readout.Target.HasValue ||
                !_entityLookup.TryGetValue(readout.Target.Value, out var destroyed) || destroyed == null)
            {
                return false;
            }
            if (destroyed.Kind == EntityKind.Building)
            {
                trauma = 0.4f;
                return true;
            }
            var units = UnitFxCatalog.Shared;
            if (destroyed.Kind == EntityKind.Unit && units != null &&
                units.TryGetWreck(destroyed.DefinitionId, out _))
            {
                trauma = 0.25f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rubble for a building and a large explosion for a unit with a wreck entry. Any other
        /// known entity gets soft dust, and a target missing from the lookup gets the large
        /// explosion.
        /// </summary>
        string DestroyedFxId(ProjectedReadoutDto readout)
        {
            if (readout.HasTarget && readout.Target.HasValue && _entityLookup.TryGetValue(readout.Target.Value, out var destroyed) && destroyed != null)
            {
                if (destroyed.Kind == EntityKind.Building)
                {
                    return "explosion.rubble";
                }

                var units = UnitFxCatalog.Shared;
                if (destroyed.Kind == EntityKind.Unit && units != null && units.TryGetWreck(destroyed.DefinitionId, out _))
                {
                    return "explosion.large";
                }

                return "dust.soft";
            }

            return "explosion.large";
        }

        void SpawnShell(string weapon, Vector3 position, Quaternion rotation)
        {
            // The shell ejects 0.35 units to the right and 0.1 up in the launch frame. It is
            // prefab-only, with no primitive fallback.
            Vector3 ejectionPos = position + rotation * new Vector3(0.35f, 0.1f, 0f);
            TryFx(WeaponFxMap.Shell(weapon), ejectionPos, rotation);
        }

        /// <summary>
        /// Null when the attacker is absent or not in the lookup. WeaponFxMap.VisualWeapon then
        /// works from the weapon name alone.
        /// </summary>
        string AttackerDefinition(ProjectedReadoutDto readout)
        {
            if (!readout.HasAttacker || !readout.Attacker.HasValue)
            {
                return null;
            }

            return _entityLookup.TryGetValue(readout.Attacker.Value, out var attacker) && attacker != null
                ? attacker.DefinitionId
                : null;
        }

        bool TryFx(string id, Vector3 position, Quaternion rotation, float scale = 1f)
        {
            // False whenever there is no prefab pool or no id, which is the signal every caller
            // uses to draw its primitive fallback.
            if (_fx == null || string.IsNullOrEmpty(id)) return false;
            return _fx.Spawn(id, position, rotation, scale);
        }

        bool TryFxDelayed(string id, Vector3 position, Quaternion rotation, double at, float scale = 1f)
        {
            if (_fx == null || string.IsNullOrEmpty(id)) return false;
            // A time already passed becomes a zero delay, so the effect plays immediately.
            float delay = (float)Math.Max(0, at - _serverNow);
            return _fx.Schedule(id, position, rotation, delay, scale);
        }

        void SpawnMuzzle(string weapon, Vector3 position, Quaternion rotation, Color color)
        {
            // The muzzle light is requested from projectile visuals whether or not a prefab flash
            // spawns.
            _projectiles?.MuzzleLight(position, new Color(1f, 0.78f, 0.45f, 1f));
            if (TryFx(WeaponFxMap.Muzzle(weapon), position, rotation)) return;
            SpawnMuzzleFlash(position, color);
        }

        void SpawnImpactFx(string weapon, Vector3 position, Quaternion rotation, float primitiveSize, Color primitiveColor, float primitiveDuration)
        {
            // Immediate impact: a prefab if one spawns, otherwise a primitive explosion with the
            // given size, color and duration.
            if (TryFx(WeaponFxMap.Impact(weapon), position, rotation)) return;
            SpawnExplosion(position, primitiveSize, primitiveColor, primitiveDuration, _serverNow);
        }

        void SpawnImpactAt(string weapon, Vector3 position, Quaternion rotation, double at, float primitiveSize, Color primitiveColor, float primitiveDuration)
        {
            // Same as SpawnImpactFx but at the absolute time `at`, for impacts that wait for a
            // projectile to arrive.
            if (TryFxDelayed(WeaponFxMap.Impact(weapon), position, rotation, at)) return;
            SpawnExplosion(position, primitiveSize, primitiveColor, primitiveDuration, at);
        }

        void SpawnMuzzleFlash(Vector3 pos, Color color)
        {
            // A fixed-size flash that lasts 0.08 s and fades from 0.9 alpha.
            _pool.Spawn(EffectShape.Sphere, EffectPriority.Normal, _serverNow, _serverNow + 0.08,
                pos, pos, EffectMotion.Static, 0f, Quaternion.identity,
                new Vector3(1.6f, 1.6f, 1.6f), new Vector3(1.6f, 1.6f, 1.6f),
                new Color(color.r, color.g, color.b, 0.9f), new Color(color.r, color.g, color.b, 0f));
        }

        void SpawnTracer(Vector3 p1, Vector3 p2, Color color, float thick, float dur)
        {
            // Tracers shorter than 0.2 are skipped, which also keeps a zero direction out of
            // LookRotation.
            Vector3 delta = p2 - p1;
            float dist = delta.magnitude;
            if (dist < 0.2f) return;

            Vector3 mid = (p1 + p2) * 0.5f;
            Quaternion rot = Quaternion.LookRotation(delta);
            // The cube is stretched along its local z axis to the full distance and rotated to
            // face p2, so it spans p1 to p2.
            Vector3 scale = new Vector3(thick, thick, dist);

            _pool.Spawn(EffectShape.Cube, EffectPriority.Normal, _serverNow, _serverNow + dur,
                mid, mid, EffectMotion.Static, 0f, rot, scale, scale,
                new Color(color.r, color.g, color.b, 0.95f), new Color(color.r, color.g, color.b, 0f));
        }

        void SpawnExplosion(Vector3 pos, float maxSize, Color color, float dur, double startTime)
        {
            // Grows from unit size to maxSize while fading from 0.8 alpha, starting at startTime,
            // which may be in the future.
            _pool.Spawn(EffectShape.Sphere, EffectPriority.Normal, startTime, startTime + dur,
                pos, pos, EffectMotion.Static, 0f, Quaternion.identity,
                Vector3.one, new Vector3(maxSize, maxSize, maxSize),
                new Color(color.r, color.g, color.b, 0.8f), new Color(color.r, color.g, color.b, 0f));
        }

        static Color GetWeaponColor(string weapon)
        {
            // Exact, case-sensitive names. Unmatched names get the bullet color.
            switch (weapon)
            {
                case "Bullets": return ColorBullets;
                case "Cannon": return ColorCannon;
                case "Rockets": return ColorRockets;
                case "Grenade": return ColorGrenade;
                case "Claws": return ColorClaws;
                case "Flame": return ColorFlame;
                case "Bomb": return ColorBomb;
                case "Nuke": return ColorNuke;
                case "AARockets": return ColorAARockets;
                case "None": return ColorNone;
                default: return ColorBullets;
            }
        }

        static readonly Color ColorBullets = new Color(1f, 0.9412f, 0.5882f);
        static readonly Color ColorCannon = new Color(1f, 0.7451f, 0.2745f);
        static readonly Color ColorRockets = new Color(1f, 0.5490f, 0.2353f);
        static readonly Color ColorGrenade = new Color(0.5882f, 0.7843f, 0.4314f);
        static readonly Color ColorClaws = new Color(1f, 0.4314f, 0.4314f);
        static readonly Color ColorFlame = new Color(1f, 0.6471f, 0.1373f);
        static readonly Color ColorBomb = new Color(1f, 0.4706f, 0.1569f);
        static readonly Color ColorNuke = new Color(1f, 0.7843f, 0.3137f);
        static readonly Color ColorAARockets = new Color(0.6667f, 0.8627f, 1f);
        static readonly Color ColorNone = new Color(0.7843f, 0.7843f, 0.7843f);

        /// <summary>
        /// Shared fireball tint used by most impact and explosion fallbacks.
        /// </summary>
        static readonly Color ColorFire = new Color(1f, 0.6078f, 0.1373f);
    }
}
