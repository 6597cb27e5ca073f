/*
 * Adapts LocalMatchHost to the HUD's view and action interfaces. Each view caches rows and
 * rebuilds them in Refresh from host reads; its properties return whatever the last Refresh
 * stored. Any exception during a refresh is caught, and the view then reports itself unavailable.
 * The build menu creates its rows once from the human faction's catalog and afterwards updates
 * only their State. The production and train views reuse pooled row objects, so rows handed out
 * earlier are overwritten by the next Refresh. The result and refusal views read straight through
 * to the host, and HostActionIngress checks ids and match phase before arming placement or
 * submitting commands.
 */
#nullable enable

using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Hosting;
using QuariRen.UI;

namespace QuariRen.Bootstrap
{
    // Host-only IHudEconomyView. A missing host snapshot is unavailable display state.
    public sealed class HostEconomyView : IHudEconomyView
    {
        readonly LocalMatchHost host;
        /// <summary>
        /// Null until the first successful Refresh and again after a failed one; while it is null
        /// every figure reads as 0.
        /// </summary>
        PlayerEconomySnapshot snapshot;

        public HostEconomyView(LocalMatchHost host) { this.host = host ?? throw new ArgumentNullException("host"); }

        public bool IsAvailable { get { return snapshot != null; } }
        public double Credits { get { return snapshot?.Credits ?? 0.0; } }
        public double MaxStorage { get { return snapshot?.MaxStorage ?? 0.0; } }
        public double EnergyProduced { get { return snapshot?.EnergyProduced ?? 0.0; } }
        public double EnergyConsumed { get { return snapshot?.EnergyConsumed ?? 0.0; } }

        public void Refresh()
        {
            // A host read that throws clears the snapshot, so an old snapshot is not shown as
            // current.
            try { snapshot = host.GetEconomy(); }
            catch { snapshot = null; }
        }
    }

    // Host-only buildable subset. Data is immutable strings/scalars; no selection,
    // click, or simulation authority here.
    public sealed class HostBuildEntry : IHudBuildEntry
    {
        /// <summary>
        /// Setters are internal, so only the adapters here fill rows; the HUD sees values it cannot
        /// change.
        /// </summary>
        public string DefinitionId { get; internal set; }
        public string DisplayName { get; internal set; }
        public double Cost { get; internal set; }
        public BuildAvailabilityState State { get; internal set; }
        public double BuildTime { get; internal set; }
        public double Power { get; internal set; }
    }

    public sealed class HostBuildMenuView : IHudBuildMenuView
    {
        readonly LocalMatchHost host;
        bool available;
        readonly List<HostBuildEntry> entries = new List<HostBuildEntry>();
        /// <summary>
        /// Definition ids of the player's finished buildings, rebuilt on each Refresh and compared
        /// ordinally against prerequisite ids.
        /// </summary>
        readonly HashSet<string> completed = new HashSet<string>(StringComparer.Ordinal);

        public HostBuildMenuView(LocalMatchHost host)
        {
            this.host = host ?? throw new ArgumentNullException("host");
            Faction faction = host.HumanFaction; // stable for host lifetime
            // Rows are fixed here, one per player-placeable building in BuildingDefinitions.All
            // order, using the faction's variant of each definition. They start Unavailable, and
            // display names use the locale current at construction.
            foreach (BuildingDefinition def in BuildingDefinitions.All)
            {
                if (!IsPlayerPlaceable(def)) continue;
                BuildingDefinition d = FactionCatalog.Building(faction, def.Id);
                entries.Add(new HostBuildEntry {
                    DefinitionId = d.Id,
                    DisplayName = FactionCatalog.DisplayName(faction, d.Id, UiRo()),
                    Cost = d.Cost,
                    State = BuildAvailabilityState.Unavailable,
                    BuildTime = d.BuildTime,
                    Power = HudBuildEntry.PowerOf(d)
                });
            }
        }

        // LocaleAdapter is safe in a plain (tool/test) UnityEngine.CoreModule context; guard anyway.
        internal static bool UiRo()
        {
            // True only when the current UI locale is Ro; any exception falls back to the non-Ro
            // name.
            try { return LocaleAdapter.CurrentLocale == UiLocale.Ro; } catch { return false; }
        }

