using System.Collections.Generic;
using QuariRen.Presentation.Assets;
using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;

namespace QuariRen.Presentation
{
    public sealed partial class MapView : MonoBehaviour
    {
        private void BuildRiverBankRocks(
            MapBlueprint blueprint,
            MapViewStyle style)
        {
            BiomeEnvironmentPalette palette = style.EnvironmentPalette;
            if (palette == null || _water == null)
            {
                return;
            }

            GameObject root = null;
            float cell = _gridSize;
            int drawn = 0;
            for (int z = 0; z < _gridH && drawn < 280; z++)
            {
                for (int x = 0; x < _gridW && drawn < 280; x++)
                {
                    if (!_water[(z * _gridW) + x])
                    {
                        continue;
                    }

                    // Scatter rock outcrops along the river's banks: a deterministic few of the
                    // water cells that border dry land, pushed out onto that bank's face.
                    int sideX = 0;
                    int sideZ = 0;
                    // Only the first dry neighbour is used, checked in the order left, right,
                    // down, up. A cell with several dry sides is pushed toward one of them only.
                    if (x > 0 && !_water[(z * _gridW) + x - 1])
                    {
                        sideX = -1;
                    }
                    else if (x < _gridW - 1 && !_water[(z * _gridW) + x + 1])
                    {
                        sideX = 1;
                    }
                    else if (z > 0 && !_water[((z - 1) * _gridW) + x])
                    {
                        sideZ = -1;
                    }
                    else if (z < _gridH - 1 && !_water[((z + 1) * _gridW) + x])
                    {
                        sideZ = 1;
                    }

                    // A water cell surrounded by water on all four sides is not a bank cell and
                    // gets no rock.
                    if (sideX == 0 && sideZ == 0)
                    {
                        continue;
                    }

                    uint hash = Hash2(x, z, _reliefSeed);
                    // The low byte keeps a cell when it is 0..95, i.e. 96 of 256 values, so
                    // roughly 37.5% of bank cells get a rock before the bridge and cap checks.
                    if ((hash & 0xFFu) > 95u)
                    {
                        continue;
                    }

                    // The rock is pushed 0.3 cell toward the dry side. The hashed jitter of ±0.2
                    // cell runs only along the bank, so a rock pushed out on x is jittered on z
                    // and the reverse. For example, with cell=2, sideX=-1 and x=3, rx = 7 - 0.6 =
                    // 6.4.
                    float rx = ((x + 0.5f) * cell) + (sideX * cell * 0.30f)
                        + (((hash >> 8) & 0xFF) / 255f - 0.5f) * cell * 0.4f * (sideZ != 0 ? 1f : 0f);
                    float rz = ((z + 0.5f) * cell) + (sideZ * cell * 0.30f)
                        + (((hash >> 16) & 0xFF) / 255f - 0.5f) * cell * 0.4f * (sideX != 0 ? 1f : 0f);
                    // The 6-unit margin around each bridge footprint keeps rocks off bridge
                    // approaches.
                    if (NearBridge(blueprint, rx, rz, 6.0))
                    {
                        continue;
                    }

                    GameObject prefab = palette.GetRock(blueprint.Biome, (int)(hash >> 4));
                    // A palette that returns no rock prefab ends the whole pass, not just this
                    // cell, and any rocks already placed stay.
                    if (prefab == null)
                    {
                        return;
                    }

                    // The container is created lazily, so a map with no qualifying bank cells gets
                    // no empty root object.
                    if (root == null)
                    {
                        root = new GameObject("[RiverBankRocks]");
                        root.transform.SetParent(_viewRoot.transform, false);
                    }

                    GameObject rock = Object.Instantiate(prefab, root.transform);
                    // Scale and position are reset before measuring, so HorizontalRadius reads the
                    // prefab at unit scale at the origin.
                    rock.transform.localRotation = Quaternion.Euler(0f, (hash >> 20) % 360u, 0f);
                    rock.transform.localScale = Vector3.one;
                    rock.transform.localPosition = Vector3.zero;
                    // Scaled to a hashed target width and flattened a little, sunk slightly into the bank.
                    float baseWidth = HorizontalRadius(rock);
                    // The target width runs from 1.1 (nibble 0) to 2.5 (nibble 15). A prefab whose
                    // measured radius is 0.01 or less keeps scale 1, which avoids a divide by near
                    // zero.
                    float outcropWidth = 1.1f + (((hash >> 24) & 0xF) / 15f) * 1.4f;
                    float scale = baseWidth > 0.01f ? outcropWidth / baseWidth : 1f;
                    // Height is 0.7 of the horizontal scale, and the -0.35 y sinks the rock into
                    // the bank.
                    rock.transform.localScale = new Vector3(scale, scale * 0.7f, scale);
                    rock.transform.localPosition = new Vector3(rx, -0.35f, rz);
                    palette.ApplyBiomeMaterial(rock, blueprint.Biome);
                    // Rocks are scenery. Their colliders are disabled, including those on inactive
                    // children.
                    foreach (Collider col in rock.GetComponentsInChildren<Collider>(true))
                    {
                        col.enabled = false;
                    }

                    drawn++;
                }
            }
        }

