/*
 * Scrolls the sun light's cookie texture to suggest drifting cloud shadows. Awake caches the light
 * and its URP additional data and adopts any cookie already on the light. Update resolves the
 * quality tier each frame, attaches or removes the cookie only when the wanted state changes, and
 * advances a wrapped offset while the cookie is on.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Slow cookie drift on the directional sun. Presentation only.
    /// </summary>
    [RequireComponent(typeof(Light))]
    public sealed class CloudShadows : MonoBehaviour
    {
        [SerializeField] private float cookieSize = 420f;
        [SerializeField] private Vector2 windStudsPerSecond = new Vector2(2.6f, 1.1f);
        [SerializeField] private Texture2D? cookie;
        private Light? _light;
        private UniversalAdditionalLightData? _data;
        private Vector2 _offset;
        private bool _applied;

        public Texture2D? Cookie => cookie;

        public bool Active => _applied;

        public static bool EnabledFor(GraphicsQuality tier)
        {
            return tier != GraphicsQuality.Low;
        }

        private void Awake()
        {
            _light = GetComponent<Light>();
            _data = LightExtensions.GetUniversalAdditionalLightData(_light);
            // A serialized cookie wins; otherwise the light's existing 2D cookie is kept so it can
            // be restored after being switched off.
            if (cookie == null && _light.cookie is Texture2D assigned) cookie = assigned;
            _applied = _light.cookie != null;
        }

        private void Update()
        {
            GraphicsQuality tier;
            var overrideTier = MapDecorRenderer.TierOverride;
            // The decor renderer's tier override, when set, wins over the render quality
            // controller's tier.
            tier = overrideTier != null ? overrideTier.Value : RenderQualityController.CurrentTier;
            // Auto is treated as Medium, which keeps the shadows on.
            if (tier == GraphicsQuality.Auto) tier = GraphicsQuality.Medium;

            var want = cookie != null && EnabledFor(tier);
            // The cookie and its size are written only when the wanted state changes, not every
            // frame.
            if (want != _applied)
            {
                _light!.cookie = want ? cookie : null;
                if (_data != null) _data.lightCookieSize = new Vector2(cookieSize, cookieSize);
                _applied = want;
            }
            if (!want || _data == null) return;

            _offset += windStudsPerSecond * Time.deltaTime;
            // The offset wraps into [0, cookieSize), so 421 on a 420 cookie becomes 1 and the
            // value never grows without bound.
            _offset = new Vector2(Mathf.Repeat(_offset.x, cookieSize), Mathf.Repeat(_offset.y, cookieSize));
            _data.lightCookieOffset = _offset;
        }
    }
}
