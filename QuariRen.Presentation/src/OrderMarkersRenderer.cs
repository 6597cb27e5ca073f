using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Input;
using UnityEngine;

namespace QuariRen.Presentation
{
    /// <summary>
    /// The player's own orders made visible. Selected units (and, for a
    /// short while after a click, the units that click was given to) wear
    /// their route — the line from the unit through its goal and waypoints,
    /// with a ring at each point — plus a pulsing ring and crosshair on the
    /// target. Each issued order also leaves a brief click ring at its
    /// point, and attack alerts pulse as red expanding rings. Markers are
    /// pooled line strokes and rings, capped per pool.
    /// </summary>
    public sealed class OrderMarkersRenderer : MonoBehaviour
    {
        public static readonly Color MoveColor = new Color(0.35f, 1f, 0.45f, 1f); // green
        public static readonly Color AttackColor = new Color(1f, 0.28f, 0.22f, 1f); // red
        public static readonly Color StructureColor = new Color(1f, 0.78f, 0.25f, 1f); // structure marker
        public const int MaxLines = 48; // standing pools are capped
        public const int MaxRings = 96;
        public const int MaxClickMarkers = 6;
        public const float LingerSeconds = 1.5f; // a click's units keep their orders shown this long
        public const float ClickMarkerSeconds = 0.6f;

        private const float Lift = 0.25f;

        private readonly List<LineRenderer> lines = new List<LineRenderer>();
        private readonly List<LineRenderer> rings = new List<LineRenderer>();
        private readonly List<LineRenderer> clicks = new List<LineRenderer>();
        private readonly float[] clickStart = new float[MaxClickMarkers];
        private readonly Vector3[] clickPos = new Vector3[MaxClickMarkers];
        private readonly bool[] clickAttack = new bool[MaxClickMarkers];
        private readonly Dictionary<EntityKey, Vector3> positions = new Dictionary<EntityKey, Vector3>();
        private readonly HashSet<EntityKey> shown = new HashSet<EntityKey>();
        private readonly HashSet<EntityKey> lingering = new HashSet<EntityKey>();
        private float lingerUntil = -1f;
        private readonly List<Vector3> scratch = new List<Vector3>(19);
        private DesktopActions desktop;
        private IVisibleEntityProvider provider;
        private Func<ViewProjection> view;
        private Material moveMat, attackMat, structureMat;
        private int nextClick;

        public const int MaxAlertPulses = 3;
        public const float AlertPulseSeconds = 3f;
        /// <summary>
        /// -100 puts every pulse far in the past, so none is live until NotifyAlert stamps it.
        /// </summary>
        private readonly float[] alertStart = { -100f, -100f, -100f };
        private readonly Vector3[] alertPos = new Vector3[MaxAlertPulses];
        private readonly List<LineRenderer> alertRings = new List<LineRenderer>();
        private int nextAlert;

        /// <summary>
        /// An attack alert: one brief pulsing red ring at a world point.
        /// A live pulse close to the same point is refreshed instead of
        /// taking a new slot.
        /// </summary>
        public void NotifyAlert(WorldPosition point)
        {
            // A non-finite point would put a pulse at an unusable position, so it is dropped here
            // and never takes or refreshes a slot.
            if (!point.IsFinite) return;
            var p = new Vector3((float)point.X, Lift, (float)point.Z);
            int slot = -1;
            for (int i = 0; i < MaxAlertPulses; i++)
            {
                // 900 is 30 squared, so a live pulse within 30 world units of the new point counts
                // as the same spot. A pulse older than AlertPulseSeconds is never matched, even
                // when it is close.
                if (Time.unscaledTime - alertStart[i] < AlertPulseSeconds && (alertPos[i] - p).sqrMagnitude < 900f)
                {
                    slot = i; // the same spot refreshes its pulse
                    break;
                }
            }
            if (slot < 0)
            {
                // With no match, the slots are reused round-robin, so a fourth distinct alert
                // overwrites the oldest-issued slot even if that pulse is still live.
                slot = nextAlert;
                nextAlert = (nextAlert + 1) % MaxAlertPulses;
            }
            alertPos[slot] = p;
            alertStart[slot] = Time.unscaledTime;
        }

