/*
 * Turns a snapshot read through a delegate into HUD read models (economy, build menu, production
 * queue, train menu, selected building) and checks HUD actions before passing them to a bound
 * submit delegate. Almost every public entry point calls Refresh first. Refresh clears all derived
 * state, validates the snapshot's stamps, teams and collection sizes, and rebuilds the lists from
 * reused pooled rows. The nested adapters keep a parent reference and read its fields on each
 * access, so they always show the result of the latest Refresh. Commands are sent only while the
 * snapshot is actionable and the requested entry is Available in the lists just rebuilt. Refusal
 * receipts wait in a bounded queue that is cleared whenever the snapshot is rejected, not
 * actionable, or bound differently.
 */
using System;
using System.Collections.Generic;
using QuariRen.Core;
using QuariRen.Definitions;
using QuariRen.Networking;
using QuariRen.UI;

namespace QuariRen.Bootstrap
{
    public sealed class OnlineHudAdapters : IHudRefusalFeed, IHudActionIngress, IHudSelectionHostView
    {
        /// <summary>
        /// Immutable pair of a parsed refusal reason and the command kind that the caller linked to
        /// the receipt.
        /// </summary>
        private sealed class Refusal
        {
            internal readonly SafeRefusal Reason;
            internal readonly CommandKind Kind;
            internal Refusal(SafeRefusal reason, CommandKind kind) { Reason = reason; Kind = kind; }
        }

        /// <summary>
        /// Mutable pooled row. Instances in queuePool are overwritten on every Refresh, so a HUD
        /// that keeps a reference sees the next frame's values.
        /// </summary>
        private sealed class QueueItem : IHudProductionItem
        {
            public string UnitId { get; internal set; }
            public string DisplayName { get; internal set; }
            public float Progress { get; internal set; }
            public bool IsBlocked { get; internal set; }
            public int QueueIndex { get; internal set; }
        }

        /// <summary>
        /// Reads parent.snapshot on every access. It reports zeros once a Refresh has rejected or
        /// failed, but it still has values while the match is not actionable.
        /// </summary>
        private sealed class EconomyAdapter : IHudEconomyView
        {
            private readonly OnlineHudAdapters parent;
            internal EconomyAdapter(OnlineHudAdapters parent) { this.parent = parent; }
            public bool IsAvailable { get { return parent.snapshot != null; } }
            public double Credits { get { return parent.snapshot == null ? 0d : parent.snapshot.Economy.Credits; } }
            public double MaxStorage { get { return parent.snapshot == null ? 0d : parent.snapshot.Economy.MaxStorage; } }
            public double EnergyProduced { get { return parent.snapshot == null ? 0d : parent.snapshot.Economy.EnergyProduced; } }
            public double EnergyConsumed { get { return parent.snapshot == null ? 0d : parent.snapshot.Economy.EnergyConsumed; } }
        }
        private sealed class BuildAdapter : IHudBuildMenuView
        {
            private readonly OnlineHudAdapters parent;
            internal BuildAdapter(OnlineHudAdapters parent) { this.parent = parent; }
            /// <summary>
            /// Follows actionable rather than snapshot presence, so the menu is unavailable while
            /// input is not ready or the phase is not Running, even when the economy shows.
            /// </summary>
            public bool IsAvailable { get { return parent.actionable; } }
            public IReadOnlyList<IHudBuildEntry> Entries { get { return parent.buildEntries; } }
        }
        private sealed class ProductionAdapter : IHudProductionView
        {
            private readonly OnlineHudAdapters parent;
            internal ProductionAdapter(OnlineHudAdapters parent) { this.parent = parent; }
            public bool IsAvailable { get { return parent.actionable; } }
            /// <summary>
            /// Zero stands for "no producer resolved".
            /// </summary>
            public long ActiveBuildingId { get { return parent.producer.HasValue ? parent.producer.Value.Id : 0L; } }
            public IReadOnlyList<IHudProductionItem> QueueItems { get { return parent.queueItems; } }
        }
        private sealed class TrainAdapter : IHudTrainMenuView
        {
            private readonly OnlineHudAdapters parent;
            internal TrainAdapter(OnlineHudAdapters parent) { this.parent = parent; }
            /// <summary>
            /// Needs a resolved producer as well as an actionable snapshot.
            /// </summary>
            public bool IsAvailable { get { return parent.actionable && parent.producer.HasValue; } }
            public long ActiveBuildingId { get { return parent.producer.HasValue ? parent.producer.Value.Id : 0L; } }
            public IReadOnlyList<IHudBuildEntry> TrainEntries { get { return parent.trainEntries; } }
        }
        public sealed class SelectedBuildingAdapter
        {
            private readonly OnlineHudAdapters parent;
            internal SelectedBuildingAdapter(OnlineHudAdapters parent) { this.parent = parent; }
            /// <summary>
            /// Triggers a full Refresh through ReadSelected; any exception becomes null instead of
            /// reaching the HUD.
            /// </summary>
            public HudSelectedBuildingView Get() { try { return parent.ReadSelected(); } catch { return null; } }
        }

