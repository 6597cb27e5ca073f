/*
 * Draws the sidebar every frame from view interfaces and callbacks supplied through the Bind and
 * Set methods. Build creates the fixed parts once, Relayout positions them for the current width,
 * and Refresh restyles the tabs and the building card. On a unit tab, Refresh also fills the train
 * grid and the queue list. Train and queue buttons are pooled: they are created on demand, never
 * destroyed, and hidden beyond the current count. trainIds and queueShown record what each visible
 * slot stood for at the last refresh, so a click maps to what was shown. Tab and collapse changes
 * are reported outward only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using UnityEngine;
using UnityEngine.UI;

namespace QuariRen.UI
{
    /// <summary>
    /// The right sidebar: the tabs (construction, then one per producer), the selected-building
    /// card with sell and repair, and on a unit tab the train grid and the producer's queue.
    /// The build panel sits below the header on the construction tab (ContentTopInset).
    /// </summary>
    public sealed class ProductionPanel : HudPanel
    {
        /// <summary>
        /// The order here sets each tab button's index and its left-to-right position.
        /// </summary>
        private static readonly HudSidebarTab[] Tabs = { HudSidebarTab.Construction, HudSidebarTab.Infantry, HudSidebarTab.Vehicles, HudSidebarTab.Aircraft };

        private readonly Button[] tabButtons = new Button[Tabs.Length];
        /// <summary>
        /// Pooled train buttons; button i pairs with trainIds[i], which is rebuilt on each refresh.
        /// </summary>
        private readonly List<Button> trainButtons = new List<Button>();
        private readonly List<string> trainIds = new List<string>();
        /// <summary>
        /// queueShown[i] holds the (queue index, unit id) pair behind queueButtons[i].
        /// </summary>
        private readonly List<Button> queueButtons = new List<Button>();
        private readonly List<KeyValuePair<int, string>> queueShown = new List<KeyValuePair<int, string>>();
        private IHudProductionView production;
        private IHudTrainMenuView train;
        private IHudEconomyView economy;
        private Action<string> produceUnit;
        private Action<int, string> cancelQueueItem;
        private Func<HudSelectedBuildingView> selectedBuilding;
        private Action<EntityKey> onSell;
        private Action<EntityKey> onRepair;
        private Func<string, string, Sprite> iconResolver;
        private Action<HudSidebarTab> tabChanged;
        private Action<bool> collapsedChanged;
        private HudSidebarTab activeTab = HudSidebarTab.Construction;
        private bool collapsed;
        /// <summary>
        /// The last building id passed to NotifySelectedBuilding; 0 means none.
        /// </summary>
        private long notifiedBuilding;
        private RectTransform content;
        private Button collapseButton;
        private Image card;
        private Text cardText;
        private Button sellButton;
        private Button repairButton;
        private Text queueTitle;

        public HudSidebarTab ActiveTab { get { return activeTab; } }
        public bool SidebarCollapsed { get { return collapsed; } }

        /// <summary>How far below the sidebar's top the build grid starts: the tab row, plus the building card while one shows.</summary>
        public float ContentTopInset
        {
            // Example with RowHeight 30: 8 + 30 + 4 = 42 without the card, and 42 + 58 + 4 = 104
            // with it.
            get { return 8f + RowHeight + 4f + (card != null && card.gameObject.activeSelf ? CardHeight + 4f : 0f); }
        }

        private float CardHeight { get { return 28f + RowHeight; } }

        protected override int SortingOrder { get { return 11; } }

        /// <summary>produceUnit gets the unit id; cancelQueueItem gets (one-based queue index, unit id).</summary>
        public void Bind(IHudProductionView productionView, IHudTrainMenuView trainMenu, Action<string> produce, Action<int, string> cancel)
        {
            production = productionView;
            train = trainMenu;
            produceUnit = produce;
            cancelQueueItem = cancel;
        }

        public void BindBuildingActions(Func<HudSelectedBuildingView> selected, Action<EntityKey> sell, Action<EntityKey> repair)
        {
            selectedBuilding = selected;
            onSell = sell;
            onRepair = repair;
        }

        public void SetEconomyView(IHudEconomyView view) { economy = view; }

        /// <summary>Icons resolve as (kind "unit", unit id).</summary>
        public void SetIconResolver(Func<string, string, Sprite> resolve) { iconResolver = resolve; }

        public void SetTabChangedHandler(Action<HudSidebarTab> handler) { tabChanged = handler; }

        public void SetSidebarCollapsedHandler(Action<bool> handler) { collapsedChanged = handler; }

        /// <summary>Raises the tab handler only when the tab actually changes.</summary>
        public void SelectTab(HudSidebarTab tab)
        {
            if (tab == activeTab) return;
            activeTab = tab;
            tabChanged?.Invoke(tab);
        }

        /// <summary>
        /// Called every frame with the selected own building, (null, 0) for none. A newly
        /// selected producer switches to its unit tab, so its queue and train menu show.
        /// </summary>
        public void NotifySelectedBuilding(string definitionId, long buildingId)
        {
            // Dedupes by building id, so a manual tab switch sticks while the same building stays
            // selected. Recording 0 on deselect means reselecting that building later switches the
            // tab again. A definition with no tab leaves the active tab unchanged.
            if (buildingId == notifiedBuilding) return;
            notifiedBuilding = buildingId;
            if (buildingId == 0) return;
            HudSidebarTab? tab = HudProductionTabs.TabFor(definitionId);
            if (tab.HasValue) SelectTab(tab.Value);
        }

        public void ResetMatchLifecycle()
        {
            // Buttons are hidden rather than destroyed, so the pools carry into the next match;
            // the active tab and collapsed state are kept.
            notifiedBuilding = 0;
            queueShown.Clear();
            trainIds.Clear();
            foreach (Button b in trainButtons) MenuKit.SetActive(b, false);
            foreach (Button b in queueButtons) MenuKit.SetActive(b, false);
            MenuKit.SetActive(card, false);
        }

        private void SetCollapsed(bool value)
        {
            if (collapsed == value) return;
            collapsed = value;
            // Only the content is hidden; the collapse button lives on Root, so it stays
            // reachable.
            MenuKit.SetActive(content, !collapsed);
            collapsedChanged?.Invoke(collapsed);
        }

        protected override void Build()
        {
            content = MenuKit.Rect("Sidebar", Root);
            for (int i = 0; i < Tabs.Length; i++)
            {
                // Copied to a local so each button's lambda captures its own tab rather than the
                // loop variable.
                HudSidebarTab tab = Tabs[i];
                tabButtons[i] = MenuKit.Button("Tab_" + tab, content, HudProductionTabs.Caption(tab), LabelFont, 10, () => SelectTab(tab));
            }
            collapseButton = MenuKit.Button("Collapse", Root, "▶", LabelFont, 14, () => SetCollapsed(!collapsed));
            card = MenuKit.Box("BuildingCard", content, MenuKit.WindowColor);
            cardText = MenuKit.Label("Name", card.transform, BodyFont, 12, MenuKit.TextColor, TextAnchor.MiddleLeft);
            sellButton = MenuKit.Button("Sell", card.transform, LocaleAdapter.Get("sell"), LabelFont, 11, () => Act(true));
            repairButton = MenuKit.Button("Repair", card.transform, LocaleAdapter.Get("repair"), LabelFont, 11, () => Act(false));
            card.gameObject.SetActive(false);
            queueTitle = MenuKit.Label("QueueTitle", content, BodyFont, 12, MenuKit.MutedTextColor, TextAnchor.MiddleLeft);
        }

        protected override void Relayout()
        {
            float width = HudSidebarLayout.SidebarWidth(TouchLayout), row = RowHeight;
            MenuKit.Place(content, new Vector2(1f, 1f), new Vector2(-8f, -8f), new Vector2(width, 0f));
            // Four tabs share the width minus three 2-unit gaps. For example, width 200 gives 48.5
            // per tab at x 0, 50.5, 101 and 151.5.
            float tabWidth = (width - 3 * 2f) / Tabs.Length;
            for (int i = 0; i < tabButtons.Length; i++)
                MenuKit.Place((RectTransform)tabButtons[i].transform, new Vector2(0f, 1f), new Vector2(i * (tabWidth + 2f), 0f), new Vector2(tabWidth, row));
            // Sits just left of the sidebar: 8 from the edge, past the sidebar's width, plus a
            // 4-unit gap.
            MenuKit.Place((RectTransform)collapseButton.transform, new Vector2(1f, 1f), new Vector2(-8f - width - 4f, -8f), new Vector2(28f, row));
            // Requests a hit area of at least 44 around the 28-wide collapse button.
            HitAreaUtil.ApplyMinimum((RectTransform)collapseButton.transform, 44f);
            // The card sits directly under the tab row, matching the row + 4 part of
            // ContentTopInset.
            MenuKit.Place(card.rectTransform, new Vector2(0f, 1f), new Vector2(0f, -(row + 4f)), new Vector2(width, CardHeight));
            MenuKit.Place(cardText.rectTransform, new Vector2(0f, 1f), new Vector2(6f, 0f), new Vector2(width - 12f, 28f));
            MenuKit.Place((RectTransform)sellButton.transform, new Vector2(0f, 0f), new Vector2(4f, 0f), new Vector2(width * 0.5f - 6f, row));
            MenuKit.Place((RectTransform)repairButton.transform, new Vector2(1f, 0f), new Vector2(-4f, 0f), new Vector2(width * 0.5f - 6f, row));
            // Only existing train buttons are placed here; RefreshTrain places new ones when it
            // creates them.
            for (int i = 0; i < trainButtons.Count; i++) PlaceTrain(trainButtons[i], i);
        }

        /// <summary>
        /// ContentTopInset is measured from the sidebar's top, but content is already placed 8
        /// below Root's top, so those 8 units are taken back out for positions inside content.
        /// </summary>
        private float UnitContentTop { get { return ContentTopInset - 8f; } }

        private void PlaceTrain(Button button, int index) { PlaceCell((RectTransform)button.transform, index, UnitContentTop); }

        protected override void Refresh()
        {
            for (int i = 0; i < Tabs.Length; i++)
                MenuKit.Style(tabButtons[i], HudProductionTabs.Caption(Tabs[i]), Tabs[i] == activeTab ? MenuKit.AccentColor : MenuKit.ButtonColor, true);
            MenuKit.SetText(MenuKit.Caption(collapseButton), collapsed ? "◀" : "▶");
            RefreshCard();
            bool unitTab = activeTab != HudSidebarTab.Construction;
            // The construction tab yields counts of zero, which hide every pooled train and queue
            // button.
            int trained = unitTab ? RefreshTrain() : 0;
            for (int i = trained; i < trainButtons.Count; i++) MenuKit.SetActive(trainButtons[i], false);
            int queued = unitTab ? RefreshQueue(trained) : 0;
            for (int i = queued; i < queueButtons.Count; i++) MenuKit.SetActive(queueButtons[i], false);
            // The queue heading shows only on a unit tab with at least one item.
            MenuKit.SetActive(queueTitle, unitTab && queued > 0);
        }

        private void RefreshCard()
        {
            HudSelectedBuildingView view = Read(selectedBuilding);
            bool show = view != null;
            // Captured before SetActive, so a change in visibility can be detected.
            bool wasShown = card.gameObject.activeSelf;
            MenuKit.SetActive(card, show);
            // The train grid follows the card's height, so it moves when the card appears or goes.
            if (wasShown != show) for (int i = 0; i < trainButtons.Count; i++) PlaceTrain(trainButtons[i], i);
            if (!show) return;
            MenuKit.SetText(cardText, view.DisplayName + "  " + SelectionPanel.Percent(view.HealthFraction)
                + (view.IsRepairing ? "  · " + LocaleAdapter.Get("repair") : string.Empty));
            MenuKit.Style(sellButton, LocaleAdapter.Get("sell"), view.CanSell ? MenuKit.ButtonColor : MenuKit.DisabledColor, view.CanSell);
            // The caption shows the repair cost whenever the building is repairable. The button is
            // enabled only when CanRepair also finds enough credits.
            bool canRepair = CanRepair(view, economy);
            MenuKit.Style(repairButton, view.CanRepair ? LocaleAdapter.Format("repairCost", EconomyHud.Whole(view.RepairCost)) : LocaleAdapter.Get("repair"),
                canRepair ? MenuKit.ButtonColor : MenuKit.DisabledColor, canRepair);
        }

        /// <summary>Repair needs a repairable building and, when the economy is known, the credits for it.</summary>
        public static bool CanRepair(HudSelectedBuildingView view, IHudEconomyView economy)
        {
            if (view == null || !view.CanRepair) return false;
            // A null economy skips the credit check, while an economy that is present but
            // unavailable refuses. For example, 300 credits against a cost of 450 gives false.
            return economy == null || (economy.IsAvailable && economy.Credits >= view.RepairCost);
        }

        private int RefreshTrain()
        {
            IReadOnlyList<IHudBuildEntry> entries = null;
            bool available = false;
            // Any exception from the view is treated as an empty menu, so the grid hides instead
            // of the exception escaping Refresh.
            try { available = train != null && train.IsAvailable; entries = available ? train.TrainEntries : null; }
            catch { entries = null; }
            int count = entries == null ? 0 : entries.Count;
            trainIds.Clear();
            for (int i = 0; i < count; i++)
            {
                IHudBuildEntry entry = entries[i];
                // The pool grows only when the list is longer than it has been before. The index
                // is copied for the click lambda, and the new button is placed at once because
                // Relayout only places buttons that already exist.
                if (trainButtons.Count <= i)
                {
                    int index = i;
                    trainButtons.Add(MenuKit.Button("Train_" + i, content, string.Empty, LabelFont, TouchLayout ? 12 : 11, () => Train(index)));
                    PlaceTrain(trainButtons[i], i);
                }
                trainIds.Add(entry.DefinitionId);
                // Only the Available state makes the button clickable; other states are shown with
                // EntryColor's colour but cannot be pressed.
                BuildAvailabilityState state = BuildPanel.ShownState(entry, available, economy);
                MenuKit.Style(trainButtons[i], BuildPanel.EntryCaption(entry), BuildPanel.EntryColor(state, false), state == BuildAvailabilityState.Available);
                Image image = trainButtons[i].GetComponent<Image>();
                Sprite icon = iconResolver != null ? iconResolver("unit", entry.DefinitionId) : null;
                // The sprite is replaced only by a non-null, different icon; a missing icon keeps
                // whatever sprite the button already had.
                if (icon != null && image.sprite != icon) image.sprite = icon;
                MenuKit.SetActive(trainButtons[i], true);
            }
            return count;
        }

        private int RefreshQueue(int trained)
        {
            IReadOnlyList<IHudProductionItem> items = null;
            // As in RefreshTrain, an exception from the view yields no items.
            try { items = production != null && production.IsAvailable ? production.QueueItems : null; }
            catch { items = null; }
            queueShown.Clear();
            int count = items == null ? 0 : items.Count;
            // The queue starts below the train grid, counted as two cells per row. For example, 5
            // entries give (5 + 1) / 2 = 3 rows of CellHeight + 4. With no entries, it starts at
            // UnitContentTop.
            float top = UnitContentTop + ((trained + 1) / 2) * (CellHeight + 4f);
            float width = HudSidebarLayout.SidebarWidth(TouchLayout);
            MenuKit.SetText(queueTitle, LocaleAdapter.Get("queue"));
            MenuKit.Place(queueTitle.rectTransform, new Vector2(0f, 1f), new Vector2(2f, -top), new Vector2(width, 18f));
            for (int i = 0; i < count; i++)
            {
                IHudProductionItem item = items[i];
                if (queueButtons.Count <= i)
                {
                    int index = i;
                    queueButtons.Add(MenuKit.Button("Queue_" + i, content, string.Empty, LabelFont, 11, () => Cancel(index)));
                }
                // The pooled rows are rewritten on the next refresh, so what a click cancels is copied now.
                queueShown.Add(new KeyValuePair<int, string>(item.QueueIndex, item.UnitId));
                // Rows start 20 below the queue heading and step down RowHeight + 2 each.
                MenuKit.Place((RectTransform)queueButtons[i].transform, new Vector2(0f, 1f), new Vector2(0f, -top - 20f - i * (RowHeight + 2f)), new Vector2(width, RowHeight));
                // Blocked items are greyed but stay clickable, so they can still be cancelled.
                MenuKit.Style(queueButtons[i], QueueCaption(item), item.IsBlocked ? MenuKit.DisabledColor : MenuKit.ButtonColor, true);
                MenuKit.SetActive(queueButtons[i], true);
            }
            return count;
        }

        /// <summary>"1. Minigunner 45%", or the ready marker for a finished item held back by capacity.</summary>
        public static string QueueCaption(IHudProductionItem item)
        {
            // Progress is clamped to 0..1 and rounded, so 0.456 shows as 46%.
            string state = item.IsBlocked ? LocaleAdapter.Get("ready") : Mathf.RoundToInt(Mathf.Clamp01(item.Progress) * 100f) + "%";
            return item.QueueIndex + ". " + item.DisplayName + "  " + state + "  ✖";
        }

        /// <summary>The building is read again at click time, so the action goes to what is selected now.</summary>
        private void Act(bool sell)
        {
            HudSelectedBuildingView view = Read(selectedBuilding);
            Action<EntityKey> action = sell ? onSell : onRepair;
            if (view == null || action == null) return;
            if (sell ? view.CanSell : CanRepair(view, economy)) action(view.Key);
        }

        private void Train(int index)
        {
            // The index can point past trainIds when the button is a pool slot beyond the current
            // list.
            if (produceUnit == null || train == null || index >= trainIds.Count) return;
            // Entries and availability are read again at click time, so ClickEntry decides against
            // the current menu state for the id shown.
            BuildPanel.ClickEntry(train.TrainEntries, train.IsAvailable, economy, trainIds[index], produceUnit);
        }

        private void Cancel(int index)
        {
            if (cancelQueueItem == null || index >= queueShown.Count) return;
            // Uses the pair copied during the last refresh, not the live queue.
            cancelQueueItem(queueShown[index].Key, queueShown[index].Value);
        }
    }
}
