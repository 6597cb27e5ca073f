/*
 * Builds one crystal template mesh, either merged from the style's prefab or made procedurally,
 * then stamps copies of it into pooled chunk meshes with one slot per resource cell. Each frame a
 * few dirty chunks rewrite their vertex positions and normals, so a crystal is resized, turned or
 * hidden without changing triangles. Cells whose key is in _blueKeys are dropped from the chunks
 * and drawn in a separate mesh that uses blue-tinted copies of the materials.
 * PrepareCrystalGeometry must have filled the _crystal* arrays before any chunk code runs, because
 * that code reads their lengths. It also rings the map with mountain prefabs in several rows.
 * Meshes and materials made here are recorded in _ownedMeshes and _ownedMaterials.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuariRen.Presentation
{
    public sealed partial class MapView : MonoBehaviour
    {
        /// <summary>
        /// Merges every usable MeshFilter under the prefab into one vertex list in the prefab
        /// root's local space, with one triangle list and material per source submesh. It falls
        /// back to procedural crystals when nothing usable is found, then recentres and rescales
        /// the result and stores it in the _crystal* arrays.
        /// </summary>
        private void PrepareCrystalGeometry(MapViewStyle style)
        {
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>();
            var triangles = new List<int[]>(); var materials = new List<Material>();

            if (style.CrystalPrefab != null)
            {
                var filters = style.CrystalPrefab.GetComponentsInChildren<MeshFilter>(true);
                int rawVertexCount = 0;
                for (int i = 0; i < filters.Length; i++) rawVertexCount += filters[i].sharedMesh != null ? filters[i].sharedMesh.vertexCount : 0;
                // The prefab is used only when its meshes total at most 2048 vertices over at most
                // 8 filters; otherwise the foreach below, which is this if's body, is skipped and
                // the fallback builds the crystal.
                if (rawVertexCount <= 2048 && filters.Length <= 8)
                foreach (var filter in filters)
                {
                    var mesh = filter.sharedMesh; var renderer = filter.GetComponent<MeshRenderer>();
                    // Filters without a mesh or renderer are skipped, and so are meshes whose
                    // vertex data can't be read on the CPU, since their vertices, normals and uvs
                    // are read below.
                    if (mesh == null || !mesh.isReadable || renderer == null) continue;

                    // Maps the filter's local space into the prefab root's local space, so the
                    // prefab's own world placement has no effect on the template.
                    var transform = style.CrystalPrefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    // The inverse-transpose keeps normals perpendicular to surfaces under
                    // non-uniform scale; the result is renormalized per vertex.
                    var normalTransform = transform.inverse.transpose;
                    // Index of this filter's first vertex in the merged list; it rebases the
                    // submesh triangle indices below.
                    int offset = vertices.Count;
                    var sourceVertices = mesh.vertices; var sourceNormals = mesh.normals; var sourceUvs = mesh.uv;
                    for (int i = 0; i < sourceVertices.Length; i++)
                    {
                        vertices.Add(transform.MultiplyPoint3x4(sourceVertices[i]));
                        // Missing or mismatched normals default to straight up, and missing uvs
                        // default to zero, so the three lists stay the same length.
                        normals.Add(sourceNormals.Length == sourceVertices.Length ? normalTransform.MultiplyVector(sourceNormals[i]).normalized : Vector3.up);
                        uvs.Add(sourceUvs.Length == sourceVertices.Length ? sourceUvs[i] : Vector2.zero);
                    }

                    var sharedMaterials = renderer.sharedMaterials;
                    for (int sub = 0; sub < mesh.subMeshCount; sub++)
                    {
                        var source = mesh.GetTriangles(sub);
                        for (int i = 0; i < source.Length; i++) source[i] += offset;
                        triangles.Add(source);
                        // A submesh with no matching material slot, or a null one, gets the
                        // template material tinted with ResourceColor.
                        materials.Add(sub < sharedMaterials.Length && sharedMaterials[sub] != null ? sharedMaterials[sub] : GetOrCreateMaterial(style.ResourceMaterialTemplate, style.ResourceColor));
                    }
                }
            }
            // Also taken when vertices exist but no triangles do; the fallback clears all five
            // lists before filling them.
            if (vertices.Count == 0 || triangles.Count == 0)
            {
                BuildOrganicRobloxCrystals(vertices, normals, uvs, triangles, materials, style);
            }

            // The bounds start at vertex 0, which needs at least one vertex; the fallback always
            // adds some.
            var bounds = new Bounds(vertices[0], Vector3.zero);
            for (int i = 1; i < vertices.Count; i++) bounds.Encapsulate(vertices[i]);
            float horizontal = Mathf.Max(bounds.size.x, bounds.size.z, 0.01f);
            // Fits the widest horizontal extent into 5.2 units and the height into 4, whichever is
            // tighter; the 0.01 floors avoid division by zero. Example: 2 wide and 8 tall gives
            // min(2.6, 0.5) = 0.5, so the result is 1 wide and 4 tall.
            float scale = Mathf.Min(5.2f / horizontal, 4f / Mathf.Max(bounds.size.y, 0.01f));
            // Moves the bottom centre of the bounds to the origin, so the crystal stands on y = 0
            // above its cell's centre.
            for (int i = 0; i < vertices.Count; i++) vertices[i] = (vertices[i] - new Vector3(bounds.center.x, bounds.min.y, bounds.center.z)) * scale;
            _crystalVertices = vertices.ToArray(); _crystalNormals = normals.ToArray();
            _crystalUvs = uvs.ToArray(); _crystalTriangles = triangles.ToArray(); _crystalMaterials = materials.ToArray();
        }

        /// <summary>
        /// Procedural fallback of five hexagonal spires and three rocks, written into three
        /// submeshes: spire bodies, spire tips and rocks. That makes 5 × 13 + 3 × 8 = 89 vertices.
        /// </summary>
        private void BuildOrganicRobloxCrystals(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs, List<int[]> triangles, List<Material> materials, MapViewStyle style)
        {
            vertices.Clear(); normals.Clear(); uvs.Clear(); triangles.Clear(); materials.Clear();

            Color midnightRock = new Color(0.16470589f, 0.1764706f, 0.16470589f, 1f);
            // Takes the first of these shaders that exists; if none does, both crystal materials
            // come from the style template instead.
            Shader unlitShader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            Material crystalBodyMat = unlitShader != null
                ? new Material(unlitShader)
                : GetOrCreateMaterial(style.ResourceMaterialTemplate, new Color(0.15f, 0.95f, 0.4f));
            crystalBodyMat.name = "RobloxCrystalBody (Neon)";
            // Green channels above 1 make these colours brighter than plain white on an unlit
            // shader, and the tip colour is brighter than the body's.
            crystalBodyMat.SetColor("_BaseColor", new Color(0.15f, 1.35f, 0.42f, 1f));
            if (crystalBodyMat.HasProperty("_Color")) crystalBodyMat.color = new Color(0.15f, 1.35f, 0.42f, 1f);
            // Materials created here are recorded in _ownedMaterials.
            _ownedMaterials.Add(crystalBodyMat);

            Material crystalGlowMat = unlitShader != null
                ? new Material(unlitShader)
                : GetOrCreateMaterial(style.ResourceMaterialTemplate, new Color(0.35f, 2.6f, 0.75f));
            crystalGlowMat.name = "RobloxCrystalTip (Neon Glow)";
            crystalGlowMat.SetColor("_BaseColor", new Color(0.35f, 2.6f, 0.75f, 1f));
            if (crystalGlowMat.HasProperty("_Color")) crystalGlowMat.color = new Color(0.35f, 2.6f, 0.75f, 1f);
            _ownedMaterials.Add(crystalGlowMat);

            // All rocks share one matte material
            Material matteRockMat = GetOrCreateMaterial(style.ResourceMaterialTemplate, midnightRock);
            // The matte tweaks are applied only to properties the shader actually has.
            if (matteRockMat != null)
            {
                if (matteRockMat.HasProperty("_Smoothness")) matteRockMat.SetFloat("_Smoothness", 0.05f);
                if (matteRockMat.HasProperty("_SpecularHighlights")) matteRockMat.SetFloat("_SpecularHighlights", 0f);
            }

            // Index lists per material. Indices are absolute positions in the shared vertices
            // list, which is why each helper reads vertices.Count first.
            var crystalTris = new List<int>();
            var glowTris = new List<int>();
            var basaltTris = new List<int>();

            // Adds a hexagonal prism from y = 0 up to 65% of height, narrowing to 85% of its
            // width, then a six-sided pyramid up to one tip vertex at full height. Everything is
            // rotated by rotEuler about pos. It adds 13 vertices: an interleaved ring of bottom
            // (even) and upper (odd) corners, then the tip. It adds 12 side triangles to
            // crystalTris and 6 tip triangles to glowTris, with no bottom cap.
            void AddSpire(Vector3 pos, Vector3 rotEuler, float height, float width)
            {
                Quaternion rot = Quaternion.Euler(rotEuler);
                float tipHeight = height * 0.65f;
                float halfW = width * 0.5f;

                int baseStart = vertices.Count;
                for (int i = 0; i < 6; i++)
                {
                    // Six corners at 60° steps around the spire's axis.
                    float angle = (float)i / 6f * Mathf.PI * 2f;
                    float x = Mathf.Cos(angle) * halfW;
                    float z = Mathf.Sin(angle) * halfW;
                    Vector3 v0 = new Vector3(x, 0f, z);
                    Vector3 v1 = new Vector3(x * 0.85f, tipHeight, z * 0.85f);

                    vertices.Add(pos + rot * v0);
                    normals.Add(rot * new Vector3(x, 0f, z).normalized);
                    uvs.Add(new Vector2((float)i / 6f, 0f));

                    vertices.Add(pos + rot * v1);
                    // The small upward bias tilts the upper ring's normals toward the tip.
                    normals.Add(rot * new Vector3(x, 0.2f, z).normalized);
                    uvs.Add(new Vector2((float)i / 6f, 0.65f));
                }

                int tipIdx = vertices.Count;
                vertices.Add(pos + rot * new Vector3(0f, height, 0f));
                normals.Add(rot * Vector3.up);
                uvs.Add(new Vector2(0.5f, 1f));

                for (int i = 0; i < 6; i++)
                {
                    // Wraps around so the sixth side joins corner 5 back to corner 0.
                    int nextI = (i + 1) % 6;
                    // Example: for i = 5, nextI = 0, so bl = baseStart+10, tl = +11, br = +0 and
                    // tr = +1.
                    int bl = baseStart + i * 2;
                    int tl = baseStart + i * 2 + 1;
                    int br = baseStart + nextI * 2;
                    int tr = baseStart + nextI * 2 + 1;

                    crystalTris.Add(bl); crystalTris.Add(tl); crystalTris.Add(tr);
                    crystalTris.Add(bl); crystalTris.Add(tr); crystalTris.Add(br);
                    glowTris.Add(tl); glowTris.Add(tipIdx); glowTris.Add(tr);
                }
            }

            // Adds a truncated pyramid. Its base is size.x by size.z at y = 0, and its top, at
            // size.y, is shrunk to 70%. It has four sides and a top but no bottom: 8 vertices and
            // 10 triangles, rotated only about y.
            void AddBasaltRock(Vector3 pos, float angleY, Vector3 size)
            {
                Quaternion rot = Quaternion.Euler(0f, angleY, 0f);
                int start = vertices.Count;

                Vector3 halfS = size * 0.5f;
                Vector3[] cornVerts = new Vector3[] {
                    new Vector3(-halfS.x, 0f, -halfS.z),
                    new Vector3(halfS.x, 0f, -halfS.z),
                    new Vector3(halfS.x, 0f, halfS.z),
                    new Vector3(-halfS.x, 0f, halfS.z),
                    new Vector3(-halfS.x * 0.7f, size.y, -halfS.z * 0.7f),
                    new Vector3(halfS.x * 0.7f, size.y, -halfS.z * 0.7f),
                    new Vector3(halfS.x * 0.7f, size.y, halfS.z * 0.7f),
                    new Vector3(-halfS.x * 0.7f, size.y, halfS.z * 0.7f)
                };

                for (int i = 0; i < 8; i++)
                {
                    vertices.Add(pos + rot * cornVerts[i]);
                    // Corners are shared between faces, so each normal points outward from the
                    // base centre with an upward bias, which gives smooth rather than faceted
                    // shading.
                    normals.Add(rot * (cornVerts[i] + Vector3.up * 0.2f).normalized);
                    uvs.Add(Vector2.zero);
                }

                int[] rockTris = new int[] {
                    0, 4, 5, 0, 5, 1,
                    1, 5, 6, 1, 6, 2,
                    2, 6, 7, 2, 7, 3,
                    3, 7, 4, 3, 4, 0,
                    4, 7, 6, 4, 6, 5
                };

                // Rebases the local corner indices 0–7 to this rock's first vertex.
                for (int t = 0; t < rockTris.Length; t++)
                    basaltTris.Add(start + rockTris[t]);
            }

            // 1. Core Crystal (static decoration)
            AddSpire(Vector3.zero, new Vector3(4f, 15f, 3f), 4.8f, 1.25f);

            // 2. Dark Basalt Rocks and Slender Spires around the crystal
            AddSpire(new Vector3(1.1f, 0f, 0.4f), new Vector3(-18f, 45f, 15f), 3.2f, 0.9f);
            // These spires are smaller and tilted outward at different yaws around the central
            // one.
            AddSpire(new Vector3(-1.0f, 0f, -0.5f), new Vector3(16f, 130f, -12f), 2.6f, 0.8f);
            AddSpire(new Vector3(0.4f, 0f, -1.0f), new Vector3(-14f, -60f, 20f), 2.2f, 0.7f);
            AddSpire(new Vector3(-0.7f, 0f, 0.8f), new Vector3(20f, -40f, -15f), 1.9f, 0.65f);

            AddBasaltRock(new Vector3(1.1f, 0f, -0.3f), 25f, new Vector3(1.1f, 0.35f, 0.8f));
            AddBasaltRock(new Vector3(-0.9f, 0f, 0.9f), 140f, new Vector3(0.95f, 0.3f, 0.75f));
            AddBasaltRock(new Vector3(-0.3f, 0f, -1.1f), 250f, new Vector3(1.2f, 0.4f, 0.9f));

            // The triangle list and its material are added at the same index, so submesh n renders
            // with materials[n]; all three lists are non-empty given the calls above.
            if (crystalTris.Count > 0)
            {
                triangles.Add(crystalTris.ToArray());
                materials.Add(crystalBodyMat);
            }
            if (glowTris.Count > 0)
            {
                triangles.Add(glowTris.ToArray());
                materials.Add(crystalGlowMat);
            }
            if (basaltTris.Count > 0)
            {
                triangles.Add(basaltTris.ToArray());
                materials.Add(matteRockMat);
            }
        }

        /// <summary>
        /// Lazily appends chunks until index exists; chunks are never removed. Each chunk holds
        /// ResourceCellsPerChunk copies of the template. Triangles and uvs are fixed here, while
        /// positions and normals start at zero until RebuildResourceChunks writes them. 32-bit
        /// indices allow more than 65535 vertices per chunk.
        /// </summary>
        private void EnsureResourceChunk(int index)
        {
            while (_resourceChunks.Count <= index)
            {
                int vertsPerCrystal = _crystalVertices.Length;
                var obj = new GameObject($"CrystalChunk_{_resourceChunks.Count}"); obj.transform.SetParent(_viewRoot.transform, false);
                // The chunk keeps its own Vertices and Normals arrays, so rebuilds overwrite them
                // in place and reassign them to the mesh.
                var chunk = new ResourceChunk { Mesh = new Mesh { name = "Live crystals", indexFormat = IndexFormat.UInt32 }, Vertices = new Vector3[vertsPerCrystal * ResourceCellsPerChunk], Normals = new Vector3[vertsPerCrystal * ResourceCellsPerChunk] };
                chunk.Mesh.MarkDynamic(); _ownedMeshes.Add(chunk.Mesh);
                var uvs = new Vector2[vertsPerCrystal * ResourceCellsPerChunk];
                // Every slot gets the same template uvs once, because uvs never change after
                // creation.
                for (int i = 0; i < ResourceCellsPerChunk; i++) Array.Copy(_crystalUvs, 0, uvs, i * vertsPerCrystal, vertsPerCrystal);
                chunk.Mesh.vertices = chunk.Vertices; chunk.Mesh.normals = chunk.Normals; chunk.Mesh.uv = uvs;
                chunk.Mesh.subMeshCount = _crystalTriangles.Length;
                for (int sm = 0; sm < _crystalTriangles.Length; sm++)
                {
                    var source = _crystalTriangles[sm]; var pooled = new int[source.Length * ResourceCellsPerChunk];
                    for (int i = 0; i < ResourceCellsPerChunk; i++)
                        for (int j = 0; j < source.Length; j++) pooled[i * source.Length + j] = source[j] + i * vertsPerCrystal;
                    // Bounds aren't computed here; they are recalculated after real positions are
                    // written.
                    chunk.Mesh.SetTriangles(pooled, sm, false);
                }
                // The renderer shares the template's material array, so submesh sm uses
                // _crystalMaterials[sm].
                obj.AddComponent<MeshFilter>().sharedMesh = chunk.Mesh; obj.AddComponent<MeshRenderer>().sharedMaterials = _crystalMaterials;
                _resourceChunks.Add(chunk);
            }
        }

        private void LateUpdate()
        {
            TickFogReveal();
            // At most 4 dirty chunks are rebuilt per frame; the scan starts at chunk 0 each frame,
            // so the remaining ones are picked up in later frames.
            RebuildResourceChunks(4);
            TickDecals();
            TickBaseFlags();
        }

        private void RebuildResourceChunks(int budget)
        {
            // Ceiling division: 130 slots at 64 per chunk gives 3 chunks. _resourceChunkDirty must
            // have at least this many entries.
            int chunkCount = (_resourceSlotCount + ResourceCellsPerChunk - 1) / ResourceCellsPerChunk;
            for (int chunkIndex = 0; chunkIndex < chunkCount && budget > 0; chunkIndex++)
            {
                // Budget is spent only on chunks that are actually dirty.
                if (!_resourceChunkDirty[chunkIndex]) continue;
                budget--; EnsureResourceChunk(chunkIndex);
                var chunk = _resourceChunks[chunkIndex]; int vertsPerCrystal = _crystalVertices.Length;
                for (int inChunk = 0; inChunk < ResourceCellsPerChunk; inChunk++)
                {
                    int cellIndex = chunkIndex * ResourceCellsPerChunk + inChunk;
                    // Reads _resourceCells for every slot of the chunk, including slots past
                    // _resourceSlotCount, so the array must be sized in whole chunks.
                    var cell = _resourceCells[cellIndex];
                    // A crystal shows only if its slot is in use, flagged active and revealed by
                    // fog.
                    bool active = cellIndex < _resourceSlotCount && _resourceActive[cellIndex] && IsCellRevealed(cell.CellX, cell.CellZ);
                    // The key is z × width + x. A blueprint cell is hidden here and _blueDirty is
                    // raised, so the blue mesh is rebuilt after this loop.
                    if (_blueKeys.Count > 0 && cellIndex < _resourceSlotCount && _blueKeys.Contains(cell.CellZ * CurrentBlueprintGridWidth + cell.CellX))
                    {
                        // Hidden: blueprint crystals come from the compacted _blueKeyList.
                        // Exclude from the normal grid so they end up in exactly one place.
                        active = false;
                        _blueDirty = true;
                    }
                    // Hidden crystals get scale 0, which collapses every vertex of that slot onto
                    // one point and hides it without changing triangles.
                    float amountFraction = active ? Mathf.Clamp01((float)(cell.Amount / cell.MaxAmount)) : 0f;
                    // The square root makes small amounts still readable: full gives 1, a quarter
                    // gives 0.35 + 0.65 × 0.5 = 0.675, and an empty active cell keeps 0.35.
                    float scale = active ? 0.35f + 0.65f * Mathf.Sqrt(amountFraction) : 0f;
                    // A yaw fixed by cell coordinates, so neighbours differ but a cell never spins
                    // between rebuilds. Example: x = 1, z = 2 gives (73 + 302) % 360 = 15°.
                    Quaternion rotation = Quaternion.Euler(0f, (cell.CellX * 73 + cell.CellZ * 151) % 360, 0f);
                    // Cell centre, lifted 0.08 above the ground.
                    Vector3 position = new Vector3((cell.CellX + 0.5f) * _resourceGridSize, 0.08f, (cell.CellZ + 0.5f) * _resourceGridSize);
                    // The template is about 5.2 units wide, so grids smaller than 8 shrink it
                    // proportionally: a grid of 4 gives 0.5. Larger grids keep it at 1.
                    float gridScale = Mathf.Min(1f, _resourceGridSize / 8f);
                    for (int i = 0; i < vertsPerCrystal; i++)
                    {
                        chunk.Vertices[inChunk * vertsPerCrystal + i] = position + rotation * (_crystalVertices[i] * (scale * gridScale));
                        chunk.Normals[inChunk * vertsPerCrystal + i] = rotation * _crystalNormals[i];
                    }
                }
                // Reassigning the arrays uploads the new data, and recalculating bounds keeps
                // culling correct for the moved vertices.
                chunk.Mesh.vertices = chunk.Vertices; chunk.Mesh.normals = chunk.Normals; chunk.Mesh.RecalculateBounds();
                _resourceChunkDirty[chunkIndex] = false;
            }
            // Runs after the chunk loop, so it also runs when the flag was set earlier.
            if (_blueDirty) RebuildBlueCrystals();
        }

        private int CurrentBlueprintGridWidth => _blueGridWidth;

        // Builds one mesh holding a crystal for each key in _blueKeyList,
        // rather than one for every cell of the grid.
        private void RebuildBlueCrystals()
        {
            // The flag is cleared first, so an early return below still leaves it cleared.
            _blueDirty = false;
            if (_blueKeyList == null || _blueKeyList.Length == 0 || _crystalVertices == null || _crystalTriangles == null) return;

            int vertsPer = _crystalVertices.Length;
            int count = _blueKeyList.Length;

            // Built once, sized by the key count at that time; later calls only rewrite positions
            // and normals.
            if (_blueChunk == null)
            {
                var obj = new GameObject("BlueCrystals");
                obj.transform.SetParent(_viewRoot.transform, false);
                _blueChunk = new ResourceChunk
                {
                    Mesh = new Mesh { name = "Blue crystals", indexFormat = IndexFormat.UInt32 },
                    Vertices = new Vector3[vertsPer * count],
                    Normals = new Vector3[vertsPer * count],
                };
                _blueChunk.Mesh.MarkDynamic();
                _ownedMeshes.Add(_blueChunk.Mesh);
                var uvs = new Vector2[vertsPer * count];
                for (int i = 0; i < count; i++) Array.Copy(_crystalUvs, 0, uvs, i * vertsPer, vertsPer);
                _blueChunk.Mesh.vertices = _blueChunk.Vertices;
                _blueChunk.Mesh.normals = _blueChunk.Normals;
                _blueChunk.Mesh.uv = uvs;
                _blueChunk.Mesh.subMeshCount = _crystalTriangles.Length;
                for (int sm = 0; sm < _crystalTriangles.Length; sm++)
                {
                    var source = _crystalTriangles[sm];
                    var pooled = new int[source.Length * count];
                    for (int i = 0; i < count; i++)
                        for (int j = 0; j < source.Length; j++)
                            pooled[i * source.Length + j] = source[j] + i * vertsPer;
                    _blueChunk.Mesh.SetTriangles(pooled, sm, false);
                }
                // Fully-blue materials: recolor the base and emission toward blue.
                var blueMaterials = new Material[_crystalMaterials.Length];
                // Each template material gets a tinted copy; a null source leaves its slot null.
                for (int sm = 0; sm < blueMaterials.Length; sm++)
                {
                    var src = _crystalMaterials[sm];
                    if (src == null) continue;
                    var blue = new Material(src) { name = src.name + " (Blue)" };
                    _ownedMaterials.Add(blue);
                    if (blue.HasProperty("_BaseColor")) blue.SetColor("_BaseColor", ToBlue(blue.GetColor("_BaseColor")));
                    if (blue.HasProperty("_Color")) blue.SetColor("_Color", ToBlue(blue.GetColor("_Color")));
                    if (blue.HasProperty("_EmissionColor")) blue.SetColor("_EmissionColor", ToBlue(blue.GetColor("_EmissionColor")));
                    blueMaterials[sm] = blue;
                }
                obj.AddComponent<MeshFilter>().sharedMesh = _blueChunk.Mesh;
                obj.AddComponent<MeshRenderer>().sharedMaterials = blueMaterials;
            }

            float gridScale = Mathf.Min(1f, _resourceGridSize / 8f);
            for (int slot = 0; slot < count; slot++)
            {
                int key = _blueKeyList[slot];
                int packed;
                // _resourceSlots maps a key to a cell index; the cell counts only if it is also
                // active.
                bool hasCell = _resourceSlots.TryGetValue(key, out packed) && _resourceActive[packed];
                // Without a live cell, the key is decoded back into coordinates with amount 0 of
                // max 1: width 10 and key 23 give x = 3, z = 2. That slot still gets scale 0.
                var cell = hasCell ? _resourceCells[packed] : new ResourceCellSnapshot(key % _blueGridWidth, key / _blueGridWidth, 0, 1);
                // A crystal shows only when it has a live cell that fog has revealed.
                bool revealed = hasCell && IsCellRevealed(cell.CellX, cell.CellZ);
                float frac = revealed ? Mathf.Clamp01((float)(cell.Amount / cell.MaxAmount)) : 0f;
                float scale = revealed ? 0.35f + 0.65f * Mathf.Sqrt(frac) : 0f;
                Quaternion rot = Quaternion.Euler(0f, (cell.CellX * 73 + cell.CellZ * 151) % 360, 0f);
                Vector3 position = new Vector3((cell.CellX + 0.5f) * _resourceGridSize, 0.08f, (cell.CellZ + 0.5f) * _resourceGridSize);
                for (int i = 0; i < vertsPer; i++)
                {
                    _blueChunk.Vertices[slot * vertsPer + i] = position + rot * (_crystalVertices[i] * (scale * gridScale));
                    _blueChunk.Normals[slot * vertsPer + i] = rot * _crystalNormals[i];
                }
            }
            _blueChunk.Mesh.vertices = _blueChunk.Vertices;
            _blueChunk.Mesh.normals = _blueChunk.Normals;
            _blueChunk.Mesh.RecalculateBounds();
        }

        /// <summary>
        /// Keeps the brightest channel's level and rebuilds the colour as a blue of that level;
        /// colours peaking below 0.3 are returned unchanged. Example: the body colour (0.15, 1.35,
        /// 0.42) has l = 1.35 and becomes about (0.30, 0.74, 1.35).
        /// </summary>
        private static Color ToBlue(Color c)
        {
            // Map the crystal color to a blue of similar intensity (fully blue).
            float l = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (l < 0.3f) return c;
            return new Color(l * 0.22f, l * 0.55f, l * 1.0f, c.a);
        }

        // Build a continuous rocky border around the map using our existing mountain props,
        // spanning ~40 studs beyond the walls so it reads as a tall natural barrier.
        private void BuildMapBorders(MapBlueprint blueprint, MapViewStyle style)
        {
            // Nothing is built without both a palette and a blueprint.
            if (style.EnvironmentPalette == null || blueprint == null) return;
            var root = new GameObject("[MapBorders]");
            root.transform.SetParent(_viewRoot.transform, false);

            float mw = (float)blueprint.MapWidth;
            float mh = (float)blueprint.MapHeight;
            float step = 48f; // huge massive mountains with very large gaps between them
            // seed goes up by one for each mountain, so each gets its own prefab choice, yaw
            // jitter and scale.
            int seed = 0;

            // Inner row snug directly along the edge of the perimeter wall
            for (float x = -15f; x <= mw + 15f; x += step)
                SpawnBorderMountain(style, blueprint.Biome, new Vector3(x, -2f, -BaseCoreClearance), Quaternion.Euler(0, 0, 0), root.transform, seed++, 1.35f);
            // This row runs along the far edge at mh + BaseCoreClearance, turned 180° to face
            // inward. With mw = 100, x takes -15, 33 and 81, giving 3 mountains.
            for (float x = -15f; x <= mw + 15f; x += step)
                SpawnBorderMountain(style, blueprint.Biome, new Vector3(x, -2f, mh + BaseCoreClearance), Quaternion.Euler(0, 180, 0), root.transform, seed++, 1.35f);
            // The side rows cover a shorter z range, 15 to mh - 15, so they don't double up near
            // the corners.
            for (float z = 15f; z <= mh - 15f; z += step)
                SpawnBorderMountain(style, blueprint.Biome, new Vector3(-BaseCoreClearance, -2f, z), Quaternion.Euler(0, 90, 0), root.transform, seed++, 1.35f);
            for (float z = 15f; z <= mh - 15f; z += step)
                SpawnBorderMountain(style, blueprint.Biome, new Vector3(mw + BaseCoreClearance, -2f, z), Quaternion.Euler(0, 270, 0), root.transform, seed++, 1.35f);

            // Outer row, offset halfway along the 48-stud spacing, located 40 studs outside the inner row
            float offset = step * 0.5f;
            // The outer rows sit at fixed distances of 62 beyond the map. The x range starts at
            // -35 and the rows are shifted by half a step: with mw = 100, mountains land at -11,
            // 37, 85 and 133.
            for (float x = -35f; x <= mw + 35f; x += step)
                SpawnBorderMountain(style, blueprint.Biome, new Vector3(x + offset, -2f, -62f), Quaternion.Euler(0, 10, 0), root.transform, seed++, 1.75f);
            for (float x = -35f; x <= mw + 35f; x += step)
                SpawnBorderMountain(style, blueprint.Biome, new Vector3(x + offset, -2f, mh + 62f), Quaternion.Euler(0, 190, 0), root.transform, seed++, 1.75f);
            for (float z = -5f; z <= mh + 5f; z += step)
                SpawnBorderMountain(style, blueprint.Biome, new Vector3(-62f, -2f, z + offset), Quaternion.Euler(0, 100, 0), root.transform, seed++, 1.75f);
            for (float z = -5f; z <= mh + 5f; z += step)
                SpawnBorderMountain(style, blueprint.Biome, new Vector3(mw + 62f, -2f, z + offset), Quaternion.Euler(0, 280, 0), root.transform, seed++, 1.75f);

            // Corner mountains at two distances from each map corner
            var cornerPos = new[] {
                new Vector3(-35f, -2f, -35f), new Vector3(mw + 35f, -2f, -35f),
                new Vector3(-35f, -2f, mh + 35f), new Vector3(mw + 35f, -2f, mh + 35f),
                new Vector3(-70f, -2f, -70f), new Vector3(mw + 70f, -2f, -70f),
                new Vector3(-70f, -2f, mh + 70f), new Vector3(mw + 70f, -2f, mh + 70f)
            };
            // Each of the eight corner mountains is turned i × 45°.
            for (int i = 0; i < cornerPos.Length; i++)
                SpawnBorderMountain(style, blueprint.Biome, cornerPos[i], Quaternion.Euler(0, i * 45, 0), root.transform, seed++, 1.85f);
        }

        /// <summary>
        /// Places one palette mountain for the biome, picked by seed, with yaw and scale jitter
        /// derived from that seed. When the palette returns no prefab for that biome and seed,
        /// nothing is spawned.
        /// </summary>
        private void SpawnBorderMountain(MapViewStyle style, string biome, Vector3 pos, Quaternion rot, Transform parent, int seed, float baseScale = 1.35f)
        {
            var prefab = style.EnvironmentPalette.GetMountain(biome, seed);
            if (prefab == null) return;
            var m = UnityEngine.Object.Instantiate(prefab, parent);
            m.transform.localPosition = pos;
            // Adds a seed-based yaw between -15° and +14° for non-negative seeds: seed 3 gives 111
            // % 30 - 15 = +6°.
            m.transform.localRotation = rot * Quaternion.Euler(0f, (seed * 37 % 30) - 15f, 0f);
            // Slight per-seed scale variation, 15% taller than wide
            float s = baseScale + ((seed * 17) % 30) * 0.01f;
            // Adds up to 0.29 to the base scale: seed 3 gives 51 % 30 = 21, so 1.35 becomes 1.56
            // wide and about 1.79 tall.
            m.transform.localScale = new Vector3(s, s * 1.15f, s);
            // Every collider on the copy, inactive ones included, is disabled, so these mountains
            // are visual only and take no part in physics or raycasts.
            foreach (var c in m.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        }
    }
}
