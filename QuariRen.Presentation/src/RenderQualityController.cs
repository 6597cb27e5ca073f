/*
 * Chooses a concrete graphics tier from the user's stored or given choice and applies it to
 * Unity's quality level, the camera's URP settings, a global volume that mutes bloom and vignette,
 * the frame rate cap and the pipeline's shadow distance. The static helpers are pure mappings from
 * tier or platform to settings, so they can be called without an instance. Initialize must run
 * first to bind the camera and apply the stored preference. Every later SetTier reapplies all
 * settings and raises TierChanged. LateUpdate then keeps the shadow distance following the camera
 * zoom. The original distance of each pipeline asset touched is remembered and restored on a tier
 * change or destruction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace QuariRen.Presentation {
    /// <summary>
    /// Owns the effective graphics tier: intent + persistence, classification, and the
    /// runtime camera/pipeline configuration the tier implies.
    /// • Low    — HDR off, no post AA, runtime override disables bloom/vignette,
    ///            shadow distance capped at 120 m;
    /// • Medium — FXAA, shadow distance capped at 220 m;
    /// • High   — SMAA (FXAA on WebGL), shadow distance capped at 320 m.
    /// Persisted key <c>cc.graphicsTier</c> stores the user intent.
    /// </summary>
    public sealed class RenderQualityController : MonoBehaviour {
        /// <summary>
        /// Stores the requested tier as an int, so Auto is saved as Auto and resolved again on each
        /// load.
        /// </summary>
        public const string PrefKey = "cc.graphicsTier";

        /// <summary>QualitySettings.names indices per tier.</summary>
        public const int LowLevel = 1;

        public const int MediumLevel = 3;
        public const int HighLevel = 5;

        /// <summary>
        /// The shadow distance is zoom × 1.6, clamped between MinShadowDistance and the tier's
        /// maximum.
        /// </summary>
        public const float ShadowZoomFactor = 1.6f;
        public const float MinShadowDistance = 80f;
        /// <summary>
        /// LateUpdate rewrites the pipeline asset only when the desired distance differs from the
        /// last written one by at least this many units.
        /// </summary>
        public const float ShadowWriteThreshold = 10f;
        /// <summary>
        /// Priority of the Low override volume. It takes precedence over global volumes with a
        /// lower priority.
        /// </summary>
        public const float LowOverridePriority = 20f;

        /// <summary>UI intent (set via SetTier, possibly Auto).</summary>
        public GraphicsQuality Requested { get; private set; }

        /// <summary>Concrete tier in effect (never Auto).</summary>
        public GraphicsQuality Effective { get; private set; } = GraphicsQuality.Medium;

        /// <summary>
        /// Raised at the end of every SetTier with the effective tier, even when that tier did not
        /// change.
        /// </summary>
        public event Action<GraphicsQuality> TierChanged;

        /// <summary>Maximum shadow distance per tier.</summary>
        public static float MaxShadowDistance(GraphicsQuality tier) {
            switch (tier) {
                case GraphicsQuality.Low:return 120f;
                case GraphicsQuality.High:return 320f;
                default:return 220f;
            }
        }

        /// <summary>Shadow distance that follows the camera zoom, clamped to the tier's range.</summary>
        public static float ShadowDistanceForZoom(float zoom, GraphicsQuality tier) {
            // A non-finite zoom is treated as 120. Examples: zoom 100 on Medium gives 160. Zoom 30
            // gives 48, which is raised to 80. Zoom 250 on High gives 400, which is capped at 320.
            if (float.IsNaN(zoom) || float.IsInfinity(zoom)) zoom = 120f;
            return Mathf.Clamp(zoom * ShadowZoomFactor, MinShadowDistance, MaxShadowDistance(tier));
        }

        /// <summary>QualitySettings level for a tier.</summary>
        public static int QualityLevelFor(GraphicsQuality tier) {
            switch (tier) {
                case GraphicsQuality.Low:return LowLevel;
                case GraphicsQuality.High:return HighLevel;
                default:return MediumLevel;
            }
        }

        /// <summary>Platform/hardware classification ignoring user intent
        /// (unit-testable; no Application.platform reads): phones → Low, WebGL → Medium,
        /// other desktops → High; mobile devices always Low.</summary>
        public static GraphicsQuality ResolveAuto(
            RuntimePlatform platform,
            bool isMobileDevice) {
            switch (platform) {
                case RuntimePlatform.IPhonePlayer:
                case RuntimePlatform.Android:
                    return GraphicsQuality.Low;
                case RuntimePlatform.WebGLPlayer:
                    // Mobile browsers fall to Low, and desktop browsers stop at Medium.
                    return isMobileDevice ? GraphicsQuality.Low : GraphicsQuality.Medium;
                default:
                    return isMobileDevice ? GraphicsQuality.Low : GraphicsQuality.High;
            }
        }

        /// <summary>No tier currently disables post-processing.</summary>
        public static bool PostProcessingEnabled(GraphicsQuality tier) { return true; }

        /// <summary>30 FPS for Low on phones and mobile devices, 60 FPS for other phone
        /// tiers; -1 leaves the platform default.</summary>
        public static int TargetFrameRateFor(
            RuntimePlatform platform,
            bool isMobileDevice,
            GraphicsQuality tier) {
            bool phone = platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
            // Example: a WebGL build on a mobile device at Low gets 30. The same device at Medium
            // is not a phone platform, so it gets -1.
            if ((phone || isMobileDevice) && tier == GraphicsQuality.Low) {
                return 30;
            }
            if (phone) {
                return 60;
            }
            return -1;
        }

        // ---- runtime configuration ----
        private Volume _lowOverride;
        private RtsCamera _rtsCamera;
        private Camera _camera;
        private static VolumeProfile lowOverrideProfile;
        /// <summary>
        /// The smallest clamped distance is 80, which is never within the write threshold of -1. So
        /// the first check after a reset always writes.
        /// </summary>
        private float _lastWrittenShadow = -1f;
        /// <summary>
        /// Holds the value each pipeline asset had before this controller first wrote its shadow
        /// distance. It is recorded once per asset until restored.
        /// </summary>
        private readonly Dictionary<UniversalRenderPipelineAsset, float> _originalShadow =
            new Dictionary<UniversalRenderPipelineAsset, float>();

        /// <summary>Runtime override for Low: bloom and vignette intensity forced to zero.
        /// Created once at runtime, never an authored asset.</summary>
        public static VolumeProfile LowTierOverrideProfile {
            get {
                if (lowOverrideProfile != null) return lowOverrideProfile;
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                profile.name = "CC_LowTierOverride (runtime)";
                // DontSave keeps the runtime profile out of saved scenes and assets. It is cached
                // in a static field, so every controller shares it.
                profile.hideFlags = HideFlags.DontSave;
                var bloom = profile.Add<UnityEngine.Rendering.Universal.Bloom>(true);
                bloom.intensity.Override(0f);
                var vignette = profile.Add<UnityEngine.Rendering.Universal.Vignette>(true);
                vignette.intensity.Override(0f);
                lowOverrideProfile = profile;
                return lowOverrideProfile;
            }
        }

        /// <summary>
        /// Set by SetTier to the last controller that applied a tier. It is cleared only when that
        /// same controller is destroyed.
        /// </summary>
        public static RenderQualityController Current { get; private set; }

        /// <summary>Global effective tier, readable without a component reference. Never
        /// returns Auto.</summary>
        public static GraphicsQuality CurrentTier {
            get {
                return Current != null ? Current.Effective : GraphicsQuality.Medium;
            }
        }

        public void Initialize(RtsCamera rtsCamera) {
            _rtsCamera = rtsCamera;
            // Without an RtsCamera the main camera is configured, and the shadow distance uses a
            // fixed zoom of 120.
            _camera = rtsCamera != null ? rtsCamera.Camera : Camera.main;
            // persist is false so the value that was just read is not written back.
            SetTier(LoadPreference(), persist: false);
        }

        public void SetTier(GraphicsQuality requested, bool persist = true) {
            // Values outside the enum, such as an arbitrary cast int, fall back to Auto.
            if (!System.Enum.IsDefined(typeof(GraphicsQuality), requested)) {
                requested = GraphicsQuality.Auto;
            }
            Requested = requested;
            Effective = requested == GraphicsQuality.Auto
                ? ResolveAuto(
                    Application.platform,
                    Application.isMobilePlatform)
                : requested;

            // Original shadow distances are put back before the quality level changes. An asset
            // that stops being current keeps its authored value, and the forced write below
            // records the new asset's original value.
            RestoreShadowDistances();
            int level = QualityLevelFor(Effective);
            // The level is applied only if it exists in this project's quality list and differs
            // from the current one. The true argument also applies the settings that are costly to
            // change.
            if (level >= 0 && level < QualitySettings.names.Length &&
                QualitySettings.GetQualityLevel() != level) {
                QualitySettings.SetQualityLevel(level, true);
            }
            Current = this;

            ConfigureCamera();
            ConfigureLowOverride();
            Application.targetFrameRate = TargetFrameRateFor(
                Application.platform,
                Application.isMobilePlatform,
                Effective);
            // Reset together with force, so the new tier's clamp is written at once even if the
            // distance barely changed.
            _lastWrittenShadow = -1f;
            UpdateShadowDistance(force: true);

            if (persist) {
                try {
                    // Saves the request, not the resolved tier, so Auto is resolved again on
                    // whatever platform loads it.
                    PlayerPrefs.SetInt(PrefKey, (int)requested);
                    PlayerPrefs.Save();
                } catch (Exception e) {
                    Debug.LogWarning("[CC Render] Could not persist graphics tier: " + e.Message);
                }
            }
            Debug.Log(string.Format(
                "[CC Render] Graphics tier requested={0} effective={1} quality={2}",
                Requested, Effective,
                QualitySettings.names[QualitySettings.GetQualityLevel()]));
            TierChanged?.Invoke(Effective);
        }

        /// <summary>Reads the persisted intent (default Auto). Unknown stored values and
        /// read failures decode to Auto.</summary>
        public static GraphicsQuality LoadPreference() {
            try {
                // A missing key yields 0, which is decoded like any stored value.
                int stored = PlayerPrefs.GetInt(PrefKey, 0);
                return System.Enum.IsDefined(typeof(GraphicsQuality), stored)
                    ? (GraphicsQuality)stored
                    : GraphicsQuality.Auto;
            } catch {
                return GraphicsQuality.Auto;
            }
        }

        private void ConfigureCamera() {
            if (_camera == null) return;
            var data = _camera.GetUniversalAdditionalCameraData();
            if (data == null) return;

            bool allowPostProcessing = PostProcessingEnabled(Effective);
            data.renderPostProcessing = allowPostProcessing;

            _camera.allowHDR = Effective != GraphicsQuality.Low;
            // MSAA is always off. Antialiasing comes only from the post-processing mode chosen
            // below.
            _camera.allowMSAA = false;

            // SMAA on High except WebGL, FXAA otherwise, none on Low.
            bool smaaAllowed = Application.platform != RuntimePlatform.WebGLPlayer;
            // Examples: High on desktop gets SMAA, High on WebGL gets FXAA, Medium gets FXAA and
            // Low gets none.
            data.antialiasing = Effective == GraphicsQuality.High && smaaAllowed
                ? AntialiasingMode.SubpixelMorphologicalAntiAliasing
                : Effective != GraphicsQuality.Low
                    ? AntialiasingMode.FastApproximateAntialiasing
                    : AntialiasingMode.None;
            data.renderShadows = true;
        }

        private void ConfigureLowOverride() {
            bool useLow = Effective == GraphicsQuality.Low;
            // The volume is created only the first time Low is applied. After that it is kept and
            // only enabled or disabled.
            if (!useLow && _lowOverride == null) return;
            if (_lowOverride == null) {
                var go = new GameObject("[LowTierOverride]");
                go.transform.SetParent(transform, false);
                _lowOverride = go.AddComponent<Volume>();
                _lowOverride.isGlobal = true;
                _lowOverride.priority = LowOverridePriority;
                _lowOverride.sharedProfile = LowTierOverrideProfile;
            }
            _lowOverride.enabled = useLow;
        }

        private void LateUpdate() {
            // Runs every frame. The threshold check inside keeps most frames from writing to the
            // pipeline asset.
            UpdateShadowDistance(force: false);
        }

        private void UpdateShadowDistance(bool force) {
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (asset == null) return;

            float desired = ShadowDistanceForZoom(
                _rtsCamera != null ? _rtsCamera.CurrentZoom : 120f,
                Effective);
            // Example: a last written value of 160 and a desired value of 168 skip the write,
            // while a desired value of 171 writes.
            if (!force && Mathf.Abs(desired - _lastWrittenShadow) < ShadowWriteThreshold) {
                return;
            }

            // Only the first write to each asset records its original value, so later writes
            // cannot replace it with this controller's own value.
            if (!_originalShadow.ContainsKey(asset)) {
                _originalShadow[asset] = asset.shadowDistance;
            }
            asset.shadowDistance = desired;
            _lastWrittenShadow = desired;
        }

        private void RestoreShadowDistances() {
            foreach (var kv in _originalShadow) {
                if (kv.Key != null) kv.Key.shadowDistance = kv.Value;
            }
            // Cleared so that the next write records the asset's current value as the original.
            _originalShadow.Clear();
        }

        private void OnDestroy() {
            // Only the registered controller clears Current, so destroying any other instance
            // leaves Current pointing at the active one.
            if (Current == this) Current = null;
            RestoreShadowDistances();
        }
    }
}
