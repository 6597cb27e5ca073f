using QuariRen.Core;
using QuariRen.Input;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Owns the current RTS camera basis (ground target, zoom, yaw) and keeps the Unity
    /// camera transform synchronized. Pan, zoom and rotation deltas mutate the ground
    /// target, zoom and yaw, and screen/ground conversions use the current camera.
    ///
    /// Pitch follows a distance-based interpolation: near zoom uses the lower angle and
    /// far zoom uses the higher angle, so UpdateCameraTransform recomputes pitch from the
    /// current zoom via the same curve rather than storing it as a durable field.
    /// </summary>
    public sealed class RtsCamera : MonoBehaviour, IRtsCamera
    {
        [SerializeField] private Camera targetCamera;
        [SerializeField] private double mapWidth = 768.0;
        [SerializeField] private double mapHeight = 768.0;

        [SerializeField] private float minZoom = 20.0f;
        [SerializeField] private float maxZoom = 220.0f;
        [SerializeField] private float defaultZoom = 120.0f;

        // cameraAngleDegrees defines the mid pitch; nearAngleDegrees applies at minZoom and
        // farAngleDegrees applies at maxZoom. See PitchForZoom for the interpolation rule.
        [SerializeField] private float cameraAngleDegrees = 55.0f;
        [SerializeField] private float nearAngleDegrees = 40.0f;
        [SerializeField] private float farAngleDegrees = 62.0f;
        [SerializeField] private float panSpeed = 80.0f;

        private Vector3 groundTarget;
        private float zoom;
        private float yawRadians;

        public Camera Camera => targetCamera != null ? targetCamera : Camera.main;

        public Vector3 GroundTarget => groundTarget;

        public float CurrentZoom => zoom;

        public float CurrentYawDegrees => yawRadians * Mathf.Rad2Deg;

        public float CurrentPitchDegrees =>
            PitchForZoom(zoom, minZoom, defaultZoom, maxZoom, nearAngleDegrees, cameraAngleDegrees, farAngleDegrees);

        /// <summary>
        /// Interpolates pitch from near (at min) through mid (at def) to far (at max).
        /// </summary>
        public static float PitchForZoom(
            float zoom,
            float min,
            float def,
            float max,
            float near,
            float mid,
            float far)
        {
            if (!CoreLimits.Finite(zoom) || !CoreLimits.Finite(min) || !CoreLimits.Finite(def) || !CoreLimits.Finite(max)
                || !CoreLimits.Finite(near) || !CoreLimits.Finite(mid) || !CoreLimits.Finite(far))
            {
                // A non-finite input falls back to the mid angle; only a non-finite mid itself
                // uses the fixed 55 degrees.
                return CoreLimits.Finite(mid) ? mid : 55.0f;
            }

            if (zoom <= def)
            {
                // A degenerate lower band (default not above min) returns mid, avoiding a zero
                // divisor. With the defaults, zoom 70 gives t = (70-20)/100 = 0.5, a pitch of
                // 47.5.
                return def > min
                    ? Mathf.Lerp(near, mid, Mathf.Clamp01((zoom - min) / (def - min)))
                    : mid;
            }

            // With the defaults, zoom 170 gives t = 50/100 = 0.5, a pitch of 58.5. Clamp01 keeps
            // zoom beyond max from extrapolating past far.
            return max > def
                ? Mathf.Lerp(mid, far, Mathf.Clamp01((zoom - def) / (max - def)))
                : mid;
        }

        private void Awake()
        {
            if (targetCamera == null)
            {
                // The lookup order is the serialized camera, then a Camera on this object, then
                // Camera.main.
                targetCamera = GetComponent<Camera>();
                if (targetCamera == null)
                {
                    targetCamera = Camera.main;
                }
            }

            zoom = defaultZoom;
            // The camera starts centred on the map. Zoom must be set before UpdateCameraTransform,
            // because pitch and distance both read it.
            groundTarget = new Vector3((float)(mapWidth / 2.0), 0.0f, (float)(mapHeight / 2.0));
            UpdateCameraTransform();
        }

        public void SetTarget(Vector3 worldTarget)
        {
            // The target is held on the ground plane (y = 0) and inside [0, map size] on both
            // axes.
            groundTarget = new Vector3(
                Mathf.Clamp(worldTarget.x, 0.0f, (float)mapWidth),
                0.0f,
                Mathf.Clamp(worldTarget.z, 0.0f, (float)mapHeight));
            // The transform is only synced while active. UpdateCameraTransform also returns early
            // when inactive, so the clamped target waits for the next update.
            if (isActiveAndEnabled)
            {
                UpdateCameraTransform();
            }
        }

        /// <summary>
        /// Applies a pan intent as a world-ground delta scaled by zoom.
        /// moveDelta x/y are panned on the terrain X/Z plane in the yaw-adjusted view basis.
        /// </summary>
        public void ApplyPan(Vector2 moveDelta, float deltaTime)
        {
            // A non-finite delta or deltaTime is dropped so NaN can never reach groundTarget.
            if (!isActiveAndEnabled || !CoreLimits.Finite(moveDelta.x) || !CoreLimits.Finite(moveDelta.y) || !CoreLimits.Finite(deltaTime))
            {
                return;
            }

            float sin = Mathf.Sin(yawRadians);
            float cos = Mathf.Cos(yawRadians);
            // These axes match viewDir in UpdateCameraTransform, so +y pans toward where the
            // camera looks.
            Vector3 forward = new Vector3(sin, 0.0f, cos);
            Vector3 right = new Vector3(cos, 0.0f, -sin);

            // Pan speed scales with distance. At zoom 240 it would be twice the default speed; at
            // minZoom 20 it is one sixth.
            float scale = panSpeed * (zoom / defaultZoom);
            Vector3 delta = (right * moveDelta.x + forward * moveDelta.y) * scale * deltaTime;
            groundTarget.x = Mathf.Clamp(groundTarget.x + delta.x, 0.0f, (float)mapWidth);
            groundTarget.z = Mathf.Clamp(groundTarget.z + delta.z, 0.0f, (float)mapHeight);
            UpdateCameraTransform();
        }

        /// <summary>
        /// Orbits the view: adds the given yaw delta in degrees.
        /// </summary>
        public void ApplyRotation(float yawDeltaDegrees)
        {
            if (!isActiveAndEnabled || !CoreLimits.Finite(yawDeltaDegrees))
            {
                return;
            }

            // Yaw is never wrapped, so it can grow without bound. Only its sin and cos are used
            // here.
            yawRadians += yawDeltaDegrees * Mathf.Deg2Rad;
            UpdateCameraTransform();
        }

        public void ApplyZoom(float zoomDelta)
        {
            if (!isActiveAndEnabled || !CoreLimits.Finite(zoomDelta))
            {
                return;
            }

            // Positive delta zooms in (shorter distance), at 6 units per delta, and the result
            // stays inside [minZoom, maxZoom].
            zoom = Mathf.Clamp(zoom - zoomDelta * 6.0f, minZoom, maxZoom);
            UpdateCameraTransform();
        }

        public void UpdateCameraTransform()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            Camera cam = Camera;
            if (cam == null)
            {
                return;
            }

            float pitchRad = CurrentPitchDegrees * Mathf.Deg2Rad;
            // Zoom is the straight-line distance to the target. At zoom 120 and pitch 55, the
            // offset is about 68.8 horizontal and 98.3 vertical.
            float horizontal = zoom * Mathf.Cos(pitchRad);
            float vertical = zoom * Mathf.Sin(pitchRad);

            Vector3 viewDir = new Vector3(Mathf.Sin(yawRadians), 0.0f, Mathf.Cos(yawRadians));
            // The camera sits behind the target along viewDir and above it, then LookAt aims it at
            // the ground target.
            Vector3 position = groundTarget - viewDir * horizontal + new Vector3(0.0f, vertical, 0.0f);
            cam.transform.position = position;
            cam.transform.LookAt(groundTarget);
        }

        public bool TryScreenToGround(Vector2 screenPosition, out WorldPosition worldPosition)
        {
            worldPosition = default;
            Camera cam = Camera;
            if (cam == null)
            {
                return false;
            }

            Ray ray = cam.ScreenPointToRay(new Vector3(screenPosition.x, screenPosition.y, 0.0f));
            // A ray nearly parallel to the ground never meets the y = 0 plane in a useful place.
            if (Mathf.Abs(ray.direction.y) < 1e-5f)
            {
                return false;
            }

            // t solves origin.y + t * direction.y = 0. A negative t means the plane lies behind
            // the camera.
            float t = -ray.origin.y / ray.direction.y;
            if (t < 0.0f)
            {
                return false;
            }

            Vector3 hit = ray.origin + ray.direction * t;
            double x = hit.x;
            double z = hit.z;
            if (!CoreLimits.Finite(x) || !CoreLimits.Finite(z))
            {
                return false;
            }

            // The hit is not clamped to the map bounds, so callers may get points outside it.
            worldPosition = new WorldPosition(x, 0.0, z);
            return true;
        }

        public bool TryWorldToScreen(WorldPosition worldPosition, out Vector2 screenPosition)
        {
            screenPosition = default;
            Camera cam = Camera;
            if (cam == null || !worldPosition.IsFinite)
            {
                return false;
            }

            Vector3 point = new Vector3((float)worldPosition.X, (float)worldPosition.Y, (float)worldPosition.Z);
            Vector3 viewport = cam.WorldToViewportPoint(point);
            // A point behind the camera (viewport z <= 0) would project to a mirrored, meaningless
            // screen position.
            if (viewport.z <= 0.0f)
            {
                return false;
            }

            Vector3 screen = cam.WorldToScreenPoint(point);
            screenPosition = new Vector2(screen.x, screen.y);
            return true;
        }
    }
}
