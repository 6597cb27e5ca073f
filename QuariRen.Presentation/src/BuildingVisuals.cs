/*
 * Drives the moving parts of one building model from per-frame state. Bind classifies the building
 * as a defense or a communications center from its definition id, picks one of two part-binding
 * components on the same GameObject, and records which parts exist. Tick then writes turret yaw,
 * barrel pitch, recoil and pump arm angles through the chosen binding, and NotifyShot stamps the
 * shot time that Tick reads to hold the last aim and drive recoil. Until Bind finds a valid
 * binding every part flag is false and Tick moves nothing.
 */
using System;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Presentation.Assets;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Articulation view for one building. Defenses aim an optional Turret (yaw) and Barrel
    /// (pitch) and play a deterministic recoil. The Communications Center sweeps its turret as
    /// a radar. A pump arm swings when bound. Everything returns to a neutral pose when the
    /// building is unbuilt, destroyed or disabled.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BuildingVisuals : MonoBehaviour
    {
        /// <summary>
        /// Preferred binding; when it is valid the legacy field stays null, so every setter checks
        /// this one first.
        /// </summary>
        private BuildingPartBindings? _buildingBindings;
        /// <summary>
        /// Fallback, used only when the preferred component is missing or fails validation.
        /// </summary>
        private PartBindings? _legacyBindings;
        private EntityKey _key;
        private bool _isBound;
        /// <summary>
        /// Holds the first validation error seen; a later legacy error never overwrites a
        /// preferred-binding error.
        /// </summary>
        private string? _bindingFailure;
        private bool _isDefense;
        private bool _isCommsCenter;
        private bool _hasTurret;
        private bool _hasBarrel;
        private bool _hasRadar;
        private bool _hasPumpArm;
        private float _turretYawDegrees;
        /// <summary>
        /// Starts far in the past so a fresh binding neither holds an old aim nor recoils on its
        /// first ticks.
        /// </summary>
        private float _lastShotTime = -100f;
        /// <summary>
        /// Turret yaw relative to the hull at the last tick that had an aim, reused briefly after a
        /// shot.
        /// </summary>
        private float _lastAimRelative;
        /// <summary>
        /// Remembers that recoil was written, so a single zero is sent when the envelope ends
        /// instead of one every frame.
        /// </summary>
        private bool _recoilActive;

        public bool IsBound => _isBound;
        public string? BindingFailure => _bindingFailure;
        public bool IsDefense => _isDefense;
        public bool HasTurret => _hasTurret;
        public bool HasBarrel => _hasBarrel;
        public bool HasRadar => _hasRadar;
        public bool HasPumpArm => _hasPumpArm;
        public float TurretYawDegrees => _turretYawDegrees;

        public bool Bind(EntityKey key, string definitionId)
        {
            // Poses the parts neutral through the previous bindings before they are dropped, so a
            // rebind never leaves parts posed.
            ResetMatchLifecycle();
            _buildingBindings = null;
            _legacyBindings = null;
            _isBound = false;
            _bindingFailure = null;
            _isDefense = false;
            _isCommsCenter = false;
            _hasTurret = _hasBarrel = _hasRadar = _hasPumpArm = false;
            _turretYawDegrees = 0f;
            _lastAimRelative = 0f;
            _recoilActive = false;
            _key = key;

            // Unknown ids, and definitions whose IsDefense is not true, leave the building classed
            // as non-defense.
            _isDefense = BuildingDefinitions.TryGet(definitionId, out var definition)
                         && definition != null && definition.IsDefense == true;
            _isCommsCenter = string.Equals(definitionId, "CommunicationsCenter", StringComparison.OrdinalIgnoreCase);

            _buildingBindings = GetComponent<BuildingPartBindings>();
            if (_buildingBindings != null)
            {
                if (!_buildingBindings.Validate(out var bindingError))
                {
                    _bindingFailure = bindingError;
                    _buildingBindings = null;
                }
                else
                {
                    _hasTurret = _buildingBindings.TryGetRole("Turret", out _);
                    _hasBarrel = _buildingBindings.TryGetRole("Barrel", out _);
                    _hasPumpArm = _buildingBindings.TryGetRole("PumpArm", out _);
                }
            }
            if (_buildingBindings == null)
            {
                _legacyBindings = GetComponent<PartBindings>();
                if (_legacyBindings != null)
                {
                    if (!_legacyBindings.Validate(out var legacyError))
                    {
                        if (string.IsNullOrEmpty(_bindingFailure))
                            _bindingFailure = legacyError;
                        _legacyBindings = null;
                    }
                    else
                    {
                        // Legacy bindings expose only turret and barrel, so _hasPumpArm stays
                        // false on this path.
                        _hasTurret = _legacyBindings.TurretTransform != null;
                        _hasBarrel = _legacyBindings.BarrelTransform != null;
                    }
                }
            }

            // The radar sweep needs a turret part; a communications center without one gets no
            // sweep.
            _hasRadar = _isCommsCenter && _hasTurret;
            _isBound = _buildingBindings != null || _legacyBindings != null;
            return _isBound;
        }

        /// <param name="aimYawRadians">Optional world aim yaw in radians.</param>
        /// <param name="isBuilt">Finished building; under construction no weapon/radar motion.</param>
        /// <param name="isAlive">Destroyed stops articulation and returns neutral.</param>
        public void Tick(double? aimYawRadians, bool isBuilt, bool isAlive, float time, float dt, float? aimPitchDegrees = null)
        {
            // Bad or negative deltas become zero and long frames are capped, so a 0.4 s hitch
            // smooths as 0.25 s and the turret cannot jump after a stall.
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt < 0f) dt = 0f;
            if (dt > 0.25f) dt = 0.25f;
            if (float.IsNaN(time) || float.IsInfinity(time)) time = 0f;

            // Unbuilt or destroyed buildings are posed neutral each tick and skip all
            // articulation, including recoil and the pump arm.
            if (!isBuilt || !isAlive)
            {
                RestoreNeutralPose();
                return;
            }

            // Radar takes precedence over defense aiming: the sweep angle depends only on time,
            // and the aim arguments are ignored.
            if (_hasRadar)
            {
                _turretYawDegrees = ArticulationMath.RadarAngleDegrees(time);
                if (_buildingBindings != null)
                    _buildingBindings.SetAngle("Turret", _turretYawDegrees);
                else if (_legacyBindings != null)
                    _legacyBindings.SetTurretYaw(_turretYawDegrees);
            }
            else if (_isDefense && _hasTurret)
            {
                // Aim is turned into an angle relative to the building's own local yaw, because
                // the turret is posed relative to the hull.
                var hull = transform.localEulerAngles.y;
                float targetLocal;
                if (SliceMath.TryAimYawDegrees(aimYawRadians, out _))
                {
                    targetLocal = ArticulationMath.RelativeAimYawDegrees(aimYawRadians, hull);
                    _lastAimRelative = targetLocal;
                }
                else
                {
                    // With no target, the turret holds its last aim for three seconds after a
                    // shot. A shot at 10 s holds through a tick at 12 s and idles at 13 s. A
                    // negative gap, from time going backwards, falls through to idle.
                    var sinceShot = time - _lastShotTime;
                    if (sinceShot >= 0f && sinceShot < 3f)
                    {
                        targetLocal = _lastAimRelative;
                    }
                    else
                    {
                        // Idle motion is keyed by entity id so neighboring defenses do not move in
                        // lockstep.
                        targetLocal = ArticulationMath.DefenseIdleYawDegrees(time, _key.Id);
                    }
                }
                // Yaw eases toward the target at rate 8 using the clamped dt instead of snapping.
                _turretYawDegrees = ArticulationMath.SmoothAngleTowards(_turretYawDegrees, targetLocal, dt, 8f);
                if (_buildingBindings != null)
                    _buildingBindings.SetAngle("Turret", _turretYawDegrees);
                else if (_legacyBindings != null)
                    _legacyBindings.SetTurretYaw(_turretYawDegrees);
            }

            // Barrel pitch follows the vertical aim; the legacy bindings take it negated.
            // Defenses with no current target rest at zero.
            if (_isDefense && _hasBarrel)
            {
                var pitch = aimPitchDegrees ?? 0f;
                if (_buildingBindings != null)
                    _buildingBindings.SetElevation("Barrel", pitch);
                else if (_legacyBindings != null)
                    _legacyBindings.SetBarrelPitch(-pitch);

                // Recoil comes only from the time since the last NotifyShot, so the same times
                // replay the same motion.
                var recoil = ArticulationMath.RecoilEnvelope(time - _lastShotTime);
                if (recoil > 0f)
                {
                    _recoilActive = true;
                    if (_buildingBindings != null)
                        _buildingBindings.SetRecoil(recoil);
                    else if (_legacyBindings != null)
                        _legacyBindings.SetRecoil(recoil);
                }
                else if (_recoilActive)
                {
                    _recoilActive = false;
                    if (_buildingBindings != null)
                        _buildingBindings.SetRecoil(0f);
                    else if (_legacyBindings != null)
                        _legacyBindings.SetRecoil(0f);
                }
            }

            // The pump arm swings whenever the building is built and alive, defense or not, but
            // only through the preferred binding.
            if (_hasPumpArm && _buildingBindings != null)
            {
                _buildingBindings.SetAngle("PumpArm", ArticulationMath.PumpArmDegrees(time));
            }
        }

        /// <summary>
        /// Non-finite times are ignored so the stored shot time stays usable in Tick's subtraction.
        /// </summary>
        public void NotifyShot(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time)) return;
            _lastShotTime = time;
        }

        /// <summary>
        /// Clears the shot stamp and the held aim on top of the neutral pose; bindings and part
        /// flags stay, so the same binding can serve a new match.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            RestoreNeutralPose();
            _lastShotTime = -100f;
            _lastAimRelative = 0f;
        }

        /// <summary>
        /// Unlike ResetMatchLifecycle, this also forgets the bindings and flags, so Bind must run
        /// again before Tick moves anything.
        /// </summary>
        public void Dispose()
        {
            ResetMatchLifecycle();
            _buildingBindings = null;
            _legacyBindings = null;
            _isBound = false;
            _bindingFailure = null;
            _isDefense = _isCommsCenter = false;
            _hasTurret = _hasBarrel = _hasRadar = _hasPumpArm = false;
            _turretYawDegrees = 0f;
            _lastAimRelative = 0f;
            _recoilActive = false;
        }

        /// <summary>
        /// Disabling the component returns the parts to neutral, so a re-enabled building starts
        /// from rest.
        /// </summary>
        private void OnDisable()
        {
            ResetMatchLifecycle();
        }

        /// <summary>
        /// Zeroes the stored yaw as well, so smoothing after a rebuild starts from neutral rather
        /// than the old angle.
        /// </summary>
        private void RestoreNeutralPose()
        {
            if (_buildingBindings != null)
                _buildingBindings.ResetNeutral();
            else if (_legacyBindings != null)
                _legacyBindings.ResetNeutral();
            _turretYawDegrees = 0f;
            _recoilActive = false;
        }
    }
}
