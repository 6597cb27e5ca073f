/*
 * Draws fog of war as a single textured quad laid over the map, with one texel per fog cell. Each
 * Update pulls a ViewProjection from the bound provider. ProcessProjection turns its visible and
 * explored cell index lists into a byte state array and a matching pixel array, which are uploaded
 * to an owned Texture2D. Missing or invalid fog data falls back to a fail-closed state where every
 * cell is opaque black. The mesh, material and texture are created here and destroyed in Dispose,
 * and every setter does nothing after disposal.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuariRen.Presentation
{
    public sealed class FogView : MonoBehaviour
    {
        /// <summary>
        /// World-unit margin the quad extends past each map edge. With clamp wrapping, the area
        /// outside the map takes the color of the nearest edge cell.
        /// </summary>
        public const float OuterBorder = 1200.0f;

        /// <summary>
        /// Opaque black for unexplored cells; explored cells use alpha 128 and visible cells alpha
        /// 0, so the quad only darkens areas that have not been revealed.
        /// </summary>
        public static readonly Color32 UnexploredColor = new Color32(0, 0, 0, 255);

        private Func<ViewProjection> _viewProvider;
        private ViewProjection _lastProjection;
        private Material _materialTemplate;
        private Material _ownedMaterial;
        private Mesh _ownedMesh;
        private Texture2D _fogTexture;
        private GameObject _quadGo;
        private MeshRenderer _renderer;
        private MeshFilter _filter;
        /// <summary>
        /// One FogCellState byte per cell in row-major order, index z*width+x, kept in step with
        /// _pixels.
        /// </summary>
        private byte[] _states;
        private Color32[] _pixels;
        private MatchStamp _appliedStamp;
        private int _appliedViewerTeam;
        /// <summary>
        /// -1 means no fog revision has been applied yet.
        /// </summary>
        private long _appliedRevision = -1L;
        /// <summary>
        /// Used until real fog arrives, and restored by ApplyFailClosedState when the sizes are out
        /// of range.
        /// </summary>
        private int _gridWidth = 96;
        private int _gridHeight = 96;
        private bool _visible = true;
        /// <summary>
        /// Forces the next Refresh to process even when the provider returns the same object as
        /// before.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Goes up on every texture upload, so callers can detect that the fog content was redrawn.
        /// </summary>
        private int _changeCount;
        /// <summary>
        /// True only after valid fog has been processed. Both the fail-closed state and the match
        /// reset clear it.
        /// </summary>
        private bool _hasFog;
        private float _height = 0.6f;
        private double _mapWidth = 768.0;
        private double _mapHeight = 768.0;
        private bool _disposed;

        public Texture2D FogTexture { get { return _fogTexture; } }
        public bool HasFog { get { return _hasFog; } }
        public MatchStamp AppliedStamp { get { return _appliedStamp; } }
        public int AppliedViewerTeam { get { return _appliedViewerTeam; } }
        public long AppliedRevision { get { return _appliedRevision; } }
        public int GridWidth { get { return _gridWidth; } }
        public int GridHeight { get { return _gridHeight; } }
        public int ChangeCount { get { return _changeCount; } }

        public bool IsShown { get { return _visible && !_disposed; } }

        private bool _loggedMissingShader;
        /// <summary>
        /// Set once the all-unexplored texture has been uploaded, so repeated invalid projections
        /// skip refilling it.
        /// </summary>
        private bool _failClosedApplied;

        private readonly HashSet<Type> _loggedExceptions = new HashSet<Type>();
        /// <summary>
        /// Inputs of the last processed fog: stamp, team, revision, reveal-all flag, width, height,
        /// and the visible and explored counts.
        /// </summary>
        private (MatchStamp, int, long, bool, int, int, int, int) _lastFogKey;

        /// <summary>
        /// Clearing the last projection and setting dirty makes the next Refresh process, even if
        /// the new provider returns a reference equal to the old one.
        /// </summary>
        public void Bind(Func<ViewProjection> view)
        {
            if (_disposed) return;
            _viewProvider = view;
            _lastProjection = null;
            _dirty = true;
        }

        /// <summary>
        /// Rejects sizes that are non-finite, zero or less, or above 1,000,000, keeping the
        /// previous ones. A valid size rebuilds the quad geometry right away but does not change
        /// the fog grid resolution.
        /// </summary>
        public void SetMapSize(double mapWidth, double mapHeight)
        {
            if (_disposed) return;
            if (!CoreLimits.Finite(mapWidth) || !CoreLimits.Finite(mapHeight)) return;
            if (mapWidth <= 0 || mapHeight <= 0 || mapWidth > 1000000 || mapHeight > 1000000) return;
            _mapWidth = mapWidth;
            _mapHeight = mapHeight;
            RebuildMesh();
        }

        /// <summary>
        /// A null template makes RebuildMaterial fall back to a built-in shader.
        /// </summary>
        public void SetMaterialTemplate(Material template)
        {
            if (_disposed) return;
            _materialTemplate = template;
            RebuildMaterial();
        }

        public void SetHeight(float y)
        {
            if (_disposed) return;
            if (float.IsNaN(y) || float.IsInfinity(y)) return;
            _height = y;
            RebuildMesh();
        }

        public void SetVisible(bool visible)
        {
            if (_disposed) return;
            _visible = visible;
            if (_renderer != null) _renderer.enabled = _visible;
        }

        /// <summary>
        /// Out-of-range coordinates, or having no fog yet, give Unexplored and false. Example: on a
        /// 96-wide grid, cell (5,2) reads index 2*96+5=197.
        /// </summary>
        public bool TryGetCellState(int cellX, int cellZ, out FogCellState state)
        {
            if (!_hasFog || _states == null
                || cellX < 0 || cellX >= _gridWidth
                || cellZ < 0 || cellZ >= _gridHeight)
            {
                state = FogCellState.Unexplored;
                return false;
            }
            state = (FogCellState)_states[cellZ * _gridWidth + cellX];
            return true;
        }

        /// <summary>
        /// Change is detected by reference: a provider that returns the same object means nothing
        /// to do unless dirty is set. A provider exception is logged once per type and leaves all
        /// state as it was.
        /// </summary>
        public void Refresh()
        {
            if (_disposed || _viewProvider == null) return;
            ViewProjection proj = null;
            try { proj = _viewProvider(); }
            catch (Exception ex) { LogExceptionOnce(ex); return; }
            if (!_dirty && proj == _lastProjection) return;
            _lastProjection = proj;
            _dirty = false;
            ProcessProjection(proj);
        }

        /// <summary>
        /// Forgets the applied match and shows everything as unexplored. _failClosedApplied is
        /// cleared first so that ApplyFailClosedState actually repaints.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            _lastProjection = null;
            _appliedStamp = default(MatchStamp);
            _appliedViewerTeam = 0;
            _appliedRevision = -1L;
            _hasFog = false;
            _lastFogKey = default((MatchStamp, int, long, bool, int, int, int, int));
            _dirty = true;
            _failClosedApplied = false;
            ApplyFailClosedState();
        }

        /// <summary>
        /// Calling this again does nothing. Destroying the quad GameObject also removes its
        /// renderer and filter, so those references are nulled, and disabling the component stops
        /// Update.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _viewProvider = null;
            _lastProjection = null;
            DestroyResource(ref _ownedMaterial);
            DestroyResource(ref _ownedMesh);
            DestroyResource(ref _fogTexture);
            if (_quadGo != null)
            {
                DestroyResource(ref _quadGo);
                _renderer = null;
                _filter = null;
            }
            enabled = false;
        }

        /// <summary>
        /// Takes the map size from the default game definition when both sides are positive. It
        /// then builds the quad and shows full fog, so nothing is revealed before the first valid
        /// fog arrives.
        /// </summary>
        private void Awake()
        {
            var def = GameDefinition.Default;
            if (def != null && def.MapWidth > 0 && def.MapHeight > 0)
            {
                _mapWidth = def.MapWidth;
                _mapHeight = def.MapHeight;
            }
            EnsureHierarchy();
            ApplyFailClosedState();
        }

        private void Update()
        {
            Refresh();
        }

        private void OnDestroy()
        {
            Dispose();
        }

        private void EnsureHierarchy()
        {
            // Built only once, as a child object that neither casts nor receives shadows.
            if (_quadGo != null) return;
            _quadGo = new GameObject("FogViewQuad");
            _quadGo.transform.SetParent(transform, false);
            _filter = _quadGo.AddComponent<MeshFilter>();
            _renderer = _quadGo.AddComponent<MeshRenderer>();
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.enabled = _visible;
            RebuildMesh();
            RebuildMaterial();
        }

        /// <summary>
        /// The quad lies flat at height _height and spans from -b to size+b. UVs are scaled so the
        /// map rectangle maps to 0..1: with w 768, u runs from -1200/768 = -1.5625 to 2.5625.
        /// </summary>
        private void RebuildMesh()
        {
            if (_quadGo == null) return;

            if (_ownedMesh == null)
            {
                _ownedMesh = new Mesh();
                _ownedMesh.name = "FogViewQuad (owned)";
                _ownedMesh.hideFlags = HideFlags.DontSave;
            }

            float w = (float)_mapWidth;
            float h = (float)_mapHeight;
            float y = _height;
            float b = OuterBorder;

            Vector3[] verts = new Vector3[]
            {
                new Vector3(-b, y, -b),
                new Vector3(w + b, y, -b),
                new Vector3(w + b, y, h + b),
                new Vector3(-b, y, h + b)
            };

            float tu0 = -b / w, tu1 = 1.0f + b / w;
            float tv0 = -b / h, tv1 = 1.0f + b / h;
            Vector2[] uvs = new Vector2[]
            {
                new Vector2(tu0, tv0),
                new Vector2(tu1, tv0),
                new Vector2(tu1, tv1),
                new Vector2(tu0, tv1)
            };

            Color32[] colors = new Color32[]
            {
                new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255),
                new Color32(255, 255, 255, 255)
            };

            // Clockwise when seen from above, so the face shows toward a camera looking down.
            int[] tris = new int[] { 0, 2, 1, 0, 3, 2 };

            _ownedMesh.Clear();
            _ownedMesh.vertices = verts;
            _ownedMesh.uv = uvs;
            _ownedMesh.colors32 = colors;
            _ownedMesh.triangles = tris;
            _ownedMesh.RecalculateBounds();
            _ownedMesh.RecalculateNormals();

            _filter.sharedMesh = _ownedMesh;
        }

        /// <summary>
        /// Replaces the owned material with a copy of the template, or tries three shaders in
        /// order. If none is found, it warns once and hides the quad.
        /// </summary>
        private void RebuildMaterial()
        {
            if (_renderer == null) return;

            DestroyResource(ref _ownedMaterial);

            if (_materialTemplate != null)
            {
                _ownedMaterial = new Material(_materialTemplate);
                _ownedMaterial.name = "FogViewMat (owned)";
                _ownedMaterial.hideFlags = HideFlags.DontSave;
            }
            else
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Unlit/Transparent");
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (shader == null)
                {
                    if (!_loggedMissingShader)
                    {
                        _loggedMissingShader = true;
                        Debug.LogWarning("FogView: No transparent shader found for fog quad.");
                    }
                    _renderer.enabled = false;
                    return;
                }
                _ownedMaterial = new Material(shader);
                _ownedMaterial.name = "FogViewMat (owned)";
                _ownedMaterial.hideFlags = HideFlags.DontSave;
            }

            // 3000 is Unity's transparent render queue, so the fog draws after opaque geometry.
            _ownedMaterial.renderQueue = 3000;
            ApplyTextureToMaterial();
            _renderer.sharedMaterial = _ownedMaterial;
            _renderer.enabled = _visible;
        }

        private void ApplyTextureToMaterial()
        {
            if (_ownedMaterial == null || _fogTexture == null) return;
            _ownedMaterial.mainTexture = _fogTexture;
            // Setting both _BaseMap and _MainTex covers the texture property names used by URP and
            // by built-in shaders.
            if (_ownedMaterial.HasProperty("_BaseMap"))
                _ownedMaterial.SetTexture("_BaseMap", _fogTexture);
            if (_ownedMaterial.HasProperty("_MainTex"))
                _ownedMaterial.SetTexture("_MainTex", _fogTexture);
        }

        /// <summary>
        /// Requires a positive viewer team, a fog team that matches it, and each grid side between
        /// 1 and 2048; anything else fails closed. A new stamp resets the match state before
        /// processing.
        /// </summary>
        private void ProcessProjection(ViewProjection proj)
        {
            if (proj == null || proj.Fog == null
                || proj.ViewerTeam <= 0
                || proj.Fog.ViewerTeam != proj.ViewerTeam
                || proj.Fog.GridWidth < 1 || proj.Fog.GridWidth > 2048
                || proj.Fog.GridHeight < 1 || proj.Fog.GridHeight > 2048)
            {
                ApplyFailClosedState();
                return;
            }

            if (!proj.Stamp.Equals(_appliedStamp))
            {
                ResetMatchLifecycle();
                _appliedStamp = proj.Stamp;
            }

            var fog = proj.Fog;
            int visibleCount = fog.VisibleCells != null ? fog.VisibleCells.Count : 0;
            int exploredCount = fog.ExploredCells != null ? fog.ExploredCells.Count : 0;
            var key = (proj.Stamp, proj.ViewerTeam, fog.Revision,
                       fog.RevealAll, fog.GridWidth, fog.GridHeight,
                       visibleCount, exploredCount);
            // Rebuilding happens only when some field of the key differs. Fog with the same
            // revision and the same list counts is skipped.
            if (_hasFog && key.Equals(_lastFogKey)) return;
            _lastFogKey = key;

            _appliedStamp = proj.Stamp;
            _appliedViewerTeam = proj.ViewerTeam;
            _appliedRevision = fog.Revision;
            _gridWidth = fog.GridWidth;
            _gridHeight = fog.GridHeight;

            int cellCount = _gridWidth * _gridHeight;
            EnsureBuffers(cellCount);

            // Reveal-all makes every cell visible and fully transparent.
            if (fog.RevealAll)
            {
                for (int i = 0; i < cellCount; i++)
                {
                    _states[i] = (byte)FogCellState.Visible;
                    _pixels[i] = new Color32(0, 0, 0, 0);
                }
            }
            else
            {
                // All cells start unexplored, then explored cells are painted, and visible cells
                // are painted last. This order means a cell in both lists ends up Visible. Indices
                // outside the grid are ignored.
                for (int i = 0; i < cellCount; i++)
                {
                    _states[i] = (byte)FogCellState.Unexplored;
                    _pixels[i] = UnexploredColor;
                }
                if (fog.ExploredCells != null)
                {
                    for (int i = 0; i < fog.ExploredCells.Count; i++)
                    {
                        int idx = fog.ExploredCells[i];
                        if (idx >= 0 && idx < cellCount)
                        {
                            _states[idx] = (byte)FogCellState.Explored;
                            _pixels[idx] = new Color32(0, 0, 0, 128);
                        }
                    }
                }
                if (fog.VisibleCells != null)
                {
                    for (int i = 0; i < fog.VisibleCells.Count; i++)
                    {
                        int idx = fog.VisibleCells[i];
                        if (idx >= 0 && idx < cellCount)
                        {
                            _states[idx] = (byte)FogCellState.Visible;
                            _pixels[idx] = new Color32(0, 0, 0, 0);
                        }
                    }
                }
            }

            UploadTexture();
            _hasFog = true;
            _failClosedApplied = false;
        }

        /// <summary>
        /// The arrays are reallocated when the cell count changes, and the texture when either
        /// dimension changes. Going from 96x96 to 48x192 keeps the arrays but makes a new texture,
        /// which is then rebound to the material.
        /// </summary>
        private void EnsureBuffers(int cellCount)
        {
            if (_states == null || _states.Length != cellCount)
            {
                _states = new byte[cellCount];
                _pixels = new Color32[cellCount];
            }
            if (_fogTexture == null || _fogTexture.width != _gridWidth || _fogTexture.height != _gridHeight)
            {
                DestroyResource(ref _fogTexture);
                _fogTexture = new Texture2D(_gridWidth, _gridHeight, TextureFormat.RGBA32, false);
                _fogTexture.name = "FogView (owned)";
                _fogTexture.hideFlags = HideFlags.DontSave;
                _fogTexture.wrapMode = TextureWrapMode.Clamp;
                _fogTexture.filterMode = FilterMode.Bilinear;
                ApplyTextureToMaterial();
            }
        }

        /// <summary>
        /// Grid sizes at or below zero cells, or above 4,194,304 cells, fall back to 96x96.
        /// Repainting is skipped if the fail-closed state is already shown on a texture of matching
        /// size.
        /// </summary>
        private void ApplyFailClosedState()
        {
            _hasFog = false;
            int cellCount = _gridWidth * _gridHeight;
            if (cellCount <= 0 || cellCount > 1024 * 1024 * 4)
            {
                _gridWidth = 96;
                _gridHeight = 96;
                cellCount = 96 * 96;
            }
            if (_failClosedApplied && _fogTexture != null
                && _fogTexture.width == _gridWidth && _fogTexture.height == _gridHeight)
                return;
            EnsureBuffers(cellCount);
            for (int i = 0; i < cellCount; i++)
            {
                _states[i] = 0;
                _pixels[i] = UnexploredColor;
            }
            UploadTexture();
            _failClosedApplied = true;
        }

        private void UploadTexture()
        {
            if (_fogTexture == null) return;
            _fogTexture.SetPixels32(_pixels);
            // Builds no mipmaps and keeps the pixel data readable on the CPU side.
            _fogTexture.Apply(false, false);
            _changeCount++;
        }

        private void LogExceptionOnce(Exception ex)
        {
            if (ex == null) return;
            var type = ex.GetType();
            if (_loggedExceptions.Add(type))
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Uses deferred Destroy in play mode and DestroyImmediate in the editor, then nulls the
        /// caller's reference.
        /// </summary>
        private static void DestroyResource<T>(ref T res) where T : UnityEngine.Object
        {
            if (res == null) return;
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(res);
            else
                UnityEngine.Object.DestroyImmediate(res);
            res = default(T);
        }
    }
}