        // The construction yard and neutral placements are non-player.
        public static bool IsPlayerPlaceable(BuildingDefinition def)
        {
            // A null definition, the construction yard, and anything whose prerequisite is the
            // neutral marker are not placeable.
            return def != null
                && !string.Equals(def.Id, "ConstructionYard", StringComparison.Ordinal)
                && !string.Equals(def.Prerequisite, "__neutral__", StringComparison.Ordinal);
        }

        public bool IsAvailable { get { return available; } }
        public IReadOnlyList<IHudBuildEntry> Entries { get { return entries; } }

        // Any host-read failure leaves the menu unavailable, never a crash and never a mutation.
        public void Refresh()
        {
            // Cleared first, so both the not-running path and a throw leave the menu unavailable.
            available = false;
            try
            {
                // Outside Running, every row is marked Unavailable and the menu stays unavailable.
                if (host.Phase != MatchPhase.Running) { SetAll(BuildAvailabilityState.Unavailable); return; }
                completed.Clear();
                var own = host.GetOwnBuildings();
                for (int i = 0; i < own.Count; i++)
                    if (own[i].IsBuilt) completed.Add(own[i].DefinitionId);
                PlayerEconomySnapshot economy = host.GetEconomy();
                // A missing economy snapshot counts as 0 credits, which makes every positive-cost
                // row InsufficientFunds.
                double credits = economy != null ? economy.Credits : 0.0;
                // Without a completed construction yard nothing is buildable, even when the
                // sandbox unlocks tech.
                bool cy = completed.Contains("ConstructionYard");
                bool unlockTech = SandboxUnlocksTech(host);
                for (int i = 0; i < entries.Count; i++)
                {
                    HostBuildEntry e = entries[i];
                    BuildingDefinition d = FactionCatalog.Building(host.HumanFaction, e.DefinitionId);
                    // Example: with a built yard and a prerequisite that is not yet completed, the
                    // row is Unavailable unless tech is unlocked. Once prerequisites pass, 500
                    // credits against a cost of 800 gives InsufficientFunds, and credits equal to
                    // the cost give Available.
                    bool prereqOk = cy && (unlockTech || string.IsNullOrEmpty(d.Prerequisite) || completed.Contains(d.Prerequisite));
                    e.State = !prereqOk ? BuildAvailabilityState.Unavailable
                        : credits < d.Cost ? BuildAvailabilityState.InsufficientFunds
                        : BuildAvailabilityState.Available;
                }
                available = true;
            }
            catch { SetAll(BuildAvailabilityState.Unavailable); }
        }

        void SetAll(BuildAvailabilityState state)
        {
            for (int i = 0; i < entries.Count; i++) entries[i].State = state;
        }

        // Host/local policy helper. It obtains no mutable sandbox authority by itself.
        internal static bool SandboxUnlocksTech(LocalMatchHost host)
        {
            try
            {
                LocalSandboxControl sandbox = host.Sandbox;
                // True only when the host has a sandbox that reports itself current and whose
                // options enable UnlockTech; any exception counts as false.
                SandboxOptionsDefinition options = sandbox != null && sandbox.IsCurrent ? sandbox.GetOptions() : null;
                return options != null && options.UnlockTech;
            }
            catch { return false; }
        }
    }

    // Host-only queue rows. Every field is a value copy of immutable or read-only host data.
    public sealed class HostProductionItem : IHudProductionItem
    {
        public string UnitId { get; internal set; }
        public string DisplayName { get; internal set; }
        public float Progress { get; internal set; }
        public bool IsBlocked { get; internal set; }
        /// <summary>
        /// 1-based position in the queue, the same range that IsValidCancel accepts.
        /// </summary>
        public int QueueIndex { get; internal set; }
    }

    public sealed class HostProductionView : IHudProductionView
    {
        readonly LocalMatchHost host;
        /// <summary>
        /// May be null. A callback that throws is treated as having no selection.
        /// </summary>
        readonly Func<EntityKey?> selectedBuilding;
        /// <summary>
        /// items is a pool of row objects that only grows; exposed is rebuilt each Refresh from the
        /// first pool rows.
        /// </summary>
        readonly List<HostProductionItem> items = new List<HostProductionItem>();
        readonly List<IHudProductionItem> exposed = new List<IHudProductionItem>();

