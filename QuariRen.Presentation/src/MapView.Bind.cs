using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed partial class MapView : MonoBehaviour
    {
        // Materials made from a style template and a tint, one per pair; released by Unbind.
        private readonly Dictionary<(Material, Color), Material> _materialCache = new();

        /// <summary>
        /// Builds the view of a map under a fresh view root: ground, water, landmarks, aprons,
        /// roads, obstacles, bridges, borders, decor and decals, then the crystal geometry the
        /// resource updates draw with. A bound view is unbound first.
        /// </summary>
        public void Bind(MatchStamp stamp, MapBlueprint blueprint, MapViewStyle style)
        {
            if (blueprint == null) throw new ArgumentNullException(nameof(blueprint));
            if (style == null) throw new ArgumentNullException(nameof(style));
            // Every build step works in map-local coordinates offset only by the root position.
            if (!IsValidRootTransform(transform))
                throw new InvalidOperationException("The map view root must be finite, unrotated and unscaled.");
            if (!IsValidColor(style.GroundColor) || !IsValidColor(style.WaterColor) || !IsValidColor(style.BridgeColor)
                || !IsValidColor(style.ApronColor) || !IsValidColor(style.RockColor) || !IsValidColor(style.ResourceColor))
                throw new ArgumentException("Map style colours must be finite and within 0..1.", nameof(style));
            if (IsBound || _viewRoot != null) Unbind();

            CurrentStampForBuild = stamp;
            CurrentStamp = stamp;
            CurrentBlueprint = blueprint;
            CurrentBlueprintHash = blueprint.BlueprintHash;
            // Bound from here on: the build steps below sample the view's heights and water.
            IsBound = true;
            _viewRoot = new GameObject("[MapView]");
            _viewRoot.transform.SetParent(transform, false);
            string biome = string.IsNullOrEmpty(blueprint.Biome) ? "temperate" : blueprint.Biome.Trim().ToLowerInvariant();

            // Ground paint goes down first (banks, landmark wear, aprons, roads, craters, rock
            // feet, trenches) and is baked by FinishGround once every painting step has run.
            WaterPlan waterPlan = PlanWater(blueprint);
            BeginGround(blueprint, style, waterPlan);
            PaintRiverBanks(waterPlan);
            var landmarks = BuildLandmarks(blueprint, style);
            PaintLandmarkWear(landmarks, biome);
            BuildAprons(blueprint, style);
            BuildRoads(blueprint, landmarks);
            BuildGroundFeatures(blueprint, style, landmarks);
            // The water surface comes before the bridges, whose water panels reuse its material.
            BuildWater(blueprint, style, waterPlan);
            double tallest = BuildObstacles(blueprint, style);
            BuildRiverBankRocks(blueprint, style);
            BuildMapBorders(blueprint, style);
            BuildDecor(blueprint, style, landmarks);
            FinishGround(blueprint, style);
            CreateDecals(style);

            PrepareCrystalGeometry(style);
            _resourceGridSize = (float)blueprint.GridSize;
            _blueGridWidth = blueprint.GridWidth;
            foreach (int key in BlueTiberium.Select(blueprint)) _blueKeys.Add(key);
            _blueKeyList = new int[_blueKeys.Count];
            _blueKeys.CopyTo(_blueKeyList);

            // Air units are drawn clear of the tallest drawn feature.
            RecommendedAirRenderHeight = Math.Max(blueprint.AirCruiseHeight, tallest + style.AirRockClearance);
            CurrentStampForBuild = default;
            RegisterFogProps();
        }

        /// <summary>Destroys everything the last Bind built and forgets its map.</summary>
        public void Unbind()
        {
            ReleaseGroundResources();
            ClearBaseFlags();
            ResetFogReveal();
            DestroyNow(_viewRoot);
            _viewRoot = null;
            DestroyNow(_groundDetail);
            _groundDetail = null;
            for (int i = 0; i < _ownedMeshes.Count; i++) DestroyNow(_ownedMeshes[i]);
            _ownedMeshes.Clear();
            for (int i = 0; i < _ownedMaterials.Count; i++) DestroyNow(_ownedMaterials[i]);
            _ownedMaterials.Clear();
            _materialCache.Clear();
            _featureHolders.Clear();
            _bridgeObjects.Clear();
            _runways.Clear();
            _decor = null;
            Clouds = null;
            _lastFeatureHolder = null;

            _resourceChunks.Clear();
            _resourceSlots.Clear();
            _freeResourceSlots.Clear();
            _resourceSlotCount = 0;
            Array.Clear(_resourceChunkDirty, 0, _resourceChunkDirty.Length);
            Array.Clear(_resourceActive, 0, _resourceActive.Length);
            Array.Clear(_resourceSeen, 0, _resourceSeen.Length);
            _blueKeys.Clear();
            _blueKeyList = null;
            _blueChunk = null;
            _blueDirty = false;
            _crystalVertices = null;
            _crystalNormals = null;
            _crystalUvs = null;
            _crystalTriangles = null;
            _crystalMaterials = null;

            IsBound = false;
            CurrentStamp = default;
            CurrentBlueprint = null;
            CurrentBlueprintHash = null;
            RecommendedAirRenderHeight = 0;
        }

        /// <summary>
        /// Takes the match's resource cells: each cell keeps one crystal slot while it is listed,
        /// and a cell no longer listed gives its slot back. Only the chunks whose cells changed
        /// are rebuilt (a few per frame, in LateUpdate). Cells of another stamp are ignored.
        /// </summary>
        public void UpdateResources(MatchStamp stamp, IReadOnlyList<ResourceCellSnapshot> cells)
        {
            if (!IsBound || cells == null || !stamp.Equals(CurrentStamp)) return;
            Array.Clear(_resourceSeen, 0, _resourceSlotCount);
            for (int i = 0; i < cells.Count; i++)
            {
                ResourceCellSnapshot cell = cells[i];
                if (cell.CellX < 0 || cell.CellZ < 0 || cell.CellX >= _gridW || cell.CellZ >= _gridH) continue;
                int key = cell.CellZ * _gridW + cell.CellX;
                if (!_resourceSlots.TryGetValue(key, out int slot))
                {
                    if (_freeResourceSlots.Count > 0) slot = _freeResourceSlots.Pop();
                    else if (_resourceSlotCount < _resourceCells.Length) slot = _resourceSlotCount++;
                    else continue; // every slot is taken
                    _resourceSlots[key] = slot;
                }
                _resourceSeen[slot] = true;
                bool active = cell.Amount > 0.0 && cell.MaxAmount > 0.0;
                if (!_resourceCells[slot].Equals(cell) || _resourceActive[slot] != active)
                {
                    _resourceCells[slot] = cell;
                    _resourceActive[slot] = active;
                    _resourceChunkDirty[slot / ResourceCellsPerChunk] = true;
                }
            }
            for (int slot = 0; slot < _resourceSlotCount; slot++)
            {
                if (_resourceSeen[slot]) continue;
                ResourceCellSnapshot old = _resourceCells[slot];
                int key = old.CellZ * _gridW + old.CellX;
                // A slot already given back is no longer mapped to its old cell.
                if (!_resourceSlots.TryGetValue(key, out int held) || held != slot) continue;
                _resourceSlots.Remove(key);
                _resourceActive[slot] = false;
                _freeResourceSlots.Push(slot);
                _resourceChunkDirty[slot / ResourceCellsPerChunk] = true;
            }
        }

        /// <summary>
        /// One material per template and tint: a copy of the template, or of the URP Lit shader
        /// without one, with both colour properties set. Null when neither is available.
        /// </summary>
        private Material GetOrCreateMaterial(Material template, Color color)
        {
            if (_materialCache.TryGetValue((template, color), out Material cached) && cached != null) return cached;
            Material material = null;
            if (template != null)
            {
                material = new Material(template);
            }
            else
            {
                Shader lit = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
                if (lit != null) material = new Material(lit);
            }
            if (material == null) return null;
            material.name = (template != null ? template.name : "MapView") + " (owned)";
            material.hideFlags = HideFlags.DontSave;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            _ownedMaterials.Add(material);
            _materialCache[(template, color)] = material;
            return material;
        }

        /// <summary>Rows of still-blocking water cells as runs, at most MaxWaterRuns.</summary>
        private WaterPlan PlanWater(MapBlueprint blueprint)
        {
            var plan = new WaterPlan();
            var occupancy = new OccupancyGrid(CurrentStampForBuild, blueprint);
            for (int z = 0; z < blueprint.GridHeight; z++)
            {
                int start = -1;
                for (int x = 0; x <= blueprint.GridWidth; x++)
                {
                    bool water = x < blueprint.GridWidth && occupancy.IsWaterBlocked(x, z);
                    if (water && start < 0)
                    {
                        start = x;
                    }
                    else if (!water && start >= 0)
                    {
                        if (plan.Runs.Count >= MaxWaterRuns) return plan;
                        plan.Runs.Add(new RectRun(start, x - 1, z));
                        start = -1;
                    }
                }
            }
            return plan;
        }

        /// <summary>
        /// One quad per water run, 0.05 m above the ground, with UVs over the whole map so the
        /// river shader's shore map lines up.
        /// </summary>
        private void BuildWater(MapBlueprint blueprint, MapViewStyle style, WaterPlan waterPlan)
        {
            int quads = Mathf.Min(waterPlan.Runs.Count, MaxWaterVertices / 4);
            Material water = GetOrCreateMaterial(style.WaterMaterialTemplate, style.WaterColor);
            if (quads == 0 || water == null) return;
            float invX = _gridW > 0 && _gridSize > 0f ? 1f / (_gridW * _gridSize) : 0f;
            float invZ = _gridH > 0 && _gridSize > 0f ? 1f / (_gridH * _gridSize) : 0f;
            var vertices = new Vector3[quads * 4];
            var normals = new Vector3[quads * 4];
            var uvs = new Vector2[quads * 4];
            var triangles = new int[quads * 6];
            for (int i = 0; i < quads; i++)
            {
                RectRun run = waterPlan.Runs[i];
                float x0 = run.StartX * _gridSize, x1 = (run.EndX + 1) * _gridSize;
                float z0 = run.RowZ * _gridSize, z1 = (run.RowZ + 1) * _gridSize;
                int v = i * 4;
                vertices[v] = new Vector3(x0, 0.05f, z0);
                vertices[v + 1] = new Vector3(x1, 0.05f, z0);
                vertices[v + 2] = new Vector3(x1, 0.05f, z1);
                vertices[v + 3] = new Vector3(x0, 0.05f, z1);
                for (int k = 0; k < 4; k++)
                {
                    normals[v + k] = Vector3.up;
                    uvs[v + k] = new Vector2(vertices[v + k].x * invX, vertices[v + k].z * invZ);
                }
                int t = i * 6;
                triangles[t] = v; triangles[t + 1] = v + 3; triangles[t + 2] = v + 1;
                triangles[t + 3] = v + 1; triangles[t + 4] = v + 3; triangles[t + 5] = v + 2;
            }
            var mesh = new Mesh { name = "WaterMesh" };
            _ownedMeshes.Add(mesh);
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();

            var go = new GameObject("WaterMesh");
            go.transform.SetParent(_viewRoot.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = water;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ConfigureRiverSurface(water, blueprint, style);
        }

        /// <summary>
        /// Draws every obstacle but water: bridges (indexed for the bridge view), relief and
        /// landmark features (landmark holders indexed for the garrison view) and plain rocks.
        /// Returns the tallest drawn height.
        /// </summary>
        private double BuildObstacles(MapBlueprint blueprint, MapViewStyle style)
        {
            Material rockMat = GetOrCreateMaterial(style.RockMaterialTemplate, style.RockColor);
            double tallest = 0;
            for (int i = 0; i < blueprint.Obstacles.Count; i++)
            {
                ObstacleGeometry obs = blueprint.Obstacles[i];
                if (obs.Kind == ObstacleKind.River) continue; // drawn by the water mesh
                if (obs.Kind == ObstacleKind.Bridge)
                {
                    _bridgeObjects[i] = BuildSyntyBridge(obs, style) ?? BuildBridgeSlab(obs, style);
                    continue;
                }
                _lastFeatureHolder = null;
                bool feature = MapFeatureLayout.TryParseRelief(obs.Name, out _, out _)
                    || MapFeatureLayout.TryParseLandmark(obs.Name, out _, out _, out _, out _, out _);
                double height = feature
                    ? RenderFeatureObstacle(blueprint, style, obs, rockMat)
                    : BuildPlainRock(blueprint, style, obs, rockMat);
                if (_lastFeatureHolder != null) _featureHolders[i] = _lastFeatureHolder;
                tallest = Math.Max(tallest, height);
            }
            _lastFeatureHolder = null;
            return tallest;
        }

        /// <summary>A rock prefab (or a cube) fitted to the obstacle's box, with a rock foot painted under it.</summary>
        private double BuildPlainRock(MapBlueprint blueprint, MapViewStyle style, ObstacleGeometry obs, Material fallbackMat)
        {
            GameObject prefab = style.RockPrefab != null ? style.RockPrefab
                : style.EnvironmentPalette != null ? style.EnvironmentPalette.GetRock(blueprint.Biome, StableHash(obs.Name)) : null;
            GameObject rock = InstanceOrCube(prefab, _viewRoot.transform, fallbackMat);
            rock.name = $"{obs.Kind}_{obs.Name}";
            try
            {
                RockBounds.FitToAABB(rock, transform.position, obs.CenterX, obs.CenterZ, obs.SizeX, obs.SizeZ, obs.Height, prefab != null);
            }
            catch (ArgumentException)
            {
                // A model that cannot be fitted (no renderers, degenerate box) is dropped, as a
                // degenerate feature model is.
                DestroyNow(rock);
                return 0;
            }
            PaintRockFoot(obs.CenterX, obs.CenterZ, obs.SizeX, obs.SizeZ);
            return obs.Height;
        }

        /// <summary>An instance of the prefab under the parent or, with no prefab, a cube there in the fallback material.</summary>
        private static GameObject InstanceOrCube(GameObject prefab, Transform parent, Material fallbackMat)
        {
            if (prefab != null) return UnityEngine.Object.Instantiate(prefab, parent);
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.transform.SetParent(parent, false);
            Renderer r = cube.GetComponent<Renderer>();
            if (r != null) r.sharedMaterial = fallbackMat;
            return cube;
        }

        /// <summary>A plain concrete deck over the bridge footprint when the bridge prefabs are missing.</summary>
        private GameObject BuildBridgeSlab(ObstacleGeometry obs, MapViewStyle style)
        {
            GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = "Bridge_" + obs.Name;
            RockBounds.StripColliders(slab);
            slab.transform.SetParent(_viewRoot.transform, false);
            slab.transform.localPosition = new Vector3((float)obs.CenterX, 0.3f, (float)obs.CenterZ);
            slab.transform.localScale = new Vector3((float)obs.SizeX, 0.6f, (float)obs.SizeZ);
            Renderer renderer = slab.GetComponent<Renderer>();
            if (renderer != null) renderer.sharedMaterial = GetOrCreateMaterial(style.BridgeMaterialTemplate, style.BridgeColor);
            return slab;
        }
    }
}
