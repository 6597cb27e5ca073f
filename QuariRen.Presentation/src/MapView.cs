/*
 * Builds the bridge visuals and the biome decoration of a map view from a MapBlueprint. A bridge
 * snaps its obstacle footprint, paints and waters the ground under it, then lays middle segments
 * and two ramps. BuildDecor starts a MapDecorRenderer and rasterises a 2 m exclusion mask from
 * terrain, bases, landmarks, obstacles, resource fields, runways and roads. It then places
 * perimeters, trenches, vegetation or legacy foliage, a background ring and clutter, each from its
 * own System.Random derived from one blueprint hash. After that it seals the renderer, adds flags
 * and clouds, and drops the mask, so the mask-reading helpers only work inside BuildDecor.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>Builds a runtime presentation view from a MapBlueprint.</summary>
    public sealed partial class MapView : MonoBehaviour
    {
        // Biome decor ---------------------------------------------------------

        public const string BridgeDeckChild = "Deck";
        public const string BridgeApproachChild = "Approach";

        /// <summary>
        /// Cap on vegetation instances that PlaceVegetation places; it also sets that method's
        /// attempt limit at thirty times this value.
        /// </summary>
        public const int DecorHighCount = 4400;
        public const int DecorMediumCount = 1800;
        /// <summary>
        /// Number of vegetation instances that keep the Low tier before later Low picks spill into
        /// the Medium budget and then into High.
        /// </summary>
        public const int DecorLowCount = 600;
        /// <summary>
        /// Side of one exclusion-mask cell in world units; a 200 x 100 map gives a 100 x 50 mask.
        /// </summary>
        public const float DecorMaskCell = 2f;

        public const float DecorRoadClearance = 2.5f;

        // Exclusion masks -------------------------------------------------------

        /// <summary>Live decor instances; null before BuildDecor.</summary>
        public MapDecorRenderer Decor
        {
            get { return _decor; }
        }
        /// <summary>
        /// Distance bands beyond the map edge for the background ring; RingOuter also widens the
        /// decor renderer's bounds so the farthest ring pieces fall inside them.
        /// </summary>
        public const float RingInner = 105f;
        public const float RingOuter = 360f;
        MapDecorRenderer _decor;
        /// <summary>
        /// Row-major exclusion mask indexed cy * _decorW + cx, where true means no decor; it exists
        /// only while BuildDecor runs and is null afterwards.
        /// </summary>
        bool[] _decorBlocked;
        int _decorW;
        int _decorH;

        public const double OuterFeatureMinGap = 4.0;
        public const double OuterFeatureBand = 90.0;
        public const float BaseCoreClearance = 22f;

        public const float RunwayLength = 64f;
        public const float RunwayWidth = 12f;
        bool[] _revealedCells;
        bool _fogShroudActive;
        MatchStamp _fogStampSeen;

        const double OuterGroundMargin = 1800.0;

        // Roads -------------------------------------------------------------

        public const float RoadWidth = 7f;

        public const string RiverWaterShaderName = "CC/RiverWater";
        const string DetailKeyword = "_DETAIL_MULX2";

        /// <summary>
        /// May be null; every paint call in this file goes through the null-conditional operator,
        /// so painting is skipped without it.
        /// </summary>
        MapGroundPainter _painter;
        Material _groundMaterial;
        float[] _walkDistance;
        /// <summary>
        /// Navigation grid dimensions in cells of side _gridSize; the decor mask samples _walkable
        /// and _water on this grid, and the bridge water derives its UVs from it.
        /// </summary>
        int _gridW, _gridH;
        float _gridSize;
        uint _reliefSeed;
        float _maxRelief;

        bool[] _walkable;                          // cells that are walkable terrain
        bool[] _water;                             // cells whose terrain is Water
        static Mesh s_quad;

        const float ApronTop = 0.12f;
        GroundDecals _decals;

        // Base flags ---------------------------------------------------------
        public const float PerimeterOffset = 34f;
        public const float PerimeterWallScale = 1.35f;
        public const float PerimeterTowerScale = 1.25f;
        public const float TrenchScale = 1.5f;
        public const float TrenchStep = 85f;
        public const float FlagPoleHeight = 7f;
        public const string BaseFlagsContainer = "[BaseFlags]";
        public const int MaxWaterRuns = 16384;
        public const int MaxWaterVertices = 65536;
        const int ResourceCellsPerChunk = 32;
        const int ResourceChunksPerFrame = 4;
        static Material s_flagMaterial;
        static Mesh s_cubeMesh;
        MaterialPropertyBlock _flagBlock;
        Vector3[] _crystalVertices;
        Vector3[] _crystalNormals;
        Vector2[] _crystalUvs;
        int[][] _crystalTriangles;
        Material[] _crystalMaterials;
        int _resourceSlotCount;
        GameObject _viewRoot;
        GameObject _lastFeatureHolder;
        Texture2D _groundDetail;
        MatchStamp CurrentStampForBuild;

        int[] _blueKeyList;
        ResourceChunk _blueChunk;
        bool _blueDirty;
        float _resourceGridSize;

        /// <summary>
        /// Returns null, painting nothing, when the prop set or either bridge prefab is missing.
        /// Otherwise it creates a root at the layout centre carrying the footprint on a
        /// BridgeVisualAnchor. A Deck child holds layout.Segments middle pieces and an Approach
        /// child holds the near and far ramps.
        /// </summary>
        GameObject BuildSyntyBridge(ObstacleGeometry obs,
                                    MapViewStyle style)
        {
            MapControlPropSet props = MapControlPropSet.Load();
            if (props == null
                || props.BridgeMiddle == null
                || props.BridgeRamp == null)
            {
                return null;
            }

            // The footprint comes from the obstacle centre and size together with _gridSize; this
            // one Rect drives the ground paint, the water panel, the layout and the anchor.
            Rect footprint = BridgeVisualLayout.SnappedFootprint(
                obs.CenterX,
                obs.CenterZ,
                obs.SizeX,
                obs.SizeZ,
                _gridSize);
            BridgeVisualLayout layout =
                BridgeVisualLayout.FromFootprint(footprint);
            // Ground paint and the water panel go directly under _viewRoot rather than under the
            // bridge root, so they are not part of the returned hierarchy.
            AddWaterUnderBridge(obs.Name, footprint, style);

            GameObject root = new GameObject("Bridge_" + obs.Name);
            root.transform.SetParent(_viewRoot.transform, false);
            root.transform.localPosition = layout.Center;
            root.AddComponent<BridgeVisualAnchor>().Footprint = footprint;

            Transform deck = new GameObject(BridgeDeckChild).transform;
            deck.SetParent(root.transform, false);
            for (int i = 0; i < layout.Segments; i++)
            {
                BridgeVisualLayout.Place(
                    props.BridgeMiddle,
                    deck,
                    "Middle_" + i,
                    layout.MiddleOffset(i),
                    layout.Yaw,
                    layout.MiddleScale);
            }

            Transform approach = new GameObject(BridgeApproachChild).transform;
            approach.SetParent(root.transform, false);
            // s takes only -1 (near ramp) and +1 (far ramp); the sign selects the end offset and
            // the outward yaw.
            for (int s = -1; s <= 1; s += 2)
            {
                BridgeVisualLayout.Place(
                    props.BridgeRamp,
                    approach,
                    s < 0 ? "Ramp_Near" : "Ramp_Far",
                    layout.EndOffset(s),
                    layout.OutwardYaw(s),
                    layout.RampScale);
            }

            return root;
        }

        /// <summary>
        /// Paints dirt, then rock, over the footprint and lays a flat water quad in _viewRoot
        /// space. It reuses the material of an existing WaterMesh child when there is one, else
        /// asks GetOrCreateMaterial with the style's water template. With no material it returns
        /// after painting and adds no panel.
        /// </summary>
        void AddWaterUnderBridge(string name, Rect footprint, MapViewStyle style)
        {
            _painter?.Rect(MapGroundPainter.Layer.Dirt,
                footprint.xMin, footprint.yMin,
                footprint.xMax, footprint.yMax,
                0.7f, 5f);
            _painter?.Rect(MapGroundPainter.Layer.Rock,
                footprint.xMin, footprint.yMin,
                footprint.xMax, footprint.yMax,
                0.35f, 1.5f);
            Renderer res =
                _viewRoot.transform.Find("WaterMesh")?.GetComponent<Renderer>();
            Material water = res != null
                ? res.sharedMaterial
                : GetOrCreateMaterial(style.WaterMaterialTemplate, style.WaterColor);
            if (water == null)
            {
                return;
            }

            GameObject panel = new GameObject("BridgeWater_" + name);
            panel.transform.SetParent(_viewRoot.transform, false);
            Mesh mesh = new Mesh();
            mesh.name = "BridgeWater_" + name;
            // The mesh is recorded in _ownedMeshes, so the view keeps track of it alongside its
            // other generated meshes.
            _ownedMeshes.Add(mesh);

            // Maps x to 0..1 across the whole map width so the panel samples the same water
            // texture coordinates as the full map; e.g. _gridW 100, _gridSize 2 gives invX 1/200,
            // and x = 50 gives u 0.25. Without a grid both factors are 0 and every UV is zero.
            float invX = _gridW > 0 && _gridSize > 0f
                ? 1f / (_gridW * _gridSize) : 0f;
            float invZ = _gridH > 0 && _gridSize > 0f
                ? 1f / (_gridH * _gridSize) : 0f;
            float x0 = footprint.xMin;
            float x1 = footprint.xMax;
            float z0 = footprint.yMin;
            float z1 = footprint.yMax;
            // The quad sits at y 0.05, just above the ground plane.
            mesh.vertices = new[]
            {
                new Vector3(x0, 0.05f, z0),
                new Vector3(x1, 0.05f, z0),
                new Vector3(x1, 0.05f, z1),
                new Vector3(x0, 0.05f, z1)
            };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.uv = new[]
            {
                new Vector2(x0 * invX, z0 * invZ),
                new Vector2(x1 * invX, z0 * invZ),
                new Vector2(x1 * invX, z1 * invZ),
                new Vector2(x0 * invX, z1 * invZ)
            };
            // Vertices run (x0,z0), (x1,z0), (x1,z1), (x0,z1). Both triangles wind clockwise seen
            // from above, which Unity treats as front-facing, so the panel shows to a camera
            // looking down.
            mesh.triangles = new[] { 0, 3, 1, 1, 3, 2 };
            panel.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = panel.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = water;
            // Shadow casting is turned off for the water panel.
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// The text hashed is the blueprint hash, the map name (or "map" when null) and a fixed
        /// suffix, each char XORed in as its full UTF-16 value. The eight bytes of SeedOrCursor
        /// follow, least significant first. Equal inputs always give the same seed, so decor is
        /// reproducible per blueprint.
        /// </summary>
        public static uint DecorSeed(MapBlueprint blueprint)
        {
            // FNV-1a over the blueprint hash, map name and provenance seed.
            uint h = 2166136261u;
            string text = blueprint.BlueprintHash + "|"
                + (blueprint.MapName ?? "map") + "|decor-v3";
            for (int i = 0; i < text.Length; i++)
            {
                h = (h ^ text[i]) * 16777619u;
            }
            // The unchecked conversion keeps the two's-complement bits of a negative value instead
            // of failing under a checked context.
            ulong value = unchecked((ulong)blueprint.Provenance.SeedOrCursor);
            for (int i = 0; i < 8; i++)
            {
                h = (h ^ (byte)(value & 0xFF)) * 16777619u;
                value >>= 8;
            }
            return h;
        }

        /// <summary>
        /// Does nothing when the palette or blueprint is null. The biome name is trimmed and
        /// lower-cased, and an empty name falls back to "temperate". CurrentBlueprintForBuild is
        /// set for the duration and cleared at the end. The mask must be built after Begin and
        /// before any placement, and Seal must follow every Add.
        /// </summary>
        void BuildDecor(MapBlueprint blueprint, MapViewStyle style,
                        List<(double cx, double cz, double radiusSq)> landmarks)
        {
            BiomeEnvironmentPalette pal = style.EnvironmentPalette;
            if (pal == null || blueprint == null)
            {
                return;
            }
            string biome = string.IsNullOrEmpty(blueprint.Biome)
                ? "temperate" : blueprint.Biome.Trim().ToLowerInvariant();
            BiomeEnvironmentPalette.BiomePrefabs set = pal.GetBiome(biome);
            CurrentBlueprintForBuild = blueprint;

            GameObject holder = new GameObject("[Decor]");
            holder.transform.SetParent(_viewRoot.transform, false);
            _decor = holder.AddComponent<MapDecorRenderer>();
            float W = (float)blueprint.MapWidth;
            float H = (float)blueprint.MapHeight;
            // Bounds span from -400 to map size plus RingOuter plus 40 on each axis; e.g. a 512 m
            // map gives a 912 m far corner. The low corner lies beyond -RingOuter, so ring pieces
            // on every side stay inside. The lambda resolves each material through the biome first
            // and then to its instanced form.
            _decor.Begin(new Vector2(-400f, -400f),
                         new Vector2(W + RingOuter + 40f,
                                     H + RingOuter + 40f),
                         _viewRoot.transform.localToWorldMatrix,
                         m => pal.ResolveInstanced(
                             pal.ResolveBiomeMaterial(m, biome)));
            BuildDecorMask(blueprint, landmarks);
            // The blocked-cell count is only reported in DecorStats.
            int blocked = 0;
            for (int i = 0; i < _decorBlocked.Length; i++)
            {
                if (_decorBlocked[i])
                {
                    blocked++;
                }
            }

            uint seed = DecorSeed(blueprint);

            PlaceBasePerimeters(blueprint, pal.BasePerimeter);

            // Each stage gets its own Random seeded from a different multiple and offset of the
            // decor seed, masked to a non-negative int. A change in how many draws one stage takes
            // therefore never shifts another stage's results.
            PlaceTrenches(blueprint, pal.BasePerimeter,
                new System.Random(unchecked((int)seed * 977 + 11)
                                  & 0x7FFFFFFF));

            // TotalInstances snapshots taken between stages turn into per-stage counts in
            // DecorStats; this first one covers perimeters and trenches.
            int afterFeatures = _decor.TotalInstances;

            if (set != null && set.decor != null && set.decor.Length > 0)
            {
                // Vegetation is used only when the biome ships decor layers; otherwise the legacy
                // foliage path runs, and that path itself returns early when the set is null. Both
                // paths use the same seed expression, since only one runs.
                PlaceVegetation(blueprint, set.decor,
                    new System.Random(unchecked((int)seed) & 0x7FFFFFFF), seed);
            }
            else
            {
                PlaceLegacyFoliage(blueprint, set,
                    new System.Random(unchecked((int)seed) & 0x7FFFFFFF));
            }

            int afterVegetation = _decor.TotalInstances;

            // Background ring outside the playable map.
            if (set != null)
            {
                // The ring needs a biome set; PlaceBackgroundRing also returns early when the
                // set's ring array is null or empty.
                PlaceBackgroundRing(blueprint, set.backgroundRing,
                    new System.Random(unchecked((int)seed * 31 + 7)
                                      & 0x7FFFFFFF));
            }

            int afterRing = _decor.TotalInstances;

            PlaceBaseClutter(blueprint, pal.BaseClutter, landmarks,
                new System.Random(
                    unchecked((int)seed * 131 + 3) & 0x7FFFFFFF));

            // Diagnostic summary; the layer and ring lengths show -1 when the set or its array is
            // missing.
            DecorStats = string.Format(
                "perimeter={0} walls={1} extras={2} trench={3} flags={4} biome={5} layers={6} ring={7} maskBlocked={8}/{9} veg={10} ringN={11} clutter={12} kinds={13}",
                afterFeatures,
                PerimeterWallCount,
                PerimeterExtraCount,
                TrenchPieceCount,
                _flagAnchors.Count,
                biome,
                set?.decor?.Length ?? -1,
                set?.backgroundRing?.Length ?? -1,
                blocked, _decorBlocked.Length,
                afterVegetation,
                afterRing - afterVegetation,
                _decor.TotalInstances - afterRing,
                _decor.KindCount);

            // Sealing follows the last Add in this method; base flags and clouds are built
            // afterwards as separate objects.
            _decor.Seal();

            BuildBaseFlags();

            BuildSkyClouds(pal.SkyCloudPrefabs, W, H,
                unchecked((int)seed) & 0x7FFFFFFF);

            // Dropping the mask here means DecorClear, DecorCellClear and the Stamp helpers can
            // only be called during BuildDecor.
            _decorBlocked = null;
            CurrentBlueprintForBuild = null;
        }

        /// <summary>
        /// Drifting cloud cover; null when the palette has no cloud prefabs
        /// and before BuildDecor.
        /// </summary>
        public SkyClouds Clouds { get; private set; }

        /// <summary>
        /// Clouds is reset first, so a rebuild with no prefabs or no view root leaves it null
        /// rather than pointing at an earlier instance.
        /// </summary>
        void BuildSkyClouds(GameObject[] prefabs, float w, float h, int seed)
        {
            Clouds = null;
            if (prefabs == null || prefabs.Length == 0 || _viewRoot == null)
            {
                return;
            }
            GameObject holder = new GameObject("[SkyClouds]");
            holder.transform.SetParent(_viewRoot.transform, false);
            Clouds = holder.AddComponent<SkyClouds>();
            Clouds.Configure(prefabs, w, h, seed);
        }

        /// <summary>
        /// Marks the cells where decor may not go: unwalkable or water
        /// terrain, base aprons and cores, landmarks, obstacles, resource
        /// fields, runways and roads.
        /// </summary>
        void BuildDecorMask(MapBlueprint bp,
                            List<(double cx, double cz, double radiusSq)>
                                landmarks)
        {
            // Mask cells are DecorMaskCell wide, and the count rounds up; a 201 m map gives 101
            // columns, with the last one partly outside the map, and a minimum of one cell.
            float W = (float)bp.MapWidth;
            float H = (float)bp.MapHeight;
            _decorW = Mathf.Max(1, Mathf.CeilToInt(W / DecorMaskCell));
            _decorH = Mathf.Max(1, Mathf.CeilToInt(H / DecorMaskCell));
            bool[] blocked = new bool[_decorW * _decorH];
            _decorBlocked = blocked;

            // Each mask cell samples the nav cell under its centre; e.g. mask column 3 has centre
            // 7 m, and with _gridSize 4 that is grid column 1. Min clamps the overhanging last
            // cell onto the final grid column. The terrain pass is skipped when there is no
            // walkability grid.
            if (_walkable != null && _gridSize > 0f)
            {
                for (int cy = 0; cy < _decorH; cy++)
                {
                    for (int cx = 0; cx < _decorW; cx++)
                    {
                        int gx = Mathf.Min(_gridW - 1,
                            Mathf.FloorToInt((cx + 0.5f) * DecorMaskCell
                                             / _gridSize));
                        int gz = Mathf.Min(_gridH - 1,
                            Mathf.FloorToInt((cy + 0.5f) * DecorMaskCell
                                             / _gridSize));
                        int idx = gz * _gridW + gx;
                        if (!_walkable[idx] || (_water != null && _water[idx]))
                        {
                            blocked[cy * _decorW + cx] = true;
                        }
                    }
                }
            }

            // Apron rectangles are padded by 3 m on every side.
            for (int i = 0; i < _apronRects.Count; i++)
            {
                Rect r = _apronRects[i];
                StampRect(r.xMin - 3f,
                          r.yMin - 3f,
                          r.xMax + 3f,
                          r.yMax + 3f);
            }
            for (int i = 0; i < bp.BaseSites.Count; i++)
            {
                BaseSite b = bp.BaseSites[i];
                // Base discs use half the apron plus 6 m, never less than BaseCoreClearance; an
                // apron of 20 gives max(16, 22) = 22, and an apron of 40 gives 26.
                StampDisc((float)b.Position.X, (float)b.Position.Z,
                          Mathf.Max((float)b.ApronSize * 0.5f + 6f, BaseCoreClearance));
            }

            if (landmarks != null)
            {
                for (int i = 0; i < landmarks.Count; i++)
                {
                    StampDisc((float)landmarks[i].cx,
                              (float)landmarks[i].cz,
                              Mathf.Sqrt((float)landmarks[i].radiusSq));
                }
            }

            // Sim obstacle footprints.
            for (int i = 0; i < bp.Obstacles.Count; i++)
            {
                ObstacleGeometry o = bp.Obstacles[i];
                // Obstacle footprints are blocked with a 3 m margin around their half-extents.
                float hw = (float)o.SizeX * 0.5f + 3f;
                float hh = (float)o.SizeZ * 0.5f + 3f;
                StampRect((float)o.CenterX - hw, (float)o.CenterZ - hh,
                          (float)o.CenterX + hw, (float)o.CenterZ + hh);
            }

            // Resource fields.
            double cell = bp.GridSize;
            for (int i = 0; i < bp.ResourceFields.Count; i++)
            {
                ResourceFieldCell f = bp.ResourceFields[i];
                // A disc covers each resource cell's centre, using the blueprint's own GridSize,
                // with radius half a cell plus 6 m.
                StampDisc((float)((f.CellX + 0.5) * cell),
                          (float)((f.CellZ + 0.5) * cell),
                          (float)cell * 0.5f + 6f);
            }

            for (int i = 0; i < _runways.Count; i++)
            {
                Rect r = _runways[i];
                // Runways get a 2 m margin.
                StampRect(r.xMin - 2f, r.yMin - 2f, r.xMax + 2f, r.yMax + 2f);
            }
            // Each road segment is blocked as a capsule of radius 6 m around its centreline; a
            // road with fewer than two points stamps nothing.
            float roadPad = 6f;
            for (int rd = 0; rd < _roads.Count; rd++)
            {
                Vector2[] pts = _roads[rd];
                for (int i = 0; i + 1 < pts.Length; i++)
                {
                    StampCapsule(pts[i], pts[i + 1], roadPad);
                }
            }
        }

        /// <summary>
        /// Marks every cell whose square overlaps the rectangle, clamped to the mask; e.g. x from 3
        /// to 9 covers columns 1 to 4. A rectangle wholly off-map yields an empty range and marks
        /// nothing.
        /// </summary>
        void StampRect(float x0, float z0, float x1, float z1)
        {
            int cx0 = Mathf.Max(0, Mathf.FloorToInt(x0 / DecorMaskCell));
            int cx1 = Mathf.Min(_decorW - 1, Mathf.FloorToInt(x1 / DecorMaskCell));
            int cy0 = Mathf.Max(0, Mathf.FloorToInt(z0 / DecorMaskCell));
            int cy1 = Mathf.Min(_decorH - 1, Mathf.FloorToInt(z1 / DecorMaskCell));
            for (int cy = cy0; cy <= cy1; cy++)
            {
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    _decorBlocked[cy * _decorW + cx] = true;
                }
            }
        }

        /// <summary>
        /// Marks cells whose centre lies within r of (cx, cz), scanning only the clamped bounding
        /// box. With cx = 10 and r = 3, columns 3 to 6 are scanned, and all four centres (7, 9, 11,
        /// 13) are within 3 m.
        /// </summary>
        void StampDisc(float cx, float cz, float r)
        {
            int cx0 = Mathf.Max(0, Mathf.FloorToInt((cx - r) / DecorMaskCell));
            int cx1 = Mathf.Min(_decorW - 1, Mathf.FloorToInt((cx + r) / DecorMaskCell));
            int cy0 = Mathf.Max(0, Mathf.FloorToInt((cz - r) / DecorMaskCell));
            int cy1 = Mathf.Min(_decorH - 1, Mathf.FloorToInt((cz + r) / DecorMaskCell));
            float r2 = r * r;
            for (int gz = cy0; gz <= cy1; gz++)
            {
                for (int gx = cx0; gx <= cx1; gx++)
                {
                    float dx = (gx + 0.5f) * DecorMaskCell - cx;
                    float dz = (gz + 0.5f) * DecorMaskCell - cz;
                    if (dx * dx + dz * dz <= r2)
                    {
                        _decorBlocked[gz * _decorW + gx] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Scans the clamped bounding box of the segment grown by r and marks cells whose centre is
        /// within r of the segment.
        /// </summary>
        void StampCapsule(Vector2 a, Vector2 b, float r)
        {
            int cx0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.x, b.x) - r) / DecorMaskCell));
            int cx1 = Mathf.Min(_decorW - 1, Mathf.FloorToInt((Mathf.Max(a.x, b.x) + r) / DecorMaskCell));
            int cy0 = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(a.y, b.y) - r) / DecorMaskCell));
            int cy1 = Mathf.Min(_decorH - 1, Mathf.FloorToInt((Mathf.Max(a.y, b.y) + r) / DecorMaskCell));
            float r2 = r * r;
            for (int cy = cy0; cy <= cy1; cy++)
            {
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    Vector2 p = new Vector2((cx + 0.5f) * DecorMaskCell,
                                            (cy + 0.5f) * DecorMaskCell);
                    if (SegmentDistanceSq(p, a, b) <= r2)
                    {
                        _decorBlocked[cy * _decorW + cx] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Projects p onto the segment, clamps the parameter to the ends, and returns the squared
        /// distance. A segment shorter than about 0.001 m collapses to point a.
        /// </summary>
        static float SegmentDistanceSq(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float lenSq = ab.sqrMagnitude;
            float t = lenSq > 1e-6f
                ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / lenSq) : 0f;
            Vector2 q = a + ab * t;
            return (q - p).sqrMagnitude;
        }

        /// <summary>True when the centre cell is clear and, for radii above
        /// 1 m, eight points on the footprint ring are clear too.</summary>
        bool DecorClear(float x, float z, float radius)
        {
            // The centre cell is tested first, so a blocked or off-map centre rejects the
            // placement at once.
            if (!DecorCellClear(x, z))
            {
                return false;
            }
            if (radius <= 1f)
            {
                return true;
            }
            // The diagonal points use 0.7 of the radius, close to 1/sqrt(2), so they lie near the
            // circle at 45 degrees; radius 4 tests (+-2.8, +-2.8). Only these nine points are
            // tested, not the cells between them.
            return DecorCellClear(x + radius, z) &&
                   DecorCellClear(x - radius, z) &&
                   DecorCellClear(x, z + radius) &&
                   DecorCellClear(x, z - radius) &&
                   DecorCellClear(x + radius * 0.7f, z + radius * 0.7f) &&
                   DecorCellClear(x - radius * 0.7f, z - radius * 0.7f) &&
                   DecorCellClear(x + radius * 0.7f, z - radius * 0.7f) &&
                   DecorCellClear(x - radius * 0.7f, z + radius * 0.7f);
        }

        bool DecorCellClear(float x, float z)
        {
            int cx = Mathf.FloorToInt(x / DecorMaskCell);
            int cz = Mathf.FloorToInt(z / DecorMaskCell);
            if (cx < 0 || cz < 0 || cx >= _decorW || cz >= _decorH)
            {
                // Any point off the mask counts as blocked, so decor placed through this check
                // stays inside the map rectangle.
                return false; // outside the map
            }
            return !_decorBlocked[cz * _decorW + cx];
        }

        /// <summary>
        /// Scatter the biome's weighted decor layers, thinned per layer by
        /// Perlin-noise clustering and spread over the quality tiers.
        /// </summary>
        void PlaceVegetation(MapBlueprint bp,
                             BiomeEnvironmentPalette.DecorLayer[] layers,
                             System.Random rnd, uint seed)
        {
            // Positions are drawn inside a 6 m margin from each map edge.
            float W = (float)bp.MapWidth;
            float H = (float)bp.MapHeight;
            float edge = 6f;

            // Only layers with at least one prefab contribute weight, and negative weights count
            // as zero; if nothing remains the method places nothing.
            float total = 0f;
            for (int i = 0; i < layers.Length; i++)
            {
                if (layers[i] != null && layers[i].prefabs != null
                    && layers[i].prefabs.Length > 0)
                {
                    total += Mathf.Max(0f, layers[i].weight);
                }
            }
            if (total <= 0f)
            {
                return;
            }

            // Each layer gets its own random offset into Perlin space, so different layers cluster
            // in different places.
            float[] phaseX = new float[layers.Length];
            float[] phaseZ = new float[layers.Length];
            for (int i = 0; i < layers.Length; i++)
            {
                phaseX[i] = (float)(rnd.NextDouble() * 5000.0);
                phaseZ[i] = (float)(rnd.NextDouble() * 5000.0);
            }

            // Shared tier budgets: up to 600 Low and 1200 Medium instances, after which placements
            // fall through to High.
            int lowLeft = DecorLowCount;
            int mediumLeft = 1200;
            int placed = 0;
            int attempts = 0;
            int maxAttempts = DecorHighCount * 30;
            // The loop stops at DecorHighCount placed or after 30 times that many attempts
            // (132000), whichever comes first, so crowded masks cannot loop forever.
            while (placed < DecorHighCount && attempts++ < maxAttempts)
            {
                // Weighted biome-layer selection.
                double pick = rnd.NextDouble() * total;
                int idx = 0;
                for (; idx < layers.Length; idx++)
                {
                    BiomeEnvironmentPalette.DecorLayer l = layers[idx];
                    if (l == null || l.prefabs == null || l.prefabs.Length == 0)
                    {
                        continue;
                    }
                    pick -= Mathf.Max(0f, l.weight);
                    if (pick <= 0.0)
                    {
                        break;
                    }
                }
                // If rounding leaves the pick positive past the end, the last layer is taken; if
                // that layer is unusable the attempt is skipped below.
                if (idx >= layers.Length)
                {
                    idx = layers.Length - 1;
                }
                BiomeEnvironmentPalette.DecorLayer layer = layers[idx];
                if (layer == null || layer.prefabs == null
                    || layer.prefabs.Length == 0)
                {
                    continue;
                }

                // Each attempt that reaches this point takes all six draws before any test, so the
                // random sequence advances the same way whether or not the candidate is kept.
                float x = edge + (float)rnd.NextDouble() * (W - edge * 2f);
                float z = edge + (float)rnd.NextDouble() * (H - edge * 2f);
                double rotation = rnd.NextDouble();
                double scaleT = rnd.NextDouble();
                double pickT = rnd.NextDouble();

                double threshold = rnd.NextDouble();
                float noise = Mathf.PerlinNoise(
                    (x + phaseX[idx]) / 85f,
                    (z + phaseZ[idx]) / 85f);
                // SmoothStep clamps its input, so noise at or below 0.35 gives 0 and at or above
                // 0.75 gives 1. A cluster of 0 accepts everything, and a cluster of 1 uses the
                // noise alone. With cluster 0.5 and noise 0.55 the smoothstep is 0.5 and
                // acceptance is 0.75.
                float acceptance = Mathf.Lerp(
                    1f,
                    Mathf.SmoothStep(0f, 1f, (noise - 0.35f) / 0.4f),
                    Mathf.Clamp01(layer.cluster));
                if (threshold > acceptance)
                {
                    continue;
                }

                // pickT is below 1, so the product already falls inside the array; the modulo only
                // keeps the index in range.
                GameObject prefab = layer.prefabs[
                    (int)(pickT * layer.prefabs.Length) % layer.prefabs.Length];
                if (prefab == null)
                {
                    continue;
                }
                float scale = Mathf.Lerp(layer.minScale, layer.maxScale,
                    (float)scaleT);

                // Clearance is 0.6 of the scaled prefab radius, capped at 6 m; values of 1 m or
                // less make DecorClear test the centre cell only.
                float clear = Mathf.Min(6f,
                    _decor.PrefabRadius(prefab) * scale * 0.6f);
                if (!DecorClear(x, z, clear))
                {
                    continue;
                }
                // An unset minTier (the enum's default value) counts as Low, and small-grass
                // layers are never placed at Low.
                GraphicsQuality tier =
                    layer.minTier == default(GraphicsQuality)
                        ? GraphicsQuality.Low
                        : layer.minTier;
                if (layer.smallGrass
                    && tier == GraphicsQuality.Low)
                {
                    tier = GraphicsQuality.Medium;
                }
                float y = SampleVisualHeight(x, z);
                // Low picks use the Low budget first, then spill to Medium, then to High. Medium
                // picks draw on the same Medium budget, so Low-spilled and native Medium instances
                // compete for its 1200 slots.
                if (tier == GraphicsQuality.Low)
                {
                    if (lowLeft > 0)
                    {
                        lowLeft--;
                    }
                    else if (mediumLeft > 0)
                    {
                        tier = GraphicsQuality.Medium;
                        mediumLeft--;
                    }
                    else
                    {
                        tier = GraphicsQuality.High;
                    }
                }
                else if (tier == GraphicsQuality.Medium)
                {
                    if (mediumLeft > 0)
                    {
                        mediumLeft--;
                    }
                    else
                    {
                        tier = GraphicsQuality.High;
                    }
                }
                bool shadow = layer.castShadows;
                if (_decor.Add(prefab, new Vector3(x, y, z),
                    (float)(rotation * 360.0), scale, tier, shadow))
                {
                    // Only instances the renderer accepts count toward the cap.
                    placed++;
                }
            }
        }

        /// <summary>Legacy foliage layer (used only when a biome set ships
        /// no decor layers).</summary>
        void PlaceLegacyFoliage(MapBlueprint bp,
                                BiomeEnvironmentPalette.BiomePrefabs biome,
                                System.Random rnd)
        {
            if (biome == null || biome.foliage == null
                || biome.foliage.Length == 0)
            {
                return;
            }
            // The target count is 30 unless BiomeDefinitions has an entry for the raw blueprint
            // biome name, which is not trimmed or lower-cased here.
            int count = 30;
            BiomeDefinition biomeDefinition;
            if (BiomeDefinitions.TryGet(bp.Biome, out biomeDefinition))
            {
                count = biomeDefinition.FoliageCount;
            }
            float W = (float)bp.MapWidth;
            float H = (float)bp.MapHeight;
            int placed = 0;
            // Up to 25 attempts per target instance.
            for (int attempts = 0; attempts < count * 25 && placed < count;
                 attempts++)
            {
                // A 20 m edge margin, uniform yaw and a scale between 0.85 and 1.2, all drawn
                // before the 3 m clearance test.
                float x = 20f + (float)rnd.NextDouble() * (W - 40f);
                float z = 20f + (float)rnd.NextDouble() * (H - 40f);
                float rotation = (float)(rnd.NextDouble() * 360);
                float s = (float)(0.85 + rnd.NextDouble() * 0.35);
                if (!DecorClear(x, z, 3f))
                {
                    continue;
                }
                // The foliage prefab is chosen by how many have been placed so far, not by a
                // random draw.
                GameObject prefab = biome.PickFoliage(placed);
                if (prefab != null && _decor.Add(prefab,
                    new Vector3(x, SampleVisualHeight(x, z), z), rotation, s,
                    GraphicsQuality.Low, true))
                {
                    placed++;
                }
            }
        }

        /// <summary>Even ring of background decor just outside the map.</summary>
        void PlaceBackgroundRing(MapBlueprint bp, GameObject[] ring,
                                 System.Random rnd)
        {
            if (ring == null || ring.Length == 0)
            {
                return;
            }
            float W = (float)bp.MapWidth;
            float H = (float)bp.MapHeight;

            // Two bands: a near band from 105 to 195 m at 26 m spacing and scale 1.6 to 2.4 on the
            // Low tier, and a far band from 225 to 360 m at 40 m spacing and scale 2.4 to 3.6 on
            // Medium.
            PlaceRingBand(W, H, ring, rnd, RingInner, 195f, 26f, 1.6f, 2.4f,
                GraphicsQuality.Low);
            PlaceRingBand(W, H, ring, rnd, 225f, RingOuter, 40f, 2.4f, 3.6f,
                GraphicsQuality.Medium);
        }

        void PlaceRingBand(float w, float h, GameObject[] ring,
                           System.Random rnd, float inner, float outer,
                           float spacing, float minS, float maxS,
                           GraphicsQuality tier)
        {
            // Perimeter of the map rectangle grown by inner on each side, 2 * ((w + 2 inner) + (h
            // + 2 inner)). For a 500 m square and inner 105 this gives 2840 m, so 110 slots at 26
            // m spacing. Despite its name, perSide counts slots around the whole perimeter.
            float perimeter = 2f * (w + h + 4f * inner);
            int perSide = Mathf.CeilToInt(perimeter / spacing);
            for (int i = 0; i < perSide; i++)
            {
                // Each piece lands at a random point in the first 60 percent of its slot, so
                // pieces never pile up at slot boundaries.
                float t = ((i + (float)rnd.NextDouble() * 0.6f)
                           / perSide) * perimeter;
                float off = Mathf.Lerp(inner, outer,
                    (float)rnd.NextDouble());
                Vector2 p;
                float heading;
                float ww = w + 2f * inner;
                float hh = h + 2f * inner;
                // t is walked side by side: bottom edge facing 0 degrees, right edge 270, top edge
                // 180, left edge 90. Each piece is pushed outward by off, which is at least inner.
                if (t < ww)
                {
                    p = new Vector2(-inner + t, -off);
                    heading = 0f;
                }
                else if ((t -= ww) < hh)
                {
                    p = new Vector2(w + off, -inner + t);
                    heading = 270f;
                }
                else if ((t -= hh) < ww)
                {
                    p = new Vector2(w + inner - t, h + off);
                    heading = 180f;
                }
                else
                {
                    t -= ww;
                    p = new Vector2(-off, h + inner - t);
                    heading = 90f;
                }
                // The prefab index is drawn even when the chosen entry is null, so null entries do
                // not shift later draws.
                GameObject prefab = ring[rnd.Next(ring.Length)];
                float yaw = heading + (float)(rnd.NextDouble() * 50 - 25);
                float s = Mathf.Lerp(minS, maxS, (float)rnd.NextDouble());
                if (prefab != null)
                {
                    // Ring pieces skip the mask, sit 1.5 m below ground level and cast no shadows.
                    _decor.Add(prefab,
                        new Vector3(p.x, -1.5f, p.y), yaw, s, tier,
                        false);
                }
            }
        }

        /// <summary>Clutter rings around each base apron and each landmark,
        /// each piece turned to flank its centre.</summary>
        void PlaceBaseClutter(MapBlueprint bp,
                              BiomeEnvironmentPalette.ClutterEntry[]
                                  clutter,
                              List<(double cx, double cz, double radiusSq)>
                                  landmarks,
                              System.Random rnd)
        {
            // Weights are totalled the same way as in PlaceVegetation; entries without a prefab
            // add nothing, and a zero total places nothing.
            if (clutter == null || clutter.Length == 0)
            {
                return;
            }
            float total = 0f;
            for (int i = 0; i < clutter.Length; i++)
            {
                if (clutter[i] != null && clutter[i].prefab != null)
                {
                    total += Mathf.Max(0f, clutter[i].weight);
                }
            }
            if (total <= 0f)
            {
                return;
            }
            for (int i = 0; i < bp.BaseSites.Count; i++)
            {
                BaseSite b = bp.BaseSites[i];
                float bx = (float)b.Position.X;
                float bz = (float)b.Position.Z;
                // Base rings start at half the apron plus 7 m, never under 24 m, span 14 m and aim
                // for 48 pieces; an apron of 40 gives a ring from 27 to 41 m.
                float inner = Mathf.Max((float)b.ApronSize * 0.5f + 7f, 24f);
                PlaceClutterRing(bx, bz, inner, inner + 14f, 48, clutter,
                    total, rnd);
            }

            if (landmarks != null)
            {
                for (int i = 0; i < landmarks.Count; i++)
                {
                    // Landmark rings run from 2 to 10 m beyond the landmark radius and aim for 10
                    // pieces.
                    float r = Mathf.Sqrt((float)landmarks[i].radiusSq);
                    PlaceClutterRing((float)landmarks[i].cx,
                        (float)landmarks[i].cz, r + 2f, r + 10f, 10,
                        clutter, total, rnd);
                }
            }
        }

        void PlaceClutterRing(float cx, float cz, float inner, float outer,
                              int count,
                              BiomeEnvironmentPalette.ClutterEntry[]
                                  clutter,
                              float total, System.Random rnd)
        {
            // Up to 12 attempts per target piece. Each attempt picks one angle and distance and
            // places a cluster of 1 to 3 members, each jittered by up to 2 m. A member that fails
            // a check is dropped, not retried.
            int placed = 0;
            for (int attempts = 0; attempts < count * 12 && placed < count;
                 attempts++)
            {
                float angle = (float)(rnd.NextDouble() * Math.PI * 2.0);
                float dist = Mathf.Lerp(inner, outer,
                    (float)rnd.NextDouble());
                int cluster = 1 + rnd.Next(3);
                for (int member = 0; member < cluster && placed < count;
                     member++)
                {
                    float px = cx + Mathf.Cos(angle) * dist
                               + (float)(rnd.NextDouble() * 4 - 2);
                    float pz = cz + Mathf.Sin(angle) * dist
                               + (float)(rnd.NextDouble() * 4 - 2);
                    BiomeEnvironmentPalette.ClutterEntry e
                        = PickClutter(clutter, total, rnd.NextDouble());
                    if (e == null || e.prefab == null)
                    {
                        continue;
                    }
                    float scale = Mathf.Lerp(e.minScale, e.maxScale,
                        (float)rnd.NextDouble());
                    float rad = Mathf.Min(4f,
                        _decor.PrefabRadius(e.prefab) * scale * 0.5f);
                    if (!RoadAndCellClear(px, pz, rad))
                    {
                        continue;
                    }
                    // Atan2 of the offset toward the centre, x before z, gives the heading to the
                    // centre in degrees. Adding 90 turns the piece side-on, plus up to 12 degrees
                    // of jitter.
                    float flank = Mathf.Atan2(cx - px, cz - pz)
                                  * Mathf.Rad2Deg + 90f
                                  + (float)(rnd.NextDouble() * 24 - 12);
                    // Tiers alternate by placed count, even counts on Medium and odd ones on High,
                    // so roughly half the clutter drops out on Medium settings.
                    GraphicsQuality tier = (placed % 2 == 0)
                        ? GraphicsQuality.Medium : GraphicsQuality.High;
                    float py = SampleVisualHeight(px, pz);
                    if (_decor.Add(e.prefab, new Vector3(px, py, pz), flank,
                        scale, tier, true))
                    {
                        placed++;
                    }
                }
            }
        }

        static BiomeEnvironmentPalette.ClutterEntry
            PickClutter(BiomeEnvironmentPalette.ClutterEntry[] list,
                        float total, double r)
        {
            // Same subtract-weights walk as the vegetation pick. If rounding leaves a remainder,
            // the last entry is returned, which may be null or prefabless; callers check for that.
            double at = r * total;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == null || list[i].prefab == null)
                {
                    continue;
                }
                at -= Mathf.Max(0f, list[i].weight);
                if (at <= 0.0)
                {
                    return list[i];
                }
            }
            return list[list.Length - 1];
        }
    }
}
