using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// One low-poly team ring: a translucent flat annulus that lies
    /// on the terrain around a unit or building.
    ///
    /// One shared mesh serves every ring; the per-spawn scale lives on the
    /// transform and the tint is applied by the caller, so creating a new
    /// ring never rebakes vertices. A separate building mesh uses a wider
    /// rim so a structure footprint reads differently from a unit ring.
    /// </summary>
    public static class TeamRingVisual
    {
        /// <summary>
        /// Inner radius of the annulus (metres at scale = 1). Annulus
        /// width = Outer − Inner = 0.14 m.
        /// </summary>
        public const float InnerRadius = 0.86f;
        /// <summary>
        /// With InnerRadius 0.86 a unit ring is 0.14 m wide at scale 1; a 4 m ring scales this by
        /// 2, to 0.28 m.
        /// </summary>
        public const float OuterRadius = 1.0f;
        public const int Segments = 48;

        /// <summary>
        /// Team colour alpha for unit rings. Building rings use a lighter
        /// 0.32.
        /// </summary>
        public const float Alpha = 0.55f;
        public const float BuildingAlpha = 0.32f;

        /// <summary>Y nudge above the local terrain surface.</summary>
        public const float GroundOffset = 0.06f;

        private static Mesh mesh;
        private static Mesh buildingMesh;
        private static Material material;
        private static Material trailMaterial;

        /// <summary>
        /// Inner radius of the building annulus; with OuterRadius it gives
        /// a rim for structures. One shared 64-segment mesh covers every
        /// building type.
        /// </summary>
        public const float BuildingInnerRadius = 0.955f;

        /// <summary>
        /// 64 segments with inner 0.955 gives a 0.045 m rim at scale 1, thinner and smoother than a
        /// unit ring.
        /// </summary>
        public static Mesh BuildingMesh => buildingMesh != null
            ? buildingMesh
            : (buildingMesh = BuildMesh(64, BuildingInnerRadius, OuterRadius));

        /// <summary>Shared 48-segment low-poly annulus mesh, lazily
        /// constructed on first use.</summary>
        public static Mesh SharedMesh => mesh != null ? mesh : (mesh = BuildMesh(Segments, InnerRadius, OuterRadius));

        /// <summary>Shared alpha-blended trail material. Created lazily
        /// from the first shader found; returns &lt;c&gt;null&lt;/c&gt; if
        /// none of them is available.</summary>
        public static Material TrailMaterial
        {
            get
            {
                if (trailMaterial != null) return trailMaterial;
                var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                          ?? Shader.Find("Sprites/Default")
                          ?? Shader.Find("Particles/Standard Unlit");
                // Returns null and builds nothing, so every later call tries the lookup again.
                if (shader == null) return null;
                trailMaterial = new Material(shader)
                {
                    name = "CC_Trail (shared)",
                    hideFlags = HideFlags.DontSave
                };
                var mat = trailMaterial;
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
                if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
                if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
                // No culling, so both faces draw whichever way the trail twists.
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.SetOverrideTag("RenderType", "Transparent");
                mat.renderQueue = 3000;
                if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
                return trailMaterial;
            }
        }

        /// <summary>Shared alpha-blended material with both URP
        /// (_BaseColor) and Standard (_Color) color properties so the
        /// tint reads regardless of which pipeline this build happens
        /// to use.</summary>
        public static Material SharedMaterial => material != null ? material : (material = BuildMaterial());

        /// <summary>Creates a team ring under the parent using the shared
        /// annulus mesh and material. Returns the renderer so the caller
        /// can apply per-team colour.</summary>
        public static Renderer Create(Transform parent, float diameter, float localY, bool building = false)
        {
            var go = new GameObject("TeamRing");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, localY, 0f);
            go.transform.localRotation = Quaternion.identity;
            // The mesh has unit outer radius; the diameter parameter is the
            // OUTER diameter, so we scale uniformly in X / Z by
            // (diameter / 2).
            float s = Mathf.Max(0.1f, diameter * 0.5f);
            go.transform.localScale = new Vector3(s, 1f, s);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = building ? BuildingMesh : SharedMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = SharedMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            return r;
        }

        /// <summary>Returns the colour with the unit or building ring
        /// alpha applied.</summary>
        public static Color WithRingAlpha(Color c, bool building = false)
        {
            c.a = building ? BuildingAlpha : Alpha;
            return c;
        }

        /// <summary>Construct a flat annulus mesh on the XZ plane (Y up,
        /// normal pointing straight up). Two-vertex stride layout: outer
        /// vertex, inner vertex per angular step.</summary>
        public static Mesh BuildMesh(int segments, float inner, float outer)
        {
            // Fewer than 8 segments would look like a polygon, not a ring; a request for 4 gives
            // 8.
            segments = Mathf.Max(8, segments);
            var m = new Mesh { name = "CC_TeamRing" };
            var verts = new Vector3[segments * 2];
            var norms = new Vector3[segments * 2];
            var uvs = new Vector2[segments * 2];
            var tris = new int[segments * 6];
            // With 48 segments each slice is 7.5 degrees.
            float dTheta = Mathf.PI * 2f / segments;
            for (int i = 0; i < segments; i++)
            {
                float theta = i * dTheta;
                float cos = Mathf.Cos(theta);
                float sin = Mathf.Sin(theta);
                verts[i * 2] = new Vector3(cos * outer, 0f, sin * outer);
                verts[i * 2 + 1] = new Vector3(cos * inner, 0f, sin * inner);
                norms[i * 2] = Vector3.up;
                norms[i * 2 + 1] = Vector3.up;
                uvs[i * 2] = new Vector2((float)i / segments, 1f);
                uvs[i * 2 + 1] = new Vector2((float)i / segments, 0f);
                // The last slice wraps back to vertex pair 0, closing the ring with no duplicate
                // seam vertices.
                int j = (i + 1) % segments;
                int t = i * 6;
                // Each cell covers one angular slice
                // from radius `inner` to radius `outer`.
                tris[t + 0] = i * 2;
                tris[t + 1] = i * 2 + 1;
                tris[t + 2] = j * 2;
                tris[t + 3] = j * 2;
                tris[t + 4] = i * 2 + 1;
                tris[t + 5] = j * 2 + 1;
            }
            m.vertices = verts;
            m.normals = norms;
            m.uv = uvs;
            m.triangles = tris;
            m.RecalculateBounds();
            m.hideFlags = HideFlags.DontSave;
            return m;
        }

        static Material BuildMaterial()
        {
            // Prefer URP Unlit: the team ring is a flat colour decal and
            // must not be lit; fall back through the built-in unlit shaders.
            var shader = Shader.Find("Universal Render Pipeline/Unlit")
                      ?? Shader.Find("Sprites/Default")
                      ?? Shader.Find("Unlit/Transparent")
                      ?? Shader.Find("Unlit/Color");
            // Returns null when no shader is found; SharedMaterial then stays null and tries again
            // on the next access.
            if (shader == null) return null;
            var mat = new Material(shader)
            {
                name = "CC_TeamRing (shared)",
                hideFlags = HideFlags.DontSave
            };
            // Set URP's transparency properties (_Surface / _Blend) and the
            // blend state only where the shader has them. The enable-
            // keyword call is harmless on shaders that ignore it.
            if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
            if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
            if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.SetOverrideTag("RenderType", "Transparent");
            // 3005 draws the rings after ordinary transparents in queue 3000, such as decoy
            // holograms and trails.
            mat.renderQueue = 3005;
            // White with ring alpha, so a tint through a property block or the renderer still
            // gives the team hue.
            var emission = new Color(1f, 1f, 1f, Alpha);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", emission);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", emission);
            return mat;
        }
    }
}
