using UnityEngine;
using UnityEngine.Rendering;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Flat ground markers drawn with line renderers: order paths and rings, capture rings and
    /// arcs, bridge health bars. The caller owns (and destroys) the materials it creates here.
    /// </summary>
    public static class MarkerMaterials
    {
        /// <summary>
        /// An unlit transparent colour material; queueOffset above the transparent queue orders
        /// markers that overlap (a bar's front over its back).
        /// </summary>
        public static Material Create(string name, Color color, int queueOffset)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Color");
            var material = new Material(shader) { name = name, hideFlags = HideFlags.DontSave };
            material.color = color;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f);
            material.renderQueue = (int)RenderQueue.Transparent + queueOffset;
            return material;
        }

        /// <summary>
        /// A world-space line under parent, lying flat (facing up) and casting no shadow; it draws
        /// nothing until positions are set.
        /// </summary>
        public static LineRenderer Line(Transform parent, string name, Material material, float width)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.alignment = LineAlignment.TransformZ;
            line.sharedMaterial = material;
            line.widthMultiplier = width;
            line.positionCount = 0;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Lays the line on a horizontal circle around centre; fraction below 1 draws an open arc
        /// of that share of the circle, clockwise from +Z, and 1 or more a closed loop.
        /// </summary>
        public static void Circle(LineRenderer line, Vector3 centre, float radius, int segments, float fraction)
        {
            if (line == null) return;
            segments = Mathf.Max(3, segments);
            fraction = Mathf.Clamp01(fraction);
            bool closed = fraction >= 1f;
            int points = closed ? segments : Mathf.Max(2, Mathf.CeilToInt(segments * fraction) + 1);
            float sweep = Mathf.PI * 2f * fraction;
            line.loop = closed;
            line.positionCount = points;
            for (int i = 0; i < points; i++)
            {
                float a = closed ? Mathf.PI * 2f * i / segments : sweep * i / (points - 1);
                line.SetPosition(i, centre + new Vector3(Mathf.Sin(a) * radius, 0f, Mathf.Cos(a) * radius));
            }
        }
    }
}
