using System;
using QuariRen.Definitions;

namespace QuariRen.UI
{
    /// <summary>Which producer building each sidebar tab trains from.</summary>
    public static class HudProductionTabs
    {
        private static readonly HudSidebarTab[] UnitTabs = { HudSidebarTab.Infantry, HudSidebarTab.Vehicles, HudSidebarTab.Aircraft };

        /// <summary>
        /// The producer building id for a unit tab; null for the construction tab, which means no
        /// type filter (only a selected producer qualifies).
        /// </summary>
        public static string ProducerFor(HudSidebarTab tab)
        {
            switch (tab)
            {
                case HudSidebarTab.Infantry: return "Barracks";
                case HudSidebarTab.Vehicles: return "WarFactory";
                case HudSidebarTab.Aircraft: return "Airfield";
                default: return null;
            }
        }

        /// <summary>The unit tab a producer building trains for, or null for any other building.</summary>
        public static HudSidebarTab? TabFor(string buildingId)
        {
            foreach (HudSidebarTab tab in UnitTabs)
                if (string.Equals(ProducerFor(tab), buildingId, StringComparison.Ordinal)) return tab;
            return null;
        }

        /// <summary>Tab caption: BUILD, or the producer's display name.</summary>
        public static string Caption(HudSidebarTab tab)
        {
            string producer = ProducerFor(tab);
            BuildingDefinition definition;
            if (producer != null && BuildingDefinitions.TryGet(producer, out definition) && definition != null)
                return definition.DisplayName;
            return LocaleAdapter.Get("build");
        }
    }
}