        /// <summary>Live alert pulses (proof hook).</summary>
        public int ActiveAlertPulses
        {
            get
            {
                int n = 0;
                for (int i = 0; i < MaxAlertPulses; i++)
                    if (Time.unscaledTime - alertStart[i] < AlertPulseSeconds) n++;
                return n;
            }
        }

        /// <summary>Live mark lines / rings after the last frame (proof hook).</summary>
        public int ActiveLines { get; private set; }

        /// <summary>Ditto, rings.</summary>
        public int ActiveRings { get; private set; }

        public void Bind(DesktopActions desktopActions, IVisibleEntityProvider entities, Func<ViewProjection> currentView)
        {
            desktop = desktopActions;
            provider = entities;
            view = currentView;
        }

        /// <summary>
        /// One player click became a world order: start its brief click
        /// marker (red for an attack) and remember the currently selected
        /// units, whose orders stay visible for LingerSeconds past the click.
        /// </summary>
        public void NotifyOrder(WorldPosition point, bool attack)
        {
            if (!point.IsFinite) return;
            // Click slots are reused round-robin. A seventh order within ClickMarkerSeconds
            // overwrites the oldest ring.
            int slot = nextClick;
            nextClick = (nextClick + 1) % MaxClickMarkers;
            clickStart[slot] = Time.unscaledTime;
            clickPos[slot] = new Vector3((float)point.X, Lift, (float)point.Z);
            clickAttack[slot] = attack;
            // Each click replaces the lingering set instead of adding to it. Only the selection at
            // the latest click stays marked once it is deselected.
            lingering.Clear();
            if (desktop?.Selection != null)
                foreach (var key in desktop.Selection.SelectedUnits)
                    lingering.Add(key);
            // Unscaled time keeps the linger, click rings and pulses running while the game's time
            // scale is paused or slowed.
            lingerUntil = Time.unscaledTime + LingerSeconds;
        }

        /// <summary>
        /// The match went back to its start: the lingering units, the click
        /// marks, the alert pulses and the standing order marks must not
        /// survive into the next match.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            lingering.Clear();
            lingerUntil = -1f;
            for (int i = 0; i < MaxClickMarkers; i++)
                clickStart[i] = -100f; // an earlier click must not remark the next match
            for (int i = 0; i < MaxAlertPulses; i++)
                alertStart[i] = -100f;
            HideFrom(lines, 0);
            HideFrom(rings, 0);
            HideFrom(clicks, 0);
            HideFrom(alertRings, 0);
        }

        private void Awake()
        {
            moveMat = MarkerMaterials.Create("OrderMove (owned)", MoveColor, 12);
            attackMat = MarkerMaterials.Create("OrderAttack (owned)", AttackColor, 12);
            structureMat = MarkerMaterials.Create("OrderStructure (owned)", StructureColor, 12);
            // Without this, clickStart would hold 0 and a click ring would show during the first
            // ClickMarkerSeconds after startup.
            for (int i = 0; i < MaxClickMarkers; i++) clickStart[i] = -100f;
        }

        private void OnDestroy()
        {
            foreach (var mat in new[] { moveMat, attackMat, structureMat })
                if (mat != null) Destroy(mat);
        }

        private Material MatFor(OrderMarkerKind kind)
        {
            switch (kind)
            {
                case OrderMarkerKind.Move: return moveMat;
                case OrderMarkerKind.Attack:
                case OrderMarkerKind.Capture:
                case OrderMarkerKind.AttackStructure:
                    return attackMat;
                default: return structureMat;
            }
        }

        private LineRenderer Get(List<LineRenderer> pool, int index, string name, float width, int max)
        {
            // An index at or past max returns null, and callers stop drawing. Once the pool is
            // full, further marks in a frame are dropped instead of growing the pool.
            if (index >= max) return null; // watermark: standing marks stay bounded
            while (pool.Count <= index) pool.Add(MarkerMaterials.Line(transform, name + pool.Count, moveMat, width));
            var lr = pool[index];
            if (!lr.gameObject.activeSelf) lr.gameObject.SetActive(true);
            return lr;
        }

        private static void HideFrom(List<LineRenderer> pool, int start)
        {
            // Everything from start onward is hidden, so entries used last frame but not this one
            // disappear without being destroyed.
            for (int i = start; i < pool.Count; i++)
                if (pool[i] != null && pool[i].gameObject.activeSelf) pool[i].gameObject.SetActive(false);
        }

