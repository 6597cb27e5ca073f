/*
 * Builds the map's two ground grids. DistanceToWalkable turns a walkability grid into a distance
 * field, and ReliefHeight samples that field plus value noise so ground rises only away from
 * walkable cells. BuildPlayable lays a grid with Step spacing over the map and applies that
 * relief, while BuildOuter covers the map plus a margin at coarser spacing with hills beyond a
 * flat band. Both centre vertices on the map's middle and hand them to Finish for triangulation.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace QuariRen.Presentation
{
    /// <summary>
    /// The authored map's ground meshes: the playable area with relief that rises away from
    /// walkable cells, and the outer margin with low hills beyond a flat band.
    /// </summary>
    public static class MapGroundMesh
    {
        /// <summary>
        /// Also sets ReliefHeight's sampling footprint.
        /// </summary>
        public const float Step = 6f;
        public const float MaxReliefHeight = 2.5f;
        /// <summary>
        /// 257 × 257 = 66049 vertices, over Finish's 16-bit threshold. A 2000-unit map wants 335
        /// per side, is clamped to 257, and spacing becomes 2000/256 ≈ 7.8.
        /// </summary>
        public const int MaxVerticesPerSide = 257;

        /// <summary>Vertex spacing of the outer ground.</summary>
        public const float OuterStep = 48f;
        /// <summary>Width of the flat band around the playable area before the outer hills start.</summary>
        public const float OuterFlatBand = 24f;
        /// <summary>Maximum height of the outer hills.</summary>
        public const float OuterHillHeight = 16f;

        /// <summary>Chamfer distance in cells (1 orthogonal, √2 diagonal) to the nearest walkable
        /// cell. All zeros when no cell is walkable.</summary>
        public static float[] DistanceToWalkable(bool[] walkable, int gw, int gh)
        {
            if (walkable == null) throw new System.ArgumentNullException(nameof(walkable));
            if (gw <= 0 || gh <= 0 || walkable.Length != gw * gh) throw new System.ArgumentException("walkable size mismatch", nameof(walkable));
            // Sentinel for not-yet-reached cells.
            float inf = 1e9f;
            var dist = new float[gw * gh];
            bool any = false;
            for (int i = 0; i < dist.Length; i++) { dist[i] = walkable[i] ? 0f : inf; any |= walkable[i]; }
            if (!any) { for (int i = 0; i < dist.Length; i++) dist[i] = 0f; return dist; }
            // Forward pass pulls from left, up, up-left and up-right neighbours; the backward pass
            // below pulls from the mirrored four, and together they give the chamfer distance.
            for (int gz = 0; gz < gh; gz++)
                for (int gx = 0; gx < gw; gx++)
                {
                    int i = gz * gw + gx;
                    float d = dist[i];
                    if (gx > 0) d = Mathf.Min(d, dist[i - 1] + 1f);
                    if (gz > 0) { d = Mathf.Min(d, dist[i - gw] + 1f); if (gx > 0) d = Mathf.Min(d, dist[i - gw - 1] + 1.4142135f); if (gx < gw - 1) d = Mathf.Min(d, dist[i - gw + 1] + 1.4142135f); }
                    dist[i] = d;
                }
            for (int gz = gh - 1; gz >= 0; gz--)
                for (int gx = gw - 1; gx >= 0; gx--)
                {
                    int i = gz * gw + gx;
                    float d = dist[i];
                    if (gx < gw - 1) d = Mathf.Min(d, dist[i + 1] + 1f);
                    if (gz < gh - 1) { d = Mathf.Min(d, dist[i + gw] + 1f); if (gx < gw - 1) d = Mathf.Min(d, dist[i + gw + 1] + 1.4142135f); if (gx > 0) d = Mathf.Min(d, dist[i + gw - 1] + 1.4142135f); }
                    dist[i] = d;
                }
            return dist;
        }

        /// <summary>Relief height at a point: the minimum distance over every cell under the
        /// sample's footprint, so ground next to a walkable cell stays flat. Samples whose
        /// footprint leaves the grid are flat too.</summary>
        public static float ReliefHeight(float[] dist, int gw, int gh, float gridSize, float x, float z, uint seed)
        {
            if (dist == null || gridSize <= 0f) return 0f;
            // Half-width of the sampled window; gridSize 4 gives 6.04, so at x = 10 it reads
            // columns floor(3.96/4) = 0 to floor(16.04/4) = 4.
            float footprint = Step + gridSize * 0.01f;
            int x0 = Mathf.FloorToInt((x - footprint) / gridSize);
            int x1 = Mathf.FloorToInt((x + footprint) / gridSize);
            int z0 = Mathf.FloorToInt((z - footprint) / gridSize);
            int z1 = Mathf.FloorToInt((z + footprint) / gridSize);
            float d = float.MaxValue;
            for (int gz = z0; gz <= z1; gz++)
                for (int gx = x0; gx <= x1; gx++)
                {
                    // Any footprint cell outside the grid makes the whole sample flat.
                    if (gx < 0 || gz < 0 || gx >= gw || gz >= gh) return 0f;
                    d = Mathf.Min(d, dist[gz * gw + gx]);
                }
            // Within about one cell of walkable ground stays flat.
            if (d <= 1.01f) return 0f;
            // Ramps from distance 1 to 3 cells; d = 2 gives smoothstep(0.5) = 0.5.
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 1f) / 2f));
            float field = MapGroundPainter.ValueNoise(x / 23f, z / 23f, seed);
            // For a field between 0 and 1 this is 0.55 to 1.0 of MaxReliefHeight times blend.
            return MaxReliefHeight * blend * (0.55f + 0.45f * field);
        }

        public static Mesh BuildPlayable(double mapWidth, double mapHeight,
                                         float[] dist, int gw, int gh, float gridSize,
                                         uint seed, out float maxHeight)
        {
            float worldW = (float)mapWidth, worldH = (float)mapHeight;
            int nx = Mathf.Clamp(Mathf.CeilToInt(worldW / Step) + 1, 2, MaxVerticesPerSide);
            int nz = Mathf.Clamp(Mathf.CeilToInt(worldH / Step) + 1, 2, MaxVerticesPerSide);
            var verts = new Vector3[nx * nz];
            var uvs = new Vector2[nx * nz];
            float halfW = worldW * 0.5f, halfH = worldH * 0.5f;
            maxHeight = 0f;
            for (int j = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                {
                    // Vertices span exactly the map, so spacing may fall below Step; 100 units
                    // gives 18 vertices spaced 100/17 ≈ 5.88.
                    float lx = worldW * i / (nx - 1), lz = worldH * j / (nz - 1);
                    float y = ReliefHeight(dist, gw, gh, gridSize, lx, lz, seed);
                    if (y > maxHeight) maxHeight = y;
                    // Relief is sampled in corner-origin map coordinates, then the vertex is
                    // shifted to centre the mesh.
                    verts[j * nx + i] = new Vector3(lx - halfW, y, lz - halfH);
                    uvs[j * nx + i] = new Vector2(lx / worldW, lz / worldH);
                }
            return Finish("Map ground (owned)", verts, uvs, nx, nz);
        }

        public static Mesh BuildOuter(double mapWidth, double mapHeight, double margin, uint seed)
        {
            float worldW = (float)mapWidth, worldH = (float)mapHeight;
            float m = (float)margin;
            float x0 = -m, x1 = worldW + m, z0 = -m, z1 = worldH + m;
            int nx = Mathf.Clamp(Mathf.CeilToInt((x1 - x0) / OuterStep) + 1, 2, MaxVerticesPerSide);
            int nz = Mathf.Clamp(Mathf.CeilToInt((z1 - z0) / OuterStep) + 1, 2, MaxVerticesPerSide);
            var verts = new Vector3[nx * nz];
            var uvs = new Vector2[nx * nz];
            for (int j = 0; j < nz; j++)
                for (int i = 0; i < nx; i++)
                {
                    float lx = Mathf.Lerp(x0, x1, (float)i / (nx - 1)), lz = Mathf.Lerp(z0, z1, (float)j / (nz - 1));
                    // Per-axis distance outside the map rectangle, 0 inside.
                    float ox = Mathf.Max(new[] { -lx, lx - worldW, 0f }), oz = Mathf.Max(new[] { -lz, lz - worldH, 0f });
                    float dist = Mathf.Sqrt(ox * ox + oz * oz);
                    // Flat within 24 units of the map edge, full hill height from 344 units out.
                    float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((dist - OuterFlatBand) / 320f));
                    // Two-frequency value noise.
                    float field = MapGroundPainter.ValueNoise(lx / 140f, lz / 140f, seed + 3u) * 0.7f
                                + MapGroundPainter.ValueNoise(lx / 47f, lz / 47f, seed + 5u) * 0.3f;
                    float y = OuterHillHeight * blend * field;
                    verts[j * nx + i] = new Vector3(lx - worldW * 0.5f, y, lz - worldH * 0.5f);
                    // Same mapping as the playable mesh, so UVs continue past 0 to 1 beyond the
                    // map.
                    uvs[j * nx + i] = new Vector2(lx / worldW, lz / worldH);
                }
            return Finish("Map outer ground (owned)", verts, uvs, nx, nz);
        }

        static Mesh Finish(string name, Vector3[] verts, Vector2[] uvs, int nx, int nz)
        {
            // Two triangles per quad, a-c-b and b-c-d, clockwise seen from above so Unity treats
            // the upper side as front-facing.
            var tris = new int[(nx - 1) * (nz - 1) * 6];
            int t = 0;
            for (int j = 0; j < nz - 1; j++)
                for (int i = 0; i < nx - 1; i++)
                {
                    int a = j * nx + i, b = a + 1, c = a + nx, d = c + 1;
                    tris[t++] = a; tris[t++] = c; tris[t++] = b;
                    tris[t++] = b; tris[t++] = c; tris[t++] = d;
                }
            var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            // 16-bit indices cannot address more vertices than this.
            if (verts.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Passing true releases the CPU copy, so the mesh is no longer readable from scripts.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
