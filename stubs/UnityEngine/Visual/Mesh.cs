// Part of the plain Unity stand-in, written from the game's calls: a mesh holds its arrays, and its
// bounds and normals are computed from them as the engine would.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private readonly List<int[]> _submeshes = new List<int[]> { new int[0] };
        private static readonly Dictionary<PrimitiveType, Mesh> primitives = new Dictionary<PrimitiveType, Mesh>();

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        /// <summary>
        /// normals, uv, colors and colors32 keep and return the very array given, unlike Unity,
        /// whose mesh properties copy on every get and set. Here, writing into a fetched array
        /// changes the mesh.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;

        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count > value) _submeshes.RemoveAt(_submeshes.Count - 1);
                while (_submeshes.Count < value) _submeshes.Add(new int[0]);
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var t in _submeshes) all.AddRange(t);
                return all.ToArray();
            }
            set { subMeshCount = 1; SetTriangles(value, 0, true); }
        }

        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            _submeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void Clear()
        {
            _vertices = new Vector3[0];
            normals = new Vector3[0];
            uv = new Vector2[0];
            colors = new Color[0];
            colors32 = new Color32[0];
            _submeshes.Clear();
            _submeshes.Add(new int[0]);
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalised sum of the (area-weighted) normals of the faces it is in.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _submeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = _vertices[tris[i]], b = _vertices[tris[i + 1]], c = _vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Vertices and triangles stay readable here after this call, whereas Unity refuses to read
        /// them from a mesh that is no longer readable.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        // The built-in meshes have no vertices here, only the bounds of the engine's primitives.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (primitives.TryGetValue(type, out var mesh)) return mesh;
            Vector3 size = type switch
            {
                PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
                PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
                PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
                _ => Vector3.one,
            };
            return primitives[type] = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