        public HostProductionView(LocalMatchHost host, Func<EntityKey?> selectedBuilding)
        {
            this.host = host ?? throw new ArgumentNullException("host");
            this.selectedBuilding = selectedBuilding;
        }

        public bool IsAvailable { get; private set; }
        public long ActiveBuildingId { get; private set; }
        public IReadOnlyList<IHudProductionItem> QueueItems { get { return exposed; } }

        public void Refresh()
        {
            IsAvailable = false;
            ActiveBuildingId = 0;
            exposed.Clear();
            try
            {
                IReadOnlyList<ProductionQueueSnapshot> queues = host.GetProductionQueues();
                EntityKey? selected = null;
                try { selected = selectedBuilding == null ? null : selectedBuilding(); } catch { selected = null; }
                ProductionQueueSnapshot q = null;
                // With a selection, only the queue whose building key equals it is used. Without
                // one, the first queue holding any items is used. For example, with queues [A
                // empty, B two items, C one item], no selection shows B and selecting C shows C.
                for (int i = 0; i < queues.Count; i++)
                {
                    ProductionQueueSnapshot candidate = queues[i];
                    if (selected.HasValue && candidate.BuildingKey.Equals(selected.Value)) { q = candidate; break; }
                    if (q == null && !selected.HasValue && candidate.Items.Count > 0) q = candidate;
                }
                // A selection that matches no queue also ends here, with no rows and an
                // ActiveBuildingId of 0.
                if (q == null) { IsAvailable = true; return; } // no selection among queues is a true (empty) state
                ActiveBuildingId = q.BuildingKey.Id;
                // At most 16384 rows are copied from one queue.
                for (int i = 0; i < q.Items.Count && i < 16384; i++)
                {
                    ProductionItemSnapshot s = q.Items[i];
                    if (items.Count <= i) items.Add(new HostProductionItem());
                    HostProductionItem row = items[i];
                    row.UnitId = s.UnitType;
                    UnitDefinition def;
                    // Known unit types get the faction display name; unknown types show their raw
                    // id.
                    row.DisplayName = UnitDefinitions.TryGet(s.UnitType, out def) && def != null
                        ? FactionCatalog.DisplayName(host.HumanFaction, s.UnitType, HostBuildMenuView.UiRo()) : s.UnitType;
                    // Non-finite progress shows as 0, and finite values are clamped to 0..1, so
                    // 1.3 shows as 1 and -0.2 as 0.
                    double p = CoreLimits.Finite(s.ProgressFraction) ? Math.Max(0, Math.Min(1, s.ProgressFraction)) : 0.0;
                    row.Progress = (float)p;
                    row.IsBlocked = s.BlockedByCapacity;
                    row.QueueIndex = i + 1;
                    exposed.Add(row);
                }
                IsAvailable = true;
            }
            catch { IsAvailable = false; exposed.Clear(); }
        }
    }

    // Reuses HostBuildEntry for unit entries; these are production candidates, not placement buildables.
    public sealed class HostTrainMenuView : IHudTrainMenuView
    {
        readonly LocalMatchHost host;
        readonly Func<EntityKey?> selectedBuilding;
        /// <summary>
        /// Pool that only grows; a row object handed out earlier may later describe a different
        /// unit.
        /// </summary>
        readonly List<HostBuildEntry> pool = new List<HostBuildEntry>();
        readonly List<IHudBuildEntry> exposed = new List<IHudBuildEntry>();
        readonly HashSet<string> completed = new HashSet<string>(StringComparer.Ordinal);

        public HostTrainMenuView(LocalMatchHost host, Func<EntityKey?> selectedBuilding)
        {
            this.host = host ?? throw new ArgumentNullException("host");
            this.selectedBuilding = selectedBuilding;
        }

        public bool IsAvailable { get; private set; }
        public long ActiveBuildingId { get; private set; }
        public IReadOnlyList<IHudBuildEntry> TrainEntries { get { return exposed; } }

