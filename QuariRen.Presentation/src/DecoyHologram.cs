/*
 * Turns a unit's visuals into a see-through tinted hologram and tags it with a floating label.
 * Apply replaces every material slot on the mesh and skinned renderers under the root with one
 * lazily built shared material, skipping children whose names start with TeamRing. It then adds
 * DecoyBadge, whose presence also blocks a second Apply on the same root. DecoyBadge builds its
 * TextMesh label in Awake and turns it toward the main camera in each LateUpdate.
 */
using UnityEngine;

namespace QuariRen.Presentation
{
    public static class DecoyHologram
    {
        /// <summary>
        /// Alpha 0.55 is what lets the fill show through once the material is set up for alpha
        /// blending. It is written to whichever of _BaseColor or _Color the shader has.
        /// </summary>
        public static readonly Color Tint = new Color(0.45f, 0.85f, 1f, 0.55f);

        static Material hologram;
        public static Material SharedMaterial
        {
            get
            {
                if (hologram != null) return hologram;
                var shader = Shader.Find("Universal Render Pipeline/Unlit") ??
                             Shader.Find("Unlit/Color");
                hologram = new Material(shader)
                {
                    name = "CC_DecoyHologram",
                    hideFlags = HideFlags.DontSave
                };
                // URP reads _Surface 1 as transparent and _Blend 0 as alpha blending. The property
                // checks let the built-in fallback shader skip them.
                if (hologram.HasProperty("_Surface")) hologram.SetFloat("_Surface", 1f);
                if (hologram.HasProperty("_Blend")) hologram.SetFloat("_Blend", 0f);
                hologram.SetOverrideTag("RenderType", "Transparent");
                hologram.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                hologram.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // With depth writes off and render queue 3000, the hologram draws after opaque
                // geometry, and its own overlapping parts don't hide each other.
                hologram.SetInt("_ZWrite", 0);
                hologram.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                hologram.renderQueue = 3000;
                if (hologram.HasProperty("_BaseColor")) hologram.SetColor("_BaseColor", Tint);
                if (hologram.HasProperty("_Color")) hologram.SetColor("_Color", Tint);
                return hologram;
            }
        }

        public static void Apply(GameObject root)
        {
            // The badge doubles as a done flag, so calling Apply twice on one root leaves it
            // unchanged.
            if (root == null || root.GetComponent<DecoyBadge>() != null) return;

            var mat = SharedMaterial;
            foreach (var r in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Objects whose names start with TeamRing keep their team colour; that prefix
                // matches the name TeamRingVisual.Create gives its rings.
                if (r == null || r.gameObject.name.StartsWith("TeamRing")) continue;
                // sharedMaterials hands back a copy of the array, so the filled array must be
                // assigned back for the change to take effect.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Skinned (infantry) forms get the same fill so a decoy squad looks
            // identical to the real thing -- anything less is a tell.
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                r.sharedMaterials = mats;
            }
            root.AddComponent<DecoyBadge>();
        }
    }

    /// <summary>
    /// Small "[DECOY]" tag floating over a decoy, turned towards the main camera.
    ///
    /// The tag is built in code (a TextMesh) so the decoy needs no prefab
    /// surgery and no asset references -- `Resources.GetBuiltinResource("LegacyRuntime.ttf")`
    /// gives a font without pinning a .ttf GUID that a rebuild could lose.
    /// </summary>
    public sealed class DecoyBadge : MonoBehaviour
    {
        Transform label;

        void Awake()
        {
            var go = new GameObject("DecoyBadge");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 5.2f, 0f);

            var t = go.AddComponent<TextMesh>();
            t.text = "[DECOY]";
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.characterSize = 0.32f;
            t.fontSize = 48;
            t.fontStyle = FontStyle.Bold;
            t.color = new Color(0.55f, 0.9f, 1f, 1f);

            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var mr = go.GetComponent<MeshRenderer>();
            if (font != null)
            {
                t.font = font;
                // The renderer's material has to come from the font so that the glyph texture
                // matches the text mesh.
                if (mr != null) mr.sharedMaterial = font.material;
            }
            if (mr != null) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            label = go.transform;
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (label == null || cam == null) return;
            // Forward points from the camera to the label, which is the way a TextMesh must face
            // to read unmirrored. Passing the camera's up keeps the text level with the screen.
            label.rotation = Quaternion.LookRotation(
                label.position - cam.transform.position, cam.transform.up);
        }
    }
}
