/*
 * Shows a card for the current selection and turns button presses and hotkeys into submitted
 * commands. Every command starts from OwnSelected, which checks SelectionState's units against the
 * current ViewProjection and keeps only alive units of the local owner, so stale or foreign keys
 * are dropped. SubmitUnits and RequestUnload then limit each unit list to 30 ids and call the
 * submit delegate. Refresh rebuilds the card and button visibility from the same filter. The card
 * is hidden in build mode and when nothing own and no existing building is selected. Relayout
 * centres the card in the width left between the minimap and sidebar reservations.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Input;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The bottom-centre selection card: the selected own units by type (or the selected
    /// building), a transport's passengers and an ability's timer, and the unit commands Stop,
    /// Scatter, Stance, Unload, Ability and Possess. The hotkey intents call the same Request*
    /// methods, which report whether a command was issued.
    /// </summary>
    public sealed class SelectionPanel : HudPanel
    {
        /// <summary>
        /// stanceIndex points into this cycle. The Stance button advances to the next entry and
        /// wraps, so Standground goes back to Aggressive.
        /// </summary>
        private static readonly UnitStance[] StanceCycle = { UnitStance.Aggressive, UnitStance.Hold, UnitStance.Standground };

        private Func<ViewProjection> view;
        private SelectionState selection;
        private Action<CommandKind, CommandPayload> submit;
        private IHudSelectionHostView host;
        private bool buildMode;
        /// <summary>
        /// These defaults apply until SetBottomReservations is called.
        /// </summary>
        private float leftReserve = 216f, rightReserve = 256f;
        /// <summary>
        /// This index only records the last requested stance for the caption; it is not read back
        /// from the units.
        /// </summary>
        private int stanceIndex;
        private Image card;
        private Text summary;
        private Button stop, scatter, stance, unload, ability, possess;

        /// <summary>
        /// The Possess button appears only when this is set and exactly one own unit is selected.
        /// </summary>
        public Action<EntityKey> OnRequestPossession { get; set; }

        /// <summary>True while the card is on screen, so the action bar can sit above it.</summary>
        public bool IsPanelShown { get { return Visible && card != null && card.gameObject.activeSelf; } }

        protected override int SortingOrder { get { return 10; } }

        public void Bind(Func<ViewProjection> currentView, SelectionState selectionState, Action<CommandKind, CommandPayload> submitCommand)
        {
            view = currentView;
            selection = selectionState;
            submit = submitCommand;
        }

        public void SetHostView(IHudSelectionHostView hostView) { host = hostView; }

        /// <summary>While a placement or target is armed the card gives way to it.</summary>
        public void SetBuildModeActive(bool active) { buildMode = active; }

        /// <summary>Canvas widths taken by the minimap (left) and the sidebar (right).</summary>
        public void SetBottomReservations(float left, float right)
        {
            leftReserve = left;
            rightReserve = right;
            // The reservations feed into Relayout, so the card is re-placed at once.
            Relayout();
        }

        public void ResetMatchLifecycle()
        {
            // Resets the stance caption to Aggressive and hides the card.
            stanceIndex = 0;
            MenuKit.SetActive(card, false);
        }

        public bool RequestStop() { return SubmitUnits(CommandKind.Stop, ids => CommandPayload.Units(ids), null); }

        public bool RequestScatter() { return SubmitUnits(CommandKind.Scatter, ids => CommandPayload.Units(ids), null); }

        public bool RequestStance(UnitStance unitStance)
        {
            int index = Array.IndexOf(StanceCycle, unitStance);
            // A stance outside the cycle is still sent but leaves the caption index unchanged.
            if (index >= 0) stanceIndex = index;
            return SubmitUnits(CommandKind.SetStance, ids => CommandPayload.UnitsStance(ids, unitStance), null);
        }

        /// <summary>Ability goes to the selected own units whose definition has one; the ability name is left to the unit.</summary>
        public bool RequestAbility()
        {
            // The filter drops units whose definition is unknown or has no ability. If none
            // remain, nothing is sent and the result is false.
            return SubmitUnits(CommandKind.UseUnitAbility, ids => CommandPayload.UnitsAbility(ids, null), d => d.Ability != null);
        }

        /// <summary>
        /// One unload per selected own transport, and one exit for the selected units that stand
        /// garrisoned in a structure; true when any was sent.
        /// </summary>
        public bool RequestUnload()
        {
            if (submit == null) return false;
            bool any = false;
            List<long> garrisoned = new List<long>();
            foreach (ViewEntityDto entity in OwnSelected())
            {
                // A payload carries at most 30 units.
                if (entity.IsGarrisoned) { if (garrisoned.Count < 30) garrisoned.Add(entity.Key.Id); continue; }
                UnitDefinition definition;
                // Units with an unknown definition and units that are not transports are skipped.
                if (!UnitDefinitions.TryGet(entity.DefinitionId, out definition) || definition == null || !(definition.IsTransport ?? false)) continue;
                // Each transport gets its own UnloadTransport command, so this path has no 30-unit
                // limit.
                submit(CommandKind.UnloadTransport, CommandPayload.Entity(entity.Key));
                any = true;
            }
            // All garrisoned units share one ExitStructure payload. For example, 2 transports and
            // 3 garrisoned units make three submits and return true.
            if (garrisoned.Count == 0) return any;
            submit(CommandKind.ExitStructure, CommandPayload.Units(garrisoned.ToArray()));
            return true;
        }

        private bool SubmitUnits(CommandKind kind, Func<long[], CommandPayload> payload, Func<UnitDefinition, bool> filter)
        {
            // Returns false without sending anything while submit is unbound.
            if (submit == null) return false;
            List<long> ids = new List<long>();
            foreach (ViewEntityDto entity in OwnSelected())
            {
                UnitDefinition definition;
                // A null filter lets every own unit through. Otherwise, units with an unknown
                // definition or a failing filter are skipped.
                if (filter != null && (!UnitDefinitions.TryGet(entity.DefinitionId, out definition) || definition == null || !filter(definition))) continue;
                // A payload carries at most 30 units.
                if (ids.Count < 30) ids.Add(entity.Key.Id);
            }
            // If no unit passes, nothing is submitted and the result is false.
            if (ids.Count == 0) return false;
            submit(kind, payload(ids.ToArray()));
            return true;
        }

        /// <summary>
        /// The selected units that are alive in the current view and owned by the local player;
        /// with no host view or no local owner nothing counts as own.
        /// </summary>
        private List<ViewEntityDto> OwnSelected()
        {
            List<ViewEntityDto> own = new List<ViewEntityDto>();
            ViewProjection current = Read(view);
            long owner;
            // Without a local owner the list is empty, so every Request* method returns false and
            // the card can only show a building.
            if (current == null || selection == null || host == null || !host.TryGetLocalOwner(out owner)) return own;
            foreach (EntityKey key in selection.SelectedUnits)
            {
                ViewEntityDto entity = Find(current, key);
                // Selected units that are dead or owned by someone else are skipped.
                if (entity != null && entity.IsAlive && entity.Owner == owner) own.Add(entity);
            }
            return own;
        }

        /// <summary>
        /// Scans the entity list once per key, so OwnSelected costs selected × entities, and
        /// Refresh pays this on each call.
        /// </summary>
        private static ViewEntityDto Find(ViewProjection current, EntityKey key)
        {
            if (current.Entities == null) return null;
            foreach (ViewEntityDto entity in current.Entities)
                if (entity != null && entity.Key.Equals(key)) return entity;
            return null;
        }

        protected override void Build()
        {
            card = MenuKit.Box("Card", Root, MenuKit.WindowColor);
            summary = MenuKit.Label("Summary", card.transform, BodyFont, 12, MenuKit.TextColor, TextAnchor.UpperLeft);
            stop = MenuKit.Button("Stop", card.transform, string.Empty, LabelFont, 11, () => RequestStop());
            MenuKit.Localize(MenuKit.Caption(stop), () => LocaleAdapter.Get("act_stop"));
            scatter = MenuKit.Button("Scatter", card.transform, string.Empty, LabelFont, 11, () => RequestScatter());
            MenuKit.Localize(MenuKit.Caption(scatter), () => LocaleAdapter.Get("act_scatter"));
            // This caption is set only once here; Refresh replaces it with the current stance.
            stance = MenuKit.Button("Stance", card.transform, LocaleAdapter.Get("act_stance"), LabelFont, 11,
                () => RequestStance(StanceCycle[(stanceIndex + 1) % StanceCycle.Length]));
            unload = MenuKit.Button("Unload", card.transform, string.Empty, LabelFont, 11, () => RequestUnload());
            MenuKit.Localize(MenuKit.Caption(unload), () => LocaleAdapter.Get("unloadBtn"));
            // This starting caption is replaced by Refresh, which picks turbo or sprint text by
            // ability kind.
            ability = MenuKit.Button("Ability", card.transform, LocaleAdapter.Get("sprintBtn"), LabelFont, 11, () => RequestAbility());
            possess = MenuKit.Button("Possess", card.transform, string.Empty, LabelFont, 11, Possess);
            MenuKit.Localize(MenuKit.Caption(possess), () => LocaleAdapter.Get("act_possess"));
            card.gameObject.SetActive(false);
        }

        protected override void Relayout()
        {
            if (card == null) return;
            float row = RowHeight;
            // The free width is the screen width divided by the canvas scale, minus both
            // reservations, and never less than 240. For example, 1920 px at scale 1 with the
            // defaults gives 1448, a width of 480 and x = 216 + 484 = 700.
            float free = Mathf.Max(240f, Screen.width / HudResponsiveLayout.CanvasScale - leftReserve - rightReserve);
            float width = Mathf.Min(free - 8f, 480f);
            MenuKit.Place(card.rectTransform, new Vector2(0f, 0f), new Vector2(leftReserve + (free - width) * 0.5f, 8f),
                new Vector2(width, HudResponsiveLayout.SelectionCardHeight));
            MenuKit.Place(summary.rectTransform, new Vector2(0f, 1f), new Vector2(8f, -6f), new Vector2(width - 16f, HudResponsiveLayout.SelectionCardHeight - row - 16f));
            Button[] buttons = { stop, scatter, stance, unload, ability, possess };
            // Six buttons share the width minus 8, with 4-unit gaps between them. For example, a
            // width of 480 gives (480 - 8 - 20) / 6 ≈ 75.3 each.
            float buttonWidth = (width - 8f - (buttons.Length - 1) * 4f) / buttons.Length;
            for (int i = 0; i < buttons.Length; i++)
            {
                MenuKit.Place((RectTransform)buttons[i].transform, new Vector2(0f, 0f), new Vector2(4f + i * (buttonWidth + 4f), 4f), new Vector2(buttonWidth, row));
                // Each button goes to ApplyMinimum with 44 after it is placed, so that call sees
                // the final rect.
                HitAreaUtil.ApplyMinimum((RectTransform)buttons[i].transform, 44f);
            }
        }

        protected override void Refresh()
        {
            List<ViewEntityDto> own = OwnSelected();
            ViewProjection current = Read(view);
            EntityKey? building = selection != null ? selection.SelectedBuilding : null;
            ViewEntityDto buildingEntity = building.HasValue && current != null ? Find(current, building.Value) : null;
            // Own units take priority; a selected building is shown only when no own unit is
            // selected.
            bool show = !buildMode && (own.Count > 0 || buildingEntity != null);
            MenuKit.SetActive(card, show);
            if (!show) return;
            // The building line is its display name and health percent.
            MenuKit.SetText(summary, own.Count > 0 ? UnitSummary(own, current) : NameOf(buildingEntity.DefinitionId) + "  " + Percent(buildingEntity.HealthFraction));
            bool units = own.Count > 0;
            bool transport = false, hasAbility = false;
            UnitAbilityKind kind = UnitAbilityKind.Sprint;
            foreach (ViewEntityDto entity in own)
            {
                // A unit garrisoned in a structure is unloaded too: RequestUnload sends its exit.
                transport |= entity.IsGarrisoned;
                UnitDefinition definition;
                if (!UnitDefinitions.TryGet(entity.DefinitionId, out definition) || definition == null) continue;
                transport |= definition.IsTransport ?? false;
                // The ability caption follows the first own unit in selection order whose
                // definition has an ability, so a mixed selection shows only that one kind.
                if (definition.Ability != null && !hasAbility) { hasAbility = true; kind = definition.Ability.Name; }
            }
            MenuKit.SetActive(stop, units);
            MenuKit.SetActive(scatter, units);
            MenuKit.SetActive(stance, units);
            MenuKit.SetText(MenuKit.Caption(stance), LocaleAdapter.Get("act_stance") + ": " + StanceCycle[stanceIndex]);
            MenuKit.SetActive(unload, transport);
            MenuKit.SetActive(ability, hasAbility);
            MenuKit.SetText(MenuKit.Caption(ability), LocaleAdapter.Get(kind == UnitAbilityKind.TurboEscape ? "turboBtn" : "sprintBtn"));
            MenuKit.SetActive(possess, own.Count == 1 && OnRequestPossession != null);
        }

        /// <summary>"2× Minigunner  1× Humvee", then a single unit's passengers and ability timer.</summary>
        private string UnitSummary(List<ViewEntityDto> own, ViewProjection current)
        {
            // Ordinal sorting lists groups in a fixed order whatever the selection order. Groups
            // are keyed by display name, so definitions that share a name merge into one group.
            SortedDictionary<string, int> groups = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (ViewEntityDto entity in own)
            {
                string name = NameOf(entity.DefinitionId);
                int n;
                groups.TryGetValue(name, out n);
                groups[name] = n + 1;
            }
            StringBuilder sb = new StringBuilder();
            sb.Append(LocaleAdapter.Get("selected")).Append(": ").Append(own.Count).Append('\n');
            foreach (KeyValuePair<string, int> group in groups) sb.Append(group.Value).Append("× ").Append(group.Key).Append("  ");
            // Health, passengers and ability timers appear only for exactly one unit, and only
            // with a host view.
            if (own.Count != 1 || host == null) return sb.ToString();
            ViewEntityDto unit = own[0];
            sb.Append(Percent(unit.HealthFraction));
            TransportSnapshot transport;
            if (host.TryGetTransport(unit.Key, out transport) && transport != null)
                sb.Append('\n').Append(LocaleAdapter.Format("passengers", transport.Passengers.Count, transport.Capacity));
            UnitAbilitySnapshot snapshot;
            if (host.TryGetUnitAbility(unit.Key, out snapshot) && snapshot != null && current != null)
            {
                double now = current.ServerTime;
                // Active time takes precedence over cooldown, and seconds are rounded up: 2.1 s
                // left shows as 3. When both times have passed, no timer line is added.
                if (snapshot.ActiveUntil > now) sb.Append('\n').Append(LocaleAdapter.Format("abilityActive", (int)Math.Ceiling(snapshot.ActiveUntil - now)));
                else if (snapshot.ReadyAt > now) sb.Append('\n').Append(LocaleAdapter.Format("abilityCooldown", (int)Math.Ceiling(snapshot.ReadyAt - now)));
            }
            return sb.ToString();
        }

        private void Possess()
        {
            List<ViewEntityDto> own = OwnSelected();
            // The one-unit rule is checked again at click time, since the selection can change
            // between refreshes.
            if (own.Count == 1) OnRequestPossession?.Invoke(own[0].Key);
        }

        internal static string NameOf(string definitionId)
        {
            UnitDefinition unit;
            // The lookup tries units first, then buildings, then falls back to the raw id, or
            // empty text for null.
            if (UnitDefinitions.TryGet(definitionId, out unit) && unit != null) return unit.DisplayName;
            BuildingDefinition building;
            if (BuildingDefinitions.TryGet(definitionId, out building) && building != null) return building.DisplayName;
            return definitionId ?? string.Empty;
        }

        internal static string Percent(double fraction)
        {
            // NaN and infinity count as full health. The value is then clamped, so 0.456 shows
            // 46%, 1.2 shows 100% and -0.1 shows 0%.
            if (double.IsNaN(fraction) || double.IsInfinity(fraction)) fraction = 1d;
            return Mathf.RoundToInt((float)Math.Max(0d, Math.Min(1d, fraction)) * 100f) + "%";
        }
    }
}