        public void Refresh()
        {
            IsAvailable = false;
            ActiveBuildingId = 0;
            exposed.Clear(); // train rows are not element-updated (HostBuildEntry may be reused from pool)
            completed.Clear();
            try
            {
                // Each early return leaves the view unavailable with no rows and an
                // ActiveBuildingId of 0: the match is not running, nothing is selected, the
                // selection is not an own built building, or the building produces nothing.
                if (host.Phase != MatchPhase.Running) return;
                EntityKey? selected = null;
                try { selected = selectedBuilding == null ? null : selectedBuilding(); } catch { selected = null; }
                if (!selected.HasValue) return;
                BuildingSnapshot chosen = null;
                IReadOnlyList<BuildingSnapshot> own = host.GetOwnBuildings();
                // One pass both collects completed building ids for tech checks and finds the
                // selected building among the player's own.
                for (int i = 0; i < own.Count; i++)
                {
                    if (own[i].IsBuilt) completed.Add(own[i].DefinitionId);
                    if (own[i].Key.Equals(selected.Value)) chosen = own[i];
                }
                if (chosen == null || !chosen.IsBuilt) return;
                BuildingDefinition bdef;
                // The producible list comes from the generic building definition; each unit is
                // then resolved through the faction catalog, and units the faction lacks are
                // skipped.
                if (!BuildingDefinitions.TryGet(chosen.DefinitionId, out bdef) || bdef?.CanProduce == null || bdef.CanProduce.Count == 0) return;
                PlayerEconomySnapshot economy = host.GetEconomy();
                double credits = economy != null ? economy.Credits : 0.0;
                int pc = 0;
                IReadOnlyList<string> can = bdef.CanProduce;
                for (int k = 0; k < can.Count; k++)
                {
                    string unitId = can[k];
                    UnitDefinition u;
                    if (!FactionCatalog.TryUnit(host.HumanFaction, unitId, out u) || u == null) continue;
                    if (pool.Count <= pc) pool.Add(new HostBuildEntry());
                    HostBuildEntry e = pool[pc++];
                    e.DefinitionId = unitId;
                    e.DisplayName = FactionCatalog.DisplayName(host.HumanFaction, unitId, HostBuildMenuView.UiRo());
                    e.Cost = u.Cost;
                    e.BuildTime = u.BuildTime;
                    e.Power = 0; // train rows carry no power display
                    // A unit is allowed when the sandbox unlocks tech, when it has no tech entry
                    // or an empty ProducedAt, or when a completed own building has that ProducedAt
                    // id. The sandbox check is repeated for each unit.
                    bool allowed = HostBuildMenuView.SandboxUnlocksTech(host)
                        || !TechDefinitions.TryGetUnit(unitId, out UnitTechDefinition unitTech)
                        || unitTech == null || string.IsNullOrEmpty(unitTech.ProducedAt) || completed.Contains(unitTech.ProducedAt);
                    // The funds check uses >=, so a cost equal to the credits is Available; a
                    // missing economy counts as 0 credits.
                    e.State = !allowed ? BuildAvailabilityState.Unavailable : credits >= u.Cost ? BuildAvailabilityState.Available : BuildAvailabilityState.InsufficientFunds;
                    exposed.Add(e);
                }
                ActiveBuildingId = chosen.Key.Id;
                IsAvailable = true;
            }
            catch { IsAvailable = false; exposed.Clear(); }
        }
    }

    // Host-only refusal ingress. No message string is ever read.
    public sealed class HostRefusalFeed : IHudRefusalFeed
    {
        readonly LocalMatchHost host;
        public HostRefusalFeed(LocalMatchHost host) { this.host = host ?? throw new ArgumentNullException("host"); }
        public bool TryPollRefusal(out SafeRefusal refusal, out CommandKind commandKind)
        {
            // Passes the host's refusal and command kind through unchanged.
            return host.TryPollRefusal(out refusal, out commandKind);
        }
    }

    // Read-through view of the host's match result and restart availability.
    public sealed class HostMatchResultView : IMatchResultView
    {
        readonly LocalMatchHost host;
        public HostMatchResultView(LocalMatchHost host) { this.host = host ?? throw new ArgumentNullException("host"); }

        public MatchOutcome Outcome
        {
            get
            {
                // Any host outcome other than Victory, Defeat or Draw reads as None.
                switch (host.Outcome)
                {
                    case LocalMatchOutcome.Victory: return MatchOutcome.Victory;
                    case LocalMatchOutcome.Defeat: return MatchOutcome.Defeat;
                    case LocalMatchOutcome.Draw: return MatchOutcome.Draw;
                    default: return MatchOutcome.None;
                }
            }
        }

