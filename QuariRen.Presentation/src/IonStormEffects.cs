using UnityEngine;
using UnityEngine.Rendering;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Screen-space ion storm feedback over the RTS camera: a blue tint with a darker vignette
    /// at the edges and a static flicker, faded in when a storm starts and out when it ends.
    /// It is a quad held just in front of the bound camera; view only.
    /// </summary>
    public sealed class IonStormEffects : MonoBehaviour
    {
        private const float FadeSeconds = 1.5f;
        private const float MaxAlpha = 0.35f;
        private const int VignetteSize = 64;
        private static readonly Color StormTint = new Color(0.35f, 0.45f, 1f, 1f);

        private Camera boundCamera;
        private GameObject overlay;
        private Renderer overlayRenderer;
        private Material overlayMaterial;
        private Texture2D vignette;
        private bool storm;
        private float level;

        /// <summary>Builds the (hidden) overlay in front of the camera; null binds nothing.</summary>
        public void Bind(Camera camera)
        {
            ReleaseOverlay();
            boundCamera = camera;
            if (camera == null) return;
            overlay = GameObject.CreatePrimitive(PrimitiveType.Quad);
            overlay.name = "IonStormOverlay";
            // The quad's collider would catch clicks meant for the map.
            RockBounds.StripColliders(overlay);
            overlay.transform.SetParent(camera.transform, false);
            overlayMaterial = MarkerMaterials.Create("IonStormOverlay (owned)", Color.clear, 50);
            overlayMaterial.mainTexture = vignette = CreateVignette();
            if (overlayMaterial.HasProperty("_BaseMap")) overlayMaterial.SetTexture("_BaseMap", vignette);
            overlayRenderer = overlay.GetComponent<Renderer>();
            overlayRenderer.sharedMaterial = overlayMaterial;
            overlayRenderer.shadowCastingMode = ShadowCastingMode.Off;
            overlayRenderer.receiveShadows = false;
            overlayRenderer.enabled = false;
        }

        /// <summary>Called on each storm edge: true fades the overlay in, false fades it out.</summary>
        public void SetActive(bool active)
        {
            storm = active;
        }

        /// <summary>A new match starts with no storm and the overlay hidden at once.</summary>
        public void ResetMatchLifecycle()
        {
            storm = false;
            level = 0f;
            if (overlayRenderer != null) overlayRenderer.enabled = false;
        }

        private void LateUpdate()
        {
            if (overlayRenderer == null || boundCamera == null) return;
            level = Mathf.MoveTowards(level, storm ? 1f : 0f, Time.unscaledDeltaTime / FadeSeconds);
            bool shown = level > 0.001f;
            if (overlayRenderer.enabled != shown) overlayRenderer.enabled = shown;
            if (!shown) return;

            // Fitted every frame so a zoom (field of view) or resize keeps the screen covered.
            float distance = boundCamera.nearClipPlane + 0.01f;
            float height = 2f * distance * (float)System.Math.Tan(boundCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
            overlay.transform.localPosition = new Vector3(0f, 0f, distance);
            overlay.transform.localRotation = Quaternion.identity;
            overlay.transform.localScale = new Vector3(height * aspect * 1.05f, height * 1.05f, 1f);

            // Static: the strength jitters a little every frame.
            Color c = StormTint;
            c.a = MaxAlpha * level * (0.85f + 0.15f * Random.value);
            overlayMaterial.color = c;
            if (overlayMaterial.HasProperty("_BaseColor")) overlayMaterial.SetColor("_BaseColor", c);
        }

        private void OnDestroy()
        {
            ReleaseOverlay();
        }

        private void ReleaseOverlay()
        {
            if (overlay != null) Destroy(overlay);
            if (overlayMaterial != null) Destroy(overlayMaterial);
            if (vignette != null) Destroy(vignette);
            overlay = null;
            overlayRenderer = null;
            overlayMaterial = null;
            vignette = null;
            boundCamera = null;
        }

        // White with alpha a quarter strong at the centre, rising to full at the edges.
        private static Texture2D CreateVignette()
        {
            var tex = new Texture2D(VignetteSize, VignetteSize, TextureFormat.RGBA32, false)
            {
                name = "IonStormVignette (owned)",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            var pixels = new Color32[VignetteSize * VignetteSize];
            float centre = (VignetteSize - 1) * 0.5f;
            for (int y = 0; y < VignetteSize; y++)
            {
                for (int x = 0; x < VignetteSize; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(centre, centre)) / centre;
                    float a = Mathf.Lerp(0.25f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.3f) / 0.7f)));
                    pixels[y * VignetteSize + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }
    }
}