        private readonly Func<OnlineGameSnapshot> read;
        private readonly Func<bool> ready;
        private readonly Func<EntityKey?> selected;
        private readonly Func<HudSidebarTab> tab;
        /// <summary>
        /// Rebuilt on each actionable Refresh from View.Entities. A duplicate key makes Add throw,
        /// which lands in Refresh's catch and empties all state.
        /// </summary>
        private readonly Dictionary<EntityKey, ViewEntityDto> entities = new Dictionary<EntityKey, ViewEntityDto>();
        /// <summary>
        /// Definition ids of own, built, alive buildings, compared ordinally; every prerequisite
        /// check looks ids up here.
        /// </summary>
        private readonly HashSet<string> completed = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<IHudBuildEntry> buildEntries = new List<IHudBuildEntry>();
        private readonly List<IHudBuildEntry> trainEntries = new List<IHudBuildEntry>();
        private readonly List<IHudProductionItem> queueItems = new List<IHudProductionItem>();
        /// <summary>
        /// buildPool is fixed at construction with one row per placeable definition; trainPool and
        /// queuePool grow on demand and never shrink. The public lists are refilled from these
        /// pools on each Refresh.
        /// </summary>
        private readonly List<HudBuildEntry> buildPool = new List<HudBuildEntry>();
        private readonly List<HudBuildEntry> trainPool = new List<HudBuildEntry>();
        private readonly List<QueueItem> queuePool = new List<QueueItem>();
        /// <summary>
        /// Capped at 32 entries by ObserveReceipt.
        /// </summary>
        private readonly Queue<Refusal> refusals = new Queue<Refusal>();
        private Func<CommandKind, CommandPayload, bool> send;
        private Action<string> arm;
        private OnlineGameSnapshot snapshot;
        /// <summary>
        /// Zero whenever no snapshot was accepted; Refresh assigns it only after Economy.Owner
        /// passes PositiveId.
        /// </summary>
        private long owner;
        private bool actionable;
        private EntityKey? producer;
        /// <summary>
        /// Binding of the last accepted snapshot. A rejected snapshot leaves it unchanged; a later
        /// snapshot with a different binding drops buffered refusals.
        /// </summary>
        private RecipientBinding refusalBinding;
        public Func<Faction> OwnFaction { get; set; }
        /// <summary>
        /// Falls back to Vanguard if no faction source is set or the source throws.
        /// </summary>
        private Faction CurrentFaction()
        {
            try { return OwnFaction == null ? Faction.Vanguard : OwnFaction(); }
            catch { return Faction.Vanguard; }
        }

        public IHudEconomyView Economy { get; }
        public IHudBuildMenuView BuildMenu { get; }
        public IHudProductionView Production { get; }
        public IHudTrainMenuView Train { get; }
        public SelectedBuildingAdapter SelectedBuilding { get; }
        public IHudSelectionHostView SelectionHost { get { return this; } }
        public IHudRefusalFeed Refusals { get { return this; } }