        public bool CanRestart { get { return host.CanRestart; } }
        /// <summary>
        /// This adapter reports itself as the host unconditionally.
        /// </summary>
        public bool IsHost { get { return true; } }
        // 0: no Team1/Team2 winner is reported.
        public int WinnerTeam { get { return 0; } }

        // Stable safe id. No simulation prose is shown; unknown reasons map to "".
        public string Reason
        {
            get
            {
                // Only two reasons map to ids: timeout under any outcome, and bases only with
                // Victory. Bases under Defeat or Draw yields "".
                string r = host.ResultReason;
                if (string.Equals(r, "timeout", StringComparison.Ordinal)) return "blitz_reason_timeout";
                if (string.Equals(r, "bases", StringComparison.Ordinal) && host.Outcome == LocalMatchOutcome.Victory) return "blitz_reason_bases";
                return "";
            }
        }
    }

    // Host-only command/placement authority. RequestPlaceBuilding only arms PlacementMode;
    // commands are submitted through the host's ingress.
    public sealed class HostActionIngress : IHudActionIngress
    {
        readonly LocalMatchHost host;
        readonly PlacementMode placement;

        /// <summary>
        /// Upper bound for cancel queue indexes; the valid range is 1..64.
        /// </summary>
        public const int MaxQueueIndex = 64;

        public HostActionIngress(LocalMatchHost host, PlacementMode placement)
        {
            this.host = host ?? throw new ArgumentNullException("host");
            this.placement = placement ?? throw new ArgumentNullException("placement");
        }

        // Only a known player-placeable building may arm placement, and only while the match runs.
        public void RequestPlaceBuilding(string definitionId)
        {
            BuildingDefinition def;
            // Checks run in order: id format, known definition, player-placeable, then match
            // phase. Failing any check returns quietly without arming.
            if (!CoreLimits.DefinitionId(definitionId)
                || !BuildingDefinitions.TryGet(definitionId, out def)
                || !HostBuildMenuView.IsPlayerPlaceable(def)) return;
            if (host.Phase != MatchPhase.Running) return;
            placement.Arm(definitionId);
        }

        public void RequestProduceUnit(long buildingId, string unitId)
        {
            // Requires a positive building id and a unit id known to UnitDefinitions; failure
            // submits nothing.
            if (!CoreLimits.PositiveId(buildingId) || !CoreLimits.DefinitionId(unitId)
                || !UnitDefinitions.TryGet(unitId, out UnitDefinition _)) return;
            var ingress = host.Ingress;
            // The building key is built from the ingress's own MatchUid, so callers pass only the
            // numeric id.
            ingress.Submit(CommandKind.ProduceUnit,
                CommandPayload.Production(new EntityKey(ingress.MatchUid, EntityKind.Building, buildingId), unitId));
        }

        public void RequestCancelProduction(long buildingId, int queueIndex, string unitId)
        {
            if (!IsValidCancel(buildingId, queueIndex, unitId)) return;
            var ingress = host.Ingress;
            ingress.Submit(CommandKind.CancelProduction,
                CommandPayload.Cancellation(new EntityKey(ingress.MatchUid, EntityKind.Building, buildingId), queueIndex, unitId));
        }

        public static bool IsValidCancel(long buildingId, int queueIndex, string unitId)
        {
            // Example: building 7 with index 3 and a well-formed unit id passes, while index 0 or
            // 65 fails.
            return CoreLimits.PositiveId(buildingId) && queueIndex >= 1 && queueIndex <= MaxQueueIndex
                && CoreLimits.DefinitionId(unitId);
        }

        public CommandResult Submit(CommandKind kind, CommandPayload payload)
        {
            // A null payload or a match that is not running returns the default CommandResult
            // without reaching the ingress.
            if (payload == null || host.Phase != MatchPhase.Running) return default(CommandResult);
            return host.Ingress.Submit(kind, payload);
        }

        // Disarms placement before restarting, so a rebuilt graph never inherits an armed footprint.
        public void RequestRestartMatch()
        {
            placement.Cancel();
            host.RequestRestart();
        }
    }
}
