using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Debug = UnityEngine.Debug;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Toggleable development performance overlay.
    ///
    /// Three plain rows, always a multi-line block:
    ///   Row 1 — FPS / average frame time / worst frame time (≤ 0.5 s window)
    ///   Row 2 — active graphics tier and render scale
    ///   Row 3 — screen resolution and device pixel ratio
    /// </summary>
    public sealed class PerfOverlay : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key; a stored 1 means the overlay starts visible.
        /// </summary>
        public const string PrefKey = "cc.perfOverlay";
        /// <summary>
        /// Samples cover at least this many seconds of unscaled time and are emitted once per
        /// window, about twice a second.
        /// </summary>
        public const float WindowDuration = 0.5f;

        // Top-right placement constants
        private const float TopMargin = 60f;
        private const float RightMargin = 10f;
        private const float BoxWidth = 280f;
        /// <summary>
        /// Sizes are in the 810-pixel-tall reference space used by OnGUI, which scales them up on
        /// taller screens.
        /// </summary>
        private const float BoxHeight = 60f;

        // ── Runtime state ─────────────────────────────────────────────────
        private bool _visible;

        // ── Sample window ──────────────────────────────────────────────────
        private float _accumulatedTime;
        private int _frameCount;
        private float _worstDt;

        // ── OnGUI cache ──────────────────────────────────────────────────────
        private string _line1 = "";
        private string _line2 = "";
        private string _line3 = "";
        private string _cachedText = "";
        private GUIContent _cachedContent;

        // ── Style cache ────────────────────────────────────────────────────
        private Texture2D _bgTexture;
        private GUIStyle _boxStyle;
        private GUIStyle _labelStyle;

        // ── Public API ───────────────────────────────────────────────────────

        public bool IsVisible => _visible;
        public string Line1 => _line1;
        public string Line2 => _line2;
        public string Line3 => _line3;
        public string CachedText => _cachedText;

        // ── Initialization ─────────────────────────────────────────────────

        private void Awake()
        {
            // Visible overlays render placeholder zero rows until the first full window has
            // elapsed.
            _visible = InitiallyVisible();
            if (_visible)
            {
                RefreshStrings(0f, 0f, 0f);
            }
        }

        /// <summary>
        /// Returns true if the overlay should start visible: WebGL query param or
        /// stored PlayerPrefs value.
        /// </summary>
        public static bool InitiallyVisible()
        {
            // WebGL query param
            try
            {
                // The query check is a substring match, so "perf=1" anywhere in the URL turns the
                // overlay on, including inside "perf=10".
                if (Application.platform == RuntimePlatform.WebGLPlayer)
                {
                    string url = Application.absoluteURL;
                    if (!string.IsNullOrEmpty(url) && url.IndexOf("perf=1", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch { }

            try
            {
                return PlayerPrefs.GetInt(PrefKey, 0) == 1;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Format a single overlay row with InvariantCulture formatting so decimals
        /// never depend on the device regional setting.
        /// FPS: fps (1dp)
        /// avg ms: average frame time in milliseconds (1dp)
        /// worst ms: worst individual frame time in window (1dp)
        /// </summary>
        public static string FormatLine(float fps, float avgMs, float worstMs)
        {
            // InvariantCulture keeps "." as the decimal separator, so 59.94 fps shows as "FPS
            // 59.9" on every locale.
            return string.Format(
                CultureInfo.InvariantCulture,
                "FPS {0:F1}  avg {1:F1} ms  worst {2:F1} ms",
                fps, avgMs, worstMs);
        }

        /// <summary>
        /// Format graphics tier and render scale for Row 2.
        /// </summary>
        public static string FormatTierLine(GraphicsQuality tier, float renderScale)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "Tier {0}  scale {1:F2}",
                tier, renderScale);
        }

        /// <summary>
        /// Format screen resolution and device pixel ratio for Row 3.
        /// </summary>
        public static string FormatScreenLine(int width, int height, float dpi)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "Screen {0}x{1}  DPR {2:F1}",
                width, height, dpi);
        }

        // ── Frame update ──────────────────────────────────────────────────

        private void Update()
        {
            // F9-only input — escape never toggles this overlay
            if (Keyboard.current != null && Keyboard.current.f9Key.wasPressedThisFrame)
            {
                Toggle();
            }

            if (!_visible)
            {
                // Cheap path when hidden: no cost per frame
                return;
            }

            // Accumulate unscaled dt (pause-safe)
            float dt = Time.unscaledDeltaTime;
            _accumulatedTime += dt;
            _frameCount++;

            if (dt > _worstDt)
            {
                _worstDt = dt;
            }

            // Emit a new sample when the window elapses
            if (_accumulatedTime >= WindowDuration)
            {
                float fps = _frameCount > 0 && _accumulatedTime > 0f
                    ? _frameCount / _accumulatedTime
                    : 0f;
                float avgMs = _frameCount > 0
                    ? (_accumulatedTime / _frameCount) * 1000f
                    : 0f;
                float worstMs = _worstDt * 1000f;

                RefreshStrings(fps, avgMs, worstMs);

                _accumulatedTime = 0f;
                _frameCount = 0;
                _worstDt = 0f;
            }
        }

        // ── Toggle / show / hide ───────────────────────────────────────────

        public void Toggle()
        {
            // Toggling always writes the new state to PlayerPrefs, so F9 choices carry over
            // between sessions.
            SetVisible(!_visible, persist: true);
        }

        /// <summary>
        /// Set visibility. When hiding, the accumulated sample buffers are reset
        /// so no spurious first sample is emitted after a hide/show round-trip.
        /// </summary>
        public void SetVisible(bool visible, bool persist = true)
        {
            // Repeating the current state does nothing, so no PlayerPrefs write and no sample
            // reset happen.
            if (_visible == visible)
            {
                return;
            }

            _visible = visible;

            if (persist)
            {
                try
                {
                    PlayerPrefs.SetInt(PrefKey, _visible ? 1 : 0);
                    PlayerPrefs.Save();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[PerfOverlay] Could not persist overlay state: " + ex.Message);
                }
            }

            if (_visible)
            {
                // Showing draws zeros right away instead of stale numbers from before the hide.
                RefreshStrings(0f, 0f, 0f);
            }
            else
            {
                // Reset sample buffers on hide so re-show restarts from clean state
                ResetSampling();
            }
        }

        private void ResetSampling()
        {
            _accumulatedTime = 0f;
            _frameCount = 0;
            _worstDt = 0f;
        }

        // ── String refresh ──────────────────────────────────────────────────

        private void RefreshStrings(float fps, float avgMs, float worstMs)
        {
            // Query current render scale from the active URP asset
            UniversalRenderPipelineAsset urpAsset =
                GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            float renderScale = urpAsset != null ? urpAsset.renderScale : 1.0f;

            float dpi = Screen.dpi;
            // Screen.dpi returns 0 when it is unknown, so the ratio falls back to 1. Otherwise 96
            // dpi counts as ratio 1; 192 dpi gives 2.0.
            float devicePixelRatio = dpi > 0f ? (float)Math.Round(dpi / 96.0f, 1) : 1.0f;

            _line1 = FormatLine(fps, avgMs, worstMs);
            _line2 = FormatTierLine(RenderQualityController.CurrentTier, renderScale);
            _line3 = FormatScreenLine(Screen.width, Screen.height, devicePixelRatio);

            _cachedText = _line1 + "\n" + _line2 + "\n" + _line3;
            // The content is built once per sample so OnGUI allocates nothing per call.
            _cachedContent = new GUIContent(_cachedText);
        }

        // ── Style helpers ──────────────────────────────────────────────────

        private void EnsureStyles()
        {
            // Styles are built lazily inside OnGUI because GUI.skin can only be read there.
            if (_boxStyle != null && _labelStyle != null && _bgTexture != null)
            {
                return;
            }

            if (_bgTexture == null)
            {
                _bgTexture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _bgTexture.name = "[PerfOverlay_Bg]";
                // DontSave keeps the runtime texture out of scenes; it is freed in OnDestroy.
                _bgTexture.hideFlags = HideFlags.DontSave;
                _bgTexture.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.72f));
                _bgTexture.Apply();
            }

            if (_boxStyle == null)
            {
                _boxStyle = new GUIStyle(GUI.skin.box)
                {
                    normal = { background = _bgTexture }
                };
            }

            if (_labelStyle == null)
            {
                _labelStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 11,
                    fontStyle = FontStyle.Normal,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = false,
                    normal = { textColor = new Color(0.92f, 0.92f, 0.92f, 1f) }
                };
            }
        }

        // ── OnGUI ───────────────────────────────────────────────────────────

        private void OnGUI()
        {
            if (!_visible)
            {
                return;
            }

            EnsureStyles();

            // UI grows with screen height relative to 810 px but never shrinks; at 1620 px tall
            // the scale is 2.
            float scale = Mathf.Max(1f, Screen.height / 810f);
            Matrix4x4 previousMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));

            // Width is divided by the scale so the box stays right-aligned in the scaled space; on
            // narrow screens it is pinned to the left edge.
            float scaledWidth = Screen.width / scale;
            float right = Mathf.Max(0f, scaledWidth - BoxWidth - RightMargin);
            float top = TopMargin;

            GUI.Box(new Rect(right, top, BoxWidth, BoxHeight), GUIContent.none, _boxStyle);
            GUI.Label(new Rect(right + 8f, top + 5f, BoxWidth - 16f, BoxHeight - 10f),
                      _cachedContent ?? GUIContent.none, _labelStyle);

            // The matrix is restored so later OnGUI drawing by other components is not scaled.
            GUI.matrix = previousMatrix;
        }

        // ── Lifecycle ─────────────────────────────────────────────────────────

        private void OnDestroy()
        {
            if (_bgTexture != null)
            {
                Destroy(_bgTexture);
                _bgTexture = null;
            }
            _boxStyle = null;
            _labelStyle = null;
        }
    }
}
