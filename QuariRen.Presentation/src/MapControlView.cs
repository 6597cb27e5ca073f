/*
 * Draws the map objectives each frame from the view projection supplied through Bind. LateUpdate
 * walks the control point and bridge snapshots, creates one record per snapshot index the first
 * time it is seen, and then restyles that record. Control points get a prop, a capture ring
 * coloured by the owner's relation to the viewer, and a progress arc. Bridges get a health bar
 * while damaged, and on a change to destroyed their deck is hidden and a broken-bridge holder is
 * built. Awake loads props, materials and the root before any sync runs; ResetMatchLifecycle tears
 * records down, and OnDestroy also frees the materials.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// Presentation view of the static map objectives: control points (capture rings, ownership
    /// colour and a circular progress arc) and bridges (a per-bridge health bar plus a broken
    /// deck/rubble state the instant the snapshot reports destroyed).
    ///
    /// Reads ControlPointSnapshot/BridgeSnapshot from the current ViewProjection only; pure
    /// drawing with LineRenderers and collider-free props.
    ///
    /// Props come from MapControlPropSet (radio tower, fuel bladder/barrels, medical tent,
    /// damaged bridge pieces, rubble), with a primitive fallback for any missing prefab.
    /// Ownership is read from the capture ring/arc colour, never from the prop.
    /// </summary>
    public sealed class MapControlView : MonoBehaviour
    {
        /// <summary>
        /// Used here as the base colours of the own, enemy, neutral and contested ring and arc
        /// materials built in Awake.
        /// </summary>
        public static readonly Color OwnColor = new Color(0.30f, 0.78f, 1.00f, 1f);
        public static readonly Color EnemyColor = new Color(1.00f, 0.30f, 0.25f, 1f);
        public static readonly Color NeutralColor = new Color(0.86f, 0.86f, 0.80f, 1f);
        public static readonly Color ContestedColor = new Color(1.00f, 0.85f, 0.30f, 1f);

        /// <summary>
        /// Keyed by snapshot Index. Records are only added, never removed per frame, so a point
        /// missing from later snapshots keeps its last visuals until ResetMatchLifecycle.
        /// </summary>
        private readonly Dictionary<int, PointRec> points = new Dictionary<int, PointRec>();
        private readonly Dictionary<int, BridgeRec> bridges = new Dictionary<int, BridgeRec>();
        /// <summary>
        /// Every material this view created through Own, so that OnDestroy can destroy exactly
        /// those and none that are shared.
        /// </summary>
        private readonly List<Material> owned = new List<Material>();

        /// <summary>
        /// Null until Bind is called; LateUpdate then draws nothing.
        /// </summary>
        private Func<ViewProjection> view;
        // Index -> bridge deck GameObject so the recorded visual (the 3D model) is hidden when
        // destroyed. Set by Bind().
        private Func<int, GameObject> bridgeObject;
        /// <summary>
        /// Parent of every holder, bar and broken-bridge object, so that all of them sit under this
        /// component's transform.
        /// </summary>
        private Transform root;

        private Material ownMat, enemyMat, neutralMat, contestedMat, barBackMat, barFrontMat, fallbackMat;

        // Prop prefab set; per-primitive fallback on any unresolved reference.
        private MapControlPropSet props;

        public int PointCount
        {
            get { return points.Count; }
        }

        public int DestroyedBridgeCount
        {
            // Counts only the bridges SyncBridge has already recorded, using their last synced
            // state rather than the current snapshot.
            get
            {
                int count = 0;
                foreach (BridgeRec bridge in bridges.Values)
                {
                    if (bridge.Destroyed) count++;
                }
                return count;
            }
        }

        public string PropProvenance
        {
            get
            {
                // Only the radio tower prefab is checked, so "prefab" can still be reported when
                // other props fall back to primitives.
                if (props == null || props.RadioTower == null) return "primitive-fallback";
                return "prefab";
            }
        }

        /// <summary>Pass the snapshot and bridge-visual lookups.</summary>
        public void Bind(Func<ViewProjection> currentView, Func<int, GameObject> bridgeLookup)
        {
            view = currentView;
            bridgeObject = bridgeLookup;
        }

        private void Awake()
        {
            // The prop set must be loaded before any point or bridge is created, because SpawnProp
            // and the broken-bridge builders read it.
            props = MapControlPropSet.Load();
            ownMat = Own(MarkerMaterials.Create("CP Own (owned)", OwnColor, 12));
            enemyMat = Own(MarkerMaterials.Create("CP Enemy (owned)", EnemyColor, 12));
            neutralMat = Own(MarkerMaterials.Create("CP Neutral (owned)", NeutralColor, 12));
            contestedMat = Own(MarkerMaterials.Create("CP Contested (owned)", ContestedColor, 12));
            barBackMat = Own(MarkerMaterials.Create("Bridge HP back (owned)", new Color(0.08f, 0.08f, 0.08f, 1f), 13));
            barFrontMat = Own(MarkerMaterials.Create("Bridge HP (owned)", new Color(0.40f, 0.95f, 0.35f, 1f), 14));

            // Without the URP Lit shader no fallback material is made, and fallback primitives
            // keep whatever material CreatePrimitive gave them.
            var urpLit = Shader.Find("Universal Render Pipeline/Lit");
            if (urpLit != null)
            {
                fallbackMat = Own(new Material(urpLit)
                {
                    name = "CP Fallback (owned)",
                    color = new Color(0.45f, 0.45f, 0.40f),
                    hideFlags = HideFlags.DontSave,
                });
            }

            // The root is parented without keeping world position, so it inherits this component's
            // transform.
            var rootObj = new GameObject("[MapControl]");
            rootObj.transform.SetParent(transform, false);
            root = rootObj.transform;
        }

        private Material Own(Material m)
        {
            // Null is passed through but not tracked, so OnDestroy never calls Destroy on it.
            if (m != null) owned.Add(m);
            return m;
        }

        private void OnDestroy()
        {
            // Records are torn down first and the materials afterwards, and decks are shown again
            // while bridgeObject is still bound.
            ResetMatchLifecycle();
            foreach (var m in owned)
            {
                if (m != null) Destroy(m);
            }
            owned.Clear();
        }

        public void ResetMatchLifecycle()
        {
            // Destroying the holder also removes its prop, ring and arc, which are all its
            // children.
            foreach (var point in points.Values)
            {
                if (point.Holder != null) Destroy(point.Holder);
            }
            points.Clear();
            foreach (KeyValuePair<int, BridgeRec> pair in bridges)
            {
                BridgeRec bridge = pair.Value;
                if (bridge.Broken != null) Destroy(bridge.Broken);
                if (bridge.BarBack != null) Destroy(bridge.BarBack.gameObject);
                if (bridge.BarFront != null) Destroy(bridge.BarFront.gameObject);
                // Undoes the deck hiding SyncBridge applied to destroyed bridges, so the next
                // match starts with intact decks.
                SetDeckVisible(bridgeObject?.Invoke(pair.Key), true);
            }
            bridges.Clear();
        }

        // ------------------------------------------------------------------
        // Control points
        // ------------------------------------------------------------------

        // >0 owned (own or enemy relative to the viewer), otherwise neutral.
        private Material RelationMat(int team, int viewerTeam)
        {
            // Any team above zero is an owner. With viewer 2, team 2 gives the own material, team
            // 1 the enemy material, and 0 or below the neutral one.
            if (team > 0) return team == viewerTeam ? ownMat : enemyMat;
            return neutralMat;
        }

        /// <summary>
        /// Runs after every Update in the frame, so it draws whatever projection the view delegate
        /// returns at that point.
        /// </summary>
        private void LateUpdate()
        {
            ViewProjection p = view?.Invoke();
            if (p == null) return;
            int viewer = p.ViewerTeam;

            if (p.ControlPoints != null)
            {
                foreach (ControlPointSnapshot cp in p.ControlPoints)
                {
                    if (cp == null) continue;
                    SyncPoint(cp, viewer);
                }
            }

            if (p.Bridges != null)
            {
                foreach (BridgeSnapshot b in p.Bridges)
                {
                    if (b != null) SyncBridge(b);
                }
            }
        }

        private void SyncPoint(ControlPointSnapshot cp, int viewerTeam)
        {
            if (!points.TryGetValue(cp.Index, out PointRec rec))
            {
                points[cp.Index] = rec = CreatePoint(cp);
            }
            rec.Last = cp;

            // Lifted slightly above the ground so the line renderers do not sink into the terrain.
            var centre = new Vector3((float)cp.Center.X, 0.3f, (float)cp.Center.Z);

            // Capture ring: contested gets a pulse, otherwise solid at the owning relation.
            float pulse = cp.Contested ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f) : 1f;
            // The pulse is 0.5 + 0.5·sin(8t) on unscaled time, so it keeps running while time
            // scale is zero. The contested material shows for the half of each roughly 0.79 s
            // cycle where the pulse exceeds 0.5, and the owner's relation colour shows for the
            // other half.
            rec.Ring.sharedMaterial = (cp.Contested && pulse > 0.5f) ? contestedMat : RelationMat(cp.OwnerTeam, viewerTeam);
            MarkerMaterials.Circle(rec.Ring, centre, 14f, 40, 1f);

            // Progress arc, only while it has something to show: hidden at zero progress and
            // on an owned point at full progress.
            bool showArc = cp.Progress > 0.001 && !(cp.OwnerTeam > 0 && cp.Progress >= 0.999);
            rec.Arc.gameObject.SetActive(showArc);
            if (showArc)
            {
                rec.Arc.sharedMaterial = RelationMat(cp.ProgressTeam, viewerTeam);
                MarkerMaterials.Circle(rec.Arc, centre, 11f + 1.6f, 40, (float)cp.Progress);
            }
        }

        private PointRec CreatePoint(ControlPointSnapshot cp)
        {
            // Created at ground height; the ring and arc are drawn at the snapshot centre with y
            // 0.3 on each sync.
            var rec = new PointRec { Holder = new GameObject($"ControlPoint_{cp.Index}_{cp.Kind}") };
            rec.Holder.transform.SetParent(root, false);
            rec.Holder.transform.position = new Vector3((float)cp.Center.X, 0f, (float)cp.Center.Z);

            // An unknown kind falls through the switch and leaves only an empty "Prop" anchor.
            rec.Prop = SpawnProp(cp.Kind, rec.Holder.transform);

            rec.Ring = MarkerMaterials.Line(rec.Holder.transform, "CaptureRing", neutralMat, 0.45f);
            rec.Arc = MarkerMaterials.Line(rec.Holder.transform, "CaptureProgress", neutralMat, 0.9f);
            return rec;
        }

        // Collider-free stand-ins for what each objective is. Own/enemy comes from the ring
        // colour, never from the prop asset.
        private GameObject SpawnProp(ControlPointKind kind, Transform parent)
        {
            var anchor = new GameObject("Prop");
            anchor.transform.SetParent(parent, false);

            switch (kind)
            {
                case ControlPointKind.RadioTower:   // radio tower
                    Place(props?.RadioTower, anchor.transform, Vector3.zero, 0f, 12f,
                        PrimitiveType.Cylinder, new Vector3(1.2f, 9f, 1.2f));
                    break;
                case ControlPointKind.FuelDepot:        // fuel bladder + barrels
                    Place(props?.FuelBladder, anchor.transform, new Vector3(-2.5f, 0f, 0f), 15f, 9f,
                        PrimitiveType.Cylinder, new Vector3(6f, 1.6f, 6f));
                    Place(props?.FuelBarrels, anchor.transform, new Vector3(4f, 0f, 1.5f), 0f, 4f,
                        PrimitiveType.Cylinder, new Vector3(1.4f, 1.8f, 1.4f));
                    break;
                case ControlPointKind.FieldHospital:    // medical tent
                    Place(props?.MedicalTent, anchor.transform, Vector3.zero, 0f, 13f,
                        PrimitiveType.Cube, new Vector3(10f, 4f, 7f));
                    break;
            }
            return anchor;
        }

        private void Place(GameObject prefab, Transform parent, Vector3 offset, float yaw,
            float targetSize, PrimitiveType fallback, Vector3 fallbackScale)
        {
            GameObject obj;
            if (prefab != null)
            {
                // Colliders are removed from the whole instance, including inactive children, so
                // props never block anything.
                obj = Instantiate(prefab, parent, false);
                foreach (Collider c in obj.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(c);
                }
                obj.transform.localPosition = offset;
                obj.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
                Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);
                if (renderers.Length > 0)
                {
                    // The footprint is the larger horizontal extent of the combined world bounds
                    // of all renderers. For example, a 3-unit-wide model with a target size of 12
                    // gets a uniform scale of 4.
                    Bounds b = renderers[0].bounds;
                    for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
                    float footprint = Mathf.Max(b.size.x, b.size.z);
                    // A near-zero footprint would divide to a huge scale, so the prefab's own
                    // scale is kept instead.
                    if (footprint > 0.01f)
                    {
                        obj.transform.localScale = Vector3.one * (targetSize / footprint);
                    }
                }
                return;
            }
            obj = GameObject.CreatePrimitive(fallback);
            RockBounds.StripColliders(obj);
            obj.transform.SetParent(parent, false);
            // The primitive is raised by half its y scale so that it stands on the offset point
            // rather than being centred on it.
            obj.transform.localPosition = offset + new Vector3(0f, fallbackScale.y * 0.5f, 0f);
            obj.transform.localScale = fallbackScale;
            var r = obj.GetComponent<Renderer>();
            if (r != null && fallbackMat != null) r.sharedMaterial = fallbackMat;
        }

        // ------------------------------------------------------------------
        // Bridges
        // ------------------------------------------------------------------

        // Shows or hides the recorded bridge deck: a "Deck" child is toggled, otherwise the
        // object's own renderer. Tolerates a missing object (test/headless).
        private static void SetDeckVisible(GameObject deck, bool visible)
        {
            if (deck == null) return;
            Transform inner = deck.transform.Find("Deck");
            if (inner != null) inner.gameObject.SetActive(visible);
            else
            {
                // Used for a deck with no "Deck" child; only its own renderer is toggled, not its
                // child renderers.
                var r = deck.GetComponent<Renderer>();
                if (r != null) r.enabled = visible;
            }
        }

        private static bool IsSyntyBridge(GameObject deck)
        {
            return deck != null && deck.transform.Find("Deck") != null;
        }

        private void SyncBridge(BridgeSnapshot b)
        {
            if (!bridges.TryGetValue(b.Index, out BridgeRec rec))
            {
                bridges[b.Index] = rec = new BridgeRec();
            }

            GameObject deck = bridgeObject?.Invoke(b.Index);

            // Runs on the first snapshot for an index and on every change of destroyed state, so
            // building the broken holder and toggling the deck are not repeated each frame.
            if (b.Destroyed != rec.Destroyed || !rec.Seen)
            {
                // Despite the name, this holds whether the bridge was seen before. The collapse
                // effect therefore plays only on a transition to destroyed, never for a bridge
                // already destroyed on its first snapshot.
                bool firstSight = rec.Seen;
                rec.Seen = true;
                rec.Destroyed = b.Destroyed;

                SetDeckVisible(deck, !b.Destroyed);
                // Any previous broken holder is removed first, so repeated state changes never
                // stack pieces.
                if (rec.Broken != null) { Destroy(rec.Broken); rec.Broken = null; }
                if (b.Destroyed)
                {
                    // Damaged middle pieces for a bridge with a "Deck" child when the prefab is
                    // available; otherwise split decks plus a rubble pile.
                    rec.Broken = IsSyntyBridge(deck) && props?.BridgeDamagedMiddle != null
                        ? BuildBrokenSynty(b)
                        : BuildBroken(b);
                    if (firstSight) PlayCollapseFx(b);
                }
            }

            // HP bar only while damaged-but-standing: a demolished bridge shows the rubble pile,
            // never both, and never a bar stuck at "full".
            bool showBar = !b.Destroyed && b.HitPoints < b.MaxHitPoints - 0.5;
            // Both bars are created once per bridge on first need and then only toggled, never
            // destroyed until reset.
            if (showBar && rec.BarBack == null)
            {
                rec.BarBack = MarkerMaterials.Line(root, $"BridgeHpBack_{b.Index}", barBackMat, 1f);
                rec.BarFront = MarkerMaterials.Line(root, $"BridgeHp_{b.Index}", barFrontMat, 0.7f);
                // Identity rotation and view alignment make the world-space line face the camera.
                rec.BarBack.transform.rotation = rec.BarFront.transform.rotation = Quaternion.identity;
                rec.BarBack.alignment = rec.BarFront.alignment = LineAlignment.View;
            }
            if (rec.BarBack != null)
            {
                rec.BarBack.gameObject.SetActive(showBar);
                rec.BarFront.gameObject.SetActive(showBar);

                if (showBar)
                {
                    // The bar is as long as the bridge's smaller size and always runs along world
                    // X, 5 units up.
                    float half = (float)Math.Min(b.SizeX, b.SizeZ) * 0.5f;
                    var c = new Vector3((float)b.Center.X, 5.0f, (float)b.Center.Z);
                    Vector3 left = c + new Vector3(-half, 0f, 0f);
                    Vector3 right = c + new Vector3(half, 0f, 0f);

                    rec.BarBack.positionCount = 2;
                    rec.BarBack.SetPosition(0, left);
                    rec.BarBack.SetPosition(1, right);

                    rec.BarFront.positionCount = 2;
                    rec.BarFront.SetPosition(0, left);
                    // The filled end moves from left by HealthFraction, so 0.25 fills a quarter of
                    // the bar.
                    rec.BarFront.SetPosition(1, Vector3.Lerp(left, right, (float)b.HealthFraction));

                    // Green while sound, shading to red as it is chewed up.
                    Color hp = Color.Lerp(new Color(1f, 0.25f, 0.20f, 1f), new Color(0.40f, 0.95f, 0.35f, 1f),
                        (float)b.HealthFraction);
                    if (barFrontMat != null)
                    {
                        barFrontMat.color = hp;
                        // The colour is also written to _BaseColor when the material has it, since
                        // URP shaders read that property rather than the plain color.
                        if (barFrontMat.HasProperty("_BaseColor")) barFrontMat.SetColor("_BaseColor", hp);
                    }
                }
            }
        }

        // Two split decks leaning out with a rubble plate: the destroyed-bridge reading.
        private GameObject BuildBroken(BridgeSnapshot b)
        {
            var holder = new GameObject($"BrokenBridge_{b.Index}");
            holder.transform.SetParent(root, false);

            // The span runs along the longer size; ties count as along Z.
            bool alongZ = b.SizeZ >= b.SizeX;
            float span = (float)(alongZ ? b.SizeZ : b.SizeX);
            float width = (float)(alongZ ? b.SizeX : b.SizeZ);
            Vector3 alongDir = alongZ ? Vector3.forward : Vector3.right;
            float pieceYaw = alongZ ? 0f : 90f;
            var center = new Vector3((float)b.Center.X, 0f, (float)b.Center.Z);

            for (int sign = -1; sign <= 1; sign += 2)
            {
                // Pieces sit at ±0.36 of the span, so a span of 40 puts them 14.4 units either
                // side of the centre. Subtracting the holder's world position turns that world
                // point into an offset from the holder.
                Vector3 at = center + alongDir * (sign * span * 0.36f);
                Place(props?.BridgeDamagedRamp, holder.transform, at - holder.transform.position,
                    pieceYaw + (sign > 0 ? 180f : 0f), width,
                    PrimitiveType.Cube, alongZ
                        ? new Vector3(width, 0.8f, span * 0.22f)
                        : new Vector3(span * 0.22f, 0.8f, width));
            }
            Place(props?.Rubble, holder.transform, center + new Vector3(0f, -0.8f, 0f), 0f,
                width * 0.8f, PrimitiveType.Cube, new Vector3(width * 0.6f, 0.6f, width * 0.6f));
            return holder;
        }

        /// <summary>
        /// Destroyed bridge with a "Deck" child: a damaged middle piece at each end, facing
        /// inward, laid out from the bridge's BridgeVisualAnchor (or from the snapshot), plus
        /// an optional rubble pile.
        /// </summary>
        private GameObject BuildBrokenSynty(BridgeSnapshot b)
        {
            BridgeVisualAnchor anchor = bridgeObject?.Invoke(b.Index)?.GetComponent<BridgeVisualAnchor>();
            // Without the anchor component, a layout is built from the snapshot's centre and
            // sizes.
            BridgeVisualLayout L = anchor != null
                ? anchor.Layout
                : new BridgeVisualLayout((float)b.Center.X, (float)b.Center.Z, (float)b.SizeX,
                    (float)b.SizeZ);
            var holder = new GameObject($"BrokenBridge_{b.Index}");
            holder.transform.SetParent(root, false);
            // Unlike BuildBroken, this holder is moved to the layout centre, so the end offsets
            // are relative to it.
            holder.transform.localPosition = L.Center;
            for (int sign = -1; sign <= 1; sign += 2)
            {
                BridgeVisualLayout.Place(props.BridgeDamagedMiddle, holder.transform,
                    sign < 0 ? "Broken_Near" : "Broken_Far", L.EndOffset(sign),
                    L.InwardYaw(sign), L.BrokenScale);
            }
            // Rubble is optional here and is skipped when the prefab is missing; Vector3.one is
            // only the scale of the fallback cube.
            if (props.Rubble != null)
                Place(props.Rubble, holder.transform, new Vector3(0f, -0.68f, 0f), 0f,
                    L.Width * 0.70f, PrimitiveType.Cube, Vector3.one);
            return holder;
        }

        // Collapse effect: catalog explosion.huge at the bridge centre (falls back silently).
        private static void PlayCollapseFx(BridgeSnapshot b)
        {
            EffectCatalog catalog = EffectCatalog.Load();
            EffectCatalogEntry entry = catalog != null && catalog.TryGet("explosion.huge", out EffectCatalogEntry e) ? e : null;
            // A missing catalog, entry or prefab simply means no effect.
            if (entry?.Prefab == null) return;
            GameObject burst = UnityEngine.Object.Instantiate(entry.Prefab,
                new Vector3((float)b.Center.X, 1f, (float)b.Center.Z) + entry.LocalOffset,
                Quaternion.identity);
            // The entry's scale is clamped to at least 0.1 before the 1.6 boost, so a scale of 0
            // still gives 0.16.
            burst.transform.localScale *= Mathf.Max(0.1f, entry.Scale) * 1.6f;
            // A lifetime of zero or less falls back to 6 seconds, so the burst is always cleaned
            // up.
            UnityEngine.Object.Destroy(burst, entry.Lifetime > 0f ? entry.Lifetime : 6f);
        }

        private sealed class PointRec
        {
            public GameObject Holder;
            public GameObject Prop;
            public LineRenderer Ring;
            public LineRenderer Arc;
            /// <summary>
            /// Holds the latest snapshot applied to this point.
            /// </summary>
            public ControlPointSnapshot Last;
        }

        private sealed class BridgeRec
        {
            public GameObject Broken;
            public LineRenderer BarBack;
            public LineRenderer BarFront;
            /// <summary>
            /// The last destroyed state applied, compared against each snapshot so that work
            /// happens only on changes.
            /// </summary>
            public bool Destroyed;
            /// <summary>
            /// False until the first sync, which forces that sync through the state-change branch.
            /// </summary>
            public bool Seen;
        }
    }
}