        /// <summary>
        /// Compares the point against each bridge's half-extents plus the pad on both axes, an
        /// axis-aligned box test. Obstacles of other kinds are ignored.
        /// </summary>
        private static bool NearBridge(MapBlueprint bp, float x, float z, double pad)
        {
            for (int i = 0; i < bp.Obstacles.Count; i++)
            {
                ObstacleGeometry g = bp.Obstacles[i];
                if (g.Kind == ObstacleKind.Bridge
                    && System.Math.Abs(x - g.CenterX) < (g.SizeX * 0.5) + pad
                    && System.Math.Abs(z - g.CenterZ) < (g.SizeZ * 0.5) + pad)
                {
                    return true;
                }
            }

            return false;
        }

        // A stable per-cell hash mixed with the map seed.
        private static uint Hash2(int x, int z, uint seed)
        {
            // The multiplications wrap on overflow in the default unchecked context, so the same
            // (x, z, seed) always gives the same value.
            int h = (x * 374761393) + (z * 668265263) + (int)seed * unchecked((int)0x85EBCA77);
            // The unsigned shifts keep the xor-shift logical rather than sign-extending.
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)(h ^ (int)((uint)h >> 16));
        }

        public FogView FogSource { get; set; }

        /// <summary>Fog-reveal props registered from the mounted view (0 = nothing shroudable).</summary>
        public int FogPropCount { get { return _fogProps.Count; } }

        /// <summary>How many registered fog-reveal props are currently shown.</summary>
        public int FogPropsShown
        {
            get
            {
                int shown = 0;
                // Walks every prop on each read, so the cost is O(props).
                foreach (FogProp p in _fogProps)
                {
                    if (p.Shown)
                    {
                        shown++;
                    }
                }

                return shown;
            }
        }

        // ---------------------------------------------------------------------------------
        // Fog reveal
        //
        // Starting state is a full shroud: every registered scenery prop hidden, every cell
        // unknown. As the fog source reports explored cells, they are un-shrouded and the
        // props standing on them are shown.
        // ---------------------------------------------------------------------------------

        /// <summary>
        /// Registers the props under the mounted view root that the fog shroud may hide:
        /// children whose names start with one of the fog-prop prefixes, and the children of
        /// the fog-prop containers (a [Landmark_*] group contributes each of its own children).
        /// Resets the reveal state and reconciles at once.
        /// </summary>
        private void RegisterFogProps()
        {
            // The registry is rebuilt from scratch, so calling this twice does not duplicate
            // props.
            _fogProps.Clear();
            if (_viewRoot == null)
            {
                return;
            }

            Transform root = _viewRoot.transform;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                string childName = child.name;
                bool propPrefix = false;
                for (int p = 0; p < FogPropPrefixes.Length; p++)
                {
                    // An ordinal comparison keeps the prefix match culture-independent.
                    if (childName.StartsWith(FogPropPrefixes[p], System.StringComparison.Ordinal))
                    {
                        propPrefix = true;
                        break;
                    }
                }

                if (propPrefix)
                {
                    // A prefixed child is registered whole and is not also checked as a container.
                    RegisterFogProp(child.gameObject);
                    continue;
                }

                // Inside a container every child is a prop; a landmark group is split into its children.
                if (System.Array.IndexOf(FogPropContainers, childName) >= 0)
                {
                    for (int j = 0; j < child.childCount; j++)
                    {
                        Transform sibling = child.GetChild(j);
                        // Landmark groups are flattened one level only. Each of their direct
                        // children becomes its own prop with its own footprint, so parts of a
                        // landmark can reveal separately.
                        if (sibling.name.StartsWith("[Landmark_", System.StringComparison.Ordinal))
                        {
                            for (int k = 0; k < sibling.childCount; k++)
                            {
                                RegisterFogProp(sibling.GetChild(k).gameObject);
                            }
                        }
                        else
                        {
                            RegisterFogProp(sibling.gameObject);
                        }
                    }
                }
            }

