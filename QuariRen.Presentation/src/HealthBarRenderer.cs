using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// RTS-style floating health bars for units and (built) buildings: flat HP strips
    /// floated above each entity, coloured by health band (<see cref="HealthBarPolicy"/>), billboarded
    /// to face the main camera, scaled with camera distance, and shown only while selected,
    /// hovered, or just took damage (<see cref="HealthBarPolicy.ShouldShow"/>).
    /// </summary>
    /// <remarks>
    /// Each bar is two unlit quads (a dark background strip centred on the anchor and a fill strip
    /// starting at the background's left edge, offset slightly towards the camera) drawn with one shared
    /// mesh per layer, a shared material pair owned by this component (never a per-bar material clone),
    /// a shared <see cref="MaterialPropertyBlock"/> for the fill tint, and a LateUpdate world transform.
    /// Bar colour comes from <see cref="HealthBarPolicy.BandFor"/>/<see cref="HealthBarPolicy.ColorFor"/>.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class HealthBarRenderer : MonoBehaviour
    {
        // Queried each LateUpdate; pooled bars are hidden when none is shown.
        private System.Func<ViewProjection> _viewProvider;
        private SliceEntityView _entityView; // existing public collaborator (plinth anchors) — reused, not duplicated
        private Camera _camera;
        private System.Func<EntityKey, bool> _isSelected;
        private System.Func<EntityKey?> _hovered;

        // ---------------------------------------------------------------
        // Shared render resources (one mesh + one material per layer),
        // reused by every pooled bar.
        // ---------------------------------------------------------------
        private readonly List<BarSlot> _pool = new List<BarSlot>();
        private Mesh _bgMesh;
        private Mesh _fillMesh;
        private Material _bgMaterial;
        private Material _fillMaterial;
        private MaterialPropertyBlock _propBlock;
        private static readonly Color BgColor = new Color(0.05f, 0.05f, 0.06f, 0.85f);
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // ---------------------------------------------------------------
        // Per-entity HP/recent-damage tracking (owned HERE, not SliceEntityView)
        // ---------------------------------------------------------------
        private readonly Dictionary<EntityKey, float> _lastHealthFraction = new Dictionary<EntityKey, float>();
        private readonly Dictionary<EntityKey, float> _lastDamageAt = new Dictionary<EntityKey, float>();
        private readonly HashSet<EntityKey> _liveKeys = new HashSet<EntityKey>();
        private readonly List<EntityKey> _pruneKeys = new List<EntityKey>();

        public int ActiveBarCount { get; private set; }

        public void Bind(
            System.Func<ViewProjection> viewProvider,
            SliceEntityView entityView,
            Camera camera,
            System.Func<EntityKey, bool> isSelected,
            System.Func<EntityKey?> hovered)
        {
            _viewProvider = viewProvider;
            _entityView = entityView;
            // A null camera falls back to Camera.main. LateUpdate retries Camera.main if it is
            // still missing.
            _camera = camera != null ? camera : Camera.main;
            _isSelected = isSelected;
            _hovered = hovered;
        }

        public void SetCamera(Camera camera)
        {
            _camera = camera;
        }

        /// <summary>Hook: clears the per-match HP/recent-damage tracking
        /// dictionaries on rematch so the recently-damaged rule starts fresh with the
        /// new match, and hides all pooled bars. Pooled GameObjects/materials persist
        /// across match reset.</summary>
        public void ResetMatchLifecycle()
        {
            _lastHealthFraction.Clear();
            _lastDamageAt.Clear();
            _liveKeys.Clear();
            // Pooled GameObjects are only hidden here, not destroyed.
            DeactivateAll();
        }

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
            // Shared unlit transparent material for the background strip, tinted through
            // its own colour. Prefer URP Unlit; fall back to common shader names if it
            // is not available.
            if (_bgMaterial == null)
            {
                var bgShader = Shader.Find("Universal Render Pipeline/Unlit")
                              ?? Shader.Find("Sprites/Default")
                              ?? Shader.Find("Unlit/Transparent")
                              ?? Shader.Find("Unlit/Color");
                _bgMaterial = new Material(bgShader) { name = "HealthBarBg_Material (owned)", color = BgColor };
                // These URP keywords matter only for the URP Unlit shader. The fallback shaders
                // lack the properties, so the calls are skipped.
                if (_bgMaterial.HasProperty("_Surface")) _bgMaterial.SetFloat("_Surface", 1f); // URP Transparent
                if (_bgMaterial.HasProperty("_Blend")) _bgMaterial.SetFloat("_Blend", 0f);     // URP Alpha blend
                if (_bgMaterial.HasProperty("_BaseColor")) _bgMaterial.SetColor("_BaseColor", BgColor);
                // Transparent queue, drawn before the fill strip.
                _bgMaterial.renderQueue = 3020;
            }

            if (_fillMaterial == null)
            {
                var fillShader = Shader.Find("Universal Render Pipeline/Unlit")
                                ?? Shader.Find("Sprites/Default")
                                ?? Shader.Find("Unlit/Transparent")
                                ?? Shader.Find("Unlit/Color");
                _fillMaterial = new Material(fillShader) { name = "HealthBarFill_Material (owned)", color = Color.white };
                if (_fillMaterial.HasProperty("_Surface")) _fillMaterial.SetFloat("_Surface", 1f);
                if (_fillMaterial.HasProperty("_Blend")) _fillMaterial.SetFloat("_Blend", 0f);
                // The fill queue is one above the background's 3020, so the fill draws over it.
                // The small Z offset alone would not fix the order between the two transparent
                // quads.
                _fillMaterial.renderQueue = 3021;
            }

            // The background spans -0.5..0.5 so that it is centred on the bar root. The fill spans
            // 0..1 so that scaling X grows it from its left edge only.
            if (_bgMesh == null) _bgMesh = BuildQuadMesh(-0.5f, 0.5f);
            if (_fillMesh == null) _fillMesh = BuildQuadMesh(0f, 1f);

            _propBlock ??= new MaterialPropertyBlock();
        }

        private void ReleaseResources()
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                // A pooled root owns its Bg/Fill children, so destroying the root removes them as
                // well. The shared meshes and materials are released separately below.
                if (_pool[i]?.Root != null) DestroyTarget(_pool[i].Root);
            }
            _pool.Clear();

            if (_bgMesh != null) { DestroyTarget(_bgMesh); _bgMesh = null; }
            if (_fillMesh != null) { DestroyTarget(_fillMesh); _fillMesh = null; }
            if (_bgMaterial != null) { DestroyTarget(_bgMaterial); _bgMaterial = null; }
            if (_fillMaterial != null) { DestroyTarget(_fillMaterial); _fillMaterial = null; }
        }

        private static void DestroyTarget(UnityEngine.Object obj)
        {
            if (obj == null) return;
            // Outside play mode, Destroy is not allowed, so DestroyImmediate is used instead.
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }

        /// <summary>A shared 1-unit high strip spanning local X minX..maxX, Y -0.5..+0.5, Z=0,
        /// facing -Z; per-quad localScale is all LateUpdate needs to vary.</summary>
        private static Mesh BuildQuadMesh(float minX, float maxX)
        {
            var mesh = new Mesh { name = $"HealthBarQuad_{minX}_{maxX} (owned)", hideFlags = HideFlags.HideAndDontSave };
            mesh.vertices = new[]
            {
                new Vector3(minX, -0.5f, 0f),
                new Vector3(maxX, -0.5f, 0f),
                new Vector3(minX, 0.5f, 0f),
                new Vector3(maxX, 0.5f, 0f),
            };
            mesh.normals = new[]
            {
                Vector3.back,
                Vector3.back,
                Vector3.back,
                Vector3.back,
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
            };
            mesh.triangles = new[]
            {
                0, 2, 1,
                2, 3, 1,
            };
            mesh.RecalculateBounds();
            return mesh;
        }

        private BarSlot GetPooledBar(int index)
        {
            while (_pool.Count <= index)
            {
                var bar = new GameObject($"HealthBar_{_pool.Count}");
                bar.transform.SetParent(transform, false);

                var bg = new GameObject("Bg", typeof(MeshFilter), typeof(MeshRenderer));
                bg.transform.SetParent(bar.transform, false);
                var bgFilter = bg.GetComponent<MeshFilter>();
                var bgRenderer = bg.GetComponent<MeshRenderer>();
                bgFilter.sharedMesh = _bgMesh;
                bgRenderer.sharedMaterial = _bgMaterial;
                bgRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                bgRenderer.receiveShadows = false;
                bgRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                bgRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                var fill = new GameObject("Fill", typeof(MeshFilter), typeof(MeshRenderer));
                fill.transform.SetParent(bar.transform, false);
                var fillFilter = fill.GetComponent<MeshFilter>();
                var fillRenderer = fill.GetComponent<MeshRenderer>();
                fillFilter.sharedMesh = _fillMesh;
                fillRenderer.sharedMaterial = _fillMaterial;
                fillRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                fillRenderer.receiveShadows = false;
                fillRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                fillRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

                // New slots start inactive. LateUpdate activates a slot only once it has been
                // placed and tinted.
                bar.SetActive(false);
                var slot = new BarSlot
                {
                    Root = bar,
                    RootTransform = bar.transform,
                    BgTransform = bg.transform,
                    FillTransform = fill.transform,
                    BgFilter = bgFilter,
                    BgRenderer = bgRenderer,
                    FillFilter = fillFilter,
                    FillRenderer = fillRenderer
                };
                _pool.Add(slot);
            }
            return _pool[index];
        }

        private void LateUpdate()
        {
            // This is repeated every frame so that resources destroyed from outside are rebuilt
            // before a bar uses them.
            EnsureResources();

            if (_viewProvider == null) { DeactivateAll(); return; }
            var vp = _viewProvider();
            if (vp == null || vp.Entities == null) { DeactivateAll(); return; }

            if (_camera == null) _camera = Camera.main;
            // Without a camera, the bars keep the identity rotation and distances are measured
            // from the origin.
            var camRot = _camera != null ? _camera.transform.rotation : Quaternion.identity;
            var camPos = _camera != null ? _camera.transform.position : Vector3.zero;

            _liveKeys.Clear();
            int active = 0;
            float now = Time.time;
            var hovered = _hovered != null ? _hovered() : null;

            for (int i = 0; i < vp.Entities.Count; i++)
            {
                var dto = vp.Entities[i];
                if (dto == null) continue;

                bool isUnit = dto.Kind == EntityKind.Unit;
                bool isBuilding = dto.Kind == EntityKind.Building;
                if (!isUnit && !isBuilding) continue;

                // The key is added before the alive check, so tracking for dead but still listed
                // entities survives pruning.
                _liveKeys.Add(dto.Key);
                if (!dto.IsAlive) continue; // nothing to show for a dead unit

                // Damage detection: >0.05% drop since last LateUpdate stamps recent-damage time
                // (the bar stays briefly when a unit takes damage even if unselected).
                float newFrac = (float)dto.HealthFraction;
                // The threshold is 0.0005 of full health (0.05%), so float jitter in the fraction
                // does not restamp the damage time. The first sighting of a key has no previous
                // value and never counts as damage.
                if (_lastHealthFraction.TryGetValue(dto.Key, out float prevFrac) && prevFrac - newFrac > 0.0005f)
                    _lastDamageAt[dto.Key] = now;
                // This is recorded before the unbuilt-building skip, so a building that is damaged
                // while under construction already has a baseline once it is finished.
                _lastHealthFraction[dto.Key] = newFrac;

                if (isBuilding && !dto.IsBuilt) continue; // unfinished buildings don't show HP yet

                bool selected = _isSelected != null && _isSelected(dto.Key);
                bool isHovered = hovered.HasValue && hovered.Value.Equals(dto.Key);
                if (!_lastDamageAt.TryGetValue(dto.Key, out float dmgAt)) dmgAt = float.NegativeInfinity;
                if (!HealthBarPolicy.ShouldShow(selected, isHovered, now, dmgAt)) continue;

                // World placement — the existing plinth anchor of the entity view.
                float radius = (float)dto.SelectionRadius;
                Vector3 anchor;
                if (_entityView != null && _entityView.TryGetAnchor(dto.Key, muzzle: false, out Vector3 plinthAnchor))
                {
                    // Plinth anchors sit lower than the logical core, so the pads here are smaller
                    // than in the fallback branch.
                    float topPad = isUnit ? 1.1f : 0.4f + 0.25f * radius;
                    anchor = plinthAnchor + Vector3.up * topPad;
                }
                else
                {
                    // Fallback when no anchor is available: float above the entity's core logical Y.
                    float topPad = isUnit ? 2.4f : 0.6f * radius + 3f;
                    anchor = new Vector3((float)dto.Position.X, (float)dto.Position.Y + topPad, (float)dto.Position.Z);
                }

                // For example, a building with radius 10 gets width 4.5. Radii below about 5.6 use
                // the 2.5 minimum, and radii above about 15.6 use the 7 maximum.
                float width = isUnit ? 1.6f : Mathf.Clamp(0.45f * radius, 2.5f, 7f);
                float height = isUnit ? 0.18f : 0.30f;

                // Camera distance scaling: grows with distance, clamped to a small range.
                float camDist = Vector3.Distance(anchor, camPos);
                // For example, a distance of 60 gives 0.5, which is clamped to 0.6. A distance of
                // 240 gives 2.0. Anything from 264 upward is clamped to 2.2.
                float distScale = Mathf.Clamp(camDist / 120f, 0.6f, 2.2f);

                // Bars are packed from slot 0 upwards. Slot i serves the i-th shown entity in this
                // frame, not any fixed entity.
                var bar = GetPooledBar(active);
                bar.RootTransform.position = anchor;
                // Copying the camera rotation keeps the strip parallel to the view plane. The
                // -Z-facing quad then faces the camera, so no per-bar LookAt is needed.
                bar.RootTransform.rotation = camRot;
                bar.RootTransform.localScale = Vector3.one * distScale;

                // Background: full width, centred on the anchor.
                bar.BgTransform.localPosition = Vector3.zero;
                bar.BgTransform.localScale = new Vector3(width, height, 1f);

                // Fill: left-anchored, width scaled by health fraction, z=-0.001 towards the camera.
                float fraction = Mathf.Clamp01(double.IsNaN(dto.HealthFraction) ? 0 : (float)dto.HealthFraction);
                bar.FillTransform.localScale = new Vector3(width * fraction, height, 1f);
                // The fill mesh spans 0..1, so shift it half a width left to start at the background's left edge.
                bar.FillTransform.localPosition = new Vector3(-width * 0.5f, 0f, -0.001f);

                // The band is chosen from the raw fraction, not the clamped one, so out-of-range
                // values are handled by the policy.
                Color band = HealthBarPolicy.ColorFor(HealthBarPolicy.BandFor(dto.HealthFraction));
                // Both colour names are set because the shader may be URP Unlit (_BaseColor) or
                // one of the fallbacks (_Color). A single block is reused, and each
                // SetPropertyBlock call copies its current values.
                _propBlock.SetColor(BaseColorId, band);
                _propBlock.SetColor(ColorId, band);
                bar.FillRenderer.SetPropertyBlock(_propBlock);

                if (!bar.Root.activeSelf) bar.Root.SetActive(true);
                active++;
            }

            // Prune tracking for entities no longer in the view once stale keys
            // outnumber the live ones.
            if (_lastHealthFraction.Count > _liveKeys.Count * 2)
            {
                _pruneKeys.Clear();
                // Keys are collected first and removed afterwards, because removing from a
                // Dictionary while enumerating its Keys throws.
                foreach (var key in _lastHealthFraction.Keys)
                {
                    if (!_liveKeys.Contains(key)) _pruneKeys.Add(key);
                }
                for (int i = 0; i < _pruneKeys.Count; i++)
                {
                    _lastHealthFraction.Remove(_pruneKeys[i]);
                    _lastDamageAt.Remove(_pruneKeys[i]);
                }
            }

            ActiveBarCount = active;
            // Slots left over from a frame that showed more bars are hidden, not destroyed.
            for (int i = active; i < _pool.Count; i++)
            {
                if (_pool[i].Root.activeSelf) _pool[i].Root.SetActive(false);
            }
        }

        private void DeactivateAll()
        {
            ActiveBarCount = 0;
            for (int i = 0; i < _pool.Count; i++)
            {
                if (_pool[i]?.Root != null && _pool[i].Root.activeSelf) _pool[i].Root.SetActive(false);
            }
        }

        /// <summary>
        /// This caches one pooled bar's objects and components, so the per-frame loop does no
        /// GetComponent lookups.
        /// </summary>
        private sealed class BarSlot
        {
            public GameObject Root;
            public Transform RootTransform;
            public Transform BgTransform;
            public Transform FillTransform;
            public MeshRenderer BgRenderer;
            public MeshRenderer FillRenderer;
            public MeshFilter BgFilter;
            public MeshFilter FillFilter;
        }
    }
}
