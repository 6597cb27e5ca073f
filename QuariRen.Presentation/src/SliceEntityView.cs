/*
 * Turns validated view projections into Unity GameObjects and keeps them moving between snapshots.
 * A projection arrives either through Submit, which keeps only the newest usable candidate for the
 * next Update, or through a direct Apply call. The gate decides whether to ignore it, apply it or
 * reset first. The diff then splits entities into removed, updated and created, and created ones
 * wait in a pending map whose order lives in a separate list. Each Update applies the queued
 * projection, builds a budgeted number of pending visuals and animates every record toward its
 * latest target. Destroyed units and buildings are turned into wrecks before their visuals are
 * released, and ClearVisuals drops records, pending work, wrecks and the gate's applied state
 * together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuariRen.Core;
using QuariRen.Input;
using UnityEngine;
using UnityEngine.Rendering;
using HazardConfig = QuariRen.Core.HazardConfig;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Creates, updates and animates Unity representations of the entities in
    /// validated <see cref="ViewProjection"/> snapshots.
    ///
    /// Imported visuals are mapped by definition id via
    /// <see cref="RegisterPrefab"/> or the serialized prefab list. Ids without
    /// a prefab get primitive fallbacks (shared built-in meshes, one owned
    /// fallback material). Creation is budgeted per frame and capped.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SliceEntityView : MonoBehaviour, IVisibleEntityProvider
    {
        /// <summary>Imported prefab mapping entry: stable definition id → prefab.</summary>
        [Serializable]
        public struct PrefabEntry
        {
            /// <summary>
            /// Looked up with ordinal comparison. When the map is built, an entry is skipped if its
            /// id is empty or rejected by CoreLimits.DefinitionId, if its prefab is null, or if an
            /// earlier entry already used the same id.
            /// </summary>
            public string definitionId;

            /// <summary>
            /// Instantiated under the entity root with its own local scale kept as the body base
            /// scale, so building growth scales the whole prefab.
            /// </summary>
            public GameObject prefab;
        }

        /// <summary>
        /// Fixed height above the record root used as the fx anchor while an entity is garrisoned;
        /// the muzzle and hull height are ignored in that case.
        /// </summary>
        public const float GarrisonWindowHeight = 6f;

        /// <summary>
        /// Prepended to a definition id to look up a Syndicate variant, both for prefabs in
        /// CreateRecord and for wreck art. When no prefixed entry exists, the plain id is used
        /// instead.
        /// </summary>
        public const string FactionPrefabPrefix = "F2_";

        /// <summary>
        /// Read only once, by EnsurePrefabMap, into prefabById. Later edits to this array do not
        /// reach the lookup; RegisterPrefab is the runtime path for changing mappings.
        /// </summary>
        [Header("Imported prefabs (definition id -> prefab); unregistered ids use primitive fallbacks")]
        [SerializeField]
        private PrefabEntry[] pilotPrefabs = Array.Empty<PrefabEntry>();
        /// <summary>
        /// When no template is set, GetFallbackMaterial uses the first shader it finds among URP
        /// Lit, URP Simple Lit, Standard and Unlit/Color.
        /// </summary>
        [Header("Fallback rendering")]
        [Tooltip("Optional material template for primitive fallbacks; a locally owned copy is made.")]
        [SerializeField]
        private Material fallbackMaterialTemplate;
        /// <summary>
        /// Used for biome camo when assigned; otherwise BiomeVehiclePalette.Instance is used, and
        /// camo is skipped when both are null.
        /// </summary>
        [SerializeField]
        private BiomeVehiclePalette biomePalette;
        /// <summary>
        /// ColorFor picks among these by comparing the entity's team with the viewer team of the
        /// last applied projection, then darkens dead entities and lightens unbuilt buildings.
        /// </summary>
        [SerializeField]
        private Color friendlyColor = new Color(0.25f, 0.55f, 0.95f, 1f);
        [SerializeField]
        private Color hostileColor = new Color(0.90f, 0.25f, 0.20f, 1f);
        [SerializeField]
        private Color neutralColor = new Color(0.60f, 0.60f, 0.60f, 1f);
        [SerializeField]
        private Color resourceColor = new Color(0.20f, 0.85f, 0.35f, 1f);
        /// <summary>Renders a team ring as a child of imported prefab roots
        /// (units always; buildings only with <see cref="BuildingTeamRings"/>).</summary>
        [SerializeField] private bool teamRingUnderPrefabs = true;
        /// <summary>Also ring buildings when team rings are enabled. Off by default.</summary>
        public static bool BuildingTeamRings = false;
        /// <summary>
        /// maxVisuals caps the number of rendered records and is clamped to 1..16384 where it is
        /// read; maxCreatesPerFrame bounds successful creations per Update and is clamped to
        /// 1..1024.
        /// </summary>
        [Header("Bounds and timing")]
        [SerializeField]
        private int maxVisuals = 16384;
        [SerializeField]
        private int maxCreatesPerFrame = 48;
        /// <summary>
        /// Starting yaw for buildings; every other kind starts at 180 degrees and units then turn
        /// in Animate.
        /// </summary>
        [SerializeField]
        private float buildingYawDegrees = 180f;
        /// <summary>
        /// Maximum unit yaw change per second. At 540 and a 60 fps frame (dt about 0.0167) the step
        /// is 9 degrees per frame.
        /// </summary>
        [SerializeField]
        private float turnRateDegrees = 540f;
        /// <summary>
        /// Passed to SliceShapeSelector when a record's visual spec is chosen; SetGridSize limits
        /// it to 1..1024.
        /// </summary>
        [SerializeField]
        private double gridSize = 8d;
        /// <summary>
        /// Height handed to SliceMath.RenderHeight for air entities; SetAirRenderHeight limits it
        /// to 0..4096.
        /// </summary>
        [SerializeField]
        private float airRenderHeight = 32f;

        private readonly Dictionary<string, GameObject> prefabById = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Rendered entities by key. Apply copies the keys of both this map and pending into
        /// existingIds, so the diff sees queued entities as already known.
        /// </summary>
        private readonly Dictionary<EntityKey, Record> records = new Dictionary<EntityKey, Record>();
        /// <summary>
        /// Entities waiting for creation, each with its latest DTO; a newer snapshot replaces the
        /// DTO without changing its position in pendingOrder.
        /// </summary>
        private readonly Dictionary<EntityKey, ViewEntityDto> pending = new Dictionary<EntityKey, ViewEntityDto>();
        private readonly Dictionary<EntityKey, string> existingIds = new Dictionary<EntityKey, string>();
        /// <summary>
        /// Creation order for pending keys. It can still hold keys that have since left pending
        /// through removal; CreatePending skips them and trims them from the front.
        /// </summary>
        private readonly List<EntityKey> pendingOrder = new List<EntityKey>();
        /// <summary>
        /// Holds the applied stamp, revision and server time, and classifies each projection as
        /// Ignore, Apply or ResetAndApply.
        /// </summary>
        private readonly SliceSnapshotGate gate = new SliceSnapshotGate();
        private readonly SliceSnapshotDiff diff = new SliceSnapshotDiff();
        private readonly List<IVisibleEntityView> visibleList = new List<IVisibleEntityView>();
        private readonly List<Material> ownedMaterials = new List<Material>();
        private readonly List<EntityKey> scratchKeys = new List<EntityKey>();
        /// <summary>
        /// Returned by GetVisibleEntities. It wraps visibleList rather than copying it, so a
        /// rebuild of the list also changes what earlier callers hold.
        /// </summary>
        private ReadOnlyCollection<IVisibleEntityView> visibleReadOnly;
        /// <summary>
        /// Set whenever records or their DTOs change, so the visible list is rebuilt lazily on the
        /// next query instead of after every change.
        /// </summary>
        private bool visibleDirty = true;
        private bool prefabMapBuilt;
        /// <summary>
        /// The single newest projection waiting for Update. Submit replaces it, and Apply clears it
        /// only when it applies that same instance.
        /// </summary>
        private ViewProjection queued;
        private GameObject entityRoot;
        private Material fallbackMaterial;
        /// <summary>
        /// One property block reused for every tint call; ApplyTint clears it before setting
        /// colours.
        /// </summary>
        private MaterialPropertyBlock block;
        /// <summary>
        /// Optional harvester callbacks. A callback that throws is set to null by its Query method,
        /// and from then on its visual behaves as if unbound.
        /// </summary>
        private Func<EntityKey, bool> isHarvesting;
        private Func<EntityKey, float> harvesterCargo;
        private PrefabFxPool fxPool;
        // Keys already converted to a wreck this bind, so a destroyed entity
        // still present in later snapshots does not spawn a second wreck.
        // Cleared together with the visuals.
        private readonly System.Collections.Generic.HashSet<EntityKey> wreckedKeys = new System.Collections.Generic.HashSet<EntityKey>();
        /// <summary>
        /// Created lazily on the first wreck, and only when UnitFxCatalog.Shared exists; while it
        /// is null, all wreck spawning and syncing is skipped.
        /// </summary>
        private WreckPool wreckPool;
        private GameObject wreckRoot;
        /// <summary>
        /// One built-in mesh per shape, so every primitive fallback child of the same shape shares
        /// a mesh.
        /// </summary>
        private readonly Dictionary<SliceVisualShape, Mesh> builtinMeshes = new Dictionary<SliceVisualShape, Mesh>();
        /// <summary>
        /// Viewer team of the last applied projection. A value of zero or below makes no entity
        /// friendly or hostile.
        /// </summary>
        private int viewerTeam;
        // Keys receiving a repair in the viewer's latest projection; rebuilt
        // from OwnSupport on each Apply.
        private readonly HashSet<EntityKey> repairingKeys = new HashSet<EntityKey>();
        /// <summary>
        /// Ids already logged as falling back to primitives. It is capped at 64 entries so the log
        /// cannot grow without bound.
        /// </summary>
        private readonly HashSet<string> loggedFallback = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Reusable parallel lists for SyncSimWrecks: index i holds the world position and the
        /// remaining seconds of the same simulation wreck.
        /// </summary>
        private readonly List<Vector3> simWreckPositions = new List<Vector3>();
        private readonly List<double> simWreckRemaining = new List<double>();

        /// <summary>
        /// Counts only created visuals; entities still queued for creation are reported by
        /// PendingCount.
        /// </summary>
        public int RenderedCount
        {
            get { return records.Count; }
        }

        public int PendingCount
        {
            get { return pending.Count; }
        }

        public long AppliedRevision
        {
            get { return gate.Revision; }
        }

        public bool HasSnapshot
        {
            get { return gate.HasApplied; }
        }

        public MatchStamp AppliedStamp
        {
            get { return gate.Stamp; }
        }

        /// <summary>
        /// Builds the map first, so serialized entries are counted even if Awake has not run yet.
        /// </summary>
        public int RegisteredPrefabCount
        {
            get
            {
                EnsurePrefabMap();
                return prefabById.Count;
            }
        }

        /// <summary>Number of entity visuals created from an imported prefab.</summary>
        public long PrefabVisualsCreated { get; private set; }

        /// <summary>Number of entity visuals created with primitive fallbacks.</summary>
        public long PrimitiveVisualsCreated { get; private set; }

        /// <summary>Describes how a definition id is rendered: "prefab:" plus
        /// the prefab name, or "primitive-fallback" when none is registered.</summary>
        public string ProvenanceFor(string definitionId)
        {
            // A mapping whose prefab has since been destroyed compares equal to null under Unity's
            // object equality, so it is reported as a primitive fallback.
            EnsurePrefabMap();
            GameObject prefab;
            if (definitionId == null || !prefabById.TryGetValue(definitionId, out prefab) || prefab == null)
            {
                return "primitive-fallback";
            }

            return "prefab:" + prefab.name;
        }

        /// <summary>Notifies an entity's attached visuals that it fired this
        /// frame. Returns false when the key has no rendered record.</summary>
        public bool NotifyShot(EntityKey key)
        {
            Record rec;
            if (!records.TryGetValue(key, out rec))
            {
                return false;
            }

            float now = Time.unscaledTime;
            var vehicle = rec.UnitVis;
            var building = rec.BuildingVis;
            // Vehicle effects are notified even when no UnitVisuals is bound. The result only
            // reports whether unit or building visuals received the shot, with unit visuals
            // checked first.
            rec.VehicleFx?.NotifyShot(now);
            if (vehicle != null)
            {
                vehicle.NotifyShot(now);
                return true;
            }

            if (building != null)
            {
                building.NotifyShot(now);
                return true;
            }

            return false;
        }

        /// <summary>Presentation-only muzzle/vent anchor for world-space fx.
        /// Uses the muzzle when requested and present, else a point above the
        /// record root; never a gameplay authority.</summary>
        public bool TryGetAnchor(EntityKey key, bool muzzle, out Vector3 position)
        {
            position = default(Vector3);
            Record rec;
            if (!records.TryGetValue(key, out rec) || rec.Root == null)
            {
                return false;
            }

            // While an entity is garrisoned its anchor is GarrisonWindowHeight above the root,
            // whether or not a muzzle exists or was requested.
            if (rec.Dto != null && rec.Dto.IsGarrisoned)
            {
                position = rec.Root.transform.position + new Vector3(0f, GarrisonWindowHeight, 0f);
                return true;
            }

            if (muzzle && rec.Muzzle != null)
            {
                position = rec.Muzzle.position;
                return true;
            }

            // Fallback height is 60% of the spec height, but at least 0.5; a spec 2 units tall
            // gives an anchor 1.2 above the root.
            position = rec.Root.transform.position + new Vector3(0f, Mathf.Max(0.5f, rec.Spec.Size.y * 0.6f), 0f);
            return true;
        }

        /// <summary>Client-side possession override: when the predicate returns
        /// true for a key the renderer places it from the possessed pose
        /// instead of interpolating toward the snapshot position.</summary>
        public Func<EntityKey, bool> IsPossessedPredicate { get; set; }

        /// <summary>Pilot-side predicted pose for a possessed key: local
        /// position + yaw degrees.</summary>
        public delegate bool PossessedPoseSource(EntityKey key, out Vector3 localPosition, out float yawDegrees);

        /// <summary>Turret override for a key: true replaces the snapshot aim
        /// yaw and pitch.</summary>
        public delegate bool PossessedTurretSource(EntityKey key, out double aimYawRadians, out float pitchDegrees);

        public PossessedPoseSource PossessedPoseResolver { get; set; }

        public PossessedTurretSource PossessedTurretResolver { get; set; }

        /// <summary>Presentation-only render root for a rendered entity (never
        /// game state). Used by the pilot camera to retarget a possessed unit.</summary>
        public bool TryGetVisualRoot(EntityKey key, out GameObject root)
        {
            root = null;
            Record rec;
            if (!records.TryGetValue(key, out rec) || rec.Root == null)
            {
                return false;
            }

            root = rec.Root;
            return true;
        }

        /// <summary>Imported unit turret transform for presentation-only aim
        /// coherence (pilot FX arc); null when unknown or no turret.</summary>
        public bool TryGetTurretTransform(EntityKey key, out Transform turret)
        {
            turret = null;
            Record rec;
            if (!records.TryGetValue(key, out rec) || rec.UnitVis == null)
            {
                return false;
            }

            // Returns true only when the bound UnitVisuals exposes a turret. A record whose
            // visuals have no turret returns false with a null transform.
            turret = rec.UnitVis.TurretTransform;
            return turret != null;
        }

        /// <summary>Maps a definition id to an imported prefab; a null prefab
        /// removes the mapping.</summary>
        public void RegisterPrefab(string definitionId, GameObject prefab)
        {
            // Uses the same validity check as the serialized entries, and throws before the map is
            // touched.
            if (string.IsNullOrEmpty(definitionId) || !CoreLimits.DefinitionId(definitionId))
            {
                throw new ArgumentException("Invalid definition id.", "definitionId");
            }

            // The serialized map is built first, so this registration overrides a serialized entry
            // with the same id instead of being skipped by it later.
            EnsurePrefabMap();
            if (prefab == null)
            {
                prefabById.Remove(definitionId);
                return;
            }

            prefabById[definitionId] = prefab;
        }

        public bool HasPrefab(string definitionId)
        {
            EnsurePrefabMap();
            return definitionId != null && prefabById.ContainsKey(definitionId);
        }

        // ---- optional dress: track marks, wrecks, fx ----

        /// <summary>Sink for crusher track marks — receives the heavy unit's
        /// ground <c>position</c>, <c>yawDegrees</c> and the track
        /// <c>halfWidth</c>. Nothing is emitted when unbound.</summary>
        public Action<UnityEngine.Vector3, float, float> TrackSink { get; set; }

        /// <summary>
        /// Half-width handed to the track sink for the known ids; every other crusher uses 3.2.
        /// </summary>
        private static float TrackWidth(string definitionId)
        {
            switch (definitionId)
            {
                case "HeavyTank": return 3.8f;
                case "Harvester": return 3.6f;
                case "APC": return 3.0f;
                default: return 3.2f;
            }
        }

        /// <summary>
        /// Emits at most one segment per call, and only for ids HazardConfig.IsCrusher accepts. The
        /// segment runs from the last recorded point to the current world position of the root.
        /// </summary>
        private void EmitTrack(Record rec, Transform tr)
        {
            var sink = TrackSink;
            if (sink == null || !HazardConfig.IsCrusher(rec.DefinitionId))
            {
                return;
            }

            Vector3 pos = tr.position;
            if (!rec.HasTrackPos)
            {
                rec.HasTrackPos = true;
                rec.LastTrackPos = pos;
                return; // first sighting emits no segment (no spawn-teleport trail)
            }

            // Distances are compared squared: 9 is 3 units and 400 is 20 units. A 5-unit move (d2
            // = 25) emits a segment and becomes the new start. A 2-unit move keeps the old start,
            // so several short moves add up to one segment.
            float dx = pos.x - rec.LastTrackPos.x;
            float dz = pos.z - rec.LastTrackPos.z;
            float d2 = dx * dx + dz * dz;
            if (d2 < 9f)
            {
                return; // < 3 u: too short for a segment
            }

            if (d2 > 400f)
            {
                rec.LastTrackPos = pos; // > 20 u: teleport/snap — no line across
                return;
            }

            rec.LastTrackPos = pos;
            // The segment's yaw faces along the move from the previous point to this one. Because
            // the sink call is wrapped, a throwing sink cannot interrupt Animate.
            try { sink(pos, SliceMath.YawDegreesFacing(dx, dz), TrackWidth(rec.DefinitionId)); }
            catch { /* hazard emission never breaks snapshot apply */ }
        }

        /// <summary>Optional resource-cargo visual predicate (false when unbound).</summary>
        public void SetHarvestingPredicate(Func<EntityKey, bool> predicate)
        {
            isHarvesting = predicate;
        }

        /// <summary>Optional harvester load predicate [0..1] for the cargo bed.</summary>
        public void SetHarvesterCargoPredicate(Func<EntityKey, float> predicate)
        {
            harvesterCargo = predicate;
        }

        public void SetFxPool(PrefabFxPool pool)
        {
            fxPool = pool;
        }

        public void SetAirRenderHeight(double height)
        {
            // NaN, infinite, negative or larger-than-4096 values throw and leave the current
            // height unchanged.
            if (!CoreLimits.Finite(height) || height < 0d || height > 4096d)
            {
                throw new ArgumentOutOfRangeException("height");
            }

            airRenderHeight = (float)height;
        }

        public void SetGridSize(double size)
        {
            // NaN, infinite or out-of-range sizes throw and leave the current grid size unchanged.
            // The size only affects records created afterwards.
            if (!CoreLimits.Finite(size) || size < 1d || size > 1024d)
            {
                throw new ArgumentOutOfRangeException("size");
            }

            gridSize = size;
        }

        public void SetBiome(string biome)
        {
            // Falls back to the shared palette instance, and does nothing when neither palette
            // exists.
            BiomeVehiclePalette c = biomePalette != null ? biomePalette : BiomeVehiclePalette.Instance;
            if (c != null) c.SetBiome(biome);
        }

        public void Bind(MatchStamp stamp)
        {
            // Binding a stamp also drops every visual, pending entity, queued projection and
            // wreck, so nothing from a previous binding is drawn under the new stamp.
            gate.Bind(stamp);
            ClearVisuals();
        }

        public void Submit(ViewProjection projection)
        {
            if (projection == null)
            {
                return;
            }

            // Projections the gate would ignore are dropped here, so they never displace a usable
            // queued one.
            SliceSnapshotDecision eval = gate.Evaluate(projection);
            if (eval == SliceSnapshotDecision.Ignore)
            {
                return;
            }

            if (queued != null && ReferenceEquals(queued, projection))
            {
                return;
            }

            // Within one stamp, a candidate older in revision or in server time than the queued
            // one is dropped; revision 7 does not replace a queued revision 9. A candidate with a
            // different stamp always replaces the queue.
            if (queued != null && queued.Stamp.Equals(projection.Stamp))
            {
                if (projection.Revision < queued.Revision || projection.ServerTime < queued.ServerTime)
                {
                    return;
                }
            }

            queued = projection;
        }

        public SliceSnapshotDecision Apply(ViewProjection projection)
        {
            // Reached directly or from Update. The gate is evaluated again here because it may
            // have advanced since the projection was submitted.
            SliceSnapshotDecision eval = gate.Evaluate(projection);
            if (eval == SliceSnapshotDecision.Ignore)
            {
                return eval;
            }

            // The previous server time feeds the interpolation duration. With nothing applied yet
            // it equals the new time, so the first delta is zero.
            double prevServerTime = gate.HasApplied ? gate.ServerTime : projection.ServerTime;
            if (eval == SliceSnapshotDecision.ResetAndApply)
            {
                // The applied snapshot is retired only when the stamp changes. A reset within the
                // same stamp just clears visuals, and the delta restarts from zero.
                if (gate.HasApplied && !gate.Stamp.Equals(projection.Stamp))
                {
                    gate.RetireApplied();
                }

                ClearVisuals();
                prevServerTime = projection.ServerTime;
            }

            viewerTeam = projection.ViewerTeam;
            float now = Time.unscaledTime;
            // Duration depends on how far server time advanced since the last applied projection;
            // UpdateRecord passes it to each record's motion.
            float duration = SliceMotion.DurationFromServerDelta(projection.ServerTime - prevServerTime);
            // Repair flags are rebuilt from scratch on every apply, and building damage effects
            // read them every frame in Animate.
            repairingKeys.Clear();
            if (projection.OwnSupport != null)
            {
                for (int s = 0; s < projection.OwnSupport.Count; s++)
                {
                    ViewSupportDto sup = projection.OwnSupport[s];
                    if (sup != null && sup.IsRepairing) repairingKeys.Add(sup.Recipient);
                }
            }

            // Keys still waiting in pending count as existing, together with rendered keys, so the
            // diff compares against everything already known rather than only what is drawn.
            existingIds.Clear();
            foreach (KeyValuePair<EntityKey, Record> kv in records)
            {
                existingIds[kv.Key] = kv.Value.DefinitionId;
            }

            foreach (KeyValuePair<EntityKey, ViewEntityDto> kv in pending)
            {
                existingIds[kv.Key] = kv.Value.DefinitionId;
            }

            // Fills the reusable diff object with removed, updated and created lists, using
            // maxVisuals clamped to 1..16384.
            SliceSnapshotDiff.Compute(existingIds, projection, ClampInt(maxVisuals, 1, 16384), diff);
            // Destroyed rendered units/buildings become wrecks before the
            // removal below disposes their visuals.
            SpawnWrecksFromReadouts(projection);
            // Simulation wrecks depend only on the projection, not on records, so their position
            // here does not interact with the removals below.
            SyncSimWrecks(projection);
            // RemoveKey disposes a rendered record's effects and root, and also drops any pending
            // entry, so removed entities that were never created leave no trace.
            for (int i = 0; i < diff.Removed.Count; i++)
            {
                RemoveKey(diff.Removed[i]);
            }

            for (int i = 0; i < diff.Updated.Count; i++)
            {
                ViewEntityDto dto = diff.Updated[i];
                Record existing;
                // Rendered entities retarget immediately. An entity that is not yet created only
                // has its queued DTO replaced, keeping its place in pendingOrder.
                if (records.TryGetValue(dto.Key, out existing))
                {
                    UpdateRecord(existing, dto, now, duration);
                }
                else
                {
                    pending[dto.Key] = dto;
                }
            }

            for (int i = 0; i < diff.Created.Count; i++)
            {
                ViewEntityDto dto = diff.Created[i];
                // A key enters pendingOrder only once, so a repeated create before it is built
                // does not queue it twice.
                if (!pending.ContainsKey(dto.Key))
                {
                    pendingOrder.Add(dto.Key);
                }

                pending[dto.Key] = dto;
            }

            // Committed after the diff so the gate holds this projection's revision and time for
            // the next evaluation.
            gate.Commit(projection);
            // Supply states reach only trucks that already have records; a truck still pending
            // misses the state of this projection.
            ApplySupplyVisuals(projection);
            // A targeted readout sets the alert position when its target is rendered and on the
            // viewer's team. The readout position is used when present, otherwise the target's
            // position. When several readouts match, the last one in the list wins.
            if (projection.Readouts != null && projection.ViewerTeam > 0)
            {
                foreach (ProjectedReadoutDto ra in projection.Readouts)
                {
                    if (ra != null && ra.HasTarget)
                    {
                        Record tr;
                        if (ra.Target.HasValue && records.TryGetValue(ra.Target.Value, out tr) && tr.Dto != null && tr.Dto.Team == projection.ViewerTeam)
                        {
                            LastAlertPosition = ra.HasPosition ? ra.Position : tr.Dto.Position;
                        }
                    }
                }
            }

            // The queue is cleared only when it holds this exact projection, so a newer one
            // submitted meanwhile is still applied by Update.
            visibleDirty = true;
            if (ReferenceEquals(queued, projection))
            {
                queued = null;
            }

            return eval;
        }

        public void Clear()
        {
            // Clear keeps the gate's bound stamp and drops visuals and owned materials; ResetAll
            // also resets the gate itself.
            ClearVisuals();
            ReleaseMaterials();
        }

        public void ResetAll()
        {
            Clear();
            gate.Reset();
        }

        private void SyncSimWrecks(ViewProjection projection)
        {
            // Returns early without a pool, so simulation wrecks are synced only once a
            // destroyed-entity wreck has created the pool.
            if (wreckPool == null || projection?.Wrecks == null)
            {
                return;
            }

            simWreckPositions.Clear();
            simWreckRemaining.Clear();
            for (int i = 0; i < projection.Wrecks.Count; i++)
            {
                WreckSnapshot wreck = projection.Wrecks[i];
                if (wreck == null || !wreck.Position.IsFinite)
                {
                    continue;
                }

                // Each finite wreck becomes a world point at local height 0 under this transform,
                // the plane entity roots are placed on. A wreck expiring at 130 with server time
                // 100 gets 30 seconds remaining.
                simWreckPositions.Add(transform.TransformPoint(new Vector3((float)wreck.Position.X, 0f, (float)wreck.Position.Z)));
                simWreckRemaining.Add(wreck.ExpiresAt - projection.ServerTime);
            }

            wreckPool.SyncToSim(simWreckPositions, simWreckRemaining);
        }

        /// <summary>Count of crash wrecks spawned this session (presentation-only).</summary>
        public long WrecksSpawned { get; private set; }

        public WreckPool Wrecks { get { return wreckPool; } }

        /// <summary>Optional fx pool for aircraft crash impact explosions;
        /// unset means no impact fx, nothing else changes.</summary>
        public PrefabFxPool CrashFx { get; set; }

        // Destroyed rendered units and buildings become one wreck each, driven
        // off the snapshot Readouts (kind Destroyed, target = the rendered key)
        // and converted once per key, before the removal that disposes the
        // visual. Presentation only; gameplay state is never touched.
        private void EnsureWreckPool()
        {
            // Without a shared fx catalog no pool is made, and the next destroyed entity tries
            // again; the wreck root keeps identity local placement under this object.
            if (wreckPool != null) return;
            UnitFxCatalog cat = UnitFxCatalog.Shared;
            if (cat == null) return;
            if (wreckRoot == null)
            {
                wreckRoot = new GameObject("[Wrecks]");
                wreckRoot.transform.SetParent(transform, false);
            }
            wreckPool = new WreckPool(wreckRoot.transform, cat);
        }

        private void SpawnWrecksFromReadouts(ViewProjection projection)
        {
            if (projection.Readouts == null) return;
            foreach (ProjectedReadoutDto r in projection.Readouts)
            {
                // Only Destroyed readouts that carry a target key count. Decoy pops are skipped,
                // so a destroyed decoy leaves no wreck.
                if (r == null || r.Kind != CombatReadoutKind.Destroyed || !r.HasTarget) continue;
                if (!r.Target.HasValue) continue;
                if (string.Equals(r.Weapon, "DecoyPop", StringComparison.Ordinal)) continue; // pops, no wreck
                EntityKey targetKey = r.Target.Value;
                Record rec;
                // The target must still be rendered with a root and DTO. Entities destroyed while
                // pending produce no wreck.
                if (!records.TryGetValue(targetKey, out rec) || rec.Root == null || rec.Dto == null) continue;
                if (rec.Dto.Kind != EntityKind.Unit && rec.Dto.Kind != EntityKind.Building) continue;
                EnsureWreckPool();
                // If no pool can be made, the remaining readouts of this projection are abandoned.
                if (wreckPool == null) return;
                // The set is bounded. At 4096 entries it is emptied, after which a key seen before
                // could be converted again.
                if (wreckedKeys.Count >= 4096) wreckedKeys.Clear();
                if (!wreckedKeys.Add(targetKey)) continue; // converted this bind already
                // The wreck spawns where the entity was drawn, with its drawn
                // facing.
                Transform rootTr = rec.Root.transform;
                UnityEngine.Vector3 spawnPos = rootTr.position;
                // Air entities spawn at the height of this object instead of their flight height.
                if (rec.Spec.IsAir) spawnPos.y = transform.position.y; // crashed ground impact
                // A destroyed air unit first tries the falling crash. On success its root is
                // hidden and any wreck appears at impact instead of here.
                if (rec.Dto.Kind == EntityKind.Unit && rec.Spec.IsAir && TrySpawnAircraftCrash(targetKey, rec, rootTr))
                {
                    rec.Root.SetActive(false); // falling impostor carries the presentation
                    continue;
                }
                bool ok;
                if (rec.Dto.Kind == EntityKind.Building)
                {
                    // Rubble width is twice the selection radius clamped to 2..64, or 8 when the
                    // radius is not finite; a radius of 5 gives 10, and a radius of 40 gives 64.
                    float fw = (float)System.Math.Max(2.0,
                        System.Math.Min(64.0, CoreLimits.Finite(rec.Dto.SelectionRadius)
                            ? rec.Dto.SelectionRadius * 2.0 : 8.0));
                    ok = wreckPool.SpawnRubble(targetKey.GetHashCode(), spawnPos, fw);
                }
                else
                {
                    // Syndicate units use the prefixed wreck art when the pool has it, otherwise
                    // the plain id. Ids with neither are skipped, and their visual is simply
                    // removed below without a wreck.
                    string wreckId = FactionFor(rec.Dto) == Core.Faction.Syndicate
                        && wreckPool.HasWreck(FactionPrefabPrefix + rec.DefinitionId)
                            ? FactionPrefabPrefix + rec.DefinitionId : rec.DefinitionId;
                    if (!wreckPool.HasWreck(wreckId)) continue; // no wreck art for this id
                    Transform visuals = rootTr.Find("Visuals/Hull"); // rotated part carries the drawn yaw
                    UnityEngine.Vector3 facing = visuals != null ? visuals.forward : rootTr.forward;
                    facing.y = 0f;
                    // When the flattened forward is nearly vertical (squared length at most 1e-6),
                    // the root's euler yaw is used instead.
                    float yaw = facing.sqrMagnitude > 1e-6f
                        ? UnityEngine.Mathf.Atan2(facing.x, facing.z) * UnityEngine.Mathf.Rad2Deg
                        : rootTr.eulerAngles.y;
                    // Keep the rendered hull's scale.
                    float scaleRef = visuals != null ? visuals.lossyScale.x : rootTr.lossyScale.x;
                    ok = wreckPool.SpawnWreck(wreckId, spawnPos, yaw, scaleRef);
                }
                // A failed spawn leaves the root visible until RemoveKey releases it later in
                // Apply.
                if (ok)
                {
                    WrecksSpawned++;
                    rec.Root.SetActive(false); // the static wreck carries the lying/settled state now
                }
            }
        }

        // Optional owner → faction mapping used when a DTO carries no faction.
        public Func<long, Core.Faction> FactionResolver { get; set; }

        public Core.Faction FactionFor(ViewEntityDto dto)
        {
            if (dto == null)
            {
                return default(Core.Faction);
            }

            // A faction on the DTO wins. The resolver is consulted only for nonzero owners, and
            // any exception it throws yields the default faction.
            if (dto.Faction != default(Core.Faction))
            {
                return dto.Faction;
            }

            if (FactionResolver == null || dto.Owner == 0L)
            {
                return default(Core.Faction);
            }

            try
            {
                return FactionResolver(dto.Owner);
            }
            catch
            {
                return default(Core.Faction);
            }
        }

        // Aircraft death: a falling impostor drops to the ground; at impact the
        // large explosion plays and, when wreck art exists, a wreck with random
        // yaw is spawned.
        private bool TrySpawnAircraftCrash(EntityKey key, Record rec, Transform rootTr)
        {
            // The crash animates the body transform when there is one, otherwise the whole root.
            // It falls to the height of this object.
            GameObject body = rec.Body != null ? rec.Body.gameObject : rec.Root;
            float groundY = transform.position.y;
            string wreckId = FactionFor(rec.Dto) == Core.Faction.Syndicate
                && wreckPool.HasWreck(FactionPrefabPrefix + rec.DefinitionId)
                    ? FactionPrefabPrefix + rec.DefinitionId : rec.DefinitionId;
            bool hasWreck = wreckPool.HasWreck(wreckId);
            Transform visuals = rootTr.Find("Visuals/Hull");
            float scale = visuals != null ? visuals.lossyScale.x : rootTr.lossyScale.x;
            // Pool, fx pool, wreck id and scale are captured now, because the impact callback runs
            // later, possibly after the record is gone.
            WreckPool pool = wreckPool;
            PrefabFxPool fx = CrashFx;
            return AircraftCrash.Spawn(body,
                wreckRoot != null ? wreckRoot.transform : transform, groundY, key.GetHashCode(),
                impactXZ =>
                {
                    // Runs at ground impact.
                    var at = new UnityEngine.Vector3(impactXZ.x, groundY, impactXZ.z);
                    fx?.Spawn("explosion.large", at, UnityEngine.Quaternion.identity, 1.2f);
                    // The wreck is placed only if the pool captured at death is still the current
                    // one. After OnDestroy nulls the pool, an impact shows only the explosion.
                    if (hasWreck && ReferenceEquals(pool, wreckPool) && pool != null)
                    {
                        // Impact wrecks get a random yaw rather than the aircraft's last heading.
                        float yaw = UnityEngine.Random.Range(0f, 360f);
                        if (pool.SpawnWreck(wreckId, at, yaw, scale)) WrecksSpawned++;
                    }
                });
        }

        private void ApplySupplyVisuals(ViewProjection projection)
        {
            var trucks = projection.SupplyTrucks;
            if (trucks == null)
            {
                return;
            }

            // Entries without a record or root are skipped, and roots without a SupplyTruckVisuals
            // component ignore the state.
            for (int i = 0; i < trucks.Count; i++)
            {
                var dto = trucks[i];
                Record rec;
                if (dto == null || !records.TryGetValue(dto.Truck, out rec) || rec.Root == null)
                {
                    continue;
                }

                var tv = rec.Root.GetComponent<SupplyTruckVisuals>();
                if (tv != null)
                {
                    tv.SetState(dto.State);
                }
            }
        }

        private void OnDestroy()
        {
            // Teardown order: record effects and roots, owned materials, gate state, then the
            // wreck pool and its root object.
            ClearVisuals();
            ReleaseMaterials();
            gate.Reset();
            wreckPool?.Dispose();
            wreckPool = null;
            if (wreckRoot != null) { ReleaseObject(wreckRoot); wreckRoot = null; }
        }

        public IEnumerable<IVisibleEntityView> GetVisibleEntities()
        {
            // Rebuilt only after a change. Air entities carry their rendered height and ground
            // entities pass null; records without a DTO are left out.
            if (visibleDirty)
            {
                visibleList.Clear();
                foreach (KeyValuePair<EntityKey, Record> kv in records)
                {
                    ViewEntityDto dto = kv.Value.Dto;
                    if (dto == null)
                    {
                        continue;
                    }

                    visibleList.Add(new SliceVisibleEntity(dto, kv.Value.Spec.IsAir
                        ? (double?)SliceMath.RenderHeight(dto.Position.Y, true, airRenderHeight)
                        : null));
                }

                visibleReadOnly = visibleList.AsReadOnly();
                visibleDirty = false;
            }

            // Covers a call that finds the list already clean before any wrapper has been created.
            return visibleReadOnly ?? (visibleReadOnly = visibleList.AsReadOnly());
        }

        private void Awake()
        {
            EnsurePrefabMap();
        }

        /// <summary>
        /// Order matters: the queued projection is applied first, so entities it creates can be
        /// built and all records animated within the same frame.
        /// </summary>
        private void Update()
        {
            if (queued != null)
            {
                ViewProjection projection = queued;
                queued = null;
                Apply(projection);
            }

            CreatePending();
            Animate(Time.unscaledTime, Time.unscaledDeltaTime);
            wreckPool?.Tick(Time.unscaledDeltaTime);
        }

        /// <summary>Builds the definition→prefab map from the serialized
        /// pairs exactly once.</summary>
        private void EnsurePrefabMap()
        {
            // The flag is set before the array is read, so a null or partly invalid serialized
            // list is still processed only once.
            if (prefabMapBuilt)
            {
                return;
            }

            prefabMapBuilt = true;
            if (pilotPrefabs == null)
            {
                return;
            }

            for (int i = 0; i < pilotPrefabs.Length; i++)
            {
                PrefabEntry pair = pilotPrefabs[i];
                // The first valid entry for an id wins, and later duplicates are ignored.
                if (pair.prefab == null || string.IsNullOrEmpty(pair.definitionId) || !CoreLimits.DefinitionId(pair.definitionId) || prefabById.ContainsKey(pair.definitionId))
                {
                    continue;
                }

                prefabById.Add(pair.definitionId, pair.prefab);
            }
        }

        /// <summary>Presentation-only search cue: the last place the viewer's
        /// snapshot reported an own-team loss. Never read back into gameplay.</summary>
        public WorldPosition? LastAlertPosition { get; private set; }

        /// <summary>
        /// Each record's effect objects are disposed before its root is released. Pending work, the
        /// queued projection, crash impostors, wrecks and the wrecked-key set are dropped with
        /// them, and the gate's applied state is reset.
        /// </summary>
        private void ClearVisuals()
        {
            LastAlertPosition = null;
            FriendlyNightFill.Clear();
            foreach (KeyValuePair<EntityKey, Record> kv in records)
            {
                kv.Value.VehicleFx?.Dispose();
                kv.Value.AircraftFx?.Dispose();
                kv.Value.InfantryLights?.Dispose();
                kv.Value.BuildingFx?.Dispose();
                kv.Value.BuildingLights?.Dispose();
                kv.Value.BuildingDressing?.Dispose();
                ReleaseObject(kv.Value.Root);
            }

            records.Clear();
            pending.Clear();
            pendingOrder.Clear();
            queued = null;
            visibleList.Clear();
            visibleDirty = true;
            if (entityRoot != null)
            {
                ReleaseObject(entityRoot);
                entityRoot = null;
            }

            // Reclaim falling aircraft impostors.
            AircraftCrash.ClearAll();
            wreckPool?.Clear();
            wreckedKeys.Clear();
            gate.ResetApplied();
        }

        /// <summary>
        /// Destroys only materials this component created. The mesh cache is just emptied, because
        /// its meshes come from built-in primitives and are shared.
        /// </summary>
        private void ReleaseMaterials()
        {
            for (int i = 0; i < ownedMaterials.Count; i++)
            {
                if (ownedMaterials[i] != null)
                {
                    ReleaseObject(ownedMaterials[i]);
                }
            }

            ownedMaterials.Clear();
            fallbackMaterial = null;
            builtinMeshes.Clear();
        }

        /// <summary>
        /// Disposes every effect object on the record before releasing the root, matching
        /// ClearVisuals for a single key.
        /// </summary>
        private void RemoveKey(EntityKey key)
        {
            Record rec;
            if (records.TryGetValue(key, out rec))
            {
                rec.VehicleFx?.Dispose();
                rec.AircraftFx?.Dispose();
                rec.InfantryLights?.Dispose();
                rec.BuildingFx?.Dispose();
                rec.BuildingLights?.Dispose();
                rec.BuildingDressing?.Dispose();
                ReleaseObject(rec.Root);
                records.Remove(key);
                visibleDirty = true;
            }

            // Dropping the pending entry as well covers entities removed before they were created;
            // their leftover pendingOrder entry is skipped later.
            pending.Remove(key);
        }

        private void CreatePending()
        {
            // An empty pending map means any remaining order entries are stale, so they are
            // discarded at once.
            if (pending.Count == 0)
            {
                if (pendingOrder.Count > 0)
                {
                    pendingOrder.Clear();
                }

                return;
            }

            // budget counts only successful creations. consumed counts every visited order entry,
            // stale keys included, so they are trimmed together in one RemoveRange.
            int budget = ClampInt(maxCreatesPerFrame, 1, 1024);
            int max = ClampInt(maxVisuals, 1, 16384);
            float now = Time.unscaledTime;
            int consumed = 0;
            for (int i = 0; i < pendingOrder.Count && budget > 0; i++)
            {
                EntityKey key = pendingOrder[i];
                consumed = i + 1;
                ViewEntityDto dto;
                if (!pending.TryGetValue(key, out dto))
                {
                    continue;
                }

                // At the cap the loop stops without consuming this key, so it waits at the front
                // until records are removed.
                if (records.Count >= max)
                {
                    consumed = i;
                    break;
                }

                pending.Remove(key);
                Record rec = CreateRecord(dto);
                if (rec != null)
                {
                    records[key] = rec;
                    // A new record is placed and tinted at once, with a 0.1 second motion window.
                    UpdateRecord(rec, dto, now, 0.1f);
                    budget--;
                    visibleDirty = true;
                }
            }

            if (consumed > 0)
            {
                // Example: with budget 2 and order [A, stale B, C, D], A and C are created,
                // consumed is 3, and D is first in line next frame.
                pendingOrder.RemoveRange(0, Math.Min(consumed, pendingOrder.Count));
            }
        }

        private Transform EnsureRoot()
        {
            // The root sits at identity under this object, so entity local positions are positions
            // relative to this transform.
            if (entityRoot == null)
            {
                entityRoot = new GameObject("[SliceEntities]");
                entityRoot.transform.SetParent(transform, false);
                entityRoot.transform.localPosition = Vector3.zero;
                entityRoot.transform.localRotation = Quaternion.identity;
                entityRoot.transform.localScale = Vector3.one;
            }

            return entityRoot.transform;
        }

        private Record CreateRecord(ViewEntityDto dto)
        {
            Transform parent = EnsureRoot();
            // Decoys borrow the heavy tank's size, prefab and articulation while keeping their own
            // definition id for naming, wrecks and effects.
            bool isDecoy = dto.Kind == EntityKind.Unit && QuariRen.Core.SupplyConfig.IsDecoy(dto.DefinitionId);
            string sizeId = isDecoy ? "HeavyTank" : dto.DefinitionId;
            SliceVisualSpec spec = SliceShapeSelector.Select(dto.Kind, sizeId, gridSize);
            EnsurePrefabMap();
            Record rec = new Record { Key = dto.Key, DefinitionId = dto.DefinitionId, Spec = spec, Dto = dto };
            float renderHeight = SliceMath.RenderHeight(dto.Position.Y, spec.IsAir, airRenderHeight);
            rec.TargetPosition = new Vector3((float)dto.Position.X, renderHeight, (float)dto.Position.Z);
            float aim;
            rec.Yaw = SliceMath.TryAimYawDegrees(dto.AimYaw, out aim) ? aim : 0f;
            GameObject prefab = null;
            // Prefab lookup tries the Syndicate-prefixed id first, then the plain id; with
            // neither, the primitive fallback is built.
            if (sizeId != null && FactionFor(dto) == Core.Faction.Syndicate)
            {
                prefabById.TryGetValue(FactionPrefabPrefix + sizeId, out prefab);
            }
            if (prefab == null && sizeId != null)
            {
                prefabById.TryGetValue(sizeId, out prefab);
            }

            if (prefab != null)
            {
                var instance = UnityEngine.Object.Instantiate(prefab, parent, false);
                // Names combine definition id, key kind and key id, which makes instances findable
                // in the hierarchy.
                instance.name = string.Format("{0}_{1}_{2}", dto.DefinitionId, dto.Key.Kind, dto.Key.Id);
                instance.transform.localPosition = rec.TargetPosition;
                instance.transform.localRotation = Quaternion.Euler(0f, rec.Yaw, 0f);
                rec.Root = instance;
                rec.IsPrefab = true;
                rec.Body = instance.transform;
                // For prefabs the body is the instance root itself, so building growth scales the
                // whole prefab from its own base scale.
                rec.BodyBaseScale = instance.transform.localScale;
                rec.Muzzle = FindMuzzle(instance);
                // Harvester cargo visual: optional "HarvestedCrystals" child,
                // shown while the harvester carries a load.
                rec.CargoVisual = FindChildByName(instance.transform, "HarvestedCrystals", 8);
                PrefabVisualsCreated++;
                // Optional team ring as a child at ground level; buildings
                // only when BuildingTeamRings is set.
                if (teamRingUnderPrefabs && (dto.Kind != EntityKind.Building || BuildingTeamRings))
                {
                    // Ring width is twice the selection radius, clamped to 1..64, or 2 when the
                    // radius is not finite; a radius of 3 gives 6.
                    float ringWidth = (float)System.Math.Max(1.0,
                        System.Math.Min(64.0, CoreLimits.Finite(dto.SelectionRadius)
                            ? dto.SelectionRadius * 2.0 : 2.0));
                    // For air units the offset cancels the render height, so the ring stays just
                    // above ground under the flying root.
                    float ringLocalY = spec.IsAir ? (0.06f - rec.TargetPosition.y) : 0.06f;
                    UnityEngine.Renderer ring = TeamRingVisual.Create(instance.transform, ringWidth, ringLocalY,
                        dto.Kind == EntityKind.Building);
                    // Units fit the ring to the hull's box collider, clamped
                    // between the selection radius and 32 units. Render-only.
                    BoxCollider hullFit;
                    if (dto.Kind == EntityKind.Unit
                        && instance.TryGetComponent<BoxCollider>(out hullFit))
                    {
                        Vector3 hs = hullFit.size;
                        // Example: a hull 4 wide gives 4 × 0.5 × 1.15 + 0.35 = 2.65. With a ring
                        // width of 6 the minimum is 3, so the ring's x scale becomes 3.
                        float rx = UnityEngine.Mathf.Clamp(hs.x * 0.5f * 1.15f + 0.35f,
                            ringWidth * 0.5f, 32f);
                        float rz = UnityEngine.Mathf.Clamp(hs.z * 0.5f * 1.05f + 0.35f,
                            ringWidth * 0.5f, 32f);
                        ring.transform.localScale = new Vector3(rx, 1f, rz);
                    }
                    // For prefabs only the ring takes the team tint. Without a ring the empty
                    // array leaves the prefab's own materials untouched.
                    rec.TintRenderers = new UnityEngine.Renderer[] { ring };
                }
                else
                {
                    rec.TintRenderers = Array.Empty<UnityEngine.Renderer>();
                }
            }
            else
            {
                // Primitive fallback: a few children per record, reused
                // built-in meshes and one owned fallback material.
                GameObject go = new GameObject(string.Format(
                    "{0}_{1}_{2}", dto.DefinitionId ?? "Entity", dto.Key.Kind, dto.Key.Id));
                go.transform.SetParent(parent, false);
                go.transform.localPosition = rec.TargetPosition;
                go.transform.localRotation = Quaternion.Euler(0f, rec.Yaw, 0f);
                rec.Root = go;
                SliceVisualShape shape = spec.Shape;
                // The body is lifted by half its height so its base rests on the root; a spec 2
                // units tall puts the body at y 1.
                GameObject bodyGo = CreatePrimitiveChild("Body", shape, go.transform, false);
                rec.Body = bodyGo.transform;
                rec.BodyBaseScale = spec.Size;
                bodyGo.transform.localScale = spec.Size;
                bodyGo.transform.localPosition = new Vector3(0f, spec.Size.y * 0.5f, 0f);
                var renderers = new List<UnityEngine.Renderer>();
                renderers.Add(bodyGo.GetComponent<UnityEngine.Renderer>());
                // Vehicles and aircraft get a nose box at the negative z end, at three quarters of
                // the body height.
                if (spec.Shape == SliceVisualShape.VehicleBox || spec.Shape == SliceVisualShape.AirFlat)
                {
                    GameObject nose = CreatePrimitiveChild("Nose", SliceVisualShape.VehicleBox, go.transform, false);
                    nose.transform.localScale = new Vector3(spec.Size.x * 0.4f, spec.Size.y * 0.5f, spec.Size.z * 0.25f);
                    nose.transform.localPosition = new Vector3(0f, spec.Size.y * 0.75f, -spec.Size.z * 0.5f);
                    renderers.Add(nose.GetComponent<UnityEngine.Renderer>());
                }

                if (spec.IsHarvester)
                {
                    GameObject drill = CreatePrimitiveChild("Drill", SliceVisualShape.ResourceCrystal, go.transform, false);
                    drill.transform.localScale = new Vector3(spec.Size.x * 0.6f, spec.Size.y * 0.3f, spec.Size.x * 0.6f);
                    drill.transform.localPosition = new Vector3(0f, spec.Size.y * 0.15f, -spec.Size.z * 0.6f);
                    renderers.Add(drill.GetComponent<UnityEngine.Renderer>());
                }

                rec.TintRenderers = renderers.ToArray();
                PrimitiveVisualsCreated++;
                // Resources never log. Each other id logs once, and only while fewer than 64 ids
                // have been logged.
                if (dto.DefinitionId != null && dto.Kind != EntityKind.Resource && loggedFallback.Count < 64 && loggedFallback.Add(dto.DefinitionId))
                {
                    Debug.Log("[SliceEntityView] primitive fallback (no registered prefab) for " + dto.DefinitionId);
                }
            }

            // Initial facing is applied to every record here: buildings use buildingYawDegrees and
            // all others 180; units then turn toward movement or aim in Animate.
            float baseYaw = spec.IsBuilding ? buildingYawDegrees : 180f;
            rec.Yaw = baseYaw;
            rec.Root.transform.localRotation = Quaternion.Euler(0f, baseYaw, 0f);

            // Articulation visuals: bind child refs once, never search every
            // Update. Binding errors keep the entity static.
            try
            {
                if (dto.Kind == EntityKind.Unit)
                {
                    // Hostile units get the hostile camo paint.
                    if (rec.Root != null)
                    {
                        // CamoHostile remembers which paint was applied, so UpdateRecord repaints
                        // only when hostility flips.
                        rec.CamoHostile = IsHostile(dto);
                        var p = biomePalette != null ? biomePalette : BiomeVehiclePalette.Instance;
                        if (p != null) p.ApplyBiomeCamo(rec.Root, null, rec.CamoHostile);
                    }

                    rec.UnitVis = rec.Root.GetComponent<UnitVisuals>();
                    if (rec.UnitVis == null)
                    {
                        rec.UnitVis = rec.Root.AddComponent<UnitVisuals>();
                    }

                    // Binding uses sizeId, so decoys articulate as heavy tanks.
                    rec.UnitVis.Bind(dto.Key, sizeId, rec.Spec.IsAir);
                    if (isDecoy)
                    {
                        // Decoys render as a hologram of the heavy tank model.
                        DecoyHologram.Apply(rec.Root);
                    }

                    // The component is added only once; ApplySupplyVisuals looks it up on the root
                    // after each projection.
                    if (SupplyConfig.IsTruck(dto.DefinitionId) && rec.Root.GetComponent<SupplyTruckVisuals>() == null)
                    {
                        // Supply trucks get their state visuals, driven by
                        // ApplySupplyVisuals.
                        rec.Root.AddComponent<SupplyTruckVisuals>();
                    }

                    // Aircraft effects go to air units, vehicle effects to the vehicle box shape,
                    // and infantry lights to any other unit shape.
                    if (rec.Spec.IsAir)
                    {
                        rec.AircraftFx = new AircraftFlightEffects(rec.Body ?? rec.Root.transform, dto.DefinitionId, rec.Spec.Size);
                    }
                    else if (rec.Spec.Shape == SliceVisualShape.VehicleBox)
                    {
                        rec.VehicleFx = new VehicleEffects(rec.Body ?? rec.Root.transform, rec.Spec.Size, sizeId);
                    }
                    else
                    {
                        rec.InfantryLights = new InfantryNightLights(rec.Body ?? rec.Root.transform, dto.DefinitionId, rec.Spec.Size);
                    }
                }
                else if (dto.Kind == EntityKind.Building)
                {
                    rec.BuildingVis = rec.Root.GetComponent<BuildingVisuals>();
                    if (rec.BuildingVis == null)
                    {
                        rec.BuildingVis = rec.Root.AddComponent<BuildingVisuals>();
                    }

                    rec.BuildingVis.Bind(dto.Key, dto.DefinitionId);
                    rec.BuildingFx = new BuildingDamageEffects(rec.Root.transform, rec.Spec.Size, dto.IsBuilt);
                    rec.BuildingLights = new BuildingLighting(rec.Root.transform, dto.DefinitionId, rec.Spec.Size, dto.IsBuilt);
                    // Lighting and dressing both receive the faction resolved through FactionFor,
                    // and dressing also gets the initial team colour.
                    Core.Faction faction = FactionFor(dto);
                    rec.BuildingLights.SetFaction(faction);
                    rec.BuildingDressing = new BuildingDressing(rec.Root.transform, dto.Key, dto.DefinitionId, rec.Spec.Size, ColorFor(dto), faction);
                }
            }
            catch (Exception ex)
            {
                // Visuals are optional; missing imported child refs must not break gameplay.
                Debug.LogWarning("[SliceEntityView] articulation bind failed for " + dto.DefinitionId + ": " + ex.Message);
                // After a bind failure the articulation components are no longer ticked, while
                // effect objects created before the failure stay on the record.
                rec.UnitVis = null;
                rec.BuildingVis = null;
            }

            return rec;
        }

        private static Transform FindMuzzle(GameObject go)
        {
            // Vehicle part bindings first, then building and plain bindings,
            // then an 8-level case-insensitive search for a child named "Muzzle".
            var bindings2 = go.GetComponent<QuariRen.Presentation.Assets.VehiclePartBindings>();
            // Lookup order: vehicle part bindings, building part bindings, plain part bindings,
            // then a case-insensitive search for a child named Muzzle up to depth 8. The first hit
            // wins.
            if (bindings2 != null && bindings2.HasMuzzle && bindings2.MuzzleTransform != null)
            {
                return bindings2.MuzzleTransform;
            }

            var bldBindings = go.GetComponent<QuariRen.Presentation.Assets.BuildingPartBindings>();
            if (bldBindings != null && bldBindings.HasMuzzle && bldBindings.MuzzleTransform != null)
            {
                return bldBindings.MuzzleTransform;
            }

            var bindings = go.GetComponent<PartBindings>();
            if (bindings != null && bindings.MuzzleTransform != null)
            {
                return bindings.MuzzleTransform;
            }

            return go.transform == null ? null : FindChildByName(go.transform, "Muzzle", 8);
        }

        private GameObject CreatePrimitiveChild(string name, SliceVisualShape shape, Transform parent, bool flatDisc)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent, false);
            MeshFilter filter = child.AddComponent<MeshFilter>();
            // flatDisc selects the cylinder mesh and turns shadows off; otherwise the shape's mesh
            // is used and casts shadows.
            filter.sharedMesh = GetBuiltinMesh(flatDisc ? SliceVisualShape.ResourceCrystal : shape);
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = GetFallbackMaterial();
            renderer.shadowCastingMode = flatDisc ? ShadowCastingMode.Off : ShadowCastingMode.On;
            return child;
        }

        private Mesh GetBuiltinMesh(SliceVisualShape shape)
        {
            Mesh cached;
            // A cached mesh that has been destroyed compares equal to null, so it is rebuilt.
            if (builtinMeshes.TryGetValue(shape, out cached) && cached != null)
            {
                return cached;
            }

            PrimitiveType type;
            switch (shape)
            {
                case SliceVisualShape.InfantryCapsule:
                    type = PrimitiveType.Capsule;
                    break;
                case SliceVisualShape.ResourceCrystal:
                    type = PrimitiveType.Cylinder;
                    break;
                case SliceVisualShape.UnknownMarker:
                    type = PrimitiveType.Sphere;
                    break;
                default:
                    type = PrimitiveType.Cube;
                    break;
            }

            // The primitive is created only to borrow its shared built-in mesh. Destroying the
            // donor leaves that mesh usable.
            GameObject donor = GameObject.CreatePrimitive(type);
            cached = donor.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(donor);
            builtinMeshes[shape] = cached;
            return cached;
        }

        private Material GetFallbackMaterial()
        {
            if (fallbackMaterial != null)
            {
                return fallbackMaterial;
            }

            Material created = null;
            // A template is copied so tint and lifetime changes never touch the template asset.
            if (fallbackMaterialTemplate != null)
            {
                created = new Material(fallbackMaterialTemplate);
            }
            else
            {
                Shader shader = Shader.Find("Universal Render Pipeline/Lit")
                    ?? Shader.Find("Universal Render Pipeline/Simple Lit")
                    ?? Shader.Find("Standard")
                    ?? Shader.Find("Unlit/Color");
                if (shader != null)
                {
                    created = new Material(shader);
                }
            }

            // DontSave keeps the runtime copy out of saved scenes. It is tracked in ownedMaterials
            // so ReleaseMaterials can destroy it. If no shader was found, null is cached and the
            // next call tries again.
            if (created != null)
            {
                created.name = "SliceEntityFallback (owned)";
                created.hideFlags = HideFlags.DontSave;
                ownedMaterials.Add(created);
            }

            fallbackMaterial = created;
            return created;
        }

        private void UpdateRecord(Record rec, ViewEntityDto dto, float now, float duration)
        {
            // Storing the DTO first lets Animate, tinting and visible-list queries all read this
            // snapshot's state.
            rec.Dto = dto;
            float renderHeight = SliceMath.RenderHeight(dto.Position.Y, rec.Spec.IsAir, airRenderHeight);
            Vector3 target = new Vector3((float)dto.Position.X, renderHeight, (float)dto.Position.Z);
            rec.TargetPosition = target;
            rec.Motion.Retarget(target, now, duration);
            if (rec.Spec.IsBuilding)
            {
                // Only buildings scale with construction progress. For example, a base height of 4
                // and a fraction of 0.5 give a body scale y of 2; a primitive body is then placed
                // at y 1 so its base stays on the ground.
                float frac = SliceMath.BuildHeightFraction(dto.IsBuilt, dto.BuildProgress);
                // Scale is written only when the fraction changes, so repeated snapshots of a
                // finished building do no transform work.
                if (!Mathf.Approximately(frac, rec.AppliedHeightFraction))
                {
                    rec.AppliedHeightFraction = frac;
                    Vector3 baseScale = rec.BodyBaseScale;
                    rec.Body.localScale = new Vector3(baseScale.x, baseScale.y * frac, baseScale.z);
                    if (!rec.IsPrefab)
                    {
                        rec.Body.localPosition = new Vector3(0f, baseScale.y * frac * 0.5f, 0f);
                    }
                }
            }

            // Hostility can flip when the viewer team changes; the camo is repainted only on such
            // a flip.
            if (dto.Kind == EntityKind.Unit && rec.Root != null && IsHostile(dto) != rec.CamoHostile)
            {
                rec.CamoHostile = !rec.CamoHostile;
                var p = biomePalette != null ? biomePalette : BiomeVehiclePalette.Instance;
                if (p != null) p.ApplyBiomeCamo(rec.Root, null, rec.CamoHostile);
            }

            // Tinting is skipped inside ApplyTint when the colour matches the last one applied.
            Color color = ColorFor(dto);
            ApplyTint(rec, color);
            // Building dressing follows the team tint.
            rec.BuildingDressing?.SetTeamColor(color);
        }

        private bool IsHostile(ViewEntityDto dto)
        {
            // Teams at zero or below and an unset viewer team are never hostile.
            return dto != null && dto.Team > 0 && viewerTeam > 0 && dto.Team != viewerTeam;
        }

        private Color ColorFor(ViewEntityDto dto)
        {
            Color color;
            // Resource colour wins over team. Otherwise a team at zero or below is neutral, the
            // viewer's team is friendly, and any other team is hostile.
            if (dto.Kind == EntityKind.Resource)
            {
                color = resourceColor;
            }
            else if (dto.Team <= 0)
            {
                color = neutralColor;
            }
            else if (dto.Team == viewerTeam)
            {
                color = friendlyColor;
            }
            else
            {
                color = hostileColor;
            }

            // A dead hostile (0.90, 0.25, 0.20) lerped 60% toward black becomes (0.36, 0.10,
            // 0.08). An unbuilt building is lerped 35% toward white instead.
            if (!dto.IsAlive)
            {
                color = Color.Lerp(color, Color.black, 0.6f);
            }
            else if (dto.Kind == EntityKind.Building && !dto.IsBuilt)
            {
                color = Color.Lerp(color, Color.white, 0.35f);
            }

            return color;
        }

        private void ApplyTint(Record rec, Color color)
        {
            // Repeated calls with the same colour return before any property block work.
            if (rec.HasAppliedColor && rec.AppliedColor == color)
            {
                return;
            }

            rec.HasAppliedColor = true;
            rec.AppliedColor = color;
            if (rec.TintRenderers == null)
            {
                return;
            }

            if (block == null)
            {
                block = new MaterialPropertyBlock();
            }

            block.Clear();
            // Prefab records tint only their team ring, so the colour takes the ring alpha, with a
            // separate alpha for building rings.
            if (rec.IsPrefab)
            {
                bool isObjectRing = rec.Dto != null && rec.Dto.Kind == EntityKind.Building;
                color = TeamRingVisual.WithRingAlpha(color, isObjectRing);
            }

            // Both _BaseColor and _Color are set, so URP shaders and built-in shaders each pick up
            // the tint.
            block.SetColor(BaseColorId, color);
            block.SetColor(ColorId, color);
            for (int i = 0; i < rec.TintRenderers.Length; i++)
            {
                if (rec.TintRenderers[i] != null)
                {
                    rec.TintRenderers[i].SetPropertyBlock(block);
                }
            }
        }

        private void Animate(float now, float dt)
        {
            // Night bookkeeping opens and closes every frame even with no records, so the shared
            // friendly fill is still flushed.
            NightLightKit.BeginFrame();
            if (records.Count == 0)
            {
                // No rendered records (e.g. clean remove-all snapshot): flush
                // the shared fill once and skip heavy per-record work.
                FriendlyNightFill.EndFrame(dt);
                return;
            }

            // NaN or negative dt becomes 0, and dt is capped at 0.25, so a long hitch cannot swing
            // yaw or effects by a huge step.
            if (float.IsNaN(dt) || dt < 0f)
            {
                dt = 0f;
            }

            if (dt > 0.25f)
            {
                dt = 0.25f;
            }

            float yawStep = turnRateDegrees * dt;
            bool night = EnvironmentController.IsNight;
            foreach (KeyValuePair<EntityKey, Record> kv in records)
            {
                Record rec = kv.Value;
                if (rec.Root == null)
                {
                    continue;
                }

                Transform tr = rec.Root.transform;
                Vector3 current = tr.localPosition;
                Vector3 desired = rec.TargetPosition;
                // Only horizontal distance decides snapping; 2304 is 48 squared, so a jump of more
                // than 48 units teleports instead of sliding.
                float distSq = (desired.x - current.x) * (desired.x - current.x) + (desired.z - current.z) * (desired.z - current.z);
                bool possessed = IsPossessedPredicate != null && IsPossessedPredicate(rec.Key);
                float driveSpeed = 0f;
                // A possessed unit snaps to the pilot's pose each frame. driveSpeed is the
                // horizontal distance it moved this frame, and the motion endpoints are pinned to
                // the pose.
                if (possessed)
                {
                    Vector3 pPos;
                    float pYaw;
                    if (PossessedPoseResolver != null && PossessedPoseResolver(rec.Key, out pPos, out pYaw))
                    {
                        desired = pPos;
                        rec.Yaw = pYaw;
                    }

                    float bx = desired.x - current.x, bz = desired.z - current.z;
                    driveSpeed = Mathf.Sqrt(bx * bx + bz * bz);
                    tr.localPosition = desired;
                    rec.Motion.From = desired;
                    rec.Motion.To = desired;
                    rec.Motion.Initialized = true;
                }
                else if (!rec.Motion.Initialized || distSq > 2304f)
                {
                    tr.localPosition = desired;
                    rec.Motion.From = desired;
                    rec.Motion.To = desired;
                    rec.Motion.Initialized = true;
                }
                else if (distSq > 0.0001f)
                {
                    // Exponential smoothing: at dt 1/60 the blend is 1 − e^(−1/3) ≈ 0.28 of the
                    // remaining gap per frame, independent of the snapshot interval.
                    float blend = 1f - Mathf.Exp(-20f * dt);
                    tr.localPosition = Vector3.Lerp(current, desired, blend);
                }
                else
                {
                    tr.localPosition = desired;
                }

                ViewEntityDto dto = rec.Dto;
                if (dto == null)
                {
                    continue;
                }

                // The root is toggled only when its state differs from the wanted one: hidden
                // while garrisoned and alive, shown again once an alive unit leaves. Dead entities
                // that are not garrisoned never match the condition, so roots hidden for wrecks
                // stay hidden.
                bool garrisoned = dto.IsGarrisoned && dto.IsAlive;
                if (rec.Root.activeSelf == (garrisoned ? true : false) && dto.IsAlive | garrisoned)
                {
                    // Presentation-only interior visibility: hidden while passengers ride.
                    rec.Root.SetActive(!garrisoned);
                }

                if (rec.Spec.IsBuilding)
                {
                    // Building effects receive health, build and alive state each frame, plus
                    // whether this building is in the repair set from the last Apply.
                    rec.BuildingFx?.Tick(dto.HealthFraction, dto.IsBuilt, dto.IsAlive, repairingKeys.Contains(rec.Key), now, dt);
                    rec.BuildingLights?.Tick(dto.IsBuilt, dto.IsAlive, now, dt);
                    rec.BuildingDressing?.Tick(dto.HealthFraction, dto.IsBuilt, dto.IsAlive, now);
                    if (rec.BuildingVis != null)
                    {
                        rec.BuildingVis.Tick(dto.AimYaw, dto.IsBuilt, dto.IsAlive, now, dt, TryAimPitch(rec, dto));
                    }
                }
                else
                {
                    float rawAim;
                    bool hasAim = SliceMath.TryAimYawDegrees(dto.AimYaw, out rawAim);
                    bool turreted = rec.UnitVis != null && rec.UnitVis.HasTurret;
                    // Yaw target priority: the possessed pose, then the direction of horizontal
                    // movement (reversed when backing up), then the aim yaw for units without a
                    // turret; otherwise the current yaw is kept.
                    float target = rec.Yaw;
                    Vector3 stepVelocity = desired - tr.localPosition;
                    float horizontalDistanceSq = stepVelocity.x * stepVelocity.x + stepVelocity.z * stepVelocity.z;
                    // Motion counts only when the remaining horizontal gap exceeds 0.08 units, so
                    // residual smoothing does not twist the hull.
                    bool horizontalMotion = horizontalDistanceSq > (0.08f * 0.08f);
                    float effectiveDriveSpeed = horizontalDistanceSq > 0f
                        ? Mathf.Sqrt(horizontalDistanceSq) : 0f;
                    bool activeDrive = horizontalMotion;
                    if (possessed)
                    {
                        // Pilot-side motion drives the wheels and dust while
                        // the snapshot target is static.
                        effectiveDriveSpeed = driveSpeed;
                        // Drive is active when the pilot moved faster than 0.5 units per second
                        // this frame; at dt 1/60 that means more than about 0.0083 units.
                        activeDrive = dt > 0.00001f && (driveSpeed / dt) > 0.5f;
                        target = rec.Yaw; // pose source supplied the yaw above
                    }
                    else if (horizontalMotion)
                    {
                        target = dto.IsReversing ? SliceMath.YawDegreesFacing(-stepVelocity.x, -stepVelocity.z) : SliceMath.YawDegreesFacing(stepVelocity.x, stepVelocity.z);
                    }
                    else if (hasAim && !turreted)
                    {
                        target = rawAim;
                    }

                    if (!Mathf.Approximately(target, rec.Yaw))
                    {
                        // Yaw turns by at most yawStep per frame toward the target.
                        rec.Yaw = SliceMath.StepAngle(rec.Yaw, target, yawStep);
                    }

                    // Aircraft rotation combines the effect's pitch and bank with the yaw, and the
                    // hover bob offsets height from the target height.
                    if (rec.Spec.IsAir)
                    {
                        rec.AircraftFx?.Tick(rec.Yaw, effectiveDriveSpeed, activeDrive, dt, desired.y, dto.HealthFraction);
                        float bank = rec.AircraftFx != null ? rec.AircraftFx.BankAngle : 0f;
                        float flightPitch = rec.AircraftFx != null ? rec.AircraftFx.PitchAngle : 0f;
                        tr.localRotation = Quaternion.Euler(flightPitch, rec.Yaw, bank);
                        float hoverBob = rec.AircraftFx != null ? rec.AircraftFx.HoverBob : 0f;
                        if (Mathf.Abs(hoverBob) > 0.001f)
                        {
                            tr.localPosition = new Vector3(tr.localPosition.x, desired.y + hoverBob, tr.localPosition.z);
                        }
                    }
                    else if (rec.VehicleFx != null)
                    {
                        // Vehicle effects get friendliness and alive state before ticking. Their
                        // pitch, roll and bounce then shape the root transform before ground
                        // alignment and track marks.
                        rec.VehicleFx.IsFriendly = IsFriendly(dto);
                        rec.VehicleFx.IsAlive = dto.IsAlive;
                        rec.VehicleFx.Tick(rec.Yaw, effectiveDriveSpeed, activeDrive, dto.HealthFraction, dt);
                        float pitch = rec.VehicleFx.CurrentPitch;
                        float roll = rec.VehicleFx.CurrentRoll;
                        tr.localRotation = Quaternion.Euler(pitch, rec.Yaw, roll);
                        float bounce = rec.VehicleFx.BounceY;
                        if (Mathf.Abs(bounce) > 0.001f)
                        {
                            tr.localPosition = new Vector3(tr.localPosition.x, desired.y + bounce, tr.localPosition.z);
                        }

                        // Ground alignment after body motion.
                        rec.VehicleFx.AlignGround();
                        // Track marks follow the settled root position.
                        EmitTrack(rec, tr);
                    }
                    else
                    {
                        // Infantry only rotate about yaw, without pitch or roll.
                        tr.localRotation = Quaternion.Euler(0f, rec.Yaw, 0f);
                        // Infantry get only the small signal light.
                        rec.InfantryLights?.Tick(dto.IsAlive, IsFriendly(dto));
                    }

                    if (rec.UnitVis != null)
                    {
                        // Only harvesters query the harvesting callback; other units pass null.
                        bool? harvesting = rec.Spec.IsHarvester ? QueryHarvesting(rec.Key) : (bool?)null;
                        double? aimYaw = dto.AimYaw;
                        float? pitchDeg = TryAimPitch(rec, dto);
                        // A possessed turret source replaces both snapshot aim yaw and pitch
                        // whenever it returns true for this key.
                        if (PossessedTurretResolver != null)
                        {
                            double pYaw;
                            float pPitch;
                            if (PossessedTurretResolver(rec.Key, out pYaw, out pPitch))
                            {
                                aimYaw = pYaw;
                                pitchDeg = pPitch;
                            }
                        }

                        rec.UnitVis.Tick(aimYaw, dto.IsAlive, harvesting, now, dt, pitchDeg);
                    }

                    if (rec.CargoVisual != null)
                    {
                        // The cargo child is shown above a load of 0.01 and toggled only when its
                        // state changes.
                        bool carrying = QueryCargo(rec.Key) > 0.01f;
                        if (rec.CargoVisual.gameObject.activeSelf != carrying)
                        {
                            rec.CargoVisual.gameObject.SetActive(carrying);
                        }
                    }

                    // At night, living friendly ground units that are not
                    // garrisoned submit into the shared night fill; enemy and
                    // neutral units stay dark.
                    if (night && !rec.Spec.IsAir && dto.IsAlive && !garrisoned && IsFriendly(dto))
                    {
                        FriendlyNightFill.Submit((int)rec.Key.Id, tr.position, rec.Spec.Size.y,
                            rec.VehicleFx != null);
                    }
                }
            }

            FriendlyNightFill.EndFrame(dt);
        }

        private bool IsFriendly(ViewEntityDto dto)
        {
            // Friendly requires a positive viewer team that equals the entity's team.
            return dto != null && viewerTeam > 0 && dto.Team == viewerTeam;
        }

        // Muzzle/turret-to-target pitch (clamped presentation tilt, no gameplay
        // effect); null without a usable muzzle or target.
        private float? TryAimPitch(Record rec, ViewEntityDto dto)
        {
            // Returns null without an aim point, a root or a finite aim position, so callers keep
            // their current pitch.
            if (rec == null || dto == null || !dto.AimPosition.HasValue)
            {
                return null;
            }

            QuariRen.Core.WorldPosition aim = dto.AimPosition.Value;
            if (!aim.IsFinite)
            {
                return null;
            }

            Transform visualRoot = rec.Root != null ? rec.Root.transform : null;
            if (visualRoot == null)
            {
                return null;
            }

            Vector3 origin = rec.Muzzle != null
                ? rec.Muzzle.position
                : visualRoot.position + new Vector3(0f, Mathf.Max(0.5f, rec.Spec.Size.y * 0.6f), 0f);
            float dx = (float)aim.X - origin.x;
            float dz = (float)aim.Z - origin.z;
            float horizontal = Mathf.Sqrt(dx * dx + dz * dz);
            // Targets closer than 0.75 units horizontally give no pitch, which avoids steep swings
            // at near-zero range.
            if (horizontal < 0.75f || float.IsNaN(horizontal) || float.IsInfinity(horizontal))
            {
                return null;
            }

            // The aim point is raised by 0.8. Example: a target 10 units away with an aim point 2
            // above the origin gives atan2(2.8, 10) ≈ 15.6 degrees; results are clamped to
            // −25..60.
            float pitch = Mathf.Atan2((float)aim.Y + 0.8f - origin.y, horizontal) * Mathf.Rad2Deg;
            if (float.IsNaN(pitch) || float.IsInfinity(pitch))
            {
                return null;
            }

            return Mathf.Clamp(pitch, -25f, 60f);
        }

        private float QueryCargo(EntityKey key)
        {
            // Unbound means no cargo, so the bed stays hidden.
            Func<EntityKey, float> pred = harvesterCargo;
            if (pred == null)
            {
                return 0f;
            }

            try
            {
                return pred(key);
            }
            catch (Exception)
            {
                Debug.LogWarning("[SliceEntityView] Harvester cargo predicate threw; cargo visual disabled.");
                harvesterCargo = null;
                return 0f;
            }
        }

        private bool? QueryHarvesting(EntityKey key)
        {
            // Unbound returns null rather than false, so UnitVisuals receives no harvesting state.
            Func<EntityKey, bool> pred = isHarvesting;
            if (pred == null)
            {
                return null;
            }

            try
            {
                return pred(key);
            }
            catch (Exception)
            {
                Debug.LogWarning("[SliceEntityView] Harvesting predicate threw; drill spin disabled.");
                isHarvesting = null;
                return null;
            }
        }

        /// <summary>
        /// Checks all direct children before descending into any of them, so a shallower match
        /// wins. A maxDepth of 8 searches children up to nine levels below the root, with
        /// case-insensitive names.
        /// </summary>
        private static Transform FindChildByName(Transform root, string name, int maxDepth)
        {
            if (root == null || maxDepth < 0)
            {
                return null;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (string.Equals(child.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildByName(root.GetChild(i), name, maxDepth - 1);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        private static void ReleaseObject(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }

            // In play mode, Destroy only happens at the end of the frame. Deactivating and
            // unparenting first removes the object from view and from its parent's hierarchy
            // immediately. Outside play mode it is destroyed at once.
            if (Application.isPlaying)
            {
                GameObject go = obj as GameObject;
                if (go != null)
                {
                    go.SetActive(false);
                    go.transform.SetParent(null, false);
                }

                UnityEngine.Object.Destroy(obj);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }
        }

        /// <summary>
        /// Returns lo for values below it and hi for values above it; ClampInt(0, 1, 1024) is 1.
        /// </summary>
        private static int ClampInt(int v, int lo, int hi)
        {
            if (v < lo)
            {
                return lo;
            }

            return v > hi ? hi : v;
        }

        /// <summary>
        /// Property ids are resolved once and shared by every tint call.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Per-entity presentation state: the root, its bound visuals and effect objects, the tint
        /// renderers, the motion target and current yaw, and caches that suppress repeated colour,
        /// scale and camo work.
        /// </summary>
        private sealed class Record
        {
            /// <summary>Presentation-only track-mark history.</summary>
            public bool HasTrackPos;
            public Vector3 LastTrackPos;
            /// <summary>
            /// Copied from the DTO at creation; the dictionary key and this value are the same.
            /// </summary>
            public EntityKey Key;
            public string DefinitionId;
            public GameObject Root;
            /// <summary>Scaled body transform (the root itself for prefabs).</summary>
            public Transform Body;
            public UnitVisuals UnitVis;
            public BuildingVisuals BuildingVis;
            public VehicleEffects VehicleFx;
            public AircraftFlightEffects AircraftFx;
            public InfantryNightLights InfantryLights;
            public BuildingDamageEffects BuildingFx;
            public BuildingLighting BuildingLights;
            public BuildingDressing BuildingDressing;
            public Transform Muzzle;
            /// <summary>Harvester cargo-bed child ("HarvestedCrystals"), active at load>0.</summary>
            public Transform CargoVisual;
            // Renderers receiving the team tint; null entries are skipped.
            public UnityEngine.Renderer[] TintRenderers;
            /// <summary>
            /// True when the root came from an imported prefab. Building growth then leaves the
            /// body position alone, and the tint takes the ring alpha.
            /// </summary>
            public bool IsPrefab;
            public SliceVisualSpec Spec;
            public Vector3 BodyBaseScale;
            public SliceMotion Motion;
            /// <summary>
            /// Latest snapshot position in entity-root local space, with the air render height
            /// already applied.
            /// </summary>
            public Vector3 TargetPosition;
            /// <summary>
            /// Current drawn yaw in degrees; Animate steps it toward movement, aim or the possessed
            /// pose.
            /// </summary>
            public float Yaw;
            /// <summary>
            /// Last colour pushed to the tint renderers; valid only once HasAppliedColor is set.
            /// </summary>
            public Color AppliedColor;
            public bool HasAppliedColor;
            public ViewEntityDto Dto;
            public bool CamoHostile;
            /// <summary>
            /// Last height fraction applied to the body. It starts at −1 so the first building
            /// update is compared against a negative value.
            /// </summary>
            public float AppliedHeightFraction = -1f;
        }
    }
}
