using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Presentation.Assets;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Bridge between the pure <see cref="ArticulationMath"/> posture solver and the named Unity part bindings.
    /// Mounted on a unit's runtime visual; it captures the neutral pose on bind and drives named roles every frame.
    /// When a role isn't found, that animation is silently skipped so a unit still functions with whatever rig it has.
    /// A dead unit is restored to its neutral pose.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UnitVisuals : MonoBehaviour
    {
        [SerializeField] private AudioSource drillAudio;
        [SerializeField] private float turretTurnRateDegrees = 240f;

        // Cached role transforms (resolved on bind).
        private VehiclePartBindings _vehicleBindings;
        private PartBindings _legacyBindings;
        private Transform _bobTarget; // root-level whole-body bob
        private Vector3 _neutralBobLocalPos;
        private Transform _leftLeg;
        private Transform _rightLeg;
        private Quaternion _leftLegNeutralRot;
        private Quaternion _rightLegNeutralRot;
        private Transform _primitiveDrill; // visual-only "Drill" child
        private Quaternion _primitiveDrillNeutralRot;
        // Wheel nodes: each one is spun by horizontal travel ÷ circumference, using its renderer bounds
        // (half the larger of the Y/Z extents) as the radius estimate.
        private WheelSpin[] _wheels = Array.Empty<WheelSpin>();
        private float _modelStride = 2.125f;
        private double _definitionSpeed = 10.0;
        /// <summary>
        /// -100 puts the last shot far in the past, so neither recoil nor attack-ready is active
        /// before the first shot.
        /// </summary>
        private float _lastShotTime = -100f;
        private EntityKey _key;
        private Animator _animator;
        private static readonly int MovementParam = Animator.StringToHash("Movement_f");
        private static readonly int AttackReadyParam = Animator.StringToHash("AttackReady_b");
        private static readonly int DeathParam = Animator.StringToHash("Death_b");
        private static readonly int GroundedParam = Animator.StringToHash("Grounded_b");
        // Optional playback-speed float parameter.
        private static readonly int MoveSpeedParam = Animator.StringToHash("MoveSpeed_f");
        private static readonly int FireParam = Animator.StringToHash("Fire_t");
        private static int _lodCameraFrame = -1;
        private static readonly Dictionary<(RuntimeAnimatorController, int), bool> ParameterCache =
            new Dictionary<(RuntimeAnimatorController, int), bool>();

        private bool _isBound;
        private string _bindingFailure;

        // Track resolved flags (cached to avoid dict lookups in Tick).
        private bool _hasTurret, _hasBarrel, _hasRotor, _hasTailRotor, _hasDrill, _hasLegs;
        private bool _isWalker;
        private bool _isInfantry;

        // Animation runtime state.
        private float _gaitWeight;
        private float _gaitPhase;
        private float _movingCooldown;       // seconds the moving latch stays armed
        private float _turretYawDegrees;      // accumulator toward aimYawRadians
        private Vector3 _lastPosition;
        private bool _hasLastPosition;

        // Whether the recoil envelope was applied on a previous frame.
        private bool _recoilActive;

        private bool _animatorDriven;
        private bool _hasMoveSpeedParam;
        private bool _hasFireParam;
        private bool _lodFrozen;
        public const float AnimatorLodFarDistance = 260f;
        public const float AnimatorLodNearDistance = 240f;
        private static Camera _lodCamera;

        public const float AttackReadyWindow = 1.2f;

        /// <summary>
        /// True when the model has an Animator with a controller assigned, meaning the procedural
        /// bob/gait is skipped so the clip owns the pose.
        /// </summary>
        public bool IsAnimatorDriven => _animatorDriven;

        /// <summary>
        /// Movement param = clamp01(0.25 + 0.75 × speed / definition speed) while moving, otherwise 0.
        /// Public for focused tests of the animation speed contract.
        /// </summary>
        public static float AnimatorMovement(float speed, double definitionSpeed, bool moving)
        {
            if (!moving || float.IsNaN(speed) || float.IsInfinity(speed) || speed <= 0f)
                return 0f;
            // A definition speed of 0.01 or less is replaced by 10 so the division stays finite.
            // Example: speed 5 with definition speed 10 gives 0.25 + 0.75 × 0.5 = 0.625.
            var cap = definitionSpeed > 0.01 ? (float)definitionSpeed : 10f;
            return Mathf.Clamp01(0.25f + (0.75f * (speed / cap)));
        }

        public bool IsBound => _isBound;
        public string BindingFailure => _bindingFailure;

        public bool HasTurret => _hasTurret;
        public bool HasBarrel => _hasBarrel;
        public bool HasRotor => _hasRotor;
        public bool HasTailRotor => _hasTailRotor;
        public bool HasDrill => _hasDrill;
        public bool HasLegs => _hasLegs;
        public bool IsWalker => _isWalker;
        public float GaitWeight => _gaitWeight;
        public float GaitPhase => _gaitPhase;
        public float TurretYawDegrees => _turretYawDegrees;

        /// <summary>Turret mount transform. Null when this unit has no turret role.</summary>
        public Transform TurretTransform =>
            _vehicleBindings != null && _vehicleBindings.TryGetRole("Turret", out var b) ? b.Transform :
            _legacyBindings != null ? _legacyBindings.TurretTransform : null;

        /// <summary>True when a drill AudioSource with a clip is wired up on the harvester visual.</summary>
        public bool DrillAudioAvailable => drillAudio != null && drillAudio.clip != null;

        /// <summary>
        /// Resolve named roles. Resets all state and re-resolves everything, so it is safe to call multiple times.
        /// <para>Two resolution paths: a prefab carrying the <see cref="VehiclePartBindings"/> component uses its
        /// authored role table; otherwise we fall back to the legacy name-based <see cref="PartBindings"/>
        /// resolution.</para>
        /// </summary>
        public bool Bind(EntityKey key, string definitionId, bool isAir = false)
        {
            ResetMatchLifecycle();
            _vehicleBindings = null;
            _legacyBindings = null;
            _bobTarget = null;
            _neutralBobLocalPos = Vector3.zero;
            _leftLeg = null;
            _rightLeg = null;
            _leftLegNeutralRot = Quaternion.identity;
            _rightLegNeutralRot = Quaternion.identity;
            _primitiveDrill = null;
            _primitiveDrillNeutralRot = Quaternion.identity;
            _wheels = Array.Empty<WheelSpin>();
            _isBound = false;
            _bindingFailure = null;
            _hasTurret = _hasBarrel = _hasRotor = _hasTailRotor = _hasDrill = _hasLegs = false;
            _isWalker = false;
            _isInfantry = false;
            _turretYawDegrees = 0f;
            _recoilActive = false;
            _gaitWeight = 0f;
            _key = key;
            // Stable per-entity gait seed so walkers don't step in unison.
            _gaitPhase = ArticulationMath.InitialWalkPhase(_key.Id);

            // Capture locomotion context from the unit definition.
            if (UnitDefinitions.TryGet(definitionId, out var def) && def != null)
            {
                _definitionSpeed = def.Speed;
                _isInfantry = def.Category == UnitCategory.Infantry;
                // Only infantry walk procedurally; the attack dog gets the animal bob instead of
                // legs.
                _isWalker = _isInfantry && !string.Equals(definitionId, "AttackDog", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                _definitionSpeed = 10.0;
                _isInfantry = false;
                _isWalker = false;
            }

            // Preferred path: authored role rig.
            _vehicleBindings = GetComponent<VehiclePartBindings>();
            if (_vehicleBindings != null)
            {
                if (!_vehicleBindings.Validate(out var rigFailure))
                {
                    _bindingFailure = rigFailure;
                    // Clearing the rig here sends Bind down the legacy path below, while the rig's
                    // failure message is kept.
                    _vehicleBindings = null;
                }
                else
                {
                    _hasTurret = _vehicleBindings.TryGetRole("Turret", out _);
                    _hasBarrel = _vehicleBindings.TryGetRole("Barrel", out _);
                    _hasRotor = _vehicleBindings.TryGetRole("Rotor", out _);
                    _hasTailRotor = _vehicleBindings.TryGetRole("TailRotor", out _);
                    _hasDrill = _vehicleBindings.TryGetRole("Drill", out _);
                    _bobTarget = _vehicleBindings.VisualsRoot;
                }
            }

            // Fallback path: legacy name-based bindings, bound even if the optional rig is present but invalid.
            if (_vehicleBindings == null)
            {
                _legacyBindings = GetComponent<PartBindings>();
                if (_legacyBindings != null)
                {
                    if (!_legacyBindings.Validate(out var legacyFailure))
                    {
                        // A rig failure recorded earlier takes precedence over the legacy failure
                        // message.
                        if (string.IsNullOrEmpty(_bindingFailure)) _bindingFailure = legacyFailure;
                        _legacyBindings = null;
                    }
                    else
                    {
                        _hasTurret = _legacyBindings.TurretTransform != null;
                        _hasBarrel = _legacyBindings.BarrelTransform != null;
                        _bobTarget = _legacyBindings.VisualsRoot;
                    }
                }
            }
            if (_bobTarget == null)
            {
                var visuals = transform.Find("Visuals");
                if (visuals != null) _bobTarget = visuals;
                else
                {
                    _bobTarget = FindChildByName(transform, "Torso", 6);
                }
            }
            if (_bobTarget != null)
                _neutralBobLocalPos = _bobTarget.localPosition;

            // Legs: prefix match so both "LeftLeg" and "LeftLegGroup" style names resolve.
            _leftLeg = FindChildByPrefix(transform, "LeftLeg", 6);
            _rightLeg = FindChildByPrefix(transform, "RightLeg", 6);
            _hasLegs = _leftLeg != null || _rightLeg != null;
            // Any unit whose hierarchy has leg nodes walks, whatever its category.
            if (_hasLegs) _isWalker = true;

            // An Animator with a controller takes over the pose.
            _animator = GetComponentInChildren<Animator>(true);
            _animatorDriven = _animator != null && _animator.runtimeAnimatorController != null;
            if (_animatorDriven)
            {
                // Once clips own the pose, the procedural gait must not fight them.
                _isWalker = false;
                // Leg references are dropped so RestoreNeutralPose and the gait never write
                // rotations that the clips also drive.
                _hasLegs = false;
                _leftLeg = null;
                _rightLeg = null;
                // The simulation owns the unit's position, so the clips must not move the root.
                _animator.applyRootMotion = false;
                _animator.enabled = true;
                // With this set, a LOD freeze that disables the Animator resumes from the same
                // clip state instead of resetting to the default state.
                _animator.keepAnimatorStateOnDisable = true;
                _lodFrozen = false;
                _hasMoveSpeedParam = HasParameter(_animator, MoveSpeedParam, AnimatorControllerParameterType.Float);
                _hasFireParam = HasParameter(_animator, FireParam, AnimatorControllerParameterType.Trigger);
                // Rebind followed by Update(0) rebuilds the bindings and evaluates the pose at
                // once, so a reused visual doesn't show one frame of stale pose before its
                // parameters are reset.
                _animator.Rebind();
                _animator.Update(0f);
                SetAnimatorBool(GroundedParam, true);
                SetAnimatorBool(DeathParam, false);
                SetAnimatorBool(AttackReadyParam, false);
                SetAnimatorFloat(MovementParam, 0f);
                if (_hasFireParam) _animator.ResetTrigger(FireParam);
            }

            // Neutral leg rotations are captured after the Animator check, so they are only taken
            // for legs that stay procedural.
            if (_leftLeg != null) _leftLegNeutralRot = _leftLeg.localRotation;
            if (_rightLeg != null) _rightLegNeutralRot = _rightLeg.localRotation;
            if (!_hasDrill)
            {
                // A primitive drill is only looked up when the rig gives no Drill role, so the two
                // drill paths never drive the same unit together.
                _primitiveDrill = FindChildByName(transform, "Drill", 6);
                if (_primitiveDrill != null) { _primitiveDrillNeutralRot = _primitiveDrill.localRotation; _hasDrill = true; }
            }

            // Stride derived from the rendered body height, so tall walkers take longer steps. Degenerate
            // measurements fall back to a 2.5-unit body height.
            var modelHeight = 2.5f;
            if (_bobTarget != null)
            {
                var renderers = _bobTarget.GetComponentsInChildren<Renderer>(true);
                if (renderers != null && renderers.Length > 0)
                {
                    var b = renderers[0].bounds;
                    for (var i = 1; i < renderers.Length; i++)
                        if (renderers[i] != null) b.Encapsulate(renderers[i].bounds);
                    // Bounds under 0.05 tall are treated as degenerate and keep the 2.5 default.
                    if (b.size.y > 0.05f) modelHeight = b.size.y;
                }
            }
            _modelStride = ArticulationMath.WalkStride(modelHeight);

            // Wheels: gathered once, each keeping its authored rotation as the neutral for the roll.
            _wheels = isAir || _isInfantry ? Array.Empty<WheelSpin>() : CollectWheels(transform);

            if (_hasBarrel)
            {
                if (_vehicleBindings != null) _vehicleBindings.SetAngle("Barrel", 0f);
                else if (_legacyBindings != null) _legacyBindings.SetBarrelPitch(0f);
            }

            // A bob target alone is enough to count as bound, so a unit with no part rig still
            // gets its bob.
            _isBound = _vehicleBindings != null || _legacyBindings != null || _bobTarget != null;
            return _isBound;
        }

        /// <summary>
        /// Drive all live articulation state from the current frame. <paramref name="dt"/> is clamped to
        /// [0, 0.25] seconds.
        /// </summary>
        public void Tick(double? aimYawRadians, bool isAlive, bool? isHarvesting, float time, float dt, float? aimPitchDegrees = null)
        {
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f)
                dt = 0f;
            if (dt > 0.25f)
                dt = 0.25f;
            if (float.IsNaN(time) || float.IsInfinity(time))
                time = 0f;

            var currentPosition = transform.position;
            var travel = 0f;
            if (_hasLastPosition)
            {
                var dx = currentPosition.x - _lastPosition.x;
                var dz = currentPosition.z - _lastPosition.z;
                travel = Mathf.Sqrt(dx * dx + dz * dz);
                // A teleport-scale jump is not locomotion.
                if (travel > 48f) travel = 0f;
            }
            _lastPosition = currentPosition;
            _hasLastPosition = true;

            if (_animatorDriven)
            {
                UpdateAnimatorLod(currentPosition, isAlive);
                // The death flag is set before the early return below, so the death clip starts on
                // the frame the unit dies.
                SetAnimatorBool(DeathParam, !isAlive);
            }

            if (!isAlive)
            {
                RestoreNeutralPose();
                if (drillAudio != null && drillAudio.isPlaying) drillAudio.Stop();
                return;
            }

            // Both guards avoid dividing by a near-zero dt and keep tiny float jitter in position
            // from reading as motion.
            var speed = dt > 0.0001f && travel > 0.0005f ? travel / dt : 0f;
            // isMoving is a short latch of traversal progress so brief pauses between sim steps don't flicker.
            if (speed > 0.2f)
                _movingCooldown = 0.15f;
            else if (_movingCooldown > 0f)
                _movingCooldown -= dt;
            var isMoving = _movingCooldown > 0f;

            // Wheels roll by this frame's horizontal travel; no-op for units without wheel nodes.
            if (_wheels.Length != 0)
                UpdateWheels(travel);

            if (_animatorDriven)
            {
                if (_animator.isActiveAndEnabled)
                {
                    // The 0.12 damping time smooths the Movement blend. The Max keeps the delta
                    // positive, since dt may have been clamped to 0 above.
                    _animator.SetFloat(MovementParam, AnimatorMovement(speed, _definitionSpeed, isMoving), 0.12f, Mathf.Max(dt, 0.0001f));
                    SetAnimatorBool(AttackReadyParam, time - _lastShotTime < AttackReadyWindow);
                    if (_hasMoveSpeedParam) _animator.SetFloat(MoveSpeedParam, AnimatorPlaybackSpeed(speed, _definitionSpeed, isMoving));
                }
            }
            else if (_isWalker)
            {
                _gaitWeight = ArticulationMath.StepGaitWeight(_gaitWeight, isMoving, dt);
                // Sub-quantization travel while latched as moving still advances the stride.
                var strideTravel = isMoving && travel < 0.0005f ? (float)_definitionSpeed * dt * 0.75f : travel;
                _gaitPhase = ArticulationMath.AdvanceGaitPhase(_gaitPhase, strideTravel, _modelStride, isMoving);

                if (_hasLegs)
                {
                    if (_leftLeg != null)
                    {
                        var swing = ArticulationMath.LegSwingDegrees(_gaitPhase, 1, _gaitWeight);
                        _leftLeg.localRotation = _leftLegNeutralRot * Quaternion.AngleAxis(swing, Vector3.right);
                    }
                    if (_rightLeg != null)
                    {
                        var swing = ArticulationMath.LegSwingDegrees(_gaitPhase, -1, _gaitWeight);
                        _rightLeg.localRotation = _rightLegNeutralRot * Quaternion.AngleAxis(swing, Vector3.right);
                    }
                }

                if (_bobTarget != null)
                {
                    var bob = ArticulationMath.WalkBob(_gaitPhase, _gaitWeight);
                    _bobTarget.localPosition = _neutralBobLocalPos + new Vector3(0f, bob, 0f);
                }

                // When the gait weight has fully decayed, the exact neutral pose is written back
                // so leftover swing or bob doesn't stay on the limbs.
                if (_gaitWeight <= 0f)
                {
                    if (_leftLeg != null) _leftLeg.localRotation = _leftLegNeutralRot;
                    if (_rightLeg != null) _rightLeg.localRotation = _rightLegNeutralRot;
                    if (_bobTarget != null) _bobTarget.localPosition = _neutralBobLocalPos;
                }
            }
            else if (_isInfantry && _bobTarget != null)
            {
                // Non-walking infantry (the attack dog) bounces while moving.
                if (isMoving)
                {
                    var bob = ArticulationMath.AnimalBob(time, true);
                    _bobTarget.localPosition = _neutralBobLocalPos + new Vector3(0f, bob, 0f);
                }
                else _bobTarget.localPosition = _neutralBobLocalPos;
            }

            // Turret yaw tracks the aim relative to the hull at a capped turn rate.
            var parentYawDegrees = transform.localEulerAngles.y;
            var relativeYaw = ArticulationMath.RelativeAimYawDegrees(aimYawRadians, parentYawDegrees);
            // Example: 240°/s at dt 0.02 allows at most 4.8° of turret turn this frame.
            var maxStep = UnityEngine.Mathf.Max(0f, turretTurnRateDegrees * dt);
            _turretYawDegrees = ArticulationMath.StepAngleRate(_turretYawDegrees, relativeYaw, maxStep);
            if (_hasTurret)
            {
                if (_vehicleBindings != null) _vehicleBindings.SetAngle("Turret", _turretYawDegrees);
                else if (_legacyBindings != null) _legacyBindings.SetTurretYaw(_turretYawDegrees);
            }

            // Barrel elevation tracking plus the recoil envelope after a shot.
            if (_hasBarrel)
            {
                var elevation = aimPitchDegrees ?? 0f;
                if (_vehicleBindings != null) _vehicleBindings.SetElevation("Barrel", elevation);
                else if (_legacyBindings != null) _legacyBindings.SetBarrelPitch(-elevation);

                var elapsed = time - _lastShotTime;
                var recoilOut = ArticulationMath.RecoilEnvelope(elapsed);
                // The recoil is reset only once, on the first frame after the envelope ends, not
                // every frame after that.
                if (recoilOut > 0f)
                {
                    _recoilActive = true;
                    if (_vehicleBindings != null) _vehicleBindings.SetRecoil(recoilOut);
                    else if (_legacyBindings != null) _legacyBindings.SetRecoil(recoilOut);
                }
                else if (_recoilActive)
                {
                    _recoilActive = false;
                    if (_vehicleBindings != null) _vehicleBindings.SetRecoil(0f);
                    else if (_legacyBindings != null) _legacyBindings.SetRecoil(0f);
                }
            }

            // Continuous rotors + harvesting drill: always spin while bound; reset when dead.
            if (_hasRotor && _vehicleBindings != null)
                _vehicleBindings.SetAngle("Rotor", ArticulationMath.RotorAngleDegrees(time));

            if (_hasTailRotor && _vehicleBindings != null)
                _vehicleBindings.SetAngle("TailRotor", ArticulationMath.TailRotorAngleDegrees(time));

            if (_hasDrill)
            {
                var angle = ArticulationMath.DrillAngleDegrees(isHarvesting, time);
                if (_vehicleBindings != null)
                    _vehicleBindings.SetAngle("Drill", angle);
                else if (_primitiveDrill != null)
                    _primitiveDrill.localRotation = _primitiveDrillNeutralRot * Quaternion.AngleAxis(angle, Vector3.right);
            }

            // Drill audio is audible only while harvesting.
            if (drillAudio != null && drillAudio.clip != null)
            {
                if (isHarvesting == true)
                {
                    if (!drillAudio.isPlaying) drillAudio.Play();
                    drillAudio.volume = 0.55f;
                }
                else
                {
                    // The clip keeps playing at zero volume instead of stopping, so it doesn't
                    // restart from its start each time harvesting resumes.
                    drillAudio.volume = 0f;
                }
            }
        }

        private void SetAnimatorBool(int id, bool value)
        {
            if (_animator != null && _animator.isActiveAndEnabled) _animator.SetBool(id, value);
        }

        private void SetAnimatorFloat(int id, float value)
        {
            if (_animator != null && _animator.isActiveAndEnabled) _animator.SetFloat(id, value);
        }

        /// <summary>Record the shot time and fire the attack trigger unless the unit is dead.</summary>
        public void NotifyShot(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time)) return;
            _lastShotTime = time;
            // No fire trigger is set once the death flag is up, so a late shot can't interrupt the
            // death clip.
            if (_animatorDriven && _hasFireParam && _animator != null && _animator.isActiveAndEnabled && !_animator.GetBool(DeathParam))
                _animator.SetTrigger(FireParam);
        }

        /// <summary>Playback speed for movement clips: speed / definition speed, clamped to [0.6, 1.5]; 1 when idle.</summary>
        public static float AnimatorPlaybackSpeed(float speed, double definitionSpeed, bool moving)
        {
            if (!moving || float.IsNaN(speed) || float.IsInfinity(speed) || speed <= 0f) return 1f;
            // Example: speed 20 with definition speed 10 gives 2, clamped to 1.5; speed 3 gives
            // 0.3, raised to 0.6.
            var cap = definitionSpeed > 0.01 ? (float)definitionSpeed : 10f;
            return Mathf.Clamp(speed / cap, 0.6f, 1.5f);
        }

        private static bool HasParameter(Animator animator, int hash, AnimatorControllerParameterType type)
        {
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            // Cached per controller and parameter hash.
            var key = (animator.runtimeAnimatorController, hash);
            // The cache is static and keyed by controller, so a controller's parameters are
            // scanned only once for all units that share it.
            if (ParameterCache.TryGetValue(key, out var cached)) return cached;
            var found = false;
            foreach (var param in animator.parameters)
                if (param.nameHash == hash && param.type == type) { found = true; break; }
            ParameterCache[key] = found;
            return found;
        }

        private void UpdateAnimatorLod(Vector3 position, bool isAlive)
        {
            if (_animator == null) return;
            // The main camera is looked up at most once per frame and shared by every instance,
            // because the field is static.
            if (_lodCameraFrame != Time.frameCount) { _lodCameraFrame = Time.frameCount; _lodCamera = Camera.main; }
            // Units between 240 and 260 keep their previous state, so one hovering at the
            // threshold doesn't toggle its Animator every frame.
            var freeze = _lodFrozen; // hysteresis between the far and near distances
            var camera = _lodCamera;
            if (isAlive && camera != null)
            {
                var sqr = (camera.transform.position - position).sqrMagnitude;
                // Squared distances are compared, so no square root is taken. 260² = 67600 and
                // 240² = 57600.
                if (sqr > AnimatorLodFarDistance * AnimatorLodFarDistance) freeze = true;
                else if (sqr < AnimatorLodNearDistance * AnimatorLodNearDistance) freeze = false;
            }
            else freeze = false; // dead units must keep ticking their death clip to completion
            // The Animator is only enabled or disabled when the frozen state actually changes.
            if (freeze == _lodFrozen) return;
            _lodFrozen = freeze;
            _animator.enabled = !freeze;
        }

        /// <summary>
        /// Match lifecycle reset: neutral pose, gait seed, position history, shot time and drill audio.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            RestoreNeutralPose();
            // The phase is reseeded from the entity id, so the same unit always starts at the same
            // point in its stride.
            _gaitPhase = ArticulationMath.InitialWalkPhase(_key.Id);
            _hasLastPosition = false;
            _lastPosition = Vector3.zero;
            _lastShotTime = -100f;
            _movingCooldown = 0f;
            if (drillAudio != null)
            {
                drillAudio.volume = 0f;
                if (drillAudio.isPlaying) drillAudio.Stop();
            }
        }

        /// <summary>
        /// Full dispose: clear every cached transform and runtime state so a future Bind() starts clean.
        /// </summary>
        public void Dispose()
        {
            ResetMatchLifecycle();
            _vehicleBindings = null;
            _legacyBindings = null;
            _bobTarget = null;
            _neutralBobLocalPos = Vector3.zero;
            _leftLeg = null;
            _rightLeg = null;
            _leftLegNeutralRot = Quaternion.identity;
            _rightLegNeutralRot = Quaternion.identity;
            _primitiveDrill = null;
            _primitiveDrillNeutralRot = Quaternion.identity;
            _wheels = Array.Empty<WheelSpin>();
            _isBound = false;
            _bindingFailure = null;
            _hasTurret = _hasBarrel = _hasRotor = _hasTailRotor = _hasDrill = _hasLegs = false;
            _isWalker = false;
            _isInfantry = false;
            _turretYawDegrees = 0f;
            _recoilActive = false;
            _gaitWeight = 0f;
        }

        /// <summary>A pooled visual that gets disabled is reset as well.</summary>
        private void OnDisable()
        {
            // Pooled visuals are reset when they are disabled, so they come back in a neutral pose
            // with no position history and the drill silent.
            ResetMatchLifecycle();
        }

        private void RestoreNeutralPose()
        {
            if (_vehicleBindings != null)
            {
                _vehicleBindings.ResetNeutral();
                if (_hasBarrel) _vehicleBindings.SetAngle("Barrel", 0f);
            }
            else if (_legacyBindings != null)
            {
                _legacyBindings.ResetNeutral();
                if (_hasBarrel) _legacyBindings.SetBarrelPitch(0f);
            }
            if (_bobTarget != null) _bobTarget.localPosition = _neutralBobLocalPos;
            if (_leftLeg != null) _leftLeg.localRotation = _leftLegNeutralRot;
            if (_rightLeg != null) _rightLeg.localRotation = _rightLegNeutralRot;
            if (_primitiveDrill != null) _primitiveDrill.localRotation = _primitiveDrillNeutralRot;
            for (var i = 0; i < _wheels.Length; i++)
            {
                var wheel = _wheels[i];
                if (wheel.Transform == null) continue;
                // Written through the array index because the local is a struct copy; zeroing it
                // alone would be lost.
                _wheels[i].Angle = 0f;
                wheel.Transform.localRotation = wheel.Neutral;
            }
            _gaitWeight = 0f;
            _turretYawDegrees = 0f;
            _recoilActive = false;
        }

        #region Wheel roll

        /// <summary>
        /// Spin every gathered wheel from the hull displacement this frame: angle -= travel ÷ circumference × 360°,
        /// about the wheel's local X. Deterministic — no wall-clock phase — so a unit at rest holds still.
        /// </summary>
        private void UpdateWheels(float travel)
        {
            if (travel <= 0f) return;
            for (var i = 0; i < _wheels.Length; i++)
            {
                var wheel = _wheels[i];
                if (wheel.Transform == null) continue;
                // Tiny/degenerate size hints never divide by zero.
                var circumference = 6.2831855f * Mathf.Max(0.05f, wheel.Radius);
                // Mathf.Repeat keeps the angle in [0, 360), so long drives never grow the float.
                // Example: radius 0.45 gives circumference ≈ 2.83, and 1 unit of travel subtracts
                // ≈ 127.3°.
                wheel.Angle = Mathf.Repeat(wheel.Angle - travel / circumference * 360f, 360f);
                // WheelSpin is a struct, so the local copy's angle must be written back into the
                // array or the next frame would start from the old angle.
                _wheels[i].Angle = wheel.Angle;
                // Composed over the authored neutral rotation.
                wheel.Transform.localRotation = wheel.Neutral * Quaternion.AngleAxis(wheel.Angle, Vector3.right);
            }
        }

        /// <summary>
        /// Find every node whose name contains "Wheel" (excluding covers, gears and arms) up to 8 levels deep.
        /// Each wheel node becomes exactly one roll unit — descendants are never collected separately. The radius
        /// comes from the node's own renderer bounds; nodes without a renderer use a 0.45 default.
        /// </summary>
        private static WheelSpin[] CollectWheels(Transform root)
        {
            if (root == null) return Array.Empty<WheelSpin>();
            var found = new List<WheelSpin>();
            CollectWheelsRecursive(root, found, 8);
            return found.Count > 0 ? found.ToArray() : Array.Empty<WheelSpin>();
        }

        private static void CollectWheelsRecursive(Transform node, List<WheelSpin> found, int depth)
        {
            if (node == null || depth < 0) return;
            var name = node.name;
            // The Cover/Gear/Arm guard keeps plates and non-revolving linkage out of the roll set.
            if (name.IndexOf("Wheel", StringComparison.OrdinalIgnoreCase) >= 0
                && name.IndexOf("Cover", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Gear", StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Arm", StringComparison.OrdinalIgnoreCase) < 0)
            {
                var renderer = node.GetComponent<Renderer>();
                var radius = 0.45f;
                if (renderer != null)
                {
                    var size = renderer.bounds.size;
                    // Wheels stand upright: the tyre diameter lies in the world Y/Z plane (X is axle width).
                    radius = Mathf.Max(0.15f, Mathf.Max(size.y, size.z) * 0.5f);
                }
                found.Add(new WheelSpin { Transform = node, Neutral = node.localRotation, Radius = radius, Angle = 0f });
                // Returning here means a wheel node's children are never collected as separate
                // wheels, even if their names contain "Wheel".
                return; // one mesh per wheel node; no need to look inside it
            }
            for (var i = 0; i < node.childCount; i++)
                CollectWheelsRecursive(node.GetChild(i), found, depth - 1);
        }

        #endregion

        #region Name discovery

        private static Transform FindChildByPrefix(Transform root, string prefix, int maxDepth)
        {
            if (root == null || maxDepth < 0) return null;
            for (var i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (child.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return child;
            }
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindChildByPrefix(root.GetChild(i), prefix, maxDepth - 1);
                if (found != null) return found;
            }
            return null;
        }

        private static Transform FindChildByName(Transform root, string name, int maxDepth)
        {
            if (root == null || maxDepth < 0) return null;
            for (var i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase)) return child;
            }
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindChildByName(root.GetChild(i), name, maxDepth - 1);
                if (found != null) return found;
            }
            return null;
        }

        #endregion

        private struct WheelSpin
        {
            public Transform Transform;
            public Quaternion Neutral;
            public float Radius;
            public float Angle;
        }
    }
}
