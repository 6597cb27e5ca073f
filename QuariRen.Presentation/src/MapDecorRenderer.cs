/*
 * Draws a whole-map prop layer with GPU instancing. Begin sizes the chunk grid and stores the
 * map-to-world matrix and material mapping. Each Add records one instance under its prefab's kind
 * and grows that chunk's bounds, and Seal groups instances by chunk and allocates per-part matrix
 * buffers. Each frame Update polls occluders and calls Submit for Camera.main, which frustum-tests
 * chunks and calls Rebuild only when visibility, tier, camera position or a dirty flag demands it,
 * then draws from the packed buffers. Begin must precede Add, and nothing draws before Seal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuariRen.Presentation
{
    /// <summary>
    /// A whole-map prop layer drawn with GPU instancing in a fixed number of submissions.
    /// Instances are grouped into square chunks; a chunk outside the camera frustum contributes
    /// nothing, and the instance buffers are only rebuilt when chunk visibility, tier, occluders,
    /// the reveal mask or (for small decor) the camera position change.
    /// </summary>
    public sealed class MapDecorRenderer : MonoBehaviour
    {
        /// <summary>
        /// Map units per chunk side; for example a map 1000 units wide gets ceil(1000/128) = 8
        /// chunk columns.
        /// </summary>
        public const float ChunkSize = 128f;
        /// <summary>
        /// Submit slices each part's buffer into calls of at most this many instances; 2500
        /// instances give calls of 1023, 1023 and 454.
        /// </summary>
        public const int MaxInstancesPerCall = 1023;
        public const float OccluderPollSeconds = 0.5f;
        /// <summary>
        /// Squared distance, so the camera must move 4 units before small decor is re-culled.
        /// </summary>
        private const float CullCamMoveSqThreshold = 16f;

        /// <summary>
        /// When set, the instances answer to this tier instead of the current render quality tier.
        /// </summary>
        public static GraphicsQuality? TierOverride;

        public int KindCount => _kinds.Count;
        /// <summary>
        /// Counts every recorded instance, including hidden, unrevealed and tier-excluded ones.
        /// </summary>
        public int TotalInstances { get { int n = 0; for (int k = 0; k < _kinds.Count; k++) n += _kinds[k].World.Count; return n; } }

        /// <summary>
        /// Compares stored minimum tiers as bytes, so it relies on the enum's ordering; a tier of
        /// Auto is compared by its raw value, not mapped to Medium as Submit does. Occluders,
        /// reveal and frustum are ignored.
        /// </summary>
        public int InstancesForTier(GraphicsQuality tier)
        {
            int n = 0;
            byte minTier = (byte)tier;
            for (int k = 0; k < _kinds.Count; k++)
                for (int i = 0; i < _kinds[k].MinTier.Count; i++) if (_kinds[k].MinTier[i] <= minTier) n++;
            return n;
        }

        /// <summary>Instanced draw calls issued by the last Submit — at most
        /// parts × ceil(instances/1023). Distinct from instance count.</summary>
        public int LastDrawSubmissions { get; private set; }
        /// <summary>
        /// Sum of the per-kind counts packed by the last Rebuild; each part of a kind draws that
        /// many.
        /// </summary>
        public int LastVisibleInstances { get; private set; }

        private readonly List<Kind> _kinds = new List<Kind>();
        /// <summary>
        /// Also caches null for prefabs with no drawable parts, and holds kinds first seen after
        /// Seal that are absent from _kinds.
        /// </summary>
        private readonly Dictionary<GameObject, Kind> _byPrefab = new Dictionary<GameObject, Kind>();
        private int _cols;
        private int _rows;
        private Vector2 _origin;
        /// <summary>
        /// The four chunk arrays are indexed cz * _cols + cx; a chunk that never received an
        /// instance stays unused and is never visible.
        /// </summary>
        private Bounds[] _chunkBounds = Array.Empty<Bounds>();
        private bool[] _chunkUsed = Array.Empty<bool>();
        private bool[] _visible = Array.Empty<bool>();
        /// <summary>
        /// Visibility as of the last rebuild, compared against _visible each Submit to detect
        /// changes.
        /// </summary>
        private bool[] _lastVisible = Array.Empty<bool>();
        /// <summary>False until a small decor is added. The camera-distance cull is
        /// pointless otherwise (no kind is small), so camera motion alone must not trigger a
        /// rebuild on maps without small decorations.</summary>
        private bool _hasSmallDecor;
        /// <summary>Camera position at the last rebuild. The small-decor cull is
        /// camera-relative, so a rebuild fires once the camera has moved past
        /// CullCamMoveSqThreshold from here.</summary>
        private bool _hasLastCullCamPos;
        private Vector3 _lastCullCamPos;
        /// <summary>
        /// Map-to-world matrix, applied before each instance's own transform.
        /// </summary>
        private Matrix4x4 _root = Matrix4x4.identity;
        private readonly Plane[] _planes = new Plane[6];
        private GraphicsQuality _lastTier;
        private Func<Material, Material> _resolveMaterial;
        private SliceEntityView _occluderSource;
        private float _nextOccluderPoll;
        /// <summary>
        /// Hash of the last applied occluder set; it starts at 0, while an empty set hashes to 17,
        /// so the first poll always applies.
        /// </summary>
        private long _occluderSignature;
        private readonly List<Vector3> _occluders = new List<Vector3>();
        /// <summary>
        /// Starts true and is set by Seal, SetOccluders, SetRevealMask and tier changes; Submit
        /// clears it after a rebuild.
        /// </summary>
        private bool _dirty = true;
        private bool _sealed;

        /// <summary>Every recorded instance with its map XZ position, minimum tier and radius,
        /// including hidden and unrevealed ones.</summary>
        public IEnumerable<(Vector2 pos, GraphicsQuality minTier, float radius)> EnumerateInstances()
        {
            for (int k = 0; k < _kinds.Count; k++)
            {
                var kind = _kinds[k];
                for (int i = 0; i < kind.Pos.Count; i++)
                    yield return (kind.Pos[i], (GraphicsQuality)kind.MinTier[i], kind.Radius[i]);
            }
        }

        // ---------------------------------------------------------------- authoring

        public void Begin(Vector2 minXZ, Vector2 maxXZ, Matrix4x4 mapToWorld, Func<Material, Material> resolveMaterial)
        {
            // Clearing the prefab cache means prefabs are re-resolved through the new material
            // mapping.
            _kinds.Clear(); _byPrefab.Clear();
            _origin = minXZ;
            // A zero or negative extent still yields one column; e.g. width 300 gives ceil(2.34) =
            // 3.
            _cols = Mathf.Max(1, Mathf.CeilToInt((maxXZ.x - minXZ.x) / ChunkSize));
            _rows = Mathf.Max(1, Mathf.CeilToInt((maxXZ.y - minXZ.y) / ChunkSize));
            var n = _cols * _rows;
            _chunkBounds = new Bounds[n]; _chunkUsed = new bool[n];
            _visible = new bool[n]; _lastVisible = new bool[n];
            _root = mapToWorld; _resolveMaterial = resolveMaterial;
            _hasSmallDecor = false;
            _hasLastCullCamPos = false;
            _sealed = false;
        }

        /// <summary>Record one instance of a prefab. All of its MeshRenderers' materials are
        /// resolved through the caller's mapping.</summary>
        public bool Add(GameObject prefab, Vector3 localPos, float yawDeg, float scale, GraphicsQuality minTier, bool shadows)
        {
            // _cols is 0 only before the first Begin.
            if (_sealed || prefab == null || _cols == 0) return false;
            var kind = GetKind(prefab, shadows);
            if (kind == null) return false;
            // Shadows only ever turn on, so one shadow-casting Add makes the whole kind cast
            // shadows.
            kind.Shadows |= shadows;

            Matrix4x4 w = _root * Matrix4x4.TRS(localPos, Quaternion.Euler(0f, yawDeg, 0f), new Vector3(scale, scale, scale));
            // Chunk coordinates use map-space localPos and are clamped, so out-of-range instances
            // land in edge chunks; x five units left of the origin gives floor(-0.04) = -1,
            // clamped to 0.
            int cx = Mathf.Clamp(Mathf.FloorToInt((localPos.x - _origin.x) / ChunkSize), 0, _cols - 1);
            int cz = Mathf.Clamp(Mathf.FloorToInt((localPos.z - _origin.y) / ChunkSize), 0, _rows - 1);
            int chunk = cz * _cols + cx;
            var wb = TransformBounds(kind.LocalBounds, w);
            // The first instance in a chunk sets its bounds; later ones enlarge them.
            if (_chunkUsed[chunk]) _chunkBounds[chunk].Encapsulate(wb); else { _chunkBounds[chunk] = wb; _chunkUsed[chunk] = true; }
            bool small = LodThresholds.IsSmallDecor(kind.LocalBounds.size, scale);
            kind.World.Add(w); kind.Pos.Add(new Vector2(localPos.x, localPos.z));
            // Translation column of the world matrix, used by the small-decor distance cull.
            kind.WorldPos.Add(new Vector3(w.m03, w.m13, w.m23));
            kind.IsSmall.Add(small);
            if (small) _hasSmallDecor = true;
            // Auto is not a usable minimum, so such instances are stored as Low, meaning visible at
            // every real tier.
            kind.MinTier.Add((byte)(minTier == GraphicsQuality.Auto ? GraphicsQuality.Low : minTier));
            kind.Chunk.Add(chunk);
            // Larger horizontal half-extent times scale; SetOccluders uses it to widen each
            // occluder disc.
            kind.Radius.Add(Mathf.Max(kind.LocalBounds.extents.x, kind.LocalBounds.extents.z) * scale);
            return true;
        }

        /// <summary>
        /// Returns the unscaled radius; a kind created here before Seal joins _kinds with no
        /// instances, which Submit skips.
        /// </summary>
        public float PrefabRadius(GameObject prefab)
        {
            var k = GetKind(prefab, false);
            return k != null ? Mathf.Max(k.LocalBounds.extents.x, k.LocalBounds.extents.z) : 0f;
        }

        public bool TryPrefabBounds(GameObject prefab, out Bounds bounds)
        {
            var k = prefab != null ? GetKind(prefab, false) : null;
            bounds = k != null ? k.LocalBounds : default;
            return k != null;
        }

        /// <summary>Group instances by chunk, allocate one matrix buffer per mesh part and seal.
        /// Sealed layers accept no further instances; EnumerateInstances still lists the hidden
        /// ones excluded from drawing.</summary>
        public void Seal()
        {
            // Seal may run once per Begin; each kind's index lists are rebuilt from its recorded
            // chunks.
            int n = _cols * _rows;
            foreach (var kind in _kinds)
            {
                kind.ByChunk = new List<int>[n];
                for (int i = 0; i < kind.World.Count; i++)
                {
                    if (kind.ByChunk[kind.Chunk[i]] == null) kind.ByChunk[kind.Chunk[i]] = new List<int>();
                    kind.ByChunk[kind.Chunk[i]].Add(i);
                }
                // Fresh, so previously applied occluders no longer hide anything until the next
                // SetOccluders.
                kind.Hidden = new bool[kind.World.Count];
                // Sized to the full instance count so Rebuild can pack any visible subset at
                // indices 0 to Count-1.
                for (int i = 0; i < kind.Parts.Length; i++) kind.Parts[i].Buffer = new Matrix4x4[kind.World.Count];
            }
            _sealed = true;
            _dirty = true;
        }

        /// <summary>
        /// Builds one Part per usable submesh of every enabled MeshRenderer under the prefab,
        /// including inactive children, and a union of their bounds in prefab-root space. Submeshes
        /// beyond the material count, or whose resolved material is null, are dropped, but their
        /// mesh still counts toward the bounds.
        /// </summary>
        private Kind GetKind(GameObject prefab, bool shadows)
        {
            if (_byPrefab.TryGetValue(prefab, out var k)) return k;
            var parts = new List<Part>();
            Matrix4x4 rootWorldToPrefab = prefab.transform.worldToLocalMatrix;
            Bounds local = default;
            bool any = false;
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mf.sharedMesh == null || mr == null || !mr.enabled) continue;
                // Maps the child mesh into prefab-root space so the prefab's own placement does
                // not leak into instances.
                Matrix4x4 prefabLocal = rootWorldToPrefab * mf.transform.localToWorldMatrix;
                var mats = mr.sharedMaterials;
                int subs = Mathf.Min(mats.Length, mf.sharedMesh.subMeshCount);
                for (int s = 0; s < subs; s++)
                {
                    var mat = mats[s] == null ? null : _resolveMaterial != null ? _resolveMaterial(mats[s]) : mats[s];
                    if (mat == null) continue;
                    parts.Add(new Part { Mesh = mf.sharedMesh, Submesh = s, Material = mat, Local = prefabLocal });
                }
                var b = TransformBounds(mf.sharedMesh.bounds, prefabLocal);
                if (any) local.Encapsulate(b); else { local = b; any = true; }
            }
            Kind kind = null;
            if (parts.Count > 0) kind = new Kind { Parts = parts.ToArray(), Shadows = shadows, LocalBounds = local };
            // A kind first seen after Seal only answers size queries and is never drawn.
            if (kind != null && !_sealed) _kinds.Add(kind);
            _byPrefab[prefab] = kind; // negative results cached too
            return kind;
        }

        // ---------------------------------------------------------------- draw

        private void Update()
        {
            if (!_sealed) return;
            PollOccluders();
            // One Camera.main read per frame.
            var cam = Camera.main;
            if (cam != null) Submit(cam, onlyThisCamera: false);
        }

        /// <param name="onlyThisCamera">When false the instances are drawn for every camera,
        /// not only for <paramref name="cam"/>.</param>
        public void Submit(Camera cam, bool onlyThisCamera = true)
        {
            // Reset first so an early return reports zero submissions; LastVisibleInstances keeps
            // its previous value.
            LastDrawSubmissions = 0;
            if (!_sealed || cam == null) return;
            var tier = TierOverride ?? RenderQualityController.CurrentTier;
            // Auto is drawn as Medium here, while Add stores Auto as Low.
            if (tier == GraphicsQuality.Auto) tier = GraphicsQuality.Medium;
            if (tier != _lastTier) { _lastTier = tier; _dirty = true; }
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 camPos = cam.transform.position;
            // Rebuild when dirty, or, on maps with small decor, when no cull position exists yet
            // or the camera has moved at least 4 units since the last rebuild.
            bool rebuild = _dirty || (_hasSmallDecor && (!_hasLastCullCamPos
                || (camPos - _lastCullCamPos).sqrMagnitude >= CullCamMoveSqThreshold));
            for (int i = 0; i < _visible.Length; i++)
            {
                // Unused chunks short-circuit before the frustum test.
                bool vis = _chunkUsed[i] && GeometryUtility.TestPlanesAABB(_planes, _chunkBounds[i]);
                _visible[i] = vis;
                if (vis != _lastVisible[i]) rebuild = true;
            }
            if (rebuild)
            {
                Rebuild((byte)tier, camPos);
                // Snapshot visibility so only later changes trigger another rebuild.
                Array.Copy(_visible, _lastVisible, _visible.Length);
                _lastCullCamPos = camPos; _hasLastCullCamPos = true; _dirty = false;
            }
            // Shadow casting is off at Low.
            bool shadows = tier != GraphicsQuality.Low;
            int visible = 0;
            foreach (var kind in _kinds)
            {
                if (kind.Count == 0) continue;
                visible += kind.Count;
                for (int p = 0; p < kind.Parts.Length; p++)
                {
                    var part = kind.Parts[p];
                    // Bounds are the union of the visible chunks that hold this kind, set by
                    // Rebuild.
                    var rp = new RenderParams(part.Material)
                    {
                        worldBounds = kind.DrawBounds,
                        shadowCastingMode = kind.Shadows && shadows ? ShadowCastingMode.On : ShadowCastingMode.Off,
                        receiveShadows = true,
                        layer = gameObject.layer,
                        camera = onlyThisCamera ? cam : null,
                    };
                    // A kind with 2500 packed instances and 2 parts makes 3 calls per part, adding
                    // 6 to LastDrawSubmissions.
                    for (int off = 0; off < kind.Count; off += MaxInstancesPerCall)
                    {
                        Graphics.RenderMeshInstanced(in rp, part.Mesh, part.Submesh, part.Buffer,
                            Mathf.Min(MaxInstancesPerCall, kind.Count - off), off);
                        LastDrawSubmissions++;
                    }
                }
            }
            LastVisibleInstances = visible;
        }

        /// <summary>
        /// For each kind, walks visible chunks in index order, skips filtered instances, and writes
        /// world × part-local matrices packed from index 0 into every part's buffer, so all parts
        /// of a kind share the same Count.
        /// </summary>
        private void Rebuild(byte tier, Vector3 camPos)
        {
            int culledSmall = 0;
            for (int k = 0; k < _kinds.Count; k++)
            {
                var kind = _kinds[k];
                int count = 0;
                bool any = false;
                for (int cZ = 0; cZ < _visible.Length; cZ++)
                {
                    if (!_visible[cZ]) continue;
                    var list = kind.ByChunk[cZ]; if (list == null) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        int idx = list[i];
                        // Filters by tier, occluder hiding, then fog reveal.
                        if (kind.MinTier[idx] > tier || kind.Hidden[idx] || !IsRevealed(kind.Pos[idx])) continue;
                        // Small decor farther than 260 units from the camera is skipped.
                        if (kind.IsSmall[idx] && (kind.WorldPos[idx] - camPos).sqrMagnitude > 67600f) { culledSmall++; continue; }
                        var m = kind.World[idx];
                        for (int p = 0; p < kind.Parts.Length; p++) kind.Parts[p].Buffer[count] = m * kind.Parts[p].Local;
                        count++;
                    }
                    // Only chunks holding this kind extend DrawBounds, even if every instance
                    // there was filtered; when none are visible the stale bounds remain, but Count
                    // is 0 so nothing draws.
                    if (any) kind.DrawBounds.Encapsulate(_chunkBounds[cZ]); else { kind.DrawBounds = _chunkBounds[cZ]; any = true; }
                }
                kind.Count = count;
            }
            DistanceCulledCount = culledSmall;
        }

        public int DistanceCulledCount { get; private set; }

        /// <summary>Periodic dynamic-occlusion reveal: every 0.5s the living units' discs are
        /// collected, and the occluders are only reapplied when their signature changes.</summary>
        void PollOccluders()
        {
            // Unscaled time keeps polling while the game is paused.
            if (Time.unscaledTime < _nextOccluderPoll) return;
            _nextOccluderPoll = Time.unscaledTime + OccluderPollSeconds;
            // The search repeats each poll until a view is found, then the reference is kept.
            if (_occluderSource == null) _occluderSource = FindAnyObjectByType<SliceEntityView>();
            _occluders.Clear();
            long sig = 17;
            if (_occluderSource != null)
                foreach (var e in _occluderSource.GetVisibleEntities())
                    if (e != null && e.Kind == Core.EntityKind.Unit && e.IsAlive)
                    {
                        // Disc is map X, map Z and selection radius, floored at 2.
                        var d = new Vector3((float)e.Position.X, (float)e.Position.Z,
                            (float)Math.Max(2.0, e.SelectionRadius));
                        _occluders.Add(d);
                        // Positions are quantized to eighths before hashing; x = 10.0 and x = 10.1
                        // both give 80, so small moves may not change the signature.
                        sig = sig * 31 + (long)(d.x * 8) * 7919 + (long)(d.y * 8) * 104729 + (long)(d.z * 8);
                    }
            if (sig == _occluderSignature) return;
            _occluderSignature = sig;
            SetOccluders(_occluders);
        }

        /// <summary>Occluder discs (map XZ + radius) — decor within the disc is hidden.</summary>
        public void SetOccluders(IReadOnlyList<Vector3> discs)
        {
            // Hides an instance when its XZ distance to any disc centre is under the disc radius
            // plus 0.6 × its own radius; disc radius 2 and instance radius 5 hide it within 5
            // units. Before Seal, Hidden is empty and only the dirty flag changes.
            foreach (var kind in _kinds)
            {
                for (int i = 0; i < kind.Hidden.Length; i++)
                {
                    bool hide = false;
                    var p = kind.Pos[i];
                    for (int k = 0; k < discs.Count && !hide; k++)
                    {
                        float rr = discs[k].z + kind.Radius[i] * 0.6f;
                        float dx = p.x - discs[k].x, dz = p.y - discs[k].y;
                        hide = dx * dx + dz * dz < rr * rr;
                    }
                    kind.Hidden[i] = hide;
                }
            }
            _dirty = true;
        }

        /// <summary>Fog-of-war reveal: decor on unrevealed cells is skipped exactly like a
        /// tier-excluded instance. An invalid mask reveals everything.</summary>
        private bool[] _revealed;
        private int _revealW, _revealH;
        private float _revealCell;

        public void SetRevealMask(bool[] cells, int w, int h, float cellSize)
        {
            // An invalid mask is stored as null, which reveals everything, though the dimensions
            // are still kept.
            bool valid = cells != null && w > 0 && h > 0 && cellSize > 0 && cells.Length >= w * h;
            _revealed = valid ? cells : null;
            _revealW = w; _revealH = h; _revealCell = cellSize;
            _dirty = true;
        }

        /// <summary>
        /// Cell (0,0) starts at map coordinate 0 with no origin offset, and out-of-range points
        /// clamp to edge cells; with cellSize 8, p = (20, 3) reads cell (2, 0).
        /// </summary>
        private bool IsRevealed(Vector2 p)
        {
            if (_revealed == null) return true;
            int gx = Mathf.Clamp(Mathf.FloorToInt(p.x / _revealCell), 0, _revealW - 1);
            int gz = Mathf.Clamp(Mathf.FloorToInt(p.y / _revealCell), 0, _revealH - 1);
            return _revealed[gz * _revealW + gx];
        }

        /// <summary>
        /// Counts every instance on unrevealed cells, whatever its tier or hidden state.
        /// </summary>
        public int ShroudedCount
        {
            get { int n = 0; for (int k = 0; k < _kinds.Count; k++) for (int i = 0; i < _kinds[k].Pos.Count; i++) if (!IsRevealed(_kinds[k].Pos[i])) n++; return n; }
        }

        /// <summary>
        /// Zero before Seal, since Hidden arrays are empty then.
        /// </summary>
        public int HiddenCount { get { int n = 0; foreach (var k in _kinds) foreach (var h in k.Hidden) if (h) n++; return n; } }

        /// <summary>
        /// Transforms the centre, then sums the absolute components of the three transformed
        /// half-axes to get an axis-aligned box enclosing the transformed box; extents (1,0,1)
        /// under a 45° yaw give about 1.414 on x and z.
        /// </summary>
        private static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var ax = m.MultiplyVector(new Vector3(e.x, 0, 0));
            var ay = m.MultiplyVector(new Vector3(0, e.y, 0));
            var az = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(
                Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x),
                Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y),
                Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        /// <summary>
        /// Per-prefab data: the parallel lists are indexed by instance in Add order; Count and
        /// DrawBounds are outputs of Rebuild.
        /// </summary>
        private sealed class Kind
        {
            public Part[] Parts;
            public bool Shadows;
            public Bounds LocalBounds;
            public List<int>[] ByChunk;
            public int Count;
            public Bounds DrawBounds;
            public readonly List<Matrix4x4> World = new List<Matrix4x4>();
            public readonly List<Vector2> Pos = new List<Vector2>();
            public readonly List<Vector3> WorldPos = new List<Vector3>();
            public readonly List<bool> IsSmall = new List<bool>();
            public readonly List<byte> MinTier = new List<byte>();
            public readonly List<int> Chunk = new List<int>();
            public readonly List<float> Radius = new List<float>();
            public bool[] Hidden = Array.Empty<bool>();
        }

        /// <summary>
        /// One submesh with its resolved material; Local places it in prefab-root space and Buffer
        /// holds the packed world matrices.
        /// </summary>
        private sealed class Part
        {
            public Mesh Mesh;
            public int Submesh;
            public Material Material;
            public Matrix4x4 Local;
            public Matrix4x4[] Buffer = Array.Empty<Matrix4x4>();
        }
    }
}
