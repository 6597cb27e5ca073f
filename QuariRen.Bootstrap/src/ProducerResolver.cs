using System;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Hosting;
using QuariRen.UI;

namespace QuariRen.Bootstrap
{
    /// <summary>"A produce command always names an exact own built producer". The
    /// bootstrap resolves one producer from the host's own buildings per request: a
    /// selected own built producer of the tab's type, else the lowest-id own built
    /// producer of the tab's type. A selection of another type never produces.</summary>
    public sealed class ProducerResolver
    {
        private readonly LocalMatchHost host;
        private readonly Func<EntityKey?> selected;
        private readonly Func<HudSidebarTab> tab;

        public ProducerResolver(LocalMatchHost host, Func<EntityKey?> selectedOwnBuilding, Func<HudSidebarTab> activeTab)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            selected = selectedOwnBuilding;
            tab = activeTab;
        }

        public EntityKey? Resolve()
        {
            try
            {
            // Only a live match resolves a producer.
            if (host.Phase != MatchPhase.Running)
            {
                return null;
            }
            // If the tab callback is missing or throws, the Construction tab is used.
            HudSidebarTab activeTab; try { activeTab = tab == null ? HudSidebarTab.Construction : tab(); } catch { activeTab = HudSidebarTab.Construction; }
            string wanted = HudProductionTabs.ProducerFor(activeTab);
            // If the selection callback is missing or throws, there is no selection and the
            // lowest-id rule applies.
            EntityKey? selectedKey; try { selectedKey = selected?.Invoke(); } catch { selectedKey = null; }
            // One pass in host order: the selected own built producer wins only when
            // its type matches the active tab, else the lowest-id own built producer of
            // that type.
            BuildingSnapshot first = null;
            foreach (BuildingSnapshot building in host.GetOwnBuildings())
            {
                if (!building.IsBuilt)
                {
                    continue;
                }
                // Only buildings of the active tab's producer type qualify.
                if (wanted != null
                    && !string.Equals(building.DefinitionId, wanted, StringComparison.Ordinal))
                {
                    continue;
                }
                // A selected building wins only when its definition lists at least one product.
                // Otherwise it still competes by id.
                if (selectedKey.HasValue
                    && building.Key.Equals(selectedKey.Value)
                    && CanProduce(building.DefinitionId))
                {
                    return building.Key;
                }
                if (wanted != null)
                {
                    // The lowest Key.Id wins regardless of host order. Equal ids keep the earlier
                    // building.
                    if (first != null && building.Key.Id >= first.Key.Id)
                    {
                        continue;
                    }
                    first = building;
                }
            }
            return first?.Key;
            }
            catch
            {
                // A failing host is treated as not live and never affects the caller.
                return null;
            }
        }

        public static bool CanProduce(string buildingId)
        {
            // A building counts as a producer only when its definition exists and its CanProduce
            // list is non-empty.
            return buildingId != null && BuildingDefinitions.TryGet(buildingId, out BuildingDefinition d)
                && d != null && d.CanProduce != null && d.CanProduce.Count > 0;
        }
    }
}
