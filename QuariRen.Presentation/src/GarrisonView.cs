/*
 * Turns each frame's garrison snapshots into scene visuals, keyed by structure index. Bind
 * supplies the view accessor, a lookup that returns the scene object for an index, and the map
 * origin; LateUpdate does nothing until it is called. Each frame LateUpdate reuses or creates a
 * per-index record, finds the holder object, sinks and greys ruins, runs smoke effects on damaged
 * standing structures, and shows a camera-facing pole, banner and slot row while a structure has
 * occupants. Records whose index stops appearing are purged. Purging, Unbind and
 * ResetMatchLifecycle all restore holders and destroy the objects this view created.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Read-only view of garrison structures, ruins, occupancy flags, and banners.
    /// This component only renders state.
    /// Do not add Collider, Rigidbody, or PhysicsRaycaster.
    /// </summary>
    public sealed class GarrisonView : MonoBehaviour
    {
        // ----- shared resource constants -----
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Each colour is written under both names, since the URP unlit shader reads _BaseColor and
        /// the legacy Unlit/Color shader reads _Color, so one block works with whichever fallback
        /// shader is found.
        /// </summary>
        private static readonly int ColorId     = Shader.PropertyToID("_Color");

        /// <summary>
        /// Shared by every GarrisonView and built once by EnsurePropertyBlocks; after that they are
        /// only read.
        /// </summary>
        private static MaterialPropertyBlock _ruinBlock;
        private static MaterialPropertyBlock _friendlyBannerBlock;
        private static MaterialPropertyBlock _hostileBannerBlock;
        private static MaterialPropertyBlock _brightSlotBlock;
        private static MaterialPropertyBlock _dimSlotBlock;
        private static MaterialPropertyBlock _poleBlock;

        // ----- per-view state -----
        private readonly Dictionary<int, Rec>  _records      = new Dictionary<int, Rec>();
        /// <summary>
        /// Refilled each LateUpdate with the indices present in the view; any record not in it is
        /// purged that frame.
        /// </summary>
        private readonly HashSet<int>          _seenIndices  = new HashSet<int>();
        /// <summary>
        /// Keys are collected here first because entries cannot be removed from _records while it
        /// is being enumerated.
        /// </summary>
        private readonly List<int>             _removalBuffer = new List<int>();

        /// <summary>
        /// Set only by Bind and nulled by Unbind; a null accessor makes LateUpdate return at once.
        /// </summary>
        private Func<ViewProjection>      _viewAccessor;
        private Func<int, GameObject>     _holderLookup;
        private Transform                 _mapOrigin;
        /// <summary>
        /// One material per view instance, created on the first primitive and destroyed only in
        /// Unbind.
        /// </summary>
        private Material                  _sharedFlagMaterial;

        // ----- per-structure record -----
        private sealed class Rec
        {
            /// <summary>
            /// Compared by reference, so visuals are reapplied whenever a new snapshot object
            /// arrives, even with equal contents.
            /// </summary>
            public GarrisonStructureSnapshot LastSnapshot;
            public GameObject   Holder;
            /// <summary>
            /// The holder's position when first found; ruin sinking is measured from it and cleanup
            /// restores it.
            /// </summary>
            public Vector3      OriginalPosition;
            public bool         HasOriginalPosition;
            public Renderer[]   Renderers;
            public GameObject   Anchor;
            public BuildingDamageEffects DamageEffects;
            public GameObject   FlagGroup;
            public GameObject   Pole;
            public Renderer     PoleRenderer;
            public GameObject   Banner;
            public Renderer     BannerRenderer;
            public List<GameObject> SlotCubes;
            public List<Renderer>   SlotRenderers;
            /// <summary>
            /// The record starts with a null LastSnapshot and this sentinel team, so the dirty
            /// check in LateUpdate applies visuals on the first frame.
            /// </summary>
            public int          LastViewerTeam = -999999;
        }

        // ------------------------------------------------------------------ API ----

        public void Bind(Func<ViewProjection> view, Func<int, GameObject> holderLookup, Transform mapOrigin)
        {
            // Tears down any earlier binding first, so rebinding never leaves old anchors or sunk
            // holders behind.
            Unbind();
            _viewAccessor  = view;
            _holderLookup  = holderLookup;
            _mapOrigin     = mapOrigin;
        }

        /// <summary>
        /// Full teardown: restores every holder, destroys created objects and the shared material,
        /// and drops the bindings, after which LateUpdate does nothing.
        /// </summary>
        public void Unbind()
        {
            foreach (KeyValuePair<int, Rec> kv in _records)
                CleanupRecord(kv.Value);
            _records.Clear();
            _seenIndices.Clear();
            _removalBuffer.Clear();
            // Only Unbind destroys the material; a match reset keeps it for reuse.
            if (_sharedFlagMaterial != null)
            {
                Destroy(_sharedFlagMaterial);
                _sharedFlagMaterial = null;
            }
            _viewAccessor  = null;
            _holderLookup  = null;
            _mapOrigin     = null;
        }

        /// <summary>
        /// Clears per-match records like Unbind but keeps the bindings and material, so rendering
        /// resumes with fresh records next frame.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            foreach (KeyValuePair<int, Rec> kv in _records)
                CleanupRecord(kv.Value);
            _records.Clear();
            _seenIndices.Clear();
        }

        // ----- color helper (public, pure) -----

        public static Color BannerColor(int occupantTeam, int viewerTeam)
            => occupantTeam != viewerTeam
                ? new Color(0.9f, 0.25f, 0.2f, 1f)
                : new Color(0.25f, 0.55f, 0.95f, 1f);

        // ------------------------------------------------- ruin depth helper ----

        public static float RuinSinkDepth(double height)
            => (float)(height * 0.3);

        // ------------------------------------------------- MonoBehaviour ----

        private void OnDestroy() { Unbind(); }

        /// <summary>
        /// Runs after other updates so it sees this frame's camera pose and view state.
        /// </summary>
        private void LateUpdate()
        {
            if (_viewAccessor == null) return;
            ViewProjection view = _viewAccessor();
            if (view == null) return;

            EnsurePropertyBlocks();

            // Only the camera's yaw is used, so flags turn to face the viewer horizontally and
            // stay upright; without a main camera they keep identity rotation.
            Quaternion flagYaw = Quaternion.identity;
            Camera cam = Camera.main;
            if (cam != null)
                flagYaw = Quaternion.Euler(0f, cam.transform.eulerAngles.y, 0f);

            float now = Time.time;
            float deltaTime = Time.deltaTime;
            int viewerTeam = view.ViewerTeam;
            // Snapshot centres are relative to the map origin; with no origin they are used as
            // world coordinates.
            Vector3 originPos = _mapOrigin != null ? _mapOrigin.position : Vector3.zero;

            _seenIndices.Clear();

            ReadOnlyCollection<GarrisonStructureSnapshot> garrisons = view.Garrisons;
            if (garrisons != null)
            {
                int count = garrisons.Count;
                for (int slot = 0; slot < count; slot++)
                {
                    GarrisonStructureSnapshot snap = garrisons[slot];
                    // A null entry is skipped and marks nothing as seen.
                    if (snap == null) continue;

                    int structureIndex = snap.Index;
                    // Marked before any other work so this record survives the purge below.
                    _seenIndices.Add(structureIndex);

                    Rec rec;
                    if (!_records.TryGetValue(structureIndex, out rec))
                    {
                        rec = new Rec();
                        _records.Add(structureIndex, rec);
                    }

                    // --- holder discovery ---
                    if (rec.Holder == null && _holderLookup != null)
                    {
                        // Retried every frame while Holder is null, so a holder that appears after
                        // its snapshot is still picked up.
                        GameObject holder = _holderLookup(structureIndex);
                        if (holder != null)
                        {
                            rec.Holder = holder;
                            // Captured before ApplyRuinVisuals so a structure that is already a
                            // ruin sinks from its true position.
                            rec.OriginalPosition = holder.transform.position;
                            rec.HasOriginalPosition = true;
                            // The true argument includes inactive children, so hidden parts are
                            // tinted and restored as well.
                            rec.Renderers = holder.GetComponentsInChildren<Renderer>(true);
                            // Applied now because the dirty check below may not fire if this
                            // snapshot object was already applied before the holder was found.
                            ApplyRuinVisuals(rec, snap);
                        }
                    }

                    // --- anchor creation / update ---
                    Vector3 anchorPos = originPos + new Vector3((float)snap.Center.X, 0f, (float)snap.Center.Z);
                    // The anchor sits at the origin's height under the structure centre and is a
                    // child of this view, so destroying it removes every effect and flag built on
                    // it.
                    if (rec.Anchor == null)
                    {
                        var anchor = new GameObject("GarrisonAnchor_" + structureIndex);
                        anchor.transform.SetParent(transform, false);
                        anchor.transform.position = anchorPos;
                        anchor.transform.rotation = Quaternion.identity;
                        anchor.transform.localScale = Vector3.one;
                        rec.Anchor = anchor;
                    }
                    else
                    {
                        rec.Anchor.transform.position = anchorPos;
                    }

                    // --- damage effects (only standing structures below half health smoke) ---
                    bool damaged = snap.State == StructureState.Intact && snap.HealthFraction < 0.5;
                    // Effects are created only the first time a standing structure drops below
                    // half health, e.g. Intact at 0.3; once created they persist and keep ticking.
                    if (rec.DamageEffects == null && damaged)
                    {
                        rec.DamageEffects = new BuildingDamageEffects(
                            rec.Anchor.transform,
                            new Vector3((float)snap.SizeX, (float)snap.Height, (float)snap.SizeZ),
                            true);
                    }
                    // When not damaged, for example repaired or now a ruin, full health (1) is
                    // passed instead of the snapshot's fraction.
                    rec.DamageEffects?.Tick(damaged ? snap.HealthFraction : 1d, true, true, false, now, deltaTime);

                    // --- dirty check on snapshot reference + viewer team ---
                    if (!ReferenceEquals(rec.LastSnapshot, snap) || rec.LastViewerTeam != viewerTeam)
                    {
                        // Runs only on a new snapshot object or a viewer-team change; a team
                        // change is what recolours a banner between friendly and hostile.
                        ApplyVisuals(rec, snap, viewerTeam);
                        rec.LastSnapshot = snap;
                        rec.LastViewerTeam = viewerTeam;
                    }

                    // --- flag billboard ---
                    if (rec.FlagGroup != null && rec.FlagGroup.activeSelf)
                        rec.FlagGroup.transform.localRotation = flagYaw;
                }
            }

            // --- purge records for structures no longer present ---
            _removalBuffer.Clear();
            foreach (var kv in _records)
                if (!_seenIndices.Contains(kv.Key))
                    _removalBuffer.Add(kv.Key);

            for (int i = 0; i < _removalBuffer.Count; i++)
            {
                int idx = _removalBuffer[i];
                // The guard keeps removal tolerant of a key that is already gone.
                if (_records.TryGetValue(idx, out Rec r))
                {
                    CleanupRecord(r);
                    _records.Remove(idx);
                }
            }
            _removalBuffer.Clear();
        }

        // ------------------------------------------------------ visuals -------

        private void ApplyVisuals(Rec rec, GarrisonStructureSnapshot snapshot, int viewerTeam)
        {
            // Ruin state goes first; ApplyOccupiedVisuals then hides the flag for ruins.
            ApplyRuinVisuals(rec, snapshot);
            ApplyOccupiedVisuals(rec, snapshot, viewerTeam);
        }

        private void ApplyRuinVisuals(Rec rec, GarrisonStructureSnapshot snapshot)
        {
            GameObject holder = rec.Holder;
            if (holder == null) return;

            // A ruin is lowered by 0.3 of its height, e.g. Height 12 sinks 3.6 units, and every
            // renderer takes the grey ruin block; otherwise position and blocks are restored.
            if (snapshot.State == StructureState.Ruin)
            {
                float sink = RuinSinkDepth(snapshot.Height);
                holder.transform.position = rec.OriginalPosition - new Vector3(0f, sink, 0f);
                if (rec.Renderers != null)
                    for (int i = 0; i < rec.Renderers.Length; i++)
                    {
                        Renderer rend = rec.Renderers[i];
                        if (rend != null)
                            rend.SetPropertyBlock(_ruinBlock);
                    }
            }
            else
            {
                holder.transform.position = rec.OriginalPosition;
                if (rec.Renderers != null)
                    for (int i = 0; i < rec.Renderers.Length; i++)
                    {
                        Renderer rend = rec.Renderers[i];
                        if (rend != null)
                            rend.SetPropertyBlock(null);
                    }
            }
        }

        private void ApplyOccupiedVisuals(Rec rec, GarrisonStructureSnapshot snapshot, int viewerTeam)
        {
            // A null occupant list counts as empty.
            int occupantCount = snapshot.Occupants != null ? snapshot.Occupants.Count : 0;
            // Flags show only for standing structures with at least one occupant.
            bool show = snapshot.State != StructureState.Ruin && occupantCount > 0;

            if (!show)
            {
                if (rec.FlagGroup != null && rec.FlagGroup.activeSelf)
                    rec.FlagGroup.SetActive(false);
                return;
            }

            EnsureFlagGroup(rec, snapshot);

            if (!rec.FlagGroup.activeSelf)
                rec.FlagGroup.SetActive(true);

            // Set on every apply, not just at creation, so a height change moves the flag; e.g.
            // Height 10 puts it 10 units above the anchor.
            rec.FlagGroup.transform.localPosition = new Vector3(0f, (float)(snapshot.Height * 0.7 + 3.0), 0f);

            // Matches BannerColor: same team as the viewer is blue, any other is red.
            MaterialPropertyBlock bannerBlock =
                snapshot.OccupantTeam == viewerTeam ? _friendlyBannerBlock : _hostileBannerBlock;
            if (rec.BannerRenderer != null)
                rec.BannerRenderer.SetPropertyBlock(bannerBlock);

            // Negative slot counts act as zero. slotCenter centres the row: 3 slots give centre 1
            // and x offsets -0.6, 0 and 0.6.
            int requiredSlots = snapshot.Slots > 0 ? snapshot.Slots : 0;
            float slotCenter = (requiredSlots - 1) * 0.5f;
            // The row sits 0.85 below the group origin, under the banner, which spans ±0.5
            // vertically.
            float slotY = -(0.25f + 0.6f);

            // Cubes are never destroyed when the slot count shrinks; surplus ones are only hidden.
            for (int i = 0; i < rec.SlotCubes.Count; i++)
            {
                GameObject cube = rec.SlotCubes[i];
                Renderer rend   = rec.SlotRenderers[i];
                if (i < requiredSlots)
                {
                    if (!cube.activeSelf) cube.SetActive(true);
                    float offsetX = (i - slotCenter) * 0.6f;
                    cube.transform.localPosition = new Vector3(offsetX, slotY, 0f);
                    // The first occupantCount slots are bright: 4 slots with 2 occupants light
                    // slots 0 and 1 and dim 2 and 3.
                    bool bright = i < occupantCount;
                    if (rend != null)
                        rend.SetPropertyBlock(bright ? _brightSlotBlock : _dimSlotBlock);
                }
                else
                {
                    if (cube.activeSelf) cube.SetActive(false);
                }
            }
        }

        // ------------------------------------------ anchor + flag creation ----

        private void EnsureFlagGroup(Rec rec, GarrisonStructureSnapshot snapshot)
        {
            if (rec.FlagGroup == null)
            {
                var flagGroupGo = new GameObject("FlagGroup");
                // Parented to the anchor, so it follows the anchor and is destroyed with it.
                flagGroupGo.transform.SetParent(rec.Anchor.transform, false);
                flagGroupGo.transform.localPosition = new Vector3(0f, (float)(snapshot.Height * 0.7 + 3.0), 0f);
                flagGroupGo.transform.localRotation = Quaternion.identity;
                flagGroupGo.transform.localScale = Vector3.one;

                var poleGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
                poleGo.name = "Pole";
                DestroyCollider(poleGo);
                poleGo.transform.SetParent(flagGroupGo.transform, false);
                // The banner spans x ±0.8 (scale 1.6) and the pole is 0.25 wide, so -0.8 - 0.125 =
                // -0.925 puts the pole flush against the banner's left edge.
                poleGo.transform.localPosition = new Vector3(-0.925f, 0f, 0f);
                poleGo.transform.localRotation = Quaternion.identity;
                // A unit cube scaled to 3 spans y -1.5 to 1.5 around the group origin.
                poleGo.transform.localScale = new Vector3(0.25f, 3f, 0.25f);
                var poleRend = poleGo.GetComponent<Renderer>();
                InitPrimitiveRenderer(poleRend, _poleBlock);

                var bannerGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
                bannerGo.name = "Banner";
                DestroyCollider(bannerGo);
                bannerGo.transform.SetParent(flagGroupGo.transform, false);
                bannerGo.transform.localPosition = Vector3.zero;
                bannerGo.transform.localRotation = Quaternion.identity;
                bannerGo.transform.localScale = new Vector3(1.6f, 1, 0.08f);
                var bannerRend = bannerGo.GetComponent<Renderer>();
                // No block yet; ApplyOccupiedVisuals sets the team colour right after creation.
                InitPrimitiveRenderer(bannerRend, null);

                rec.FlagGroup = flagGroupGo;
                rec.Pole = poleGo;
                rec.PoleRenderer = poleRend;
                rec.Banner = bannerGo;
                rec.BannerRenderer = bannerRend;
                // Only an initial capacity; the lists grow as needed below.
                rec.SlotCubes = new List<GameObject>(snapshot.Slots > 0 ? snapshot.Slots : 4);
                rec.SlotRenderers = new List<Renderer>(snapshot.Slots > 0 ? snapshot.Slots : 4);
            }

            int requiredSlots = snapshot.Slots > 0 ? snapshot.Slots : 0;
            // Only grows, so the cube count is the largest slot count seen for this record.
            while (rec.SlotCubes.Count < requiredSlots)
            {
                int addIndex = rec.SlotCubes.Count;
                var slotGo = GameObject.CreatePrimitive(PrimitiveType.Cube);
                slotGo.name = "Slot_" + addIndex;
                DestroyCollider(slotGo);
                // Children of the flag group, so they turn with the billboard yaw and hide with
                // it.
                slotGo.transform.SetParent(rec.FlagGroup.transform, false);
                slotGo.transform.localRotation = Quaternion.identity;
                slotGo.transform.localScale = new Vector3(0.45f, 0.45f, 0.45f);
                var slotRend = slotGo.GetComponent<Renderer>();
                InitPrimitiveRenderer(slotRend, null);
                rec.SlotCubes.Add(slotGo);
                rec.SlotRenderers.Add(slotRend);
            }
        }

        // ------------------------------------------------------- helpers ----

        private Material GetOrCreateSharedMaterial()
        {
            if (_sharedFlagMaterial == null)
            {
                // If no shader is found, renderers keep the primitive's default material, but
                // shadows and blocks are still set.
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit")
                             ?? Shader.Find("Unlit/Color")
                             ?? Shader.Find("Sprites/Default");
                if (shader != null)
                    _sharedFlagMaterial = new Material(shader);
            }
            return _sharedFlagMaterial;
        }

        private void InitPrimitiveRenderer(Renderer rend, MaterialPropertyBlock initialBlock)
        {
            if (rend == null) return;
            Material mat = GetOrCreateSharedMaterial();
            if (mat != null)
                rend.sharedMaterial = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (initialBlock != null)
                rend.SetPropertyBlock(initialBlock);
        }

        private static void DestroyCollider(GameObject go)
        {
            var col = go.GetComponent<Collider>();
            // Destroy is deferred to the end of the frame, so the collider still exists for the
            // rest of the current frame.
            if (col != null) Destroy(col);
        }

        private static void EnsurePropertyBlocks()
        {
            // All six blocks are created together, so checking one shows whether all exist.
            if (_ruinBlock != null) return;

            // Ruin block
            _ruinBlock = new MaterialPropertyBlock();
            Color ruinColor = new Color(0.38f, 0.36f, 0.34f, 1f);
            _ruinBlock.SetColor(BaseColorId, ruinColor);
            _ruinBlock.SetColor(ColorId, ruinColor);

            // Friendly banner
            _friendlyBannerBlock = new MaterialPropertyBlock();
            Color friendly = new Color(0.25f, 0.55f, 0.95f, 1f);
            _friendlyBannerBlock.SetColor(BaseColorId, friendly);
            _friendlyBannerBlock.SetColor(ColorId, friendly);

            // Hostile banner
            _hostileBannerBlock = new MaterialPropertyBlock();
            Color hostile = new Color(0.9f, 0.25f, 0.2f, 1f);
            _hostileBannerBlock.SetColor(BaseColorId, hostile);
            _hostileBannerBlock.SetColor(ColorId, hostile);

            // Bright slot
            _brightSlotBlock = new MaterialPropertyBlock();
            Color bright = new Color(1f, 0.85f, 0.3f, 1f);
            _brightSlotBlock.SetColor(BaseColorId, bright);
            _brightSlotBlock.SetColor(ColorId, bright);

            // Dim slot
            _dimSlotBlock = new MaterialPropertyBlock();
            Color dim = new Color(0.2f, 0.2f, 0.2f, 1f);
            _dimSlotBlock.SetColor(BaseColorId, dim);
            _dimSlotBlock.SetColor(ColorId, dim);

            // Pole
            _poleBlock = new MaterialPropertyBlock();
            Color pole = new Color(0.4f, 0.4f, 0.4f, 1f);
            _poleBlock.SetColor(BaseColorId, pole);
            _poleBlock.SetColor(ColorId, pole);
        }

        private static void CleanupRecord(Rec rec)
        {
            // Restore holder to original state
            if (rec.Holder != null)
            {
                // Position is restored before the reference is dropped, so a purged ruin rises
                // back to where it stood.
                if (rec.HasOriginalPosition)
                    rec.Holder.transform.position = rec.OriginalPosition;
                if (rec.Renderers != null)
                    for (int i = 0; i < rec.Renderers.Length; i++)
                    {
                        Renderer rend = rec.Renderers[i];
                        if (rend != null)
                            rend.SetPropertyBlock(null);
                    }
                rec.Holder = null;
                rec.Renderers = null;
            }

            // Destroy damage effects before the anchor that owns them.
            if (rec.DamageEffects != null)
            {
                rec.DamageEffects.Dispose();
                rec.DamageEffects = null;
            }

            // Destroy flag group GameObject — this destroys all children
            if (rec.FlagGroup != null)
            {
                Destroy(rec.FlagGroup);
                rec.FlagGroup = null;
            }

            // Destroy anchor GameObject — this destroys flag group and any remaining children
            if (rec.Anchor != null)
            {
                Destroy(rec.Anchor);
                rec.Anchor = null;
            }

            // Clear recorded references
            rec.Pole = null;
            rec.PoleRenderer = null;
            rec.Banner = null;
            rec.BannerRenderer = null;
            // The lists are emptied because their cubes died with the flag group.
            rec.SlotCubes?.Clear();
            rec.SlotRenderers?.Clear();
            // Clearing this means a reused record would reapply visuals on its next snapshot.
            rec.LastSnapshot = null;
        }
    }
}