        /// <summary>
        /// snapshot and inputReady are required. A null selectedBuilding means no selection and a
        /// null activeTab means the Construction tab. Build rows start Unavailable with zero time
        /// and power until the first actionable Refresh.
        /// </summary>
        public OnlineHudAdapters(
            Func<OnlineGameSnapshot> snapshot, Func<bool> inputReady,
            Func<EntityKey?> selectedBuilding, Func<HudSidebarTab> activeTab)
        {
            read = snapshot ?? throw new ArgumentNullException("snapshot");
            ready = inputReady ?? throw new ArgumentNullException("inputReady");
            selected = selectedBuilding;
            tab = activeTab;
            Economy = new EconomyAdapter(this);
            BuildMenu = new BuildAdapter(this);
            Production = new ProductionAdapter(this);
            Train = new TrainAdapter(this);
            SelectedBuilding = new SelectedBuildingAdapter(this);
            foreach (BuildingDefinition definition in BuildingDefinitions.All)
                if (HostBuildMenuView.IsPlayerPlaceable(definition))
                    buildPool.Add(new HudBuildEntry(
                        definition.Id, definition.DisplayName, definition.Cost,
                        BuildAvailabilityState.Unavailable, 0d, 0d));
        }
        /// <summary>
        /// Until this is called, SubmitCurrent returns false and placement requests are ignored;
        /// passing nulls disables them again.
        /// </summary>
        public void BindActions(Func<CommandKind, CommandPayload, bool> submit, Action<string> armPlacement)
        { send = submit; arm = armPlacement; }

