/*
 * These tests cover the HUD side panels and the minimap coordinate mapping, using small fakes for
 * the HUD view interfaces. Panel and Click are internal so UiMenuTests can use them too. Panel
 * gives each test a new panel after resetting the EngineLoop. Frame calls HudPanel's non-public
 * Update through reflection, so a test refreshes one panel without running a whole engine frame.
 * Buttons keep the state of the last refresh, so whether a test calls Frame between a change and a
 * click decides what the click sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuariRen.Core;
using QuariRen.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QuariRen.Tests
{
    public class UiTests
    {
        /// <summary>
        /// A fake economy whose credits and availability tests change between checks. Storage and
        /// energy stay fixed.
        /// </summary>
        sealed class Economy : IHudEconomyView
        {
            public bool IsAvailable { get; set; } = true;
            public double Credits { get; set; }
            public double MaxStorage => 5000;
            public double EnergyProduced => 100;
            public double EnergyConsumed => 20;
        }

        /// <summary>
        /// One Rows list backs both build and train entries, so the same fake can be bound as both
        /// menus of the production panel.
        /// </summary>
        sealed class Menu : IHudBuildMenuView, IHudTrainMenuView, IHudProductionView
        {
            public bool IsAvailable { get; set; } = true;
            public List<IHudBuildEntry> Rows = new List<IHudBuildEntry>();
            public List<IHudProductionItem> Queue = new List<IHudProductionItem>();
            public IReadOnlyList<IHudBuildEntry> Entries => Rows;
            public IReadOnlyList<IHudBuildEntry> TrainEntries => Rows;
            public IReadOnlyList<IHudProductionItem> QueueItems => Queue;
            public long ActiveBuildingId => 7;
        }

        sealed class Item : IHudProductionItem
        {
            public string UnitId { get; set; }
            public string DisplayName { get; set; }
            public float Progress { get; set; }
            public bool IsBlocked { get; set; }
            public int QueueIndex { get; set; }
        }

        // A panel alone in a fresh scene.
        internal static T Panel<T>() where T : Component
        {
            EngineLoop.Reset();
            return new GameObject(typeof(T).Name).AddComponent<T>();
        }

        // One frame of the panel's own refresh, without running every behaviour in the process.
        static void Frame(HudPanel panel) =>
            typeof(HudPanel).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, null);

        internal static Button Click(Component panel, string caption)
        {
            // Only active buttons are searched, and the first caption containing the text wins.
            // Captions such as "Humvee\n" therefore tell an entry button apart from the queue row
            // "2. Humvee". The button is returned so callers can check whether it was
            // interactable.
            Button button = panel.GetComponentsInChildren<Button>(false).First(b => MenuKit.Caption(b).text.Contains(caption));
            button.onClick.Invoke();
            return button;
        }

        [Fact]
        public void BuildEntryStateDecidesWhatIsShownAndWhatAClickPlaces()
        {
            var economy = new Economy { Credits = 500 };
            var plant = new HudBuildEntry("PowerPlant", "Power Plant", 400, BuildAvailabilityState.Available, 8, 100);
            var barracks = new HudBuildEntry("Barracks", "Barracks", 300, BuildAvailabilityState.Unavailable, 10, -20);
            // ShownState is Unavailable when the flag is false, and the entry's own Unavailable
            // wins over the flag. Credits equal to the cost (400) are enough, while 399 gives
            // InsufficientFunds. If the economy is not available, credits are not checked.
            Assert.Equal(BuildAvailabilityState.Unavailable, BuildPanel.ShownState(plant, false, economy));
            Assert.Equal(BuildAvailabilityState.Available, BuildPanel.ShownState(plant, true, economy));
            Assert.Equal(BuildAvailabilityState.Unavailable, BuildPanel.ShownState(barracks, true, economy));
            Assert.Equal(BuildAvailabilityState.Available, BuildPanel.ShownState(plant, true, new Economy { Credits = 400 }));
            Assert.Equal(BuildAvailabilityState.InsufficientFunds, BuildPanel.ShownState(plant, true, new Economy { Credits = 399 }));
            Assert.Equal(BuildAvailabilityState.Available, BuildPanel.ShownState(plant, true, new Economy { Credits = 0, IsAvailable = false }));
            // The caption shows the entry's power with its sign: +100 for the plant, -20 for the
            // barracks.
            Assert.Contains("+100", BuildPanel.EntryCaption(plant));
            Assert.Contains("-20", BuildPanel.EntryCaption(barracks));

            var placed = new List<string>();
            var menu = new Menu { Rows = { plant, barracks } };
            BuildPanel panel = Panel<BuildPanel>();
            panel.Bind(menu, placed.Add);
            panel.SetEconomyView(economy);
            // One refresh sets each button's interactable state from ShownState before the clicks
            // check it.
            Frame(panel);
            Assert.True(Click(panel, "Power Plant").interactable);
            Assert.False(Click(panel, "Barracks").interactable);
            economy.Credits = 100;
            // No refresh runs after credits drop to 100, so the button still has its state from
            // the last refresh and the click places PowerPlant.
            Click(panel, "Power Plant");
            Assert.Equal(new[] { "PowerPlant" }, placed);
        }

        [Fact]
        public void ProductionPanelFollowsTheSelectedProducerAndActsOnWhatItShows()
        {
            ProductionPanel panel = Panel<ProductionPanel>();
            var tabs = new List<HudSidebarTab>();
            panel.SetTabChangedHandler(tabs.Add);
            // Selecting a Barracks switches to its tab. After the manual switch to Construction,
            // neither reselecting the same Barracks nor selecting a PowerPlant moves the tab, but
            // a WarFactory switches to Vehicles. The handler records only these three changes.
            panel.NotifySelectedBuilding("Barracks", 7);
            Assert.Equal(HudSidebarTab.Infantry, panel.ActiveTab);
            panel.SelectTab(HudSidebarTab.Construction);
            panel.NotifySelectedBuilding("Barracks", 7);
            panel.NotifySelectedBuilding("PowerPlant", 8);
            Assert.Equal(HudSidebarTab.Construction, panel.ActiveTab);
            panel.NotifySelectedBuilding("WarFactory", 9);
            Assert.Equal(new[] { HudSidebarTab.Infantry, HudSidebarTab.Construction, HudSidebarTab.Vehicles }, tabs);
            Assert.Null(HudProductionTabs.ProducerFor(HudSidebarTab.Construction));
            Assert.Equal("Barracks", HudProductionTabs.ProducerFor(HudSidebarTab.Infantry));

            var economy = new Economy { Credits = 500 };
            var menu = new Menu { Rows = { new HudBuildEntry("Humvee", "Humvee", 400, BuildAvailabilityState.Available, 6, 0),
                                           new HudBuildEntry("HeavyTank", "Heavy Tank", 900, BuildAvailabilityState.Available, 12, 0) } };
            // The Humvee queue row has index 2 and progress 0.45, which appears in its caption as
            // "2. Humvee" with "45%".
            var queued = new Item { UnitId = "Humvee", DisplayName = "Humvee", Progress = 0.45f, QueueIndex = 2 };
            menu.Queue.Add(new Item { UnitId = "HeavyTank", DisplayName = "Heavy Tank", QueueIndex = 1 });
            menu.Queue.Add(queued);
            var produced = new List<string>();
            var cancelled = new List<(int, string)>();
            panel.Bind(menu, menu, produced.Add, (index, unit) => cancelled.Add((index, unit)));
            panel.SetEconomyView(economy);
            var key = new EntityKey("m", EntityKind.Building, 9);
            HudSelectedBuildingView selected = new HudSelectedBuildingView(key, "WarFactory", "Vehicle Factory", true, false, 0.5, 1000, 450, true);
            var sold = new List<EntityKey>();
            var repaired = new List<EntityKey>();
            panel.BindBuildingActions(() => selected, sold.Add, repaired.Add);
            // With a selected building bound, one refresh makes room above the content, so the top
            // inset grows.
            float bare = panel.ContentTopInset;
            Frame(panel);
            Assert.True(panel.ContentTopInset > bare);

            Click(panel, "Humvee\n");
            // The Heavy Tank costs 900 against 500 credits, so only the Humvee click produces.
            Click(panel, "Heavy Tank\n");
            Assert.Equal(new[] { "Humvee" }, produced);
            Assert.Contains("45%", Click(panel, "2. Humvee").GetComponentInChildren<Text>().text);
            queued.UnitId = "MediumTank";   // the pooled row is rewritten before the next refresh
            Click(panel, "2. Humvee");
            // Both cancels report (2, "Humvee") because no refresh ran between them.
            Assert.Equal(new[] { (2, "Humvee"), (2, "Humvee") }, cancelled);

            Click(panel, "SELL");
            Assert.Equal(new[] { key }, sold);
            Assert.Empty(repaired);
            // The repair button's caption includes the repair cost, 450. This click is accepted at
            // 500 credits.
            Click(panel, "REPAIR (450)");
            economy.Credits = 449;
            Frame(panel);
            // After a refresh with 449 credits the repair button is disabled, and the click adds
            // nothing to repaired.
            Assert.False(Click(panel, "REPAIR (450)").interactable);
            Assert.Equal(new[] { key }, repaired);
        }

        [Fact]
        public void MinimapClickMapsTheScreenPointOntoTheMap()
        {
            // The minimap is 200 px square starting at (8, 8), over a 768 by 384 map. The point
            // (108, 58) is (100, 50) inside the square, which is 0.5 and 0.25 of each side. That
            // gives x = 0.5 × 768 = 384 and z = 0.25 × 384 = 96.
            var minimap = new Rect(8, 8, 200, 200);
            Assert.True(MinimapPanel.TryScreenToWorld(new Vector2(108, 58), minimap, 768, 384, out WorldPosition world));
            Assert.Equal(new WorldPosition(384, 0, 96), world);
            Assert.True(MinimapPanel.TryScreenToWorld(new Vector2(8, 8), minimap, 768, 384, out world));
            Assert.Equal(new WorldPosition(0, 0, 0), world);
            // x = 209 lies past the right edge at 208, and a map width of 0 cannot be mapped, so
            // both calls fail.
            Assert.False(MinimapPanel.TryScreenToWorld(new Vector2(209, 58), minimap, 768, 384, out _));
            Assert.False(MinimapPanel.TryScreenToWorld(new Vector2(108, 58), minimap, 0, 384, out _));
            Assert.Equal(new Vector2(100, 50), MinimapPanel.WorldToMinimap(384, 96, 200, 768, 384));
            // Points outside the map are clamped to the minimap's edges: x 900 gives 200 and z -5
            // gives 0.
            Assert.Equal(new Vector2(200, 0), MinimapPanel.WorldToMinimap(900, -5, 200, 768, 384));
        }
    }
}