        private static Vector3 Ground(WorldPosition p)
        {
            return new Vector3((float)p.X, Lift, (float)p.Z);
        }

        private void LateUpdate()
        {
            int lineCount = 0;
            int ringCount = 0;
            // OwnOrders is read once per frame. A null view or projection leaves nothing to draw,
            // and the pools below are then fully hidden.
            var own = view?.Invoke()?.OwnOrders;
            // What to mark: the current selection plus — while a click
            // lingers — the units that click was given to.
            shown.Clear();
            if (desktop?.Selection != null)
                foreach (var key in desktop.Selection.SelectedUnits) shown.Add(key);
            // Lingering units are added only before lingerUntil. After that only the live
            // selection is marked, and a reset sets lingerUntil to -1.
            if (Time.unscaledTime < lingerUntil)
                foreach (var key in lingering) shown.Add(key);
            if (own != null && own.Count > 0 && shown.Count > 0)
            {
                // Every live entity's ground position, copied once per frame
                // into the reusable dictionary.
                positions.Clear();
                if (provider != null)
                    foreach (var entity in provider.GetVisibleEntities())
                        if (entity != null && entity.IsAlive && entity.Key.IsValid)
                            positions[entity.Key] = Ground(entity.Position);
                foreach (var orderSnapshot in own)
                {
                    if (orderSnapshot == null || !shown.Contains(orderSnapshot.Unit)
                        || !positions.TryGetValue(orderSnapshot.Unit, out var unitPos)) continue;
                    // The path of the order in force: from the unit to the
                    // target, goal or structure point, then any waypoints of
                    // a move. Capped and watermarked.
                    scratch.Clear();
                    scratch.Add(unitPos);
                    Vector3? targetPos = null;
                    if (orderSnapshot.Target is EntityKey target && positions.TryGetValue(target, out var tp))
                        targetPos = tp;
                    // An infiltration draws straight to the target entity instead of its goal.
                    // Without a known target position it falls through to the goal or structure
                    // point.
                    if (orderSnapshot.Kind == OrderMarkerKind.Capture && targetPos != null)
                        scratch.Add(targetPos.Value); // the straight entry to the facility
                    else if (orderSnapshot.Goal is { } gl)
                        scratch.Add(Ground(gl));
                    else if (orderSnapshot.StructurePoint is { } sp)
                        scratch.Add(Ground(sp));
                    // Waypoints are appended only for moves. Other kinds end at their first point.
                    if (orderSnapshot.Kind == OrderMarkerKind.Move)
                        foreach (var waypoint in orderSnapshot.Waypoints)
                            scratch.Add(Ground(waypoint));
                    var mat = MatFor(orderSnapshot.Kind);
                    // A single point means the order has no destination, so no line or rings are
                    // drawn for it.
                    if (scratch.Count >= 2)
                    {
                        var lr = Get(lines, lineCount, "OrderLine", 0.35f, MaxLines);
                        if (lr != null)
                        {
                            lineCount++;
                            lr.sharedMaterial = mat;
                            lr.loop = false;
                            lr.positionCount = scratch.Count;
                            for (int i = 0; i < scratch.Count; i++) lr.SetPosition(i, scratch[i]);
                        }
                        for (int i = 1; i < scratch.Count; i++)
                        {
                            // Index 1 is the infiltration target, which gets the reticle below
                            // instead of a ring.
                            if (orderSnapshot.Kind == OrderMarkerKind.Capture && i == 1) continue; // facility point is the reticle
                            var ring = Get(rings, ringCount, "OrderRing", Lift, MaxRings);
                            // Running out of rings stops the rest of this route's rings, but later
                            // orders still try for lines.
                            if (ring == null) break;
                            ringCount++;
                            ring.sharedMaterial = mat;
                            MarkerMaterials.Circle(ring, scratch[i], 1.6f, 18, 1f);
                        }
                    }
                    // A target gets a standing marker on top of the line;
                    // a demolition without a target entity marks its
                    // structure point.
                    var target3 = targetPos;
                    // Example: a demolition whose target entity is not visible still gets a
                    // crosshair at its structure point.
                    if (target3 == null && orderSnapshot.Kind == OrderMarkerKind.AttackStructure && orderSnapshot.StructurePoint is { } sp2)
                        target3 = Ground(sp2);
                    // Heal orders never get the red reticle, even when they have a target.
                    if (target3 != null && orderSnapshot.Kind != OrderMarkerKind.Repair)
                    {
                        // A pulsing red ring and a crosshair where the
                        // target is.
                        {
                            var ring = Get(rings, ringCount, "OrderRing", 0.3f, MaxRings);
                            if (ring != null)
                            {
                                ringCount++;
                                ring.sharedMaterial = attackMat;
                                // The radius swings between 2.25 and 2.95, with a period of 2π/6,
                                // about 1.05 s.
                                float pulse = 2.6f + 0.35f * Mathf.Sin(Time.unscaledTime * 6f);
                                MarkerMaterials.Circle(ring, target3.Value, pulse, 24, 1f);
                            }
                            var cross = Get(lines, lineCount, "OrderLine", 0.3f, MaxLines);
                            if (cross != null)
                            {
                                lineCount++;
                                cross.sharedMaterial = attackMat;
                                cross.loop = false;
                                cross.positionCount = 5;
                                var ct = target3.Value;
                                float arm = 3.6f;
                                cross.SetPosition(0, ct + new Vector3(-arm, 0f, 0f));
                                cross.SetPosition(1, ct + new Vector3(arm, 0f, 0f));
                                cross.SetPosition(2, ct);
                                cross.SetPosition(3, ct + new Vector3(0f, 0f, -arm));
                                cross.SetPosition(4, ct + new Vector3(0f, 0f, arm));
                            }
                        }
                    }
                }
            }
            // Only marks claimed this frame stay visible. This also clears everything when nothing
            // is selected.
            HideFrom(lines, lineCount);
            HideFrom(rings, ringCount);
            ActiveLines = lineCount;
            ActiveRings = ringCount;
            // Click markers — one brief growing, thinning ring per order,
            // at the ground point where the player clicked; red for an
            // attack, green otherwise. Gone after ClickMarkerSeconds.
            int clickShown = 0;
            for (int i = 0; i < MaxClickMarkers; i++)
            {
                float age = Time.unscaledTime - clickStart[i];
                // A negative age is skipped as well as an expired one, so a start time ahead of
                // now shows nothing.
                if (age < 0f || age > ClickMarkerSeconds) continue;
                var click = Get(clicks, clickShown, "OrderClick", 0.35f, MaxClickMarkers);
                if (click == null) break;
                clickShown++;
                click.sharedMaterial = clickAttack[i] ? attackMat : moveMat;
                // Example: at age 0.3 s, t is 0.5, which gives width 0.275 and radius 2.0.
                float t = age / ClickMarkerSeconds;
                click.widthMultiplier = Mathf.Lerp(0.5f, 0.05f, t);
                MarkerMaterials.Circle(click, clickPos[i], Mathf.Lerp(0.8f, 3.2f, t), 20, 1f);
            }
            HideFrom(clicks, clickShown);

            // Attack alert pulses: two staggered red expanding rings per
            // live alert, watermarked.
            int alertShown = 0;
            for (int i = 0; i < MaxAlertPulses; i++)
            {
                float age = Time.unscaledTime - alertStart[i];
                if (age < 0 || age > AlertPulseSeconds) continue;
                for (int k = 0; k < 2; k++)
                {
                    // Six rings cover two per slot for three slots. ClickMarkerSeconds is passed
                    // as the stroke width.
                    var ring = Get(alertRings, alertShown, "AlertPulse", ClickMarkerSeconds, MaxAlertPulses * 2);
                    if (ring == null) break;
                    alertShown++;
                    ring.sharedMaterial = attackMat;
                    // The two rings are half a cycle apart, and each expands from 3 to 16 once per
                    // second. Example: at age 1.25 the phases are 0.25 and 0.75.
                    float phase = Mathf.Repeat(age + k * 0.5f, 1f);
                    ring.widthMultiplier = Mathf.Lerp(0.9f, 0.1f, phase);
                    MarkerMaterials.Circle(ring, alertPos[i], Mathf.Lerp(3f, 16f, phase), 32, 1f);
                }
            }
            HideFrom(alertRings, alertShown);
        }
    }
}
