// Part of the plain Unity stand-in, written from the game's calls: nothing is drawn, but frustum
// planes and their box test are computed from the camera as the engine does.
namespace UnityEngine
{
    public struct RenderParams
    {
        public RenderParams(Material mat) : this() { material = mat; }

        public Material material { readonly get; set; }
        public Bounds worldBounds { readonly get; set; }
        public Camera camera { readonly get; set; }
        public int layer { readonly get; set; }
        public bool receiveShadows { readonly get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { readonly get; set; }
    }

    public static class Graphics
    {
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData,
            int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
    }

    public static class GL { }

    public static class ColorUtility { }

    public static class GeometryUtility
    {
        // Left, right, bottom, top, near, far; every normal points into the frustum.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Vector3 pos = t.position, fwd = t.forward, right = t.right, up = t.up;
            float tanV = camera.TanHalf, tanH = tanV * camera.aspect;
            planes[0] = new Plane((fwd * tanH + right).normalized, pos);
            planes[1] = new Plane((fwd * tanH - right).normalized, pos);
            planes[2] = new Plane((fwd * tanV + up).normalized, pos);
            planes[3] = new Plane((fwd * tanV - up).normalized, pos);
            planes[4] = new Plane(fwd, pos + fwd * camera.nearClipPlane);
            planes[5] = new Plane(-fwd, pos + fwd * camera.farClipPlane);
        }

        // Outside as soon as the box corner furthest along a plane's normal is behind that plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 min = bounds.min, max = bounds.max;
            foreach (var p in planes)
            {
                Vector3 n = p.normal;
                var corner = new Vector3(n.x >= 0f ? max.x : min.x, n.y >= 0f ? max.y : min.y, n.z >= 0f ? max.z : min.z);
                if (Vector3.Dot(n, corner) + p.distance < 0f) return false;
            }
            return true;
        }
    }
}
