/*
 * Draws a flat ring under every live selected unit and the selected building, plus a wider, thin
 * aura ring under up to eight selected supply trucks, once per frame in LateUpdate. Bind must
 * supply the desktop actions and the visible-entity provider; until then, or while the desktop is
 * unbound, every ring is hidden. Rings come from two pools of child GameObjects that grow on
 * demand and are never shrunk. Each frame fills them from index 0 upward and deactivates the
 * surplus. All rings share one procedural material and get their colour through a single reused
 * property block.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Input;
using UnityEngine;

namespace QuariRen.Presentation
{
    [DisallowMultipleComponent]
    public sealed class SelectionRingRenderer : MonoBehaviour
    {
        /// <summary>
        /// Source of the selection and of the local player's owner and team; null until Bind.
        /// </summary>
        private DesktopActions _desktop;
        private IVisibleEntityProvider _entityProvider;
        /// <summary>
        /// Ring objects by slot index; _renderers holds their MeshRenderer at the same index, so
        /// both lists must always be appended together.
        /// </summary>
        private readonly List<GameObject> _pool = new List<GameObject>();
        private readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();
        private Mesh _ringMesh;
        private Material _ringMaterial;
        /// <summary>
        /// Reused for every ring and aura each frame; it is cleared before each use so colours do
        /// not carry over between rings.
        /// </summary>
        private MaterialPropertyBlock _propBlock;

        private static readonly Color FriendlyColor = new Color(0.3137255f, 1.0f, 0.4705882f, 0.65f);
        private static readonly Color AllyColor = new Color(0.3137255f, 0.7843137f, 1.0f, 0.65f);
        private static readonly Color EnemyColor = new Color(1.0f, 0.3921569f, 0.3921569f, 0.65f);

        // ---- supply aura (ring around selected CC Trucks) ----
        private readonly List<GameObject> _auraPool = new List<GameObject>();
        /// <summary>
        /// Parallel to _auraPool, index for index, like _renderers is to _pool.
        /// </summary>
        private readonly List<MeshRenderer> _auraRenderers = new List<MeshRenderer>();
        private Mesh _auraMesh;
        private static readonly Color AuraColor = new Color(1.0f, 0.72f, 0.2f, 0.55f);

        /// <summary>
        /// Rings placed in the last LateUpdate, counting units first and then the building; 0 after
        /// DeactivateAll.
        /// </summary>
        public int ActiveRingCount { get; private set; }

        /// <summary>Injected per-truck supply radius; 12 is used when it is unset, fails or is not positive.</summary>
        public Func<EntityKey, double> SupplyRadius { get; set; }

        /// <summary>
        /// Aura rings placed in the last LateUpdate; never above the cap of 8.
        /// </summary>
        public int ActiveAuraRingCount { get; private set; }

        /// <summary>
        /// Can be called at any time; the next LateUpdate uses the new sources.
        /// </summary>
        public void Bind(DesktopActions desktop, IVisibleEntityProvider provider)
        {
            _desktop = desktop;
            _entityProvider = provider;
        }

        private void Awake()
        {
            EnsureResources();
        }

        /// <summary>
        /// Uses Destroy in play mode and DestroyImmediate in the editor, because deferred
        /// destruction is not available outside play mode.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null)
                {
                    if (Application.isPlaying)
                    {
                        Destroy(_pool[i]);
                    }
                    else
                    {
                        DestroyImmediate(_pool[i]);
                    }
                }
            }

            _pool.Clear();
            _renderers.Clear();

            if (_ringMesh != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_ringMesh);
                }
                else
                {
                    DestroyImmediate(_ringMesh);
                }

                _ringMesh = null;
            }

            if (_ringMaterial != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_ringMaterial);
                }
                else
                {
                    DestroyImmediate(_ringMaterial);
                }

                _ringMaterial = null;
            }
        }

        /// <summary>
        /// Runs from Awake and again each bound frame, so resources that were released or never
        /// built are recreated lazily.
        /// </summary>
        private void EnsureResources()
        {
            if (_ringMesh == null)
            {
                _ringMesh = CreateRingMesh(32, 0.82f, 1.0f);
            }

            if (_ringMaterial == null)
            {
                // Tries each shader name in turn and keeps the first one found.
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Shader.Find("Sprites/Default")
                    ?? Shader.Find("Unlit/Transparent")
                    ?? Shader.Find("Unlit/Color");
                _ringMaterial = new Material(shader)
                {
                    name = "SelectionRing_Material",
                    color = FriendlyColor
                };

                // These properties are only set when the chosen shader exposes them, since the
                // fallback shaders may not.
                if (_ringMaterial.HasProperty("_Surface"))
                {
                    _ringMaterial.SetFloat("_Surface", 1.0f);
                }

                if (_ringMaterial.HasProperty("_Blend"))
                {
                    _ringMaterial.SetFloat("_Blend", 0.0f);
                }

                _ringMaterial.renderQueue = 3010;
            }

            if (_propBlock == null)
            {
                _propBlock = new MaterialPropertyBlock();
            }
        }

        /// <summary>
        /// Builds a flat annulus in the XZ plane from an outer and an inner vertex per segment.
        /// With 32 segments that gives 64 vertices and 192 triangle indices, two triangles per
        /// quad.
        /// </summary>
        private static Mesh CreateRingMesh(int segments, float innerRadius, float outerRadius)
        {
            Mesh mesh = new Mesh { name = "ProceduralSelectionRing" };

            int vertexCount = segments * 2;
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            int[] triangles = new int[segments * 6];

            float step = Mathf.PI * 2.0f / segments;
            for (int i = 0; i < segments; i++)
            {
                float angle = i * step;
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);

                // Even indices are outer-edge vertices and odd indices are inner-edge vertices.
                vertices[i * 2] = new Vector3(cos * outerRadius, 0.0f, sin * outerRadius);
                normals[i * 2] = Vector3.up;
                uv[i * 2] = new Vector2((cos + 1.0f) * 0.5f, (sin + 1.0f) * 0.5f);

                vertices[i * 2 + 1] = new Vector3(cos * innerRadius, 0.0f, sin * innerRadius);
                normals[i * 2 + 1] = Vector3.up;
                uv[i * 2 + 1] = new Vector2((cos * innerRadius + 1.0f) * 0.5f, (sin * innerRadius + 1.0f) * 0.5f);

                // Wraps the last segment back to vertex 0. With 32 segments, i = 31 gives next =
                // 0, which closes the ring.
                int next = (i + 1) % segments;
                int tri = i * 6;
                triangles[tri] = i * 2;
                triangles[tri + 1] = i * 2 + 1;
                triangles[tri + 2] = next * 2;
                triangles[tri + 3] = next * 2;
                triangles[tri + 4] = i * 2 + 1;
                triangles[tri + 5] = next * 2 + 1;
            }

            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// Grows the pool up to the given index, so indices are always filled in order from 0. New
        /// rings start inactive and are parented without keeping world position.
        /// </summary>
        private GameObject GetPooledRing(int index)
        {
            while (_pool.Count <= index)
            {
                GameObject go = new GameObject($"SelectionRing_{_pool.Count}", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(transform, false);

                MeshFilter mf = go.GetComponent<MeshFilter>();
                mf.sharedMesh = _ringMesh;

                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = _ringMaterial;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;

                go.SetActive(false);
                _pool.Add(go);
                _renderers.Add(mr);
            }

            return _pool[index];
        }

        private void LateUpdate()
        {
            // An unbound desktop or a missing provider hides all rings instead of leaving last
            // frame's rings visible.
            if (_desktop == null || !_desktop.IsBound || _entityProvider == null)
            {
                DeactivateAll();
                return;
            }

            EnsureResources();

            int active = 0;
            var selectedUnits = _desktop.Selection.SelectedUnits;
            // Without an identity, owner 0 and team 0 are used. Team 0 never counts as allied in
            // PlaceRing.
            long myOwner = _desktop.Identity != null ? _desktop.Identity.Owner : 0L;
            int myTeam = _desktop.Identity != null ? _desktop.Identity.Team : 0;

            for (int i = 0; i < selectedUnits.Count; i++)
            {
                EntityKey key = selectedUnits[i];
                IVisibleEntityView view = FindEntityView(key);
                if (view == null || !view.IsAlive)
                {
                    continue;
                }

                // Dead or no-longer-visible selections are skipped without taking a slot, so the
                // slots stay contiguous.
                PlaceRing(active++, view, myOwner, myTeam);
            }

            EntityKey? selected = _desktop.Selection.SelectedBuilding;
            if (selected.HasValue)
            {
                IVisibleEntityView view = FindEntityView(selected.Value);
                if (view != null && view.IsAlive)
                {
                    PlaceRing(active++, view, myOwner, myTeam);
                }
            }

            ActiveRingCount = active;

            // ---- supply aura rings on selected CC Trucks (capped) ----
            int auraCount = 0;
            // Auras are capped separately from selection rings; the ninth and later trucks get no
            // aura.
            const int AuraCap = 8;
            for (int i = 0; i < selectedUnits.Count && auraCount < AuraCap; i++)
            {
                IVisibleEntityView view = FindEntityView(selectedUnits[i]);
                if (view == null || !view.IsAlive || !SupplyConfig.IsTruck(view.DefinitionId))
                {
                    continue;
                }

                double r = 0.0;
                // A missing delegate, a thrown exception or a result that is not positive (NaN
                // included) all fall back to 12. For example, a delegate returning -3 gives a
                // radius of 12.
                try { r = SupplyRadius != null ? SupplyRadius(view.Key) : 0.0; } catch { r = 0.0; }
                if (!(r > 0.0)) { r = 12.0; }
                PlaceAura(auraCount++, view, (float)r);
            }

            ActiveAuraRingCount = auraCount;

            // Hides aura slots left over from frames that placed more auras.
            for (int i = auraCount; i < _auraPool.Count; i++)
            {
                if (_auraPool[i].activeSelf) _auraPool[i].SetActive(false);
            }

            // Hides ring slots beyond this frame's count. For example, if 5 rings were shown last
            // frame and 3 now, slots 3 and 4 are deactivated.
            for (int i = active; i < _pool.Count; i++)
            {
                if (_pool[i].activeSelf)
                {
                    _pool[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// Positions, scales and colours one pooled ring over the entity, and activates it only
        /// when needed to avoid redundant SetActive calls.
        /// </summary>
        private void PlaceRing(int index, IVisibleEntityView view, long myOwner, int myTeam)
        {
            GameObject go = GetPooledRing(index);
            MeshRenderer mr = _renderers[index];

            // The mesh has an outer radius of 1, so the scale equals the ring radius in local
            // units. Radii under 1 are raised to 1, so a radius of 0.4 still draws at 1.
            float footprint = (float)Math.Max(1.0, view.SelectionRadius);

            go.transform.localPosition = new Vector3((float)view.Position.X, 0.05f, (float)view.Position.Z);
            go.transform.localScale = new Vector3(footprint, 1.0f, footprint);

            // Colour choice: the same owner gives friendly. A different owner on the local
            // player's positive team gives ally. Anything else, including every other owner when
            // the local team is 0, gives enemy.
            Color color = FriendlyColor;
            if (view.Owner != myOwner)
            {
                color = (view.Team == myTeam && myTeam > 0) ? AllyColor : EnemyColor;
            }

            // Both colour names are set so that the URP unlit shader and the legacy fallback
            // shaders pick the colour up.
            _propBlock.Clear();
            _propBlock.SetColor("_Color", color);
            _propBlock.SetColor("_BaseColor", color);
            mr.SetPropertyBlock(_propBlock);

            if (!go.activeSelf)
            {
                go.SetActive(true);
            }
        }

        /// <summary>
        /// Aura rings use their own 96-segment mesh with an inner radius of 0.975. Scaling by the
        /// supply radius places the outer edge at that radius. They sit at a height of 0.07, just
        /// above the 0.05 of the selection rings.
        /// </summary>
        private void PlaceAura(int index, IVisibleEntityView view, float radius)
        {
            if (_auraMesh == null) _auraMesh = CreateRingMesh(96, 0.975f, 1.0f);
            while (_auraPool.Count <= index)
            {
                GameObject g = new GameObject("SupplyAuraRing", typeof(MeshFilter), typeof(MeshRenderer));
                g.transform.SetParent(transform, false);
                g.GetComponent<MeshFilter>().sharedMesh = _auraMesh;
                MeshRenderer m = g.GetComponent<MeshRenderer>();
                m.sharedMaterial = _ringMaterial;
                m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                m.receiveShadows = false;
                g.SetActive(false);
                _auraPool.Add(g);
                _auraRenderers.Add(m);
            }

            GameObject go = _auraPool[index];
            go.transform.localPosition = new Vector3((float)view.Position.X, 0.07f, (float)view.Position.Z);
            go.transform.localScale = new Vector3(radius, 1.0f, radius);
            _propBlock.Clear();
            _propBlock.SetColor("_Color", AuraColor);
            _propBlock.SetColor("_BaseColor", AuraColor);
            _auraRenderers[index].SetPropertyBlock(_propBlock);
            if (!go.activeSelf) go.SetActive(true);
        }

        /// <summary>
        /// Scans the provider's visible entities linearly and returns the first match by key, or
        /// null if none matches.
        /// </summary>
        private IVisibleEntityView FindEntityView(EntityKey key)
        {
            foreach (IVisibleEntityView view in _entityProvider.GetVisibleEntities())
            {
                if (view != null && view.Key.Equals(key))
                {
                    return view;
                }
            }

            return null;
        }

        /// <summary>
        /// Resets both counts and hides every pooled object, skipping entries already destroyed.
        /// </summary>
        private void DeactivateAll()
        {
            ActiveRingCount = 0;
            for (int i = 0; i < _pool.Count; i++)
            {
                if (_pool[i] != null && _pool[i].activeSelf)
                {
                    _pool[i].SetActive(false);
                }
            }

            ActiveAuraRingCount = 0;
            for (int i = 0; i < _auraPool.Count; i++)
            {
                if (_auraPool[i] != null && _auraPool[i].activeSelf)
                {
                    _auraPool[i].SetActive(false);
                }
            }
        }
    }
}
