using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The construction grid in the sidebar, below the production panel's header: one button per
    /// buildable with name, cost, build time and power, styled by its state. Clicking an
    /// available entry arms its placement; the armed entry is highlighted.
    /// </summary>
    public sealed class BuildPanel : HudPanel
    {
        private sealed class Row
        {
            public Button Button;
            public Image Icon;
            public string DefinitionId;
        }

        private readonly List<Row> rows = new List<Row>();
        private IHudBuildMenuView menu;
        private IHudEconomyView economy;
        private Action<string> onPlace;
        private Func<string, string, Sprite> iconResolver;
        private string armed;
        private bool collapsed;
        private float topInset = 48f;
        private RectTransform grid;

        protected override int SortingOrder { get { return 11; } }

        public void Bind(IHudBuildMenuView buildMenu, Action<string> place)
        {
            menu = buildMenu;
            onPlace = place;
        }

        public void SetEconomyView(IHudEconomyView view) { economy = view; }

        /// <summary>Icons resolve as (kind "building", definition id); a null sprite shows none.</summary>
        public void SetIconResolver(Func<string, string, Sprite> resolve) { iconResolver = resolve; }

        /// <summary>The definition whose placement is armed, or null for none.</summary>
        public void SetPlacementActive(string armedDefinitionId) { armed = armedDefinitionId; }

        public void SetSidebarCollapsed(bool value)
        {
            collapsed = value;
            MenuKit.SetActive(grid, !collapsed);
        }

        /// <summary>The grid starts this far below the top of the sidebar (the production header).</summary>
        public void SetTopInset(float inset)
        {
            topInset = Mathf.Max(0f, inset);
            Relayout();
        }

        public void ResetMatchLifecycle()
        {
            armed = null;
            foreach (Row row in rows) MenuKit.SetActive(row.Button, false);
        }

        /// <summary>
        /// The state an entry is shown and clicked with: a closed menu locks every entry, and an
        /// available entry the live credits do not cover reads as insufficient funds.
        /// </summary>
        public static BuildAvailabilityState ShownState(IHudBuildEntry entry, bool menuAvailable, IHudEconomyView economy)
        {
            if (entry == null || !menuAvailable) return BuildAvailabilityState.Unavailable;
            if (entry.State == BuildAvailabilityState.Available && economy != null && economy.IsAvailable && economy.Credits < entry.Cost)
                return BuildAvailabilityState.InsufficientFunds;
            return entry.State;
        }

        /// <summary>"Power Plant\n$400 · 8s · +100"; train rows carry no power and omit it.</summary>
        public static string EntryCaption(IHudBuildEntry entry)
        {
            string power = entry.Power > 0d ? " · +" + EconomyHud.Whole(entry.Power)
                : entry.Power < 0d ? " · " + EconomyHud.Whole(entry.Power) : string.Empty;
            return entry.DisplayName + "\n$" + EconomyHud.Whole(entry.Cost) + " · " + EconomyHud.Whole(entry.BuildTime) + "s" + power;
        }

        /// <summary>The fill for an entry: armed, available, too expensive or locked.</summary>
        public static Color EntryColor(BuildAvailabilityState state, bool armedEntry)
        {
            if (armedEntry) return MenuKit.AccentColor;
            switch (state)
            {
                case BuildAvailabilityState.Available: return MenuKit.ButtonColor;
                case BuildAvailabilityState.InsufficientFunds: return MenuKit.WarningColor * 0.8f;
                default: return MenuKit.DisabledColor;
            }
        }

        protected override void Build()
        {
            grid = MenuKit.Rect("Grid", Root);
        }

        protected override void Relayout()
        {
            if (grid == null) return;
            float width = HudSidebarLayout.SidebarWidth(TouchLayout);
            MenuKit.Place(grid, new Vector2(1f, 1f), new Vector2(-8f, -topInset), new Vector2(width, 0f));
            for (int i = 0; i < rows.Count; i++) PlaceRow(rows[i], i);
        }

        private void PlaceRow(Row row, int index)
        {
            PlaceCell((RectTransform)row.Button.transform, index, 0f);
            HitAreaUtil.ApplyMinimum((RectTransform)row.Button.transform, 44f);
        }

        protected override void Refresh()
        {
            IReadOnlyList<IHudBuildEntry> entries = null;
            bool available = false;
            try { available = menu != null && menu.IsAvailable; entries = menu != null ? menu.Entries : null; }
            catch { entries = null; }
            int count = entries == null ? 0 : entries.Count;
            for (int i = 0; i < count; i++)
            {
                IHudBuildEntry entry = entries[i];
                Row row = i < rows.Count ? rows[i] : AddRow();
                row.DefinitionId = entry.DefinitionId;
                BuildAvailabilityState state = ShownState(entry, available, economy);
                bool isArmed = armed != null && string.Equals(armed, entry.DefinitionId, StringComparison.Ordinal);
                MenuKit.Style(row.Button, EntryCaption(entry), EntryColor(state, isArmed), state == BuildAvailabilityState.Available);
                Sprite icon = iconResolver != null ? iconResolver("building", entry.DefinitionId) : null;
                if (row.Icon.sprite != icon) row.Icon.sprite = icon;
                MenuKit.SetActive(row.Icon, icon != null);
                MenuKit.SetActive(row.Button, true);
            }
            for (int i = count; i < rows.Count; i++) MenuKit.SetActive(rows[i].Button, false);
        }

        private Row AddRow()
        {
            Row row = new Row();
            row.Button = MenuKit.Button("Build_" + rows.Count, grid, string.Empty, LabelFont, TouchLayout ? 12 : 11, () => Click(row));
            row.Icon = MenuKit.Box("Icon", row.Button.transform, Color.white);
            row.Icon.raycastTarget = false;
            row.Icon.preserveAspect = true;
            MenuKit.Place(row.Icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(4f, 0f), new Vector2(28f, 28f));
            rows.Add(row);
            PlaceRow(row, rows.Count - 1);
            return row;
        }

        private void Click(Row row)
        {
            if (onPlace == null || menu == null || row.DefinitionId == null) return;
            ClickEntry(menu.Entries, menu.IsAvailable, economy, row.DefinitionId, onPlace);
        }

        /// <summary>The state is read again at click time, so a click on an entry that just locked does nothing.</summary>
        internal static void ClickEntry(IReadOnlyList<IHudBuildEntry> entries, bool menuAvailable, IHudEconomyView economy, string definitionId, Action<string> act)
        {
            foreach (IHudBuildEntry entry in entries)
                if (string.Equals(entry.DefinitionId, definitionId, StringComparison.Ordinal))
                {
                    if (ShownState(entry, menuAvailable, economy) == BuildAvailabilityState.Available) act(entry.DefinitionId);
                    return;
                }
        }
    }
}
