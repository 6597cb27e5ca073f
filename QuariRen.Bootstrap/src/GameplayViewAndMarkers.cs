/*
 * Adapts the local match host's latest view projection into read-only HUD data, and turns player
 * input into match commands and scene markers. SelectedBuildingView and SelectionHostView pull a
 * fresh projection through a delegate on each query and search it for one entity key. They return
 * null or false when the entity is missing, is not the human's, or a call throws. ScoreRows builds
 * a two-row scoreboard from the host's economy, and IntentSink routes desktop intents to
 * assignable callbacks and counts the accepted ones. TargetMode must be armed and given a camera
 * before Tick can turn a tap into an ion-strike or airdrop command, and WorldMarkers mirrors crate
 * and beacon positions from snapshots into child GameObjects.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Hosting;
using QuariRen.Input;
using QuariRen.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace QuariRen.Bootstrap
{
    /// <summary>Pure live-state bridge for the existing owned-building panel. It grants no actions.</summary>
    public sealed class SelectedBuildingView
    {
        private readonly LocalMatchHost host;
        /// <summary>
        /// Returns the selected building key or null; the delegate itself may be null, which Get
        /// treats as no selection.
        /// </summary>
        private readonly Func<EntityKey?> selected;
        private readonly Func<ViewProjection> view;
        /// <summary>
        /// Only host is required; null delegates are accepted and simply make Get return null.
        /// </summary>
        public SelectedBuildingView(LocalMatchHost host, Func<EntityKey?> selectedOwnBuilding, Func<ViewProjection> currentView)
        {
            this.host = host ?? throw new ArgumentNullException("host");
            selected = selectedOwnBuilding;
            view = currentView;
        }
        /// <summary>
        /// The refund is half the cost rounded down: cost 150 gives 75 and cost 101 gives 50.
        /// Non-finite, zero or negative costs give 0.
        /// </summary>
        public static double SellRefund(double cost)
        {
            if (!CoreLimits.Finite(cost) || cost <= 0.0) return 0.0;
            return Math.Floor(cost * 0.5);
        }
        /// <summary>
        /// Charges 45% of the cost scaled by missing health, floored, with a minimum of 1 while any
        /// damage remains. Cost 200 at health 0.5 gives floor(200*0.45*0.5)=45, and cost 10 at 0.99
        /// floors 0.045 to 0, which then rises to 1.
        /// </summary>
        public static double RepairCost(double cost, double healthFraction)
        {
            if (!CoreLimits.Finite(cost) || cost <= 0.0 || !CoreLimits.Finite(healthFraction)) return 0.0;
            // Out-of-range fractions are clamped first, so -0.2 is charged as 0 (the full 90 for
            // cost 200) and 1.3 as full health.
            double clamped = Math.Max(0.0, Math.Min(1.0, healthFraction));
            // Full health costs nothing, which is how Get sees that no repair is possible.
            if (clamped >= 1.0) return 0.0;
            return Math.Max(1.0, Math.Floor(cost * 0.45 * (1.0 - clamped)));
        }
        public HudSelectedBuildingView Get()
        {
            // Any exception from the delegates, the host or the definition lookup collapses to
            // null, so the panel just hides.
            try
            {
                EntityKey? key = selected == null ? null : selected();
                ViewProjection snapshot = view == null ? null : view();
                if (key == null || snapshot == null || key.Value.Kind != EntityKind.Building) return null;
                ViewEntityDto entity = null;
                // Linear scan of every entity in the snapshot; the first entry with a matching key
                // wins.
                foreach (ViewEntityDto candidate in snapshot.Entities)
                    if (candidate != null && candidate.Key.Equals(key.Value)) { entity = candidate; break; }
                // Only live buildings owned by the human side produce a view.
                if (entity == null || entity.Owner != host.HumanOwner || !entity.IsAlive) return null;
                BuildingDefinition definition;
                if (!BuildingDefinitions.TryGet(entity.DefinitionId, out definition) || definition == null) return null;
                bool sustained = false;
                // A building already receiving repair support is marked sustained, which disables
                // the repair action.
                if (snapshot.OwnSupport != null)
                    foreach (ViewSupportDto support in snapshot.OwnSupport)
                        if (support != null && support.Recipient.Equals(key.Value) && support.IsRepairing) { sustained = true; break; }
                // A non-finite health value is read as full health, so it yields no repair cost.
                double health = CoreLimits.Finite(entity.HealthFraction) ? Math.Max(0.0, Math.Min(1.0, entity.HealthFraction)) : 1.0;
                double repair = RepairCost(definition.Cost, health);
                // Repair is offered only for finished, damaged buildings not already being
                // repaired; unbuilt buildings still report refund and cost, but with the action
                // disabled.
                bool enabled = entity.IsBuilt && health < 1.0 && !sustained && repair > 0.0;
                return new HudSelectedBuildingView(key.Value, definition.Id, definition.DisplayName, entity.IsBuilt, sustained, health, SellRefund(definition.Cost), repair, enabled);
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Answers HUD lookups for a fixed owner by searching the current projection's own-unit-ability
    /// and own-transport lists.
    /// </summary>
    public sealed class SelectionHostView : IHudSelectionHostView
    {
        private readonly long owner;
        private readonly Func<ViewProjection> view;
        public SelectionHostView(long owner, Func<ViewProjection> currentView) { this.owner = owner; view = currentView; }
        /// <summary>
        /// Always succeeds, returning the owner given at construction.
        /// </summary>
        public bool TryGetLocalOwner(out long localOwner) { localOwner = owner; return true; }
        /// <summary>
        /// Copies the first matching ability entry into a snapshot stamped with the projection's
        /// Stamp; returns false when the view is unavailable or the unit is absent.
        /// </summary>
        public bool TryGetUnitAbility(EntityKey unit, out UnitAbilitySnapshot ability)
        {
            ability = null;
            ViewProjection snapshot = SafeView();
            if (snapshot == null || snapshot.OwnUnitAbilities == null) return false;
            foreach (ViewUnitAbilityDto dto in snapshot.OwnUnitAbilities)
                if (dto != null && dto.Unit.Equals(unit)) { ability = new UnitAbilitySnapshot(snapshot.Stamp, dto.Unit, dto.Kind, dto.ActiveUntil, dto.ReadyAt, dto.SpeedMultiplier); return true; }
            return false;
        }
        public bool TryGetTransport(EntityKey transport, out TransportSnapshot snapshot)
        {
            snapshot = null;
            ViewProjection current = SafeView();
            if (current == null || current.OwnTransports == null) return false;
            foreach (ViewTransportDto dto in current.OwnTransports)
                if (dto != null && dto.Transport.Equals(transport)) { snapshot = new TransportSnapshot(current.Stamp, dto.Transport, owner, dto.Capacity, new List<PassengerSnapshot>(dto.Passengers)); return true; }
            return false;
        }
        /// <summary>
        /// A throwing or missing view delegate is treated as no snapshot.
        /// </summary>
        private ViewProjection SafeView() { try { return view == null ? null : view(); } catch { return null; } }
    }

    public static class ScoreRows
    {
        /// <summary>
        /// Returns an empty list without a host; otherwise it returns exactly two rows, with the
        /// local commander first.
        /// </summary>
        public static IReadOnlyList<HudScoreRow> Build(LocalMatchHost host, string difficulty)
        {
            List<HudScoreRow> rows = new List<HudScoreRow>(2);
            if (host == null) return rows;
            long? credits = null;
            // Credits are floored to a whole number; a null economy, non-finite credits or an
            // exception leave them null.
            try { PlayerEconomySnapshot economy = host.GetEconomy(); if (economy != null && CoreLimits.Finite(economy.Credits)) credits = (long)Math.Floor(economy.Credits); } catch { }
            // When the locale is UiLocale.Ro the labels switch to the alternate text; every other
            // locale gets the English labels.
            bool spanish = LocaleAdapter.CurrentLocale == UiLocale.Ro;
            rows.Add(new HudScoreRow(spanish ? "Comandant (tu)" : "Commander (you)", host.HumanTeam, null, null, credits, HudScoreRelation.Local));
            // A local host always has the AI side: the AI row takes whichever team the human is
            // not on; any human team other than 1 puts the AI on team 1.
            string level = string.IsNullOrEmpty(difficulty) ? "normal" : difficulty;
            // An empty or null difficulty is shown as normal, giving a label such as AI (normal).
            rows.Add(new HudScoreRow((spanish ? "IA (" : "AI (") + level + ")", host.HumanTeam == 1 ? 2 : 1, null, null, null, HudScoreRelation.Enemy));
            return rows; // enemy mastery is not exposed; unknown stays null/N/A.
        }
    }

    /// <summary>
    /// Dispatches each desktop intent to its matching assignable callback; an unset callback counts
    /// as a refusal.
    /// </summary>
    public sealed class IntentSink : IDesktopIntentSink
    {
        public Func<bool> Stop { get; set; }
        public Func<bool> Scatter { get; set; }
        public Func<UnitStance, bool> Stance { get; set; }
        public Func<bool> Unload { get; set; }
        public Func<bool> Ability { get; set; }
        public Action<bool> Scoreboard { get; set; }
        public Func<bool> Cancel { get; set; }
        public Func<bool> ToggleBuild { get; set; }
        public Func<bool> ToggleUi { get; set; }
        /// <summary>
        /// Counts only accepted intents, so refusals and unknown kinds leave it unchanged.
        /// </summary>
        public long Handled { get; private set; }
        public bool TryHandle(DesktopIntent intent)
        {
            bool accepted;
            switch (intent.Kind)
            {
                case DesktopIntentKind.Stop: accepted = Invoke(Stop); break;
                case DesktopIntentKind.Scatter: accepted = Invoke(Scatter); break;
                // The intent's stance is passed through, so the callback decides whether it
                // applies.
                case DesktopIntentKind.SetStance: accepted = Stance != null && Stance(intent.Stance); break;
                case DesktopIntentKind.Unload: accepted = Invoke(Unload); break;
                case DesktopIntentKind.Ability: accepted = Invoke(Ability); break;
                // Scoreboard callbacks return nothing, so a set callback always counts as
                // accepted.
                case DesktopIntentKind.ScoreboardShow: if (Scoreboard == null) return false; Scoreboard(true); accepted = true; break;
                case DesktopIntentKind.ScoreboardHide: if (Scoreboard == null) return false; Scoreboard(false); accepted = true; break;
                case DesktopIntentKind.Cancel: accepted = Invoke(Cancel); break;
                case DesktopIntentKind.ToggleBuildMode: accepted = Invoke(ToggleBuild); break;
                case DesktopIntentKind.ToggleUi: accepted = Invoke(ToggleUi); break;
                // Unrecognised kinds are refused without touching Handled.
                default: return false;
            }
            if (accepted) Handled++;
            return accepted;
        }
        private static bool Invoke(Func<bool> f) { return f != null && f(); }
    }

    /// <summary>Two-step local target mode with bounded tap/drag policy and fail-closed coordinator.</summary>
    public sealed class TargetMode
    {
        /// <summary>
        /// Maximum pointer travel between press and release for the gesture to count as a tap
        /// rather than a drag.
        /// </summary>
        public const float TapThresholdPixels = 12f;
        private readonly LocalMatchHost host;
        private readonly Func<bool> available;
        private readonly Func<CommandKind, CommandPayload, bool> submit;
        private IRtsCamera camera;
        private IUiCapture uiCapture;
        public CommandKind Kind { get; private set; }
        public string Ability { get; private set; }
        public bool IsArmed { get { return Ability != null; } }
        /// <summary>
        /// Mouse and primary touch keep separate press state, so a press on one device cannot
        /// complete on the other's release.
        /// </summary>
        private bool mousePressArmed, touchPressArmed;
        private Vector2 mousePressPosition, touchPressPosition;
        /// <summary>
        /// Frame in which Arm ran; presses in that same frame are ignored so the click that armed
        /// the mode does not also fire it.
        /// </summary>
        private int armedFrame = -1;
        /// <summary>
        /// With the host constructor, availability follows the host's phase being Running; the
        /// delegate constructor replaces that check.
        /// </summary>
        private bool Available { get { return available == null ? host.Phase == MatchPhase.Running : available(); } }
        /// <summary>
        /// This form submits commands through host.Ingress.
        /// </summary>
        public TargetMode(LocalMatchHost host) { this.host = host ?? throw new ArgumentNullException("host"); }
        /// <summary>
        /// This form never touches a host, so both delegates are required.
        /// </summary>
        public TargetMode(Func<bool> available, Func<CommandKind, CommandPayload, bool> submit)
        {
            this.available = available ?? throw new ArgumentNullException("available"); this.submit = submit ?? throw new ArgumentNullException("submit");
        }
        /// <summary>
        /// Without a camera, Tick cancels the mode and FireAtScreen refuses.
        /// </summary>
        public void Configure(IRtsCamera rtsCamera, IUiCapture capture) { camera = rtsCamera; uiCapture = capture; }
        /// <summary>
        /// Ordinal, case-sensitive matching: ion and nuke both map to IonStrike, and airdrop maps
        /// to Airdrop. Any other name, or an unavailable match, returns false and leaves the
        /// current mode unchanged.
        /// </summary>
        public bool Arm(string ability)
        {
            if (!Available) return false;
            if (string.Equals(ability, "ion", StringComparison.Ordinal) || string.Equals(ability, "nuke", StringComparison.Ordinal)) Kind = CommandKind.IonStrike;
            else if (string.Equals(ability, "airdrop", StringComparison.Ordinal)) Kind = CommandKind.Airdrop;
            else return false;
            // Re-arming clears any half-finished press.
            Ability = ability; armedFrame = Time.frameCount; mousePressArmed = touchPressArmed = false; return true;
        }
        public void Cancel() { Ability = null; mousePressArmed = touchPressArmed = false; }
        /// <summary>
        /// Airdrop sends a plain position; every other ability string becomes a strike payload
        /// carrying the ability name.
        /// </summary>
        public static CommandPayload PayloadFor(string ability, WorldPosition position)
        {
            if (string.Equals(ability, "airdrop", StringComparison.Ordinal)) return CommandPayload.At(position);
            return CommandPayload.StrikeAt(position, ability);
        }
        public void Tick()
        {
            if (!IsArmed) return;
            // Losing availability or the camera disarms the mode instead of leaving it stale.
            if (!Available || camera == null) { Cancel(); return; }
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) { Cancel(); return; }
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 position = mouse.position.ReadValue();
                if (mouse.rightButton.wasPressedThisFrame) { Cancel(); return; }
                // A press starts a candidate tap only outside UI and not in the arming frame.
                if (mouse.leftButton.wasPressedThisFrame && Time.frameCount != armedFrame && !OverUi(position)) { mousePressArmed = true; mousePressPosition = position; }
                if (mouse.leftButton.wasReleasedThisFrame && mousePressArmed)
                {
                    mousePressArmed = false;
                    // Fires when press and release are at most 12 pixels apart. Press at (100,100)
                    // and release at (108,106) moves 10 and fires; release at (110,110) moves
                    // about 14.1 and is treated as a drag.
                    if ((position - mousePressPosition).magnitude <= TapThresholdPixels && !OverUi(position)) Fire(position);
                }
            }
            // A mouse tap may have fired and disarmed the mode, in which case touch is skipped.
            if (!IsArmed) return;
            Touchscreen touch = Touchscreen.current;
            if (touch == null) return;
            TouchControl primary = touch.primaryTouch;
            Vector2 p = primary.position.ReadValue();
            if (primary.press.wasPressedThisFrame && Time.frameCount != armedFrame && !OverUi(p)) { touchPressArmed = true; touchPressPosition = p; }
            if (primary.press.wasReleasedThisFrame && touchPressArmed)
            {
                touchPressArmed = false;
                if ((p - touchPressPosition).magnitude <= TapThresholdPixels && !OverUi(p)) Fire(p);
            }
        }
        /// <summary>
        /// Returns true once a fire is attempted, even if the point misses the ground and the mode
        /// stays armed.
        /// </summary>
        public bool FireAtScreen(Vector2 screenPosition)
        {
            if (!IsArmed || camera == null || !Available) return false;
            Fire(screenPosition);
            return true;
        }
        private void Fire(Vector2 screenPos)
        {
            // A miss leaves the mode armed so the player can tap again.
            WorldPosition ground; if (!camera.TryScreenToGround(screenPos, out ground) || !ground.IsFinite) return;
            // Height is flattened to 0 so commands target ground level.
            WorldPosition target = new WorldPosition(ground.X, 0.0, ground.Z);
            // The ability is captured before Cancel clears it, and the mode disarms before
            // submission, so a throwing submit does not leave it armed.
            string selected = Ability; Cancel();
            if (submit != null) submit(Kind, PayloadFor(selected, target));
            else host.Ingress.Submit(Kind, PayloadFor(selected, target));
        }
        /// <summary>
        /// If the UI check throws, the pointer counts as over UI, so no press starts and nothing
        /// fires.
        /// </summary>
        private bool OverUi(Vector2 pos) { try { return uiCapture != null && uiCapture.IsPointerOverUi(pos); } catch { return true; } }
    }

    /// <summary>Server-authored world markers. Prefabs are optional; deterministic primitive stand-ins are labelled.</summary>
    public sealed class WorldMarkers : MonoBehaviour
    {
        public const int MaxCrates = 64;
        /// <summary>
        /// Live crate objects keyed by crate id, carried across snapshots so existing objects are
        /// moved rather than recreated.
        /// </summary>
        private readonly Dictionary<long, GameObject> crates = new Dictionary<long, GameObject>();
        /// <summary>
        /// Crate ids accepted in the current sync; anything in crates but not here is released.
        /// </summary>
        private readonly HashSet<long> seen = new HashSet<long>();
        private readonly List<long> scratch = new List<long>();
        private GameObject creditsPrefab, repairPrefab, beaconPrefab, beacon;
        private Material fallbackMaterial;
        private ViewProjection lastView;
        private Vector3 beaconBase;

        public int CrateCount { get { return crates.Count; } }
        public bool BeaconVisible { get { return beacon != null && beacon.activeSelf; } }
        public string CrateProvenance { get { return creditsPrefab != null && repairPrefab != null ? "prefab" : "primitive-fallback"; } }

        public void Configure(GameObject creditsCrate, GameObject repairCrate, GameObject targetingBeacon, Material template)
        {
            creditsPrefab = creditsCrate; repairPrefab = repairCrate; beaconPrefab = targetingBeacon;
            if (fallbackMaterial == null)
            {
                // The URP Lit shader is looked up only when no template is given; if neither
                // exists, fallback cubes keep the primitive's default material.
                Shader fallbackShader = template != null ? null : Shader.Find("Universal Render Pipeline/Lit");
                fallbackMaterial = template != null ? new Material(template) : fallbackShader != null ? new Material(fallbackShader) : null;
                // The material is created once per component, kept out of saved scenes, and
                // destroyed in OnDestroy.
                if (fallbackMaterial != null) { fallbackMaterial.name = "M3Markers (owned)"; fallbackMaterial.hideFlags = HideFlags.DontSave; }
            }
        }

        public void SyncCrates(ViewProjection view)
        {
            // Passing the same projection object again is ignored, so calling this every frame
            // only does work when a new snapshot arrives.
            if (view == null || ReferenceEquals(view, lastView)) return; // one snapshot epoch, no churn
            lastView = view; seen.Clear();
            if (view.Crates != null)
                foreach (ViewCrateDto dto in view.Crates)
                {
                    if (dto == null) continue;
                    // Non-finite positions and crates past the first 64 are skipped; because they
                    // never enter seen, any object already shown for them is released below.
                    if (!dto.Position.IsFinite || seen.Count >= MaxCrates) continue;
                    // A repeated id reuses the same object and is counted once.
                    seen.Add(dto.Id);
                    GameObject go;
                    // Objects destroyed elsewhere compare equal to null under Unity and are
                    // recreated.
                    if (!crates.TryGetValue(dto.Id, out go) || go == null)
                    {
                        go = Create(dto.Kind == CrateKind.Repair ? repairPrefab : creditsPrefab, "Crate_" + dto.Kind + "_" + dto.Id, dto.Kind == CrateKind.Repair ? new Color(0.3f, 0.8f, 1f) : new Color(1f, 0.85f, 0.3f), new Vector3(3f, 3f, 3f));
                        crates[dto.Id] = go;
                    }
                    // Y is clamped so crates never sit below ground.
                    go.transform.localPosition = new Vector3((float)dto.Position.X, (float)Math.Max(0.0, dto.Position.Y), (float)dto.Position.Z);
                }
            scratch.Clear();
            // Ids to drop are gathered first because the dictionary cannot be modified while its
            // keys are enumerated.
            foreach (long id in crates.Keys) if (!seen.Contains(id)) scratch.Add(id);
            foreach (long id in scratch) { Release(crates[id]); crates.Remove(id); }
        }
        public void SetBeacon(WorldPosition? position)
        {
            // Hiding keeps the beacon object for reuse; only ResetMatchLifecycle destroys it.
            if (position == null || !position.Value.IsFinite) { if (beacon != null && beacon.activeSelf) beacon.SetActive(false); return; }
            if (beacon == null) beacon = Create(beaconPrefab, "TrainingBeacon", new Color(1f, 0.8f, 0.2f), new Vector3(2f, 12f, 2f));
            if (!beacon.activeSelf) beacon.SetActive(true);
            // Only X and Z are kept; Update adds the bobbing height.
            beaconBase = new Vector3((float)position.Value.X, 0f, (float)position.Value.Z);
        }
        /// <summary>
        /// Bobs between 0.4 and 1.6 above the base, about 0.48 cycles per second, on unscaled time
        /// so it keeps moving when the time scale is 0.
        /// </summary>
        private void Update() { if (beacon != null && beacon.activeSelf) beacon.transform.localPosition = beaconBase + new Vector3(0f, 1.0f + Mathf.Sin(Time.unscaledTime * 3f) * 0.6f, 0f); }
        /// <summary>
        /// Destroys every crate and the beacon and forgets the last view, so the next SyncCrates
        /// rebuilds from scratch.
        /// </summary>
        public void ResetMatchLifecycle()
        {
            foreach (GameObject go in crates.Values) Release(go);
            crates.Clear(); seen.Clear(); lastView = null;
            if (beacon != null) { Release(beacon); beacon = null; }
        }
        private GameObject Create(GameObject prefab, string name, Color color, Vector3 fallbackSize)
        {
            GameObject go;
            if (prefab != null) go = Instantiate(prefab, transform, false);
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Collider collider = go.GetComponent<Collider>(); if (collider != null) Destroy(collider);
                go.transform.SetParent(transform, false); go.transform.localScale = fallbackSize;
                Renderer renderer = go.GetComponent<Renderer>();
                if (renderer != null && fallbackMaterial != null)
                {
                    // All fallback cubes share one material; colour comes from a property block
                    // set under both _BaseColor and _Color, so either naming convention picks it
                    // up.
                    renderer.sharedMaterial = fallbackMaterial;
                    MaterialPropertyBlock block = new MaterialPropertyBlock();
                    block.SetColor("_BaseColor", color); block.SetColor("_Color", color); renderer.SetPropertyBlock(block);
                }
            }
            go.name = name; return go;
        }
        /// <summary>
        /// Deactivates first because Destroy only takes effect at frame end; outside play mode,
        /// DestroyImmediate is used instead.
        /// </summary>
        private static void Release(GameObject go) { if (go == null) return; if (Application.isPlaying) { go.SetActive(false); UnityEngine.Object.Destroy(go); } else UnityEngine.Object.DestroyImmediate(go); }
        /// <summary>
        /// Releases all markers, then the material this component created.
        /// </summary>
        private void OnDestroy()
        {
            ResetMatchLifecycle();
            if (fallbackMaterial != null) { if (Application.isPlaying) Destroy(fallbackMaterial); else DestroyImmediate(fallbackMaterial); fallbackMaterial = null; }
        }
    }
}
