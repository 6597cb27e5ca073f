using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Distance-falloff screen shake for heavy hits. Never edits the camera rig's own state:
    /// each frame it re-applies the rig's camera transform through RtsCamera.UpdateCameraTransform()
    /// and then offsets only the camera's position and rotation, restoring the rig pose when the
    /// shake ends.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CameraShake : MonoBehaviour
    {
        /// <summary>PlayerPrefs key for the user-facing enable toggle.</summary>
        public const string PrefKey = "cc.cameraShake";

        /// <summary>Trauma units drained per second (full shake lasts ~0.6s).</summary>
        public const float TraumaDecayPerSecond = 1.6f;

        /// <summary>Sources at or beyond this ground distance cause no shake.</summary>
        public const float MaxDistance = 140f;

        /// <summary>
        /// Inside 40 units a hit shakes at full strength; the shake fades linearly to zero at
        /// MaxDistance.
        /// </summary>
        private const float FullIntensityRadius = 40f;
        private const float NoiseFrequency = 22f;
        private const float MaxRotationDegrees = 1.2f;

        public static CameraShake Instance { get; private set; }

        /// <summary>Current 0..1 trauma; decays toward zero.</summary>
        public float Trauma => _trauma;

        /// <summary>True when the user preference allows shake (effects still decay off when false).</summary>
        public bool IsEnabled => _enabled;

        private RtsCamera? _rts;
        private Camera? _camera;
        private float _trauma;
        private float _seed;
        private bool _enabled;
        private bool _applied;

        /// <summary>
        /// A random seed per instance keeps separate shakes from tracing the same noise path.
        /// </summary>
        private void Awake()
        {
            _seed = Random.Range(0f, 4096f);
        }

        private void OnEnable()
        {
            Instance = this;
            _enabled = PlayerPrefs.GetInt(PrefKey, 1) != 0;
        }

        /// <summary>
        /// Puts the rig's pose back so a shake cut short does not leave the camera offset.
        /// </summary>
        private void OnDisable()
        {
            if (Instance == this) Instance = null;
            if (_applied)
            {
                _applied = false;
                if (_rts != null) _rts.UpdateCameraTransform();
            }
        }

        /// <summary>
        /// Auto and any unlisted tier fall back to the Medium amplitude.
        /// </summary>
        public static float AmplitudeFor(GraphicsQuality tier)
        {
            switch (tier)
            {
                case GraphicsQuality.High: return 1f;
                case GraphicsQuality.Medium: return 0.7f;
                case GraphicsQuality.Low: return 0.4f;
                default: return 0.7f;
            }
        }

        /// <summary>Persists the user preference and applies it to the running instance (if any).</summary>
        public static void SetEnabled(bool on)
        {
            PlayerPrefs.SetInt(PrefKey, on ? 1 : 0);
            PlayerPrefs.Save();
            var instance = Instance;
            if (instance != null) instance._enabled = on;
        }

        /// <summary>Wire the camera rig (may be null) for the final transform re-apply.</summary>
        public void Bind(RtsCamera? rts)
        {
            // Before switching rigs, the old rig's camera is restored if a shake offset is still
            // applied.
            if (_applied && _rts != null) _rts.UpdateCameraTransform();
            _applied = false;
            _rts = rts;
            _camera = rts != null ? rts.Camera : null;
        }

        /// <summary>Adds distance-scaled trauma from a world position; ignored beyond MaxDistance.</summary>
        public void AddTrauma(float amount, Vector3 worldPosition)
        {
            if (!IsFinite(amount)) return;
            var scale = 1f;
            if (_rts != null)
            {
                var focus = _rts.GroundTarget;
                var dx = worldPosition.x - focus.x;
                var dz = worldPosition.z - focus.z;
                // The distance is measured on the ground plane (x,z) from the rig's ground target;
                // height is ignored.
                scale = Falloff(Mathf.Sqrt(dx * dx + dz * dz));
            }
            AddTraumaInternal(amount * scale);
        }

        /// <summary>Adds trauma at the camera's focus (no falloff).</summary>
        public void AddTrauma(float amount)
        {
            if (!IsFinite(amount)) return;
            AddTraumaInternal(amount);
        }

        /// <summary>Fresh-match reset: drop any stale shake so a new battle starts steady.</summary>
        public void ResetShake()
        {
            _trauma = 0f;
            if (_applied)
            {
                _applied = false;
                if (_rts != null) _rts.UpdateCameraTransform();
            }
        }

        /// <summary>Distance falloff factor in [0,1]: full inside the radius, 0 at/after MaxDistance.</summary>
        public static float Falloff(float distance)
        {
            if (float.IsNaN(distance)) return 0f;
            if (distance <= FullIntensityRadius) return 1f;
            if (distance >= MaxDistance) return 0f;
            // Example: 90 units away gives 1 - 50/100 = 0.5.
            return 1f - (distance - FullIntensityRadius) / (MaxDistance - FullIntensityRadius);
        }

        /// <summary>One decay step; clamps at zero.</summary>
        public static float Decay(float trauma, float dt)
        {
            return Mathf.Max(0f, trauma - TraumaDecayPerSecond * dt);
        }

        private void LateUpdate()
        {
            if (_rts == null) return;
            if (_camera == null) _camera = _rts.Camera;
            if (_camera == null) return;

            // Unscaled time lets the shake still decay while the game is paused or slowed.
            _trauma = Decay(_trauma, Time.unscaledDeltaTime);

            if (!_enabled || _trauma <= 0f)
            {
                if (_applied)
                {
                    _applied = false;
                    _rts.UpdateCameraTransform();
                }
                return;
            }

            // The rig transform is re-applied first so offsets never pile up from frame to frame;
            // this frame's offset sits on a fresh pose.
            _rts.UpdateCameraTransform();
            var amplitude = AmplitudeFor(ResolveTier());
            // Squaring trauma makes small hits subtle. Trauma 0.5 gives a quarter of the full
            // amplitude.
            var squared = _trauma * _trauma;
            var positionMax = amplitude * squared;
            var rotationMax = MaxRotationDegrees * amplitude * squared;
            var t = Time.unscaledTime * NoiseFrequency;
            // Each axis reads the same time but a different Perlin row, so the four offsets move
            // independently.
            var offsetRight = BipolarNoise(_seed + t, 0.137f) * positionMax;
            var offsetUp = BipolarNoise(_seed + t, 11.731f) * positionMax;
            var rotX = BipolarNoise(_seed + t, 23.917f) * rotationMax;
            var rotZ = BipolarNoise(_seed + t, 37.433f) * rotationMax;

            var transform = _camera.transform;
            transform.position += transform.right * offsetRight + transform.up * offsetUp;
            transform.rotation *= Quaternion.Euler(rotX, 0f, rotZ);
            _applied = true;
        }

        private static GraphicsQuality ResolveTier()
        {
            var current = RenderQualityController.Current;
            return current != null ? current.Effective : GraphicsQuality.Auto;
        }

        private static float BipolarNoise(float x, float y)
        {
            return Mathf.Clamp(Mathf.PerlinNoise(x, y) * 2f - 1f, -1f, 1f);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void AddTraumaInternal(float amount)
        {
            // Trauma is clamped to 0..1; a negative amount can lower it.
            if (amount == 0f) return;
            _trauma = Mathf.Clamp01(_trauma + amount);
        }
    }
}
