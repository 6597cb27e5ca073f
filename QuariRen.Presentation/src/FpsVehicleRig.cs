using System;
using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuariRen.Presentation
{
    /// <summary>
    /// First-person driving of a possessed vehicle or aircraft for FpsCameraRig: reads the drive
    /// axes (W/S throttle, A/D turn, touch stick, gamepad stick), turns the camera ray into the
    /// turret aim the host steps toward, places the camera (chase view, or the gunner's seat
    /// while aim is held) and tracks where the turret's shot will land for the HUD marker.
    /// The vehicle rules come from Core's PossessionVehicleConfig, the same the host drives by.
    /// </summary>
    public sealed class FpsVehicleRig
    {
        private const float AimDistance = 75f;
        private const float ChaseDistance = 10f;
        private const float ChaseHeight = 2.5f;
        private const float AirChaseDistance = 14f;
        private const float AirChaseHeight = 4.5f;

        private UnitDefinition definition;
        private bool isAir;

        public bool HasTurret { get; private set; }
        public bool IsBallistic { get; private set; }
        public bool IsBomber { get; private set; }
        /// <summary>True while aim is held (right mouse, left trigger, touch zoom); a ground vehicle's camera then takes the gunner's seat.</summary>
        public bool IsGunnerView { get; private set; }
        /// <summary>True while an aircraft's reticle has found a ground or target point.</summary>
        public bool HasGroundAim { get; private set; }
        /// <summary>World point the turret's (or aircraft's) shot lands on, kept by UpdateReticle.</summary>
        public Vector3 TurretAimPoint { get; private set; }

        public static bool IsGroundVehicle(string definitionId)
        {
            return PossessionVehicleConfig.IsGroundVehicle(Find(definitionId));
        }

        public static bool IsAirUnit(string definitionId)
        {
            return PossessionVehicleConfig.IsAir(Find(definitionId));
        }

        public static bool IsHelicopterUnit(string definitionId)
        {
            return PossessionVehicleConfig.IsHelicopter(Find(definitionId));
        }

        public void Bind(string definitionId)
        {
            Unbind();
            definition = Find(definitionId);
            isAir = PossessionVehicleConfig.IsAir(definition);
            HasTurret = PossessionVehicleConfig.HasTurret(definition);
            IsBallistic = PossessionVehicleConfig.IsBallistic(definition);
            IsBomber = PossessionVehicleConfig.IsBomber(definition);
        }

        public void Unbind()
        {
            definition = null;
            isAir = HasTurret = IsBallistic = IsBomber = false;
            IsGunnerView = HasGroundAim = false;
            TurretAimPoint = Vector3.zero;
        }

        public void Dispose()
        {
            Unbind();
        }

        /// <summary>
        /// Throttle (forward) and turn (strafe) in -1..1 from the keyboard or the touch stick plus
        /// the gamepad stick; aim held (right mouse, left trigger or touch zoom) takes the gunner view.
        /// </summary>
        public void SampleDrive(Keyboard keyboard, Mouse mouse, FpsTouchControls touch,
            out float forward, out float strafe, Vector2 stick, bool triggerAim)
        {
            forward = 0f;
            strafe = 0f;
            bool touchActive = touch != null && touch.IsActive;
            if (touchActive)
            {
                forward = touch.MoveVector.y;
                strafe = touch.MoveVector.x;
            }
            else if (keyboard != null)
            {
                if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) forward += 1f;
                if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) forward -= 1f;
                if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) strafe += 1f;
                if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) strafe -= 1f;
            }
            forward = Mathf.Clamp(forward + stick.y, -1f, 1f);
            strafe = Mathf.Clamp(strafe + stick.x, -1f, 1f);
            IsGunnerView = triggerAim
                || (mouse != null && mouse.rightButton.isPressed)
                || (touchActive && touch.IsZoomActive);
        }

        /// <summary>
        /// Turret yaw and pitch in radians (pitch up positive) that put the shot from body on
        /// the point the camera looks at: the resolved target, else the ground the ray meets,
        /// else a point AimDistance along it. Ballistic guns take the elevation that lands at
        /// that distance. Pitch is held within the vehicle's limits.
        /// </summary>
        public void ComputeAim(Ray cameraRay, Vector3 body, bool targetFound, Vector3 targetWorld,
            out float aimYaw, out float aimPitch)
        {
            Vector3 point = targetFound ? targetWorld : RayPoint(cameraRay);
            Vector3 d = point - body;
            float horizontal = new Vector2(d.x, d.z).magnitude;
            aimYaw = Mathf.Atan2(d.x, d.z);
            double pitch = IsBallistic
                ? PossessionVehicleConfig.BallisticElevationFor(definition, horizontal)
                : Math.Atan2(d.y, Math.Max(0.001f, horizontal));
            PossessionVehicleConfig.PitchLimits(definition, out double min, out double max);
            aimPitch = (float)Math.Max(min * Math.PI / 180.0, Math.Min(max * Math.PI / 180.0, pitch));
        }

        /// <summary>
        /// Chase camera behind the unit looking along yaw/pitch (degrees); in the gunner view the
        /// camera sits on the turret and follows the turret's reported yaw (radians) when known.
        /// </summary>
        public void PlaceCamera(Camera camera, Transform root, Transform turret, float yaw, float pitch, float? turretYaw)
        {
            if (camera == null || root == null) return;
            if (IsGunnerView && !isAir)
            {
                Vector3 eye = turret != null
                    ? turret.position + Vector3.up * 0.6f
                    : root.position + Vector3.up * (float)PossessionVehicleConfig.MuzzleHeight;
                float gunYaw = turretYaw.HasValue ? turretYaw.Value * Mathf.Rad2Deg : yaw;
                camera.transform.SetPositionAndRotation(eye, Quaternion.Euler(pitch, gunYaw, 0f));
                return;
            }
            float distance = isAir ? AirChaseDistance : ChaseDistance;
            float height = isAir ? AirChaseHeight : ChaseHeight;
            Quaternion look = Quaternion.Euler(pitch, yaw, 0f);
            Vector3 pivot = root.position + Vector3.up * height;
            Vector3 position = pivot - look * Vector3.forward * distance;
            // Looking up swings the camera down; it stays above the unit's base.
            position.y = Mathf.Max(position.y, root.position.y + 1f);
            camera.transform.SetPositionAndRotation(position, look);
        }

        /// <summary>
        /// Where the shot lands: a ground vehicle's turret aim (yaw/pitch in radians from the host),
        /// a bomber's drop point under it, an aircraft's resolved reticle target.
        /// </summary>
        public void UpdateReticle(Transform root, bool aimActive, float aimYaw, float aimPitch,
            Ray reticleRay, bool targetFound, Vector3? targetWorld)
        {
            if (root == null) return;
            if (isAir)
            {
                HasGroundAim = targetFound && targetWorld.HasValue;
                if (IsBomber)
                    TurretAimPoint = new Vector3(root.position.x, 0f, root.position.z);
                else
                    TurretAimPoint = HasGroundAim ? targetWorld.Value : RayPoint(reticleRay);
                return;
            }
            if (!aimActive)
            {
                TurretAimPoint = targetFound && targetWorld.HasValue ? targetWorld.Value : RayPoint(reticleRay);
                return;
            }
            Vector3 flat = new Vector3(Mathf.Sin(aimYaw), 0f, Mathf.Cos(aimYaw));
            if (IsBallistic)
            {
                float range = (float)PossessionVehicleConfig.BallisticImpactDistance(definition, aimPitch);
                TurretAimPoint = root.position + flat * range;
                return;
            }
            Vector3 muzzle = root.position + Vector3.up * (float)PossessionVehicleConfig.MuzzleHeight;
            Vector3 dir = flat * Mathf.Cos(aimPitch) + Vector3.up * Mathf.Sin(aimPitch);
            TurretAimPoint = RayPoint(new Ray(muzzle, dir));
        }

        // The ground (y = 0) the ray meets within AimDistance, else the point AimDistance along it.
        private static Vector3 RayPoint(Ray ray)
        {
            if (ray.direction.y < -0.0001f)
            {
                float t = -ray.origin.y / ray.direction.y;
                if (t > 0f && t <= AimDistance) return ray.origin + ray.direction * t;
            }
            return ray.origin + ray.direction * AimDistance;
        }

        private static UnitDefinition Find(string definitionId)
        {
            return !string.IsNullOrEmpty(definitionId) && UnitDefinitions.TryGet(definitionId, out UnitDefinition d) ? d : null;
        }
    }
}
