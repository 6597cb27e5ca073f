using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Veterancy badges + rank-up flash.
    ///
    /// Visible rank badge per unit:
    ///   - Rank 1 (Veteran): a small upward chevron mesh floating above the unit.
    ///   - Rank 2 (Elite):   two stacked gold chevrons.
    /// The badge is positioned from the unit's view position each frame,
    /// billboards using the active camera, and is hidden when the dot is dead.
    ///
    /// Rank-up flash:
    ///   When the dot's rank increments between observed poll frames, we fire
    ///   a brief gold expanding-ring flash at the unit position.  The ring
    ///   meshes are pooled.  Implemented as a self-managed coroutine-style
    ///   update block driven from LateUpdate (no MonoBehaviour children to
    ///   run their own Start).
    ///
    /// Architectural note: this script stays purely passive over the
    /// ViewProjection contract.  It never writes sim state and never calls
    /// into a transport.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VeterancyBadgeRenderer : MonoBehaviour
    {
        // ---- Badge palette -------------------------------------------------
        // Faction Y accent is amber (rich gold) per palette lock; chevron uses
        // a steel-blue metallic outline so it pops against ground + walls.
        private static readonly Color Rank1Color = new Color(0.85f, 0.90f, 0.98f, 0.95f);  // steel-blue silver
        private static readonly Color Rank2Color = new Color(1.00f, 0.84f, 0.05f, 0.98f);  // rich gold (Faction Y amber)
        private static readonly Color OutlineColor = new Color(0.08f, 0.08f, 0.10f, 0.85f); // dark iron outline

        // ---- Local pools ---------------------------------------------------
        // One pooled badge object per visible veteran dot: a plain
        // MeshFilter/MeshRenderer object with a chevron mesh assigned at runtime.
        private readonly List<GameObject> _pool = new List<GameObject>();
        /// <summary>
        /// These three lists are parallel: index i in _pool, _filters and _renderers always refers
        /// to the same badge object, so they must be grown and cleared together.
        /// </summary>
        private readonly List<MeshFilter> _filters = new List<MeshFilter>();
        private readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();

        // Tracks last rank seen per live entity key so we can detect rank-up
        // edges cleanly even after dead/dying entries fade out.  Keys we've
        // seen but no longer see get pruned each poll.
        private readonly Dictionary<EntityKey, int> _trackedRanks = new Dictionary<EntityKey, int>();
        /// <summary>
        /// Reused every frame rather than reallocated; it holds only the unit keys seen in the
        /// current poll and drives pruning of _trackedRanks.
        /// </summary>
        private readonly HashSet<EntityKey> _liveKeys = new HashSet<EntityKey>();

        // Active rank-up flashes (small gold expanding ring per event).
        private sealed class ActiveFlash
        {
            public GameObject Go;
            public Transform Tr;
            public MeshRenderer Renderer;
            public Vector3 Position;
            public float StartTime;
            public float Duration;
        }

        private readonly List<ActiveFlash> _activeFlashes = new List<ActiveFlash>();
        /// <summary>
        /// Finished flashes move here and are reused by SpawnFlash, so a flash GameObject is in
        /// exactly one of _activeFlashes or _flashPool at a time.
        /// </summary>
        private readonly List<ActiveFlash> _flashPool = new List<ActiveFlash>();

        // Shared resources (allocated once).
        private Mesh _meshRank1; // single chevron
        private Mesh _meshRank2; // stacked chevrons
        private Mesh _flashMesh; // ring
        private Material _badgeMaterial;
        private Material _flashMaterial;
        private MaterialPropertyBlock _propBlock;

        // Wiring.
        private Func<ViewProjection> _viewProvider;
        private SliceEntityView _entityView;
        private Camera _camera;
        private AudioManager _audioManager;

        public int ActiveBadgeCount { get; private set; }
        public int ActiveFlashCount => _activeFlashes.Count;

        /// <summary>
        /// Wire up the renderer to a ViewProjection source and an anchor table.
        /// Safe to call multiple times (will rebind).
        /// </summary>
        public void Bind(
            Func<ViewProjection> viewProvider,
            SliceEntityView entityView,
            Camera camera = null,
            AudioManager audioManager = null)
        {
            _viewProvider = viewProvider;
            _entityView = entityView;
            // With no camera passed, Camera.main is taken at bind time; LateUpdate retries
            // Camera.main if this ends up null.
            _camera = camera != null ? camera : Camera.main;
            _audioManager = audioManager;
        }

        public void SetCamera(Camera camera)
        {
            _camera = camera;
        }

        // -------------------------------------------------------------------
        // Lifecycle
        // -------------------------------------------------------------------

        private void Awake()
        {
            EnsureResources();
        }

        private void OnDestroy()
        {
            ReleaseResources();
        }

        private void EnsureResources()
        {
            if (_badgeMaterial == null)
            {
                // The first shader found in this list is used, so the same code works under URP
                // and the built-in pipeline.
                Shader surfaceShader =
                    Shader.Find("Universal Render Pipeline/Unlit") ??
                    Shader.Find("Sprites/Default") ??
                    Shader.Find("Unlit/Transparent") ??
                    Shader.Find("Unlit/Color");

                _badgeMaterial = new Material(surfaceShader)
                {
                    name = "VeterancyBadge_Material",
                    color = Color.white
                };
                // _Surface and _Blend are URP Unlit properties; the HasProperty guards keep the
                // fallback shaders, which lack them, from receiving stray values.
                if (_badgeMaterial.HasProperty("_Surface")) _badgeMaterial.SetFloat("_Surface", 1f); // transparent
                if (_badgeMaterial.HasProperty("_Blend")) _badgeMaterial.SetFloat("_Blend", 0f);     // alpha
                // Transparent + 15 puts badges after ordinary transparent geometry; the flash uses
                // + 16 so the ring always draws over the badges.
                _badgeMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 15;
            }

            if (_flashMaterial == null)
            {
                Shader surfaceShader =
                    Shader.Find("Universal Render Pipeline/Unlit") ??
                    Shader.Find("Sprites/Default") ??
                    Shader.Find("Unlit/Transparent") ??
                    Shader.Find("Unlit/Color");

                _flashMaterial = new Material(surfaceShader)
                {
                    name = "VeterancyFlash_Material",
                    color = Rank2Color
                };
                if (_flashMaterial.HasProperty("_Surface")) _flashMaterial.SetFloat("_Surface", 1f);
                if (_flashMaterial.HasProperty("_Blend")) _flashMaterial.SetFloat("_Blend", 0f); // alpha for robustness
                _flashMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 16;
            }

            if (_meshRank1 == null)
            {
                _meshRank1 = BuildChevronMesh(rank: 1);
            }
            if (_meshRank2 == null)
            {
                _meshRank2 = BuildChevronMesh(rank: 2);
            }
            if (_flashMesh == null)
            {
                // 24 segments give 48 vertices and 144 triangle indices; the ring spans radius 0.7
                // to 1.0 before UpdateFlashes scales it.
                _flashMesh = BuildRingMesh(24, 0.7f, 1.0f);
            }
            if (_propBlock == null)
            {
                _propBlock = new MaterialPropertyBlock();
            }
        }

        private void ReleaseResources()
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null)
                {
                    // Destroy is deferred and only valid in play mode; in the editor
                    // DestroyImmediate is required.
                    if (Application.isPlaying) Destroy(_pool[i]);
                    else DestroyImmediate(_pool[i]);
                }
            }
            _pool.Clear();
            _filters.Clear();
            _renderers.Clear();

            for (int i = 0; i < _activeFlashes.Count; i++)
            {
                if (_activeFlashes[i]?.Go != null)
                {
                    if (Application.isPlaying) Destroy(_activeFlashes[i].Go);
                    else DestroyImmediate(_activeFlashes[i].Go);
                }
            }
            _activeFlashes.Clear();

            for (int i = 0; i < _flashPool.Count; i++)
            {
                if (_flashPool[i]?.Go != null)
                {
                    if (Application.isPlaying) Destroy(_flashPool[i].Go);
                    else DestroyImmediate(_flashPool[i].Go);
                }
            }
            _flashPool.Clear();

            if (_meshRank1 != null) { DestroyTarget(_meshRank1); _meshRank1 = null; }
            if (_meshRank2 != null) { DestroyTarget(_meshRank2); _meshRank2 = null; }
            if (_flashMesh != null) { DestroyTarget(_flashMesh); _flashMesh = null; }
            if (_badgeMaterial != null) { DestroyTarget(_badgeMaterial); _badgeMaterial = null; }
            if (_flashMaterial != null) { DestroyTarget(_flashMaterial); _flashMaterial = null; }
        }

        private static void DestroyTarget(UnityEngine.Object obj)
        {
            if (obj == null) return;
            if (Application.isPlaying) Destroy(obj);
            else DestroyImmediate(obj);
        }

        // -------------------------------------------------------------------
        // Mesh builders
        // -------------------------------------------------------------------

        private static Mesh BuildChevronMesh(int rank)
        {
            var mesh = new Mesh { name = $"VeterancyChevron_Rank{rank}" };
            var verts = new List<Vector3>();
            var colors = new List<Color>();
            var tris = new List<int>();

            // Chevron shape: an upward-pointing chevron per rank stack.
            // Width ~0.9 unit, height ~0.45 unit per chevron.
            Color c = rank >= 2 ? Rank2Color : Rank1Color;

            // Any rank of 2 or more gets the two-chevron mesh and gold colour, so ranks above 2
            // look the same as rank 2.
            if (rank == 1)
            {
                // Single chevron centered at origin (will be lifted by the
                // renderer's parent transform).
                AddChevronGeometry(verts, colors, tris,
                    centerY: 0f, width: 0.9f, height: 0.45f, color: c);
            }
            else
            {
                // Stack two chevrons, 0.22 unit offset vertically.
                AddChevronGeometry(verts, colors, tris,
                    centerY: 0.22f, width: 0.85f, height: 0.38f, color: c);
                // Centres at +0.22 and -0.22 with height 0.38 leave a 0.06 gap between the
                // coloured chevrons; their 1.3x outlines (height about 0.49) overlap in that gap.
                AddChevronGeometry(verts, colors, tris,
                    centerY: -0.22f, width: 0.85f, height: 0.38f, color: c);
            }

            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddChevronGeometry(
            List<Vector3> verts,
            List<Color> colors,
            List<int> tris,
            float centerY,
            float width,
            float height,
            Color color)
        {
            // Outline chevron behind the colored one at a slight Z offset so it
            // reads as a dark metallic border when the two overlap.
            // We draw outline first then the colored chevron in front.

            // ----- Outline (back, slightly bigger, slight Z push) -----
            AddSingleChevronPoly(verts, colors, tris,
                centerY, width * 1.25f, height * 1.30f, OutlineColor, -0.005f);

            // ----- Colored chevron (front) -----
            AddSingleChevronPoly(verts, colors, tris,
                centerY, width, height, color, 0f);
        }

        private static void AddSingleChevronPoly(
            List<Vector3> verts,
            List<Color> colors,
            List<int> tris,
            float centerY,
            float width,
            float height,
            Color color,
            float zOffset)
        {
            // A chevron is rendered as a fan of four triangles from the apex
            // forming a thick inverted V: apex, apex inner, and an outer and
            // inner point at the bottom of each arm.

            int baseIdx = verts.Count;
            float halfW = width * 0.5f;
            float halfH = height * 0.5f;
            // For the rank 1 chevron (height 0.45): inset 0.1575, so the apex sits at y 0.225, the
            // apex inner at 0.0675, and the inner arm points are 0.11 in from each side.
            float bottomInset = height * 0.35f;

            verts.Add(new Vector3( 0f,              centerY + halfH,                   zOffset));  // 0 apex
            verts.Add(new Vector3( 0f,              centerY + halfH - bottomInset,     zOffset));  // 1 apex inner
            verts.Add(new Vector3(-halfW,           centerY - halfH,                   zOffset));  // 2 left bottom
            verts.Add(new Vector3(-halfW + bottomInset * 0.7f, centerY - halfH + bottomInset, zOffset)); // 3 left inner
            verts.Add(new Vector3( halfW,           centerY - halfH,                   zOffset));  // 4 right bottom
            verts.Add(new Vector3( halfW - bottomInset * 0.7f, centerY - halfH + bottomInset, zOffset)); // 5 right inner

            // One colour per vertex keeps the colours list the same length as verts, which
            // SetColors requires.
            for (int i = 0; i < 6; i++) colors.Add(color);

            // Triangle 1: apex (0) -> left bottom (2) -> left inner (3)
            tris.Add(baseIdx + 0);
            // Indices are offset by baseIdx because several chevrons (outline plus fill, twice for
            // rank 2) share one vertex list.
            tris.Add(baseIdx + 2);
            tris.Add(baseIdx + 3);

            // Triangle 2: apex (0) -> left inner (3) -> apex inner (1)
            tris.Add(baseIdx + 0);
            tris.Add(baseIdx + 3);
            tris.Add(baseIdx + 1);

            // Triangle 3: apex (0) -> apex inner (1) -> right inner (5)
            tris.Add(baseIdx + 0);
            tris.Add(baseIdx + 1);
            tris.Add(baseIdx + 5);

            // Triangle 4: apex (0) -> right inner (5) -> right bottom (4)
            tris.Add(baseIdx + 0);
            tris.Add(baseIdx + 5);
            tris.Add(baseIdx + 4);
        }

        private static Mesh BuildRingMesh(int segments, float innerRadius, float outerRadius)
        {
            var mesh = new Mesh { name = "VeterancyFlashRing" };
            int vertCount = segments * 2;
            var verts = new Vector3[vertCount];
            var colors = new Color[vertCount];
            int[] tris = new int[segments * 6];
            float angleStep = (Mathf.PI * 2f) / segments;

            for (int i = 0; i < segments; i++)
            {
                float angle = i * angleStep;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                verts[i * 2 + 0] = new Vector3(cos * outerRadius, sin * outerRadius, 0f);
                verts[i * 2 + 1] = new Vector3(cos * innerRadius, sin * innerRadius, 0f);

                // Gold ring colors that fade to transparent at the outer rim
                colors[i * 2 + 0] = new Color(1.0f, 0.85f, 0.10f, 0.0f);
                colors[i * 2 + 1] = new Color(1.0f, 0.95f, 0.40f, 1.0f);

                // The modulo wraps the last segment back to vertex 0 so the ring closes.
                int next = (i + 1) % segments;
                int baseIdx = i * 6;
                tris[baseIdx + 0] = i * 2 + 0;
                tris[baseIdx + 1] = next * 2 + 0;
                tris[baseIdx + 2] = i * 2 + 1;
                tris[baseIdx + 3] = next * 2 + 0;
                tris[baseIdx + 4] = next * 2 + 1;
                tris[baseIdx + 5] = i * 2 + 1;
            }

            mesh.vertices = verts;
            mesh.colors = colors;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        // -------------------------------------------------------------------
        // Per-entity instance pool
        // -------------------------------------------------------------------

        private GameObject GetPooledBadge(int index)
        {
            // Grows the pool up to and including index; callers use contiguous indices from 0, so
            // no gaps appear.
            while (_pool.Count <= index)
            {
                var go = new GameObject($"VeterancyBadge_{_pool.Count}", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(transform, false);
                var filter = go.GetComponent<MeshFilter>();
                var renderer = go.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = _badgeMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                go.SetActive(false);
                _pool.Add(go);
                _filters.Add(filter);
                _renderers.Add(renderer);
            }
            return _pool[index];
        }

        private ActiveFlash SpawnFlash(Vector3 position)
        {
            ActiveFlash flash;
            if (_flashPool.Count > 0)
            {
                // Taking from the end avoids shifting the list on removal.
                flash = _flashPool[_flashPool.Count - 1];
                _flashPool.RemoveAt(_flashPool.Count - 1);
            }
            else
            {
                var go = new GameObject($"VeterancyFlash_{_activeFlashes.Count + _flashPool.Count}", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(transform, false);
                var filter = go.GetComponent<MeshFilter>();
                filter.sharedMesh = _flashMesh;
                var renderer = go.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = _flashMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                flash = new ActiveFlash
                {
                    Go = go,
                    Tr = go.transform,
                    Renderer = renderer
                };
            }

            flash.Position = position;
            flash.StartTime = Time.time;
            // UpdateFlashes retires the flash once its age reaches this value.
            flash.Duration = 0.75f;  // 750ms
            flash.Tr.position = position;
            // This scale only holds until the next UpdateFlashes call, which sets a scale from 0.5
            // upward.
            flash.Tr.localScale = Vector3.one * 0.4f; // start small
            flash.Go.SetActive(true);

            _activeFlashes.Add(flash);
            return flash;
        }

        // -------------------------------------------------------------------
        // Per-frame
        // -------------------------------------------------------------------

        private void LateUpdate()
        {
            // Called every frame so resources are rebuilt if they were released or lost.
            EnsureResources();

            // Flashes still animate and retire even when no view is available, so none stay stuck
            // on screen.
            if (_viewProvider == null)
            {
                DeactivateAll();
                UpdateFlashes();
                return;
            }

            ViewProjection view = _viewProvider();
            if (view == null || view.Entities == null)
            {
                DeactivateAll();
                UpdateFlashes();
                return;
            }

            if (_camera == null)
            {
                _camera = Camera.main;
            }

            Quaternion billboardRot = _camera != null ? _camera.transform.rotation : Quaternion.identity;

            // Reset live-key set for pruning detection.
            _liveKeys.Clear();

            int badgeIndex = 0;
            for (int i = 0; i < view.Entities.Count; i++)
            {
                ViewEntityDto dto = view.Entities[i];
                if (dto == null) continue;
                if (dto.Kind != EntityKind.Unit) continue;

                _liveKeys.Add(dto.Key);

                // ---- Rank-up edge detection ----------------------------------
                if (_trackedRanks.TryGetValue(dto.Key, out int previousRank))
                {
                    // A rank gain on a dead unit is recorded but does not flash.
                    if (dto.Rank > previousRank && dto.IsAlive)
                    {
                        OnUnitRankUp(dto);
                    }
                }
                // Stored for dead units too, so a later change is measured against the latest seen
                // rank.
                _trackedRanks[dto.Key] = dto.Rank;

                // Skipped units do not advance badgeIndex, so they leave no hole in the pool.
                if (dto.Rank <= 0 || !dto.IsAlive)
                {
                    // Will be hidden via the pool reset below.
                    continue;
                }

                Vector3 anchor;
                if (_entityView != null && _entityView.TryGetAnchor(dto.Key, muzzle: false, out Vector3 worldAnchor))
                {
                    // Lift above the dot's quad anchor by chevron height.
                    anchor = worldAnchor + Vector3.up * 0.55f;
                }
                else
                {
                    // Fallback when no anchor exists: 2.2 above the raw sim position instead of
                    // 0.55 above the anchor.
                    anchor = new Vector3((float)dto.Position.X, (float)dto.Position.Y + 2.2f, (float)dto.Position.Z);
                }

                GameObject go = GetPooledBadge(badgeIndex);
                MeshFilter filter = _filters[badgeIndex];
                MeshRenderer renderer = _renderers[badgeIndex];

                Mesh targetMesh = dto.Rank >= 2 ? _meshRank2 : _meshRank1;
                filter.sharedMesh = targetMesh;

                go.transform.position = anchor;
                go.transform.rotation = billboardRot;
                go.transform.localScale = Vector3.one * 1.15f; // slightly larger than dot for visibility
                if (!go.activeSelf) go.SetActive(true);

                badgeIndex++;
            }

            // ---- Prune tracked ranks for entities that disappeared ---------
            // (keeps the dictionary from growing unbounded over long sessions
            // without per-entity removal events from the renderer.)
            if (_trackedRanks.Count > _liveKeys.Count * 2)
            {
                // Stale keys are collected first because a dictionary cannot be modified while it
                // is enumerated.
                var stale = new List<EntityKey>();
                foreach (var kvp in _trackedRanks)
                {
                    if (!_liveKeys.Contains(kvp.Key)) stale.Add(kvp.Key);
                }
                for (int i = 0; i < stale.Count; i++) _trackedRanks.Remove(stale[i]);
            }

            ActiveBadgeCount = badgeIndex;
            // Badges beyond this frame's count are hidden but kept for reuse.
            for (int i = badgeIndex; i < _pool.Count; i++)
            {
                if (_pool[i].activeSelf) _pool[i].SetActive(false);
            }

            UpdateFlashes();
        }

        private void OnUnitRankUp(ViewEntityDto dto)
        {
            Vector3 position;
            if (_entityView != null && _entityView.TryGetAnchor(dto.Key, muzzle: false, out Vector3 worldAnchor))
            {
                position = worldAnchor;
            }
            else
            {
                // Without an anchor the flash sits 1.5 above the sim position, lower than the 2.2
                // badge fallback.
                position = new Vector3((float)dto.Position.X, (float)dto.Position.Y + 1.5f, (float)dto.Position.Z);
            }

            // An audio failure is only logged, so the visual flash still spawns.
            try
            {
                if (_audioManager != null)
                {
                    _audioManager.PlayCue("RankUp", position);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[{nameof(VeterancyBadgeRenderer)}] Failed to play RankUp audio cue: {ex.Message}");
            }

            SpawnFlash(position);
        }

        private void UpdateFlashes()
        {
            if (_activeFlashes.Count == 0) return;
            if (_propBlock == null) EnsureResources();

            float now = Time.time;
            Quaternion billboardRot = _camera != null ? _camera.transform.rotation : Quaternion.identity;

            // Iterating backwards lets RemoveAt drop finished flashes without skipping the next
            // one.
            for (int i = _activeFlashes.Count - 1; i >= 0; i--)
            {
                ActiveFlash flash = _activeFlashes[i];
                float age = now - flash.StartTime;
                if (age >= flash.Duration)
                {
                    flash.Go.SetActive(false);
                    _activeFlashes.RemoveAt(i);
                    _flashPool.Add(flash);
                    continue;
                }

                float t = Mathf.Clamp01(age / flash.Duration);
                // Expanding ring 0.5 -> 2.8 (base mesh radius 1.0) with a power-out ease
                float scale = Mathf.Lerp(0.5f, 2.8f, Mathf.Sqrt(t));
                flash.Tr.localScale = Vector3.one * scale;
                flash.Tr.rotation = billboardRot;

                // Alpha fades quadratically for a sharper feel
                float alpha = 1.0f - (t * t);
                Color flashColor = Color.Lerp(Rank2Color, Color.white, 0.4f);
                flashColor.a = alpha;

                // Both names are set because built-in shaders read _Color and URP Unlit reads
                // _BaseColor.
                _propBlock.SetColor("_Color", flashColor);
                _propBlock.SetColor("_BaseColor", flashColor);
                // One shared property block is refilled per flash; the renderer takes its values
                // at this call.
                flash.Renderer.SetPropertyBlock(_propBlock);
            }
        }

        private void DeactivateAll()
        {
            // Hides all badges but leaves tracked ranks untouched, so rank-ups are still detected
            // when the view returns.
            ActiveBadgeCount = 0;
            for (int i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null && _pool[i].activeSelf) _pool[i].SetActive(false);
            }
        }
    }
}