        public void Refresh()
        {
            // Reset first so that every early return below leaves a consistent empty state.
            snapshot = null; owner = 0L; actionable = false; producer = null;
            entities.Clear(); completed.Clear();
            buildEntries.Clear(); trainEntries.Clear(); queueItems.Clear();
            try
            {
                OnlineGameSnapshot value = read();
                // The view, economy and each building or queue entry must carry the binding's
                // stamp and viewer team, the owner must be a positive id, and the counts are
                // capped; any failure also discards buffered refusals.
                if (value == null || value.View == null || value.Binding == null ||
                    value.Economy == null || value.Buildings == null || value.Queues == null ||
                    !value.View.Stamp.Equals(value.Binding.Stamp) ||
                    !value.Economy.Stamp.Equals(value.Binding.Stamp) ||
                    value.Economy.Team != value.Binding.ViewerTeam ||
                    value.View.ViewerTeam != value.Binding.ViewerTeam ||
                    !CoreLimits.PositiveId(value.Economy.Owner) ||
                    value.Buildings.Count > 4096 ||
                    value.Queues.Count > 4096 ||
                    value.View.Entities.Count > 16384)
                {
                    refusals.Clear();
                    return;
                }
                // A new binding means refusals from the previous one no longer apply.
                if (refusalBinding != null && !refusalBinding.Equals(value.Binding)) refusals.Clear();
                refusalBinding = value.Binding;
                snapshot = value; owner = value.Economy.Owner;
                // The snapshot stays assigned when not actionable, so Economy remains readable
                // while menus and actions are off.
                actionable = ready() && value.Phase == MatchPhase.Running;
                if (!actionable) { refusals.Clear(); return; }
                foreach (ViewEntityDto entity in value.View.Entities)
                    if (entity != null) entities.Add(entity.Key, entity);
                // Only own, built buildings whose entity is alive in the view count towards
                // prerequisites.
                foreach (BuildingSnapshot building in value.Buildings)
                    if (OwnBuilding(building) && building.IsBuilt && Alive(building.Key))
                        completed.Add(building.DefinitionId);
                Faction faction = CurrentFaction();
                bool showRo = HostBuildMenuView.UiRo();
                // Each row is resolved for the current faction. It is Unavailable unless a
                // ConstructionYard is complete and all prerequisites are met, then
                // InsufficientFunds or Available by credits; for example met tech, 500 credits and
                // cost 800 give InsufficientFunds.
                foreach (HudBuildEntry row in buildPool)
                {
                    BuildingDefinition definition = FactionCatalog.Building(faction, row.DefinitionId);
                    row.DisplayName = FactionCatalog.DisplayName(faction, row.DefinitionId, showRo);
                    row.Cost = definition.Cost; row.BuildTime = definition.BuildTime;
                    row.Power = HudBuildEntry.PowerOf(definition);
                    row.State = Availability(
                        completed.Contains("ConstructionYard") && HasAll(definition.Prerequisites), definition.Cost);
                    buildEntries.Add(row);
                }
                // Without a producer the train and queue lists stay empty.
                producer = ResolveProducerCurrent();
                if (!producer.HasValue) return;
                BuildingSnapshot entry = FindBuilding(producer.Value);
                BuildingDefinition source;
                // CanProduce comes from the general BuildingDefinitions entry, while unit data
                // below is resolved per faction.
                if (entry == null || !BuildingDefinitions.TryGet(entry.DefinitionId, out source)) return;
                int count = 0;
                // At most 256 rows. A unit the faction catalog lacks is skipped before count
                // increments, so it uses no slot.
                foreach (string unitId in source.CanProduce)
                {
                    if (count >= 256) break;
                    UnitDefinition unit = null;
                    if (!FactionCatalog.TryUnit(faction, unitId, out unit) || unit == null) continue;
                    if (trainPool.Count <= count)
                        trainPool.Add(new HudBuildEntry("", "", 0d, BuildAvailabilityState.Available, 0d, 0d));
                    HudBuildEntry train = trainPool[count++];
                    train.DefinitionId = unitId;
                    train.DisplayName = FactionCatalog.DisplayName(faction, unitId, showRo);
                    train.Cost = unit.Cost; train.BuildTime = unit.BuildTime; train.Power = 0d;
                    UnitTechDefinition tech = null;
                    // Trainable only when a tech definition exists, its ProducedAt building is in
                    // completed, and all its prerequisites are met.
                    bool techOk = TechDefinitions.TryGetUnit(unitId, out tech) && tech != null &&
                        completed.Contains(tech.ProducedAt) && HasAll(tech.Prerequisites);
                    train.State = Availability(techOk, unit.Cost);
                    trainEntries.Add(train);
                }
                // Only queues stamped with the current binding and keyed to the resolved producer
                // are read, up to 64 items each.
                foreach (ProductionQueueSnapshot queue in snapshot.Queues)
                    if (queue != null && queue.Stamp.Equals(snapshot.Binding.Stamp) &&
                        queue.BuildingKey.Equals(producer.Value))
                        for (int queueIndex = 0; queueIndex < queue.Items.Count && queueIndex < 64; queueIndex++)
                        {
                            ProductionItemSnapshot item = queue.Items[queueIndex];
                            if (item == null) continue;
                            if (queuePool.Count <= queueIndex) queuePool.Add(new QueueItem());
                            QueueItem row = queuePool[queueIndex];
                            row.UnitId = item.UnitType;
                            UnitDefinition unit;
                            // Unknown unit types show their raw id as the name.
                            row.DisplayName = UnitDefinitions.TryGet(row.UnitId, out unit) ?
                                FactionCatalog.DisplayName(faction, row.UnitId, showRo) : row.UnitId;
                            // Non-finite progress becomes 0, and finite values are clamped to
                            // [0,1]; for example 1.4 becomes 1.
                            row.Progress = CoreLimits.Finite(item.ProgressFraction) ?
                                (float)Math.Max(0d, Math.Min(1d, item.ProgressFraction)) : 0f;
                            // QueueIndex is one-based, so the first item gets 1; cancel requests
                            // are matched against this value.
                            row.IsBlocked = item.BlockedByCapacity; row.QueueIndex = queueIndex + 1;
                            queueItems.Add(row);
                        }
            }
            catch
            {
                // Any exception while reading or rebuilding leaves the same empty state as a
                // rejected snapshot, refusals included.
                refusals.Clear(); snapshot = null; owner = 0L; actionable = false; producer = null;
                entities.Clear(); completed.Clear(); buildEntries.Clear(); trainEntries.Clear(); queueItems.Clear();
            }
        }
        public EntityKey? ResolveProducer() { Refresh(); return producer; }
        /// <summary>
        /// The active tab becomes a definition-id filter, where null allows any producer. A
        /// selected matching building wins. Otherwise, with a filter, the matching building with
        /// the lowest Id is used; with no filter and no selected match the result is null. Example:
        /// filter matches ids 7 and 3 and nothing is selected, so 3 is returned.
        /// </summary>
        private EntityKey? ResolveProducerCurrent()
        {
            string filter = HudProductionTabs.ProducerFor(tab == null ? HudSidebarTab.Construction : tab());
            EntityKey? preferred = selected == null ? null : selected();
            BuildingSnapshot fallback = null;
            foreach (BuildingSnapshot candidate in snapshot.Buildings)
            {
                if (!OwnBuilding(candidate) || !candidate.IsBuilt || !ProducerResolver.CanProduce(candidate.DefinitionId) || !Alive(candidate.Key)) continue;
                bool matches = filter == null || string.Equals(filter, candidate.DefinitionId, StringComparison.Ordinal);
                if (matches && preferred.HasValue && preferred.Value.Equals(candidate.Key)) return candidate.Key;
                if (filter != null && matches && (fallback == null || candidate.Key.Id < fallback.Key.Id)) fallback = candidate;
            }
            return fallback == null ? (EntityKey?)null : fallback.Key;
        }
        /// <summary>
        /// A null or empty list counts as satisfied.
        /// </summary>
        private bool HasAll(IReadOnlyList<string> prerequisites)
        { if (prerequisites == null) return true; foreach (string item in prerequisites) if (!completed.Contains(item)) return false; return true; }
        /// <summary>
        /// Written as !(credits &gt;= cost) so that NaN credits count as InsufficientFunds, not
        /// Available.
        /// </summary>
        private BuildAvailabilityState Availability(bool tech, double cost)
        { if (!tech) return BuildAvailabilityState.Unavailable; return !(snapshot.Economy.Credits >= cost) ? BuildAvailabilityState.InsufficientFunds : BuildAvailabilityState.Available; }
        /// <summary>
        /// Owner, viewer team, building kind, match uid and stamp must all agree with the accepted
        /// snapshot.
        /// </summary>
        private bool OwnBuilding(BuildingSnapshot building)
        { return building != null && building.Owner == owner && building.Team == snapshot.Binding.ViewerTeam && building.Key.Kind == EntityKind.Building && building.Key.MatchUid == snapshot.Binding.Stamp.MatchUid && building.Stamp.Equals(snapshot.Binding.Stamp); }
        private BuildingSnapshot FindBuilding(EntityKey key)
        { foreach (BuildingSnapshot building in snapshot.Buildings) if (OwnBuilding(building) && building.Key.Equals(key)) return building; return null; }
        private ViewEntityDto Entity(EntityKey key) { ViewEntityDto value; return entities.TryGetValue(key, out value) ? value : null; }
        /// <summary>
        /// The entity must be in the current view with the same owner and marked alive.
        /// </summary>
        private bool Alive(EntityKey key) { ViewEntityDto entity = Entity(key); return entity != null && entity.Owner == owner && entity.IsAlive; }
        private HudSelectedBuildingView ReadSelected()
        {
            Refresh(); if (!actionable) return null;
            EntityKey? key = selected == null ? null : selected();
            if (!key.HasValue || key.Value.Kind != EntityKind.Building) return null;
            BuildingSnapshot building = FindBuilding(key.Value); ViewEntityDto entity = Entity(key.Value);
            BuildingDefinition definition;
            if (building == null || entity == null || entity.Owner != owner || !entity.IsAlive || !BuildingDefinitions.TryGet(building.DefinitionId, out definition)) return null;
            bool repairing = false;
            // The building counts as repairing if any own support entry targets it with
            // IsRepairing set.
            foreach (ViewSupportDto support in snapshot.View.OwnSupport)
                if (support.Recipient.Equals(key.Value) && support.IsRepairing) { repairing = true; break; }
            // Non-finite health counts as full (1), which also makes repair unavailable.
            double health = CoreLimits.Finite(entity.HealthFraction) ? Math.Max(0d, Math.Min(1d, entity.HealthFraction)) : 1d;
            double repairCost = SelectedBuildingView.RepairCost(definition.Cost, health);
            // The final argument lets repair be offered only for a built, damaged building that is
            // not already being repaired and has a positive cost.
            return new HudSelectedBuildingView(
                key.Value, definition.Id, definition.DisplayName, building.IsBuilt, repairing,
                health, SelectedBuildingView.SellRefund(definition.Cost), repairCost,
                building.IsBuilt && health < 1d && !repairing && repairCost > 0d);
        }
        /// <summary>
        /// Only arms placement through the bound delegate, without submitting a command; the id
        /// must match an Available build row exactly.
        /// </summary>
        public void RequestPlaceBuilding(string definitionId)
        { Refresh(); if (!actionable || arm == null) return; foreach (IHudBuildEntry entry in buildEntries) if (entry.DefinitionId == definitionId && entry.State == BuildAvailabilityState.Available) { arm(definitionId); return; } }
        /// <summary>
        /// buildingId must equal the producer resolved by this Refresh, which follows the current
        /// tab and selection.
        /// </summary>
        public void RequestProduceUnit(long buildingId, string unitId)
        { Refresh(); if (!actionable || !producer.HasValue || producer.Value.Id != buildingId) return; foreach (IHudBuildEntry entry in trainEntries) if (entry.DefinitionId == unitId && entry.State == BuildAvailabilityState.Available) { SubmitCurrent(CommandKind.ProduceUnit, CommandPayload.Production(producer.Value, unitId)); return; } }
        /// <summary>
        /// queueIndex is the one-based value from QueueItems, and the unit id must also match that
        /// row.
        /// </summary>
        public void RequestCancelProduction(long buildingId, int queueIndex, string unitId)
        { Refresh(); if (!actionable || !producer.HasValue || producer.Value.Id != buildingId || !HostActionIngress.IsValidCancel(buildingId, queueIndex, unitId)) return; foreach (IHudProductionItem item in queueItems) if (item.QueueIndex == queueIndex && item.UnitId == unitId) { SubmitCurrent(CommandKind.CancelProduction, CommandPayload.Cancellation(producer.Value, queueIndex, unitId)); return; } }
        /// <summary>
        /// Get refreshes, so the sell check and the submit use the same snapshot.
        /// </summary>
        public bool Sell(EntityKey key)
        { HudSelectedBuildingView selectedView = SelectedBuilding.Get(); return selectedView != null && selectedView.Key.Equals(key) && selectedView.CanSell && SubmitCurrent(CommandKind.SellBuilding, CommandPayload.Entity(key)); }
        /// <summary>
        /// A non-null selected view implies an accepted snapshot, so reading Economy here cannot
        /// hit null; the credits check repeats the repair cost test against current funds.
        /// </summary>
        public bool Repair(EntityKey key)
        { HudSelectedBuildingView selectedView = SelectedBuilding.Get(); return selectedView != null && selectedView.Key.Equals(key) && selectedView.CanRepair && snapshot.Economy.Credits >= selectedView.RepairCost && SubmitCurrent(CommandKind.RepairBuilding, CommandPayload.Entity(key)); }
        public bool Submit(CommandKind kind, CommandPayload payload) { Refresh(); return SubmitCurrent(kind, payload); }
        /// <summary>
        /// Enum.IsDefined rejects kinds cast from integers outside CommandKind.
        /// </summary>
        private bool SubmitCurrent(CommandKind kind, CommandPayload payload) { return actionable && send != null && payload != null && Enum.IsDefined(typeof(CommandKind), kind) && send(kind, payload); }
        public void RequestRestartMatch() { }
        /// <summary>
        /// Reports the owner only while actionable, even though owner is also set for
        /// non-actionable snapshots.
        /// </summary>
        public bool TryGetLocalOwner(out long localOwner) { Refresh(); localOwner = owner; return actionable && CoreLimits.PositiveId(owner); }
        public bool TryGetUnitAbility(EntityKey unit, out UnitAbilitySnapshot ability)
        {
            ability = null; Refresh();
            // The unit must be alive and owned in the current view before its ability entry is
            // returned, stamped with the current binding.
            if (!actionable || !Alive(unit)) return false;
            foreach (ViewUnitAbilityDto value in snapshot.View.OwnUnitAbilities)
                if (value.Unit.Equals(unit))
                { ability = new UnitAbilitySnapshot(snapshot.Binding.Stamp, unit, value.Kind, value.ActiveUntil, value.ReadyAt, value.SpeedMultiplier); return true; }
            return false;
        }
        public bool TryGetTransport(EntityKey transport, out TransportSnapshot value)
        {
            value = null; Refresh();
            if (!actionable || !Alive(transport)) return false;
            foreach (ViewTransportDto item in snapshot.View.OwnTransports)
                if (item.Transport.Equals(transport))
                { value = new TransportSnapshot(snapshot.Binding.Stamp, transport, owner, item.Capacity, new List<PassengerSnapshot>(item.Passengers)); return true; }
            return false;
        }
        /// <summary>
        /// Only refusals with a positive sequence are buffered, whatever the current state. Reason
        /// must parse and round-trip through ToString exactly, which rejects numeric or combined
        /// strings that Enum.TryParse would accept, and None is dropped.
        /// </summary>
        public void ObserveReceipt(SnapshotCommandReceipt receipt, CommandKind correlatedKind)
        {
            SafeRefusal reason;
            if (receipt == null || !CoreLimits.PositiveId(receipt.Sequence) || receipt.Status != "refused" ||
                !Enum.IsDefined(typeof(CommandKind), correlatedKind) ||
                !Enum.TryParse<SafeRefusal>(receipt.Reason, out reason) || reason == SafeRefusal.None ||
                !Enum.IsDefined(typeof(SafeRefusal), reason) || reason.ToString() != receipt.Reason) return;
            // When full, the oldest refusal is dropped to make room.
            if (refusals.Count >= 32) refusals.Dequeue();
            refusals.Enqueue(new Refusal(reason, correlatedKind));
        }
        /// <summary>
        /// Refreshes first and clears the queue when not actionable. With nothing to return, the
        /// outputs are None and Move.
        /// </summary>
        public bool TryPollRefusal(out SafeRefusal reason, out CommandKind kind)
        { reason = SafeRefusal.None; kind = CommandKind.Move; Refresh(); if (!actionable) { refusals.Clear(); return false; } if (refusals.Count == 0) return false; Refusal value = refusals.Dequeue(); reason = value.Reason; kind = value.Kind; return true; }
        public IReadOnlyList<HudScoreRow> BuildScoreRows(PartyMatchDescriptor descriptor)
        {
            Refresh();
            List<HudScoreRow> rows = new List<HudScoreRow>();
            // Needs an accepted snapshot, not an actionable one, and a descriptor with the same
            // stamp; otherwise the list is empty.
            if (snapshot == null || descriptor == null || !descriptor.Stamp.Equals(snapshot.Binding.Stamp))
                return rows;
            foreach (PartyRosterSlot row in descriptor.Roster)
            {
                if (rows.Count >= 64) break;
                long? credits = null;
                // Only the local row shows credits, floored and capped at 2^53−1 so the long stays
                // exactly representable as a double.
                if (row.Owner == owner && CoreLimits.Finite(snapshot.Economy.Credits))
                    credits = (long)Math.Min(9007199254740991d,
                        Math.Floor(snapshot.Economy.Credits));
                // Local is chosen by owner first, then Ally by viewer team, and every other row is
                // Enemy.
                rows.Add(new HudScoreRow(row.Name, row.Team, null, null, credits,
                    row.Owner == owner ? HudScoreRelation.Local :
                    row.Team == snapshot.Binding.ViewerTeam ? HudScoreRelation.Ally :
                        HudScoreRelation.Enemy));
            }
            return rows;
        }
    }
}
