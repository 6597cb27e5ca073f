/*
 * Runs the map's presentation-only extras: pooled ground decals and track marks, the river shore
 * texture, and procedural base perimeters, road trenches and team flags placed through `_decor`.
 * It also tears these down and checks root poses and match stamps. `PlaceBasePerimeters` fills
 * `_flagAnchors` and `BuildBaseFlags` turns them into flag objects in `_flags`, which
 * `TickBaseFlags` recolors and sways each frame. `PlaceTrenches` walks the polylines already
 * stored in `_roads`. `ReleaseGroundResources` clears the decals, owned textures and cached grids
 * that the build steps fill. Placements reserve space through `StampCapsule` and `StampDisc` so
 * that later decor keeps clear of them.
 */
using System;
using QuariRen.Presentation.Assets;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuariRen.Presentation
{
    public sealed partial class MapView : MonoBehaviour
    {
        /// <summary>
        /// Lazily builds one 1×1 m quad in the XZ plane, centered on the origin with up normals,
        /// and caches it in the static `s_quad` for every caller to share. HideAndDontSave keeps it
        /// out of the hierarchy and out of saved scenes.
        /// </summary>
        internal static Mesh SharedQuad()
        {
            // Unity's overloaded null check also treats a destroyed mesh as missing, so a
            // destroyed cache is rebuilt.
            if (s_quad != null) return s_quad;
            var m = new Mesh();
            m.name = "CC unit ground quad";
            m.hideFlags = HideFlags.HideAndDontSave;
            s_quad = m;
            m.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f),
            };
            m.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            m.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 1f), new Vector2(0f, 1f),
            };
            // Seen from above with X right and Z up, 0→2→1 and 0→3→2 run clockwise, which Unity
            // renders as front faces, so the quad faces up like its normals.
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Destroys an owned object (deferred in PlayMode, immediate in EditMode).</summary>
        private static void DestroyNow(UnityEngine.Object o)
        {
            // The Unity null check also skips objects that were already destroyed.
            if (o == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        // ---- Ground decals: pooled (visual-only) ----

        public int ActiveDecalCount => _decals == null ? 0 : _decals.ActiveCount;
        public int DecalCapacity => _decals == null ? 0 : _decals.Capacity;

        /// <summary>
        /// Builds the decal pool under the view root and passes the height sampler and water test
        /// as callbacks. The current quality tier is applied at once, before the first `Present` or
        /// `Tick`.
        /// </summary>
        private void CreateDecals(MapViewStyle style)
        {
            _decals = new GroundDecals(_viewRoot.transform, style.DecalMaterialTemplate,
                SampleVisualHeight, IsWaterAt);
            _decals.SetTier(RenderQualityController.CurrentTier);
        }

        /// <summary>
        /// Feeds the ViewProjection's events to the ground decals. A stale projection
        /// (different MatchStamp) is ignored so no cross-match decal ever applies.
        /// Decals are purely local-view state.
        /// </summary>
        public void PresentDecals(ViewProjection view)
        {
            // Only a bound view with a decal pool takes a projection whose stamp equals
            // `CurrentStamp`. Anything else returns without touching the decals.
            if (!IsBound || _decals == null || view == null || !view.Stamp.Equals(CurrentStamp)) return;
            // The tier is re-read on every call, so quality changes made mid-match take effect on
            // the next present.
            _decals.SetTier(RenderQualityController.CurrentTier);
            _decals.Present(view, transform.position, Time.time);
        }

        /// <summary>
        /// Local-only track mark for a unit at a world position; converted to
        /// map-local coordinates before it is spawned.
        /// </summary>
        public void SpawnTrack(Vector3 world, float yawDegrees, float width)
        {
            if (!IsBound || _decals == null) return;
            // Only X and Z are made relative to the map root, and Y is set to 0. Example: root
            // (100,0,50) and world (130,5,70) give (30,0,20).
            var mapLocal = transform.position;
            _decals.SpawnTrack(new Vector3(world.x - mapLocal.x, 0f, world.z - mapLocal.z),
                yawDegrees, width, Time.time);
        }

        /// <summary>
        /// Takes map-local coordinates directly and has no `IsBound` check. When no pool exists the
        /// null-conditional call does nothing.
        /// </summary>
        public void SpawnDecal(GroundDecalKind kind, Vector3 mapLocal, float radius)
        {
            _decals?.Spawn(kind, mapLocal, radius, Time.time);
        }

        /// <summary>
        /// Per-frame update of decal lifetimes. It re-applies the tier so pooled decals follow
        /// quality changes.
        /// </summary>
        private void TickDecals()
        {
            if (_decals == null) return;
            _decals.SetTier(RenderQualityController.CurrentTier);
            _decals.Tick(Time.time);
        }

        /// <summary>
        /// Undoes the ground build. It disposes the decal pool, destroys every texture registered
        /// in `_ownedTextures` (such as the shore map), and drops the cached painter, material,
        /// grids, apron rects and roads, so the next build starts from empty state.
        /// </summary>
        private void ReleaseGroundResources()
        {
            _decals?.Dispose();
            _decals = null;
            for (var i = 0; i < _ownedTextures.Count; i++) DestroyNow(_ownedTextures[i]);
            _ownedTextures.Clear();
            _painter = null;
            _groundMaterial = null;
            _walkDistance = null;
            _walkable = null;
            _water = null;
            _maxRelief = 0f;
            _apronRects.Clear();
            _roads.Clear();
        }

        /// <summary>
        /// Rasterizes each bridge obstacle's axis-aligned footprint into a row-major mask indexed
        /// `z * _gridW + x`. A grid size of zero or less returns an all-false mask.
        /// </summary>
        private bool[] BridgeCellMask(MapBlueprint blueprint)
        {
            var mask = new bool[_gridW * _gridH];
            var cellMeters = blueprint.GridSize;
            if (cellMeters <= 0) return mask;
            foreach (var o in blueprint.Obstacles)
            {
                if (o.Kind != ObstacleKind.Bridge) continue;
                // Floor on the low edge and ceil minus one on the high edge claim every cell the
                // rectangle overlaps, but not the next cell when an edge lies exactly on a
                // boundary. Example: center 10, size 8, cell 4 spans 6..14 and gives cells 1..3.
                var x0 = Math.Max(0, (int)Math.Floor((o.CenterX - o.SizeX * 0.5) / cellMeters));
                // Clamping to the grid keeps indices in range. A rectangle wholly off one side
                // gives an empty range, so the loop below does not run.
                var x1 = Math.Min(_gridW - 1, (int)Math.Ceiling((o.CenterX + o.SizeX * 0.5) / cellMeters) - 1);
                var z0 = Math.Max(0, (int)Math.Floor((o.CenterZ - o.SizeZ * 0.5) / cellMeters));
                var z1 = Math.Min(_gridH - 1, (int)Math.Ceiling((o.CenterZ + o.SizeZ * 0.5) / cellMeters) - 1);
                for (var z = z0; z <= z1; z++)
                    for (var x = x0; x <= x1; x++) mask[z * _gridW + x] = true;
            }
            return mask;
        }

        /// <summary>
        /// Acts only when the water material uses the river shader. It bakes a texture whose red
        /// channel is the distance from land and whose green channel is noise, then derives deep
        /// and shallow colors from the style. It reads `_water`, which must already hold one flag
        /// per grid cell.
        /// </summary>
        private void ConfigureRiverSurface(Material water, MapBlueprint blueprint, MapViewStyle style)
        {
            if (water == null || water.shader == null || water.shader.name != RiverWaterShaderName) return;
            // Four texels per grid cell on each axis, clamped to 4..512. Example: a 64-cell-wide
            // grid gives 256 texels.
            var res = Mathf.Clamp(_gridW * 4, 4, 512);
            var resZ = Mathf.Clamp(_gridH * 4, 4, 512);
            var bridges = BridgeCellMask(blueprint);
            var passable = new bool[res * resZ];
            for (var z = 0; z < resZ; z++)
                for (var x = 0; x < res; x++)
                {
                    // Integer scaling maps a texel back to its grid cell. Example: grid 64 and res
                    // 256 send texel 5 to cell 320/256 = 1. The Min guards the last column.
                    var cx = Mathf.Min(_gridW - 1, x * _gridW / res);
                    var cz = Mathf.Min(_gridH - 1, z * _gridH / resZ);
                    var i = cz * _gridW + cx;
                    // A texel counts as land when its cell is neither water nor bridge, so bridges
                    // read as open water and the shore gradient runs under them.
                    passable[z * res + x] = !_water[i] && !bridges[i];
                }
            var dist = MapGroundMesh.DistanceToWalkable(passable, res, resZ);
            // Meters per texel taken from the map width, and also used for the Z spacing.
            var maxMeters = (float)(blueprint.MapWidth / res);
            var pixels = new Color32[res * resZ];
            for (var z = 0; z < resZ; z++)
                for (var x = 0; x < res; x++)
                {
                    var i = z * res + x;
                    // Red is 0 at the waterline and rises to 255 at 14 m from land. Example: 2 m
                    // per texel and dist 4.5 give (4.5 − 0.5)·2/14 ≈ 0.571, so 146.
                    var shore = (byte)Mathf.RoundToInt(Mathf.Clamp01(Mathf.Max(0f, dist[i] - 0.5f) * maxMeters / 14f) * 255f);
                    var wx = (x + 0.5f) * maxMeters;
                    var wz = (z + 0.5f) * maxMeters;
                    // Two octaves of value noise, at 19 m and 6 m scales and weighted 0.75 and
                    // 0.25, are seeded from offsets of `_reliefSeed` so they are repeatable per
                    // map.
                    var noise = MapGroundPainter.ValueNoise(wx / 19f, wz / 19f, _reliefSeed + 77u) * 0.75f
                        + MapGroundPainter.ValueNoise(wx / 6f, wz / 6f, _reliefSeed + 91u) * 0.25f;
                    pixels[i] = new Color32(shore, (byte)Mathf.RoundToInt(noise * 255f), 0, 255);
                }
            // The last constructor argument makes the texture linear, so the distance and noise
            // bytes are not gamma-converted. Clamp wrap keeps edge texels from bleeding across the
            // map.
            var shoreMap = new Texture2D(res, resZ, TextureFormat.RGBA32, false, true)
            {
                name = "River shore distance (owned)",
                hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            shoreMap.SetPixels32(pixels);
            // Without mipmaps, and with the CPU copy released once uploaded.
            shoreMap.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // Registered so that `ReleaseGroundResources` destroys it.
            _ownedTextures.Add(shoreMap);
            water.SetTexture("_ShoreMap", shoreMap);
            var wc = style.WaterColor;
            // The deep color is the style color darkened per channel, with alpha raised by 0.04
            // and clamped to 1.
            water.SetColor("_DeepColor", new Color(wc.r * 0.6f, wc.g * 0.8f, wc.b * 0.78f, Mathf.Clamp01(wc.a + 0.04f)));
            // The shallow color lerps each channel about halfway toward fixed constants and uses a
            // fixed alpha of 0.6.
            water.SetColor("_ShallowColor", new Color(
                Mathf.Lerp(wc.r, 0.34f, 0.5f), Mathf.Lerp(wc.g, 0.6f, 0.5f),
                Mathf.Lerp(wc.b, 0.58f, 0.45f), 0.6f));
        }

        /// <summary>
        /// Optional live viewer-team source for banner recoloring. Null keeps the
        /// default local team 1.
        /// </summary>
        public Func<int> ViewerTeamSource { get; set; }

        /// <summary>Pieces placed by the last perimeter build (tests; never simulation input).</summary>
        public int PerimeterWallCount { get; private set; }
        public int PerimeterExtraCount { get; private set; }
        public int TrenchPieceCount { get; private set; }
        public int BaseFlagCount => _flags.Count;

        /// <summary>
        /// Half the apron plus `PerimeterOffset`, so the ring sits outside the apron. Example:
        /// apron 40 gives 20 + `PerimeterOffset`.
        /// </summary>
        public static float PerimeterHalfSize(BaseSite site)
        {
            return (float)site.ApronSize * 0.5f + PerimeterOffset;
        }

        /// <summary>
        /// Place one GLB aligned to a world segment: yaw maps the prefab's long horizontal
        /// axis onto `dir` and its bounds center sits on the midpoint at the visual ground
        /// height. Returns the placed length, or 0 when nothing was placed.
        /// </summary>
        private float PlaceAligned(GameObject prefab, Vector2 mid, Vector2 dir, float scale,
            GraphicsQuality tier, bool shadows)
        {
            // Prefabs that `_decor` cannot measure are not placed.
            if (prefab == null || !_decor.TryPrefabBounds(prefab, out var b)) return 0f;
            var yaw = AlignedYaw(b, dir);
            var rot = Quaternion.Euler(0f, yaw, 0f);
            // The bounds center is scaled and rotated, then subtracted from the midpoint, so the
            // mesh's visual center, not its pivot, lands on `mid`. The vertical bounds offset is
            // ignored.
            var lc = new Vector3(b.center.x * scale, 0f, b.center.z * scale);
            var wc = rot * lc;
            var pos = new Vector3(mid.x - wc.x, 0f, mid.y - wc.z);
            pos.y = SampleVisualHeight(mid.x, mid.y);
            return _decor.Add(prefab, pos, yaw, scale, tier, shadows) ? PieceLength(b, scale) : 0f;
        }

        /// <summary>
        /// Turns the longer horizontal axis of the bounds onto `dir`, and ties go to X. A Y
        /// rotation by θ sends +X to (cosθ, −sinθ), so atan2(−dy, dx) maps +X onto dir, while
        /// atan2(dx, dy) maps +Z onto it. Example: dir (0,1) with an X-long piece gives −90°.
        /// </summary>
        public static float AlignedYaw(Bounds b, Vector2 dir)
        {
            return b.extents.x >= b.extents.z
                ? Mathf.Atan2(-dir.y, dir.x) * Mathf.Rad2Deg
                : Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Full extent of the longer horizontal side after scaling.
        /// </summary>
        private static float PieceLength(Bounds b, float scale)
        {
            return 2f * Mathf.Max(b.extents.x, b.extents.z) * scale;
        }

        /// <summary>
        /// Gives 0 for a null or unmeasurable prefab, and callers treat that as nothing to place.
        /// </summary>
        private float PieceLength(GameObject prefab, float scale)
        {
            return prefab != null && _decor.TryPrefabBounds(prefab, out var b)
                ? PieceLength(b, scale) : 0f;
        }

        /// <summary>True when every sample along a→b passes `clear`.</summary>
        private static bool SegmentClear(Vector2 a, Vector2 b, Func<float, float, bool> clear)
        {
            // Samples lie at most 2 m apart and include both endpoints. Example: a 5 m segment
            // gives n = 3 and checks t = 0, 1/3, 2/3 and 1. A zero-length segment still checks its
            // point.
            var n = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 2f));
            for (var i = 0; i <= n; i++)
            {
                var p = Vector2.Lerp(a, b, i / (float)n);
                if (!clear(p.x, p.y)) return false;
            }
            return true;
        }

        /// <summary>
        /// A square wall ring around each base; the side facing the map center also gets
        /// sandbag cover and a razor-wire run outside the line. Every side gets a backline
        /// light pole, every corner a backline tower and a flag anchor whose banner is
        /// colored by the owning team.
        /// </summary>
        private void PlaceBasePerimeters(MapBlueprint bp, BiomeEnvironmentPalette.BasePerimeterPrefabs per)
        {
            // Counters and anchors are reset before any early return, so a skipped build reports
            // zero and leaves no stale anchors for `BuildBaseFlags`.
            PerimeterWallCount = 0;
            PerimeterExtraCount = 0;
            _flagAnchors.Clear();
            if (per == null || per.wall == null) return;
            var wallLen = PieceLength(per.wall, PerimeterWallScale);
            if (wallLen <= 0.5f) return; // placeholder/unmeasurable wall prefab: no procedural perimeter
            var mapCenter = new Vector2((float)bp.MapWidth * 0.5f, (float)bp.MapHeight * 0.5f);
            // Walls need 1.2 m of clearance from roads and blocked cells at every sample.
            Func<float, float, bool> freeCell = (x, z) => RoadAndCellClear(x, z, 1.2f);

            for (var s = 0; s < bp.BaseSites.Count; s++)
            {
                var site = bp.BaseSites[s];
                var c = new Vector2((float)site.Position.X, (float)site.Position.Z);
                var half = PerimeterHalfSize(site);
                var corner = new[]
                {
                    c + new Vector2(-half, -half), c + new Vector2(half, -half),
                    c + new Vector2(half, half), c + new Vector2(-half, half),
                };
                // dominant outward axis toward the map center marks the gate side
                var toward = mapCenter - c;
                // Corners run (−,−), (+,−), (+,+), (−,+), so edge 0 is the low-Z side, 1 high-X, 2
                // high-Z and 3 low-X. When |x| equals |y| the Z axis is used.
                var gateSide = Mathf.Abs(toward.x) > Mathf.Abs(toward.y)
                    ? (toward.x > 0 ? 1 : 3) : (toward.y > 0 ? 2 : 0);

                for (var e = 0; e < 4; e++)
                {
                    var p0 = corner[e];
                    var dir = (corner[(e + 1) % 4] - p0).normalized;
                    // Corners wind counterclockwise in XZ, so the right-hand perpendicular of each
                    // edge points out of the square. Example: edge 0 has dir (1,0) and normal
                    // (0,−1).
                    var outNormal = new Vector2(dir.y, -dir.x);
                    var edgeLen = 2f * half;
                    // Pieces are spaced evenly along the edge, not resized. Example: a 50 m edge
                    // with 6 m walls gives n = 8 and a step of 6.25 m, leaving small gaps.
                    var n = Mathf.Max(1, Mathf.RoundToInt(edgeLen / wallLen));
                    var step = edgeLen / n;
                    for (var i = 0; i < n; i++)
                    {
                        var a = p0 + dir * (i * step);
                        var b = a + dir * step;
                        // A blocked stretch is skipped, leaving an opening in the ring instead of
                        // a wall across a road.
                        if (!SegmentClear(a, b, freeCell)) continue;
                        if (PlaceAligned(per.wall, (a + b) * 0.5f, dir, PerimeterWallScale,
                                GraphicsQuality.Low, true) <= 0f) continue;
                        PerimeterWallCount++;
                        StampCapsule(a, b, DecorRoadClearance); // decor never re-fills the rings
                        // Paints dirt over the wall's bounding rectangle, widened by the road
                        // clearance on each side.
                        _painter?.Rect(MapGroundPainter.Layer.Dirt,
                            Mathf.Min(a.x, b.x) - DecorRoadClearance, Mathf.Min(a.y, b.y) - DecorRoadClearance,
                            Mathf.Max(a.x, b.x) + DecorRoadClearance, Mathf.Max(a.y, b.y) + DecorRoadClearance, 0.35f, 2f);
                    }
                    if (e == gateSide)
                    {
                        // gate side: sandbag cover at the quarter points, outside the line
                        for (var j = 1; j <= 3; j += 2)
                        {
                            var p = p0 + dir * (edgeLen * j / 4f) + outNormal * 5f;
                            if (per.sandbag != null && RoadAndCellClear(p.x, p.y, DecorRoadClearance)
                                && PlaceAligned(per.sandbag, p, dir, 1.3f, GraphicsQuality.Medium, true) > 0f)
                            {
                                PerimeterExtraCount++;
                                StampDisc(p.x, p.y, 3.5f);
                            }
                        }

                        // gate side: one razor-wire run just outside the line
                        var wireLen = PieceLength(per.razorWire, 1.2f);
                        if (wireLen > 0.5f)
                        {
                            var nw = Mathf.Max(1, Mathf.RoundToInt(edgeLen / wireLen));
                            var stepW = edgeLen / nw;
                            for (var i = 0; i < nw; i++)
                            {
                                // The wire runs parallel to the wall, offset outward by the road
                                // clearance, and is spaced by its own measured length.
                                var a = p0 + dir * (i * stepW) + outNormal * DecorRoadClearance;
                                var b = a + dir * stepW;
                                if (!SegmentClear(a, b, freeCell)) continue;
                                if (PlaceAligned(per.razorWire, (a + b) * 0.5f, dir, 1.2f,
                                        GraphicsQuality.High, false) > 0f) PerimeterExtraCount++;
                            }
                        }
                    }

                    // backline midpoint, inside the line
                    var lp = p0 + dir * (edgeLen * 0.5f) - outNormal * 3f;
                    if (per.lightPole != null && RoadAndCellClear(lp.x, lp.y, 1f)
                        && PlaceAligned(per.lightPole, lp, dir, 1f, GraphicsQuality.High, true) > 0f)
                        PerimeterExtraCount++;
                }

                // backline towers just inside each corner; a flag anchor a little further in
                for (var e = 0; e < 4; e++)
                {
                    // Points along the diagonal toward the base center. The tower 4 m in is yawed
                    // by −inward, so it faces its corner.
                    var inward = (c - corner[e]).normalized;
                    var tp = corner[e] + inward * 4f;
                    if (per.tower != null && RoadAndCellClear(tp.x, tp.y, 3f)
                        && PlaceAligned(per.tower, tp, -inward, PerimeterTowerScale,
                            GraphicsQuality.Medium, true) > 0f)
                    {
                        PerimeterExtraCount++;
                        StampDisc(tp.x, tp.y, 4f);
                    }
                    // The anchor sits 9 m in along the diagonal and needs only 0.5 m of clearance.
                    // It is kept whether or not a tower was placed.
                    var anchor = corner[e] + inward * 9f;
                    if (RoadAndCellClear(anchor.x, anchor.y, 0.5f))
                        _flagAnchors.Add((site.TeamId, anchor));
                }
            }
        }

        /// <summary>
        /// At most one trench window per road per TrenchStep: 3–4 straight sections offset
        /// 11–15 m to alternating sides of the road, away from the base build zones, plus a
        /// pile beside the window.
        /// </summary>
        private void PlaceTrenches(MapBlueprint bp, BiomeEnvironmentPalette.BasePerimeterPrefabs per, System.Random rnd)
        {
            TrenchPieceCount = 0;
            if (per == null || per.trenchStraight == null || per.trenchStraight.Length == 0
                || per.trenchStraight[0] == null) return;
            // The first variant's length spaces every section, whichever variant is drawn.
            var section = PieceLength(per.trenchStraight[0], TrenchScale);
            if (section <= 0.5f) return; // placeholder/unmeasurable trench prefab
            // Shared across roads, so the side alternation carries from one road to the next.
            var side = 0;
            for (var r = 0; r < _roads.Count; r++)
            {
                var pts = _roads[r];
                // The first window falls 42.5 m along each road, then every `TrenchStep` meters.
                var next = 42.5f;
                var acc = 0f;
                for (var i = 0; i + 1 < pts.Length; i++)
                {
                    var a = pts[i];
                    var b = pts[i + 1];
                    var segLen = Vector2.Distance(a, b);
                    if (segLen < 0.001f) continue;
                    var dir = (b - a) / segLen;
                    // `acc` is the road length before point `a`, so a long segment can hold
                    // several windows. Example: segments of 30 m and 40 m put the first window
                    // 12.5 m into the second.
                    while (next <= acc + segLen)
                    {
                        var p = a + dir * (next - acc);
                        next += TrenchStep;
                        // A window near a base still uses up its step but does not flip the side.
                        if (NearBuildZone(bp, p)) continue;
                        var outSign = (side++ & 1) == 0 ? 1f : -1f;
                        var along = dir;
                        // The left perpendicular of the road, mirrored on alternate windows.
                        var outN = new Vector2(-along.y, along.x) * outSign;
                        var offset = 11f + (float)rnd.NextDouble() * 4f; // 11..15 m off-centerline
                        // Three or four sections, centered on `wCenter`.
                        var sections = 3 + rnd.Next(2);
                        var wCenter = p + outN * offset;
                        var wStart = wCenter - along * (section * sections * 0.5f);
                        // The whole window must keep 2 m from other decor, or it is dropped. Its
                        // random draws have already been taken, so skips still change the later
                        // draws.
                        if (!SegmentClear(wStart, wStart + along * (section * sections),
                                (x, z) => DecorClear(x, z, 2f))) continue;
                        for (var s = 0; s < sections; s++)
                        {
                            // A null variant falls back to the first prefab.
                            var prefab = per.trenchStraight[rnd.Next(per.trenchStraight.Length)]
                                ?? per.trenchStraight[0];
                            var pos = wStart + along * (section * (s + 0.5f));
                            if (PlaceAligned(prefab, pos, along, TrenchScale,
                                    GraphicsQuality.Medium, true) > 0f)
                            {
                                TrenchPieceCount++;
                                _painter?.Disc(MapGroundPainter.Layer.Dirt, pos.x, pos.y, section * 0.75f, 0.45f, 0.6f);
                            }
                        }
                        StampCapsule(wStart, wStart + along * (section * sections), 3f); // one reservation per window
                        var pile = wCenter + outN * 3.2f;
                        // The pile's placement result is neither counted nor checked.
                        if (per.trenchPile != null && DecorClear(pile.x, pile.y, TrenchScale))
                        {
                            PlaceAligned(per.trenchPile, pile, along, 1.4f, GraphicsQuality.High, true);
                            StampDisc(pile.x, pile.y, 2f);
                        }
                    }
                    acc += segLen;
                }
            }
        }

        /// <summary>
        /// A point counts as near a base inside a circle of radius half the apron plus 96 m,
        /// compared on squares. Example: apron 60 gives a radius of 126 m.
        /// </summary>
        private static bool NearBuildZone(MapBlueprint bp, Vector2 p)
        {
            for (var i = 0; i < bp.BaseSites.Count; i++)
            {
                var s = bp.BaseSites[i];
                var r = s.ApronSize * 0.5 + 96d; // perimeter ring + clearance
                var dx = p.x - s.Position.X;
                var dz = p.y - s.Position.Z;
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        // ---- Base-perimeter team flags (presentation-only; gentle sway) ----

        private void BuildBaseFlags()
        {
            // Uses the anchors left by `PlaceBasePerimeters`, so it must run after it. Setting the
            // viewer team to `int.MinValue` makes the next `TickBaseFlags` recolor every banner.
            _flags.Clear();
            _flagViewerTeam = int.MinValue;
            if (_flagAnchors.Count == 0 || _viewRoot == null) return;
            EnsureFlagAssets();
            var holder = new GameObject(BaseFlagsContainer);
            holder.transform.SetParent(_viewRoot.transform, false);
            for (var i = 0; i < _flagAnchors.Count; i++)
            {
                var (team, anchor) = _flagAnchors[i];
                var go = new GameObject("BaseFlag_" + team + "_" + i);
                go.transform.SetParent(holder.transform, false);
                // Anchors are map-local (x, z), and the height is sampled at the anchor.
                go.transform.localPosition = new Vector3(anchor.x, SampleVisualHeight(anchor.x, anchor.y), anchor.y);
                // A 7 m cube centered at 3.5 m stands the pole on the ground.
                var pole = MakeFlagPart(go.transform, "Pole", new Vector3(0f, 3.5f, 0f), new Vector3(0.3f, 7f, 0.3f));
                pole.GetComponent<Renderer>().SetPropertyBlock(PoleBlock());
                var pivot = new GameObject("BannerPivot").transform;
                pivot.SetParent(go.transform, false);
                pivot.localPosition = new Vector3(0f, 6.1f, 0f);
                // The banner is 2.6 m wide and centered 1.4 m out from the pivot, so its inner
                // edge sits 0.1 m from the pole axis and it swings around the pole.
                var cloth = MakeFlagPart(pivot, "Banner", new Vector3(1.4f, 0f, 0f), new Vector3(2.6f, 1.6f, 0.1f));
                // Each flag's phase is its index times 1.7 rad, so neighbors do not sway in step.
                _flags.Add((team, cloth.GetComponent<Renderer>(), pivot, i * 1.7f)); // de-phased per flag
            }
        }

        /// <summary>
        /// Builds one child cube that uses the shared mesh and material. `EnsureFlagAssets` must
        /// have run first. Shadows are off in both directions.
        /// </summary>
        private static GameObject MakeFlagPart(Transform parent, string name, Vector3 pos, Vector3 scale)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = pos;
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = s_cubeMesh;
            var mr = part.AddComponent<MeshRenderer>();
            mr.sharedMaterial = s_flagMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return part;
        }

        private static void EnsureFlagAssets()
        {
            // Unity's built-in cube mesh, cached in a static and shared by every flag part.
            if (s_cubeMesh == null) s_cubeMesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            // Tries the URP unlit shader first, then built-in fallbacks, so the material works
            // with or without URP.
            if (s_flagMaterial == null)
            {
                // Unlit + color-only (no textures)
                s_flagMaterial = new Material(
                    Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Shader.Find("Unlit/Color")
                    ?? Shader.Find("Sprites/Default"))
                {
                    name = "CC_BaseFlag (runtime)",
                    hideFlags = HideFlags.DontSave,
                };
            }
        }

        /// <summary>
        /// Both color property IDs are set, so the pole is grey whichever one the shader reads.
        /// </summary>
        private MaterialPropertyBlock PoleBlock()
        {
            var block = new MaterialPropertyBlock();
            var pole = new Color(0.32f, 0.32f, 0.3f, 1f);
            block.SetColor(FlagBaseColorId, pole);
            block.SetColor(FlagColorId, pole);
            return block;
        }

        /// <summary>
        /// Recolors banners only when the viewer team changes, reusing one property block. Sway
        /// then runs every frame, except on the Low tier or outside play mode.
        /// </summary>
        private void TickBaseFlags()
        {
            if (_flags.Count == 0) return;
            // When no source is set, team 1 views.
            var viewer = ViewerTeamSource != null ? ViewerTeamSource() : 1;
            if (viewer != _flagViewerTeam)
            {
                _flagViewerTeam = viewer;
                if (_flagBlock == null) _flagBlock = new MaterialPropertyBlock();
                for (var i = 0; i < _flags.Count; i++)
                {
                    if (_flags[i].banner == null) continue;
                    var c = GarrisonView.BannerColor(_flags[i].team, viewer);
                    _flagBlock.SetColor(FlagBaseColorId, c);
                    _flagBlock.SetColor(FlagColorId, c);
                    _flags[i].banner.SetPropertyBlock(_flagBlock);
                }
            }
            // low tier: team-colored flags without per-frame sway (bounded cost)
            if ((MapDecorRenderer.TierOverride ?? RenderQualityController.CurrentTier) == GraphicsQuality.Low
                || !Application.isPlaying) return;
            var t = Time.time;
            for (var i = 0; i < _flags.Count; i++)
            {
                if (_flags[i].pivot == null) continue;
                // Yaw swings ±20° at 1.3 rad/s, a period of about 4.8 s, offset by each flag's
                // phase.
                _flags[i].pivot.localRotation = Quaternion.Euler(0f,
                    20f * Mathf.Sin(t * 1.3f + _flags[i].phase), 0f);
            }
        }

        /// <summary>Effective banner albedo of a given perimeter flag (tests/tooling; never gameplay).</summary>
        public Color BaseFlagColor(int index)
        {
            // Reads back the property block set by `TickBaseFlags`. Before the first tick it
            // returns whatever the block holds.
            var block = new MaterialPropertyBlock();
            _flags[index].banner.GetPropertyBlock(block);
            return block.GetColor(FlagBaseColorId);
        }

        public int BaseFlagTeam(int index) => _flags[index].team;

        /// <summary>
        /// Clears the flag records and anchors and resets the viewer sentinel. It does not destroy
        /// the flag objects.
        /// </summary>
        private void ClearBaseFlags()
        {
            _flags.Clear();
            _flagAnchors.Clear();
            _flagViewerTeam = int.MinValue;
        }

        /// <summary>Number of placed resource slots.</summary>
        public int VisibleResourceCellCount => _resourceSlots.Count;

        public GameObject GetBridgeObject(int obstacleIndex)
        {
            // The Unity null check also turns an entry whose object was destroyed into null.
            return _bridgeObjects.TryGetValue(obstacleIndex, out var obj) && obj != null ? obj : null;
        }

        public GameObject GetFeatureHolder(int obstacleIndex)
        {
            return _featureHolders.TryGetValue(obstacleIndex, out var holder)
                   && holder != null
                ? holder
                : null;
        }

        public bool IsBound { get; private set; }
        public MatchStamp CurrentStamp { get; private set; }
        /// <summary>
        /// Null while unbound, even if a stamp is still stored.
        /// </summary>
        public string CurrentMatchUid => IsBound ? CurrentStamp.MatchUid : null;
        public string CurrentBlueprintHash { get; private set; }
        public MapBlueprint CurrentBlueprint { get; private set; }
        public double RecommendedAirRenderHeight { get; private set; }

        /// <summary>
        /// Returns true iff the supplied position/rotation/lossyScale triple is a
        /// valid MapView-root pose — i.e. the visual patch is unrotated, unscaled,
        /// and has translation components that are all finite.
        ///
        /// Pure function, independent of any MapView instance.
        /// </summary>
        public static bool IsValidRootPose(Vector3 position, Quaternion rotation, Vector3 lossyScale)
        {
            // Each coordinate must be finite and within ±1e6.
            if (!IsFinite(position.x) || !IsFinite(position.y) || !IsFinite(position.z)) return false;
            if (Mathf.Abs(position.x) > 1e6f || Mathf.Abs(position.y) > 1e6f || Mathf.Abs(position.z) > 1e6f) return false;

            if (!IsFinite(rotation.x) || !IsFinite(rotation.y) || !IsFinite(rotation.z) || !IsFinite(rotation.w)) return false;
            const float unrotatedEpsilon = 1e-4f;
            // The rotation must match the identity quaternion within 1e-4 per component.
            if (Mathf.Abs(rotation.x) > unrotatedEpsilon || Mathf.Abs(rotation.y) > unrotatedEpsilon
                || Mathf.Abs(rotation.z) > unrotatedEpsilon || Mathf.Abs(rotation.w - 1f) > unrotatedEpsilon) return false;

            if (!IsFinite(lossyScale.x) || !IsFinite(lossyScale.y) || !IsFinite(lossyScale.z)) return false;
            const float unitScaleEpsilon = 1e-4f;
            // The lossy scale must be 1 on every axis within 1e-4.
            if (Mathf.Abs(lossyScale.x - 1f) > unitScaleEpsilon
                || Mathf.Abs(lossyScale.y - 1f) > unitScaleEpsilon
                || Mathf.Abs(lossyScale.z - 1f) > unitScaleEpsilon) return false;
            return true;
        }

        public static bool IsValidRootTransform(Transform t)
        {
            if (t == null) return false;
            return IsValidRootPose(t.position, t.rotation, t.lossyScale);
        }

        /// <summary>
        /// False for NaN and for either infinity.
        /// </summary>
        public static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
        public static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
        /// <summary>
        /// True only when every channel is finite and within 0..1.
        /// </summary>
        private static bool IsValidColor(Color c)
        {
            return IsFinite(c.r) && c.r >= 0f && c.r <= 1f
                && IsFinite(c.g) && c.g >= 0f && c.g <= 1f
                && IsFinite(c.b) && c.b >= 0f && c.b <= 1f
                && IsFinite(c.a) && c.a >= 0f && c.a <= 1f;
        }

        // ---- Tests / diagnostics ----

        public bool Matches(MatchStamp stamp, string blueprintHash)
        {
            // Compares the three stamp fields one by one, with `MatchUid` compared by string
            // equality. The blueprint hash is compared ordinally, so it is case-sensitive. An
            // unbound view never matches.
            return IsBound && CurrentStamp.MatchUid == stamp.MatchUid
                && CurrentStamp.Epoch == stamp.Epoch && CurrentStamp.Generation == stamp.Generation
                && string.Equals(CurrentBlueprintHash, blueprintHash, StringComparison.Ordinal);
        }
    }
}