            // Fresh registry: force a full reconcile so the current reveal state lands on the
            // new props.
            _fogChangeSeen = -1;
            // Turning the shroud off forces the next tick to take the reset path, so it hides
            // every new prop before revealing anything.
            _fogShroudActive = false;
            TickFogReveal();
        }

        /// <summary>Registers one fog-reveal prop: its enabled renderers and the grid cells their bounds cover.</summary>
        private void RegisterFogProp(GameObject go)
        {
            // Only renderers enabled at registration are toggled; disabled ones are left alone.
            List<Renderer> renderers = new List<Renderer>();
            // Inactive children are included in the search, but only their enabled renderers are
            // kept.
            Renderer[] children = go.GetComponentsInChildren<Renderer>(true);
            for (int c = 0; c < children.Length; c++)
            {
                if (children[c].enabled)
                {
                    renderers.Add(children[c]);
                }
            }

            Renderer[] rs = renderers.ToArray();
            // A prop without enabled renderers, or any registration made before the grid is set,
            // is skipped and never registered.
            if (rs.Length == 0 || _gridW <= 0 || _gridH <= 0 || _gridSize <= 0f)
            {
                return;
            }

            // The footprint is the union of all kept renderers' world bounds.
            Bounds b = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                b.Encapsulate(rs[i].bounds);
            }

            // Cell coordinates are taken relative to this component's position.
            Vector3 origin = transform.position;
            // Props start flagged as shown to match their renderers. A reset later hides them
            // through SetPropShown.
            FogProp prop = new FogProp
            {
                Renderers = rs,
                MinX = ClampCell(Mathf.FloorToInt((b.min.x - origin.x) / _gridSize), _gridW),
                MaxX = ClampCell(Mathf.FloorToInt((b.max.x - origin.x) / _gridSize), _gridW),
                MinZ = ClampCell(Mathf.FloorToInt((b.min.z - origin.z) / _gridSize), _gridH),
                MaxZ = ClampCell(Mathf.FloorToInt((b.max.z - origin.z) / _gridSize), _gridH),
                Shown = true,
            };
            _fogProps.Add(prop);
        }

        /// <summary>
        /// Clamps v into 0..n-1. For example, v=-3 gives 0 and v=n+2 gives n-1.
        /// </summary>
        private static int ClampCell(int v, int n)
        {
            if (v < 0)
            {
                return 0;
            }

            return v >= n ? n - 1 : v;
        }

        private bool IsCellRevealed(int cellX, int cellZ)
        {
            if (!_fogShroudActive || _revealedCells == null)
            {
                return true;  // no applicable state: nothing shroudable, everything drawn
            }

            // While the shroud is active, off-map cells count as unrevealed.
            if (cellX < 0 || cellZ < 0 || cellX >= _gridW || cellZ >= _gridH)
            {
                return false;  // off the map: unknown
            }

            return _revealedCells[(cellZ * _gridW) + cellX];
        }

        /// <summary>
        /// Reconciles shroud state and prop visibility with the fog source's current grid.
        /// </summary>
        private void TickFogReveal()
        {
            if (!IsBound && _viewRoot == null)
            {
                return;  // nothing rendered: no props to show, no shroud to uphold
            }

            FogView source = FogSource;
            bool mounted = source != null && source.IsShown && _gridW > 0 && _gridH > 0;
            if (!mounted)
            {
                if (_fogShroudActive)
                {
                    SetShroudInactive();
                }

                return;
            }

            // A fog grid whose size differs from the map counts as no fog. The shroud then stays
            // fully on.
            bool hasFog = source.HasFog && source.GridWidth == _gridW && source.GridHeight == _gridH;

            // Nothing to do while the grid, its change count and the applied stamp are unchanged.
            if (_fogShroudActive
                && hasFog
                && source.ChangeCount == _fogChangeSeen
                && source.AppliedStamp.Equals(_fogStampSeen))
            {
                return;
            }

            // Re-shroud from scratch when the shroud was off, the grid size changed, the applied
            // stamp changed, or no matching fog grid is available.
            int cells = _gridW * _gridH;
            // Reset unless the shroud is already active with a correctly sized mask and the same
            // stamp. Even then, a missing fog grid still resets.
            bool resetShroud = _fogShroudActive
                && _revealedCells != null
                && _revealedCells.Length == cells
                && source.AppliedStamp.Equals(_fogStampSeen)
                ? !hasFog
                : true;
            if (resetShroud)
            {
                // The mask is reused when its size matches, avoiding a new allocation on every
                // reset.
                if (_revealedCells == null || _revealedCells.Length != cells)
                {
                    _revealedCells = new bool[cells];
                }
                else
                {
                    System.Array.Clear(_revealedCells, 0, cells);
                }

                // Each prop is hidden here. A prop stays hidden until a cell under its footprint
                // is revealed below.
                for (int i = 0; i < _fogProps.Count; i++)
                {
                    SetPropShown(_fogProps[i], false);
                }

                MarkAllResourceChunksDirty();  // shroud re-cycled: every chunk's veil changes
            }

            // The seen stamp and count are updated before the reveal scan, so a later tick with
            // the same values skips the scan.
            _fogShroudActive = true;
            _fogStampSeen = source.AppliedStamp;
            _fogChangeSeen = source.ChangeCount;
            // The decor mask is pushed after _fogShroudActive is set, so SyncDecorShroud sends the
            // real mask instead of clearing it.
            if (resetShroud)
            {
                SyncDecorShroud();
            }

            if (!hasFog)
            {
                return;  // source mounted, no grid yet: hold the full shroud
            }

            // Un-shroud newly explored cells; cells never re-hide until the shroud resets.
            bool anyCellRevealedNow = false;
            for (int cz = 0; cz < _gridH; cz++)
            {
                for (int cx = 0; cx < _gridW; cx++)
                {
                    int index = (cz * _gridW) + cx;
                    // Revealed cells are never re-hidden here. Only a reset clears them.
                    if (_revealedCells[index])
                    {
                        continue;
                    }

                    // Any state at or above Explored reveals the cell. This relies on the enum's
                    // declared order.
                    if (source.TryGetCellState(cx, cz, out FogCellState state)
                        && state >= FogCellState.Explored)
                    {
                        _revealedCells[index] = true;
                        anyCellRevealedNow = true;
                        MarkResourceCellDirty(index);
                    }
                }
            }

            // Show each hidden prop once any cell under its footprint is revealed.
            for (int i = 0; i < _fogProps.Count; i++)
            {
                FogProp p = _fogProps[i];
                if (p.Shown)
                {
                    continue;
                }

                bool could = false;
                // The scan stops at the first revealed cell under the footprint.
                for (int cz = p.MinZ; cz <= p.MaxZ && !could; cz++)
                {
                    for (int cx = p.MinX; cx <= p.MaxX; cx++)
                    {
                        if (_revealedCells[(cz * _gridW) + cx])
                        {
                            could = true;
                            break;
                        }
                    }
                }

                if (could)
                {
                    SetPropShown(p, true);
                }
            }

            if (anyCellRevealedNow)
            {
                SyncDecorShroud();  // decor in newly revealed cells leaves the shroud
            }
        }

        private void SyncDecorShroud()
        {
            if (_decor == null)
            {
                return;
            }

            if (_fogShroudActive)
            {
                _decor.SetRevealMask(_revealedCells, _gridW, _gridH, _gridSize);
            }
            else
            {
                _decor.SetRevealMask(null, 0, 0, 0f);
            }
        }

        private void SetShroudInactive()
        {
            _fogShroudActive = false;
            _fogChangeSeen = -1;
            for (int i = 0; i < _fogProps.Count; i++)
            {
                SetPropShown(_fogProps[i], true);
            }

            MarkAllResourceChunksDirty();  // fog gone: every ore chunk shows again
            SyncDecorShroud();
        }

        private static void SetPropShown(FogProp p, bool shown)
        {
            // Repeated calls with the same state leave the renderers untouched.
            if (p.Shown == shown)
            {
                return;
            }

            p.Shown = shown;
            for (int i = 0; i < p.Renderers.Length; i++)
            {
                // Renderers destroyed since registration are skipped.
                if (p.Renderers[i] != null)
                {
                    p.Renderers[i].enabled = shown;
                }
            }
        }

        // ---- per-chunk resource fog ----------------------------------------

        /// <summary>Mark the chunk holding an authored resource cell dirty (its fog state changed).</summary>
        private void MarkResourceCellDirty(int cellIndex)
        {
            int slot;
            if (_resourceSlots.TryGetValue(cellIndex, out slot))
            {
                // Slots are packed ResourceCellsPerChunk per chunk. For example, with 64 cells per
                // chunk, slot 130 lies in chunk 2. Cells without an authored resource are ignored.
                _resourceChunkDirty[slot / ResourceCellsPerChunk] = true;
            }
        }

        /// <summary>Mark every populated chunk dirty (fog reset / shroud exit) so its veil rebakes.</summary>
        private void MarkAllResourceChunksDirty()
        {
            // Ceiling division gives the chunk count. It is also bounded by the dirty array
            // length.
            int chunks = (_resourceSlotCount + ResourceCellsPerChunk - 1) / ResourceCellsPerChunk;
            for (int c = 0; c < chunks && c < _resourceChunkDirty.Length; c++)
            {
                _resourceChunkDirty[c] = true;
            }
        }

        /// <summary>Clear fog state for a fresh View tree (re-initialize).</summary>
        private void ResetFogReveal()
        {
            _fogProps.Clear();
            _revealedCells = null;
            _fogShroudActive = false;
            _fogChangeSeen = -1;
            // A default stamp with count -1 makes the next tick treat the state as new.
            _fogStampSeen = default(MatchStamp);
        }

        public IReadOnlyList<Vector2[]> Roads
        {
            get { return _roads; }
        }

        public float SampleVisualHeight(float x, float z)
        {
            if (!IsBound)
            {
                return 0f;
            }

            // Apron rectangles win over relief, so anything planted on an apron sits on its top.
            for (int i = 0; i < _apronRects.Count; i++)
            {
                if (_apronRects[i].Contains(new Vector2(x, z)))
                {
                    return ApronTop;
                }
            }

            // Same height field the ground mesh is built on, so decals/effects planted
            // here sit on the ground.
            return MapGroundMesh.ReliefHeight(_walkDistance, _gridW, _gridH, _gridSize, x, z, _reliefSeed);
        }

        // ---- setup helpers ---------------------------------------------------------------------

        /// <summary>True when the grid cell under the point is water; false off the map, without
        /// water data, or when unbound.</summary>
        public bool IsWaterAt(float x, float z)
        {
            if (!IsBound || _water == null || _gridSize <= 0f)
            {
                return false;
            }

            // Coordinates are treated as map-local with the origin at cell (0, 0), unlike
            // RegisterFogProp, which subtracts the transform position.
            int cx = Mathf.FloorToInt(x / _gridSize);
            int cz = Mathf.FloorToInt(z / _gridSize);
            if (cx < 0 || cz < 0 || cx >= _gridW || cz >= _gridH)
            {
                return false;
            }

            return _water[(cz * _gridW) + cx];
        }

        private static uint SeedOf(MapBlueprint blueprint)
        {
            // Stable: derived only from the blueprint's hash or name.
            uint h = 2166136261u;
            // The hash is used if present, then the name, then a fixed key, so a null name never
            // throws.
            string key = blueprint.BlueprintHash ?? blueprint.MapName ?? "map";
            for (int i = 0; i < key.Length; i++)
            {
                // FNV-1a over the key's UTF-16 chars. The same key always gives the same relief
                // seed.
                h = (h ^ key[i]) * 16777619u;
            }

            return h;
        }

        /// <summary>True when the material template has the detail keyword enabled and a detail albedo
        /// map, so the ground is painted into a baked layer texture.</summary>
        private static bool UsesSplat(Material template)
        {
            return template != null
                && template.IsKeywordEnabled(DetailKeyword)
                && template.HasProperty("_DetailAlbedoMap");
        }

        // ---- STEP 3: the playable ground as one relief mesh ------------------------------------

        private void BeginGround(MapBlueprint blueprint, MapViewStyle style, WaterPlan waterPlan)
        {
            _gridW = blueprint.GridWidth;
            _gridH = blueprint.GridHeight;
            _gridSize = (float)blueprint.GridSize;
            _reliefSeed = SeedOf(blueprint);

            // Walkability is sampled once here, so later dynamic occupancy does not change the
            // relief.
            var occupancy = new OccupancyGrid(CurrentStampForBuild, blueprint);
            _walkable = new bool[_gridW * _gridH];
            for (int z = 0; z < _gridH; z++)
            {
                for (int x = 0; x < _gridW; x++)
                {
                    _walkable[(z * _gridW) + x] = occupancy.IsStaticWalkable(x, z);
                }
            }

            _water = new bool[_gridW * _gridH];
            for (int i = 0; i < waterPlan.Runs.Count; i++)
            {
                RectRun run = waterPlan.Runs[i];
                // Runs are inclusive on both ends, StartX..EndX.
                for (int x = run.StartX; x <= run.EndX; x++)
                {
                    _water[(run.RowZ * _gridW) + x] = true;
                }
            }

            // Water counts as surface as well, so the relief only rises away from walkable ground and water.
            bool[] surface = new bool[_walkable.Length];
            for (int i = 0; i < surface.Length; i++)
            {
                surface[i] = _walkable[i] || _water[i];
            }

            // Relief is driven by distance from surface cells.
            _walkDistance = MapGroundMesh.DistanceToWalkable(surface, _gridW, _gridH);

            // With the detail-layer shader the ground is painted into a layer texture baked later.
            bool splat = UsesSplat(style.GroundMaterialTemplate);
            // The painter is created only on the detail-layer path. All Paint* helpers and
            // FinishGround are no-ops without it.
            if (splat)
            {
                _painter = new MapGroundPainter(blueprint.MapWidth, blueprint.MapHeight, style.GroundTextureResolution);
            }

            var groundObject = new GameObject("Ground");
            groundObject.transform.SetParent(_viewRoot.transform, false);
            // The ground object sits at the centre of the map.
            groundObject.transform.localPosition = new Vector3((float)(blueprint.MapWidth * 0.5), 0f, (float)(blueprint.MapHeight * 0.5));

            Mesh groundMesh = MapGroundMesh.BuildPlayable(
                blueprint.MapWidth, blueprint.MapHeight,
                _walkDistance, _gridW, _gridH, _gridSize,
                _reliefSeed, out _maxRelief);
            // The mesh is listed in _ownedMeshes with the other meshes created here.
            _ownedMeshes.Add(groundMesh);

            var meshFilter = groundObject.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = groundMesh;
            var meshRenderer = groundObject.AddComponent<MeshRenderer>();
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The painted path keeps a WHITE (neutral) base; the other path tints the material and
            // tiles a detail texture over it.
            _groundMaterial = GetOrCreateMaterial(style.GroundMaterialTemplate, splat ? Color.white : style.GroundColor);
            meshRenderer.sharedMaterial = _groundMaterial;
            // Ground detail is set up only when the material exposes a base texture property.
            if (_groundMaterial != null && (_groundMaterial.HasProperty("_BaseMap") || _groundMaterial.HasProperty("_MainTex")))
            {
                _groundDetail = splat
                    ? BiomeGroundDetail.CreateDetailSlot(blueprint.Biome)
                    : BiomeGroundDetail.Create(blueprint.Biome);
                if (splat)
                {
                    ApplyDetailSlot(_groundMaterial, _groundDetail, blueprint);
                }
                else
                {
                    ApplyGroundDetail(
                        _groundMaterial,
                        _groundDetail,
                        new Vector2((float)blueprint.MapWidth / RunwayLength, (float)blueprint.MapHeight / RunwayLength),
                        Vector2.zero);
                }
            }

            // A wide skirt of barren seabed/shore so the playable map never ends at a hard rectangle.
            if (style.EnvironmentPalette != null)
            {
                var outerObject = new GameObject("OuterGround");
                outerObject.transform.SetParent(_viewRoot.transform, false);
                // The skirt sits 0.05 below the playable ground.
                outerObject.transform.localPosition = new Vector3((float)(blueprint.MapWidth * 0.5), -0.05f, (float)(blueprint.MapHeight * 0.5));

                Mesh outerMesh = MapGroundMesh.BuildOuter(
                    blueprint.MapWidth, blueprint.MapHeight, OuterGroundMargin, _reliefSeed);
                _ownedMeshes.Add(outerMesh);
                var outerFilter = outerObject.AddComponent<MeshFilter>();
                outerFilter.sharedMesh = outerMesh;
                var outerRenderer = outerObject.AddComponent<MeshRenderer>();
                outerRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Material outerMat = GetOrCreateMaterial(style.GroundMaterialTemplate, style.GroundColor);
                outerRenderer.sharedMaterial = outerMat;
                if (_groundDetail != null && outerMat != null)
                {
                    if (splat)
                    {
                        // Clear the base map and use the shared detail slot instead.
                        if (outerMat.HasProperty("_BaseMap"))
                        {
                            // On the painted path the skirt has no layer texture, so its base map
                            // is cleared and its look comes from the tint and the shared detail
                            // slot.
                            outerMat.SetTexture("_BaseMap", null);
                        }

                        ApplyDetailSlot(outerMat, _groundDetail, blueprint);
                    }
                    else
                    {
                        ApplyGroundDetail(
                            outerMat,
                            _groundDetail,
                            new Vector2((float)blueprint.MapWidth / RunwayLength, (float)blueprint.MapHeight / RunwayLength),
                            Vector2.zero);
                    }
                }
            }
        }

        private void FinishGround(MapBlueprint blueprint, MapViewStyle style)
        {
            // Returns early when the ground was not painted or has no material.
            if (_painter == null || _groundMaterial == null)
            {
                return;
            }

            GroundLayerColors colors = GroundLayerColors.For(blueprint.Biome, style.GroundColor);
            // Must run after all Rect, Disc and Road paint calls. Anything painted after this is
            // lost because the painter is dropped.
            Texture2D layers = _painter.Bake(colors, _reliefSeed);
            _ownedTextures.Add(layers);

            // The baked layers become the base texture, stretched once over the whole map.
            string[] channels = { "_BaseMap", "_MainTex" };
            for (int c = 0; c < channels.Length; c++)
            {
                if (_groundMaterial.HasProperty(channels[c]))
                {
                    _groundMaterial.SetTexture(channels[c], layers);
                    // Scale one and offset zero map the baked texture exactly once across the map.
                    _groundMaterial.SetTextureScale(channels[c], Vector2.one);
                    _groundMaterial.SetTextureOffset(channels[c], Vector2.zero);
                }
            }

            // Releasing the painter turns later paint calls into no-ops.
            _painter = null;
        }

        private static void ApplyGroundDetail(Material material, Texture texture, Vector2 tiling, Vector2 offset)
        {
            string[] channels = { "_BaseMap", "_MainTex" };
            for (int c = 0; c < channels.Length; c++)
            {
                if (material.HasProperty(channels[c]))
                {
                    material.SetTexture(channels[c], texture);
                    material.SetTextureScale(channels[c], tiling);
                    material.SetTextureOffset(channels[c], offset);
                }
            }
        }

        /// <summary>
        /// Points the material's detail albedo layer at the shared biome detail, tiled once per
        /// <see cref="RunwayLength"/> metres, and enables the detail keyword.
        /// </summary>
        private static void ApplyDetailSlot(Material material, Texture detail, MapBlueprint blueprint)
        {
            material.SetTexture("_DetailAlbedoMap", detail);
            material.SetTextureScale(
                "_DetailAlbedoMap",
                new Vector2((float)blueprint.MapWidth / RunwayLength, (float)blueprint.MapHeight / RunwayLength));
            material.SetTextureOffset("_DetailAlbedoMap", Vector2.zero);
            material.EnableKeyword(DetailKeyword);
        }

        /// <summary>A rock-layer patch painted around a footprint's centre (paint, not mesh).</summary>
        private void PaintRockFoot(double cx, double cz, double sizeX, double sizeZ)
        {
            if (_painter == null)
            {
                return;
            }

            // The disc radius is 0.62 of the larger footprint side. For example, a 10×6 footprint
            // gets a radius of 6.2.
            float radius = (float)(System.Math.Max(sizeX, sizeZ) * 0.62);
            _painter.Disc(MapGroundPainter.Layer.Rock, (float)cx, (float)cz, radius, 0.85f, 0.45f);
        }

        /// <summary>Tramped dirt (and a scorch patch on the wasteland) around the landmark anchor clearings.</summary>
        private void PaintLandmarkWear(List<(double x, double z, double radiusSq)> landmarks, string biome)
        {
            if (_painter == null || landmarks == null)
            {
                return;
            }

            // Compared with ordinal equality, so the biome must match "wasteland" exactly.
            bool wasteland = biome == "wasteland";
            for (int i = 0; i < landmarks.Count; i++)
            {
                // The dirt disc covers 0.75 of the clearing radius. The scorch disc is 0.55 of
                // that, about 0.41 of the clearing radius.
                float radius = (float)System.Math.Sqrt(landmarks[i].radiusSq) * 0.75f;
                _painter.Disc(MapGroundPainter.Layer.Dirt, (float)landmarks[i].x, (float)landmarks[i].z, radius, 0.55f, 0.7f);
                if (wasteland)
                {
                    _painter.Disc(MapGroundPainter.Layer.Scorch, (float)landmarks[i].x, (float)landmarks[i].z, radius * 0.55f, 0.4f, 0.8f);
                }
            }
        }

        /// <summary>Dirt and rock paint over every water run.</summary>
        private void PaintRiverBanks(WaterPlan waterPlan)
        {
            if (_painter == null)
            {
                return;
            }

            for (int i = 0; i < waterPlan.Runs.Count; i++)
            {
                RectRun run = waterPlan.Runs[i];
                // Each run converts from cells to world units. EndX+1 and RowZ+1 make the
                // rectangle cover the whole last cell.
                _painter.Rect(MapGroundPainter.Layer.Dirt, run.StartX * _gridSize, run.RowZ * _gridSize, (run.EndX + 1) * _gridSize, (run.RowZ + 1) * _gridSize, 0.7f, 5.0f);
                _painter.Rect(MapGroundPainter.Layer.Rock, run.StartX * _gridSize, run.RowZ * _gridSize, (run.EndX + 1) * _gridSize, (run.RowZ + 1) * _gridSize, 0.35f, TrenchScale);
            }
        }

        // ---- STEP 3: the road network ------------------------------

        private void BuildRoads(MapBlueprint blueprint, List<(double x, double z, double radiusSq)> landmarks)
        {
            // The road list is rebuilt from scratch, so a rebuild does not accumulate roads.
            _roads.Clear();

            // Landmarks are passed to the road network as extra anchors.
            List<UnityEngine.Vector2> anchors = null;
            if (landmarks != null && landmarks.Count > 0)
            {
                anchors = new List<UnityEngine.Vector2>(landmarks.Count);
                for (int i = 0; i < landmarks.Count; i++)
                {
                    anchors.Add(new UnityEngine.Vector2((float)landmarks[i].x, (float)landmarks[i].z));
                }
            }

            IReadOnlyList<Vector2[]> built = MapRoadNetwork.Build(blueprint, _walkable, _water, anchors);
            for (int i = 0; i < built.Count; i++)
            {
                _roads.Add(built[i]);
                // Roads are painted only when a painter exists. The road list is filled either
                // way.
                _painter?.Road(built[i], 7f, 1f);
            }
        }

        private void BuildAprons(MapBlueprint blueprint, MapViewStyle style)
        {
            _apronRects.Clear();

            BiomeEnvironmentPalette pal = style.EnvironmentPalette;
            GameObject tilePrefab = pal != null ? pal.ApronTile : null;

            // Lay a concrete work apron under every base site that has one.
            Material apronMat = null;
            Material lineMat = null;
            for (int i = 0; i < blueprint.BaseSites.Count; i++)
            {
                BaseSite d = blueprint.BaseSites[i];
                if (d.ApronSize <= 0)
                {
                    continue;
                }

                // The apron is clipped to the map bounds. An apron fully outside collapses to an
                // empty rectangle and is skipped.
                double minX = System.Math.Max(0, d.Position.X - (d.ApronSize * 0.5));
                double maxX = System.Math.Min(blueprint.MapWidth, d.Position.X + (d.ApronSize * 0.5));
                double minZ = System.Math.Max(0, d.Position.Z - (d.ApronSize * 0.5));
                double maxZ = System.Math.Min(blueprint.MapHeight, d.Position.Z + (d.ApronSize * 0.5));
                if (maxX <= minX || maxZ <= minZ)
                {
                    continue;
                }

                float sx = (float)(maxX - minX);
                float sz = (float)(maxZ - minZ);
                float cx = (float)((minX + maxX) * 0.5);
                float cz = (float)((minZ + maxZ) * 0.5);
                // Height samples inside the apron return its top.
                _apronRects.Add(new UnityEngine.Rect((float)minX, (float)minZ, sx, sz));
                _painter?.Rect(MapGroundPainter.Layer.Dirt, (float)minX, (float)minZ, (float)maxX, (float)maxZ, 0.75f, 7f);

                var root = new GameObject("BaseApron_Team" + d.TeamId);
                root.transform.SetParent(_viewRoot.transform, false);
                root.transform.localPosition = new Vector3(cx, 0f, cz);

                // Prefer a grid of the palette's apron tiles with painted lines; fall back to a
                // plain slab when there is no usable tile.
                if (tilePrefab != null && BuildConcreteApron(root.transform, tilePrefab, sx, sz, pal, blueprint.Biome))
                {
                    // Materials are created lazily, one line material and one slab material shared
                    // by all aprons.
                    if (lineMat == null)
                    {
                        lineMat = GetOrCreateMaterial(style.ApronMaterialTemplate, new Color(0.86f, 0.68f, 0.14f, 1f));
                    }

                    PaintApronLines(root.transform, sx, sz, lineMat);
                    continue;
                }

                if (apronMat == null)
                {
                    apronMat = GetOrCreateMaterial(style.ApronMaterialTemplate, style.ApronColor);
                }

                GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                slab.name = "Slab";
                // The slab is scenery: the primitive's own collider comes off.
                RockBounds.StripColliders(slab);
                slab.transform.SetParent(root.transform, false);
                slab.transform.localPosition = new Vector3(0f, 0.06f, 0f);
                // The cube is unit size, so scaling y to ApronTop gives that thickness. The 0.06
                // centre offset means its top sits at 0.06 + ApronTop/2.
                slab.transform.localScale = new Vector3(sx, ApronTop, sz);
                Renderer slabRenderer = slab.GetComponent<Renderer>();
                if (slabRenderer != null)
                {
                    slabRenderer.sharedMaterial = apronMat;
                }
            }
        }

        /// <summary>
        /// Lays a base apron as a grid of up to 4×4 tile prefabs, each stretched so the grid covers
        /// the site exactly and scaled in height to stand <see cref="ApronTop"/> tall. Returns false
        /// when the prefab has no renderers or an implausible size.
        /// </summary>
        private bool BuildConcreteApron(
            Transform root,
            GameObject tilePrefab,
            float sx,
            float sz,
            BiomeEnvironmentPalette pal,
            string biome)
        {
            GameObject probe = Object.Instantiate(tilePrefab, root);
            Renderer[] rs = probe.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0)
            {
                DestroyNow(probe);
                return false;
            }

            Bounds layout = rs[0].bounds;
            for (int i = 1; i < rs.Length; i++)
            {
                layout.Encapsulate(rs[i].bounds);
            }

            float slabSx = layout.size.x;
            float slabSz = layout.size.z;
            // Tiles with a footprint of 0.5 or less, or more than 200 on a side, are rejected, and
            // the caller falls back to a slab.
            if (slabSx <= 0.5f || slabSz <= 0.5f || slabSx > 200f || slabSz > 200f)
            {
                DestroyNow(probe);
                return false;
            }

            // The offset of the tile's visual centre from its pivot, used to centre each stretched
            // tile in its grid cell.
            Vector3 slabCenterLocal = root.InverseTransformPoint(layout.center) - probe.transform.localPosition;
            // Thickness is measured from the root's world height to the top of the bounds.
            float rawThick = layout.max.y - root.position.y;

            // The probe is reused as the first tile.
            int cols = Mathf.Clamp(Mathf.RoundToInt(sx / slabSx), 1, 4);
            int rows = Mathf.Clamp(Mathf.RoundToInt(sz / slabSz), 1, 4);
            float tileSx = sx / (cols * slabSx);
            float tileSz = sz / (rows * slabSz);
            float thickScale = rawThick > 0.01f ? ApronTop / rawThick : 1f;

            for (int ty = 0; ty < rows; ty++)
            {
                for (int tx = 0; tx < cols; tx++)
                {
                    GameObject tile = (tx == 0 && ty == 0)
                        ? probe
                        : Object.Instantiate(tilePrefab, root);
                    tile.name = "ConcreteTile";
                    tile.transform.localRotation = Quaternion.identity;
                    tile.transform.localScale = new Vector3(tileSx, thickScale, tileSz);

                    // Each tile's span is slabSx·tileSx = sx/cols, so the columns exactly fill
                    // -sx/2..sx/2.
                    float cellX = -sx * 0.5f + (tx + 0.5f) * (slabSx * tileSx);
                    float cellZ = -sz * 0.5f + (ty + 0.5f) * (slabSz * tileSz);
                    tile.transform.localPosition = new Vector3(
                        cellX - (slabCenterLocal.x * tileSx),
                        0f,
                        cellZ - (slabCenterLocal.z * tileSz));

                    foreach (Collider coll in tile.GetComponentsInChildren<Collider>(true))
                    {
                        coll.enabled = false;
                    }

                    pal?.ApplyBiomeMaterial(tile, biome);
                }
            }

            return true;
        }

        private void PaintApronLines(Transform root, float sx, float sz, Material lineMat)
        {
            // Painted lines: a border just inside the edges plus dashes along both centre lines.
            float h = ApronTop + 0.015f;
            // The border is inset 1.2 from each edge. Aprons 2.4 or narrower give negative
            // offsets.
            float x = (sx * 0.5f) - 1.2f;
            float z = (sz * 0.5f) - 1.2f;
            AddLine(root, lineMat, new Vector3(0f, h, z), new Vector2((x * 2f) + 0.45f, 0.45f));
            AddLine(root, lineMat, new Vector3(0f, h, -z), new Vector2((x * 2f) + 0.45f, 0.45f));
            AddLine(root, lineMat, new Vector3(x, h, 0f), new Vector2(0.45f, (z * 2f)));
            AddLine(root, lineMat, new Vector3(-x, h, 0f), new Vector2(0.45f, (z * 2f)));

            // Dashes are 2.4 long on a 4.0 pitch, with 1.6 kept clear at each end. A dash is drawn
            // only if it fits entirely.
            for (float tx = -x + 1.6f; tx + 2.4f < x - 1.6f; tx += 4.0f)
            {
                AddLine(root, lineMat, new Vector3(tx + 1.2f, h, 0f), new Vector2(2.4f, 0.315f));
            }

            for (float tz = -z + 1.6f; tz + 2.4f < z - 1.6f; tz += 4.0f)
            {
                AddLine(root, lineMat, new Vector3(0f, h, tz + 1.2f), new Vector2(0.315f, 2.4f));
            }
        }

        private void AddLine(Transform root, Material mat, Vector3 pos, Vector2 size)
        {
            var strip = new GameObject("ApronLine");
            strip.transform.SetParent(root, false);
            strip.transform.localPosition = pos;
            // Size maps onto x and z of a shared quad, with y at unit scale.
            strip.transform.localScale = new Vector3(size.x, 1f, size.y);
            var mf = strip.AddComponent<MeshFilter>();
            mf.sharedMesh = SharedQuad();
            var mr = strip.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }
}
